/*
 * Accepts raw TCP connections on port 3010 and turns each message into print jobs. A background
 * thread accepts clients and starts one thread per client; that thread reads one message, splits
 * it into commands on &&& and fields on |||, prints each command and skips the whole message if
 * its session number was seen before. The session list is static, so it is shared by every Server
 * instance and all client threads, and is guarded by locking on itself.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;

namespace SatBrivaDor
{
    class Server
    {
        private TcpListener tcpListener;
        private Thread listenThread;
        /// <summary>
        /// Session numbers of messages already printed; entries are only added, never removed.
        /// </summary>
        private static List<string> listaNumeroSessao = new List<string>();
        public Server()
        {
            Log.Logar("Classe Server iniciada para ler Socket",true);
           
            try
            {
                tcpListener = new TcpListener(IPAddress.Any, 3010);
                this.listenThread = new Thread(new ThreadStart(ListenForClients));
                this.listenThread.Start();
            }
            catch (Exception ex)
            {
                Console.Write(ex);
                Log.Logar("Server construtor - ERRO Message: " + ex.Message);
                Log.Logar("Server construtor - ERRO InnerException: " + ex.InnerException);
                Log.Logar("Server construtor - ERRO StackTrace: " + ex.StackTrace);
            }
        }

        private void ListenForClients()
        {
            this.tcpListener.Start();

            // Never returns; each accepted client gets its own thread, so one slow client does not
            // hold up the others.
            while (true)
            {
                //blocks until a client has connected to the server
                TcpClient client = this.tcpListener.AcceptTcpClient();

                //create a thread to handle communication
                //with connected client
                Thread clientThread = new Thread(new ParameterizedThreadStart(HandleClientComm));
                clientThread.Start(client);
            }
        }

        private void HandleClientComm(object client)
        {
            try
            {
                Log.Logar("Server - Dados recebidos no socket - inicio: " + DateTime.Now.ToString());
                TcpClient tcpClient = (TcpClient)client;
                NetworkStream clientStream = tcpClient.GetStream();
                // A message can be at most ReceiveBufferSize bytes; any further bytes stay unread.
                byte[] message = new byte[tcpClient.ReceiveBufferSize];
                int lidos = 0;
                // A message split across TCP segments is read until no more of it has arrived.
                do
                {
                    lidos += clientStream.Read(message, lidos, message.Length - lidos);
                } while (clientStream.DataAvailable && lidos < message.Length);
                string dadosRecebido = Encoding.UTF8.GetString(message, 0, lidos);

                string[] comandosRecebidos = dadosRecebido.Split(new string[] { "&&&" }, StringSplitOptions.None);
                string[] novaImpressao = dadosRecebido.Split(new string[] { "|||" }, StringSplitOptions.None);
                
                // The session number is the last |||-separated field of the whole message, with
                // NUL characters removed, whichever command it belongs to.
                string numeroSessao = novaImpressao[novaImpressao.Length - 1].Replace("\0", string.Empty);                

                //Proteção para requisições duplicadas
                bool duplicada;
                lock (listaNumeroSessao) duplicada = listaNumeroSessao.Contains(numeroSessao);
                if (duplicada)
                {
                    Console.WriteLine("Requisição duplicada: " + numeroSessao);
                    Log.Logar("Server - Requisição duplicada - " + numeroSessao);
                }
                else
                {
                    // The first command carries one extra leading field, so its text is at index
                    // 1; after it every index drops by one. Example: in a later command
                    // t2|||imp2|||url2 the text is t2 at index 0, and since its 3 fields are not
                    // more than idxSessao 3, the second branch prints it on imp2.
                    int idxTexto = 1, idxImpressora = 2, idxUrlQrCode = 3, idxSessao = 4;
                    bool primeiraImpressao = true;
                    foreach (var c in comandosRecebidos)
                    {
                        novaImpressao = c.Split(new string[] { "|||" }, StringSplitOptions.None);

                        // Enough fields to reach the session index means a QR code URL is passed
                        // too; with fewer but more than one field only text and printer are used,
                        // PADRAO standing in when there is no printer field. A single-field
                        // command is skipped.
                        if (novaImpressao.Length > idxSessao)
                        {
                            string impressora = novaImpressao[idxImpressora];
                            ImpressaoFactory impressaoPedido = new ImpressaoFactory(novaImpressao[idxTexto], impressora, novaImpressao[idxUrlQrCode]);
                            impressaoPedido.Printing();
                        }
                        else if (novaImpressao.Length > 1)
                        {
                            string impressora = novaImpressao.Length > 2 ? novaImpressao[idxImpressora] : "PADRAO";
                            ImpressaoFactory impressaoPedido = new ImpressaoFactory(novaImpressao[idxTexto], impressora);
                            impressaoPedido.Printing();
                        }

                        if (primeiraImpressao)
                        {
                            primeiraImpressao = false;
                            idxTexto = 0;
                            idxImpressora = 1;
                            idxUrlQrCode = 2;
                            idxSessao = 3;
                        }
                    }

                    // The session is recorded only after all its commands were printed.
                    lock (listaNumeroSessao) listaNumeroSessao.Add(numeroSessao);
                }

                // Writes the whole buffer back to the client, message.Length bytes, not just the
                // lidos bytes received.
                clientStream.Write(message, 0, message.Length);
            }
            catch (Exception ex)
            {
                Console.Write(ex);
                Log.Logar("Server - ERRO Message: " + ex.Message);
                Log.Logar("Server - ERRO InnerException: " + ex.InnerException);
                Log.Logar("Server - ERRO StackTrace: " + ex.StackTrace);
            }
            finally
            {
                ((TcpClient)client).Close();
            }
        }
    }
}
