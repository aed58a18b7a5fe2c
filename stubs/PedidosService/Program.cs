// Stand-in for the ordering platform's web service, for this program's runs and tests: the
// command line. mono PedidosService.exe <port> [<data file>] listens on
// http://127.0.0.1:<port>/pedidosService/ until stopped (Ctrl+C or a signal).
using System;
using System.Threading;

namespace PedidosService
{
    internal static class Program
    {
        static int Main(string[] args)
        {
            if (args.Length < 1 || !int.TryParse(args[0], out int porta) || porta < 0 || porta > 65535)
            {
                Console.Error.WriteLine("usage: PedidosService.exe <port> [<data file>]");
                return 2;
            }
            var servidor = Servidor.Start(porta, args.Length > 1 ? args[1] : null);
            Console.WriteLine("PedidosService listening on " + servidor.Url);

            var fim = new ManualResetEvent(false);
            Console.CancelKeyPress += (s, e) => { e.Cancel = true; fim.Set(); };
            fim.WaitOne();
            servidor.Stop();
            return 0;
        }
    }
}
