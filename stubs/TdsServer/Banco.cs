// Stand-in for the POS SQL Server database, for this program's tests and runs: runs the program's
// statements on SQLite after turning its few T-SQL spellings into SQLite's, and reports errors the
// way SQL Server numbers them.
using System;
using System.Collections.Generic;
using System.Data.SQLite;
using System.Globalization;
using System.IO;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;

namespace TdsServer
{
    /// <summary>What one statement gave: rows (Colunas not null) or a row count, or an error.</summary>
    internal sealed class Resultado
    {
        public string[] Colunas;
        public readonly List<string[]> Linhas = new List<string[]>();
        public long Contagem;
        public byte Comando;          // TDS DONE CurCmd: 0xC1 SELECT, 0xC3 INSERT, 0xC4 DELETE, 0xC5 UPDATE
        public int ErroNumero;
        public string ErroMensagem;   // not null when the statement failed
    }

    /// <summary>
    /// The SQLite file, shared by every connection; one statement runs at a time, and a connection
    /// in a transaction keeps the file to itself until it commits or rolls back.
    /// </summary>
    internal sealed class Banco : IDisposable
    {
        private readonly SQLiteConnection conexao;
        private readonly object trava = new object();

        public Banco(string arquivo)
        {
            bool novo = !File.Exists(arquivo) || new FileInfo(arquivo).Length == 0;
            var csb = new SQLiteConnectionStringBuilder { DataSource = arquivo };
            conexao = new SQLiteConnection(csb.ConnectionString);
            conexao.Open();
            if (novo)
            {
                var dir = Path.GetDirectoryName(typeof(Banco).Assembly.Location);
                var schema = File.ReadAllText(Path.Combine(dir, "schema.sql"), Encoding.UTF8);
                using (var cmd = new SQLiteCommand(schema, conexao)) cmd.ExecuteNonQuery();
            }
        }

        public void Dispose()
        {
            lock (trava) conexao.Dispose();
        }

        /// <summary>Begins a transaction; the calling thread holds the file until Terminar.</summary>
        public void Iniciar()
        {
            Monitor.Enter(trava);
            using (var cmd = new SQLiteCommand("BEGIN", conexao)) cmd.ExecuteNonQuery();
        }

        /// <summary>Commits (confirmar) or rolls back the calling thread's transaction.</summary>
        public void Terminar(bool confirmar)
        {
            try
            {
                using (var cmd = new SQLiteCommand(confirmar ? "COMMIT" : "ROLLBACK", conexao)) cmd.ExecuteNonQuery();
            }
            finally
            {
                Monitor.Exit(trava);
            }
        }

        /// <summary>
        /// Runs one statement. parametros holds the values sent (names with @); declaracao is
        /// sp_executesql's @params text (null for a plain batch).
        /// </summary>
        public Resultado Executar(string sql, Dictionary<string, object> parametros, string declaracao)
        {
            var r = new Resultado { Comando = ComandoDe(sql) };
            var dados = new Dictionary<string, object>(StringComparer.OrdinalIgnoreCase);
            foreach (var p in parametros) dados[p.Key] = p.Value;
            var declarados = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            if (declaracao != null) foreach (var n in Variaveis(declaracao)) declarados.Add(n);

            // SQLite would bind NULL to a name it was not given; SQL Server refuses the statement.
            var usados = Variaveis(sql);
            foreach (var nome in usados)
            {
                if (dados.ContainsKey(nome)) continue;
                if (declarados.Contains(nome))
                {
                    r.ErroNumero = 8178;
                    r.ErroMensagem = "The parameterized query '(" + declaracao + ")" + sql + "' expects the parameter '" + nome + "', which was not supplied.";
                }
                else
                {
                    r.ErroNumero = 137;
                    r.ErroMensagem = "Must declare the scalar variable \"" + nome + "\".";
                }
                return r;
            }

            try
            {
                lock (trava)
                {
                    using (var cmd = new SQLiteCommand(Traduzir(sql), conexao))
                    {
                        var ligados = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
                        foreach (var nome in usados)
                            if (ligados.Add(nome)) cmd.Parameters.AddWithValue(nome, dados[nome] ?? DBNull.Value);

                        using (var leitor = cmd.ExecuteReader())
                        {
                            if (leitor.FieldCount > 0)
                            {
                                r.Colunas = new string[leitor.FieldCount];
                                for (int i = 0; i < r.Colunas.Length; i++) r.Colunas[i] = leitor.GetName(i);
                                while (leitor.Read())
                                {
                                    var linha = new string[r.Colunas.Length];
                                    for (int i = 0; i < linha.Length; i++) linha[i] = Texto(leitor.GetValue(i));
                                    r.Linhas.Add(linha);
                                }
                                r.Contagem = r.Linhas.Count;
                            }
                            leitor.Close();
                            if (r.Colunas == null) r.Contagem = Math.Max(0, leitor.RecordsAffected);
                        }
                    }
                }
            }
            catch (SQLiteException ex)
            {
                TraduzirErro(ex.Message, r);
            }
            return r;
        }

        /// <summary>Values go to the client as nvarchar text, numbers in invariant spelling.</summary>
        private static string Texto(object v)
        {
            if (v == null || v is DBNull) return null;
            if (v is double) return ((double)v).ToString("R", CultureInfo.InvariantCulture);
            if (v is float) return ((float)v).ToString("R", CultureInfo.InvariantCulture);
            if (v is DateTime) return ((DateTime)v).ToString("yyyy-MM-dd HH:mm:ss.fff", CultureInfo.InvariantCulture);
            if (v is bool) return (bool)v ? "1" : "0";
            if (v is byte[]) return BitConverter.ToString((byte[])v).Replace("-", "");
            return Convert.ToString(v, CultureInfo.InvariantCulture);
        }

        private static byte ComandoDe(string sql)
        {
            var m = Regex.Match(sql, @"^\s*(\w+)");
            switch (m.Groups[1].Value.ToUpperInvariant())
            {
                case "SELECT": return 0xC1;
                case "INSERT": return 0xC3;
                case "DELETE": return 0xC4;
                case "UPDATE": return 0xC5;
                default: return 0;
            }
        }

        /// <summary>
        /// The T-SQL spellings the program uses, in SQLite's: no dbo. schema, no table hints,
        /// SELECT TOP n as LIMIT n. SQLite reads [names] and @names as they are.
        /// </summary>
        internal static string Traduzir(string sql)
        {
            var s = Regex.Replace(sql, @"(\[dbo\]|\bdbo)\s*\.\s*", "", RegexOptions.IgnoreCase);
            s = Regex.Replace(s, @"\bWITH\s*\(\s*(NOLOCK|UPDLOCK|ROWLOCK|HOLDLOCK)(\s*,\s*(NOLOCK|UPDLOCK|ROWLOCK|HOLDLOCK))*\s*\)", " ", RegexOptions.IgnoreCase);
            var top = Regex.Match(s, @"^\s*SELECT\s+TOP\s*\(?\s*(\d+)\s*\)?\s", RegexOptions.IgnoreCase);
            if (top.Success)
                s = "SELECT " + s.Substring(top.Length).TrimEnd().TrimEnd(';') + " LIMIT " + top.Groups[1].Value;
            return s;
        }

        /// <summary>
        /// The @variables named in a statement (or in a @params declaration), in order, skipping
        /// strings, [names], "names", comments and @@functions.
        /// </summary>
        internal static List<string> Variaveis(string sql)
        {
            var nomes = new List<string>();
            int i = 0;
            while (i < sql.Length)
            {
                char c = sql[i];
                if (c == '\'' || c == '[' || c == '"')
                {
                    char fim = c == '[' ? ']' : c;
                    i++;
                    while (i < sql.Length)
                    {
                        if (sql[i] == fim)
                        {
                            if (i + 1 < sql.Length && sql[i + 1] == fim) { i += 2; continue; }
                            break;
                        }
                        i++;
                    }
                    i++;
                }
                else if (c == '-' && i + 1 < sql.Length && sql[i + 1] == '-')
                {
                    while (i < sql.Length && sql[i] != '\n') i++;
                }
                else if (c == '/' && i + 1 < sql.Length && sql[i + 1] == '*')
                {
                    int f = sql.IndexOf("*/", i + 2, StringComparison.Ordinal);
                    i = f < 0 ? sql.Length : f + 2;
                }
                else if (c == '@')
                {
                    int ini = i;
                    i++;
                    if (i < sql.Length && sql[i] == '@')
                    {
                        while (i < sql.Length && CaractereDeNome(sql[i])) i++;
                        continue;
                    }
                    while (i < sql.Length && CaractereDeNome(sql[i])) i++;
                    if (i > ini + 1) nomes.Add(sql.Substring(ini, i - ini));
                }
                else i++;
            }
            return nomes;
        }

        private static bool CaractereDeNome(char c)
        {
            return char.IsLetterOrDigit(c) || c == '_' || c == '@' || c == '#' || c == '$';
        }

        /// <summary>SQLite's messages for a missing table or column, as SQL Server's errors.</summary>
        private static void TraduzirErro(string mensagem, Resultado r)
        {
            Match m;
            if ((m = Regex.Match(mensagem, @"no such table: ([^\r\n]+)")).Success)
            {
                r.ErroNumero = 208;
                r.ErroMensagem = "Invalid object name '" + m.Groups[1].Value.Trim() + "'.";
            }
            else if ((m = Regex.Match(mensagem, @"no such column: ([^\r\n]+)")).Success
                     || (m = Regex.Match(mensagem, @"has no column named ([^\r\n]+)")).Success)
            {
                r.ErroNumero = 207;
                r.ErroMensagem = "Invalid column name '" + m.Groups[1].Value.Trim() + "'.";
            }
            else
            {
                r.ErroNumero = 50000;
                r.ErroMensagem = mensagem.Replace("\r\n", " ").Replace('\n', ' ');
            }
        }
    }
}
