/*
 * Receives print and integration requests as text over a WebSocket and answers each one with a
 * status string on the same connection. OnMessage hands the raw text to Print, which reads the
 * first "|||" field as a command. Three command names go to order-integration or scale-reading
 * code. Anything else is treated as one or more print jobs separated by "&&&", each of which is
 * sent to ImpressaoFactory. A static list of session numbers, shared by every connection and
 * guarded by a lock, makes a repeated request get an answer without printing again.
 */
using TelmeNo;
using SatBrivaDor;
using System;
using System.Collections.Generic;
using WebSocketSharp;
using WebSocketSharp.Server;

namespace AldeVo
{
    public class WebSocketImpressao : WebSocketBehavior
    {
        /// <summary>
        /// Session numbers of requests already printed. It is static so that a repeat arriving on
        /// any connection is caught, and it is only ever added to, so an entry stays for the life
        /// of the process.
        /// </summary>
        static List<string> listaNumeroSessao = new List<string>();

        /// <summary>
        /// Each incoming text frame gets exactly one reply: the string Print returns, whether that
        /// is a status, an error message or a weight.
        /// </summary>
        protected override void OnMessage(MessageEventArgs e)
        {
            String message = Print(e.Data);
            base.Send(message);
        }
        /// <summary>
        /// Returns "ok" when every job printed, or the non-"ok" results of the failing jobs joined
        /// with trailing commas (for example "Impr1,Impr2,"), or an exception's message. Any
        /// exception during parsing or printing, including a null payload reaching Split, ends in
        /// the catch below instead of reaching the socket.
        /// </summary>
        public String Print(string dadosImpressoes)
        {
            try
            {
                // Short piece of the payload starting at the "COMANDA" marker, used only to tag
                // the console traces. It stays null when the marker is absent or at index 0, so
                // the traces then show nothing after the colon.
                string trechoComanda = null;
                if (dadosImpressoes != null && dadosImpressoes != "" && dadosImpressoes.Length > 0 && dadosImpressoes.IndexOf("COMANDA") > 0)
                {
                    trechoComanda = dadosImpressoes.Substring(dadosImpressoes.IndexOf("COMANDA"), Math.Min(dadosImpressoes.IndexOf("COMANDA") + 1, dadosImpressoes.Length - dadosImpressoes.IndexOf("COMANDA")));
                    Console.WriteLine("\n\n(GESTOR) 2 - Entrou no PRINT do WebSocketImpressao: "+ trechoComanda);
                }
                // Jobs are separated by "&&&". The first job still carries the command field and
                // the later ones do not, which is why the field positions shift after the first
                // pass of the loop.
                string[] impressoes = dadosImpressoes.Split(new string[] { "&&&" }, StringSplitOptions.None);

                String[] quebraDeDados;
                // Splitting the whole payload, not just the first job, puts the command in field 0
                // and, for print requests, the session number in the last field of the last job.
                quebraDeDados = dadosImpressoes.Split(new string[] { "|||" }, StringSplitOptions.None);

                String tipoComando = quebraDeDados[0];

                // Integration command: field 1 is passed on, and the integration's own result
                // string is sent back as the reply.
                if (tipoComando.Equals("INTEGRACAO_PNM"))
                {
                    IntegracaoPedidos integracao = new IntegracaoPedidos();
                    return integracao.BuscarPedidosTalvarex(quebraDeDados[1]);
                }
                else if (tipoComando.Equals("INTEGRACAO_PNM_MESA"))
                {
                    IntegracaoPedidos integracao = new IntegracaoPedidos();
                    // This integration's result is not used, so the client gets "ok" unless the
                    // call throws.
                    integracao.BuscarPedidosMesaTalvarex(quebraDeDados[1]);
                    return "ok";
                }
                else if (tipoComando.Equals("INTEGRACAO_BALANCA"))
                {
                    SatBrivaDor.Log.Logar("WSImpressao - Entrou if INTEGRACAO_BALANCA e setou peso 1", false);
                    // Peso is set to 1 before reading, so the reply is "1" unless ObterPeso
                    // changes Balanca.Peso, as it can only when the serial port exists and is
                    // open.
                    Balanca.Peso = 1;

                    if (IntegracaoBalanca.spComunica != null && IntegracaoBalanca.spComunica.IsOpen)
                    {
                        SatBrivaDor.Log.Logar("WSImpressao - Balanca está isOpen, vai obterPeso", false);
                        IntegracaoBalanca.ObterPeso();
                    }
                    else
                        SatBrivaDor.Log.Logar("WSImpressao - Balanca NÃO está isOpen", false);
                    return Convert.ToString(Balanca.Peso);
                }
                else
                {
                    // NUL characters are stripped so that a padded buffer and an unpadded one with
                    // the same session compare equal. Example: "A|||texto|||Impr1|||777\0\0"
                    // yields "777".
                    string numeroSessao = quebraDeDados[quebraDeDados.Length - 1].Replace("\0", string.Empty);
                    bool duplicada;
                    // Locked because the static list is shared by every connection.
                    lock (listaNumeroSessao) duplicada = listaNumeroSessao.Contains(numeroSessao);
                    if (duplicada)
                    {
                        var retornoDuplicado = "Requisição duplicada: " + numeroSessao;
                        Console.WriteLine(retornoDuplicado);
                        SatBrivaDor.Log.Logar("Server - Requisição duplicada - " + numeroSessao);
                        return retornoDuplicado;
                    }
                    else 
                    { 
                        // Field positions for the first job, whose field 0 is the command: 1 is
                        // the text, 2 the printer name, 3 the QR-code URL and 4 the session. After
                        // the first pass they drop by one, because later jobs have no command
                        // field.
                        int posicaoImpressao = 1, posicaoNomeImpressora = 2, posicaoUrlQrCode = 3, posicaoNumeroSessao = 4;
                        bool primeiroLoop = true;
                        string retorno = "", retornoBase = "";
                        foreach (String i in impressoes)
                        {
                            quebraDeDados = i.Split(new string[] { "|||" }, StringSplitOptions.None);
                            // A job with more fields than the session position has a QR-code URL.
                            // Example: the first job "IMPRIMIR|||texto|||Impr1|||url|||777" has 5
                            // fields, and 5 > 4, so it takes this path.
                            // "IMPRIMIR|||texto|||Impr1|||777" has 4 fields and takes the plain
                            // path below.
                            if (quebraDeDados.Length > posicaoNumeroSessao)
                            {
                                string nomeImpressora = quebraDeDados[posicaoNomeImpressora];
                                string dataHora = System.DateTime.Now.ToString();
                                SatBrivaDor.Log.Logar("Imprimindo - " + dataHora + " - " + nomeImpressora + " QrCode ");
                                if (LogPedido.Ativo == true)
                                {
                                    // The length test cannot fail here, because this branch
                                    // already needs more than three fields. Texts longer than nine
                                    // characters are logged as a separated block, and shorter ones
                                    // on one line.
                                    string dados =  quebraDeDados.Length > 2 ? quebraDeDados[posicaoImpressao] : "inválidos";
                                    if (dados.Length > 9)
                                    {
                                        SatBrivaDor.Log.Logar("Dados:");
                                        SatBrivaDor.Log.Logar("-----------------------------------------------------------------------");
                                        SatBrivaDor.Log.Logar(dados);
                                        SatBrivaDor.Log.Logar(" ");
                                    }
                                    else
                                    {
                                        SatBrivaDor.Log.Logar("Dados " + dados);
                                        SatBrivaDor.Log.Logar(" ");
                                    }
                                }
                                Console.WriteLine("\n\n(GESTOR) 3 - Vai instanciar impressao dar .Printing() COM QRCODE: " + trechoComanda);
                                // The QR-code constructor leaves the ficha flag false, so Printing
                                // also polls the spooler for this job.
                                ImpressaoFactory impressao = new ImpressaoFactory(quebraDeDados[posicaoImpressao], nomeImpressora, quebraDeDados[posicaoUrlQrCode]);
                                retornoBase = impressao.Printing();
                                Console.WriteLine("\n\n(GESTOR) 4 - Retornou "+retornoBase+ " do impressao.Printing() COM QRCODE: " + trechoComanda);
                                // Only failures are collected. Printing returns "ok" on success
                                // and the printer name or "erro" otherwise.
                                if (!retornoBase.Equals("ok"))
                                {
                                    retorno = retorno + retornoBase + ",";
                                }
                            }
                            else if (quebraDeDados.Length > 1)
                            {
                                // Plain job with at least a text and possibly a printer name. A
                                // job with one field or none is skipped silently. When the name is
                                // absent, the "PADRAO" marker makes Printing use the default
                                // printer.
                                string nomeImpressora = quebraDeDados.Length > posicaoNomeImpressora ? quebraDeDados[posicaoNomeImpressora] : "PADRAO";
                                string dataHora = System.DateTime.Now.ToString();
                                var impressaoFicha = false;
                                if (quebraDeDados[posicaoImpressao] != null && quebraDeDados[posicaoImpressao] != "")
                                {
                                    // A text starting with "FICHA" loses those five characters and
                                    // is printed with the ficha constructor, which makes Printing
                                    // skip the spooler polling.
                                    if (quebraDeDados[posicaoImpressao].StartsWith("FICHA"))
                                    {
                                        impressaoFicha = true;
                                        quebraDeDados[posicaoImpressao] = quebraDeDados[posicaoImpressao].Substring(5); //Termo "Ficha" esta adicionado ao contrario da url qrcode
                                    }
                                }
                                
                                SatBrivaDor.Log.Logar("Imprimindo - " + dataHora + " - " + nomeImpressora + " ");
                                if (LogPedido.Ativo == true)
                                {
                                    string dados = quebraDeDados.Length > 2 ? quebraDeDados[posicaoImpressao] : "inválidos";
                                    if (dados.Length > 9)
                                    {
                                        SatBrivaDor.Log.Logar("Dados:");
                                        SatBrivaDor.Log.Logar("-----------------------------------------------------------------------");
                                        SatBrivaDor.Log.Logar(dados);
                                        SatBrivaDor.Log.Logar(" ");
                                    }
                                    else
                                    {
                                        SatBrivaDor.Log.Logar("Dados " + dados);
                                        SatBrivaDor.Log.Logar(" ");
                                    }
                                }
                                Console.WriteLine("\n\n(GESTOR) 3 - Vai instanciar impressao dar .Printing() SEM QRCODE: " + trechoComanda);
                                ImpressaoFactory impressao = null;
                                if (!impressaoFicha)
                                {
                                    impressao = new ImpressaoFactory(quebraDeDados[posicaoImpressao], nomeImpressora);
                                }
                                else
                                {
                                    impressao = new ImpressaoFactory(quebraDeDados[posicaoImpressao], nomeImpressora, true);
                                }
                                
                                retornoBase = impressao.Printing();
                                impressaoFicha = false;
                                Console.WriteLine("\n\n(GESTOR) 4 - Retornou " + retorno + " do impressao.Printing() SEM QRCODE: " + trechoComanda);
                                if (!retornoBase.Equals("ok"))
                                {
                                    retorno = retorno + retornoBase + ",";
                                }
                            }
                            // After the first job the positions drop by one, since the following
                            // jobs start directly with their text.
                            if (primeiroLoop)
                            {
                                posicaoImpressao = 0;
                                posicaoNomeImpressora = 1;
                                posicaoUrlQrCode = 2;
                                posicaoNumeroSessao = 3;
                                primeiroLoop = false;
                            }
                        }
                        // The session is recorded after the loop even when some jobs returned a
                        // printer name, so resending the same session is then answered as a
                        // duplicate. If an exception left the loop early, the session is not
                        // recorded and the request can be sent again.
                        lock (listaNumeroSessao) listaNumeroSessao.Add(numeroSessao);
                        if (retorno.Equals(""))
                        {
                            retorno = "ok";
                        }
                        return retorno;
                    }
                }
            }
            catch (Exception e)
            {
                // The reply carries the exception message, plus the inner exception's message when
                // there is one, so the client sees the error text.
                String erro = e.InnerException != null ? e.Message + " - " + e.InnerException.Message : e.Message;
                SatBrivaDor.Log.Logar("Erro ao imprimir: " + erro);
                return erro;
            }
        }
    }
}
