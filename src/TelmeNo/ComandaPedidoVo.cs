/*
 * Holds one order with its company, place and printers, plus flags for whether it printed and
 * whether talking to the printing app failed; produtos and comandaProdutos are two separate lists
 * of the same item type.
 */
using System.Collections.Generic;

namespace TelmeNo
{
    public class ComandaPedidoVo
    {
        public int id { get; set; }
        public string descricao { get; set; }
        public string identificador { get; set; }
        public EmpresaVo empresa { get; set; }
        public bool pedidoImpresso { get; set; }
        public string impressorasErro { get; set; }
        public List<ComandaProdutoVo> produtos { get; set; }
        public List<ComandaProdutoVo> comandaProdutos { get; set; }
        public bool erroComunicacaoAppImpressao { get; set; }
        public bool consideraImpressorasProdutoParaPedido { get; set; }
        public List<LocalImpressoraVo> impressoras { get; set; }
        public LocalVo localVo { get; set; }
    }
}
