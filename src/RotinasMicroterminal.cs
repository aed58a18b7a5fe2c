/*
 * Drives a two-line, 16-column order-taking terminal over a TCP connection as a numbered state
 * machine held in Rotina. IniciarRotinas refreshes the shared product catalog and starts a thread
 * that reads key bytes. ServerCompareRx echoes letters and digits, appends every chunk to dados,
 * and on Enter, comma, period, backspace or DELETE moves Rotina and calls a Fluxo method.
 * ValidarFluxoRotina picks the Fluxo method by Rotina range, and each one either draws a prompt
 * and sets the next state or, after Enter, cleans dados with tratarComandos and sends a
 * MicroterminalVo request through RequestTALVAREX. The reply decides the next state, and error
 * screens pause the thread with Thread.Sleep before redrawing.
 */
using MessagingToolkit.QRCode.Codec;
using SatBrivaDor;
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.Drawing.Imaging;
using System.IO;
using System.Linq;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using System.Windows.Forms;
using System.Globalization;
using TelmeNo;

public class RotinasMicroterminal
{
    /// <summary>
    /// Dedicated thread that runs ServerReceive for the life of the connection, so every flow
    /// method and every sleep below runs on it.
    /// </summary>
    private Thread MicroThread;
    private bool Status;
    private TcpClient Microterminal;
    private int IDM;
    /// <summary>
    /// Last chunk decoded from the socket. The Fluxo methods test it for a lone Enter, and some
    /// states clear it so that test fails until new input arrives.
    /// </summary>
    private String rx;
    private String tx;
    /// <summary>
    /// Current state of the dialog. ValidarFluxoRotina maps its ranges (1-4 login and comanda
    /// entry, 5-30 ordering, 31-40 total, 41-42 close, 51-52 transfer, 61-62 item listing, 71-72
    /// print) to the Fluxo methods.
    /// </summary>
    private int Rotina;
    /// <summary>
    /// State that the DELETE key jumps back to. Each prompt state sets it, so DELETE redraws that
    /// prompt or an earlier one.
    /// </summary>
    private int RotinaDel;
    /// <summary>
    /// Position of the item drawn on the first display line while browsing a comanda in state 62.
    /// </summary>
    int indexLista = 0;
    private String COM;

    private MicroterminalVo microterminalVo;
    /// <summary>
    /// Receive buffer for one socket read. A read can return several characters at once, and the
    /// flows treat a chunk longer than one character like Enter.
    /// </summary>
    private byte[] bytes = new byte[10241];

    public List<String> lstCom = new List<String>();
    /// <summary>
    /// Product catalog shared by every terminal instance. Only a successful carregarProdutos call
    /// replaces it, and it is searched whenever a product code is entered.
    /// </summary>
    public static List<MicroterminalProdutoVo> produtos = new List<MicroterminalProdutoVo>();
    FuncoesMicroterminal cmd = new FuncoesMicroterminal();

    private RequestTALVAREX request = new RequestTALVAREX();

    /// <summary>
    /// Working copy of the product being ordered, filled through states 6 to 10 and appended to
    /// microterminalVo.listaProdutos when the quantity is confirmed.
    /// </summary>
    MicroterminalProdutoVo produtoEdicao = null;

    string msg = null;
    /// <summary>
    /// Everything received since the current prompt was drawn, including comma, period and control
    /// bytes, which tratarComandos later strips or rewrites.
    /// </summary>
    string dados = null;

    string sSql = null;
    Int32 IDO = 0;
    Int32 IDC = 0;
    Int32 IDP = 0;
    Int32 ITE = 0;

    bool usuarioLogado = false;
    bool localSelecionado = false;

    /// <summary>
    /// Requests the catalog from the server. If the reply is not a success or its list is null, the
    /// previous catalog stays in place.
    /// </summary>
    public static void carregarProdutos()
    {
        MicroterminalVo microterminalVoReq = new MicroterminalVo();
        microterminalVoReq.processo = "CARREGAR_PRODUTOS";
        microterminalVoReq = RequestTALVAREX.enviaRequisicaoTALVAREX(microterminalVoReq);

        if (microterminalVoReq.listaProdutos != null && microterminalVoReq.tipoMsg == MicroterminalVo.TIPO_MSG_SUCCESS)
        {
            RotinasMicroterminal.produtos = microterminalVoReq.listaProdutos;
        }
    }

    /// <summary>
    /// Reloads the shared catalog on the caller's thread before the receive thread starts, so the
    /// first product lookup sees the loaded data. rID is only stored.
    /// </summary>
    public void IniciarRotinas(TcpClient rMicroterminal, int rID)
    {
        RotinasMicroterminal.carregarProdutos();

        this.Microterminal = rMicroterminal;
        this.IDM = rID;

        MicroThread = new Thread(new ThreadStart(ServerReceive));
        MicroThread.Start();
    }

    /// <summary>
    /// Shows a start-up banner and runs state 1 to draw the operator prompt. It then blocks on
    /// reads until the peer closes the connection (a zero-byte read) or the stream throws
    /// IOException, and finally closes the client. Each read is decoded as ASCII and fully handled
    /// before the next read starts.
    /// </summary>
    private void ServerReceive()
    {
        NetworkStream stream = Microterminal.GetStream();

        // The banner stays for one second before state 1 replaces it with the operator prompt.
        ServerSend(cmd.ApagaTela());
        ServerCentralizeSendMsg("SISTEMA ATIVO");
        Thread.Sleep(1000);

        Rotina = 1;
        ValidarFluxoRotina();

        while (true)
        {
            int bytesLidos;
            bool erroLeitura = false;
            try
            {
                bytesLidos = stream.Read(bytes, 0, bytes.Length);
                // A zero-byte read means the remote side has closed the connection.
                if (bytesLidos == 0) break;
                rx = System.Text.Encoding.ASCII.GetString(bytes, 0, bytesLidos);
                
                ServerCompareRx(rx);
            }
            catch (System.IO.IOException)
            {
                erroLeitura = true;
            }
            if (erroLeitura == true)
            {
                break;
            }
        }
        Microterminal.Close();
    }

    /// <summary>
    /// Writes ASCII text to the terminal. An IOException is shown in a Visual Basic message box
    /// instead of ending the thread, so only the read loop ends the connection.
    /// </summary>
    private void ServerSend(String sTx)
    {
        try
        {
            NetworkStream stream = Microterminal.GetStream();
            byte[] buffer = System.Text.Encoding.ASCII.GetBytes(sTx);
            stream.Write(buffer, 0, buffer.Length);
            stream.Flush();
        }
        catch (System.IO.IOException ex)
        {
            Microsoft.VisualBasic.Interaction.MsgBox(ex.Message, Microsoft.VisualBasic.MsgBoxStyle.OkOnly, null);
        }
    }

    public void ServerCentralizeSendMsg(String sMsg)
    {
        // Left-pads with spaces to centre the text on a 16-character line. For example, SISTEMA
        // ATIVO has 13 characters, (16 - 13) / 2 = 1.5, and Math.Round's default banker's rounding
        // gives 2 spaces.
        msg = Microsoft.VisualBasic.Strings.Space((int)Math.Round((16 - Microsoft.VisualBasic.Strings.Len(sMsg)) / 2d)) + sMsg;

        ServerSend(msg);

        msg = null;
    }

    /// <summary>
    /// Handles one received chunk by looking only at the code of its first character. Letters and
    /// digits are echoed so the operator sees them, while Enter, comma, period, backspace and
    /// DELETE drive state changes. Every chunk is appended to dados first, so command keys also end
    /// up in the typed text. An exception thrown from a flow, such as a failed int.Parse, is
    /// swallowed and leaves Rotina wherever the flow last set it.
    /// </summary>
    private void ServerCompareRx(String sRx)
    {
        dados += rx;

        Int32 ValChar;
        try
        {
            ValChar = Microsoft.VisualBasic.Strings.Asc(sRx);
   
            Console.WriteLine("RX: " + rx + " CMD:" + ValChar);

            if (ValChar >= 97 && ValChar <= 122)
            {
                ServerSend(rx);
            }
            else if (ValChar >= 65 && ValChar <= 90)
            {
                ServerSend(rx);
            }
            else if (ValChar >= 48 && ValChar <= 57)
            {
                ServerSend(rx);
            }
            else if (ValChar == 13) //ENTER
            {
                // While browsing items, Enter moves to the next item; ValidarFluxoRotina below
                // then runs state 62 again.
                if (Rotina == 62)
                {
                    indexLista++;
                    FluxoVerificarComanda(Rotina);
                }
                
                ValidarFluxoRotina();
            }
            else if (ValChar == 44) //VIRGULA
            {
                // Comma behaves differently by state. From the item list it starts adding
                // products, from quantity entry (10) it opens the options step (8), and from the
                // product prompt (6) it returns to comanda entry. In comanda entry (4) it is only
                // echoed, so codes such as 12,1 can be typed.
                if (Rotina == 62)
                {
                    Rotina = 5;
                    FluxoPedido(Rotina);
                }
                
                else if (Rotina == 4)
                {
                    ServerSend(",");
                }

                else if (Rotina == 10)
                {
                    Rotina = 8;
                    FluxoPedido(Rotina);
                }


                else if (Rotina == 6)
                {
                    Rotina = 3;
                    FluxoInicial(Rotina);
                }

            }
            else if (ValChar == 46) //PONTO
            {
                // These are separate ifs checked in order, so a state set by one branch is seen by
                // the later checks. Period moves back one item in the list, prints the order from
                // the product prompt, opens the item listing from comanda entry, and is echoed as
                // a decimal point during quantity entry.
                if (Rotina == 62 && indexLista > 0)
                {
                    indexLista--;
                    FluxoVerificarComanda(Rotina);
                }
                
                if (Rotina == 6)
                {
                    Rotina = 71;
                    FluxoImprimirProdutos(Rotina);
                }

                if (Rotina == 4)
                {
                    Rotina = 61;
                    FluxoVerificarComanda(Rotina);
                }

                if (Rotina == 10)
                {
                    ServerSend(".");
                }
            }
            else if (ValChar == 8) //RE-CUA (VOLTAR)
            {

                // Backspace steps back one screen. Quantity entry returns to the quantity screen,
                // the product prompt returns to its blank prompt, operator input returns to the
                // operator prompt, and comanda input returns to the comanda prompt.
                if (Rotina == 10)
                {
                    Rotina = 7;
                    FluxoPedido(Rotina);
                }
                else if (Rotina == 6)
                {
                    Rotina = 5;
                    FluxoPedido(Rotina);
                }
                else if (Rotina == 2)
                {
                    Rotina = 1;
                    FluxoInicial(Rotina);
                }
                else if (Rotina == 4)
                {
                    Rotina = 3;
                    FluxoInicial(Rotina);
                }
            }

            else if (ValChar == 127) //DELETE (LIMPAR, CANCELAR)
            {
                // DELETE discards the current input by returning to the state saved in RotinaDel
                // and redrawing it.
                Rotina = RotinaDel;
                ValidarFluxoRotina();
            }

        }
        catch (Exception ex)
        {
            ex.GetBaseException();
        }
    }

    /// <summary>
    /// Routes the current state to its Fluxo method by range. States outside every range, such as
    /// 43 or 60, do nothing.
    /// </summary>
    private void ValidarFluxoRotina()
    {
        if (Rotina <= 4)
        {
            FluxoInicial(Rotina);
        }
        else if (Rotina >= 5 && Rotina <= 30)
        {
            FluxoPedido(Rotina);
        }
        else if (Rotina >= 31 && Rotina <= 40)
        {
            FluxoTotalComanda(Rotina);
        }
        else if (Rotina >= 41 && Rotina <= 42)
        {
            FluxoFecharComanda(Rotina);
        }
        else if (Rotina >= 51 && Rotina <= 52)
        {
            FluxoAgruparComanda(Rotina);
        }
        else if (Rotina >= 61 && Rotina <= 62)
        {
            FluxoVerificarComanda(Rotina);
        }
        else if (Rotina >= 71 && Rotina <= 72)
        {
            FluxoImprimirProdutos(Rotina);
        }
    }

    #region FLUXOS

    /// <summary>
    /// Handles operator login (states 1-2) and comanda entry (states 3-4). States 1 and 3 draw a
    /// prompt, clear rx and dados, and move to the next state. States 2 and 4 act only once the
    /// last chunk was a lone Enter or held more than one character.
    /// </summary>
    private void FluxoInicial(int sRotina)
    {
        switch (sRotina)
        {
            case 1:
                RotinaDel = 1;
                microterminalVo = new MicroterminalVo();
                
                rx = "";
                dados = "";

                ServerSend(cmd.ApagaTela());
                ServerSend("OPERADOR:");
                ServerSend(cmd.PosicionaCursorLLCC(2, 1));
                
                Rotina = 2;

                break;

            case 2:
                if(rx == '\r'.ToString() | Microsoft.VisualBasic.Strings.Len(rx) > 1)
                {
                    dados = tratarComandos(dados);

                    microterminalVo = new MicroterminalVo();
                    // A non-numeric code makes int.Parse throw. ServerCompareRx swallows the
                    // exception, so the terminal stays in state 2 with the cleaned text still in
                    // dados.
                    microterminalVo.codigoOperador = int.Parse(dados);
                    microterminalVo.processo = "OPERADOR";
                    microterminalVo = RequestTALVAREX.enviaRequisicaoTALVAREX(microterminalVo);

                    // The operator is accepted only on success with code 1. Any other reply shows
                    // an error for 5 seconds and returns to the operator prompt.
                    if (microterminalVo.tipoMsg == MicroterminalVo.TIPO_MSG_SUCCESS && microterminalVo.codigoMsg == 1)
                    {
                        Rotina = 3;
                        ValidarFluxoRotina();
                    }
                    else
                    {
                        microterminalVo = new MicroterminalVo();
                        ServerSend(cmd.ApagaTela());
                        ServerSend("OPERADOR INVALIDO");
                        ServerSend(cmd.PosicionaCursorLLCC(2, 1));

                        Rotina = 1;
                        
                        Thread.Sleep(5000);
                        ValidarFluxoRotina();
                    }
                }

                break;

            case 3:
                RotinaDel = 3;
                
                rx = "";
                dados = "";

                ServerSend(cmd.ApagaTela());
                ServerSend("COMANDA:");
                ServerSend(cmd.PosicionaCursorLLCC(2, 1));

                Rotina = 4;

                // Drops products left from a previous comanda on the same session object before a
                // new comanda is typed.
                microterminalVo.listaProdutos = null;

                break;

            case 4:
                if (rx == '\r'.ToString() | Microsoft.VisualBasic.Strings.Len(rx) > 1)
                {
                    dados = tratarComandos(dados);

                    if (dados.Length > 0)
                    {
                        // The last character selects the action after tratarComandos has rewritten
                        // the key sequences. For example, 12,3 becomes 12t (total of comanda 12),
                        // 12,1 becomes 12f (close comanda 12), and 12,2,34 becomes 12m34 (transfer
                        // from 12 to 34). The suffix is cut off before states 31 and 41 use dados
                        // as the identifier. Those states run at once because rx still holds the
                        // Enter.
                        String ultimaChar = (dados[dados.Length - 1].ToString() ?? "").ToUpper();

                        if (ultimaChar == "T")
                        {
                            dados = dados.Substring(0, dados.Length - 1);

                            Rotina = 31;
                            ValidarFluxoRotina();
                        }
                        else if (ultimaChar == "F")
                        {
                            dados = dados.Substring(0, dados.Length - 1);

                            Rotina = 41;
                            ValidarFluxoRotina();
                        }
                        else if (dados.ToUpper().Contains("M"))
                        {
                            Rotina = 51;
                            ValidarFluxoRotina();
                        }
                        else
                        {
                            // A plain identifier opens the comanda for ordering. The reply
                            // replaces microterminalVo, so state 5 continues with whatever the
                            // server returned.
                            microterminalVo.identificadorComanda = dados;
                            microterminalVo.processo = "COMANDA";
                            microterminalVo = RequestTALVAREX.enviaRequisicaoTALVAREX(microterminalVo);

                            if (microterminalVo.tipoMsg == MicroterminalVo.TIPO_MSG_SUCCESS && microterminalVo.codigoMsg == 1)
                            {
                                Rotina = 5;
                                ValidarFluxoRotina();
                            }
                            else if (microterminalVo.tipoMsg == MicroterminalVo.TIPO_MSG_DANGER && microterminalVo.codigoMsg == 3)
                            {
                                ServerSend(cmd.ApagaTela());
                                ServerSend("COMANDA BLOQUEADA");
                                ServerSend(cmd.PosicionaCursorLLCC(2, 1));

                                Rotina = 3;

                                Thread.Sleep(4000);
                                ValidarFluxoRotina();
                            } else
                            {
                                ServerSend(cmd.ApagaTela());
                                ServerSend("ERRO COMANDA");
                                ServerSend(cmd.PosicionaCursorLLCC(2, 1));
                                Rotina = 3;

                                Thread.Sleep(4000);
                                ValidarFluxoRotina();
                            }

                        }
                        

                    }


                }

                break;

        }
    }

    /// <summary>
    /// Builds an order one line at a time. State 5 prompts for a product code, 6 looks it up, 7 and
    /// 10 ask for a quantity, and 8 and 9 pick options. Several cases call FluxoPedido again
    /// directly with the new state, so the next screen is drawn without waiting for a key.
    /// </summary>
    private void FluxoPedido(int sRotina)
    {
        switch (sRotina)
        {
            case 5:
                Int32 totPedidos = 0;

                if (microterminalVo.listaProdutos != null)
                {
                    totPedidos = microterminalVo.listaProdutos.Count;
                }

                RotinaDel = 5;
                
                rx = "";
                dados = "";

                ServerSend(cmd.ApagaTela());
                ServerSend("ADD PRODUTO:");
                ServerSend(cmd.PosicionaCursorLLCC(2, 1));

                Rotina = 6;

                break;

            case 6:
                dados = tratarComandos(dados);

                if (dados != null && dados == ".")
                {
                    Rotina = 61;
                    ValidarFluxoRotina();
                }

                // Creates the order list on first use so items can be appended in state 10.
                if (microterminalVo.listaProdutos == null)
                {
                    microterminalVo.listaProdutos = new List<MicroterminalProdutoVo>();
                }

                if (rx == '\r'.ToString() | Microsoft.VisualBasic.Strings.Len(rx) > 1)
                {
                    dados = tratarComandos(dados);

                    // Enter on an empty prompt finishes the order only when at least one product
                    // has been added. With an empty list, the blank code falls through to the
                    // lookup and is reported as PRODUTO INVALIDO.
                    if (dados == "" && microterminalVo.listaProdutos != null && microterminalVo.listaProdutos.Count > 0)
                    {
                        encerrarPedido();
                    }
                    else
                    {
                        produtoEdicao = null;
                        if (dados != null && dados.Length > 0)
                        {
                            foreach (MicroterminalProdutoVo produto in RotinasMicroterminal.produtos)
                            {
                                if (produto.codigoProduto.Equals(dados))
                                {
                                    // A JSON round trip makes a separate object, so the quantity
                                    // and options set during ordering leave the shared catalog
                                    // entry unchanged. The options list starts empty because it
                                    // collects the operator's choices in state 9.
                                    produtoEdicao = JsonConvert.DeserializeObject<MicroterminalProdutoVo>(JsonConvert.SerializeObject(produto));
                                    produtoEdicao.opcionais = new List<String>();
                                    break;
                                }
                            }
                        }

                        if (produtoEdicao != null)
                        {
                            Rotina = 7;
                        }
                        else
                        {
                            Rotina = 5;

                            ServerSend(cmd.ApagaTela());
                            ServerSend("PRODUTO INVALIDO");
                            ServerSend(cmd.PosicionaCursorLLCC(2, 1));
                            Thread.Sleep(3000);
                        }

                        FluxoPedido(Rotina);
                    }


                }

                break;

            case 7:
                RotinaDel = 7;

                rx = "";
                dados = "";
                String descProduto = produtoEdicao.descricaoProduto;

                // Keeps the label within 10 characters so that, together with ' QTDE:', it fits on
                // one 16-character line. For example, a 12-character name keeps its first 9
                // characters plus a period.
                if (descProduto.Length > 10)
                {
                    descProduto = descProduto.Substring(0, 9) + ".";
                }

                ServerSend(cmd.ApagaTela());
                ServerSend(descProduto +" QTDE:");
                ServerSend(cmd.PosicionaCursorLLCC(2, 1));

                // When returning from the options step, the quantity already chosen is shown.
                // States 8 and 10 keep any quantity above zero and do not parse new input.
                if (produtoEdicao.quantidade > 0)
                {
                    ServerSend(produtoEdicao.quantidade + "");
                }

                
                Rotina = 10;

                break;

            case 8:
                RotinaDel = 8;

                dados = tratarComandos(dados);

                if (produtoEdicao != null)
                {
                    try
                    {
                        if (produtoEdicao.quantidade <= 0)
                        {

                            // A period in the quantity is allowed only when the unit name contains
                            // KG or L; otherwise a '#' is appended so convertDouble throws and the
                            // catch shows QUANTIDADE INVALIDA. For example, unit UN with 1.5
                            // becomes 1.5# and is rejected, while unit KG with 0.350 gives 0.35.
                            if (dados.Contains(".") && !(produtoEdicao.unidadeMedida.ToUpper().Contains("KG") || produtoEdicao.unidadeMedida.ToUpper().Contains("L")))
                            {
                                dados = dados + "#";
                            }
                            produtoEdicao.quantidade = convertDouble(dados);
                        }

                        //Carregar opcionais
                        
                        bool isOpcional = false;
                        String opcionaisEscolhidos = "";
                        String opcionaisDisponiveis = "";
                        // Numbers the catalog entry's options from 1 and splits them into already
                        // chosen and still available. For example, with options A, B, C and B
                        // chosen, the prompt lists 1,3.
                        foreach (MicroterminalProdutoVo produto in RotinasMicroterminal.produtos)
                        {
                            if (produto.idProduto.Equals(produtoEdicao.idProduto))
                            {
                                if (produto.opcionais != null && produto.opcionais.Count > 0)
                                {
                                    isOpcional = true;

                                    for (int y = 0; y < produto.opcionais.Count; y++)
                                    {
                                        String descOpcional = produto.opcionais[y];
                                        String indiceOpcional = (y + 1) + "";
                                        if (produtoEdicao.opcionais.Contains(descOpcional))
                                        {
                                            opcionaisEscolhidos += (opcionaisEscolhidos.Length == 0) ? indiceOpcional : "," + indiceOpcional;
                                        } else
                                        {
                                            opcionaisDisponiveis += (opcionaisDisponiveis.Length == 0) ? indiceOpcional : "," + indiceOpcional;
                                        }
                                    }
                                }


                                break;
                            }
                        }

                        // When options remain, the state moves to 9. Otherwise it moves to 7 after
                        // a short notice, which redraws the quantity screen.
                        if (opcionaisDisponiveis.Length > 0)
                        {
                            rx = "";
                            dados = "";

                            ServerSend(cmd.ApagaTela());
                            ServerSend("OPCOES (" + opcionaisDisponiveis + "):");
                            ServerSend(cmd.PosicionaCursorLLCC(2, 1));

                            Rotina = 9;
                        }
                        else
                        {
                            Rotina = 7;

                            ServerSend(cmd.ApagaTela());
                            ServerSend("SEM OPCOES");
                            ServerSend(cmd.PosicionaCursorLLCC(2, 1));
                            Thread.Sleep(3000);
                        }
                    }
                    catch (Exception ex)
                    {
                        ex.GetBaseException();
                        Rotina = 7;

                        ServerSend(cmd.ApagaTela());
                        ServerSend("QUANTIDADE INVALIDA");
                        ServerSend(cmd.PosicionaCursorLLCC(2, 1));
                        Thread.Sleep(3000);
                    }
                }

                // When the new state is 9, rx has just been cleared, so this call finds no Enter
                // and waits for the option number.
                FluxoPedido(Rotina);

                break;

            case 9:
                if (rx == '\r'.ToString() | Microsoft.VisualBasic.Strings.Len(rx) > 1)
                {
                    dados = tratarComandos(dados);

                    // Enter with no number ends option selection and returns to the quantity
                    // screen.
                    if (dados == "")
                    {
                        Rotina = 7;
                    }
                    else if (produtoEdicao != null)
                    {
                        try
                        {
                            
                            // The option number is 1-based. A value of 0, a number above the
                            // option count, or non-numeric text throws and is caught below as
                            // OPCAO INVALIDA.
                            Int32 indexOpcional = int.Parse(dados);

                            bool isAdicionado = false;
                            foreach (MicroterminalProdutoVo produto in RotinasMicroterminal.produtos)
                            {
                                if (produto.idProduto.Equals(produtoEdicao.idProduto))
                                {
                                    if (produto.opcionais != null && produto.opcionais.Count > 0)
                                    {

                                        String descProdutoOp = produto.opcionais[indexOpcional - 1];
                                        if (!produtoEdicao.opcionais.Contains(descProdutoOp))
                                        {
                                            isAdicionado = true;
                                            produtoEdicao.opcionais.Add(descProdutoOp);
                                        }
                                    }

                                    
                                    break;
                                }
                            }

                            if (isAdicionado)
                            {
                                rx = "";
                                dados = "";

                                ServerSend(cmd.ApagaTela());
                                ServerSend("OPCAO:");
                                ServerSend(cmd.PosicionaCursorLLCC(2, 1));

                                // State 8 runs straight away below. Because the quantity is
                                // already set, it only recomputes the remaining options and
                                // redraws the list, or returns to the quantity screen when none
                                // remain.
                                Rotina = 8;
                            }
                            else
                            {
                                rx = "";
                                dados = "";

                                ServerSend(cmd.ApagaTela());
                                ServerSend("OPCAO JA ADICIONADA");
                                Rotina = 8;
                                Thread.Sleep(3000);
                            }

                        }
                        catch (Exception ex)
                        {
                            ex.GetBaseException();
                            Rotina = 8;

                            ServerSend(cmd.ApagaTela());
                            ServerSend("OPCAO INVALIDA");
                            ServerSend(cmd.PosicionaCursorLLCC(2, 1));
                            Thread.Sleep(3000);
                        }
                    }

                    FluxoPedido(Rotina);
                    
                }

                break;

            case 10:

                if (rx == '\r'.ToString() | Microsoft.VisualBasic.Strings.Len(rx) > 1)
                {
                    dados = tratarComandos(dados);

                    if (produtoEdicao != null)
                    {
                        try
                        {
                            if (produtoEdicao.quantidade <= 0)
                            {
                                if (dados.Contains(".") && !(produtoEdicao.unidadeMedida.ToUpper().Contains("KG") || produtoEdicao.unidadeMedida.ToUpper().Contains("L")))
                                {
                                    dados = dados + "#";
                                }
                                produtoEdicao.quantidade = convertDouble(dados);
                            }

                            // The edited copy goes into the order list and the working copy is
                            // released, so the next product starts from a fresh lookup.
                            microterminalVo.listaProdutos.Add(produtoEdicao);
                            produtoEdicao = null;

                            Rotina = 5;

                            ServerSend(cmd.ApagaTela());
                            ServerSend("PROD. ADICIONADO");
                            ServerSend(cmd.PosicionaCursorLLCC(2, 1));
                            Thread.Sleep(1000);
                        }
                        catch (Exception ex)
                        {
                            ex.GetBaseException();
                            // On a bad quantity the operator returns to the quantity screen with
                            // the same product still in progress.
                            Rotina = 7;

                            ServerSend(cmd.ApagaTela());
                            ServerSend("QUANTIDADE INVALIDA");
                            ServerSend(cmd.PosicionaCursorLLCC(2, 1));
                            Thread.Sleep(3000);
                        }
                    }


                    FluxoPedido(Rotina);

                    

                }

                break;

        }
    }

    /// <summary>
    /// Shows a comanda's total. State 31 runs straight from state 4 with dados already stripped of
    /// its t suffix, and state 32 formats and displays the value.
    /// </summary>
    private void FluxoTotalComanda(int sRotina)
    {

        switch (sRotina)
        {
            case 31:
                RotinaDel = 3;

                if (rx == '\r'.ToString() | Microsoft.VisualBasic.Strings.Len(rx) > 1)
                {
                    microterminalVo.identificadorComanda = dados;
                    microterminalVo.processo = "TOTAL_COMANDA";
                    microterminalVo = RequestTALVAREX.enviaRequisicaoTALVAREX(microterminalVo);

                    if (microterminalVo.tipoMsg == MicroterminalVo.TIPO_MSG_SUCCESS && microterminalVo.codigoMsg == 1)
                    {
                        Rotina = 32;
                        ValidarFluxoRotina();
                    }
                    else if (microterminalVo.tipoMsg == MicroterminalVo.TIPO_MSG_DANGER && microterminalVo.codigoMsg == 3)
                    {
                        ServerSend(cmd.ApagaTela());
                        ServerSend("COMANDA INVALIDA");
                        ServerSend(cmd.PosicionaCursorLLCC(2, 1));

                        Rotina = 3;

                        Thread.Sleep(3000);
                        ValidarFluxoRotina();
                    }
                    else
                    {
                        ServerSend(cmd.ApagaTela());
                        ServerSend("ERRO COMANDA");
                        ServerSend(cmd.PosicionaCursorLLCC(2, 1));

                        Rotina = 3;

                        Thread.Sleep(3000);
                        ValidarFluxoRotina();
                    }
                }

                break;

            case 32:
                rx = "";
                dados = "";

                // Formats the total with a comma as the decimal separator. A value printed as 25
                // becomes 25,00 and one printed as 12.5 becomes 12,5; only a value with no
                // separator is padded.
                String valTotal = microterminalVo.valorTotal + "";
                valTotal = valTotal.Replace(".", ",");

                if (!valTotal.Contains(","))
                {
                    valTotal += ",00";
                };

                ServerSend(cmd.ApagaTela());
                ServerSend("TOTAL DA COMANDA:");
                ServerSend(cmd.PosicionaCursorLLCC(2, 1));
                ServerSend(valTotal + "");

                // Rotina is set to 1 without redrawing, so the total stays on screen until the
                // next Enter runs the operator prompt.
                Rotina = 1;

                break;
        }
    }

    /// <summary>
    /// Closes a comanda. State 41 runs straight from state 4 with the f suffix removed. On success,
    /// state 42 shows COMANDA BLOQUEADA and returns to operator login after 3 seconds; failures go
    /// back to the comanda prompt.
    /// </summary>
    private void FluxoFecharComanda(int sRotina)
    {
        switch (sRotina)
        {
            case 41:
                RotinaDel = 3;

                if (rx == '\r'.ToString() | Microsoft.VisualBasic.Strings.Len(rx) > 1)
                {
                    microterminalVo.identificadorComanda = dados;
                    microterminalVo.processo = "FECHAR_COMANDA";
                    microterminalVo = RequestTALVAREX.enviaRequisicaoTALVAREX(microterminalVo);

                    if (microterminalVo.tipoMsg == MicroterminalVo.TIPO_MSG_SUCCESS && microterminalVo.codigoMsg == 1)
                    {
                        Rotina = 42;
                        ValidarFluxoRotina();
                    }
                    else if (microterminalVo.tipoMsg == MicroterminalVo.TIPO_MSG_DANGER && microterminalVo.codigoMsg == 3)
                    {
                        ServerSend(cmd.ApagaTela());
                        ServerSend("COMANDA INVALIDA");
                        ServerSend(cmd.PosicionaCursorLLCC(2, 1));

                        Rotina = 3;

                        Thread.Sleep(3000);
                        ValidarFluxoRotina();
                    }
                    else
                    {
                        ServerSend(cmd.ApagaTela());
                        ServerSend("ERRO FECHAR COMANDA");
                        ServerSend(cmd.PosicionaCursorLLCC(2, 1));

                        Rotina = 3;

                        Thread.Sleep(3000);
                        ValidarFluxoRotina();
                    }
                }

                break;

            case 42:
                rx = "";
                dados = "";

                ServerSend(cmd.ApagaTela());
                ServerSend("COMANDA BLOQUEADA");
                ServerSend(cmd.PosicionaCursorLLCC(2, 1));

                Rotina = 1;

                Thread.Sleep(3000);
                ValidarFluxoRotina();
                break;
        }
    }

    /// <summary>
    /// Moves a comanda's contents to another comanda, using text such as 12m34 that tratarComandos
    /// builds from 12,2,34.
    /// </summary>
    private void FluxoAgruparComanda(int sRotina)
    {
        switch (sRotina)
        {
            case 51:
                RotinaDel = 3;

                if (rx == '\r'.ToString() | Microsoft.VisualBasic.Strings.Len(rx) > 1)
                {

                    // tratarComandos produces a lowercase m, but an uppercase M in dados is also
                    // accepted as the separator.
                    char chrSeparacao = 'm';
                    if (dados.Contains("M"))
                    {
                        chrSeparacao = 'M';
                    }
             
                    String[] ids = dados.Split(chrSeparacao);
                    // Both identifiers must be non-empty. For example, 12m34 sends origin 12 and
                    // destination 34, while m34 or 12m is rejected; any parts after a second
                    // separator are ignored.
                    if(ids != null && ids.Length > 1 && ids[0].Length > 0 && ids[1].Length > 0)
                    {
                        microterminalVo.identificadorComanda = ids[0];
                        microterminalVo.identificadorComandaDestino = ids[1];

                        microterminalVo.processo = "TRANSFERENCIA_COMANDA";
                        microterminalVo = RequestTALVAREX.enviaRequisicaoTALVAREX(microterminalVo);

                        if (microterminalVo.tipoMsg == MicroterminalVo.TIPO_MSG_SUCCESS && microterminalVo.codigoMsg == 1)
                        {
                            Rotina = 52;
                            ValidarFluxoRotina();
                        }
                        else if (microterminalVo.tipoMsg == MicroterminalVo.TIPO_MSG_DANGER && microterminalVo.codigoMsg == 3)
                        {
                            ServerSend(cmd.ApagaTela());
                            ServerSend("COMANDA INVALIDA");
                            ServerSend(cmd.PosicionaCursorLLCC(2, 1));

                            Rotina = 3;

                            Thread.Sleep(3000);
                            ValidarFluxoRotina();
                        }
                        else
                        {
                            ServerSend(cmd.ApagaTela());
                            ServerSend("ERRO TRANSF COMANDA");
                            ServerSend(cmd.PosicionaCursorLLCC(2, 1));

                            Rotina = 3;

                            Thread.Sleep(3000);
                            ValidarFluxoRotina();
                        }
                    }
                    else
                    {
                        ServerSend(cmd.ApagaTela());
                        ServerSend("COMANDA INVALIDA");
                        ServerSend(cmd.PosicionaCursorLLCC(2, 1));

                        Rotina = 3;

                        Thread.Sleep(3000);
                        ValidarFluxoRotina();
                    }
                    
                }

                break;

            case 52:
                rx = "";
                dados = "";

                ServerSend(cmd.ApagaTela());
                ServerSend("COMANDA TRANSFERIDA");
                ServerSend(cmd.PosicionaCursorLLCC(2, 1));

                Rotina = 1;

                Thread.Sleep(3000);
                ValidarFluxoRotina();
                break;
        }
    }

    private void FluxoVerificarComanda(int sRotina)
    {
        switch (sRotina)
        {
            case 61:
                indexLista = 0;

                // DELETE while browsing returns to the comanda prompt.
                RotinaDel = 3;
                dados = tratarComandos(dados);

                microterminalVo.identificadorComanda = dados;
                microterminalVo.processo = "COMANDA";
                // The COMANDA reply becomes the request for CONSULTAR_PRODUTO, and only the second
                // reply's status decides whether the list is shown.
                microterminalVo = RequestTALVAREX.enviaRequisicaoTALVAREX(microterminalVo);

                microterminalVo.processo = "CONSULTAR_PRODUTO";
                microterminalVo = RequestTALVAREX.enviaRequisicaoTALVAREX(microterminalVo);

                if (microterminalVo.tipoMsg == MicroterminalVo.TIPO_MSG_SUCCESS && microterminalVo.codigoMsg == 1)
                {
                    Rotina = 62;
                    ValidarFluxoRotina();
                }
                else
                {
                    ServerSend(cmd.ApagaTela());
                    ServerSend("ERRO VERIF COMANDA");
                    ServerSend(cmd.PosicionaCursorLLCC(2, 1));

                    Rotina = 3;

                    Thread.Sleep(3000);
                    ValidarFluxoRotina();
                }

                break;

            case 62:
                rx = "";

                if (microterminalVo.listaProdutos != null && microterminalVo.listaProdutos.Count > 0)
                {
                    // Past the last item, the index is pulled back to the last one without
                    // redrawing. For example, with 3 items, Enter at index 2 makes it 3; this
                    // check then fails and the index becomes 2 again, so the screen stays the
                    // same.
                    if(indexLista + 1 <=  microterminalVo.listaProdutos.Count)
                    {
                        ServerSend(cmd.ApagaTela());

                        ServerSend(microterminalVo.listaProdutos[indexLista].descricaoProduto);
                        ServerSend(cmd.PosicionaCursorLLCC(2, 1));
                        if (indexLista + 1 < microterminalVo.listaProdutos.Count)
                            ServerSend(microterminalVo.listaProdutos[indexLista + 1].descricaoProduto);
                    } else
                    {
                        indexLista = microterminalVo.listaProdutos.Count - 1;
                    }
                   
                }
                
                break;
        }
    }

    /// <summary>
    /// Asks the server for the order's printout, sends any returned extract to WebSocketImpressao,
    /// and returns to the product prompt.
    /// </summary>
    private void FluxoImprimirProdutos(int sRotina)
    {
        switch (sRotina)
        {

            case 71:
                // State 71 is entered from a period press, so rx is '.' and the request runs at
                // once.
                if (rx == '\r'.ToString() | rx == ".")
                {
                    microterminalVo.processo = "IMPRIMIR_PRODUTO";
                    microterminalVo = RequestTALVAREX.enviaRequisicaoTALVAREX(microterminalVo);

                    if(microterminalVo.extrato != null)
                    {
                        AldeVo.WebSocketImpressao webSocketImpressao = new AldeVo.WebSocketImpressao();
                        webSocketImpressao.Print(microterminalVo.extrato);
                    }

                    Rotina = 5;
                    ValidarFluxoRotina();
                }

                break;
        }
    }

    #endregion

    #region UTEIS

    /// <summary>
    /// Normalises typed text before it is used. It removes Enter and backspace bytes (backspace
    /// does not delete the previous character) and all 0x06 bytes, and turns the comma key
    /// sequences into action letters. The ',2,' replacement must come first: in 5,2,13 it yields
    /// 5m13, whereas replacing ',1' first would give 5,2f3.
    /// </summary>
    private String tratarComandos(String comando)
    {

        comando = comando.Replace('\r'.ToString(), "");
        comando = comando.Replace('\b'.ToString(), "");
        comando = comando.Replace(",2,", "m");
        comando = comando.Replace(",1", "f");

        comando = comando.Replace(",3", "t");

        while (comando.Contains('\x06'.ToString()))
        {
            comando = comando.Replace('\x06'.ToString(), "");
        }


        return comando;
    }

    /// <summary>
    /// Sends the whole order for the current comanda. On success, the session object is reset and
    /// kitchen print URLs from the reply are printed one by one. When the selected location's
    /// utilizaCatraca setting is on, AcoesComandas.gerarXml is also called for the comanda.
    /// </summary>
    private void encerrarPedido()
    {
        microterminalVo.processo = "ENCERRAR_PEDIDO";

        // The identifier is captured before the request because, on success, microterminalVo is
        // replaced by a new object before the gerarXml call.
        String comandaPrintCatraca = null;
        if (microterminalVo.identificadorComanda != null && microterminalVo.identificadorComanda != "")
        {
            comandaPrintCatraca = microterminalVo.identificadorComanda;
        }

        MicroterminalVo microterminalVoResp = RequestTALVAREX.enviaRequisicaoTALVAREX(microterminalVo);

        if (microterminalVoResp.tipoMsg == MicroterminalVo.TIPO_MSG_SUCCESS && microterminalVoResp.codigoMsg == 1)
        {
            microterminalVo = new MicroterminalVo();

            Rotina = 1;

            ServerSend(cmd.ApagaTela());
            ServerSend("PED. FINALIZADO");
            ServerSend(cmd.PosicionaCursorLLCC(2, 1));

            if (microterminalVoResp.produtosParaCozinhaMicroterminal != null)
            {
                foreach (String url in microterminalVoResp.produtosParaCozinhaMicroterminal)
                {
                    AldeVo.WebSocketImpressao webSocketImpressao = new AldeVo.WebSocketImpressao();
                    webSocketImpressao.Print(url);
                }

                
            }

            if (Configuration.localSelecionado != null && Configuration.localSelecionado.localConfigVo != null && Configuration.localSelecionado.localConfigVo.utilizaCatraca && comandaPrintCatraca != null && comandaPrintCatraca != "")
            {
                // Builds the same kind of string array that WebSocketCatraca produces by splitting
                // a message on '|||'.
                String[] informacoesProcesso = { comandaPrintCatraca, "CriandoComanda"};
                TelmeNo.AcoesComandas.gerarXml(informacoesProcesso);
            }

        }
        else if (microterminalVoResp.codigoMsg == 3)
        {
            // Code 3 discards the order, reloads the shared catalog and restarts at operator
            // login.
            microterminalVo = new MicroterminalVo();

            carregarProdutos();

            Rotina = 1;

            ServerSend(cmd.ApagaTela());
            ServerSend("ERRO PEDIDO PROD");
            ServerSend(cmd.PosicionaCursorLLCC(2, 1));
            Thread.Sleep(2000);
        }
        else
        {
            // Other failures keep the order, so the operator can retry from the product prompt.
            Rotina = 5;

            ServerSend(cmd.ApagaTela());
            ServerSend("ERRO PEDIDO");
            ServerSend(cmd.PosicionaCursorLLCC(2, 1));
        }

        comandaPrintCatraca = null;

        // Every outcome pauses 3 seconds and then draws either state 1 or state 5.
        Thread.Sleep(3000);
        ValidarFluxoRotina();
    }

    /// <summary>
    /// Parses with a period as decimal separator and a comma as group separator, whatever the
    /// machine culture. For example, 1.5 gives 1.5 and 1,500 gives 1500, while text that is not a
    /// number, such as 1.5#, throws FormatException.
    /// </summary>
    private Double convertDouble(String valor)
    {
        NumberFormatInfo numberInfo = new NumberFormatInfo();
        numberInfo.NumberDecimalSeparator = ".";
        numberInfo.NumberGroupSeparator = ",";

        return Convert.ToDouble(valor, numberInfo);
    }

    #endregion
}
