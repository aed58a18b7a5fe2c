/*
 * Talks to a remote order server with JSON POSTs and drives local printing and terminal output.
 * RequestTALVAREX builds each request from the base address in the urlServicoPedidos setting and
 * authenticates with a Basic header made from the logged-in user in Configuration. It swallows
 * failures, so callers get null, an unchanged flag or an error-tagged object instead of
 * exceptions. The pending-orders method prints each order through WebSocketImpressao and then
 * reports the outcome with the two atualiza methods, while the impressaoEmAndamento setting marks
 * a run in progress. FuncoesComanda renders stored comandas from the local database into a
 * ListBox, and FuncoesMicroterminal supplies escape strings for a terminal display.
 */
using System;
using System.Collections.Generic;
using TelmeNo;
using Configuration = SatBrivaDor.Configuration;
using Log = SatBrivaDor.Log;
using Util = TelmeNo.Util;
using WebSocketImpressao = AldeVo.WebSocketImpressao;

/// <summary>
/// Static-only helper. Every request shares the static url field and getUserToken, so
/// Configuration.usuarioLogado must be set before any authenticated call, or the header carries an
/// empty credential.
/// </summary>
public class RequestTALVAREX
{
    /// <summary>
    /// Sends the microterminal command in vo and returns the server's reply parsed as
    /// MicroterminalVo. On any failure it returns vo itself with tipoMsg danger, codigoMsg 2 and a
    /// communication-error message, so callers check those fields rather than catching.
    /// </summary>
    public static MicroterminalVo enviaRequisicaoTALVAREX(MicroterminalVo vo)
    {
        MicroterminalVo microterminal = null;
        try  
        {
            UsuarioVo usuario = Configuration.usuarioLogado;
            // Only a missing local is filled in, from the selected local, and its empresa is
            // copied from the logged-in user when absent. These changes stay on the caller's
            // object. A null logged-in user at this point throws and ends in the catch below.
            if (vo.local == null)
            {
                vo.local = Configuration.localSelecionado;
                if(vo.local != null && vo.local.empresa == null)
                {
                    vo.local.empresa = usuario.empresa;
                }
            }

            // The path is appended straight to url with no separator, so the urlServicoPedidos
            // setting has to end with one.
            System.Net.HttpWebRequest httpWebRequest = (System.Net.HttpWebRequest)System.Net.WebRequest.Create(url + "MicroterminalComandas/comandoMicroterminal");

            httpWebRequest.ContentType = "application/json; charset=UTF-8";
            httpWebRequest.Accept = "application/json, text/plain, */*";
            httpWebRequest.Method = "POST";
            httpWebRequest.Headers.Add("Authorization", "Basic " + getUserToken());
            // The params header names the operation for the server: read calls send
            // consultaGestorImpressaoApp and the update calls send atualizaGestorImpressaoApp.
            httpWebRequest.Headers.Add("params", "consultaGestorImpressaoApp");


            // The using block closes the request stream, which ends the body before GetResponse is
            // called.
            using (var streamWriter = new System.IO.StreamWriter(httpWebRequest.GetRequestStream()))
            {

                var serializer = new System.Web.Script.Serialization.JavaScriptSerializer();

                string json = serializer.Serialize(vo);
                streamWriter.Write(json);

            }

            // GetResponse throws on error status codes and network faults, and that sends control
            // to the catch below.
            var httpResponse = (System.Net.HttpWebResponse)httpWebRequest.GetResponse();

            using (var streamReader = new System.IO.StreamReader(httpResponse.GetResponseStream()))
            {

                var result = streamReader.ReadToEnd();

                if(result != null)
                {
                    Log.Logar("RequestTALVAREX - result nao esta nulo");
                }
                else
                {
                    Log.Logar("RequestTALVAREX - result esta nulo");
                }

                Log.Logar("RequestTALVAREX - Vai enviar request pra carregar locais");
                microterminal = Newtonsoft.Json.JsonConvert.DeserializeObject<MicroterminalVo>(result);
            }

        } catch(Exception exp)
        {
            exp.GetBaseException();
            // On failure the input object is reused and changed, so the caller's vo carries the
            // error fields too.
            microterminal = vo;
            microterminal.tipoMsg = InfoVo.TIPO_MSG_DANGER;
            microterminal.codigoMsg = 2;
            microterminal.mensagem = "Erro de comunicação com o TALVAREX!";
        }

        return microterminal;
    }

    /// <summary>
    /// Logs in with email and password and returns the user only when the server's InfoVo reply has
    /// tipo success. A wrong password, a malformed reply or a network error all give null.
    /// </summary>
    public static UsuarioVo enviaRequisicaoTalvarexLogin(string login, string senha)
    {
        UsuarioVo usuario = null;
        try
        {
            System.Net.HttpWebRequest httpWebRequest = (System.Net.HttpWebRequest)System.Net.WebRequest.Create(url + "Usuario/login");

            httpWebRequest.ContentType = "application/json; charset=UTF-8";
            httpWebRequest.Accept = "application/json, text/plain, */*";
            // This request carries no Authorization header, unlike the others in the class.
            httpWebRequest.Method = "POST";

            using (var streamWriter = new System.IO.StreamWriter(httpWebRequest.GetRequestStream()))
            {
                var serializer = new System.Web.Script.Serialization.JavaScriptSerializer();
                // Each value is serialized on its own, so quotes and backslashes inside it are
                // escaped, and null becomes an empty string: login null gives "email": "". The
                // last flag marks the login as coming from the print app.
                string json = "{\"email\": " + serializer.Serialize(login ?? "") + ",\"senha\": " + serializer.Serialize(senha ?? "") + ",\"loginViaAppImpressao\": true}";
                streamWriter.Write(json);
            }

            var httpResponse = (System.Net.HttpWebResponse)httpWebRequest.GetResponse();

            using (var streamReader = new System.IO.StreamReader(httpResponse.GetResponseStream()))
            {
                var result = streamReader.ReadToEnd();
                InfoVo retorno = Newtonsoft.Json.JsonConvert.DeserializeObject<InfoVo>(result);
                if(retorno.tipo == InfoVo.TIPO_MSG_SUCCESS)
                {
                    // objeto is turned back into JSON text by ToString and then parsed again as
                    // UsuarioVo.
                    usuario = Newtonsoft.Json.JsonConvert.DeserializeObject<UsuarioVo>(retorno.objeto.ToString());
                }
            }
        } catch(Exception e)
        {
            e.GetBaseException();
        }

        return usuario;
    }

    /// <summary>
    /// One polling pass fetches the orders not yet printed for the selected local, prints them one
    /// at a time and reports each result. It runs only for a logged-in print manager with a local
    /// whose id is above zero; otherwise it only logs.
    /// </summary>
    public static void enviaRequisicaoTALVAREXPedidosNaoImpressos(MicroterminalVo vo)
    {
        try
        {
            UsuarioVo usuario = Configuration.usuarioLogado;
            LocalVo local = Configuration.localSelecionado;

            if (usuario != null && usuario.gestorDeImpressoes && local != null && local.id > 0)
            {
                // impressaoEmAndamento is set to true before the request and back to false once
                // the list is handled or found empty. An exception leaves it as an empty string
                // instead.
                Util.SetSetting("impressaoEmAndamento", "true");

                // valor is a random number used only to tell passes apart in console output.
                Random random = new Random();
                int valor = random.Next();

                Log.Logar("RequestTALVAREX - Vai enviar requisicao pedidos nao impressos ");

                System.Net.HttpWebRequest httpWebRequest = (System.Net.HttpWebRequest)System.Net.WebRequest.Create(url + "Impressao/listarPedidosNaoImpressosAppImpressao");

                httpWebRequest.ContentType = "application/json; charset=UTF-8";
                httpWebRequest.Accept = "application/json, text/plain, */*";
                httpWebRequest.Method = "POST";
                httpWebRequest.Headers.Add("Authorization", "Basic " + getUserToken());
                httpWebRequest.Headers.Add("params", "consultaGestorImpressaoApp");


                using (var streamWriter = new System.IO.StreamWriter(httpWebRequest.GetRequestStream()))
                {

                    var serializer = new System.Web.Script.Serialization.JavaScriptSerializer();

                    // The body is the selected LocalVo, not the vo argument, which this method
                    // does not read.
                    string json = serializer.Serialize(local);
                    streamWriter.Write(json);

                }

                var httpResponse = (System.Net.HttpWebResponse)httpWebRequest.GetResponse();

                using (var streamReader = new System.IO.StreamReader(httpResponse.GetResponseStream()))
                {

                    var result = streamReader.ReadToEnd();
                    
                    if (result != null)
                    {

                        // A null or empty list takes the else branch below and clears the flag
                        // without printing.
                        List<TelaGestorImpressaoVo> listaImpressao = Newtonsoft.Json.JsonConvert.DeserializeObject<List<TelaGestorImpressaoVo>>(result);

                        if (listaImpressao != null && listaImpressao.Count > 0)
                        {
                            Console.WriteLine("(GESTOR) Tem pedidos para impressão, entrou no FOR, numero random: " + valor);

                            foreach (TelaGestorImpressaoVo pedidoImpressao in listaImpressao)
                            {

                                string trechoComanda = null;

                                // The excerpt is taken only when COMANDA appears after the first
                                // character. At index 0 the test fails and trechoComanda stays
                                // null.
                                if (pedidoImpressao != null && pedidoImpressao.stringImpressao != null
                                && pedidoImpressao.stringImpressao != "" && pedidoImpressao.stringImpressao.Length > 0
                                && pedidoImpressao.stringImpressao.IndexOf("COMANDA") > 0)
                                {
                                    int inicioComanda = pedidoImpressao.stringImpressao.IndexOf("COMANDA");
                                    // The excerpt starts at COMANDA, and its length is the smaller
                                    // of index plus one and the remaining length. Text of 30
                                    // characters with COMANDA at 5 gives min(6, 25) = 6
                                    // characters. It is used only in console messages.
                                    trechoComanda = pedidoImpressao.stringImpressao.Substring(inicioComanda, Math.Min(inicioComanda + 1, pedidoImpressao.stringImpressao.Length - inicioComanda));
                                    Console.WriteLine("\n\n(GESTOR) 1 - Esta no FOR da comanda: " + trechoComanda);
                                }

                                WebSocketImpressao webSocketImpressao = new WebSocketImpressao();
                                // A new WebSocketImpressao is created for each order, and its
                                // return text decides the report below.
                                string retornoImpressao = webSocketImpressao.Print(pedidoImpressao.stringImpressao);
                                Console.WriteLine("\n\n(GESTOR) 1 - Ja mandou o Print, esta no Sleep: " + trechoComanda);
                                // Orders are printed strictly in sequence with a 5000 ms pause
                                // after each, so 4 pending orders hold this call for at least 20
                                // seconds.
                                System.Threading.Thread.Sleep(5000);
                                Console.WriteLine("\n\n(GESTOR) 1 - Ja mandou o Print, PASSOU DO Sleep: " + trechoComanda);
                                Console.WriteLine("\n\n(GESTOR) 5 - Retornou MSGRetorno " + retornoImpressao + " do wsImpressao.Print() " + trechoComanda); 
                                // Motoboy prints are never reported back, so their printed state
                                // on the server is left as it was.
                                if (pedidoImpressao != null
                                    && !pedidoImpressao.impressaoMotoboy)
                                {

                                    // Only a non-null reply other than "ok" counts as an error,
                                    // and its text is stored in impressorasErro. A null reply goes
                                    // to the success branch.
                                    if (retornoImpressao != null && retornoImpressao != "ok")
                                    {
                                        Console.WriteLine("ERRO: " + retornoImpressao);
                                        // tipo picks which record is updated. An order whose tipo
                                        // is neither COMANDA nor DELIVERY, or whose matching
                                        // object is null, is printed but not reported.
                                        if (pedidoImpressao != null && pedidoImpressao.comandaPedidoVo != null && pedidoImpressao.tipo == "COMANDA")
                                        {
                                            pedidoImpressao.comandaPedidoVo.pedidoImpresso = false;
                                            pedidoImpressao.comandaPedidoVo.impressorasErro = retornoImpressao;
                                            atualizaComandaPedidoImpresso(pedidoImpressao);
                                        }
                                        else if (pedidoImpressao != null && pedidoImpressao.pedidoDelivery != null && pedidoImpressao.tipo == "DELIVERY")
                                        {
                                            pedidoImpressao.pedidoDelivery.pedidoImpresso = false;
                                            pedidoImpressao.pedidoDelivery.impressorasErro = retornoImpressao;
                                            atualizaDeliveryPedidoImpresso(pedidoImpressao);
                                        }
                                    }
                                    else
                                    {

                                        Console.WriteLine("SUCESSO: " + retornoImpressao);
                                        if (pedidoImpressao != null && pedidoImpressao.comandaPedidoVo != null && pedidoImpressao.tipo == "COMANDA")
                                        {
                                            pedidoImpressao.comandaPedidoVo.pedidoImpresso = true;
                                            atualizaComandaPedidoImpresso(pedidoImpressao);
                                        }
                                        else if (pedidoImpressao != null && pedidoImpressao.pedidoDelivery != null && pedidoImpressao.tipo == "DELIVERY")
                                        {
                                            pedidoImpressao.pedidoDelivery.pedidoImpresso = true;
                                            atualizaDeliveryPedidoImpresso(pedidoImpressao);
                                        }
                                    }
                                }
                            }

                            Console.WriteLine("Ja imprimiu todos do listar nao imrpresos, esta em andamento FALSE");
                            Util.SetSetting("impressaoEmAndamento", "false");
                        } else
                        {
                            Console.WriteLine("Nao retornou nada pendente de impressao, esta: FALSE");
                            Util.SetSetting("impressaoEmAndamento", "false");
                        }
                    }
                    else
                    {
                        Console.WriteLine("Nao retornou nada pendente de impressao, esta: FALSE");
                        Util.SetSetting("impressaoEmAndamento", "false");
                    }
                    
                }
            }
            else
            {
                Log.Logar("RequestTALVAREX - NAO Vai enviar requisicao pedidos nao impressos pq ou nao tem usuario logado q é gestor ou nao tem local ");
            }
        }
        catch (Exception exp)
        {
            // An exception from the fetch, the parsing or a print ends the whole pass, and orders
            // after it in the list wait for a later call.
            exp.GetBaseException();
            Util.SetSetting("impressaoEmAndamento", "");
            Console.WriteLine("CAIU EXCEPTION CONSULTA METODO PEDIDOS NAO IMPRESSOS");
        }
    }

    /// <summary>
    /// Builds an authenticated JSON POST for the update endpoints. The parameter hides the static
    /// url, so callers pass the full address.
    /// </summary>
    private static System.Net.HttpWebRequest getHttpRequestPost(string url)
    {
        System.Net.HttpWebRequest httpWebRequest = (System.Net.HttpWebRequest)System.Net.WebRequest.Create(url);

        httpWebRequest.ContentType = "application/json; charset=UTF-8";
        httpWebRequest.Accept = "application/json, text/plain, */*";
        httpWebRequest.Method = "POST";
        httpWebRequest.Headers.Add("Authorization", "Basic " + getUserToken());
        httpWebRequest.Headers.Add("params", "atualizaGestorImpressaoApp");

        return httpWebRequest;
    }

    /// <summary>
    /// Reports a delivery order's printed state. Before sending, the order's product list is
    /// replaced with produtosDeliverySendoImpressos, so the server receives only the items in this
    /// print, and the caller's object keeps that change. pedidoDelivery must not be null, since
    /// these lines run outside the try.
    /// </summary>
    public static void atualizaDeliveryPedidoImpresso(TelaGestorImpressaoVo pedido)
    {
        PedidoClienteVo delivery = pedido.pedidoDelivery;
        delivery.listaPedidoClienteProduto = pedido.produtosDeliverySendoImpressos;

        try
        {
            System.Net.HttpWebRequest httpWebRequest = getHttpRequestPost(url + "Delivery/atualizaPedidoImpressoDelivery");

            WriteJsonToRequest(delivery, httpWebRequest);

            System.Net.HttpWebResponse httpResponse = (System.Net.HttpWebResponse)httpWebRequest.GetResponse();

            // The reply is read so the response is consumed, but its content is not used, and
            // failures are swallowed.
            string result = ReadResponseAsString(httpResponse);

            if (result != null)
            {
            }

        } catch(Exception exp)
        {
            exp.GetBaseException();
        }
    }

    /// <summary>
    /// Reads the whole body as text. Disposing the reader also closes the response stream.
    /// </summary>
    private static string ReadResponseAsString(System.Net.HttpWebResponse response)
    {
        using (var streamReader = new System.IO.StreamReader(response.GetResponseStream()))
        {
            return streamReader.ReadToEnd();
        }
    }

    /// <summary>
    /// Serializes the order with JavaScriptSerializer and writes it as the request body. Closing
    /// the writer ends the body, so GetResponse can be called afterwards.
    /// </summary>
    private static void WriteJsonToRequest(PedidoClienteVo pedidoClienteVo, System.Net.HttpWebRequest request)
    {
        var serializer = new System.Web.Script.Serialization.JavaScriptSerializer();
        string json = serializer.Serialize(pedidoClienteVo);

        using (var streamWriter = new System.IO.StreamWriter(request.GetRequestStream()))
        {
            streamWriter.Write(json);
        }
    }

    /// <summary>
    /// Reports a comanda order's printed state the same way as the delivery update, with the same
    /// headers built inline. The product list is replaced with produtosComandasSendoImpressos, and
    /// localVo is copied only when present. It returns null in every case.
    /// </summary>
    public static string atualizaComandaPedidoImpresso(TelaGestorImpressaoVo pedido)
    {

        ComandaPedidoVo comandaPedidoVo = pedido.comandaPedidoVo;
        comandaPedidoVo.produtos = pedido.produtosComandasSendoImpressos;

        if (pedido != null && pedido.localVo != null)
        {
            comandaPedidoVo.localVo = pedido.localVo;
        }

        try
        {
            System.Net.HttpWebRequest httpWebRequest = (System.Net.HttpWebRequest)System.Net.WebRequest.Create(url + "Comanda/atualizaPedidoImpresso");

            httpWebRequest.ContentType = "application/json; charset=UTF-8";
            httpWebRequest.Accept = "application/json, text/plain, */*";
            httpWebRequest.Method = "POST";
            httpWebRequest.Headers.Add("Authorization", "Basic " + getUserToken());
            httpWebRequest.Headers.Add("params", "atualizaGestorImpressaoApp");

            using (var streamWriter = new System.IO.StreamWriter(httpWebRequest.GetRequestStream()))
            {

                var serializer = new System.Web.Script.Serialization.JavaScriptSerializer();

                string json = serializer.Serialize(comandaPedidoVo);
                streamWriter.Write(json);

            }

            var httpResponse = (System.Net.HttpWebResponse)httpWebRequest.GetResponse();

            using (var streamReader = new System.IO.StreamReader(httpResponse.GetResponseStream()))
            {

                var result = streamReader.ReadToEnd();

                if (result != null)
                {
                }

            }
        }
        catch (Exception exp)
        {
            exp.GetBaseException();
        }

        return null;

    }

    /// <summary>
    /// Builds the Basic credential as the Base64 of the logged-in user serialized to JSON, not as a
    /// user:password pair. With no user it returns null, and "Basic " + null gives just "Basic ".
    /// </summary>
    public static string getUserToken()
    {
        if(Configuration.usuarioLogado != null)
        {
            System.Web.Script.Serialization.JavaScriptSerializer serializer = new System.Web.Script.Serialization.JavaScriptSerializer();

            string json = serializer.Serialize(Configuration.usuarioLogado);
            return Util.Base64Encode(json);
        } else
        {
            return null;
        }
    }

    /// <summary>
    /// Read once, when the class is first used, so later changes to the setting are not picked up.
    /// </summary>
    private static string url = Util.GetSetting("urlServicoPedidos");


}

/// <summary>
/// Reads comandas from the local database through FuncoesDatabase and formats them as text lines.
/// </summary>
public class FuncoesComanda
{
    /// <summary>
    /// Scratch list that collects the lines before they are copied to the caller's ListBox. It is
    /// cleared at the start of each listing.
    /// </summary>
    System.Windows.Forms.ListBox lstcom = new System.Windows.Forms.ListBox();

    private FuncoesDatabase db = new FuncoesDatabase();
    /// <summary>
    /// dr holds each detail query in turn, while dr1 stays open over the outer comanda list.
    /// </summary>
    private System.Data.OleDb.OleDbDataReader dr;
    private System.Data.OleDb.OleDbDataReader dr1;

    public void ApagarComandas()
    {
        // Deletes every row of COMANDAS. The message is shown only when ExecuteQuery returns true.
        if (db.ExecuteQuery("DELETE FROM COMANDAS"))
        {
            Microsoft.VisualBasic.Interaction.MsgBox("Todas as comandas da lista foram excluidas.", Microsoft.VisualBasic.MsgBoxStyle.Information, "Atenção");
        }
    }

    /// <summary>
    /// For each comanda with a total above zero, adds a header with number, terminal, date, time
    /// and operator, then one line per item, then the total, with dashed lines between the
    /// sections.
    /// </summary>
    public void ListarComandas(System.Windows.Forms.ListBox cListCom)
    {
        lstcom.Items.Clear();
        double Total = 0;

        // The first column of each row here is the key for both detail queries.
        dr1 = db.ExecuteAndGetReader("SELECT * FROM COMANDAS WHERE TOTAL > 0 ");

        while (dr1.Read()) //CONSULTA COMANDAS COM TOTAL MAIOR QUE 0
        {
            // Total is reset for each comanda and then takes TOTAL from the last joined row. If no
            // operator matches, the header lines are missing and the total shows as zero.
            Total = 0;
            dr = db.ExecuteAndGetReader("SELECT COMANDAS.TERM,COMANDAS.DATA,COMANDAS.HORA,COMANDAS.OPER, OPERADORES.NOME, COMANDAS.COMANDA, COMANDAS.TOTAL, COMANDAS.CODIGO FROM OPERADORES INNER JOIN COMANDAS ON OPERADORES.OPERDOR = COMANDAS.OPER WHERE COMANDAS.CODIGO = " + dr1.GetValue(0)); //CONSULTA CÓDIGO DA COMANDA

            while (dr.Read())
            {
                lstcom.Items.Add("COMANDA: " + dr.GetValue(5) + "    TERM: " + dr.GetValue(0)); //INSERI NA LISTBOX NUMERO DA COMANDA    
                lstcom.Items.Add("DATA: " + Microsoft.VisualBasic.Strings.Format(dr.GetValue(1), "dd/MM/yyyy") + "   HORA: " + Microsoft.VisualBasic.Strings.Format(dr.GetValue(2), "HH:mm:ss")); //INSERI NA LISTBOX A DATA E A HORA DO PEDIDO
                lstcom.Items.Add("OPER: " + dr.GetValue(3) + " - " + dr.GetValue(4)); //INSERI NO LISTBOX O CODIGO E O NOME DO USUARIO
                Total = Convert.ToDouble(dr.GetValue(6)); //CONSULTA  O TOTAL DA COMANDA
            }

            dr.Close();

            // Items are joined to PRODUTOS by code, so an item whose product is missing is not
            // listed.
            dr = db.ExecuteAndGetReader("SELECT PRODUTOS.CODIGO, PRODUTOS.DESCRICAO,ITENS.ITE, ITENS.QTD, ITENS.PRE, ITENS.TOT, ITENS.COM  FROM PRODUTOS INNER JOIN ITENS ON PRODUTOS.CODIGO = ITENS.PRO  WHERE ITENS.COM = " + dr1.GetValue(0)); //CONSULTA CÓDIGO DA COMANDA
            lstcom.Items.Add("---------------------------------------------------------------------------------------------------------------------------");
            lstcom.Items.Add("ITEM   |   CODIGO    |   DESCRIÇÃO                 |    QUANT.  |    PREÇO    |    TOTAL");
            lstcom.Items.Add("---------------------------------------------------------------------------------------------------------------------------");

            while (dr.Read()) lstcom.Items.Add((dr.GetValue(2)) + "              " + (dr.GetValue(0)) + "                  " + (dr.GetValue(1)) + "          " + dr.GetValue(3) + "                   " + Microsoft.VisualBasic.Strings.Format(dr.GetValue(4), "R$ #,###.00;(R$ #,###.00)") + "       " + Microsoft.VisualBasic.Strings.Format(dr.GetValue(5), "R$ #,###.00;(R$ #,###.00)"));

            dr.Close();                
            lstcom.Items.Add("---------------------------------------------------------------------------------------------------------------------------");
            // The format uses its first section for positive and zero values and its second for
            // negative ones. 1234.5 gives R$ 1,234.50 under a culture with comma grouping, -12.5
            // gives (R$ 12.50), and 0 gives R$ .00 because the # digits are dropped.
            lstcom.Items.Add("                                                                                                                TOTAL: " + Total.ToString("R$ #,###.00;(R$ #,###.00)")); //INSERI NO LISTBOX O TOTAL DA COMANDA FORMATADO COMO MOEDA     
            lstcom.Items.Add("----------------------------------------------------------------------------------------------------------------------------");
        }

        dr1.Close();
        // AddRange appends without clearing cListCom, so calling the method twice shows the
        // listing twice.
        cListCom.Items.AddRange(lstcom.Items);  //COPIA TODOS OS ITENS DO LISTBOX PARA O LISTBOX DE DESTINO
    }
}

public class FuncoesMicroterminal
{
    private int _Campo;

    public string CursorHome()
    {
        return "\u001b[H"; //posiciona cursor no início do display
    }

    public string ApagaTela()
    {
        // Home followed by erase-to-end-of-screen clears the whole display from the top left.
        return "\u001b[H\u001b[J"; //apaga display
    }

    public string ApagaLinha()
    {
        return "\u001b[K"; //apaga linha
    }

    public string CursorLinhaCima()
    {
        return "\u001b[A"; //Desloca para cima uma linha       
    }

    public string CursorDeslocaDireita()
    {
        return "\u001b[M"; //desloca o grafico para a direita
    }

    public string Backspace()
    {
        return "\b"; //usado para apagar alguns caracteres como: DL DC caracteres de código de barras
    }

    public string LineFeed()
    {
        // The returned string is the two printable characters ^ and J, not the control character
        // \n.
        return "^J"; //Quebra linha para queima dos firmwares mais antigos 
    }

    public string DesabilitaImpressaoSimultanea()
    {
        return null;
    }

    public string HabilitaImpressaoSimultanea()
    {
        return null;
    }

    public string SelecionaImpressoraDefaultSerial()
    {
        return null;
    }

    public string SelecionaImpressoraDefaultParalela()
    {
        return null;
    }

    public string SelecionaImpressoraDefaultAcionamento()
    {
        return null;
    }

    public string SelecionaImpressoraDefaultSerial0(int opcional)
    {
        return null;
    }

    public string PosicionaCursorLLCC(int tlinha, int tcoluna)
    {
        // Line and column are inserted as decimal text, so (2, 10) gives ESC[2;10H.
        return "\u001b[" + tlinha + ";" + tcoluna + "H"; //Posiciona o cursor LL = Linha, CC = Coluna
    }

    public string SelecionaPortaImpressaoAcionamento()
    {
        return null;
    }

    public string AbrirPortaImpressão()
    {
        return null;
    }

    public string FecharPortaImpressão()
    {
        return null;
    }

    public string LigaAcionamentoLedBuzzer()
    {
        return null;
    }

    public string DesligaAcionamentoLedBuzzer()
    {
        return null;
    }
}
