/*
 * One product line from a microterminal: id, code, description, unit and quantity, with its chosen
 * complements, a free-text note and a list of option names.
 */
using System;
using System.Collections.Generic;

namespace TelmeNo
{
   public class MicroterminalProdutoVo
   {
        public int idProduto{get;set;}
        public string codigoProduto{get;set;}
        public string descricaoProduto{get;set;}
        public string unidadeMedida{get;set;}
        public Double quantidade { get; set; }
		public List<ProdutoComplementoVo> produtoComplementoVo { get; set; }
		public String observacao { get; set; }
		public List<string> opcionais { get; set; }
   }
}
