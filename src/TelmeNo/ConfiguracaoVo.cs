/*
 * Holds one setting as a name and a value, both strings.
 */
namespace TelmeNo
{
    public class ConfiguracaoVo
    {
         public string nomeConfiguracao { get; set; }
         public string valor { get; set; }
    }
}
