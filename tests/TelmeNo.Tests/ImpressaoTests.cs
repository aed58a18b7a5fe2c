/*
 * Sends print messages to the program on port 3010 and checks both the replies and the job files
 * that appear in the Programa.Impressora folder. A message holds jobs separated by &&&, each with
 * fields separated by ||| and a session id last; Sessao gives a fresh GUID per call so sessions
 * never collide. Because the folder keeps jobs from every test, each test counts the files first,
 * and NovosTrabalhos returns only those beyond that count.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading;
using Xunit;

namespace TelmeNo.Tests
{
    [Collection("Programa")]
    public class ImpressaoTests
    {
        private static string Imprimir(string mensagem)
        {
            return Programa.Enviar(":3010/impressao", mensagem);
        }

        /// <summary>
        /// The jobs the printer stand-in received after the given count, waiting for them to arrive.
        /// </summary>
        public static string[] NovosTrabalhos(int antes, int esperados)
        {
            // Waits up to 100 × 100 ms, about 10 s, for the count to reach antes + esperados, then
            // 500 ms more so a late extra job is still seen; the result is the files past the
            // first antes in name order, so new jobs must sort after older ones.
            for (int i = 0; i < 100 && Directory.GetFiles(Programa.Impressora).Length < antes + esperados; i++)
                Thread.Sleep(100);
            Thread.Sleep(500);
            return Directory.GetFiles(Programa.Impressora).OrderBy(f => f).Skip(antes).ToArray();
        }

        private static string Sessao()
        {
            return Guid.NewGuid().ToString();
        }

        [Fact]
        public void TicketComCodigosSaiNaImpressora()
        {
            int antes = Directory.GetFiles(Programa.Impressora).Length;
            string ticket = "<h1><bold>PEDIDO 12\n<small>pequeno\n<barcode128>123456\n<qrcode>https://exemplo.test/1";

            Assert.Equal("ok", Imprimir("|||" + ticket + "|||TERMICA|||https://exemplo.test/nota|||" + Sessao()));

            string trabalho = Assert.Single(NovosTrabalhos(antes, 1));
            Assert.StartsWith("%!PS", File.ReadAllText(trabalho));
        }

        [Fact]
        public void VariosTicketsImprimemUmaVezPorSessao()
        {
            int antes = Directory.GetFiles(Programa.Impressora).Length;
            string sessao = Sessao();
            string mensagem = "|||cozinha|||TERMICA|||" + sessao + "&&&FICHAbar|||TERMICA|||" + sessao;

            Assert.Equal("ok", Imprimir(mensagem));
            Assert.Equal(2, NovosTrabalhos(antes, 2).Length);

            // The same session again is refused by name and prints nothing: asking for 3 jobs
            // makes the wait run its full 10 s and still find only 2.
            Assert.Equal("Requisição duplicada: " + sessao, Imprimir(mensagem));
            Assert.Equal(2, NovosTrabalhos(antes, 3).Length);
        }

        [Fact]
        public void ImpressoraQueFalhaOuNaoExisteENomeadaESeuTrabalhoCancelado()
        {
            string sessao = Sessao();
            Assert.Equal("DESLIGADA,", Imprimir("|||teste|||DESLIGADA|||" + sessao + "&&&cozinha|||TERMICA|||https://exemplo.test/nota|||" + sessao));

            // Empty output from lpstat -o means no job remains queued for DESLIGADA, so the failed
            // job was cancelled.
            var lpstat = Process.Start(new ProcessStartInfo("lpstat", "-o DESLIGADA") { UseShellExecute = false, RedirectStandardOutput = true });
            Assert.Equal("", lpstat.StandardOutput.ReadToEnd());

            // A queue removed while the program runs prints nothing: it is named too.
            Assert.Equal("ok", Imprimir("|||teste|||REMOVIDA|||" + Sessao()));
            Process.Start("lpadmin", "-x REMOVIDA").WaitForExit();
            Assert.Equal("REMOVIDA,", Imprimir("|||teste|||REMOVIDA|||" + Sessao()));
        }

        [Fact]
        public void ComandaNaSegundaMetadeDaMensagemImprime()
        {
            int antes = Directory.GetFiles(Programa.Impressora).Length;

            Assert.Equal("ok", Imprimir("|||linha um\nlinha dois\nlinha tres\nCOMANDA 5|||TERMICA|||" + Sessao()));
            Assert.Single(NovosTrabalhos(antes, 1));
        }
    }
}
