/*
 * Links a complement to a product with a quantity, each record keyed by its id.
 */
using System;

namespace TelmeNo
{
    public class ProdutoComplementoFichaTecnicaVo
    {
        public int id { get; set; }
        public Double quantidade { get; set; }
        public ProdutoComplementoVo produtoComplemento { get; set; }
        public MicroterminalProdutoVo produtoComplementoProduto { get; set; }
    }
}
