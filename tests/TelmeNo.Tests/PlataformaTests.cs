/*
 * Drives the running tray program end to end through one shared Programa fixture: it logs in
 * through the program's window, talks to the microterminal server over TCP and runs the print job
 * directly. Every test of the "Programa" collection uses the same program instance. The logged-in
 * user and place are kept in static Configuration fields, so they carry from one test to the next,
 * and the print-job test sets them itself instead of using the window. Printing is checked by
 * counting the files in Programa.Impressora before and after each action.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using PedidosService;
using TelmeNo.GestorImpressao;
using Xunit;
using Configuration = SatBrivaDor.Configuration;

namespace TelmeNo.Tests
{
    [Collection("Programa")]
    public class PlataformaTests
    {
        private readonly Programa programa;

        public PlataformaTests(Programa programa)
        {
            this.programa = programa;
        }

        /// <summary>
        /// The text is set inside NaTela so the controls change on the window's own thread, and
        /// Clicar then presses the button there, so the login runs as a user's would.
        /// </summary>
        private void EntrarPelaJanela(string email, string senha)
        {
            programa.AbrirJanela();
            programa.NaTela(() =>
            {
                programa.Controle("txtEmail").Text = email;
                programa.Controle("txtSenha").Text = senha;
            });
            programa.Clicar("btnLogin");
        }

        [Fact]
        public void LoginAceitoNaJanelaERecusadoComSenhaErrada()
        {
            EntrarPelaJanela("caixa@lanchonete.example", "caixa123");
            Assert.Equal(2, Configuration.usuarioLogado.id);
            Assert.Equal("Quiosque", Configuration.localSelecionado.descricao);
            Assert.Equal("Logado: Caixa Quiosque - Quiosque", programa.Controle("lblUsuario").Text);

            // The login request is called directly, not through the window, and a wrong password
            // must give null rather than a user.
            Assert.Null(RequestTALVAREX.enviaRequisicaoTalvarexLogin("caixa@lanchonete.example", "errada"));
        }

        /// <summary>
        /// A microterminal: types one key at a time and reads its display.
        /// </summary>
        private class Microterminal
        {
            /// <summary>
            /// The connection opens when the object is built, so the btnMicroterminal click must
            /// have started the server before new Microterminal() runs.
            /// </summary>
            private readonly NetworkStream fluxo = new TcpClient("127.0.0.1", 1025).GetStream();
            private readonly StringBuilder tela = new StringBuilder();

            /// <summary>
            /// Sends each key as one ASCII byte, 60 ms apart, then reads until the received text
            /// contains esperado or 300 reads or 50 ms waits have passed. If the prompt never
            /// comes, the caller's assertion fails on whatever was shown. The buffer is cleared
            /// before returning, so each call returns only what arrived during it, and bytes sent
            /// after esperado stay in the socket for the next call.
            /// </summary>
            public string Digitar(string teclas, string esperado)
            {
                foreach (char tecla in teclas)
                {
                    fluxo.WriteByte((byte)tecla);
                    Thread.Sleep(60);
                }
                var lidos = new byte[1024];
                for (int i = 0; i < 300 && !tela.ToString().Contains(esperado); i++)
                {
                    if (fluxo.DataAvailable)
                        tela.Append(Encoding.ASCII.GetString(lidos, 0, fluxo.Read(lidos, 0, lidos.Length)));
                    else
                        Thread.Sleep(50);
                }
                string mostrado = tela.ToString();
                tela.Clear();
                return mostrado;
            }

            public void Fechar()
            {
                fluxo.Close();
            }
        }

        [Fact]
        public void MicroterminalFinalizaPedidoTotalizaEFechaComanda()
        {
            // A new random folder for each run keeps tab files such as 15.xml from earlier runs
            // out of the check below.
            string pasta = Path.Combine(Path.GetTempPath(), "catraca-" + Path.GetRandomFileName());
            AcoesComandas.definirPasta(pasta);
            EntrarPelaJanela("caixa@lanchonete.example", "caixa123");
            // The same button is clicked again in finally, so the server is stopped for later
            // tests even when an assertion fails.
            programa.Clicar("btnMicroterminal");
            try
            {
                var terminal = new Microterminal();
                Assert.Contains("OPERADOR:", terminal.Digitar("", "OPERADOR:"));
                Assert.Contains("COMANDA:", terminal.Digitar("1\r", "COMANDA:"));
                Assert.Contains("ADD PRODUTO:", terminal.Digitar("15\r", "ADD PRODUTO:"));
                Assert.Contains("X-Burguer QTDE:", terminal.Digitar("10\r", "QTDE:"));
                Assert.Contains("PROD. ADICIONADO", terminal.Digitar("2\r", "ADD PRODUTO:"));
                // Counting the files before the empty Enter lets NovosTrabalhos check that
                // finishing the order makes exactly one print job.
                int antes = Directory.GetFiles(Programa.Impressora).Length;
                Assert.Contains("PED. FINALIZADO", terminal.Digitar("\r", "PED. FINALIZADO"));
                Assert.Single(ImpressaoTests.NovosTrabalhos(antes, 1));
                Assert.Contains("OPERADOR:", terminal.Digitar("", "OPERADOR:"));
                Assert.Contains("EVENTO=\"C\"", File.ReadAllText(Path.Combine(pasta, "15.xml")));

                terminal.Digitar("1\r", "COMANDA:");
                // The tab's listing ("." after its number): "," adds to it, a second "," goes back to the tab.
                terminal.Digitar("15.", "X-Burguer");
                Assert.Contains("ADD PRODUTO:", terminal.Digitar(",", "ADD PRODUTO:"));
                terminal.Digitar(",", "COMANDA:");
                Assert.Contains("TOTAL DA COMANDA:\u001b[2;1H37,00", terminal.Digitar("15,3\r", "37,00"));
                terminal.Digitar("\r1\r", "COMANDA:");
                // Tab 12's product ids are taken before the transfer so they can be compared with
                // tab 15 afterwards. Skip(1) passes over the line that the first order put on tab
                // 15.
                var linhas12 = programa.Plataforma.Comanda("12").Linhas.Select(l => l.IdProduto).ToList();
                Assert.Contains("COMANDA TRANSFERIDA", terminal.Digitar("12,2,15\r", "OPERADOR:"));
                Assert.Empty(programa.Plataforma.Comanda("12").Linhas);
                Assert.Equal(linhas12, programa.Plataforma.Comanda("15").Linhas.Skip(1).Select(l => l.IdProduto));
                terminal.Digitar("1\r", "COMANDA:");
                // Option 1 on tab 15 blocks the tab, and the platform must then report it as not
                // open.
                Assert.Contains("COMANDA BLOQUEADA", terminal.Digitar("15,1\r", "OPERADOR:"));
                Assert.False(programa.Plataforma.Comanda("15").Aberta);
                terminal.Digitar("1\r", "COMANDA:");
                // After the block, choosing tab 15 again must show COMANDA BLOQUEADA instead of
                // the product prompt.
                Assert.Contains("COMANDA BLOQUEADA", terminal.Digitar("15\r", "BLOQUEADA"));

                // The terminal leaves at the prompt: its loop ends and the process falls back to idle.
                terminal.Digitar("", "OPERADOR:");
                terminal.Fechar();
                // The 200 ms pause lets the server see the disconnect. After that, the process
                // must use less than 500 ms of CPU in the next second, which a loop spinning on
                // the closed connection would exceed.
                Thread.Sleep(200);
                TimeSpan processador = Process.GetCurrentProcess().TotalProcessorTime;
                Thread.Sleep(1000);
                Assert.True(Process.GetCurrentProcess().TotalProcessorTime - processador < TimeSpan.FromMilliseconds(500));
            }
            finally
            {
                programa.Clicar("btnMicroterminal");
            }
        }

        [Fact]
        public void JobImpressaoImprimeEReportaPedidosEFalhas()
        {
            Configuration.usuarioLogado = RequestTALVAREX.enviaRequisicaoTalvarexLogin("gestor@lanchonete.example", "gestor123");
            Configuration.localSelecionado = Configuration.usuarioLogado.local;
            // Order 301 names the printer "DESLIGADA", and the assertions below expect it to fail
            // and stay waiting. Two new print files must appear, and orders 101 and 201 must be
            // reported as printed.
            programa.Plataforma.AdicionarPedidoAguardando(new PedidoAguardando { Tipo = "DELIVERY", Id = 301, IdLocal = 1, Texto = "DELIVERY 301", Impressora = "DESLIGADA" });
            int antes = Directory.GetFiles(Programa.Impressora).Length;

            new JobImpressao().Execute();

            Assert.Equal(2, ImpressaoTests.NovosTrabalhos(antes, 2).Length);
            Assert.Equal(new[] { 101, 201 }, programa.Plataforma.PedidosImpressos().Select(p => p.Id));
            PedidoAguardando falhou = Assert.Single(programa.Plataforma.PedidosAguardando());
            Assert.Equal(301, falhou.Id);
            // The failed printer's name is recorded followed by a comma.
            Assert.Equal("DESLIGADA,", falhou.ImpressorasErro);
        }
    }
}
