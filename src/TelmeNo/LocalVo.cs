/*
 * Describes a place: its company, its LocalConfigVo and boolean print switches, such as whether
 * delivery orders print, whether delivery and order slips print twice, and whether a printing app
 * is used.
 */
namespace TelmeNo
{
    public class LocalVo
    {
        public int id { get; set; }
        public string descricao { get; set; }
        public EmpresaVo empresa { get; set; }
        public LocalConfigVo localConfigVo { get; set; }
        public bool consideraImpressorasProdutoParaPedido { get; set; }
        public bool utilizaTagsComanda { get; set; }
        public bool imprimePedidosDelivery { get; set; }
        public bool imprimirDuasViasDelivery { get; set; }
        public bool imprimirDuasViasPedido { get; set; }
        public bool utilizaAplicativoImpressao { get; set; }
        public bool utilizaOiMenu { get; set; }
    }
}
