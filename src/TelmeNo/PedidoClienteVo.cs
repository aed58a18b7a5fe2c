/*
 * A customer order with products in two lists, a printed flag, error fields for printers and the
 * printing app, and the text to print for delivery.
 */
using System.Collections.Generic;

namespace TelmeNo
{
    public class PedidoClienteVo
    {
        public int id { get; set; }
        public bool pedidoImpresso { get; set; }
        public List<ProdutoVo> produtos { get; set; }
        public List<PedidoClienteProdutoVo> listaPedidoClienteProduto { get; set; }
        public string stringImpressaoDelivery;
        public string impressorasErro { get; set; }
        public bool erroComunicacaoAppImpressao {get;set;}
        public bool consideraImpressorasProdutoParaPedido { get; set; }
    }
}
