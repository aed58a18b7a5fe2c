// Stand-in for the ordering platform's web service, for this program's runs and tests: the HTTP
// side (System.Net.HttpListener on http://127.0.0.1:<port>/pedidosService/), the Basic-token
// check, the routes, and the public API tests use in-process (Servidor.Start, Stop and state
// readers).
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace PedidosService
{
    public sealed class Servidor : IDisposable
    {
        const string Raiz = "/pedidosService/";

        readonly HttpListener ouvinte = new HttpListener();
        readonly Estado estado;
        readonly Thread laco;
        volatile bool parando;

        /// <summary>Port it listens on.</summary>
        public int Porta { get; }

        /// <summary>http://127.0.0.1:&lt;port&gt;/pedidosService/, the value for urlServicoPedidos.</summary>
        public string Url { get; }

        /// <summary>Starts listening on 127.0.0.1:<paramref name="port"/> (0: a free port), with
        /// the state seeded from <paramref name="dataFile"/> (null: dados.json beside this
        /// assembly).</summary>
        public static Servidor Start(int port, string dataFile = null)
        {
            if (dataFile == null)
                dataFile = Path.Combine(Path.GetDirectoryName(typeof(Servidor).Assembly.Location), "dados.json");
            return new Servidor(port == 0 ? PortaLivre() : port, Path.GetFullPath(dataFile));
        }

        Servidor(int porta, string arquivoDados)
        {
            estado = new Estado(arquivoDados);
            Porta = porta;
            Url = "http://127.0.0.1:" + porta + Raiz;
            ouvinte.Prefixes.Add(Url);
            ouvinte.Start();
            laco = new Thread(Escutar) { IsBackground = true, Name = "PedidosService" };
            laco.Start();
        }

        public void Stop()
        {
            if (parando)
                return;
            parando = true;
            try { ouvinte.Stop(); ouvinte.Close(); } catch (Exception) { }
            laco.Join(2000);
        }

        public void Dispose() => Stop();

        // ---------- state, for tests (copies) ----------

        /// <summary>Orders still waiting to be printed, with their impressorasErro and failures.</summary>
        public IList<PedidoAguardando> PedidosAguardando() => estado.PedidosAguardando();

        /// <summary>Orders reported printed, in that order.</summary>
        public IList<PedidoAguardando> PedidosImpressos() => estado.PedidosImpressos();

        /// <summary>The tab with this number, or null.</summary>
        public Comanda Comanda(string identificador) => estado.Comanda(identificador);

        /// <summary>Adds an order waiting to be printed (tipo COMANDA or DELIVERY).</summary>
        public void AdicionarPedidoAguardando(PedidoAguardando pedido) => estado.AdicionarPedidoAguardando(pedido);

        // ---------- HTTP ----------

        void Escutar()
        {
            while (!parando)
            {
                HttpListenerContext contexto;
                try
                {
                    contexto = ouvinte.GetContext();
                }
                catch (Exception)
                {
                    if (parando)
                        return;
                    continue;
                }
                ThreadPool.QueueUserWorkItem(_ => Atender(contexto));
            }
        }

        void Atender(HttpListenerContext contexto)
        {
            string rota = contexto.Request.Url.AbsolutePath;
            if (rota.StartsWith(Raiz, StringComparison.OrdinalIgnoreCase))
                rota = rota.Substring(Raiz.Length);
            int status = 200;
            JToken resposta;
            string detalhe = "";
            try
            {
                if (contexto.Request.HttpMethod != "POST")
                {
                    status = 405;
                    resposta = Info("danger", "Use POST.");
                }
                else
                {
                    string corpo;
                    using (var leitor = new StreamReader(contexto.Request.InputStream, new UTF8Encoding(false)))
                        corpo = leitor.ReadToEnd();
                    JObject json = corpo.Trim() == "" ? new JObject() : JObject.Parse(corpo);

                    JObject usuario = null;
                    bool login = rota.Equals("Usuario/login", StringComparison.OrdinalIgnoreCase);
                    if (!login)
                        usuario = estado.UsuarioDoToken(contexto.Request.Headers["Authorization"]);

                    if (!login && usuario == null)
                    {
                        status = 401;
                        resposta = Info("danger", "Usuário não autenticado.");
                    }
                    else
                    {
                        switch (rota.ToLowerInvariant())
                        {
                            case "usuario/login":
                                resposta = estado.Login(json);
                                break;
                            case "microterminalcomandas/comandomicroterminal":
                                detalhe = " " + json["processo"];
                                resposta = estado.Microterminal(json);
                                break;
                            case "impressao/listarpedidosnaoimpressosappimpressao":
                                resposta = estado.ListarNaoImpressos(json, usuario);
                                break;
                            case "comanda/atualizapedidoimpresso":
                                resposta = estado.AtualizaImpresso("COMANDA", json);
                                break;
                            case "delivery/atualizapedidoimpressodelivery":
                                resposta = estado.AtualizaImpresso("DELIVERY", json);
                                break;
                            default:
                                status = 404;
                                resposta = Info("danger", "Rota desconhecida: " + rota);
                                break;
                        }
                    }
                }
            }
            catch (JsonException e)
            {
                status = 400;
                resposta = Info("danger", "JSON inválido: " + e.Message);
            }
            catch (Exception e)
            {
                status = 500;
                resposta = Info("danger", e.GetType().Name + ": " + e.Message);
            }

            Console.WriteLine("PedidosService: " + rota + detalhe + " " + status);

            try
            {
                byte[] bytes = new UTF8Encoding(false).GetBytes(resposta.ToString(Formatting.None));
                contexto.Response.StatusCode = status;
                contexto.Response.ContentType = "application/json; charset=utf-8";
                contexto.Response.ContentLength64 = bytes.Length;
                contexto.Response.OutputStream.Write(bytes, 0, bytes.Length);
                contexto.Response.OutputStream.Close();
            }
            catch (Exception)
            {
                // the client went away
            }
        }

        static JObject Info(string tipo, string mensagem) => new JObject { ["tipo"] = tipo, ["mensagem"] = mensagem };

        static int PortaLivre()
        {
            var l = new TcpListener(IPAddress.Loopback, 0);
            l.Start();
            int porta = ((IPEndPoint)l.LocalEndpoint).Port;
            l.Stop();
            return porta;
        }
    }
}
