/*
 * A group of complements in listaComplementos, with its company, display order, counts for free,
 * minimum and maximum quantity, and a text choosing how the complements' value is computed.
 */
using System.Collections.Generic;

namespace TelmeNo
{
    public class ProdutoAcompanhamentoGrupoVo
    {
         public int id {get;set;}
         public string descricao { get; set; }
         public string descricaoParaVenda { get; set; }
		 public EmpresaVo empresa { get; set; }
         public int ordemApresentacao { get; set; }
         public int qtdeAcompanhamentoFree { get; set; }
         public int qtdeMinimaAcompanhamento { get; set; }
         public int qtdeMaximaAcompanhamento { get; set; }
         public string formaCalculoValorAcompanhamento { get; set; }
         public List<ProdutoComplementoVo> listaComplementos { get; set; }
    }
}
