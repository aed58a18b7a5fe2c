/*
 * Links one order item, by its id, to its product.
 */
namespace TelmeNo
{
    public class ComandaProdutoVo
    {
        public int id { get; set; }
        public ProdutoVo produto { get; set; }
    }
}
