/*
 * Describes one printer of a place: brand, model, IP address as text, owning user, free-text
 * action and status, and four boolean flags marking which print jobs it takes; listaProdutos holds
 * the products tied to this printer.
 */
using System.Collections.Generic;

namespace TelmeNo
{
    public class LocalImpressoraVo
    {
        public int id { get; set; }
        public LocalVo localVo { get; set; }
        public string marca { get; set; }
        public string modelo { get; set; }
        public string enderecoIp { get; set; }
        public string descricao { get; set; }
        public UsuarioVo usuarioVo { get; set; }
        public string acao { get; set; }
        public string tipoImpressora { get; set; }
        public bool impressoraPedido{ get; set; }
        public bool impressoraNfce { get; set; }
        public List<ProdutoVo> listaProdutos { get; set; }
        public bool impressoraAutoatendimento { get; set; }
        public bool impressoraFicha { get; set; }
        public string status { get; set; }
    }
}
