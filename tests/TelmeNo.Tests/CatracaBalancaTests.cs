/*
 * Sends two catraca messages to the program on port 3020 and waits for each comanda's XML file in
 * a fresh temporary folder set through AcoesComandas.definirPasta, expecting EVENTO C for the
 * first and L for the second; the other test expects a balança request on port 3010 to answer 1.
 */
using System.Data.SQLite;
using System.IO;
using System.Threading;
using Xunit;

namespace TelmeNo.Tests
{
    [Collection("Programa")]
    public class CatracaBalancaTests
    {
        [Fact]
        public void CatracaGravaArquivoDaComandaNaPastaEscolhida()
        {
            string pasta = Path.Combine(Path.GetTempPath(), "catraca-" + Path.GetRandomFileName());
            AcoesComandas.definirPasta(pasta);
            // Another setting stored after the folder is not taken for it.
            using (var conexao = new SQLiteConnection("Data Source=" + Path.Combine(Programa.Pasta, "db.sqlite")))
            {
                conexao.Open();
                new SQLiteCommand("INSERT INTO CONFIGURACAO VALUES ('OUTRA_CONFIGURACAO', '" + Path.GetTempPath() + "')", conexao).ExecuteNonQuery();
            }

            Assert.Contains("EVENTO=\"C\"", EnviarCatraca("41|||CriandoComanda", Path.Combine(pasta, "41.xml")));
            Assert.Contains("EVENTO=\"L\"", EnviarCatraca("42|||PagandoComanda", Path.Combine(pasta, "42.xml")));
        }

        private static string EnviarCatraca(string mensagem, string arquivo)
        {
            Programa.Enviar(":3020/catraca", mensagem, false);
            // Polls for the file up to 50 times at 100 ms, about 5 s; if it never appears,
            // ReadAllText throws and the test fails.
            for (int i = 0; i < 50 && !File.Exists(arquivo); i++)
                Thread.Sleep(100);
            return File.ReadAllText(arquivo);
        }

        [Fact]
        public void BalancaSemPortaAbertaResponde1()
        {
            Assert.Equal("1", Programa.Enviar(":3010/impressao", "INTEGRACAO_BALANCA"));
        }
    }
}
