/*
 * Ties a product to a complement with a value and a quantity.
 */
using System;

namespace TelmeNo
{
   public class ProdutoComplementoAdicionalVo
   {
		public int id { get; set; }
		public MicroterminalProdutoVo produto { get; set; }
		public ProdutoComplementoVo produtoComplemento { get; set; }
		public Double valor { get; set; }
		public Double quantidade { get; set; }
	}
}
