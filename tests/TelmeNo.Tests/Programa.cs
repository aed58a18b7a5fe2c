using System;
using System.IO;
using System.Linq;
using System.Reflection;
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
        public readonly PedidosService.Servidor Plataforma = PedidosService.Servidor.Start(18080);
        public readonly TdsServer.Servidor Pdv = TdsServer.Servidor.Start(11433, Path.Combine(Path.GetTempPath(), "pdv-" + Path.GetRandomFileName()));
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
        /// The window "Informações" of the running program.
        /// </summary>
        internal SatBrivaDor.Configuration Janela
        {
            get { return (SatBrivaDor.Configuration)typeof(SatBrivaDor.AldeVoContext).GetField("configWindow", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(Contexto); }
        }

        internal NotifyIcon Icone
        {
            get { return (NotifyIcon)typeof(SatBrivaDor.AldeVoContext).GetField("notifyIcon", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(Contexto); }
        }

        internal Control Controle(string nome)
        {
            return Janela.Controls.Find(nome, false).Single();
        }

        /// <summary>
        /// Opens the window from the tray menu, as a user does, unless it is open.
        /// </summary>
        internal void AbrirJanela()
        {
            if (!Janela.Visible)
                NaTela(Icone.ContextMenu.MenuItems[2].PerformClick, false);
            for (int i = 0; i < 100 && !Janela.Visible; i++)
                Thread.Sleep(100);
        }

        /// <summary>
        /// Closes the window and lets its modal loop end.
        /// </summary>
        internal void FecharJanela()
        {
            if (Janela.Visible)
                NaTela(Janela.Close);
            for (int i = 0; i < 5; i++)
            {
                Thread.Sleep(100);
                NaTela(() => { });
            }
        }

        /// <summary>
        /// Clicks a button of the window, opening it first.
        /// </summary>
        internal void Clicar(string botao)
        {
            AbrirJanela();
            NaTela(((Button)Controle(botao)).PerformClick);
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
            FecharJanela();
            NaTela(() =>
            {
                Icone.Dispose();
                Janela.Dispose();
                Application.ExitThread();
            });
            Plataforma.Stop();
            Pdv.Stop();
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
