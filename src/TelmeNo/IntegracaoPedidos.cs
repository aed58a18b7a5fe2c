/*
 * Turns order JSON from an external ordering service into rows of a point-of-sale SQL Server
 * database. For a delivery order, the customer is first found by phone or created, in a
 * transaction of its own. The PedidosDelivery, Entrega Pagamento, Contas Fechadas and Movimentação
 * rows then follow in a second transaction. A table order writes only Movimentação rows for its
 * table number. All SQL runs on the connection and transaction held in two instance fields, which
 * OpenDB replaces on every call, so helpers must run between their caller's OpenDB and CloseDB,
 * and calls must not overlap on one instance. Complements are written as one-cent rows, and those
 * cents are taken off the parent item so that the row totals still add up.
 */
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using SatBrivaDor;
using System;
using System.Configuration;
using System.Data.SqlClient;
using System.Globalization;
using System.Text;

namespace TelmeNo
{
    /// <summary>
    /// Writes orders from the ordering platform into the point-of-sale database. Delivery orders go
    /// through BuscarPedidosTalvarex and table orders through BuscarPedidosMesaTalvarex. Every
    /// method after OpenDB uses the single sqlConn field and its transaction sqlTrans, so the
    /// helpers only work while a connection opened by their caller is held there. CloseDB commits;
    /// closing the connection after a failure rolls back what was written.
    /// </summary>
    class IntegracaoPedidos
    {
        /// <summary>
        /// Connection used by whichever method last called OpenDB; every SqlCommand in the class is
        /// created on it. It is null until the first OpenDB runs, which is why the catch blocks
        /// test it before closing.
        /// </summary>
        private SqlConnection sqlConn = null;
        /// <summary>
        /// Transaction begun on sqlConn by OpenDB. Every command is enlisted in it, and nothing
        /// written becomes permanent until CloseDB commits. Closing sqlConn without a commit
        /// discards those writes.
        /// </summary>
        private SqlTransaction sqlTrans = null;
        /// <summary>
        /// Store code, read once when the instance is created and kept as text. It is bound to Int
        /// parameters in PedidosDelivery, Contas Fechadas, Movimentação, Clientes and the MAX
        /// lookup, so the setting must hold numeric text or those commands fail when executed.
        /// </summary>
        private string codigoLoja = ConfigurationManager.AppSettings["codigoLoja"];

        /// <summary>
        /// Writes one delivery order in this sequence: customer, PedidosDelivery row, cash payment,
        /// closed bill, then one Movimentação row per item and per complement. Returns "ok", or the
        /// error, and then none of the order's rows stay.
        /// </summary>
        public String BuscarPedidosTalvarex(String jsonPedido)
        {
            // Every exception raised in the body, whether from parsing, the customer step or SQL,
            // ends in the catch below, so this method reports failure through its return value and
            // does not throw.
            try
            {
                // The pedidoTeste setting must exist: Equals on a missing (null) setting throws,
                // and the catch turns that into the returned error. Only the exact text "1"
                // switches to the embedded order.
                String isTeste = ConfigurationManager.AppSettings["pedidoTeste"];
                if (isTeste.Equals("1"))
                {
                    // In test mode the caller's JSON is discarded and this fixed order is
                    // processed instead, so every run writes the same order number, customer phone
                    // and items.
                    jsonPedido = "{\"usuarioInc\":\"{\\\"id\\\":48,\\\"nomeUsuario\\\":\\\"Usuario Teste\\\"}\",\"dataHoraUsuarioInc\":\"2020-06-05T12:24:57.000Z\",\"id\":498828,\"cliente\":{\"id\":243109,\"nome\":\"Cliente Teste\",\"email\":\"cliente@loja.example\",\"telefone\":\"11900000000\",\"telefoneCel\":\"11900000000\",\"endereco\":\"Rua Exemplo\",\"numero\":\"100\",\"bairro\":\"Bairro Exemplo\",\"cep\":\"00000-000\",\"strIsVendaPrazo\":\"Não\",\"strBloqueado\":\"Não\",\"latitude\":-23.5,\"longitude\":-46.6},\"local\":{\"id\":113,\"descricao\":\"Loja Exemplo\",\"utilizaAplicativoImpressao\":true,\"enderecoCompleto\":\"null Brasil\",\"cidadeStr\":\"\",\"ufStr\":\"\"},\"categoriaLancamento\":{\"id\":280},\"tempoEntrega\":31,\"tipoEntrega\":{\"id\":1,\"descricao\":\"Cliente aguardando\"},\"endereco\":\"Rua Exemplo\",\"numero\":\"100\",\"bairro\":\"Bairro Exemplo\",\"listaPedidoClienteProduto\":[{\"uuid\":\"1d0b9164-823b-40ce-8f57-89614c1c7461\",\"id\":1036044,\"produto\":{\"id\":1063403,\"descricao\":\"Americana\",\"tipoProduto\":{\"id\":7}},\"quantidade\":1,\"valorFinal\":3},{\"uuid\":\"52caa8e8-1ff3-484f-846e-5c3191947e39\",\"id\":1036045,\"produto\":{\"id\":3566,\"descricao\":\"Cerveja Brahma\",\"descricaoVenda\":\"Cerveja Brahma\",\"valorVenda\":5,\"tipoProduto\":{\"id\":1},\"tipoMovEstoque\":\"S\",\"opcionais\":\"[\\\"Limão\\\",\\\"Sal\\\"]\",\"produtoPizza\":false},\"quantidade\":1,\"valorFinal\":11}],\"pago\":false,\"entregue\":false,\"cancelado\":false,\"numeroPedido\":6,\"stDataHoraUsuarioInc\":\"05/06/2020 09:24:57\",\"telefone\":\"11900000000\",\"telefoneCel\":\"11900000000\",\"cep\":\"00000-000\",\"dataEstimativaEntrega\":1591275369000,\"stDataEstimativaEntrega\":\"05/06/2020 09:56:09\",\"pedidoNaMao\":true,\"pedidoPronto\":false,\"pedidoAceito\":true,\"valorTotal\":14,\"opcaoLocalPedido\":\"LOC\",\"usuarioInclusao\":\"{\\\"id\\\":48,\\\"nomeUsuario\\\":\\\"Usuario Teste\\\"}\",\"utilizouTaxaServico\":false,\"statusPedido\":\"Pendente\",\"tipoPagamento\":\"Pagamento na entrega\",\"tipoPagamentoInfo\":\"14\",\"cidadeStr\":\"São Paulo\",\"ufStr\":\"São Paulo\",\"paisStr\":\"Brasil\",\"latitude\":-23.5,\"longitude\":-46.6,\"enderecoCompleto\":\"Rua Exemplo, 100 - Bairro Exemplo, São Paulo - São Paulo, Brasil\",\"impressora\":{\"id\":1233,\"localVo\":{\"id\":113,\"descricao\":\"Loja Exemplo\",\"enderecoCompleto\":\"null Brasil\",\"cidadeStr\":\"\",\"ufStr\":\"\"},\"marca\":\"Bematech\",\"modelo\":\"MP_4200TH\",\"enderecoIp\":\"192.168.2.180\",\"descricao\":\"TESTE\",\"tipoImpressora\":\"Rede\",\"impressoraPedido\":true,\"impressoraNfce\":true,\"impressoraAutoatendimento\":false,\"impressoraFicha\":false},\"descricao\":\"Cliente Teste\"}";
                }

                // The root must be a JSON object, or the cast fails. listaPedidoClienteProduto is
                // turned back into text and parsed again into a JArray, so a missing key throws
                // NullReferenceException and a value that is not an array fails the cast.
                var pedidoJsonObj = (JObject)JsonConvert.DeserializeObject(jsonPedido);
                JArray listaPedClienteProdutos = (JArray)JsonConvert.DeserializeObject(pedidoJsonObj["listaPedidoClienteProduto"].ToString());
                // These locals are reused across the product loop; codProduto, nomeProduto,
                // quantidadeProd and precoProd are reassigned for every item before they are used.
                float codProduto = 0;
                string nomeProduto = "";
                float quantidadeProd = 0;
                double precoProd = 0;
                float numeroPedido = 0;
                double valorTotal = 0;
                double valorTaxa = 0;

                // The cliente object is required; BuscarClienteTChef reads its telefone and nome
                // without defaults.
                JObject clienteObj = (JObject)JsonConvert.DeserializeObject(pedidoJsonObj["cliente"].ToString());

                // Both timestamp strings are parsed with the pt-BR culture, so they are read day
                // first, in dd/MM/yyyy HH:mm:ss form. A US-culture parse would swap day and month
                // whenever the day is 12 or less. A missing key throws before anything is written.
                CultureInfo culture = new CultureInfo("pt-BR");
                string estimativaPedido = pedidoJsonObj["stDataEstimativaEntrega"].ToString();
                DateTime estimativaDateTime = DateTime.Parse(estimativaPedido, culture);

                // The order time comes from stDataHoraUsuarioInc. It becomes DataPedido, the
                // payment's Data and DataCaixa, the closing time, each item's Data Entrega, Hora
                // and Data Movimento ECF, and a new customer's DataCriacao.
                string dataPedidoStr = pedidoJsonObj["stDataHoraUsuarioInc"].ToString();
                DateTime dataPedido = DateTime.Parse(dataPedidoStr, culture);

                // A missing numeroPedido becomes 1. The value is kept as a float and scaled on the
                // next line. It is the key written as NumeroPedido, Nº Pedido, Nº Cupom and each
                // item's Nº Cupom Entrega.
                numeroPedido = float.Parse(validaIsNulsetValue(pedidoJsonObj["numeroPedido"], "1"));
                // Worked example: numeroPedido 6 becomes 60000. The scaled value is bound to Int
                // parameters for Nº Cupom and Nº Cupom Entrega, so it must stay within the int
                // range, which holds for order numbers up to 214748.
                numeroPedido = numeroPedido * 10000; //deve-se diferenciar do mister chef

                // valorTotal is required, with no default. It becomes the single cash payment
                // amount and the Entrega Dinheiro value on each main item row.
                valorTotal = double.Parse(pedidoJsonObj["valorTotal"].ToString());
                // A missing taxaEntrega means no delivery fee. The fee goes to Contas Fechadas, to
                // each main item's Taxa Entrega and, for a new customer, to the Clientes row;
                // complement rows get 0.
                valorTaxa = double.Parse(validaIsNulsetValue(pedidoJsonObj["taxaEntrega"], "0"));

                // Runs before this method's own OpenDB. BuscarClienteTChef opens, commits and
                // closes a connection of its own, so a new customer is already stored before the
                // order rows begin and remains if the order later fails. Its rethrown exception
                // lands in this method's catch.
                Cliente cliente = BuscarClienteTChef(clienteObj, valorTaxa, dataPedido, pedidoJsonObj);

                // When tipoEntrega is missing, the empty string deserializes to null and
                // idTipoEntrega keeps 3. The id matters only in GerarComandProd: 3 writes Retirada
                // Balcão 0 and any other id writes 1, so the embedded order's id 1 gives 1.
                JObject tipoEntregaObj = (JObject)JsonConvert.DeserializeObject(validaIsNulsetValue(pedidoJsonObj["tipoEntrega"], ""));
                int idTipoEntrega = 3;
                if (tipoEntregaObj != null)
                {
                    idTipoEntrega = int.Parse(tipoEntregaObj["id"].ToString());
                }

                // guidVenda links the Contas Fechadas row (ChaveVenda) with every Movimentação row
                // of this order (GuidVenda). guidNf is shared by those item rows as GuidNfe. The
                // closed bill's ObjectID gets a separate fresh GUID.
                Guid guidVenda = Guid.NewGuid();
                Guid guidNf = Guid.NewGuid();
                // From here on, every command uses the connection and transaction this call
                // installs; the customer step's connection was already committed and closed by its
                // CloseDB.
                OpenDB();

                // One PedidosDelivery row per order, with Status 1 and the scaled order number.
                String strinstruciToPedidosDelivery = "INSERT INTO dbo.[PedidosDelivery]" +
                "([CodigoLoja],[Status],[NumeroPedido],[DataPedido])" +
                "VALUES" +
                 "(@CodigoLoja, @Status, @NumeroPedido, @DataPedido)";
                var sqlCommandTable1 = new SqlCommand(strinstruciToPedidosDelivery, sqlConn, sqlTrans);
                sqlCommandTable1.Parameters.Add("@CodigoLoja", System.Data.SqlDbType.Int);
                sqlCommandTable1.Parameters.Add("@Status", System.Data.SqlDbType.Int);
                sqlCommandTable1.Parameters.Add("@NumeroPedido", System.Data.SqlDbType.BigInt);
                sqlCommandTable1.Parameters.Add("@DataPedido", System.Data.SqlDbType.DateTime);
                // codigoLoja is a string bound to an Int parameter; the provider converts it when
                // the command runs, so a non-numeric setting fails here and the catch discards the
                // open transaction.
                sqlCommandTable1.Parameters["@CodigoLoja"].Value = codigoLoja;
                sqlCommandTable1.Parameters["@Status"].Value = 1;
                sqlCommandTable1.Parameters["@NumeroPedido"].Value = numeroPedido;
                sqlCommandTable1.Parameters["@DataPedido"].Value = dataPedido;
                sqlCommandTable1.ExecuteNonQuery();

                // Terminal number from settings. It is bound as Int here, and GerarComandProd
                // binds it as SmallInt and also runs float.Parse on it, so it must be a small
                // numeric string.
                string codigoTerminal = ConfigurationManager.AppSettings["codigoTerminal"];

                // Records the whole order as one cash payment of valorTotal by ADMIN.
                // tipoPagamento and tipoPagamentoInfo from the JSON are not read, so every
                // delivery order is booked as DINHEIRO.
                String strinstruciToPagamento = "INSERT INTO dbo.[Entrega Pagamento]" +
                 "([Codigo],[Forma de Pagamento],[Nº Pedido],[Valor],[SinalCaixaFechado],[Atendente],[EncontrouVinculo],[NumeroTerminal],[DataCaixa],[Data],[Sinal],[GravadoCaixa])" +
                "VALUES" +
                 "(@Codigo, @FormaPagamento, @NumPedido,@Valor, @SinalCaixaFechado, @Atendente,@EncontrouVinculo, @NumeroTerminal, @DataCaixa, @Data, @Sinal, @GravadoCaixa)";

                var sqlCommandTable11 = new SqlCommand(strinstruciToPagamento, sqlConn, sqlTrans);
                sqlCommandTable11.Parameters.Add("@Codigo", System.Data.SqlDbType.Int);
                sqlCommandTable11.Parameters.Add("@FormaPagamento", System.Data.SqlDbType.NVarChar);
                sqlCommandTable11.Parameters.Add("@NumPedido", System.Data.SqlDbType.BigInt);
                sqlCommandTable11.Parameters.Add("@Valor", System.Data.SqlDbType.Money);
                sqlCommandTable11.Parameters.Add("@SinalCaixaFechado", System.Data.SqlDbType.Bit);
                sqlCommandTable11.Parameters.Add("@Atendente", System.Data.SqlDbType.NVarChar);
                sqlCommandTable11.Parameters.Add("@EncontrouVinculo", System.Data.SqlDbType.Bit);
                sqlCommandTable11.Parameters.Add("@NumeroTerminal", System.Data.SqlDbType.Int);
                sqlCommandTable11.Parameters.Add("@DataCaixa", System.Data.SqlDbType.DateTime);
                sqlCommandTable11.Parameters.Add("@Data", System.Data.SqlDbType.DateTime);
                sqlCommandTable11.Parameters.Add("@Sinal", System.Data.SqlDbType.Bit);
                sqlCommandTable11.Parameters.Add("@GravadoCaixa", System.Data.SqlDbType.Bit);

                sqlCommandTable11.Parameters["@Codigo"].Value = 1;
                sqlCommandTable11.Parameters["@FormaPagamento"].Value = "DINHEIRO";
                sqlCommandTable11.Parameters["@NumPedido"].Value = numeroPedido;
                sqlCommandTable11.Parameters["@SinalCaixaFechado"].Value = 0;
                sqlCommandTable11.Parameters["@Valor"].Value = valorTotal;
                sqlCommandTable11.Parameters["@Atendente"].Value = "ADMIN";
                sqlCommandTable11.Parameters["@EncontrouVinculo"].Value = 1;
                sqlCommandTable11.Parameters["@NumeroTerminal"].Value = codigoTerminal;
                sqlCommandTable11.Parameters["@DataCaixa"].Value = dataPedido;
                sqlCommandTable11.Parameters["@Data"].Value = dataPedido;
                sqlCommandTable11.Parameters["@Sinal"].Value = 0;
                sqlCommandTable11.Parameters["@GravadoCaixa"].Value = 0;
                sqlCommandTable11.ExecuteNonQuery();

                // Closed-bill row for the order. Nº Cupom is the scaled order number and Código
                // Cliente is the id returned by BuscarClienteTChef. The delivery fee and guidVenda
                // tie it to the item rows written afterwards.
                string strinsFinalizarPedido = @"INSERT INTO dbo.[Contas Fechadas](" +
              "[Nº Cupom],[Mesa],[Data/Hora Fechamento],[Operador],[Período],[Nº Pessoas],[Valor Desconto]," +
      "[Sem Serviço],[Imprimir],[Operador Desconto],[Motivo Desconto],[Código Cliente],[Loja Cliente],[Validador Desconto]," +
      "[TaxaEntrega],[ObjectID],[ValorDescontoCombo],[ValorDescontoFidelidade],[ChaveVenda])" +
      "VALUES" +
      "(@NCupom,@Mesa,@DataHoraFechamento,@Operador,@Período,@NPessoas,@ValorDesconto," +
      "@SemServiço,@Imprimir,@OperadorDesconto,@MotivoDesconto,@CódigoCliente,@LojaCliente,@ValidadorDesconto," +
      "@TaxaEntrega,@ObjectID,@ValorDescontoCombo,@ValorDescontoFidelidade,@ChaveVenda)";

                var command = new SqlCommand(strinsFinalizarPedido, sqlConn, sqlTrans);
                command.Parameters.Add("@NCupom", System.Data.SqlDbType.Int);
                command.Parameters.Add("@Mesa", System.Data.SqlDbType.Float);
                command.Parameters.Add("@DataHoraFechamento", System.Data.SqlDbType.DateTime);
                command.Parameters.Add("@Operador", System.Data.SqlDbType.NVarChar);
                command.Parameters.Add("@Período", System.Data.SqlDbType.SmallInt);
                command.Parameters.Add("@NPessoas", System.Data.SqlDbType.SmallInt);
                command.Parameters.Add("@ValorDesconto", System.Data.SqlDbType.Float);
                command.Parameters.Add("@SemServiço", System.Data.SqlDbType.Bit);
                command.Parameters.Add("@Imprimir", System.Data.SqlDbType.Bit);
                command.Parameters.Add("@OperadorDesconto", System.Data.SqlDbType.NVarChar);
                command.Parameters.Add("@MotivoDesconto", System.Data.SqlDbType.NVarChar);
                command.Parameters.Add("@CódigoCliente", System.Data.SqlDbType.BigInt);
                command.Parameters.Add("@LojaCliente", System.Data.SqlDbType.Int);
                command.Parameters.Add("@ValidadorDesconto", System.Data.SqlDbType.NVarChar);
                command.Parameters.Add("@TaxaEntrega", System.Data.SqlDbType.Float);
                command.Parameters.Add("@ObjectID", System.Data.SqlDbType.UniqueIdentifier);
                command.Parameters.Add("@ValorDescontoCombo", System.Data.SqlDbType.Float);
                command.Parameters.Add("@ValorDescontoFidelidade", System.Data.SqlDbType.Float);
                command.Parameters.Add("@ChaveVenda", System.Data.SqlDbType.UniqueIdentifier);

                // numeroPedido is a float bound to an Int parameter; 60000.0 is sent as 60000.
                command.Parameters["@NCupom"].Value = numeroPedido;
                // This fixed Mesa value is the same one GerarComandProd writes as Mesa on every
                // delivery item row of the order.
                command.Parameters["@Mesa"].Value = -8888;
                command.Parameters["@DataHoraFechamento"].Value = dataPedido;
                command.Parameters["@Operador"].Value = "ADMIN";
                command.Parameters["@Período"].Value = 1;
                command.Parameters["@NPessoas"].Value = 0;
                command.Parameters["@ValorDesconto"].Value = 0;
                command.Parameters["@SemServiço"].Value = 0;
                command.Parameters["@Imprimir"].Value = 1;
                command.Parameters["@OperadorDesconto"].Value = "";
                command.Parameters["@MotivoDesconto"].Value = "";
                // cliente.id is whatever BuscarCliente last read back for the customer's phone.
                command.Parameters["@CódigoCliente"].Value = cliente.id;
                command.Parameters["@LojaCliente"].Value = codigoLoja;
                command.Parameters["@ValidadorDesconto"].Value = "";
                command.Parameters["@TaxaEntrega"].Value = valorTaxa;
                command.Parameters["@ObjectID"].Value = Guid.NewGuid();
                command.Parameters["@ValorDescontoCombo"].Value = 0;
                command.Parameters["@ValorDescontoFidelidade"].Value = 0;
                command.Parameters["@ChaveVenda"].Value = guidVenda;
                command.ExecuteNonQuery();


                // Running Contador Inteiros for this order's Movimentação rows. It starts at 1 and
                // is advanced after each main item and after each complement. Example: an item
                // with two complements followed by a plain item gives 1, 2, 3 and 4.
                int contadorInteiros = 1;
                //Buscar produtos
                foreach (var v in listaPedClienteProdutos)
                {
                    // Each list entry must be a JSON object; its produto is required and is parsed
                    // again from its text into a JObject.
                    var produtoPedidoObj = (JObject)v;

                    var produtoObj = (JObject)JsonConvert.DeserializeObject(produtoPedidoObj["produto"].ToString());

                    //inserir produtos complementos também

                    JArray produtosComplementoJsonArray = new JArray();
                    // listaProdutoComplemento is read from the product object, not from the order
                    // line. When it is present, each complement is later written as its own row,
                    // and the parent's unit price is lowered by one cent per complement entry.
                    var produtosComplementos1 = produtoObj["listaProdutoComplemento"];
                    double valorComplementosAcrescimo = 0;
                    double valorDesContPorUnidade = 0;
                    if (produtosComplementos1 != null)
                    {
                        produtosComplementoJsonArray = (JArray)JsonConvert.DeserializeObject(produtosComplementos1.ToString());

                        if (produtosComplementoJsonArray != null)
                        {
                            int countArrayComplemento = produtosComplementoJsonArray.Count;
                            if (countArrayComplemento > 0)
                            {
                                // Example: three complement entries give
                                // valorComplementosAcrescimo = 0.03, whatever their own quantities
                                // are.
                                valorComplementosAcrescimo = countArrayComplemento * 0.01;
                            }
                        }
                    }

                    // The product code is idExterno; a product without it gets code 0, since "000"
                    // parses to 0.
                    codProduto = float.Parse(validaIsNulsetValue(produtoObj["idExterno"], "000"));
                    // descricao is required on every product; a missing key throws
                    // NullReferenceException.
                    nomeProduto = produtoObj["descricao"].ToString();
                    // quantidade defaults to 1. valorFinal is required and holds the line total,
                    // not the unit price.
                    quantidadeProd = float.Parse(validaIsNulsetValue(produtoPedidoObj["quantidade"], "1"));
                    precoProd = double.Parse(produtoPedidoObj["valorFinal"].ToString());
                    // Turns the line total into a unit price only for quantities above 1; a
                    // quantity of 1, a fraction or 0 leaves valorFinal as the price. Example:
                    // valorFinal 20 with quantidade 2 gives 10.
                    if (quantidadeProd > 1)
                    {
                        precoProd = precoProd / quantidadeProd;
                    }

                    // Moves the complement cents out of the parent. Continuing the example with
                    // three complements: precoProd becomes 10 - 0.03 = 9.97, and
                    // valorDesContPorUnidade = 2 * 0.01 = 0.02, which each complement row receives
                    // as its price. With complement quantities of 1, the rows sum to 9.97 * 2 + 3
                    // * 0.02 = 20.00, matching valorFinal.
                    if (valorComplementosAcrescimo > 0)
                    {
                        precoProd = precoProd - valorComplementosAcrescimo;
                        valorDesContPorUnidade = quantidadeProd * 0.01;
                    }

                    //Incluir observação pop-up
                    string observacaoProduto = validaIsNulsetValue(produtoPedidoObj["observacao"], "");

                    // Shapes the item note. When " *" occurs after the first character, only the
                    // text from there to the end is kept. Otherwise the whole text is kept unless
                    // it contains Acompanhamentos:, Sabores: or Bordas:, in which case it is
                    // dropped. Kept text ends with "; ". Example: "Sem cebola * Extra" becomes " *
                    // Extra; ".
                    if (observacaoProduto != null && observacaoProduto.Length > 0)
                    {
                        // posicao 0 means the note starts with " *". That case falls to the else
                        // branch and is judged only by the label check.
                        int posicao = observacaoProduto.IndexOf(" *");
                        if (posicao > 0)
                        {
                            observacaoProduto = observacaoProduto.Substring(posicao, observacaoProduto.Length - posicao);
                            observacaoProduto = observacaoProduto + "; ";
                        }
                        else
                        {
                            if (!observacaoProduto.Contains("Acompanhamentos:") && !observacaoProduto.Contains("Sabores:") && !observacaoProduto.Contains("Bordas:"))
                            {
                                observacaoProduto = observacaoProduto + "; ";
                            }
                            else
                            {
                                observacaoProduto = "";
                            }
                        }
                    }

                    // Appends each value of the order line's opcional array to the note as "value;
                    // ". An opcional that is not an array, or an element that is not a scalar,
                    // throws and is caught below. Values appended before that point are kept, and
                    // the item is still written.
                    try
                    {
                        JArray opcionaisJsonArray = new JArray();
                        var opcionais = produtoPedidoObj["opcional"];
                        if (opcionais != null)
                        {
                            opcionaisJsonArray = (JArray)JsonConvert.DeserializeObject(opcionais.ToString());
                            foreach (var v1 in opcionaisJsonArray)
                            {
                                Newtonsoft.Json.Linq.JValue obj1 = (JValue)v1;
                                observacaoProduto = observacaoProduto + obj1 + "; ";
                            }
                        }
                    }
                    catch (Exception ex)
                    {
                    }

                    // Writing the main item before its complements gives it the lower Contador
                    // Inteiros value, and its complements are numbered right after it.
                    SqlCommand comandoProduto = GerarComandProd(codProduto, nomeProduto, precoProd, quantidadeProd, numeroPedido, estimativaDateTime, dataPedido, cliente, valorTotal, valorTaxa, contadorInteiros, guidVenda, guidNf, idTipoEntrega, observacaoProduto);
                    contadorInteiros++;
                    comandoProduto.ExecuteNonQuery();

                    // HasValues is false for the empty JArray created when listaProdutoComplemento
                    // was absent, so plain items skip this loop.
                    if (produtosComplementoJsonArray != null && produtosComplementoJsonArray.HasValues)
                    {
                        foreach (var produtosComplemento_iter in produtosComplementoJsonArray)
                        {
                            var objProductComplemento = (JObject)produtosComplemento_iter;

                            // valorDesContPorUnidade goes into the parameter named
                            // valorComplementosAcrescimo and becomes each complement's unit price.
                            // Inside InsertProdutoComplemento the order total, fee and note are
                            // replaced with 0 or empty.
                            InsertProdutoComplemento(objProductComplemento, numeroPedido, estimativaDateTime, dataPedido, cliente, valorTotal, valorTaxa, contadorInteiros, guidVenda, guidNf, idTipoEntrega, observacaoProduto, valorDesContPorUnidade);
                            contadorInteiros++;
                        }
                    }
                }

                // Commits the PedidosDelivery, payment, closed-bill and item rows together; if any
                // step above throws, this commit is never reached.
                CloseDB();
                return "ok";
            }
            catch (Exception ex)
            {
                // Closing the connection rolls back the rows inserted before the failure.
                if (sqlConn != null) sqlConn.Close();
                // The logged and returned text is the exception message, followed by " - " and the
                // inner exception's message when there is one.
                string messageError = ex.InnerException != null ? ex.Message + " - " + ex.InnerException.Message : ex.Message;
                Log.Logar("Erro ao gravar pedido: " + messageError);
                // Callers can tell success from failure only by comparing the result with "ok".
                return messageError;
            }
        }

        /// <summary>
        /// Writes a table order as Movimentação rows for the table given by comanda.identificador,
        /// all inside one transaction. Each product gets a row, preceded by a one-cent row for each
        /// of its complements. Unlike the delivery method, it writes no customer, payment or
        /// closed-bill row and returns nothing. Exceptions reach the caller after the finally block
        /// has closed the connection, which discards uncommitted rows.
        /// </summary>
        public void BuscarPedidosMesaTalvarex(String jsonPedido)
        {
            // As in the delivery method, the pedidoTeste setting must exist, and "1" swaps in the
            // embedded order. Here a missing setting throws before OpenDB and outside any try,
            // straight to the caller.
            String isTeste = ConfigurationManager.AppSettings["pedidoTeste"];
            if (isTeste.Equals("1"))
            {
                jsonPedido = "{\"usuarioInc\":\"{\\\"id\\\":48,\\\"nomeUsuario\\\":\\\"Usuario Teste\\\"}\",\"dataHoraUsuarioInc\":\"2020-06-05T12:24:57.000Z\",\"id\":498828,\"cliente\":{\"id\":243109,\"nome\":\"Cliente Teste\",\"email\":\"cliente@loja.example\",\"telefone\":\"11900000000\",\"telefoneCel\":\"11900000000\",\"endereco\":\"Rua Exemplo\",\"numero\":\"100\",\"bairro\":\"Bairro Exemplo\",\"cep\":\"00000-000\",\"strIsVendaPrazo\":\"Não\",\"strBloqueado\":\"Não\",\"latitude\":-23.5,\"longitude\":-46.6},\"local\":{\"id\":113,\"descricao\":\"Loja Exemplo\",\"utilizaAplicativoImpressao\":true,\"enderecoCompleto\":\"null Brasil\",\"cidadeStr\":\"\",\"ufStr\":\"\"},\"categoriaLancamento\":{\"id\":280},\"tempoEntrega\":31,\"tipoEntrega\":{\"id\":1,\"descricao\":\"Cliente aguardando\"},\"endereco\":\"Rua Exemplo\",\"numero\":\"100\",\"bairro\":\"Bairro Exemplo\",\"listaPedidoClienteProduto\":[{\"uuid\":\"1d0b9164-823b-40ce-8f57-89614c1c7461\",\"id\":1036044,\"produto\":{\"id\":1063403,\"descricao\":\"Americana\",\"tipoProduto\":{\"id\":7}},\"quantidade\":1,\"valorFinal\":3},{\"uuid\":\"52caa8e8-1ff3-484f-846e-5c3191947e39\",\"id\":1036045,\"produto\":{\"id\":3566,\"descricao\":\"Cerveja Brahma\",\"descricaoVenda\":\"Cerveja Brahma\",\"valorVenda\":5,\"tipoProduto\":{\"id\":1},\"tipoMovEstoque\":\"S\",\"opcionais\":\"[\\\"Limão\\\",\\\"Sal\\\"]\",\"produtoPizza\":false},\"quantidade\":1,\"valorFinal\":11}],\"pago\":false,\"entregue\":false,\"cancelado\":false,\"numeroPedido\":6,\"stDataHoraUsuarioInc\":\"05/06/2020 09:24:57\",\"telefone\":\"11900000000\",\"telefoneCel\":\"11900000000\",\"cep\":\"00000-000\",\"dataEstimativaEntrega\":1591275369000,\"stDataEstimativaEntrega\":\"05/06/2020 09:56:09\",\"pedidoNaMao\":true,\"pedidoPronto\":false,\"pedidoAceito\":true,\"valorTotal\":14,\"opcaoLocalPedido\":\"LOC\",\"usuarioInclusao\":\"{\\\"id\\\":48,\\\"nomeUsuario\\\":\\\"Usuario Teste\\\"}\",\"utilizouTaxaServico\":false,\"statusPedido\":\"Pendente\",\"tipoPagamento\":\"Pagamento na entrega\",\"tipoPagamentoInfo\":\"14\",\"cidadeStr\":\"São Paulo\",\"ufStr\":\"São Paulo\",\"paisStr\":\"Brasil\",\"latitude\":-23.5,\"longitude\":-46.6,\"enderecoCompleto\":\"Rua Exemplo, 100 - Bairro Exemplo, São Paulo - São Paulo, Brasil\",\"impressora\":{\"id\":1233,\"localVo\":{\"id\":113,\"descricao\":\"Loja Exemplo\",\"enderecoCompleto\":\"null Brasil\",\"cidadeStr\":\"\",\"ufStr\":\"\"},\"marca\":\"Bematech\",\"modelo\":\"MP_4200TH\",\"enderecoIp\":\"192.168.2.180\",\"descricao\":\"TESTE\",\"tipoImpressora\":\"Rede\",\"impressoraPedido\":true,\"impressoraNfce\":true,\"impressoraAutoatendimento\":false,\"impressoraFicha\":false},\"descricao\":\"Cliente Teste\"}";
            }

            // OpenDB sits outside the try, so a failed connection never reaches the finally. Once
            // it succeeds, the finally closes the connection on every path.
            OpenDB();
            try
            {
                var pedidoJsonObj = (JObject)JsonConvert.DeserializeObject(jsonPedido);
                // comanda and produtos are required and are parsed again from their text; comanda
                // must carry identificador and dataHoraUsuarioInc.
                JObject identificadorComandaObj = (JObject)JsonConvert.DeserializeObject(pedidoJsonObj["comanda"].ToString());
                JArray pedidoProdutosArray = (JArray)JsonConvert.DeserializeObject(pedidoJsonObj["produtos"].ToString());

                // The table number must be an integer string. It fills Mesa, Mesa Original and
                // Mesa Antes Tranferencia on every row of the order.
                int numeroMesa = int.Parse(identificadorComandaObj["identificador"].ToString());
                // dataHoraUsuarioInc is milliseconds since 1970-01-01 UTC, stored as local time.
                DateTime dataInc = new DateTime(1970, 1, 1, 0, 0, 0, DateTimeKind.Utc).AddMilliseconds(double.Parse(identificadorComandaObj["dataHoraUsuarioInc"].ToString())).ToLocalTime();
                // contador numbers the main item rows. An item's complements take the numbers
                // right after it, so the numbering runs without gaps across the order.
                int contador = 1;

                foreach (var v in pedidoProdutosArray)
                {
                    JObject pedidoProdutoObj = (JObject)v;

                    // produto is required on each entry of produtos.
                    JObject produtoObj = (JObject)JsonConvert.DeserializeObject(pedidoProdutoObj["produto"].ToString());

                    int idExterno = 0;
                    int codProdutoPai = 0;
                    // The order identifier, parsed again for every product; it is joined in front
                    // of the running counter to form Contador Inteiros.
                    int identificadorPedido = int.Parse(pedidoJsonObj["identificador"].ToString());
                    string nomeProduto = "";
                    string observacao = "";
                    double quantidade = 0;
                    // valorTotal and valorUnitario are read before the complement loop lowers
                    // them, so the parent row is written with the reduced amounts.
                    double valorTotal = double.Parse(pedidoProdutoObj["valorTotal"].ToString());
                    double valorUnitario = double.Parse(pedidoProdutoObj["valorUnitario"].ToString());

                    // First number for this item's complements. Example: with contador 1 and two
                    // complements, the complements get 2 and 3, the item keeps 1, and the next
                    // item starts at 4.
                    int contadorAux = contador + 1;

                    //Produtos Complementos
                    if (pedidoProdutoObj["listaComandaProdutoComplemento"] != null)
                    {
                        // When present, listaComandaProdutoComplemento must be an array of
                        // objects, each holding produtoComplemento with a nested produto.
                        JArray complementosPedido = (JArray)JsonConvert.DeserializeObject(pedidoProdutoObj["listaComandaProdutoComplemento"].ToString());

                        foreach (var v1 in complementosPedido)
                        {
                            JObject complementoObj = (JObject)v1;
                            JObject produtoComplementoObj = (JObject)JsonConvert.DeserializeObject(complementoObj["produtoComplemento"].ToString());
                            // codProdutoPai and observacao come from produtoComplemento, with 0
                            // and empty for missing keys. These shared locals are overwritten by
                            // the parent product's own values after the loop.
                            codProdutoPai = produtoComplementoObj["codProdutoPai"] != null ? int.Parse(produtoComplementoObj["codProdutoPai"].ToString()) : 0;
                            observacao = produtoComplementoObj["observacao"] != null ? produtoComplementoObj["observacao"].ToString() : "";

                            JObject produtoComplemenObj = (JObject)JsonConvert.DeserializeObject(produtoComplementoObj["produto"].ToString());
                            // idExterno must be an integer string when present; a missing key
                            // gives 0.
                            idExterno = produtoComplemenObj["idExterno"] != null ? int.Parse(produtoComplemenObj["idExterno"].ToString()) : 0;

                            // A missing tipoProduto deserializes to null and leaves the prefix
                            // empty, even though idTipoProduto starts at 7. When a type is
                            // present, 7 gives " * ", 8 and 9 give " - ", and any other id gives
                            // no prefix.
                            JObject tipoProduto = (JObject)JsonConvert.DeserializeObject(validaIsNulsetValue(produtoComplemenObj["tipoProduto"], ""));
                            int idTipoProduto = 7;
                            string prefixo = "";
                            if (tipoProduto != null)
                            {
                                idTipoProduto = int.Parse(tipoProduto["id"].ToString());

                                if (idTipoProduto == 7) //Sabor
                                {
                                    prefixo = " * ";
                                }
                                else if (idTipoProduto == 8) //Adicionais
                                {
                                    prefixo = " - ";
                                }
                                else if (idTipoProduto == 9) //Bordas
                                {
                                    prefixo = " - ";
                                }
                            }

                            // Example: a type-7 complement described as "Calabresa" is stored as "
                            // * Calabresa".
                            nomeProduto = prefixo + produtoComplemenObj["descricao"].ToString();
                            // quantidade is required on each complement entry.
                            quantidade = double.Parse(complementoObj["quantidade"].ToString());
                            // Each unit of a complement takes one cent off both the parent's total
                            // and its unit price. Example: a parent at 30.00/30.00 with two
                            // complements of quantity 1 becomes 29.98/29.98, and each complement
                            // row is 0.01.
                            valorTotal -= 0.01 * quantidade;
                            valorUnitario -= 0.01 * quantidade;

                            // Contador Inteiros is the order identifier and the counter joined as
                            // text, then parsed. Example: identificador 57 and counter 2 give 572.
                            // int.Parse throws OverflowException once the joined digits exceed the
                            // int range, and that aborts the whole order.
                            InsertProdutoMesa(nomeProduto, (0.01 * quantidade), 0.01, numeroMesa, quantidade, idExterno, codProdutoPai, observacao, int.Parse(identificadorPedido.ToString() + (contadorAux++).ToString()), dataInc);
                        }
                    }

                    // The parent's own values are read after its complements, replacing what the
                    // complement loop left in these shared locals.
                    idExterno = produtoObj["idExterno"] != null ? int.Parse(produtoObj["idExterno"].ToString()) : 0;
                    codProdutoPai = produtoObj["codProdutoPai"] != null ? int.Parse(produtoObj["codProdutoPai"].ToString()) : 0;
                    observacao = produtoObj["observacao"] != null ? produtoObj["observacao"].ToString() : "";

                    nomeProduto = produtoObj["descricao"].ToString();
                    // The parent's quantity is required. Its valorTotal and valorUnitario are the
                    // values already reduced by the complement loop.
                    quantidade = double.Parse(pedidoProdutoObj["quantidade"].ToString());

                    // The parent row is written after its complements but takes the lower number,
                    // contador.
                    InsertProdutoMesa(nomeProduto, valorTotal, valorUnitario, numeroMesa, quantidade, idExterno, codProdutoPai, observacao, int.Parse(identificadorPedido.ToString() + (contador).ToString()), dataInc);

                    // contadorAux has moved past every complement number, so the next item starts
                    // right after them.
                    contador = contadorAux;
                }

                // Commits every row of the table order; the finally then closes the already closed
                // connection, which Close allows.
                CloseDB();
            }
            finally
            {
                // After a failure this rolls back the rows already inserted for this order.
                sqlConn.Close();
            }
        }

        /// <summary>
        /// Builds and runs one Movimentação INSERT for a table-order row on the current connection
        /// and transaction. The row is written as an open table (MESA ABERTA, Formulario MESA)
        /// printed at COZINHA. GuidAdicional, GuidVenda and GuidKit are new for every row, so rows
        /// of one table order share no GuidVenda.
        /// </summary>
        private void InsertProdutoMesa(string nomeProduto, double valorTotal, double valorUnitario, int numeroMesa, double quantidade, int idExterno, int codProdutoPai, string observacao, int contador, DateTime dataInc)
        {
            String strinstruciToMovimentoMesa = "INSERT INTO dbo.Movimentação" +
             "(Mesa, [Garçom],[Código Produto],[Nome Produto],Telefone, [Nome Cliente], Encerrado, CodProdutoPai," +
                "[Quantidade],[Preço], [Situação],[StatusPedido],[Local Impressão],[Contador Inteiros],[Cobrar Serviço],[Cobrar Consumação],[Taxa Entrega]," +
                "[Loja Cliente], [ImprimirItem], [SubTotalItem], [Operador], [Observação], [Período], Hora, [Observação Entrega]," +
                "[Forma Pagamento], Terminal, Setor, Promotor, [Serie Fiscal], Controle, tablita, [Mesa Original], [Numero Sequencia], [Numero Sequencia Original]," +
                "[Data Movimento ECF],[Mesa Antes Tranferencia], [Preço Original], [Quantidade Original], [Código Adicional],[Adicional Minimo],[cpfSocioTorcedor]," +
                "[descontoSocioTorcedor],[eIngresso],[cpfCnpj],[nomeCliente],[GuidAdicional],[Formulario],[GuidVenda],[AcrescimoFracionado],[TaxaServicoItem],[PrecoPromocional]," +
                "[ContadorUnicoLoja],[PrecoVendaUtilizado],[PesoAgendado],[TransferidoParaCartao],[TaraBandeja],[CodigoKit],[ProdutoKit],[GuidKit],[VendidoEmConvenio]," +
                "[IndentificadoPelaDigital],[ImprimirImagemProducao],[NumeroPedidoAgendamento],[CodigoExternoPedidoReduzido],[IdClientePedidoIntegracao],[IdConfiguracaoIntegracaoiFood],[Retirada Balcão])" +
            "VALUES" +
             "(@Mesa, @Garçom, @CodProduto, @NomeProduto, @Telefone, @NomeCliente, @Encerrado, @CodProdutoPai, " +
                " @Quantidade, @Preco, @Situação, @StatusPedido, @LocalImpressao, @ContadorInteiros, @CobrarServico, @CobrarConsumacao, @TaxaEntrega," +
                " @LojaCliente, @ImprimirItem, @SubTotalItem, @Operador, @Observação, @Período, @Hora, @ObservaçãoEntrega," +
                " @FormaPagamento, @Terminal, @Setor, @Promotor, @SerieFiscal, @Controle, @tablita, @MesaOriginal, @NumeroSequencia, @NumeroSequenciaOriginal," +
                " @DataMovimentoECF,@MesaAntesTranferencia,@PreçoOriginal,@QuantidadeOriginal,@CódigoAdicional,@AdicionalMinimo,@cpfSocioTorcedor," +
                " @descontoSocioTorcedor,@eIngresso,@cpfCnpj,@nomeClienteEmBranco, @GuidAdicional,@Formulario,@GuidVenda,@AcrescimoFracionado,@TaxaServicoItem,@PrecoPromocional," +
                " @ContadorUnicoLoja,@PrecoVendaUtilizado,@PesoAgendado,@TransferidoParaCartao,@TaraBandeja,@CodigoKit,@ProdutoKit,@GuidKit,@VendidoEmConvenio," +
                " @IndentificadoPelaDigital,@ImprimirImagemProducao,@NumeroPedidoAgendamento,@CodigoExternoPedidoReduzido,@IdClientePedidoIntegracao,@IdConfiguracaoIntegracaoiFood, @RetiradaBalcao)";

            // Must run while sqlConn holds the transaction begun by BuscarPedidosMesaTalvarex; a
            // closed or null connection makes the command fail.
            var cmdSql1 = new SqlCommand(strinstruciToMovimentoMesa, sqlConn, sqlTrans);
            CultureInfo cultureInfo = new CultureInfo("pt-BR");
            // The terminal setting is read for every row and bound as SmallInt, so it must be a
            // small integer string.
            string codigoTerminal = ConfigurationManager.AppSettings["codigoTerminal"];
            cmdSql1.Parameters.Add("@Mesa", System.Data.SqlDbType.Float);
            cmdSql1.Parameters.Add("@Garçom", System.Data.SqlDbType.Float);
            cmdSql1.Parameters.Add("@CodProduto", System.Data.SqlDbType.Float);
            cmdSql1.Parameters.Add("@NomeProduto", System.Data.SqlDbType.NVarChar);
            cmdSql1.Parameters.Add("@Telefone", System.Data.SqlDbType.NVarChar);
            cmdSql1.Parameters.Add("@NomeCliente", System.Data.SqlDbType.NVarChar);
            cmdSql1.Parameters.Add("@Encerrado", System.Data.SqlDbType.Bit); //1
            cmdSql1.Parameters.Add("@CodProdutoPai", System.Data.SqlDbType.Int);
            cmdSql1.Parameters.Add("@Quantidade", System.Data.SqlDbType.Float);
            cmdSql1.Parameters.Add("@Preco", System.Data.SqlDbType.Money);
            cmdSql1.Parameters.Add("@Situação", System.Data.SqlDbType.NVarChar); //MESA ABERTA
            cmdSql1.Parameters.Add("@StatusPedido", System.Data.SqlDbType.SmallInt);
            cmdSql1.Parameters.Add("@LocalImpressao", System.Data.SqlDbType.NVarChar);
            cmdSql1.Parameters.Add("@ContadorInteiros", System.Data.SqlDbType.Int);
            cmdSql1.Parameters.Add("@CobrarServico", System.Data.SqlDbType.Bit); //1
            cmdSql1.Parameters.Add("@CobrarConsumacao", System.Data.SqlDbType.Bit); //1
            cmdSql1.Parameters.Add("@TaxaEntrega", System.Data.SqlDbType.Money); //0
            cmdSql1.Parameters.Add("@LojaCliente", System.Data.SqlDbType.Int);
            cmdSql1.Parameters.Add("@ImprimirItem", System.Data.SqlDbType.Bit);
            cmdSql1.Parameters.Add("@SubTotalItem", System.Data.SqlDbType.Money);
            cmdSql1.Parameters.Add("@Operador", System.Data.SqlDbType.NVarChar);
            cmdSql1.Parameters.Add("@Observação", System.Data.SqlDbType.NVarChar);
            cmdSql1.Parameters.Add("@Período", System.Data.SqlDbType.NVarChar);
            cmdSql1.Parameters.Add("@Hora", System.Data.SqlDbType.NVarChar);
            cmdSql1.Parameters.Add("@ObservaçãoEntrega", System.Data.SqlDbType.NVarChar);
            cmdSql1.Parameters.Add("@FormaPagamento", System.Data.SqlDbType.NVarChar);
            cmdSql1.Parameters.Add("@Terminal", System.Data.SqlDbType.SmallInt);
            cmdSql1.Parameters.Add("@Setor", System.Data.SqlDbType.NVarChar);
            cmdSql1.Parameters.Add("@Promotor", System.Data.SqlDbType.Int);
            cmdSql1.Parameters.Add("@SerieFiscal", System.Data.SqlDbType.NVarChar);
            cmdSql1.Parameters.Add("@Controle", System.Data.SqlDbType.Float);
            cmdSql1.Parameters.Add("@tablita", System.Data.SqlDbType.Float);
            cmdSql1.Parameters.Add("@MesaOriginal", System.Data.SqlDbType.Float);
            cmdSql1.Parameters.Add("@NumeroSequencia", System.Data.SqlDbType.BigInt); //0
            cmdSql1.Parameters.Add("@NumeroSequenciaOriginal", System.Data.SqlDbType.BigInt); //0
            cmdSql1.Parameters.Add("@DataMovimentoECF", System.Data.SqlDbType.DateTime);
            cmdSql1.Parameters.Add("@MesaAntesTranferencia", System.Data.SqlDbType.Float);
            cmdSql1.Parameters.Add("@PreçoOriginal", System.Data.SqlDbType.Money);
            cmdSql1.Parameters.Add("@QuantidadeOriginal", System.Data.SqlDbType.Money);
            cmdSql1.Parameters.Add("@CódigoAdicional", System.Data.SqlDbType.Float);
            cmdSql1.Parameters.Add("@AdicionalMinimo", System.Data.SqlDbType.Bit);
            cmdSql1.Parameters.Add("@cpfSocioTorcedor", System.Data.SqlDbType.VarChar);
            cmdSql1.Parameters.Add("@descontoSocioTorcedor", System.Data.SqlDbType.Decimal);
            cmdSql1.Parameters.Add("@eIngresso", System.Data.SqlDbType.Bit);
            cmdSql1.Parameters.Add("@cpfCnpj", System.Data.SqlDbType.VarChar);
            cmdSql1.Parameters.Add("@nomeClienteEmBranco", System.Data.SqlDbType.VarChar);
            cmdSql1.Parameters.Add("@GuidAdicional", System.Data.SqlDbType.UniqueIdentifier);
            cmdSql1.Parameters.Add("@Formulario", System.Data.SqlDbType.VarChar);
            cmdSql1.Parameters.Add("@GuidVenda", System.Data.SqlDbType.UniqueIdentifier);
            cmdSql1.Parameters.Add("@AcrescimoFracionado", System.Data.SqlDbType.Money); //0
            cmdSql1.Parameters.Add("@TaxaServicoItem", System.Data.SqlDbType.Money); //0
            cmdSql1.Parameters.Add("@PrecoPromocional", System.Data.SqlDbType.Money); //0
            cmdSql1.Parameters.Add("@ContadorUnicoLoja", System.Data.SqlDbType.BigInt); //0
            cmdSql1.Parameters.Add("@PrecoVendaUtilizado", System.Data.SqlDbType.SmallInt); //1
            cmdSql1.Parameters.Add("@PesoAgendado", System.Data.SqlDbType.Money); //0
            cmdSql1.Parameters.Add("@TransferidoParaCartao", System.Data.SqlDbType.Bit); //0
            cmdSql1.Parameters.Add("@TaraBandeja", System.Data.SqlDbType.Money); //0
            cmdSql1.Parameters.Add("@CodigoKit", System.Data.SqlDbType.Float); //0
            cmdSql1.Parameters.Add("@ProdutoKit", System.Data.SqlDbType.Bit); //0
            cmdSql1.Parameters.Add("@GuidKit", System.Data.SqlDbType.UniqueIdentifier);
            cmdSql1.Parameters.Add("@VendidoEmConvenio", System.Data.SqlDbType.Bit); //0
            cmdSql1.Parameters.Add("@IndentificadoPelaDigital", System.Data.SqlDbType.Bit); //0
            cmdSql1.Parameters.Add("@ImprimirImagemProducao", System.Data.SqlDbType.Bit); //1
            cmdSql1.Parameters.Add("@NumeroPedidoAgendamento", System.Data.SqlDbType.BigInt); //0
            cmdSql1.Parameters.Add("@CodigoExternoPedidoReduzido", System.Data.SqlDbType.VarChar); //""
            cmdSql1.Parameters.Add("@IdClientePedidoIntegracao", System.Data.SqlDbType.VarChar); //""
            cmdSql1.Parameters.Add("@IdConfiguracaoIntegracaoiFood", System.Data.SqlDbType.Int); //0
            cmdSql1.Parameters.Add("@RetiradaBalcao", System.Data.SqlDbType.Bit); //0

            cmdSql1.Parameters["@Mesa"].Value = numeroMesa;
            cmdSql1.Parameters["@Garçom"].Value = 1;
            cmdSql1.Parameters["@CodProduto"].Value = idExterno;
            cmdSql1.Parameters["@NomeProduto"].Value = nomeProduto;
            cmdSql1.Parameters["@Telefone"].Value = "";
            cmdSql1.Parameters["@NomeCliente"].Value = "";
            cmdSql1.Parameters["@Encerrado"].Value = 1; //1
            cmdSql1.Parameters["@CodProdutoPai"].Value = codProdutoPai;
            cmdSql1.Parameters["@Quantidade"].Value = quantidade;
            // Preço is the unit price and SubTotalItem the line total, exactly as passed in; for a
            // complement these are 0.01 and 0.01 * quantidade.
            cmdSql1.Parameters["@Preco"].Value = valorUnitario;
            cmdSql1.Parameters["@Situação"].Value = "MESA ABERTA";
            cmdSql1.Parameters["@StatusPedido"].Value = -1; //-1
            cmdSql1.Parameters["@LocalImpressao"].Value = "COZINHA";
            // contador here is the joined identifier-and-counter value, not the raw counter.
            cmdSql1.Parameters["@ContadorInteiros"].Value = contador;
            cmdSql1.Parameters["@CobrarServico"].Value = 1; //1
            cmdSql1.Parameters["@CobrarConsumacao"].Value = 1; //1
            cmdSql1.Parameters["@TaxaEntrega"].Value = 0; //0.0000
            cmdSql1.Parameters["@LojaCliente"].Value = codigoLoja;
            cmdSql1.Parameters["@ImprimirItem"].Value = 1;
            cmdSql1.Parameters["@SubTotalItem"].Value = valorTotal;
            cmdSql1.Parameters["@Operador"].Value = "VENDEDOR";
            cmdSql1.Parameters["@Observação"].Value = observacao;
            cmdSql1.Parameters["@Período"].Value = 1;
            // Only the hour of the order time is stored, as text in an NVarChar column.
            cmdSql1.Parameters["@Hora"].Value = dataInc.Hour;
            cmdSql1.Parameters["@ObservaçãoEntrega"].Value = "";
            cmdSql1.Parameters["@FormaPagamento"].Value = "";
            cmdSql1.Parameters["@Terminal"].Value = codigoTerminal;
            cmdSql1.Parameters["@Setor"].Value = "";
            cmdSql1.Parameters["@Promotor"].Value = 0;
            cmdSql1.Parameters["@SerieFiscal"].Value = "";
            cmdSql1.Parameters["@Controle"].Value = 0;
            cmdSql1.Parameters["@tablita"].Value = 0;
            cmdSql1.Parameters["@MesaOriginal"].Value = numeroMesa;
            cmdSql1.Parameters["@NumeroSequencia"].Value = 0; //0
            cmdSql1.Parameters["@NumeroSequenciaOriginal"].Value = 0; //0
            // Data Movimento ECF receives the full local order time.
            cmdSql1.Parameters["@DataMovimentoECF"].Value = dataInc;
            cmdSql1.Parameters["@MesaAntesTranferencia"].Value = numeroMesa;
            cmdSql1.Parameters["@PreçoOriginal"].Value = valorUnitario;
            cmdSql1.Parameters["@QuantidadeOriginal"].Value = quantidade;
            cmdSql1.Parameters["@CódigoAdicional"].Value = 0;
            cmdSql1.Parameters["@AdicionalMinimo"].Value = 0;
            cmdSql1.Parameters["@cpfSocioTorcedor"].Value = 0;
            cmdSql1.Parameters["@descontoSocioTorcedor"].Value = 0;
            cmdSql1.Parameters["@eIngresso"].Value = 0;
            cmdSql1.Parameters["@cpfCnpj"].Value = "";
            cmdSql1.Parameters["@nomeClienteEmBranco"].Value = "";
            cmdSql1.Parameters["@GuidAdicional"].Value = Guid.NewGuid();
            cmdSql1.Parameters["@Formulario"].Value = "MESA";
            cmdSql1.Parameters["@GuidVenda"].Value = Guid.NewGuid();
            cmdSql1.Parameters["@AcrescimoFracionado"].Value = 0; //0
            cmdSql1.Parameters["@TaxaServicoItem"].Value = 0; //0
            cmdSql1.Parameters["@PrecoPromocional"].Value = 0; //0
            cmdSql1.Parameters["@ContadorUnicoLoja"].Value = 0; //0
            cmdSql1.Parameters["@PrecoVendaUtilizado"].Value = 1; //1
            cmdSql1.Parameters["@PesoAgendado"].Value = 0; //0
            cmdSql1.Parameters["@TransferidoParaCartao"].Value = 0; //0
            cmdSql1.Parameters["@TaraBandeja"].Value = 0; //0
            cmdSql1.Parameters["@CodigoKit"].Value = 0; //0
            cmdSql1.Parameters["@ProdutoKit"].Value = 0; //0
            cmdSql1.Parameters["@GuidKit"].Value = Guid.NewGuid();
            cmdSql1.Parameters["@VendidoEmConvenio"].Value = 0; //0
            cmdSql1.Parameters["@IndentificadoPelaDigital"].Value = 0; //0
            cmdSql1.Parameters["@ImprimirImagemProducao"].Value = 1; //1
            cmdSql1.Parameters["@NumeroPedidoAgendamento"].Value = 0; //0
            cmdSql1.Parameters["@CodigoExternoPedidoReduzido"].Value = ""; //""
            cmdSql1.Parameters["@IdClientePedidoIntegracao"].Value = ""; //""
            cmdSql1.Parameters["@IdConfiguracaoIntegracaoiFood"].Value = 0; //0
            cmdSql1.Parameters["@RetiradaBalcao"].Value = 0;
            cmdSql1.ExecuteNonQuery();
        }

        /// <summary>
        /// Writes one delivery complement row through GerarComandProd on the order's open
        /// transaction. The name gets a type prefix, the price is the per-unit cents passed in as
        /// valorComplementosAcrescimo, and the quantity is the complement's own, defaulting to 1.
        /// The order total and fee are zeroed and the note cleared before the row is built, so only
        /// main items carry those amounts.
        /// </summary>
        private void InsertProdutoComplemento(JObject objProdComplemento, float numeroPedido, DateTime estimativaDateTime, DateTime dataPedido, Cliente cliente, double valorTotal, double valorTaxa, int contadorInteiros, Guid guidVenda, Guid guidNf, int idTipoEntrega, string observacaoProduto, double valorComplementosAcrescimo)
        {
            var produtoObjComp = (JObject)JsonConvert.DeserializeObject(objProdComplemento["produto"].ToString());
            // A missing idExterno gives code 0.
            float codProduto = float.Parse(validaIsNulsetValue(produtoObjComp["idExterno"], "000"));

            // A missing tipoProduto leaves the prefix "*". Type 8 or 9 gives "-", while 7 or any
            // other id keeps "*".
            JObject tipoProduto = (JObject)JsonConvert.DeserializeObject(validaIsNulsetValue(produtoObjComp["tipoProduto"], ""));
            int idTipoProduto = 7;
            string prefixo = "*";
            if (tipoProduto != null)
            {
                idTipoProduto = int.Parse(tipoProduto["id"].ToString());

                if (idTipoProduto == 7) //Sabor
                {
                    prefixo = "*";
                }
                else if (idTipoProduto == 8) //Adicionais
                {
                    prefixo = "-";
                }
                else if (idTipoProduto == 9) //Bordas
                {
                    prefixo = "-";
                }
            }
            // Example: a type-8 complement "Bacon" becomes " - Bacon", and a type-7 "Calabresa"
            // becomes " * Calabresa".
            string nomeProduto = " " + prefixo + " " + produtoObjComp["descricao"].ToString();
            // The complement's own quantidade, defaulting to 1, is the row quantity; SubTotalItem
            // becomes precoProd times this value.
            var quantidadeProd = float.Parse(validaIsNulsetValue(objProdComplemento["quantidade"], "1"));

            // Example: with a parent quantity of 2, precoProd is 0.02, and a complement quantity
            // of 3 gives SubTotalItem 0.06.
            double precoProd = valorComplementosAcrescimo;
            // These parameters are passed by value, so zeroing them changes only this call's
            // copies; the caller's total, fee and note are unaffected.
            valorTotal = 0;
            valorTaxa = 0;
            observacaoProduto = "";

            // contadorInteiros comes from the caller, which advances it after this call returns.
            SqlCommand comandoComplemento = GerarComandProd(codProduto, nomeProduto, precoProd, quantidadeProd, numeroPedido, estimativaDateTime, dataPedido, cliente, valorTotal, valorTaxa, contadorInteiros, guidVenda, guidNf, idTipoEntrega, observacaoProduto);

            // Runs on the order transaction; a failure propagates to BuscarPedidosTalvarex, whose
            // catch closes the connection without committing.
            comandoComplemento.ExecuteNonQuery();
        }

        /// <summary>
        /// Builds, but does not execute, the Movimentação INSERT for one delivery row, bound to
        /// sqlConn and sqlTrans as they stand at the call. Callers run it themselves, so it must be
        /// built and run while the order transaction from BuscarPedidosTalvarex is open. The row is
        /// written as ENTREGA FECHADA on form ENTREGA, with the customer's name, phone and id, the
        /// order number, and the estimated and actual times.
        /// </summary>
        private SqlCommand GerarComandProd(float codProduto, string nomeProduto, double precoProd, float quantidadeProd, float numeroPedido, DateTime estimativaDateTime, DateTime dataPedido, Cliente cliente, double valorTotal, double valorTaxa, int contadorInteiros, Guid guidVenda, Guid guidNf, int idTipoEntrega, string observacaoProduto)
        {
            String strInstruciToItensPedido = @"INSERT INTO dbo.Movimentação(Mesa" +
                ",[Código Produto],[Nome Produto],Telefone, [Nome Cliente], [Código Cliente], [Nº Cupom Entrega], Encerrado, [Horario Previsto], " +
                "[Data Entrega],[Quantidade],[Preço],[Entrega Assinada],[Entrega Cartao],[Entrega Cheque],[Entrega Contra Vale],[Entrega Cortesia],[Entrega Dinheiro]," +
                "[Entrega Ticket],[Entrega Troco Dinheiro],[Entrega Troco Ticket],[EntregaBoleto],[Situação],[StatusPedido],[Local Impressão],[Contador Inteiros],[Cobrar Serviço],[Cobrar Consumação],[Taxa Entrega]," +
                "[Loja Cliente], [ImprimirItem], [SubTotalItem], [Operador], [Observação], [Período], Hora, [Observação Entrega]," +
                "[Forma Pagamento], Terminal, Setor, Promotor, [Serie Fiscal], Controle, tablita, [Mesa Original], [Numero Sequencia], [Numero Sequencia Original]," +
                "[Data Movimento ECF],[Mesa Antes Tranferencia], [Preço Original], [Quantidade Original], [Código Adicional],[Adicional Minimo],[cpfSocioTorcedor]," +
                "[descontoSocioTorcedor],[eIngresso],[cpfCnpj],[nomeCliente],[GuidNfe],[GuidAdicional],[CooConferenciaConta],[NumeroSerieECFConferenciaConta],[Formulario],[GuidVenda],[AcrescimoFracionado],[TaxaServicoItem],[PrecoPromocional]," +
                "[ContadorUnicoLoja],[PrecoVendaUtilizado],[PesoAgendado],[TransferidoParaCartao],[TaraBandeja],[CodigoKit],[ProdutoKit],[GuidKit],[VendidoEmConvenio]," +
                "[IndentificadoPelaDigital],[ImprimirImagemProducao],[NumeroPedidoAgendamento],[CodigoExternoPedidoReduzido],[IdClientePedidoIntegracao],[IdConfiguracaoIntegracaoiFood],[Retirada Balcão])" +
            "VALUES" +
             "(@Mesa, @CodProduto, @NomeProduto, @Telefone, @NomeCliente, @IdCliente, @NumPedido, @Encerrado, @HorarioPrevisto, @DataEntrega, @Quantidade, @Preco" +
                ", @EntregaAssinada, @EntregaCartao, @EntregaCheque,@EntregaContraVale, @EntregaCortesia, @EntregaDinheiro,@EntregaTicket, @EntregaTrocoDinheiro, @EntregaTrocoTicket" +
                ",@EntregaBoleto, @Situação, @StatusPedido, @LocalImpressao, @ContadorInteiros, @CobrarServico, @CobrarConsumacao, @TaxaEntrega" +
                ", @LojaCliente, @ImprimirItem, @SubTotalItem, @Operador, @Observação, @Período, @Hora, @ObservaçãoEntrega, " +
                "@FormaPagamento, @Terminal, @Setor, @Promotor, @SerieFiscal, @Controle, @tablita, @MesaOriginal, @NumeroSequencia, @NumeroSequenciaOriginal" +
                " ,@DataMovimentoECF,@MesaAntesTranferencia,@PreçoOriginal,@QuantidadeOriginal,@CódigoAdicional,@AdicionalMinimo,@cpfSocioTorcedor" +
                ",@descontoSocioTorcedor,@eIngresso,@cpfCnpj,@nomeClienteEmBranco,@GuidNfe, @GuidAdicional,@CooConferenciaConta,@NumeroSerieECFConferenciaConta,@Formulario,@GuidVenda,@AcrescimoFracionado,@TaxaServicoItem,@PrecoPromocional" +
                ",@ContadorUnicoLoja,@PrecoVendaUtilizado,@PesoAgendado,@TransferidoParaCartao,@TaraBandeja,@CodigoKit,@ProdutoKit,@GuidKit,@VendidoEmConvenio" +
                ",@IndentificadoPelaDigital,@ImprimirImagemProducao,@NumeroPedidoAgendamento,@CodigoExternoPedidoReduzido,@IdClientePedidoIntegracao,@IdConfiguracaoIntegracaoiFood, @RetiradaBalcao)";

            // Read on every call, and float.Parse needs a numeric setting. Example: terminal 3
            // gives numMesaOriginal -3, which is written as Mesa Original and Mesa Antes
            // Tranferencia, while Mesa itself always gets -8888.
            String codigoTerminal = ConfigurationManager.AppSettings["codigoTerminal"];
            float mesaDelivery = -8888;
            float numMesaOriginal = float.Parse(codigoTerminal) * -1;

            var cmdSql = new SqlCommand(strInstruciToItensPedido, sqlConn, sqlTrans);
            cmdSql.Parameters.Add("@Mesa", System.Data.SqlDbType.Float);
            cmdSql.Parameters.Add("@CodProduto", System.Data.SqlDbType.Float);
            cmdSql.Parameters.Add("@NomeProduto", System.Data.SqlDbType.NVarChar);
            cmdSql.Parameters.Add("@Telefone", System.Data.SqlDbType.NVarChar);
            cmdSql.Parameters.Add("@NomeCliente", System.Data.SqlDbType.NVarChar);
            cmdSql.Parameters.Add("@IdCliente", System.Data.SqlDbType.Int);
            cmdSql.Parameters.Add("@NumPedido", System.Data.SqlDbType.Int);
            cmdSql.Parameters.Add("@Encerrado", System.Data.SqlDbType.Bit); //1
            cmdSql.Parameters.Add("@HorarioPrevisto", System.Data.SqlDbType.DateTime);
            cmdSql.Parameters.Add("@DataEntrega", System.Data.SqlDbType.DateTime);
            cmdSql.Parameters.Add("@Quantidade", System.Data.SqlDbType.Float);
            cmdSql.Parameters.Add("@Preco", System.Data.SqlDbType.Money);

            cmdSql.Parameters.Add("@EntregaAssinada", System.Data.SqlDbType.Money);
            cmdSql.Parameters.Add("@EntregaCartao", System.Data.SqlDbType.Money);
            cmdSql.Parameters.Add("@EntregaCheque", System.Data.SqlDbType.Money);
            cmdSql.Parameters.Add("@EntregaContraVale", System.Data.SqlDbType.Money);
            cmdSql.Parameters.Add("@EntregaCortesia", System.Data.SqlDbType.Money);
            cmdSql.Parameters.Add("@EntregaDinheiro", System.Data.SqlDbType.Money);
            cmdSql.Parameters.Add("@EntregaTicket", System.Data.SqlDbType.Money);
            cmdSql.Parameters.Add("@EntregaTrocoDinheiro", System.Data.SqlDbType.Money);
            cmdSql.Parameters.Add("@EntregaTrocoTicket", System.Data.SqlDbType.Money);
            cmdSql.Parameters.Add("@EntregaBoleto", System.Data.SqlDbType.Money);
            cmdSql.Parameters.Add("@Situação", System.Data.SqlDbType.NVarChar);
            cmdSql.Parameters.Add("@StatusPedido", System.Data.SqlDbType.SmallInt);
            cmdSql.Parameters.Add("@LocalImpressao", System.Data.SqlDbType.NVarChar);
            cmdSql.Parameters.Add("@ContadorInteiros", System.Data.SqlDbType.Int);
            cmdSql.Parameters.Add("@CobrarServico", System.Data.SqlDbType.Bit); //1
            cmdSql.Parameters.Add("@CobrarConsumacao", System.Data.SqlDbType.Bit); //1
            cmdSql.Parameters.Add("@TaxaEntrega", System.Data.SqlDbType.Money); //0
            cmdSql.Parameters.Add("@LojaCliente", System.Data.SqlDbType.Int);
            cmdSql.Parameters.Add("@ImprimirItem", System.Data.SqlDbType.Bit);
            cmdSql.Parameters.Add("@SubTotalItem", System.Data.SqlDbType.Money);
            cmdSql.Parameters.Add("@Operador", System.Data.SqlDbType.NVarChar);
            cmdSql.Parameters.Add("@Observação", System.Data.SqlDbType.NVarChar);
            cmdSql.Parameters.Add("@Período", System.Data.SqlDbType.NVarChar);
            cmdSql.Parameters.Add("@Hora", System.Data.SqlDbType.NVarChar);
            cmdSql.Parameters.Add("@ObservaçãoEntrega", System.Data.SqlDbType.NVarChar);
            cmdSql.Parameters.Add("@FormaPagamento", System.Data.SqlDbType.NVarChar);
            cmdSql.Parameters.Add("@Terminal", System.Data.SqlDbType.SmallInt);
            cmdSql.Parameters.Add("@Setor", System.Data.SqlDbType.NVarChar);
            cmdSql.Parameters.Add("@Promotor", System.Data.SqlDbType.Int);
            cmdSql.Parameters.Add("@SerieFiscal", System.Data.SqlDbType.NVarChar);
            cmdSql.Parameters.Add("@Controle", System.Data.SqlDbType.Float);
            cmdSql.Parameters.Add("@tablita", System.Data.SqlDbType.Float);
            cmdSql.Parameters.Add("@MesaOriginal", System.Data.SqlDbType.Float);
            cmdSql.Parameters.Add("@NumeroSequencia", System.Data.SqlDbType.BigInt);
            cmdSql.Parameters.Add("@NumeroSequenciaOriginal", System.Data.SqlDbType.BigInt);
            cmdSql.Parameters.Add("@DataMovimentoECF", System.Data.SqlDbType.DateTime);
            cmdSql.Parameters.Add("@MesaAntesTranferencia", System.Data.SqlDbType.Float);
            cmdSql.Parameters.Add("@PreçoOriginal", System.Data.SqlDbType.Money);
            cmdSql.Parameters.Add("@QuantidadeOriginal", System.Data.SqlDbType.Money);
            cmdSql.Parameters.Add("@CódigoAdicional", System.Data.SqlDbType.Float);
            cmdSql.Parameters.Add("@AdicionalMinimo", System.Data.SqlDbType.Bit);
            cmdSql.Parameters.Add("@cpfSocioTorcedor", System.Data.SqlDbType.VarChar);
            cmdSql.Parameters.Add("@descontoSocioTorcedor", System.Data.SqlDbType.Decimal);
            cmdSql.Parameters.Add("@eIngresso", System.Data.SqlDbType.Bit);
            cmdSql.Parameters.Add("@cpfCnpj", System.Data.SqlDbType.VarChar);
            cmdSql.Parameters.Add("@nomeClienteEmBranco", System.Data.SqlDbType.VarChar);
            cmdSql.Parameters.Add("@GuidNfe", System.Data.SqlDbType.UniqueIdentifier);
            cmdSql.Parameters.Add("@GuidAdicional", System.Data.SqlDbType.UniqueIdentifier);
            cmdSql.Parameters.Add("@CooConferenciaConta", System.Data.SqlDbType.Float);
            cmdSql.Parameters.Add("@NumeroSerieECFConferenciaConta", System.Data.SqlDbType.NVarChar);
            cmdSql.Parameters.Add("@Formulario", System.Data.SqlDbType.VarChar);
            cmdSql.Parameters.Add("@GuidVenda", System.Data.SqlDbType.UniqueIdentifier);
            cmdSql.Parameters.Add("@AcrescimoFracionado", System.Data.SqlDbType.Money); //0
            cmdSql.Parameters.Add("@TaxaServicoItem", System.Data.SqlDbType.Money); //0
            cmdSql.Parameters.Add("@PrecoPromocional", System.Data.SqlDbType.Money); //0
            cmdSql.Parameters.Add("@ContadorUnicoLoja", System.Data.SqlDbType.BigInt); //0
            cmdSql.Parameters.Add("@PrecoVendaUtilizado", System.Data.SqlDbType.SmallInt); //1
            cmdSql.Parameters.Add("@PesoAgendado", System.Data.SqlDbType.Money); //0
            cmdSql.Parameters.Add("@TransferidoParaCartao", System.Data.SqlDbType.Bit); //0
            cmdSql.Parameters.Add("@TaraBandeja", System.Data.SqlDbType.Money); //0
            cmdSql.Parameters.Add("@CodigoKit", System.Data.SqlDbType.Float); //0
            cmdSql.Parameters.Add("@ProdutoKit", System.Data.SqlDbType.Bit); //0
            cmdSql.Parameters.Add("@GuidKit", System.Data.SqlDbType.UniqueIdentifier);
            cmdSql.Parameters.Add("@VendidoEmConvenio", System.Data.SqlDbType.Bit); //0
            cmdSql.Parameters.Add("@IndentificadoPelaDigital", System.Data.SqlDbType.Bit); //0
            cmdSql.Parameters.Add("@ImprimirImagemProducao", System.Data.SqlDbType.Bit); //1
            cmdSql.Parameters.Add("@NumeroPedidoAgendamento", System.Data.SqlDbType.BigInt); //0
            cmdSql.Parameters.Add("@CodigoExternoPedidoReduzido", System.Data.SqlDbType.VarChar); //""
            cmdSql.Parameters.Add("@IdClientePedidoIntegracao", System.Data.SqlDbType.VarChar); //""
            cmdSql.Parameters.Add("@IdConfiguracaoIntegracaoiFood", System.Data.SqlDbType.Int); //0
            cmdSql.Parameters.Add("@RetiradaBalcao", System.Data.SqlDbType.Bit); //0

            cmdSql.Parameters["@Mesa"].Value = mesaDelivery;
            cmdSql.Parameters["@CodProduto"].Value = codProduto;
            cmdSql.Parameters["@NomeProduto"].Value = nomeProduto;
            cmdSql.Parameters["@Telefone"].Value = cliente.telefone;
            cmdSql.Parameters["@NomeCliente"].Value = cliente.nome;
            // cliente.id and the scaled order number (60000 in the earlier example) both go to Int
            // parameters.
            cmdSql.Parameters["@IdCliente"].Value = cliente.id;
            cmdSql.Parameters["@NumPedido"].Value = numeroPedido;
            cmdSql.Parameters["@Encerrado"].Value = 1;
            // Horario Previsto is the estimate parsed from stDataEstimativaEntrega; Data Entrega
            // is the order time.
            cmdSql.Parameters["@HorarioPrevisto"].Value = estimativaDateTime;
            cmdSql.Parameters["@DataEntrega"].Value = dataPedido;
            cmdSql.Parameters["@Quantidade"].Value = quantidadeProd;
            cmdSql.Parameters["@Preco"].Value = precoProd;

            cmdSql.Parameters["@EntregaAssinada"].Value = 0;
            cmdSql.Parameters["@EntregaCartao"].Value = 0;
            cmdSql.Parameters["@EntregaCheque"].Value = 0;
            cmdSql.Parameters["@EntregaContraVale"].Value = 0;
            cmdSql.Parameters["@EntregaCortesia"].Value = 0;
            // Only Entrega Dinheiro carries money among the payment columns: the whole order total
            // on main items and 0 on complements.
            cmdSql.Parameters["@EntregaDinheiro"].Value = valorTotal;
            cmdSql.Parameters["@EntregaTicket"].Value = 0;
            cmdSql.Parameters["@EntregaTrocoDinheiro"].Value = 0;
            cmdSql.Parameters["@EntregaTrocoTicket"].Value = 0;
            cmdSql.Parameters["@EntregaBoleto"].Value = 0;
            cmdSql.Parameters["@Situação"].Value = "ENTREGA FECHADA";
            cmdSql.Parameters["@StatusPedido"].Value = -1;

            cmdSql.Parameters["@LocalImpressao"].Value = "COZINHA";

            cmdSql.Parameters["@ContadorInteiros"].Value = contadorInteiros;
            cmdSql.Parameters["@CobrarServico"].Value = 1;
            cmdSql.Parameters["@CobrarConsumacao"].Value = 1;
            // The order's delivery fee is repeated on each main item row; complements pass 0.
            cmdSql.Parameters["@TaxaEntrega"].Value = valorTaxa;
            cmdSql.Parameters["@LojaCliente"].Value = codigoLoja;
            cmdSql.Parameters["@ImprimirItem"].Value = 1;
            // Example: precoProd 9.97 and quantity 2 give SubTotalItem 19.94; the float quantity
            // is widened and the product is computed in double.
            cmdSql.Parameters["@SubTotalItem"].Value = precoProd * quantidadeProd;
            cmdSql.Parameters["@Operador"].Value = "VENDEDOR";
            cmdSql.Parameters["@Observação"].Value = observacaoProduto;
            cmdSql.Parameters["@Período"].Value = 1;
            cmdSql.Parameters["@Hora"].Value = dataPedido.Hour;
            cmdSql.Parameters["@ObservaçãoEntrega"].Value = "";
            cmdSql.Parameters["@FormaPagamento"].Value = "";
            cmdSql.Parameters["@Terminal"].Value = codigoTerminal;
            cmdSql.Parameters["@Setor"].Value = "";
            cmdSql.Parameters["@Promotor"].Value = 0;
            cmdSql.Parameters["@SerieFiscal"].Value = "";
            cmdSql.Parameters["@Controle"].Value = 0;
            cmdSql.Parameters["@tablita"].Value = 0;
            cmdSql.Parameters["@MesaOriginal"].Value = numMesaOriginal;
            cmdSql.Parameters["@NumeroSequencia"].Value = 0; //0
            cmdSql.Parameters["@NumeroSequenciaOriginal"].Value = 0;
            cmdSql.Parameters["@DataMovimentoECF"].Value = dataPedido;
            cmdSql.Parameters["@MesaAntesTranferencia"].Value = numMesaOriginal;
            cmdSql.Parameters["@PreçoOriginal"].Value = precoProd;
            cmdSql.Parameters["@QuantidadeOriginal"].Value = quantidadeProd;
            cmdSql.Parameters["@CódigoAdicional"].Value = 0;
            cmdSql.Parameters["@AdicionalMinimo"].Value = 0;
            cmdSql.Parameters["@cpfSocioTorcedor"].Value = 0;
            cmdSql.Parameters["@descontoSocioTorcedor"].Value = 0;
            cmdSql.Parameters["@eIngresso"].Value = 0;
            cmdSql.Parameters["@cpfCnpj"].Value = "";
            cmdSql.Parameters["@nomeClienteEmBranco"].Value = "";
            // guidNf and guidVenda are shared by every row of one order, while GuidAdicional and
            // GuidKit are new for each row.
            cmdSql.Parameters["@GuidNfe"].Value = guidNf;
            cmdSql.Parameters["@GuidAdicional"].Value = Guid.NewGuid();
            cmdSql.Parameters["@CooConferenciaConta"].Value = 0;
            cmdSql.Parameters["@NumeroSerieECFConferenciaConta"].Value = "";
            cmdSql.Parameters["@Formulario"].Value = "ENTREGA";
            cmdSql.Parameters["@GuidVenda"].Value = guidVenda;
            cmdSql.Parameters["@AcrescimoFracionado"].Value = 0; //0
            cmdSql.Parameters["@TaxaServicoItem"].Value = 0; //0
            cmdSql.Parameters["@PrecoPromocional"].Value = 0; //0
            cmdSql.Parameters["@ContadorUnicoLoja"].Value = 0; //0
            cmdSql.Parameters["@PrecoVendaUtilizado"].Value = 1; //1
            cmdSql.Parameters["@PesoAgendado"].Value = 0; //0
            cmdSql.Parameters["@TransferidoParaCartao"].Value = 0; //0
            cmdSql.Parameters["@TaraBandeja"].Value = 0; //0
            cmdSql.Parameters["@CodigoKit"].Value = 0; //0
            cmdSql.Parameters["@ProdutoKit"].Value = 0; //0
            cmdSql.Parameters["@GuidKit"].Value = Guid.NewGuid();
            cmdSql.Parameters["@VendidoEmConvenio"].Value = 0; //0
            cmdSql.Parameters["@IndentificadoPelaDigital"].Value = 0; //0
            cmdSql.Parameters["@ImprimirImagemProducao"].Value = 1; //1
            cmdSql.Parameters["@NumeroPedidoAgendamento"].Value = 0; //0
            cmdSql.Parameters["@CodigoExternoPedidoReduzido"].Value = ""; //""
            cmdSql.Parameters["@IdClientePedidoIntegracao"].Value = ""; //""
            cmdSql.Parameters["@IdConfiguracaoIntegracaoiFood"].Value = 0; //0
            // idTipoEntrega 3, also the value used when tipoEntrega is absent, gives Retirada
            // Balcão 0; any other id gives 1.
            if (idTipoEntrega == 3)
            {
                cmdSql.Parameters["@RetiradaBalcao"].Value = 0; //0
            }else
            {
                cmdSql.Parameters["@RetiradaBalcao"].Value = 1;
            }

            return cmdSql;
        }

        /// <summary>
        /// Reads one property of obj as text, or "" when the key is absent.
        /// </summary>
        private string returnStringValueEmpty(JObject obj, string property)
        {
            return validaIsNulsetValue(obj[property], "");
        }

        /// <summary>
        /// Returns the token's ToString text, or valReplace when the token is a C# null, which is
        /// what the JObject indexer returns for a missing key. A key present with a JSON null value
        /// still yields a token, so it does not get valReplace.
        /// </summary>
        private string validaIsNulsetValue(JToken obj, string valReplace)
        {
            return (obj != null) ? obj.ToString() : valReplace;
        }

        /// <summary>
        /// Each call replaces sqlConn with a new open connection and begins its transaction.
        /// </summary>
        private void OpenDB()
        {
            // Server name, user and password come from appSettings. The catalog is fixed in the
            // string, and the connect timeout is 10 seconds.
            var dataSourceName = ConfigurationManager.AppSettings["nomeConexaoTc"];
            var constr = "Data Source=" + dataSourceName + ";Initial Catalog = MISTERCHEFNET;User ID=" + ConfigurationManager.AppSettings["usuarioConexaoTc"] + ";Password=" + ConfigurationManager.AppSettings["senhaConexaoTc"] + ";Connection Timeout = 10;";

            // Replaces any earlier connection object without closing it, so the previous owner
            // must already have closed it; BuscarPedidosTalvarex depends on BuscarClienteTChef
            // closing its own through CloseDB.
            sqlConn = new SqlConnection(constr);
            sqlConn.Open();
            // Every later command passes this transaction; SqlClient refuses to execute a command
            // on a connection with a pending local transaction unless the command's Transaction is
            // set.
            sqlTrans = sqlConn.BeginTransaction();
        }

        /// <summary>
        /// Commits the current transaction and closes the connection. Call it only after OpenDB,
        /// while sqlTrans is still uncommitted, or Commit throws to the caller's catch or finally.
        /// </summary>
        private void CloseDB()
        {
            sqlTrans.Commit();
            sqlConn.Close();
        }

        /// <summary>
        /// Finds the customer by phone number, or creates one with the next code for this store.
        /// An error is logged and thrown on, so no order is written without its customer.
        /// </summary>
        private Cliente BuscarClienteTChef(JObject clienteObj, double valorTaxa, DateTime dataCriacao, JObject pedidoJsonObj)
        {
            // The method returns what the last BuscarCliente call filled in, either for the
            // existing customer or for the one just inserted.
            Cliente cliente = new Cliente();
            try
            {
                // telefone and nome are required in the cliente object; both phone variables start
                // from the same text.
                String telefoneClienteTalvarex = clienteObj["telefone"].ToString();
                String telefoneSemDdd = clienteObj["telefone"].ToString();

                var nomeClienteTalvarex = clienteObj["nome"].ToString();

                // Opens a transaction of its own for the lookup and the possible insert; the
                // CloseDB below commits it before the order's transaction is opened.
                OpenDB();
                string ddd = "";
                // Phones longer than 9 characters are split into a two-digit area code and the
                // rest. Example: "1133334444" gives DDD "11" and Telefone "33334444"; a
                // 9-character number keeps an empty DDD.
                if (telefoneClienteTalvarex.Length > 9)
                {
                    ddd = telefoneSemDdd.Substring(0, 2);
                    telefoneSemDdd = telefoneSemDdd.Substring(2, telefoneSemDdd.Length - 2);
                }
                // BuscarCliente applies the same split in its query, so the search matches rows
                // stored by the insert below.
                cliente = BuscarCliente(telefoneClienteTalvarex);

                int cdClienteMaxLoja = cliente.id;

                // nome stays null only when no row matched, so this branch creates the customer.
                if (cliente.nome == null)
                {
                    // UPDLOCK and ROWLOCK make the rows read by MAX hold update locks until this
                    // transaction commits. Two transactions running this query therefore wait on
                    // each other rather than both reading the same maximum.
                    SqlCommand sqlcommandMaxCode = new SqlCommand("SELECT MAX([Código Cliente]) AS CodSeq FROM [Clientes] WITH(UPDLOCK, ROWLOCK) WHERE [Loja] = @Loja", sqlConn, sqlTrans);
                    sqlcommandMaxCode.Parameters.Add("@Loja", System.Data.SqlDbType.Int);
                    sqlcommandMaxCode.Parameters["@Loja"].Value = codigoLoja;
                    SqlDataReader sqlReadMaxCode = sqlcommandMaxCode.ExecuteReader();

                    // Start value for a store with no customers: MAX returns NULL, which the
                    // reader gives as DBNull, whose text is "". The value 1000 then stays, and the
                    // first code is 1001.
                    int cdMaxClienteLoja = 1000;
                    
                    if (sqlReadMaxCode.HasRows)
                    {
                        while (sqlReadMaxCode.Read())
                        {
                            if (sqlReadMaxCode["CodSeq"] != null && !sqlReadMaxCode["CodSeq"].ToString().Equals("{}") && !sqlReadMaxCode["CodSeq"].ToString().Equals(""))
                            {
                                cdMaxClienteLoja = int.Parse(sqlReadMaxCode["CodSeq"].ToString());
                            }
                        }
                    }
                    // Example: a current maximum of 2045 gives the new code 2046.
                    cdClienteMaxLoja = ++cdMaxClienteLoja;

                    // The reader must be closed before another command runs on this connection,
                    // because SqlClient allows only one open reader per connection without MARS.
                    sqlReadMaxCode.Close();
                    String strinsTableCliTChef = "INSERT INTO [Clientes] ([Código Cliente],[Nome Cliente],[Operador],[Endereço],[Bairro],[Cidade],[Estado],[CEP],[DDD],[Telefone],[Cheque Sem Fundo],[Mala Direta],[Fidelidade]," +
            "[Homem],[Não aceitar Pendura],[Taxa Entrega],[Desconto],[Limite],[Loja],[GUID],[Deletado],[Cliente Especial],[Atualizado],[Novo],[Numero],[Complemento],[Contato_Comercial],[Tipo_Pessoa],[FidelidadeWeb],[SolicitarCPFNota],[CpfNoCupomFiscalFidelidade],[IndicadorIE]," +
            "[Local],[DataCriacao],[OperadorCriacao],[TaxaEntregaSelecao],[IdEmpresa],[IdOrigemEmpresa],[IBGE Municipio], [IBGE UF]) " +
            "VALUES(@Codigo_0, @Nome_Cliente_1, @Operador_2, @Endereco_3, @Bairro_4, @Cidade_5, @Estado_6, @CEP_7, @DDD_8, @Telefone_9, @Cheque_Sem_Fundo_16, @Mala_Direta_19, @Fidelidade_21,@Homem_22, @Nao_Aceitar_Pendura_23, @Taxa_Entraga_24, @Desconto_26, @Limite_27," +
                "@Loja_28, @GUID_31, @Deletado_34, @ClienteEspecial_35, @Atualizado_42, @Novo_43, @Numero_53, @Complemento_54, @ContatoComercial_56, @TipoPessoa_62, @FidelidadeWeb_64, @CPFNota_65, @CpfNoCupomFiscalFidelidade_66, @IndicadorIE_68, @Local_69, @DataCriacao_70, " +
                "@OperadorCriacao_71, @TaxaEntregaSelecao_77, @IdEmpresa_78, @IdOrigemEmpresa_79, @IBGEMunicipio, @IBGEUF)";

                    var cmdSql0 = new SqlCommand(strinsTableCliTChef, sqlConn, sqlTrans);
                    cmdSql0.Parameters.Add("@Codigo_0", System.Data.SqlDbType.Int);
                    cmdSql0.Parameters.Add("@Nome_Cliente_1", System.Data.SqlDbType.NVarChar);
                    cmdSql0.Parameters.Add("@Operador_2", System.Data.SqlDbType.NVarChar);
                    cmdSql0.Parameters.Add("@Endereco_3", System.Data.SqlDbType.NVarChar);
                    cmdSql0.Parameters.Add("@Bairro_4", System.Data.SqlDbType.NVarChar);
                    cmdSql0.Parameters.Add("@Cidade_5", System.Data.SqlDbType.NVarChar);
                    cmdSql0.Parameters.Add("@Estado_6", System.Data.SqlDbType.NVarChar);
                    cmdSql0.Parameters.Add("@CEP_7", System.Data.SqlDbType.NVarChar);
                    cmdSql0.Parameters.Add("@DDD_8", System.Data.SqlDbType.NVarChar);
                    cmdSql0.Parameters.Add("@Telefone_9", System.Data.SqlDbType.NVarChar);
                    cmdSql0.Parameters.Add("@Cheque_Sem_Fundo_16", System.Data.SqlDbType.NVarChar);
                    cmdSql0.Parameters.Add("@Mala_Direta_19", System.Data.SqlDbType.NVarChar);
                    cmdSql0.Parameters.Add("@Fidelidade_21", System.Data.SqlDbType.NVarChar);
                    cmdSql0.Parameters.Add("@Homem_22", System.Data.SqlDbType.Bit);
                    cmdSql0.Parameters.Add("@Nao_Aceitar_Pendura_23", System.Data.SqlDbType.Bit);
                    cmdSql0.Parameters.Add("@Taxa_Entraga_24", System.Data.SqlDbType.Money);
                    cmdSql0.Parameters.Add("@Desconto_26", System.Data.SqlDbType.Money);
                    cmdSql0.Parameters.Add("@Limite_27", System.Data.SqlDbType.Money);
                    cmdSql0.Parameters.Add("@Loja_28", System.Data.SqlDbType.Int);
                    cmdSql0.Parameters.Add("@GUID_31", System.Data.SqlDbType.NVarChar);
                    cmdSql0.Parameters.Add("@Deletado_34", System.Data.SqlDbType.Bit);
                    cmdSql0.Parameters.Add("@ClienteEspecial_35", System.Data.SqlDbType.Bit);
                    cmdSql0.Parameters.Add("@Atualizado_42", System.Data.SqlDbType.Bit);
                    cmdSql0.Parameters.Add("@Novo_43", System.Data.SqlDbType.Bit);
                    cmdSql0.Parameters.Add("@Numero_53", System.Data.SqlDbType.Int);
                    cmdSql0.Parameters.Add("@Complemento_54", System.Data.SqlDbType.NVarChar);
                    cmdSql0.Parameters.Add("@ContatoComercial_56", System.Data.SqlDbType.NVarChar);
                    cmdSql0.Parameters.Add("@TipoPessoa_62", System.Data.SqlDbType.Bit);
                    cmdSql0.Parameters.Add("@FidelidadeWeb_64", System.Data.SqlDbType.Bit);
                    cmdSql0.Parameters.Add("@CPFNota_65", System.Data.SqlDbType.TinyInt);
                    cmdSql0.Parameters.Add("@CpfNoCupomFiscalFidelidade_66", System.Data.SqlDbType.Bit);
                    cmdSql0.Parameters.Add("@IndicadorIE_68", System.Data.SqlDbType.SmallInt);
                    cmdSql0.Parameters.Add("@Local_69", System.Data.SqlDbType.Bit);
                    cmdSql0.Parameters.Add("@DataCriacao_70", System.Data.SqlDbType.Date);
                    cmdSql0.Parameters.Add("@OperadorCriacao_71", System.Data.SqlDbType.NVarChar);
                    cmdSql0.Parameters.Add("@TaxaEntregaSelecao_77", System.Data.SqlDbType.Int);
                    cmdSql0.Parameters.Add("@IdEmpresa_78", System.Data.SqlDbType.Int);
                    cmdSql0.Parameters.Add("@IdOrigemEmpresa_79", System.Data.SqlDbType.Int);
                    cmdSql0.Parameters.Add("@IBGEMunicipio", System.Data.SqlDbType.Int);
                    cmdSql0.Parameters.Add("@IBGEUF", System.Data.SqlDbType.Int);

                    // Street, district, postal code, number and complement come from the cliente
                    // object. City and state come first from the order object and fall back to the
                    // cliente object when empty. Missing keys give empty strings.
                    String endereco = returnStringValueEmpty(clienteObj, "endereco");
                    String bairro = returnStringValueEmpty(clienteObj, "bairro");
                    String cidadeStr = returnStringValueEmpty(pedidoJsonObj, "cidadeStr");
                    String ufStr = returnStringValueEmpty(pedidoJsonObj, "ufStr");
                    String cep = returnStringValueEmpty(clienteObj, "cep");
                    String complemento = returnStringValueEmpty(clienteObj, "complemento");

                    // A street number that is not a plain integer, such as "100A", is stored as 0.
                    String numero = returnStringValueEmpty(clienteObj, "numero");
                    int numeroInt = 0;
                    if (numero != null)
                    {
                        try

                        {
                            numeroInt = int.Parse(numero);
                        }
                        catch (Exception ex)
                        {
                        }
                    }
                    // Accents are stripped from the postal code, while digits and the hyphen are
                    // unchanged.
                    cep = RemoveAccents(cep);
                    //Tratar a cidade e estado 
                    if (cidadeStr == null || cidadeStr == "")
                    {
                        cidadeStr = returnStringValueEmpty(clienteObj, "cidadeStr");
                    }
                    if (ufStr == null || ufStr == "")
                    {
                        ufStr = returnStringValueEmpty(clienteObj, "ufStr");
                    }

                    //Validar esse campo para ficar somente com a sigla, igual o mister
                    switch (ufStr.ToUpper())
                    {
                        // State names are matched after ToUpper, in both accented and unaccented
                        // spellings, and replaced by their two-letter code. Example: "São Paulo"
                        // upper-cases to "SÃO PAULO" and becomes "SP".
                        case "ACRE":
                            ufStr = "AC";
                            break;

                        case "ALAGOAS":
                            ufStr = "AL";
                            break;

                        case "AMAZONAS":
                            ufStr = "AM";
                            break;

                        case "AMAPÁ":
                            ufStr = "AP";
                            break;

                        case "AMAPA":
                            ufStr = "AP";
                            break;

                        case "BAHIA":
                            ufStr = "BA";
                            break;

                        case "CEARÁ":
                            ufStr = "CE";
                            break;

                        case "CEARA":
                            ufStr = "CE";
                            break;

                        case "DISTRITO FEDERAL":
                            ufStr = "DF";
                            break;

                        case "ESPÍRITO SANTO":
                            ufStr = "ES";
                            break;

                        case "ESPIRITO SANTO":
                            ufStr = "ES";
                            break;

                        case "GOIÁS":
                            ufStr = "GO";
                            break;

                        case "GOIAS":
                            ufStr = "GO";
                            break;

                        case "MARANHÃO":
                            ufStr = "MA";
                            break;

                        case "MARANHAO":
                            ufStr = "MA";
                            break;

                        case "MINAS GERAIS":
                            ufStr = "MG";
                            break;

                        case "MATO GROSSO DO SUL":
                            ufStr = "MS";
                            break;

                        case "MATO GROSSO":
                            ufStr = "MT";
                            break;

                        case "PARÁ":
                            ufStr = "PA";
                            break;

                        case "PARA":
                            ufStr = "PA";
                            break;

                        case "PARAÍBA":
                            ufStr = "PB";
                            break;

                        case "PARAIBA":
                            ufStr = "PB";
                            break;

                        case "PERNAMBUCO":
                            ufStr = "PE";
                            break;

                        case "PIAUÍ":
                            ufStr = "PI";
                            break;

                        case "PIAUI":
                            ufStr = "PI";
                            break;

                        case "PARANÁ":
                            ufStr = "PR";
                            break;

                        case "PARANA":
                            ufStr = "PR";
                            break;

                        case "RIO DE JANEIRO":
                            ufStr = "RJ";
                            break;

                        case "RIO GRANDE DO NORTE":
                            ufStr = "RN";
                            break;

                        case "RONDÔNIA":
                            ufStr = "RO";
                            break;

                        case "RONDONIA":
                            ufStr = "RO";
                            break;

                        case "RORAIMA":
                            ufStr = "RR";
                            break;

                        case "RIO GRANDE DO SUL":
                            ufStr = "RS";
                            break;

                        case "SANTA CATARINA":
                            ufStr = "SC";
                            break;

                        case "SERGIPE":
                            ufStr = "SE";
                            break;

                        case "SÃO PAULO":
                            ufStr = "SP";
                            break;

                        case "SAO PAULO":
                            ufStr = "SP";
                            break;

                        case "TOCANTÍNS":
                            ufStr = "TO";
                            break;

                        case "TOCANTINS":
                            ufStr = "TO";
                            break;

                        default:
                            // A state already given as an abbreviation, like "RJ", is kept; any
                            // other state name not listed is stored as SP.
                            ufStr = ufStr.Length == 2 ? ufStr.ToUpper() : "SP";
                            break;
                    }

                    // The city is stored unaccented and in capitals, and BuscarIbgeMunicipio
                    // matches that same text. Example: "São Paulo" becomes "SAO PAULO".
                    if (cidadeStr != null)
                    {
                        cidadeStr = RemoveAccents(cidadeStr);
                        cidadeStr = cidadeStr.ToUpper();
                    }  
                        
                    //Buscar o IBGE Municipio e IBGE UF para inserir no Cliente
                    int ibgeMunicipio = BuscarIbgeMunicipio(cidadeStr);
                    // Both IBGE codes fall back to 0 when no table row matches, and the insert
                    // still goes ahead.
                    int ibgeUf = BuscarIbgeUf(ufStr);

                    // The code from the MAX step becomes Código Cliente. The phone is stored
                    // without its area code, which goes to DDD.
                    cmdSql0.Parameters["@Codigo_0"].Value = cdClienteMaxLoja;
                    cmdSql0.Parameters["@Nome_Cliente_1"].Value = nomeClienteTalvarex;
                    cmdSql0.Parameters["@Operador_2"].Value = "VENDEDOR";
                    cmdSql0.Parameters["@Endereco_3"].Value = endereco;
                    cmdSql0.Parameters["@Bairro_4"].Value = bairro;
                    cmdSql0.Parameters["@Cidade_5"].Value = cidadeStr;
                    cmdSql0.Parameters["@Estado_6"].Value = ufStr;
                    cmdSql0.Parameters["@CEP_7"].Value = cep;
                    cmdSql0.Parameters["@DDD_8"].Value = ddd;
                    cmdSql0.Parameters["@Telefone_9"].Value = telefoneSemDdd;
                    cmdSql0.Parameters["@Cheque_Sem_Fundo_16"].Value = 0;
                    cmdSql0.Parameters["@Mala_Direta_19"].Value = 1;
                    cmdSql0.Parameters["@Fidelidade_21"].Value = 1;
                    cmdSql0.Parameters["@Homem_22"].Value = 0;
                    cmdSql0.Parameters["@Nao_Aceitar_Pendura_23"].Value = 0;
                    cmdSql0.Parameters["@Taxa_Entraga_24"].Value = valorTaxa;
                    cmdSql0.Parameters["@Desconto_26"].Value = 0;
                    cmdSql0.Parameters["@Limite_27"].Value = 0;
                    cmdSql0.Parameters["@Loja_28"].Value = codigoLoja;
                    cmdSql0.Parameters["@GUID_31"].Value = Guid.NewGuid().ToString();
                    cmdSql0.Parameters["@Deletado_34"].Value = 0;
                    cmdSql0.Parameters["@ClienteEspecial_35"].Value = 0;
                    cmdSql0.Parameters["@Atualizado_42"].Value = 0;
                    cmdSql0.Parameters["@Novo_43"].Value = 1;
                    cmdSql0.Parameters["@Numero_53"].Value = numeroInt;
                    cmdSql0.Parameters["@Complemento_54"].Value = complemento;
                    cmdSql0.Parameters["@ContatoComercial_56"].Value = 0;
                    cmdSql0.Parameters["@TipoPessoa_62"].Value = 1;
                    cmdSql0.Parameters["@FidelidadeWeb_64"].Value = 0;
                    cmdSql0.Parameters["@CPFNota_65"].Value = 0;
                    cmdSql0.Parameters["@CpfNoCupomFiscalFidelidade_66"].Value = 0;
                    cmdSql0.Parameters["@IndicadorIE_68"].Value = 9;
                    cmdSql0.Parameters["@Local_69"].Value = 0;
                    // DataCriacao is the order time, bound as a date without its time part.
                    cmdSql0.Parameters["@DataCriacao_70"].Value = dataCriacao;
                    cmdSql0.Parameters["@OperadorCriacao_71"].Value = "VENDEDOR";
                    cmdSql0.Parameters["@TaxaEntregaSelecao_77"].Value = 0;
                    cmdSql0.Parameters["@IdEmpresa_78"].Value = 0;
                    cmdSql0.Parameters["@IdOrigemEmpresa_79"].Value = 0;
                    cmdSql0.Parameters["@IBGEMunicipio"].Value = ibgeMunicipio;
                    cmdSql0.Parameters["@IBGEUF"].Value = ibgeUf;

                    cmdSql0.ExecuteNonQuery();
                    sqlReadMaxCode.Close();

                    // Re-reads the customer just inserted so that id, nome and telefone come from
                    // the stored row. The query runs inside the same uncommitted transaction, so
                    // it sees the new row.
                    cliente = BuscarCliente(telefoneClienteTalvarex);
                }

                // Commits the new customer, or only releases the locks taken by the lookup for an
                // existing one, and closes the connection.
                CloseDB();
            }
            catch (Exception ex)
            {
                // Closing without a commit discards a customer insert that was not yet committed.
                if (sqlConn != null) sqlConn.Close();
                string messageError = ex.InnerException != null ? ex.Message + " - " + ex.InnerException.Message : ex.Message;
                Log.Logar("Erro ao gravar pedido: " + messageError);
                // throw keeps the original stack trace; BuscarPedidosTalvarex catches it and logs
                // the message again before returning it.
                throw;
            }

            return cliente;
        }

        /// <summary>
        /// Removes diacritics. FormD splits each accented letter into a base letter and combining
        /// marks, and the marks, of category NonSpacingMark, are dropped. Example: "São" becomes
        /// "Sao" and "ç" becomes "c". A null text throws, so callers pass empty strings for missing
        /// values.
        /// </summary>
        static string RemoveAccents(string text)
        {
            StringBuilder sbReturn = new StringBuilder();
            var arrayText = text.Normalize(NormalizationForm.FormD).ToCharArray();
            foreach (char letter in arrayText)
            {
                if (CharUnicodeInfo.GetUnicodeCategory(letter) != UnicodeCategory.NonSpacingMark)
                    sbReturn.Append(letter);
            }
            return sbReturn.ToString();
        }

        /// <summary>
        /// Looks up one non-deleted customer by phone on the current transaction. Phones longer
        /// than 9 characters are split into a two-digit DDD and the rest, and both must match;
        /// shorter phones must match Telefone exactly. When nothing matches, none of the returned
        /// Cliente's fields are set here, which BuscarClienteTChef reads as nome == null.
        /// </summary>
        private Cliente BuscarCliente(string telefoneClienteTalvarex)
        {
            Cliente cliente = new Cliente();
            string ddd = "";

            // This full-phone command is built first and replaced below when the phone carries an
            // area code.
            SqlCommand sqlCommandGetCliente = new SqlCommand("SELECT TOP 1 [Código Cliente],[Nome Cliente], [DDD], [Telefone] FROM [dbo].[Clientes] WHERE TELEFONE = @Telefone AND DELETADO = 0", sqlConn, sqlTrans);
            sqlCommandGetCliente.Parameters.Add("@Telefone", System.Data.SqlDbType.NVarChar);
            sqlCommandGetCliente.Parameters["@Telefone"].Value = telefoneClienteTalvarex;

            if (telefoneClienteTalvarex.Length > 9)
            {
                ddd = telefoneClienteTalvarex.Substring(0, 2);
                telefoneClienteTalvarex = telefoneClienteTalvarex.Substring(2, telefoneClienteTalvarex.Length - 2);

                // Example: "1133334444" searches Telefone "33334444" with DDD "11".
                sqlCommandGetCliente = new SqlCommand("SELECT TOP 1 [Código Cliente],[Nome Cliente], [DDD], [Telefone] FROM [dbo].[Clientes] WHERE TELEFONE = @Telefone AND  DDD = @DDD AND DELETADO = 0", sqlConn, sqlTrans);
                sqlCommandGetCliente.Parameters.Add("@Telefone", System.Data.SqlDbType.NVarChar);
                sqlCommandGetCliente.Parameters["@Telefone"].Value = telefoneClienteTalvarex;
                sqlCommandGetCliente.Parameters.Add("@DDD", System.Data.SqlDbType.NVarChar);
                sqlCommandGetCliente.Parameters["@DDD"].Value = ddd;
            }

            SqlDataReader sqlReadCliente = sqlCommandGetCliente.ExecuteReader();
            if (sqlReadCliente.HasRows)
            {
                while (sqlReadCliente.Read())
                {
                    // TOP 1 returns at most one row; its Código Cliente must parse as an int.
                    cliente.id = int.Parse(sqlReadCliente["Código Cliente"].ToString());
                    cliente.nome = sqlReadCliente["Nome Cliente"].ToString();
                    cliente.telefone = sqlReadCliente["Telefone"].ToString();
                }
            }
            sqlReadCliente.Close();
            return cliente;
        }

        /// <summary>
        /// Returns the IBGE code for a city name matched exactly against Municipio, or 0 when there
        /// is no match. The caller passes the unaccented upper-case name. Runs on the current
        /// transaction.
        /// </summary>
        private int BuscarIbgeMunicipio(string municipio)
        {
            int idIbgeMunicipio = 0;

            SqlCommand sqlCommandIbgeMunicipio = new SqlCommand("SELECT TOP 1 [Codigo IBGE] FROM [dbo].[IBGE Municipio] WHERE [Municipio] = @obj", sqlConn, sqlTrans);
            sqlCommandIbgeMunicipio.Parameters.Add("@obj", System.Data.SqlDbType.NVarChar);
            sqlCommandIbgeMunicipio.Parameters["@obj"].Value = municipio;
           
            SqlDataReader sqlReadIbgeMunicipio = sqlCommandIbgeMunicipio.ExecuteReader();
            if (sqlReadIbgeMunicipio.HasRows)
            {
                while (sqlReadIbgeMunicipio.Read())
                {
                    idIbgeMunicipio = int.Parse(sqlReadIbgeMunicipio["Codigo IBGE"].ToString());
                }
            }
            sqlReadIbgeMunicipio.Close();
            return idIbgeMunicipio;
        }

        /// <summary>
        /// Returns the IBGE code for a two-letter state abbreviation from the IBGE UF table, or 0
        /// when no row matches. Runs on the current transaction.
        /// </summary>
        private int BuscarIbgeUf(string siglaUf)
        {
            int idIbgeUF = 0;

            SqlCommand sqlCommandIbgeUf = new SqlCommand("SELECT TOP 1 [Codigo IBGE] FROM [dbo].[IBGE UF] WHERE [Sigla UF] = @obj", sqlConn, sqlTrans);
            sqlCommandIbgeUf.Parameters.Add("@obj", System.Data.SqlDbType.NVarChar);
            sqlCommandIbgeUf.Parameters["@obj"].Value = siglaUf;

            SqlDataReader sqlReadIbgeUf = sqlCommandIbgeUf.ExecuteReader();
            if (sqlReadIbgeUf.HasRows)
            {
                while (sqlReadIbgeUf.Read())
                {
                    idIbgeUF = int.Parse(sqlReadIbgeUf["Codigo IBGE"].ToString());
                }
            }
            sqlReadIbgeUf.Close();
            return idIbgeUF;
        }
    }
}
