/*
 * Stores name/value configuration pairs in a SQLite file named db.sqlite beside the executable.
 * CriarBancoSqlite creates the file if absent and CriarTabelaSqlite creates the CONFIGURACAO
 * table, so both must run before any read or write. Every query opens its own connection through
 * DbConnection and disposes it in a using block. Salvar only inserts, so one name can hold several
 * rows: ObterConfiguracaoByNome returns the last one read, and Deletar removes them all.
 * Exceptions are rethrown to the caller.
 */
using System;
using System.IO;
using System.Data;
using System.Windows.Forms;
using System.Data.SQLite;

namespace TelmeNo.Sqlite {
    public class DatabaseHelper{
        static SQLiteConnection sqliteConnection;
        static String diretorioGlobal;

        public DatabaseHelper() {
        }
        /// <summary>
        /// Every call opens a new connection and overwrites the static field; each caller disposes
        /// the connection it got.
        /// </summary>
        static SQLiteConnection DbConnection() {
            String diretorio = RetornaDiretorio();

            // The file sits in the executable's folder. For example, an executable at
            // C:\App\run.exe gives the data source C:\App\db.sqlite.
            sqliteConnection = new SQLiteConnection("Data Source=" + diretorio + "\\db.sqlite; Version=3;");
            sqliteConnection.Open();
            return sqliteConnection;
        }

        static String RetornaDiretorio() {
            String diretorio = null;
            // Element 0 of the command-line arguments is the program path, so the database follows
            // the executable rather than the working directory.
            String executavel = System.Environment.GetCommandLineArgs()[0];
            if (executavel != null && executavel != "") {
                // Takes the directory part, e.g. "C:\App" from "C:\App\run.exe"; a bare file name
                // gives an empty string.
                diretorio = System.IO.Path.GetDirectoryName(executavel);
            }
            return diretorio;
        }

        public static void CriarBancoSqlite()
        {
            try
            {   
                String diretorio = "";
                if (diretorioGlobal != null && diretorioGlobal != "")
                {
                    diretorio = diretorioGlobal;
                }
                else
                {
                    diretorio = RetornaDiretorio();
                }
                // Creation is skipped when no directory was found, and an existing database file
                // is never overwritten.
                if (diretorio != null && diretorio != "" && !File.Exists(diretorio + "\\db.sqlite"))
                {
                    SQLiteConnection.CreateFile(diretorio + "\\db.sqlite");
                }
            }
            catch (Exception err)
            {
                throw err;
            }
        }

        public static void CriarTabelaSqlite()
        {
            try {
                using(SQLiteConnection conexao = DbConnection())
                using(SQLiteCommand cmd = conexao.CreateCommand()) {
                    // IF NOT EXISTS lets this run on every start without error. The table has no
                    // key or unique constraint on NOME_CONFIGURACAO.
                    cmd.CommandText = "CREATE TABLE IF NOT EXISTS CONFIGURACAO(NOME_CONFIGURACAO VARCHAR(50), VALOR VARCHAR(250))";
                    cmd.ExecuteNonQuery();
                }
            }
            catch(Exception err) {
                throw err;
            }
        }

        /// <summary>
        /// VALOR of the last row stored under nome, or "" when there is none.
        /// </summary>
        public static string ObterConfiguracaoByNome(string nome) {
            String valor = "";
            try {
                using(SQLiteConnection conexao = DbConnection())
                using(SQLiteCommand cmd = conexao.CreateCommand()) {

                    cmd.CommandText = "SELECT * FROM CONFIGURACAO WHERE NOME_CONFIGURACAO = @nomeConfiguracao";
                    cmd.Parameters.AddWithValue("@nomeConfiguracao", nome);
                    cmd.CommandType = CommandType.Text;

                    using(SQLiteDataReader leitor = cmd.ExecuteReader()) {
                        if (leitor.HasRows) {
                            // Rows come back in no guaranteed order, and each iteration overwrites
                            // valor, so with duplicate names the last row read wins.
                            while (leitor.Read()) {
                                // A NULL VALOR column becomes an empty string through DBNull's
                                // ToString.
                                valor = leitor["VALOR"].ToString();
                            }
                        }
                    }
                    return valor;
                }
            }
            catch(Exception e) {
                throw e;
            }
            
        }

        public static void Salvar(ConfiguracaoVo configuracaoVo) {
            try {
                using (SQLiteConnection conexao = DbConnection())
                using (SQLiteCommand cmd = conexao.CreateCommand()) {
                    // This is a plain insert with no update: saving an existing name adds a second
                    // row. Replacing a value needs Deletar first.
                    cmd.CommandText = "INSERT INTO CONFIGURACAO(NOME_CONFIGURACAO, VALOR) values (@nomeConfiguracao, @valor)";
                    cmd.Parameters.AddWithValue("@nomeConfiguracao", configuracaoVo.nomeConfiguracao);
                    cmd.Parameters.AddWithValue("@valor", configuracaoVo.valor);
                    cmd.ExecuteNonQuery();
                }

            }
            catch (Exception err) {
                throw err;
            }
        }

        public static void Deletar(ConfiguracaoVo configuracaoVo) {
            try {
                using (SQLiteConnection conexao = DbConnection())
                using (SQLiteCommand sqlCmd = new SQLiteCommand(conexao)) {
                    // Every row with that name is removed; only nomeConfiguracao is used and valor
                    // is ignored.
                    sqlCmd.CommandText = "DELETE FROM CONFIGURACAO Where NOME_CONFIGURACAO=@nomeConfiguracao";
                    sqlCmd.Parameters.AddWithValue("@nomeConfiguracao", configuracaoVo.nomeConfiguracao);
                    sqlCmd.ExecuteNonQuery();
                }
            }
            catch(Exception err) {
                throw err;
            }
        }
    }
}
