/*
 * Carries print-manager data as plain properties with no logic of its own. The first block repeats
 * every field of MicroterminalVo, and the rest adds order, delivery and printing fields such as
 * the print string and the items being printed. Instances can nest through
 * listaTelaGestorImpressao.
 */
using TelmeNo;
using System;
using System.Collections.Generic;

public class TelaGestorImpressaoVo {

        /// <summary>
        /// Same three strings that InfoVo and MicroterminalVo declare; they are static fields
        /// rather than constants, so any code can reassign them for every instance.
        /// </summary>
        public static string TIPO_MSG_WARNING = "warning";
        public static string TIPO_MSG_DANGER = "danger";
        public static string TIPO_MSG_SUCCESS = "success";

        public string numDigitado { get; set; }
        public string processo { get; set; }
        public Double valorTotal { get; set; }
        public LocalVo local { get; set; }
        public List<LocalVo> listaLocal { get; set; }
        public int idComanda { get; set; }
        public string identificadorComanda { get; set; }
        public string identificadorComandaDestino { get; set; }
        public int idOperador { get; set; }
        public int codigoOperador { get; set; }
        public string tokenOperador { get; set; }
        public List<MicroterminalProdutoVo> listaProdutos { get; set; }
        public string mensagem { get; set; }
        public int codigoMsg { get; set; }
        public string tipoMsg { get; set; }
        public string extrato { get; set; }
        public List<string> produtosParaCozinhaMicroterminal { get; set; }
        public int id {get;set;}
        public string descricao { get; set; }
        public string identificador { get; set; }
        public string stringImpressao { get; set; }
        public ComandaPedidoVo comandaPedidoVo { get; set; }
        public PedidoClienteVo pedidoDelivery { get; set; }
        public List<PedidoClienteProdutoVo> deliveryProdutos { get; set; }
        public List<ComandaProdutoVo> produtosComandasSendoImpressos { get; set; }
        public List<PedidoClienteProdutoVo> produtosDeliverySendoImpressos { get; set; }
        public List<TelaGestorImpressaoVo> listaTelaGestorImpressao { get; set; }
        public LocalVo localVo { get; set; }
        public bool impressaoMotoboy { get; set; }
        public string tipo { get; set; }


        public TelaGestorImpressaoVo() { }

        /// <summary>
        /// Fills only numDigitado and processo; lists and objects stay null and numbers zero until
        /// set.
        /// </summary>
        public TelaGestorImpressaoVo(string num, string process)
        {
            numDigitado = num;
            processo = process;
        }
}
