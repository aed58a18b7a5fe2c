using System;
using System.IO;
using System.Threading;
using System.Windows.Forms;
using WebSocketSharp;
using Xunit;

namespace TelmeNo.Tests
{
    /// <summary>
    /// Starts the program once, as Program.Main does, for every test of the collection.
    /// </summary>
    public class Programa : IDisposable
    {
        public static readonly string Pasta = Path.GetDirectoryName(Environment.GetCommandLineArgs()[0]);
        public static readonly string Impressora = "/tmp/telmeno-impressora";

        internal SatBrivaDor.AldeVoContext Contexto;
        private SynchronizationContext tela;

        /// <summary>
        /// Runs the tray program on its own thread, as Program.Main does.
        /// </summary>
        public Programa()
        {
            File.Delete(Path.Combine(Pasta, "db.sqlite"));
            var iniciado = new ManualResetEvent(false);
            var thread = new Thread(() =>
            {
                Contexto = new SatBrivaDor.AldeVoContext();
                tela = SynchronizationContext.Current;
                iniciado.Set();
                Application.Run(Contexto);
            });
            thread.SetApartmentState(ApartmentState.STA);
            thread.IsBackground = true;
            thread.Start();
            iniciado.WaitOne();
        }

        /// <summary>
        /// Runs an action on the program's window thread; Post returns at once, as a click does.
        /// </summary>
        public void NaTela(Action acao, bool espera = true)
        {
            if (espera)
                tela.Send(_ => acao(), null);
            else
                tela.Post(_ => acao(), null);
        }

        public void Dispose()
        {
            NaTela(Application.ExitThread);
        }

        /// <summary>
        /// Sends one message to the program's WebSocket server and returns its reply, if any.
        /// </summary>
        public static string Enviar(string caminho, string mensagem, bool esperaResposta = true)
        {
            using (var ws = new WebSocket("ws://127.0.0.1" + caminho))
            {
                string resposta = null;
                var recebida = new ManualResetEvent(false);
                ws.OnMessage += (s, e) => { resposta = e.Data; recebida.Set(); };
                ws.Connect();
                ws.Send(mensagem);
                recebida.WaitOne(esperaResposta ? 120000 : 1000);
                return resposta;
            }
        }
    }

    [CollectionDefinition("Programa")]
    public class ProgramaCollection : ICollectionFixture<Programa>
    {
    }
}
