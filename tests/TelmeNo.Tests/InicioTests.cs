/*
 * Checks the program's state after start through the shared Programa instance passed to the
 * constructor: a db.sqlite file holding a CONFIGURACAO table in Programa.Pasta, a tray menu whose
 * fifth item toggles LogPedido.Ativo along with its own text, and a window that shows the Entrar
 * button once reopened.
 */
using System.Data.SQLite;
using System.IO;
using System.Linq;
using System.Windows.Forms;
using Xunit;

namespace TelmeNo.Tests
{
    [Collection("Programa")]
    public class InicioTests
    {
        private readonly Programa programa;

        public InicioTests(Programa programa)
        {
            this.programa = programa;
        }

        [Fact]
        public void InicioCriaBancoSqliteComTabelaConfiguracao()
        {
            string banco = Path.Combine(Programa.Pasta, "db.sqlite");
            Assert.True(File.Exists(banco));
            using (var conexao = new SQLiteConnection("Data Source=" + banco))
            {
                conexao.Open();
                var cmd = new SQLiteCommand("SELECT count(*) FROM sqlite_master WHERE name = 'CONFIGURACAO'", conexao);
                Assert.Equal(1L, (long)cmd.ExecuteScalar());
            }
        }

        [Fact]
        public void MenuAbreJanelaEAlternaLogPedido()
        {
            NotifyIcon icone = programa.Icone;
            Menu.MenuItemCollection itens = icone.ContextMenu.MenuItems;
            Assert.Equal(new[] { "Versão: 1.0.0.0", "-", "Informações", "-", "Ativar log pedido", "-", "Exit" }, itens.Cast<MenuItem>().Select(i => i.Text));

            // Index 4 is the Ativar log pedido entry in the list asserted just above.
            programa.NaTela(() => itens[4].PerformClick());
            Assert.True(LogPedido.Ativo);
            Assert.Equal("Desativar log pedido", icone.ContextMenu.MenuItems[4].Text);
            programa.NaTela(() => icone.ContextMenu.MenuItems[4].PerformClick());
            Assert.False(LogPedido.Ativo);

            // Closing first means the window opens from a known state, whatever earlier tests left
            // on screen.
            programa.FecharJanela();
            programa.AbrirJanela();
            Assert.True(programa.Janela.Visible);
            Assert.Equal("Entrar", programa.Controle("btnLogin").Text);
        }
    }
}
