/*
 * A complement option: its product, the parent product, a value, a default flag and its group,
 * plus lists of ProdutoComplementoAdicionalVo and ProdutoComplementoFichaTecnicaVo records that
 * point back through produtoComplemento.
 */
using System;
using System.Collections.Generic;

namespace TelmeNo
{
    public class ProdutoComplementoVo
    {
         public int id{get;set;}
          public Double valor{get;set;}
          public MicroterminalProdutoVo produto{get;set;}
		  public MicroterminalProdutoVo produtoPai{get;set;}
          public bool padrao{get;set;}
          public List<ProdutoComplementoAdicionalVo> listaProdutoComplementoAdicional{get;set;}
          public List<ProdutoComplementoFichaTecnicaVo> listaProdutoComplementoFichaTecnica{get;set;}
		  public ProdutoAcompanhamentoGrupoVo produtoAcompanhamentoGrupo{get;set;}
    }
}
