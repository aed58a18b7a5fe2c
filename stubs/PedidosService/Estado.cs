// Stand-in for the ordering platform, for this program's runs and tests: the state kept in memory
// (users, operators, products, tabs, orders waiting to be printed), seeded from dados.json, and
// what each call reads from it or changes in it. Requests and replies are JSON objects shaped as
// the program's value classes (UsuarioVo, InfoVo, MicroterminalVo, TelaGestorImpressaoVo...).
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace PedidosService
{
    /// <summary>An operator, known by the code typed on the microterminal.</summary>
    public class Operador
    {
        public int Id;
        public int Codigo;
        public string Nome;
    }

    /// <summary>A product of the catalogue.</summary>
    public class Produto
    {
        public int IdProduto;
        public string CodigoProduto;
        public string DescricaoProduto;
        public string UnidadeMedida;
        public double Preco;
        public List<string> Opcionais = new List<string>();
        /// <summary>Whether the product goes on the kitchen ticket (true when absent).</summary>
        public bool Cozinha = true;
    }

    /// <summary>One line of a tab.</summary>
    public class LinhaComanda
    {
        public int IdProduto;
        public string CodigoProduto;
        public string DescricaoProduto;
        public string UnidadeMedida;
        public double Quantidade;
        public double Preco;
        public List<string> Opcionais = new List<string>();

        /// <summary>Quantity x price, rounded to cents.</summary>
        [JsonIgnore]
        public double Valor => (double)Math.Round((decimal)Quantidade * (decimal)Preco, 2, MidpointRounding.AwayFromZero);

        internal LinhaComanda Copia()
        {
            var c = (LinhaComanda)MemberwiseClone();
            c.Opcionais = new List<string>(Opcionais ?? new List<string>());
            return c;
        }
    }

    /// <summary>A tab: open, or closed (blocked: no more orders on it).</summary>
    public class Comanda
    {
        public string Identificador;
        public bool Aberta = true;
        public List<LinhaComanda> Linhas = new List<LinhaComanda>();

        [JsonIgnore]
        public double Total => (double)Linhas.Sum(l => (decimal)l.Valor);

        internal Comanda Copia()
        {
            return new Comanda { Identificador = Identificador, Aberta = Aberta, Linhas = Linhas.Select(l => l.Copia()).ToList() };
        }
    }

    /// <summary>An order waiting to be printed by the print manager (or already printed).</summary>
    public class PedidoAguardando
    {
        /// <summary>COMANDA or DELIVERY.</summary>
        public string Tipo;
        public int Id;
        public int IdLocal;
        /// <summary>The tab of a COMANDA order.</summary>
        public string Identificador;
        /// <summary>The ticket text.</summary>
        public string Texto;
        public string Impressora;
        /// <summary>The last impressorasErro reported for it (null while none).</summary>
        public string ImpressorasErro;
        /// <summary>How many times it was reported failed.</summary>
        public int Falhas;

        /// <summary>Session of the current attempt: one per order and attempt, so a retry after a
        /// reported failure is not taken by the program for a duplicate.</summary>
        [JsonIgnore]
        public string Sessao => "pedido-" + (Tipo ?? "").ToLowerInvariant() + "-" + Id + "-" + (Falhas + 1);

        /// <summary>The /impressao message the listing hands out for it.</summary>
        [JsonIgnore]
        public string StringImpressao => "|||" + Texto + "|||" + Impressora + "|||" + Sessao;

        internal PedidoAguardando Copia() => (PedidoAguardando)MemberwiseClone();
    }

    internal class Dados
    {
        public string Impressora;
        public List<JObject> Usuarios = new List<JObject>();
        public List<Operador> Operadores = new List<Operador>();
        public List<Produto> Produtos = new List<Produto>();
        public List<Comanda> Comandas = new List<Comanda>();
        public List<PedidoAguardando> PedidosAguardando = new List<PedidoAguardando>();
    }

    internal class Estado
    {
        const string Success = "success", Danger = "danger";
        static readonly CultureInfo PtBr = CultureInfo.GetCultureInfo("pt-BR");

        readonly object trava = new object();
        readonly Dados dados;
        readonly HashSet<int> logados = new HashSet<int>();
        readonly List<PedidoAguardando> impressos = new List<PedidoAguardando>();

        public Estado(string arquivoDados)
        {
            dados = JsonConvert.DeserializeObject<Dados>(File.ReadAllText(arquivoDados, Encoding.UTF8)) ?? new Dados();
            if (string.IsNullOrEmpty(dados.Impressora))
                dados.Impressora = "TERMICA";
            foreach (var c in dados.Comandas)
            {
                c.Identificador = Normaliza(c.Identificador);
                foreach (var l in c.Linhas)
                {
                    var p = dados.Produtos.FirstOrDefault(x => x.IdProduto == l.IdProduto)
                        ?? throw new InvalidDataException("dados: comanda " + c.Identificador + " has unknown product " + l.IdProduto);
                    PreencheLinha(l, p);
                }
            }
            foreach (var p in dados.PedidosAguardando)
                AjustaPedido(p);
        }

        // ---------- login and the Basic token ----------

        public JObject Login(JObject corpo)
        {
            string email = Texto(corpo, "email")?.Trim();
            string senha = Texto(corpo, "senha");
            lock (trava)
            {
                JObject usuario = dados.Usuarios.FirstOrDefault(u =>
                    string.Equals((string)u["email"], email, StringComparison.OrdinalIgnoreCase));
                if (usuario == null || email == "" || (string)usuario["senha"] != senha)
                    return new JObject { ["tipo"] = Danger, ["mensagem"] = "E-mail ou senha inválidos." };
                logados.Add((int)usuario["id"]);
                var objeto = (JObject)usuario.DeepClone();
                objeto.Remove("senha");
                return new JObject { ["tipo"] = Success, ["mensagem"] = "Login realizado.", ["objeto"] = objeto };
            }
        }

        /// <summary>The logged user the Basic token (base64 of the user's JSON) names, or null.
        /// Users are matched by id (by e-mail when the token has no id), not by the whole text,
        /// as the program serializes them with JavaScriptSerializer.</summary>
        public JObject UsuarioDoToken(string authorization)
        {
            if (authorization == null || !authorization.StartsWith("Basic ", StringComparison.OrdinalIgnoreCase))
                return null;
            JObject token;
            try
            {
                string json = Encoding.UTF8.GetString(Convert.FromBase64String(authorization.Substring(6).Trim()));
                token = JObject.Parse(json);
            }
            catch (Exception)
            {
                return null;
            }
            int id = Inteiro(token, "id");
            string email = Texto(token, "email");
            lock (trava)
            {
                JObject usuario = id > 0
                    ? dados.Usuarios.FirstOrDefault(u => (int)u["id"] == id)
                    : dados.Usuarios.FirstOrDefault(u => email != null && string.Equals((string)u["email"], email, StringComparison.OrdinalIgnoreCase));
                return usuario != null && logados.Contains((int)usuario["id"]) ? usuario : null;
            }
        }

        // ---------- microterminal ----------

        /// <summary>Answers a MicroterminalVo: the request itself, with tipoMsg, codigoMsg, mensagem
        /// and what the process asks for set on it (the dialog keeps the reply as its state).</summary>
        public JObject Microterminal(JObject vo)
        {
            string processo = Texto(vo, "processo");
            lock (trava)
            {
                switch (processo)
                {
                    case "CARREGAR_PRODUTOS": return CarregarProdutos(vo);
                    case "OPERADOR": return ProcessoOperador(vo);
                    case "COMANDA": return ProcessoComanda(vo);
                    case "ENCERRAR_PEDIDO": return EncerrarPedido(vo);
                    case "TOTAL_COMANDA": return TotalComanda(vo);
                    case "FECHAR_COMANDA": return FecharComanda(vo);
                    case "TRANSFERENCIA_COMANDA": return Transferencia(vo);
                    case "CONSULTAR_PRODUTO": return ConsultarProduto(vo);
                    case "IMPRIMIR_PRODUTO": return ImprimirProduto(vo);
                    default: return Resposta(vo, Danger, 0, "Processo desconhecido: " + processo);
                }
            }
        }

        JObject CarregarProdutos(JObject vo)
        {
            vo["listaProdutos"] = new JArray(dados.Produtos.Select(p => ProdutoVo(p.IdProduto, p.CodigoProduto, p.DescricaoProduto, p.UnidadeMedida, 0, p.Opcionais)));
            return Resposta(vo, Success, 1, "Produtos carregados.");
        }

        JObject ProcessoOperador(JObject vo)
        {
            int codigo = Inteiro(vo, "codigoOperador");
            var operador = dados.Operadores.FirstOrDefault(o => o.Codigo == codigo);
            if (operador == null)
                return Resposta(vo, Danger, 3, "Operador inválido.");
            vo["idOperador"] = operador.Id;
            return Resposta(vo, Success, 1, "Operador " + operador.Nome + ".");
        }

        // A closed tab is blocked. An unknown number is a new tab: accepted here, and created by
        // the first order finished on it (ENCERRAR_PEDIDO), as the dialog has no "unknown tab"
        // message, only "COMANDA BLOQUEADA" for this refusal (also shown for a malformed number).
        JObject ProcessoComanda(JObject vo)
        {
            string id = IdComanda(vo, "identificadorComanda");
            if (!Valido(id))
                return Resposta(vo, Danger, 3, "Comanda inválida.");
            var comanda = Acha(id);
            if (comanda != null && !comanda.Aberta)
                return Resposta(vo, Danger, 3, "Comanda bloqueada.");
            return Resposta(vo, Success, 1, comanda == null ? "Comanda nova." : "Comanda aberta.");
        }

        JObject EncerrarPedido(JObject vo)
        {
            // The same refusals as COMANDA: a malformed number or a closed tab.
            if ((int)ProcessoComanda(vo)["codigoMsg"] != 1)
                return vo;
            string id = (string)vo["identificadorComanda"];
            var comanda = Acha(id);
            if (!(vo["listaProdutos"] is JArray lista) || lista.Count == 0)
                return Resposta(vo, Danger, 3, "Pedido sem produtos.");

            var novas = new List<LinhaComanda>();
            foreach (var item in lista.OfType<JObject>())
            {
                int idProduto = Inteiro(item, "idProduto");
                string codigo = Texto(item, "codigoProduto");
                var produto = idProduto > 0
                    ? dados.Produtos.FirstOrDefault(p => p.IdProduto == idProduto)
                    : dados.Produtos.FirstOrDefault(p => p.CodigoProduto == codigo);
                if (produto == null)
                    return Resposta(vo, Danger, 3, "Produto não encontrado: " + (idProduto > 0 ? idProduto.ToString() : codigo));
                double quantidade = Numero(item, "quantidade");
                if (!(quantidade > 0) || double.IsInfinity(quantidade))
                    return Resposta(vo, Danger, 3, "Quantidade inválida: " + produto.DescricaoProduto);
                var opcionais = (item["opcionais"] as JArray)?.Select(t => (string)t).ToList() ?? new List<string>();
                var invalido = opcionais.FirstOrDefault(o => !produto.Opcionais.Contains(o));
                if (invalido != null)
                    return Resposta(vo, Danger, 3, "Opcional inválido: " + invalido);
                var linha = new LinhaComanda { IdProduto = produto.IdProduto, Quantidade = quantidade, Opcionais = opcionais };
                PreencheLinha(linha, produto);
                novas.Add(linha);
            }
            if (novas.Count == 0)
                return Resposta(vo, Danger, 3, "Pedido sem produtos.");

            if (comanda == null)
            {
                comanda = new Comanda { Identificador = id };
                dados.Comandas.Add(comanda);
            }
            comanda.Linhas.AddRange(novas);

            var cozinha = novas.Where(l => dados.Produtos.First(p => p.IdProduto == l.IdProduto).Cozinha).ToList();
            var tickets = new List<string>();
            if (cozinha.Count > 0)
            {
                var texto = new StringBuilder("<h1><bold>COMANDA " + Limpa(id));
                foreach (var l in cozinha)
                {
                    texto.Append('\n').Append(QuantidadeTexto(l)).Append(" x ").Append(Limpa(l.DescricaoProduto));
                    foreach (var o in l.Opcionais)
                        texto.Append("\n  ").Append(Limpa(o));
                }
                tickets.Add("|||" + texto + "|||" + dados.Impressora + "|||cozinha-" + Limpa(id) + "-" + Guid.NewGuid().ToString("N"));
            }
            vo["produtosParaCozinhaMicroterminal"] = new JArray(tickets);
            vo["valorTotal"] = comanda.Total;
            return Resposta(vo, Success, 1, "Pedido finalizado.");
        }

        JObject TotalComanda(JObject vo)
        {
            var comanda = Acha(IdComanda(vo, "identificadorComanda"));
            if (comanda == null)
                return Resposta(vo, Danger, 3, "Comanda inválida.");
            vo["valorTotal"] = comanda.Total;
            return Resposta(vo, Success, 1, "Total da comanda.");
        }

        JObject FecharComanda(JObject vo)
        {
            var comanda = Acha(IdComanda(vo, "identificadorComanda"));
            if (comanda == null || !comanda.Aberta)
                return Resposta(vo, Danger, 3, "Comanda inválida.");
            comanda.Aberta = false;
            vo["valorTotal"] = comanda.Total;
            return Resposta(vo, Success, 1, "Comanda fechada.");
        }

        // The source must be open and have lines; the destination must not be closed, and is
        // created when unknown. The source stays open, empty.
        JObject Transferencia(JObject vo)
        {
            string idOrigem = IdComanda(vo, "identificadorComanda");
            string idDestino = IdComanda(vo, "identificadorComandaDestino");
            var origem = Acha(idOrigem);
            var destino = Acha(idDestino);
            if (origem == null || !origem.Aberta || origem.Linhas.Count == 0)
                return Resposta(vo, Danger, 3, "Comanda de origem inválida.");
            if (!Valido(idDestino) || string.Equals(idOrigem, idDestino, StringComparison.OrdinalIgnoreCase) || (destino != null && !destino.Aberta))
                return Resposta(vo, Danger, 3, "Comanda de destino inválida.");
            if (destino == null)
            {
                destino = new Comanda { Identificador = idDestino };
                dados.Comandas.Add(destino);
            }
            destino.Linhas.AddRange(origem.Linhas);
            origem.Linhas.Clear();
            return Resposta(vo, Success, 1, "Comanda transferida.");
        }

        JObject ConsultarProduto(JObject vo)
        {
            var comanda = Acha(IdComanda(vo, "identificadorComanda"));
            if (comanda == null)
                return Resposta(vo, Danger, 3, "Comanda inválida.");
            vo["listaProdutos"] = new JArray(comanda.Linhas.Select(l => ProdutoVo(l.IdProduto, l.CodigoProduto, l.DescricaoProduto, l.UnidadeMedida, l.Quantidade, l.Opcionais)));
            vo["valorTotal"] = comanda.Total;
            return Resposta(vo, Success, 1, "Produtos da comanda.");
        }

        JObject ImprimirProduto(JObject vo)
        {
            string id = IdComanda(vo, "identificadorComanda");
            var comanda = Acha(id);
            if (comanda == null)
            {
                vo["extrato"] = null;
                return Resposta(vo, Danger, 3, "Comanda inválida.");
            }
            const string traco = "----------------------------------------";
            var texto = new StringBuilder("<h2><bold>EXTRATO COMANDA " + Limpa(comanda.Identificador));
            texto.Append('\n').Append(traco);
            foreach (var l in comanda.Linhas)
            {
                texto.Append('\n').Append(QuantidadeTexto(l)).Append(" x ").Append(Limpa(l.DescricaoProduto))
                     .Append('\t').Append(l.Valor.ToString("N2", PtBr));
                foreach (var o in l.Opcionais)
                    texto.Append("\n  ").Append(Limpa(o));
            }
            texto.Append('\n').Append(traco);
            texto.Append("\n<bold>TOTAL: R$ ").Append(comanda.Total.ToString("N2", PtBr));
            string extrato = "|||" + texto + "|||" + dados.Impressora + "|||extrato-" + Limpa(comanda.Identificador) + "-" + Guid.NewGuid().ToString("N");
            vo["extrato"] = extrato;
            vo["valorTotal"] = comanda.Total;
            return Resposta(vo, Success, 1, "Extrato da comanda.");
        }

        // ---------- print manager ----------

        /// <summary>The venue's waiting orders, as TelaGestorImpressaoVo objects.</summary>
        public JArray ListarNaoImpressos(JObject local, JObject usuario)
        {
            int idLocal = Inteiro(local, "id");
            if (idLocal <= 0)
                idLocal = usuario["local"] is JObject l ? Inteiro(l, "id") : 0;
            lock (trava)
            {
                var lista = new JArray();
                foreach (var p in dados.PedidosAguardando.Where(x => x.IdLocal == idLocal))
                {
                    var item = new JObject
                    {
                        ["id"] = p.Id,
                        ["tipo"] = p.Tipo,
                        ["identificador"] = p.Identificador,
                        ["descricao"] = p.Tipo + " " + (p.Identificador ?? p.Id.ToString()),
                        ["stringImpressao"] = p.StringImpressao,
                        ["impressaoMotoboy"] = false,
                    };
                    if (local != null && local.HasValues)
                        item["localVo"] = local.DeepClone();
                    if (p.Tipo == "COMANDA")
                        item["comandaPedidoVo"] = new JObject
                        {
                            ["id"] = p.Id,
                            ["identificador"] = p.Identificador,
                            ["descricao"] = "COMANDA " + p.Identificador,
                            ["pedidoImpresso"] = false,
                            ["impressorasErro"] = p.ImpressorasErro,
                        };
                    else
                        item["pedidoDelivery"] = new JObject
                        {
                            ["id"] = p.Id,
                            ["pedidoImpresso"] = false,
                            ["impressorasErro"] = p.ImpressorasErro,
                            ["stringImpressaoDelivery"] = p.Texto,
                        };
                    lista.Add(item);
                }
                return lista;
            }
        }

        /// <summary>A ComandaPedidoVo (tipo COMANDA) or PedidoClienteVo (DELIVERY) reported printed
        /// or failed: printed leaves the waiting list, failed stays with its impressorasErro.</summary>
        public JObject AtualizaImpresso(string tipo, JObject corpo)
        {
            int id = Inteiro(corpo, "id");
            bool impresso = corpo["pedidoImpresso"]?.Type == JTokenType.Boolean && (bool)corpo["pedidoImpresso"];
            lock (trava)
            {
                var pedido = dados.PedidosAguardando.FirstOrDefault(p => p.Tipo == tipo && p.Id == id);
                if (pedido == null)
                    return new JObject { ["tipo"] = Danger, ["mensagem"] = "Pedido " + tipo + " " + id + " não está aguardando impressão." };
                if (impresso)
                {
                    dados.PedidosAguardando.Remove(pedido);
                    impressos.Add(pedido);
                    return new JObject { ["tipo"] = Success, ["mensagem"] = "Pedido impresso.", ["idObjetoSalvo"] = id };
                }
                pedido.ImpressorasErro = Texto(corpo, "impressorasErro");
                pedido.Falhas++;
                return new JObject { ["tipo"] = Success, ["mensagem"] = "Falha de impressão registrada.", ["idObjetoSalvo"] = id };
            }
        }

        // ---------- reading and seeding, for tests ----------

        public List<PedidoAguardando> PedidosAguardando() { lock (trava) return dados.PedidosAguardando.Select(p => p.Copia()).ToList(); }
        public List<PedidoAguardando> PedidosImpressos() { lock (trava) return impressos.Select(p => p.Copia()).ToList(); }
        public Comanda Comanda(string identificador) { lock (trava) return Acha(Normaliza(identificador))?.Copia(); }

        public void AdicionarPedidoAguardando(PedidoAguardando pedido)
        {
            lock (trava)
            {
                AjustaPedido(pedido);
                dados.PedidosAguardando.Add(pedido);
            }
        }

        // ---------- helpers ----------

        void AjustaPedido(PedidoAguardando p)
        {
            p.Tipo = (p.Tipo ?? "").ToUpperInvariant();
            if (string.IsNullOrEmpty(p.Impressora))
                p.Impressora = dados.Impressora;
        }

        static void PreencheLinha(LinhaComanda l, Produto p)
        {
            l.CodigoProduto = p.CodigoProduto;
            l.DescricaoProduto = p.DescricaoProduto;
            l.UnidadeMedida = p.UnidadeMedida;
            l.Preco = p.Preco;
            if (l.Opcionais == null)
                l.Opcionais = new List<string>();
        }

        Comanda Acha(string identificador)
        {
            if (string.IsNullOrEmpty(identificador))
                return null;
            return dados.Comandas.FirstOrDefault(c => string.Equals(c.Identificador, identificador, StringComparison.OrdinalIgnoreCase));
        }

        /// <summary>The tab number as sent, without the spaces and trailing dots the dialog leaves
        /// on it (its "." key sends "12." for a listing); the normalized value is written back.</summary>
        static string IdComanda(JObject vo, string campo)
        {
            string id = Normaliza(Texto(vo, campo));
            vo[campo] = id;
            return id;
        }

        /// <summary>A tab number a new tab may have: letters and digits only (so "20,2f5", which
        /// the dialog sends for "20,2,15", is refused rather than opened).</summary>
        static bool Valido(string identificador) => identificador.Length > 0 && identificador.All(char.IsLetterOrDigit);

        static string Normaliza(string identificador) => (identificador ?? "").Trim().TrimEnd('.').Trim();

        static JObject ProdutoVo(int id, string codigo, string descricao, string unidade, double quantidade, List<string> opcionais)
        {
            return new JObject
            {
                ["idProduto"] = id,
                ["codigoProduto"] = codigo,
                ["descricaoProduto"] = descricao,
                ["unidadeMedida"] = unidade,
                ["quantidade"] = quantidade,
                ["opcionais"] = new JArray(opcionais ?? new List<string>()),
            };
        }

        static string QuantidadeTexto(LinhaComanda l)
        {
            string q = l.Quantidade.ToString("0.###", PtBr);
            return string.Equals(l.UnidadeMedida, "UN", StringComparison.OrdinalIgnoreCase) || string.IsNullOrEmpty(l.UnidadeMedida)
                ? q : q + " " + l.UnidadeMedida;
        }

        /// <summary>Keeps a text from breaking the /impressao message format or the ticket lines.</summary>
        static string Limpa(string s) => (s ?? "").Replace("|", "/").Replace("&&&", "&").Replace("\r", " ").Replace("\n", " ");

        static JObject Resposta(JObject vo, string tipo, int codigo, string mensagem)
        {
            vo["tipoMsg"] = tipo;
            vo["codigoMsg"] = codigo;
            vo["mensagem"] = mensagem;
            return vo;
        }

        static string Texto(JObject o, string nome)
        {
            var t = o?[nome];
            return t is JValue v && v.Value != null ? Convert.ToString(v.Value, CultureInfo.InvariantCulture) : null;
        }

        static int Inteiro(JObject o, string nome)
        {
            try { return o?[nome] is JValue v && v.Value != null ? Convert.ToInt32(v.Value, CultureInfo.InvariantCulture) : 0; }
            catch (Exception) { return 0; }
        }

        static double Numero(JObject o, string nome)
        {
            try { return o?[nome] is JValue v && v.Value != null ? Convert.ToDouble(v.Value, CultureInfo.InvariantCulture) : 0; }
            catch (Exception) { return 0; }
        }
    }
}
