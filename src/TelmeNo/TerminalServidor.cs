/*
 * Accepts microterminal TCP connections on port 1025 at the address from the ipMicroterminal
 * setting, on a background thread. iniciarServidor must run first, since it builds the listener
 * and thread the other methods use. Each accepted client gets the next value of a shared counter,
 * its IP goes into an in-memory list, and the client and counter are handed to a new
 * RotinasMicroterminal.
 */
using System.Net;
using System.Net.Sockets;
using System.Threading;
using System.Windows.Forms;

namespace TelmeNo
{
    public class TerminalServidor
    {
        public Thread ServidorThread;
        RotinasMicroterminal Rotinas;
        IPAddress IpServidor;
        ListBox lstIP = new ListBox();

        TcpListener Servidor;
        int Porta = 1025, Id;
        TcpClient Microterminal = null;

        public TerminalServidor()
        {

        }

        public void iniciarServidor()
        {
            IpServidor = IPAddress.Parse(Util.GetSetting("ipMicroterminal"));
            ServidorThread = new Thread(new ThreadStart(ServerConnectionRequest));

            Servidor = new TcpListener(IpServidor, Porta);
            // The listener starts before the thread, so the first accept call finds it already
            // listening.
            Servidor.Start();

            // Background, so this thread does not keep the process alive on exit.
            ServidorThread.IsBackground = true;
            ServidorThread.Start();

            lstIP.Items.Clear();
        }

        public void pararServidor()
        {
            lstIP.Items.Clear();
            Servidor.Stop();
            ServidorThread.Abort();
        }

        /// <summary>
        /// Accept loop that runs until the listener is stopped.
        /// </summary>
        private void ServerConnectionRequest()
        {
            while (true)
            {
                try
                {
                    Microterminal = Servidor.AcceptTcpClient();
                    EndPoint Endereco = Microterminal.Client.RemoteEndPoint;
                    if (Endereco != null)
                    {
                        // Starts at 0, so the first accepted client gets 1; the value is handed to
                        // the routines below.
                        Id++;

                        string ItemIP;

                        ItemIP = ((IPEndPoint)Endereco).Address.ToString();

                        if (!lstIP.Items.Contains(ItemIP))
                            lstIP.Items.Add(ItemIP);
                        else
                        {
                            // Remove then add moves a repeated IP to the end of the list instead
                            // of storing it twice.
                            lstIP.Items.Remove(ItemIP);
                            lstIP.Items.Add(ItemIP);
                        }

                    }
                }
                catch (SocketException ex)
                {
                    // Only error code 10004 ends the loop, closing the last accepted client; any
                    // other socket error is skipped and accepting goes on.
                    if (ex.ErrorCode == 10004)
                    {
                        lstIP.Items.Clear();
                        if (Microterminal != null)
                        {
                            Microterminal.Close();
                        }
                        return;
                    }
                    continue;
                }

                // This runs only after an accept that succeeded.
                Rotinas = new RotinasMicroterminal();
                Rotinas.IniciarRotinas(Microterminal, Id);
            }
        }
    }
}
