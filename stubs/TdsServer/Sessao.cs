// Stand-in for the POS SQL Server database, for this program's tests and runs: one TDS 7.x
// connection, as much of the protocol as Mono's System.Data.SqlClient needs: PRELOGIN (no
// encryption), LOGIN7, SQL batches, RPC sp_executesql and the transaction manager's begin, commit
// and rollback, answered with result tokens.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Text;

namespace TdsServer
{
    internal sealed class Sessao
    {
        // Packet types (first header byte).
        private const byte SqlBatch = 0x01, Rpc = 0x03, Resposta = 0x04, Atencao = 0x06, Transacao = 0x0E, Login7 = 0x10, PreLogin = 0x12;
        // Packet status bits.
        private const byte FimDaMensagem = 0x01, ReiniciarConexao = 0x08, ReiniciarConexaoSemTransacao = 0x10;
        // DONE status bits.
        private const ushort DoneMais = 0x01, DoneErro = 0x02, DoneContagem = 0x10, DoneAtencao = 0x20;
        // SQL_Latin1_General_CP1_CI_AS: LCID 0x0409, ignore case/kana/width, sort id 52 (code page 1252).
        private static readonly byte[] Collation = { 0x09, 0x04, 0xD0, 0x00, 0x34 };
        private static readonly Encoding Cp1252 = Encoding.GetEncoding(1252);

        private readonly Stream rede;
        private readonly Banco banco;
        private int tamanhoPacote = 4096;
        private bool emTransacao;

        public Sessao(Stream rede, Banco banco)
        {
            this.rede = rede;
            this.banco = banco;
        }

        public void Atender()
        {
            try
            {
                while (true)
                {
                    byte tipo, estado;
                    var mensagem = LerMensagem(out tipo, out estado);
                    if (mensagem == null) return;
                    var saida = new Saida();
                    // A pooled connection taken again asks for a reset in the packet header: a
                    // transaction left open is rolled back, then the acknowledgement is sent.
                    if ((estado & (ReiniciarConexao | ReiniciarConexaoSemTransacao)) != 0)
                    {
                        if ((estado & ReiniciarConexao) != 0) Terminar(false);
                        saida.Byte(0xE3); saida.UShort(3); saida.Byte(18); saida.Byte(0); saida.Byte(0);
                    }
                    try
                    {
                        switch (tipo)
                        {
                            case PreLogin: ResponderPreLogin(saida); break;
                            case Login7: ResponderLogin(mensagem, saida); break;
                            case SqlBatch: ResponderLote(mensagem, saida); break;
                            case Rpc: ResponderRpc(mensagem, saida); break;
                            case Transacao: ResponderTransacao(mensagem, saida); break;
                            case Atencao: Done(saida, 0xFD, DoneAtencao, 0, 0); break;
                            default: throw new NotSupportedException("TdsServer: packet type 0x" + tipo.ToString("X2") + " is not supported.");
                        }
                    }
                    catch (Exception ex)
                    {
                        saida = new Saida();
                        // Every failure caught here goes out as error 50000 with class 16 in this
                        // stub, whatever went wrong, while SQL Server sends the number and
                        // severity of the actual error.
                        Erro(saida, 50000, ex.Message);
                        Done(saida, 0xFD, DoneErro, 0, 0);
                    }
                    Enviar(saida.ToArray());
                }
            }
            catch (IOException) { }
            catch (ObjectDisposedException) { }
            catch (System.Net.Sockets.SocketException) { }
            finally
            {
                Terminar(false);
            }
        }

        // ---- packets ----

        /// <summary>One whole message: the payloads of its packets up to the end-of-message one.</summary>
        private byte[] LerMensagem(out byte tipo, out byte estado)
        {
            tipo = 0; estado = 0;
            var corpo = new MemoryStream();
            var cabecalho = new byte[8];
            bool primeiro = true;
            while (true)
            {
                if (!LerTudo(cabecalho, 8)) return null;
                int tamanho = (cabecalho[2] << 8) | cabecalho[3];
                var dados = new byte[Math.Max(0, tamanho - 8)];
                if (!LerTudo(dados, dados.Length)) return null;
                if (primeiro) { tipo = cabecalho[0]; estado = cabecalho[1]; primeiro = false; }
                corpo.Write(dados, 0, dados.Length);
                if ((cabecalho[1] & FimDaMensagem) != 0) return corpo.ToArray();
            }
        }

        private bool LerTudo(byte[] buffer, int n)
        {
            int lidos = 0;
            while (lidos < n)
            {
                int k = rede.Read(buffer, lidos, n - lidos);
                if (k <= 0) return false;
                lidos += k;
            }
            return true;
        }

        /// <summary>Sends a reply as tabular-result packets no larger than the agreed size.</summary>
        private void Enviar(byte[] dados)
        {
            int max = tamanhoPacote - 8;
            int pos = 0;
            byte id = 1;
            do
            {
                int n = Math.Min(max, dados.Length - pos);
                bool ultimo = pos + n >= dados.Length;
                var pacote = new byte[n + 8];
                pacote[0] = Resposta;
                pacote[1] = ultimo ? FimDaMensagem : (byte)0;
                pacote[2] = (byte)((n + 8) >> 8);
                pacote[3] = (byte)(n + 8);
                // Every reply in this stub carries the same SPID, whereas SQL Server gives each
                // connection its own session id.
                pacote[4] = 0; pacote[5] = 0x33;   // SPID 51
                pacote[6] = id++;
                pacote[7] = 0;
                Buffer.BlockCopy(dados, pos, pacote, 8, n);
                rede.Write(pacote, 0, pacote.Length);
                pos += n;
            } while (pos < dados.Length);
            rede.Flush();
        }

        // ---- login ----

        private void ResponderPreLogin(Saida s)
        {
            // Options VERSION, ENCRYPTION (2 = not supported), INSTOPT, MARS, then the terminator;
            // each is token, offset and length (big-endian), followed by the data.
            byte[][] dados =
            {
                new byte[] { 15, 0, 0x07, 0xD0, 0, 0 },
                new byte[] { 2 },
                new byte[] { 0 },
                new byte[] { 0 },
            };
            byte[] tokens = { 0x00, 0x01, 0x02, 0x04 };
            int offset = tokens.Length * 5 + 1;
            for (int i = 0; i < tokens.Length; i++)
            {
                s.Byte(tokens[i]);
                s.Byte((byte)(offset >> 8)); s.Byte((byte)offset);
                s.Byte(0); s.Byte((byte)dados[i].Length);
                offset += dados[i].Length;
            }
            s.Byte(0xFF);
            foreach (var d in dados) s.Bytes(d);
        }

        private void ResponderLogin(byte[] m, Saida s)
        {
            // The user name and password in LOGIN7 are never read in this stub, so any login
            // succeeds; SQL Server checks them and refuses a failed login.
            var r = new Leitor(m);
            r.Pos = 4;
            uint versaoTds = r.UInt();
            int pedido = r.Int();
            r.Pos = 68;
            int ibBanco = r.UShort(), cchBanco = r.UShort();
            string nomeBanco = cchBanco > 0 ? Encoding.Unicode.GetString(m, ibBanco, cchBanco * 2) : "master";
            if (pedido >= 512 && pedido <= 32767) tamanhoPacote = pedido;

            EnvChange(s, 1, nomeBanco, "master");
            // Collation: the client needs it to send varchar parameters.
            s.Byte(0xE3); s.UShort((ushort)(1 + 1 + Collation.Length + 1)); s.Byte(7);
            s.Byte((byte)Collation.Length); s.Bytes(Collation); s.Byte(0);

            const string programa = "Microsoft SQL Server";
            s.Byte(0xAD);
            s.UShort((ushort)(1 + 4 + 1 + programa.Length * 2 + 4));
            s.Byte(1);   // T-SQL; then the TDS version the client asked for, big-endian
            s.Byte((byte)(versaoTds >> 24)); s.Byte((byte)(versaoTds >> 16)); s.Byte((byte)(versaoTds >> 8)); s.Byte((byte)versaoTds);
            s.BVarChar(programa);
            s.Byte(15); s.Byte(0); s.Byte(0x07); s.Byte(0xD0);

            EnvChange(s, 4, tamanhoPacote.ToString(CultureInfo.InvariantCulture), "4096");
            Done(s, 0xFD, 0, 0, 0);
        }

        private static void EnvChange(Saida s, byte tipo, string novo, string antigo)
        {
            s.Byte(0xE3);
            s.UShort((ushort)(1 + 1 + novo.Length * 2 + 1 + antigo.Length * 2));
            s.Byte(tipo);
            s.BVarChar(novo);
            s.BVarChar(antigo);
        }

        // ---- requests ----

        private void ResponderLote(byte[] m, Saida s)
        {
            var r = new Leitor(m);
            PularCabecalhos(r);
            var sql = Encoding.Unicode.GetString(m, r.Pos, m.Length - r.Pos);
            var res = banco.Executar(sql, new Dictionary<string, object>(), null);
            if (res.ErroMensagem != null)
            {
                Erro(s, res.ErroNumero, res.ErroMensagem);
                Done(s, 0xFD, DoneErro, res.Comando, 0);
                return;
            }
            Linhas(s, res);
            Done(s, 0xFD, DoneContagem, res.Comando, res.Contagem);
        }

        private void ResponderRpc(byte[] m, Saida s)
        {
            var r = new Leitor(m);
            PularCabecalhos(r);
            int tamNome = r.UShort();
            string proc;
            if (tamNome == 0xFFFF)
            {
                int id = r.UShort();
                proc = id == 10 ? "sp_executesql" : "#" + id;
            }
            else proc = r.Unicode(tamNome);
            r.UShort();   // option flags

            // sp_executesql: the statement, the @params declaration, then the values by name.
            var posicionais = new List<object>();
            var valores = new Dictionary<string, object>();
            while (!r.Fim)
            {
                string nome = r.Unicode(r.Byte());
                byte status = r.Byte();
                object valor = LerValor(r);
                if (posicionais.Count < 2) { posicionais.Add(valor); continue; }
                // 0x02 asks for the parameter's default: what SqlClient sends for a Value of null.
                if ((status & 0x02) == 0) valores[nome] = valor;
            }

            // Only sp_executesql runs in this stub; any other procedure name gets error 2812,
            // where SQL Server would run a procedure that exists.
            if (!string.Equals(proc, "sp_executesql", StringComparison.OrdinalIgnoreCase) || posicionais.Count == 0 || !(posicionais[0] is string))
            {
                Erro(s, 2812, "Could not find stored procedure '" + proc + "'.");
                Done(s, 0xFE, DoneErro, 0, 0);
                return;
            }

            var res = banco.Executar((string)posicionais[0], valores, posicionais.Count > 1 ? posicionais[1] as string : null);
            if (res.ErroMensagem != null)
            {
                Erro(s, res.ErroNumero, res.ErroMensagem);
                Done(s, 0xFF, (ushort)(DoneErro | DoneMais), res.Comando, 0);
                Done(s, 0xFE, DoneErro, 0xE0, 0);
                return;
            }
            Linhas(s, res);
            Done(s, 0xFF, (ushort)(DoneContagem | DoneMais), res.Comando, res.Contagem);
            s.Byte(0x79); s.Int(0);   // RETURNSTATUS 0
            Done(s, 0xFE, 0, 0xE0, 0);
        }

        /// <summary>
        /// Transaction manager request 5 begins a transaction, 7 commits it and 8 rolls it back;
        /// the reply tells the client its descriptor in an ENVCHANGE (8 begin, 9 commit, 10 rollback).
        /// </summary>
        private void ResponderTransacao(byte[] m, Saida s)
        {
            var r = new Leitor(m);
            PularCabecalhos(r);
            int pedido = r.UShort();
            // The transaction descriptor is always 1 in this stub; SQL Server hands out a distinct
            // descriptor for each transaction.
            byte[] descritor = BitConverter.GetBytes(1L);
            s.Byte(0xE3); s.UShort(1 + 1 + 8 + 1);
            if (pedido == 5)
            {
                if (!emTransacao) banco.Iniciar();
                emTransacao = true;
                s.Byte(8); s.Byte(8); s.Bytes(descritor); s.Byte(0);
            }
            else
            {
                Terminar(pedido == 7);
                s.Byte((byte)(pedido == 7 ? 9 : 10)); s.Byte(0); s.Byte(8); s.Bytes(descritor);
            }
            Done(s, 0xFD, 0, 0, 0);
        }

        private void Terminar(bool confirmar)
        {
            if (!emTransacao) return;
            emTransacao = false;
            banco.Terminar(confirmar);
        }

        /// <summary>TDS 7.2+ requests start with ALL_HEADERS: a total length, then the headers.</summary>
        private static void PularCabecalhos(Leitor r)
        {
            if (r.Restante < 4) return;
            int total = (int)r.UInt();
            r.Pos = total;
        }

        /// <summary>
        /// One parameter: TYPE_INFO and value, for the types SqlClient uses for the program's
        /// SqlDbTypes. Numbers become long or double, text and dates strings, NULL null.
        /// </summary>
        private static object LerValor(Leitor r)
        {
            byte tipo = r.Byte();
            int n;
            switch (tipo)
            {
                case 0x26:   // INTN: int, smallint, tinyint, bigint
                    r.Byte(); n = r.Byte();
                    switch (n)
                    {
                        case 0: return null;
                        case 1: return (long)r.Byte();
                        case 2: return (long)(short)r.UShort();
                        case 4: return (long)r.Int();
                        case 8: return r.Long();
                    }
                    break;
                case 0x68:   // BITN
                    r.Byte(); n = r.Byte();
                    if (n == 0) return null;
                    return r.Byte() != 0 ? 1L : 0L;
                case 0x6D:   // FLTN
                    r.Byte(); n = r.Byte();
                    if (n == 0) return null;
                    if (n == 4) return (double)BitConverter.ToSingle(r.Bytes(4), 0);
                    return BitConverter.ToDouble(r.Bytes(8), 0);
                case 0x6E:   // MONEYN: money (8) or smallmoney (4), in ten-thousandths
                    r.Byte(); n = r.Byte();
                    if (n == 0) return null;
                    if (n == 4) return (double)(r.Int() / 10000m);
                    long alto = r.Int();
                    long baixo = r.UInt();
                    return (double)(((alto << 32) | baixo) / 10000m);
                case 0x6A:   // DECIMALN
                case 0x6C:   // NUMERICN
                {
                    r.Byte(); r.Byte(); byte escala = r.Byte();
                    n = r.Byte();
                    if (n == 0) return null;
                    bool positivo = r.Byte() == 1;
                    var mag = new byte[16];
                    Buffer.BlockCopy(r.Bytes(n - 1), 0, mag, 0, n - 1);
                    var d = new decimal(BitConverter.ToInt32(mag, 0), BitConverter.ToInt32(mag, 4), BitConverter.ToInt32(mag, 8), !positivo, escala);
                    return (double)d;
                }
                case 0x6F:   // DATETIMN: days since 1900-01-01 and 1/300 s (datetime) or minutes (smalldatetime)
                    r.Byte(); n = r.Byte();
                    if (n == 0) return null;
                    DateTime dt;
                    if (n == 4)
                    {
                        int dias = r.UShort();
                        dt = new DateTime(1900, 1, 1).AddDays(dias).AddMinutes(r.UShort());
                    }
                    else
                    {
                        int dias = r.Int();
                        long tiques = r.UInt();
                        dt = new DateTime(1900, 1, 1).AddDays(dias).AddMilliseconds(Math.Round(tiques * 10 / 3.0));
                    }
                    return dt.ToString("yyyy-MM-dd HH:mm:ss.fff", CultureInfo.InvariantCulture);
                case 0x28:   // DATEN: 3 bytes, days since 0001-01-01
                    n = r.Byte();
                    if (n == 0) return null;
                    var b = r.Bytes(3);
                    return DateTime.MinValue.AddDays(b[0] | (b[1] << 8) | (b[2] << 16)).ToString("yyyy-MM-dd", CultureInfo.InvariantCulture);
                case 0x24:   // GUIDTYPE
                    r.Byte(); n = r.Byte();
                    if (n == 0) return null;
                    return new Guid(r.Bytes(16)).ToString();
                case 0xE7:   // NVARCHAR
                case 0xEF:   // NCHAR
                case 0xA7:   // BIGVARCHAR
                case 0xAF:   // BIGCHAR
                {
                    bool unicode = tipo == 0xE7 || tipo == 0xEF;
                    int max = r.UShort();
                    r.Bytes(5);   // collation
                    byte[] bytes;
                    if (max == 0xFFFF) bytes = r.Plp();
                    else
                    {
                        n = r.UShort();
                        bytes = n == 0xFFFF ? null : r.Bytes(n);
                    }
                    if (bytes == null) return null;
                    return unicode ? Encoding.Unicode.GetString(bytes) : Cp1252.GetString(bytes);
                }
                case 0x63:   // NTEXT (SqlClient sends sp_executesql's text so when it is long)
                case 0x23:   // TEXT
                {
                    r.Int(); r.Bytes(5);
                    n = r.Int();
                    if (n < 0) return null;
                    var bytes = r.Bytes(n);
                    return tipo == 0x63 ? Encoding.Unicode.GetString(bytes) : Cp1252.GetString(bytes);
                }
            }
            throw new NotSupportedException("TdsServer: parameter type 0x" + tipo.ToString("X2") + " is not supported.");
        }

        // ---- reply tokens ----

        /// <summary>COLMETADATA and ROW tokens; every column goes as nvarchar(4000).</summary>
        private static void Linhas(Saida s, Resultado res)
        {
            if (res.Colunas == null) return;
            s.Byte(0x81);
            s.UShort((ushort)res.Colunas.Length);
            foreach (var c in res.Colunas)
            {
                s.UInt(0);           // user type
                s.UShort(0x0001);    // nullable
                s.Byte(0xE7); s.UShort(8000); s.Bytes(Collation);
                s.BVarChar(c);
            }
            foreach (var linha in res.Linhas)
            {
                s.Byte(0xD1);
                foreach (var v in linha)
                {
                    if (v == null) { s.UShort(0xFFFF); continue; }
                    // Values longer than 4000 characters are cut to 4000 in this stub, while SQL
                    // Server returns the whole value.
                    var bytes = Encoding.Unicode.GetBytes(v.Length > 4000 ? v.Substring(0, 4000) : v);
                    s.UShort((ushort)bytes.Length);
                    s.Bytes(bytes);
                }
            }
        }

        private static void Done(Saida s, byte token, ushort status, ushort comando, long linhas)
        {
            s.Byte(token);
            s.UShort(status);
            s.UShort(comando);
            s.Long(linhas);
        }

        private static void Erro(Saida s, int numero, string mensagem)
        {
            const string servidor = "TdsServer";
            if (mensagem.Length > 4000) mensagem = mensagem.Substring(0, 4000);
            s.Byte(0xAA);
            s.UShort((ushort)(4 + 1 + 1 + 2 + mensagem.Length * 2 + 1 + servidor.Length * 2 + 1 + 4));
            s.Int(numero);
            s.Byte(1);    // state
            s.Byte(16);   // class: an error in the statement
            s.UShort((ushort)mensagem.Length);
            s.Bytes(Encoding.Unicode.GetBytes(mensagem));
            s.BVarChar(servidor);
            s.BVarChar("");
            s.Int(1);     // line
        }

        // ---- little-endian reading and writing ----

        private sealed class Leitor
        {
            private readonly byte[] b;
            public int Pos;
            public Leitor(byte[] b) { this.b = b; }
            public bool Fim { get { return Pos >= b.Length; } }
            public int Restante { get { return b.Length - Pos; } }
            public byte Byte() { Checar(1); return b[Pos++]; }
            public int UShort() { Checar(2); int v = b[Pos] | (b[Pos + 1] << 8); Pos += 2; return v; }
            public int Int() { Checar(4); int v = BitConverter.ToInt32(b, Pos); Pos += 4; return v; }
            public uint UInt() { Checar(4); uint v = BitConverter.ToUInt32(b, Pos); Pos += 4; return v; }
            public long Long() { Checar(8); long v = BitConverter.ToInt64(b, Pos); Pos += 8; return v; }
            public byte[] Bytes(int n) { Checar(n); var v = new byte[n]; Buffer.BlockCopy(b, Pos, v, 0, n); Pos += n; return v; }
            public string Unicode(int chars) { return Encoding.Unicode.GetString(Bytes(chars * 2)); }
            /// <summary>A PLP value (max types): total length, then chunks up to a zero one.</summary>
            public byte[] Plp()
            {
                ulong total = (ulong)Long();
                if (total == ulong.MaxValue) return null;
                var ms = new MemoryStream();
                while (true)
                {
                    int n = (int)UInt();
                    if (n == 0) return ms.ToArray();
                    ms.Write(Bytes(n), 0, n);
                }
            }
            private void Checar(int n)
            {
                if (Pos + n > b.Length) throw new InvalidDataException("TdsServer: message ends early.");
            }
        }

        private sealed class Saida
        {
            private readonly MemoryStream ms = new MemoryStream();
            public void Byte(byte v) { ms.WriteByte(v); }
            public void UShort(int v) { ms.WriteByte((byte)v); ms.WriteByte((byte)(v >> 8)); }
            public void Int(int v) { Bytes(BitConverter.GetBytes(v)); }
            public void UInt(uint v) { Bytes(BitConverter.GetBytes(v)); }
            public void Long(long v) { Bytes(BitConverter.GetBytes(v)); }
            public void Bytes(byte[] v) { ms.Write(v, 0, v.Length); }
            public void BVarChar(string v) { Byte((byte)v.Length); Bytes(Encoding.Unicode.GetBytes(v)); }
            public byte[] ToArray() { return ms.ToArray(); }
        }
    }
}
