/*
 * One customer-order item with its product and a printed flag.
 */
namespace TelmeNo
{
    public class PedidoClienteProdutoVo
    {
        public int id { get; set; }
        public bool pedidoImpresso { get; set; }
        public ProdutoVo produto { get; set; }
    }
}
