/*
 * Exchange object for a microterminal session: the typed number and process name, the place and
 * place list, the comanda worked on and a destination comanda, operator id, code and token, the
 * products, and a reply message with a numeric code and a type taken from the TIPO_MSG strings. It
 * holds no logic, and TelaGestorImpressaoVo repeats these same fields.
 */
using System;
using System.Collections.Generic;

namespace TelmeNo
{
    public class MicroterminalVo
    {
        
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

            public MicroterminalVo() { }

            /// <summary>
            /// Sets only the typed number and process name; everything else keeps its default.
            /// </summary>
            public MicroterminalVo(string num, string process)
            {
                numDigitado = num;
                processo = process;
            }
        
    }
}
