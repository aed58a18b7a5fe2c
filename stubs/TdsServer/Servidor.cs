// Stand-in for the POS SQL Server database, for this program's tests and runs: a small TDS server
// on 127.0.0.1 that Mono's System.Data.SqlClient can log in to and run statements on, keeping the
// rows in a SQLite file. This file holds the listener, the in-process entry (Start/Stop) and Main.
using System;
using System.Collections.Generic;
using System.Net;
using System.Net.Sockets;
using System.Threading;

namespace TdsServer
{
    /// <summary>
    /// A running stand-in. Start listens on 127.0.0.1:port and serves every TCP connection on its
    /// own thread; all of them share one SQLite database.
    /// </summary>
    public sealed class Servidor
    {
        private readonly TcpListener ouvinte;
        private readonly Banco banco;
        private readonly Thread threadAceite;
        private readonly List<TcpClient> clientes = new List<TcpClient>();
        private volatile bool parando;

        /// <summary>The port listened on (useful when Start was given port 0).</summary>
        public int Port { get; private set; }

        /// <summary>The SQLite file the rows go to.</summary>
        public string DatabaseFile { get; private set; }

        private Servidor(int port, string databaseFile)
        {
            DatabaseFile = databaseFile;
            banco = new Banco(databaseFile);
            try
            {
                ouvinte = new TcpListener(IPAddress.Loopback, port);
                ouvinte.Start();
            }
            catch
            {
                banco.Dispose();
                throw;
            }
            Port = ((IPEndPoint)ouvinte.LocalEndpoint).Port;
            threadAceite = new Thread(Aceitar) { IsBackground = true, Name = "TdsServer " + Port };
            threadAceite.Start();
        }

        /// <summary>
        /// Opens (or creates from schema.sql beside this assembly) the SQLite file and starts
        /// listening on 127.0.0.1:port. Port 0 picks a free port (see Port).
        /// </summary>
        public static Servidor Start(int port, string databaseFile)
        {
            return new Servidor(port, databaseFile);
        }

        /// <summary>Stops listening, drops every connection and closes the SQLite file.</summary>
        public void Stop()
        {
            if (parando) return;
            parando = true;
            ouvinte.Stop();
            lock (clientes)
            {
                foreach (var c in clientes) c.Close();
                clientes.Clear();
            }
            threadAceite.Join(2000);
            banco.Dispose();
        }

        private void Aceitar()
        {
            while (!parando)
            {
                TcpClient cliente;
                try
                {
                    cliente = ouvinte.AcceptTcpClient();
                }
                catch (SocketException) { break; }
                catch (ObjectDisposedException) { break; }
                catch (InvalidOperationException) { break; }

                lock (clientes)
                {
                    if (parando) { cliente.Close(); break; }
                    clientes.Add(cliente);
                }
                var t = new Thread(() =>
                {
                    try
                    {
                        new Sessao(cliente.GetStream(), banco).Atender();
                    }
                    finally
                    {
                        cliente.Close();
                        lock (clientes) clientes.Remove(cliente);
                    }
                }) { IsBackground = true, Name = "TdsServer session" };
                t.Start();
            }
        }

        /// <summary>TdsServer.exe &lt;port&gt; [&lt;sqlite database file&gt;] (default tds.sqlite in the current folder).</summary>
        public static int Main(string[] args)
        {
            int port;
            if (args.Length < 1 || !int.TryParse(args[0], out port))
            {
                Console.Error.WriteLine("usage: TdsServer.exe <port> [<sqlite database file>]");
                return 2;
            }
            var arquivo = args.Length > 1 ? args[1] : "tds.sqlite";
            var servidor = Start(port, arquivo);
            Console.WriteLine("TdsServer listening on 127.0.0.1:" + servidor.Port + ", database " + arquivo);
            Thread.Sleep(Timeout.Infinite);
            return 0;
        }
    }
}
