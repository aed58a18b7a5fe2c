/*
 * Wraps one OLE DB connection to a local database file and runs text SQL commands through it. The
 * constructor opens the connection, and each query method reopens it through Connect when it is
 * closed, then builds a fresh command. Outside a transaction, ExecuteQuery and
 * ExecuteAndGetDataTable close the connection after running. The transaction methods share trans
 * and isTran, so the order is BeginTransaction, then queries, then CommitTransaction or
 * RollBackTransaction.
 */
using System.Data.OleDb;
using System.Data;
using System.Windows.Forms;

public class FuncoesDatabase
{
    #region Variáveis/Propriedades

    private OleDbTransaction trans = null;
    /// <summary>
    /// True exactly while trans holds an open transaction; each query method checks it to attach
    /// trans to its command.
    /// </summary>
    private bool isTran = false;

    private string connStr = null;

    private OleDbCommand Cmd = new OleDbCommand();
    private OleDbConnection conn = new OleDbConnection();

    /// <summary>
    /// Set only by ExecuteAndGetDataTable; ExecuteQuery keeps its count in a local variable of the
    /// same name.
    /// </summary>
    private long _afetados = 0;
    public long afetados { get { return _afetados; } set { _afetados = value; } }

    #endregion

    #region Construtor

    public FuncoesDatabase()
    {
        if (!Connect())
        {
            return;
        }
    }

    #endregion

    #region Métodos de apoio

    /// <summary>
    /// Replaces conn with a new opened connection; on an OleDbException it shows the message and
    /// returns false, leaving the new connection closed.
    /// </summary>
    private bool Connect()
    {
        try
        {
            string connString = "Provider=Microsoft.ACE.OLEDB.12.0; Data Source=DB.accdb";
            conn = new OleDbConnection(connString);
            conn.Open();
			return true;
        }
        catch (OleDbException ex)
        {
            MessageBox.Show(ex.Message);
        }

		return false;
    }

    public void CloseConn()
    {
        if (conn != null)
        {
            if (conn.State != ConnectionState.Closed)
            {
                conn.Close();
            }
        }
    }

    ~FuncoesDatabase()
    {
    }

    /// <summary>
    /// A second call during an active transaction returns without starting another one.
    /// </summary>
    public void BeginTransaction()
    {
        if (isTran)
            return;

        if (conn.State == ConnectionState.Closed)
        {
            conn.Open();
        }

        trans = conn.BeginTransaction();
        isTran = true;
    }

    public void CommitTransaction()
    {
        if (!isTran)
            return;

        trans.Commit();
        // Closing ends the open-connection period begun by BeginTransaction; the next query
        // reopens it through Connect.
        conn.Close();
        trans = null;
        isTran = false;
    }

    public void RollBackTransaction()
    {
        if (!isTran)
            return;

        trans.Rollback();
        conn.Close();
        trans = null;
        isTran = false;
    }

    #endregion

    #region Métodos Query

    public bool ExecuteQuery(string strCmdTxt)
    {
        bool success = false;

        if (conn.State == ConnectionState.Closed)
        { Connect(); }

        Cmd = new OleDbCommand();
        Cmd.Connection = conn;
        Cmd.CommandText = strCmdTxt;
        Cmd.CommandType = CommandType.Text;

        int afetados;
        if (!isTran)
        {
            afetados = Cmd.ExecuteNonQuery();
            conn.Close();
        }
        else
        {
            Cmd.Transaction = trans;
            afetados = Cmd.ExecuteNonQuery();
        }

        // An UPDATE matching no rows returns 0, so the method reports false.
        if (afetados > 0)
            success = true;
        else
            success = false;


        return success;
    }

    public DataTable ExecuteAndGetDataTable(string strCmdTxt)
    {
        if (conn.State == ConnectionState.Closed)
        { Connect(); }

        try
        {
            Cmd = new OleDbCommand();
            Cmd.Connection = conn;
            Cmd.CommandText = strCmdTxt;
            Cmd.CommandType = CommandType.Text;
            if (isTran)
                Cmd.Transaction = trans;

            OleDbDataAdapter da = new OleDbDataAdapter(Cmd);

            DataTable dt = new DataTable();
            da.Fill(dt);
            // A SELECT that returns 3 rows sets afetados to 3.
            _afetados = dt.Rows.Count;
            return dt;
        }
        catch (OleDbException ex)
        {
            throw ex;
        }
        finally
        {
            // Inside a transaction the connection stays open until commit or rollback.
            if (!isTran)
                conn.Close();
        }
    }
    public OleDbDataReader ExecuteAndGetReader(string strCmdTxt)
    {
        OleDbDataReader reader = null;

        if (conn.State == ConnectionState.Closed)
        { Connect(); }

        Cmd = new OleDbCommand();
        Cmd.Connection = conn;
        Cmd.CommandText = strCmdTxt;
        Cmd.CommandType = CommandType.Text;

        // The connection is left open in both branches because the returned reader needs it while
        // the caller reads.
        if (!isTran)
        {
            reader = Cmd.ExecuteReader();
        }
        else
        {
            Cmd.Transaction = trans;
            reader = Cmd.ExecuteReader();
        }

        return reader;
    }
    #endregion
}
