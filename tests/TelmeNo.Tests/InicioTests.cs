using System.Data.SQLite;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading;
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
            var icone = (NotifyIcon)typeof(SatBrivaDor.AldeVoContext).GetField("notifyIcon", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(programa.Contexto);
            Menu.MenuItemCollection itens = icone.ContextMenu.MenuItems;
            Assert.Equal(new[] { "Versão: 1.0.0.0", "-", "Informações", "-", "Ativar log pedido", "-", "Exit" }, itens.Cast<MenuItem>().Select(i => i.Text));

            programa.NaTela(() => itens[4].PerformClick());
            Assert.True(LogPedido.Ativo);
            Assert.Equal("Desativar log pedido", icone.ContextMenu.MenuItems[4].Text);
            programa.NaTela(() => icone.ContextMenu.MenuItems[4].PerformClick());
            Assert.False(LogPedido.Ativo);

            var janela = (SatBrivaDor.Configuration)typeof(SatBrivaDor.AldeVoContext).GetField("configWindow", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(programa.Contexto);
            programa.NaTela(() => icone.ContextMenu.MenuItems[2].PerformClick(), false);
            for (int i = 0; i < 100 && !janela.Visible; i++)
                Thread.Sleep(100);
            Assert.True(janela.Visible);
            Assert.Single(janela.Controls.Find("btnLogin", false));
            programa.NaTela(janela.Close);
        }
    }
}
