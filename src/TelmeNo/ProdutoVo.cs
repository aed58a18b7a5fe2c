/*
 * A product reduced to its id and description.
 */
namespace TelmeNo
{
    public class ProdutoVo
    {
        public int id { get; set; }
        public string descricao { get; set; }
    }
}
