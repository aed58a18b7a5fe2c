/*
 * A user account: ids, email, two name fields, a token with its expiry kept as a string, a session
 * number and terms acceptance, plus role flags for admin, operator, stock, local server and print
 * manager, and links to the user's place and company.
 */
namespace TelmeNo
{
     public class UsuarioVo
    {
             public string uuid { get; set; }
             public int id { get; set; }
             public string email { get; set; }
             public string nomeUsuario { get; set; }
             public string token { get; set; }
             public string dataExpiracaoToken { get; set; }
             public bool admGeral { get; set; }
             public bool admLocal { get; set; }
             public bool operador { get; set; }
             public bool operadorEstoque { get; set; }
             public bool serverLocal { get; set; }
             public int sessaoUsuarioLogado { get; set; }
             public bool aceitaTermoUso { get; set; }
             public string name { get; set; }
             public LocalVo local { get; set; }
             public EmpresaVo empresa { get; set; }
             public bool gestorDeImpressoes { get; set; }
    }
}
