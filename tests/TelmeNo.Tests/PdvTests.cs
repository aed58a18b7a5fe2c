/*
 * Sends delivery and table orders to the program on port 3010 and reads back what it wrote into
 * the POS database, opened as the SQLite file programa.Pdv.DatabaseFile. Linhas turns each row
 * into its values joined by |, which the assertions compare as strings. The tests share that
 * database, so each uses its own order number, phone and table, and one derives the expected
 * client code from the current maximum.
 */
using System;
using System.Collections.Generic;
using System.Data.SQLite;
using System.Globalization;
using System.Linq;
using Xunit;

namespace TelmeNo.Tests
{
    [Collection("Programa")]
    public class PdvTests
    {
        private readonly Programa programa;

        public PdvTests(Programa programa)
        {
            this.programa = programa;
        }

        /// <summary>
        /// The rows a query finds in the POS stand-in's database, each as its values joined by |.
        /// </summary>
        private List<string> Linhas(string sql)
        {
            using (var conexao = new SQLiteConnection("Data Source=" + programa.Pdv.DatabaseFile))
            {
                conexao.Open();
                var linhas = new List<string>();
                using (var leitor = new SQLiteCommand(sql, conexao).ExecuteReader())
                    while (leitor.Read())
                        linhas.Add(string.Join("|", Enumerable.Range(0, leitor.FieldCount).Select(i => Convert.ToString(leitor.GetValue(i), CultureInfo.InvariantCulture))));
                return linhas;
            }
        }

        /// <summary>
        /// A delivery order without tipoEntrega; its last item's valorFinal is given by ultimoValor.
        /// </summary>
        private static string Delivery(int numero, string telefone, string ultimoValor = "\"valorFinal\":10")
        {
            // Order numero 7 is expected in the tables as 70000, 8 and 9 as 80000 and 90000, and
            // 12 as 120000; phone 11987654321 is expected split into DDD 11 and Telefone
            // 987654321.
            return "INTEGRACAO_PNM|||{\"numeroPedido\":" + numero + ",\"stDataHoraUsuarioInc\":\"05/06/2020 09:24:57\",\"stDataEstimativaEntrega\":\"05/06/2020 09:56:09\","
                + "\"valorTotal\":45,\"taxaEntrega\":5,\"cidadeStr\":\"São Paulo\",\"ufStr\":\"São Paulo\","
                + "\"cliente\":{\"nome\":\"Maria Souza\",\"telefone\":\"" + telefone + "\",\"endereco\":\"Rua das Flores\",\"numero\":\"100\",\"bairro\":\"Centro\",\"cep\":\"01000-000\"},"
                + "\"listaPedidoClienteProduto\":[{\"produto\":{\"idExterno\":501,\"descricao\":\"Pizza Grande\",\"listaProdutoComplemento\":["
                + "{\"produto\":{\"idExterno\":601,\"descricao\":\"Calabresa\"}},{\"produto\":{\"idExterno\":602,\"descricao\":\"Catupiry\",\"tipoProduto\":{\"id\":9}}}]},"
                + "\"quantidade\":2,\"valorFinal\":30,\"observacao\":\"sem cebola\"},{\"produto\":{\"idExterno\":502,\"descricao\":\"Refrigerante\"},\"quantidade\":1," + ultimoValor + "}]}";
        }

        [Fact]
        public void PedidoDeliveryCriaClienteEGravaPedidoEItens()
        {
            string maior = Linhas("SELECT MAX([Código Cliente]) FROM Clientes").Single();
            // An empty Clientes table gives a NULL maximum, read as an empty string, so the first
            // client gets 1001; otherwise the next code follows the highest, e.g. 1005 gives 1006.
            string codigo = (maior == "" ? 1001 : int.Parse(maior) + 1).ToString();

            Assert.Equal("ok", Programa.Enviar(":3010/impressao", Delivery(7, "11987654321")));

            Assert.Equal(new[] { codigo + "|Maria Souza|11|987654321|SAO PAULO|SP|3550308|35|1" },
                Linhas("SELECT [Código Cliente],[Nome Cliente],DDD,Telefone,Cidade,Estado,[IBGE Municipio],[IBGE UF],Loja FROM Clientes WHERE Telefone = '987654321'"));
            Assert.Equal(new[] { "1|1|70000" }, Linhas("SELECT CodigoLoja,Status,NumeroPedido FROM PedidosDelivery WHERE NumeroPedido = 70000"));
            Assert.Equal(new[] { "DINHEIRO|45" }, Linhas("SELECT [Forma de Pagamento],Valor FROM [Entrega Pagamento] WHERE [Nº Pedido] = 70000"));
            Assert.Equal(new[] { codigo + "|5" }, Linhas("SELECT [Código Cliente],TaxaEntrega FROM [Contas Fechadas] WHERE [Nº Cupom] = 70000"));
            // Complement rows are priced 0.02 each and their total is taken from the item holding
            // them: 30 − 0.02 − 0.02 = 29.96 for the pizza, and 29.96 / 2 = 14.98 per unit.
            // Complements are numbered right after their item and prefixed with * or, where
            // tipoProduto is given, with -.
            Assert.Equal(new[]
            {
                "1|501|Pizza Grande|2|14.98|29.96|sem cebola; |" + codigo + "|-8888|-3|0",
                "2|601| * Calabresa|1|0.02|0.02||" + codigo + "|-8888|-3|0",
                "3|602| - Catupiry|1|0.02|0.02||" + codigo + "|-8888|-3|0",
                "4|502|Refrigerante|1|10|10||" + codigo + "|-8888|-3|0",
            }, Linhas("SELECT [Contador Inteiros],[Código Produto],[Nome Produto],Quantidade,[Preço],SubTotalItem,[Observação],[Código Cliente],Mesa,[Mesa Original],[Retirada Balcão] FROM Movimentação WHERE [Nº Cupom Entrega] = 70000 ORDER BY [Contador Inteiros]"));
        }

        [Fact]
        public void SegundoPedidoDoMesmoTelefoneUsaOMesmoCliente()
        {
            Assert.Equal("ok", Programa.Enviar(":3010/impressao", Delivery(8, "21912345678")));
            Assert.Equal("ok", Programa.Enviar(":3010/impressao", Delivery(9, "21912345678")));

            // Both orders use the same phone, so Single expects one client row, and both closed
            // accounts must point to it.
            string codigo = Linhas("SELECT [Código Cliente] FROM Clientes WHERE DDD = '21' AND Telefone = '912345678'").Single();
            Assert.Equal(new[] { codigo, codigo }, Linhas("SELECT [Código Cliente] FROM [Contas Fechadas] WHERE [Nº Cupom] IN (80000, 90000)"));
        }

        [Fact]
        public void PedidoMesaGravaProdutosEComplementosNaMesaAberta()
        {
            string mesa = "INTEGRACAO_PNM_MESA|||{\"identificador\":55,\"comanda\":{\"identificador\":\"8\",\"dataHoraUsuarioInc\":1591359897000},\"produtos\":["
                + "{\"produto\":{\"idExterno\":501,\"descricao\":\"Pizza Grande\"},\"quantidade\":1,\"valorTotal\":40,\"valorUnitario\":40,\"listaComandaProdutoComplemento\":["
                + "{\"quantidade\":1,\"produtoComplemento\":{\"produto\":{\"idExterno\":601,\"descricao\":\"Calabresa\"}}},"
                + "{\"quantidade\":2,\"produtoComplemento\":{\"produto\":{\"idExterno\":603,\"descricao\":\"Bacon\",\"tipoProduto\":{\"id\":8}}}}]},"
                + "{\"produto\":{\"idExterno\":502,\"descricao\":\"Refrigerante\"},\"quantidade\":2,\"valorTotal\":12,\"valorUnitario\":6}]}";

            Assert.Equal("ok", Programa.Enviar(":3010/impressao", mesa));

            // dataHoraUsuarioInc is UTC; the row keeps the local hour.
            int hora = DateTimeOffset.FromUnixTimeMilliseconds(1591359897000).LocalDateTime.Hour;
            // Contador Inteiros is the table identificador 55 followed by the row's position, 551
            // to 554. Here complements cost 0.01 per unit: 40 − 0.01 − 2 × 0.01 = 39.97 for the
            // pizza; Calabresa, without tipoProduto, gets no prefix.
            Assert.Equal(new[]
            {
                "551|501|Pizza Grande|1|39.97|39.97|" + hora,
                "552|601|Calabresa|1|0.01|0.01|" + hora,
                "553|603| - Bacon|2|0.01|0.02|" + hora,
                "554|502|Refrigerante|2|6|12|" + hora,
            }, Linhas("SELECT [Contador Inteiros],[Código Produto],[Nome Produto],Quantidade,[Preço],SubTotalItem,Hora FROM Movimentação WHERE Mesa = 8 AND [Situação] = 'MESA ABERTA' ORDER BY [Contador Inteiros]"));
        }

        [Fact]
        public void PedidoQueFalhaNoMeioRespondeOErroENaoGravaNada()
        {
            // A null valorFinal on the last item makes the order fail after earlier rows could
            // have been written; none of the four tables may hold order 120000, so the whole write
            // must be undone.
            Assert.NotEqual("ok", Programa.Enviar(":3010/impressao", Delivery(12, "31955554444", "\"valorFinal\":null")));
            Assert.Empty(Linhas("SELECT [Nº Cupom] FROM [Contas Fechadas] WHERE [Nº Cupom] = 120000 UNION ALL SELECT [Nº Pedido] FROM [Entrega Pagamento] WHERE [Nº Pedido] = 120000"
                + " UNION ALL SELECT NumeroPedido FROM PedidosDelivery WHERE NumeroPedido = 120000 UNION ALL SELECT [Nº Cupom Entrega] FROM Movimentação WHERE [Nº Cupom Entrega] = 120000"));

            // The second product has neither valorTotal nor valorUnitario, so this table order
            // fails after its first product, and table 9 must stay empty.
            string mesa = "INTEGRACAO_PNM_MESA|||{\"identificador\":77,\"comanda\":{\"identificador\":\"9\",\"dataHoraUsuarioInc\":1591359897000},\"produtos\":["
                + "{\"produto\":{\"idExterno\":502,\"descricao\":\"Refrigerante\"},\"quantidade\":1,\"valorTotal\":6,\"valorUnitario\":6},{\"produto\":{\"idExterno\":501,\"descricao\":\"Pizza Grande\"},\"quantidade\":1}]}";
            Assert.NotEqual("ok", Programa.Enviar(":3010/impressao", mesa));
            Assert.Empty(Linhas("SELECT * FROM Movimentação WHERE Mesa = 9"));
        }
    }
}
