/*
 * A FluentScheduler job that, on each run, prints the time and reads the impressaoEmAndamento app
 * setting. When that setting is missing, empty or "false", it calls RequestTALVAREX to request
 * orders not yet printed; otherwise it only logs that printing is under way.
 */
using FluentScheduler;
using SatBrivaDor;
using System;

namespace TelmeNo.GestorImpressao
{
    public class JobImpressao : IJob
    {
        public void Execute()
        {

            Console.WriteLine("Entrou JobImpressao");
            Console.WriteLine("São {0:HH:mm:ss} horas", DateTime.Now);

            String impressaoEmAndamento = Util.GetSetting("impressaoEmAndamento");
            // Any other value, such as "true" or "False", counts as printing in progress, so no
            // request is sent.
            if (impressaoEmAndamento == null || impressaoEmAndamento == "false" || impressaoEmAndamento == "")
            {
                Log.Logar("JobImpressao - Execute, nao Impressao em andamento? ");
                Console.WriteLine("Nao tem impressao em andamento");
                RequestTALVAREX.enviaRequisicaoTALVAREXPedidosNaoImpressos(null);
            }
            else
            {
                Log.Logar("JobImpressao - Execute, TEM Impressao em andamento? ");
                Console.WriteLine("Tem impressao em andamento");
            }
        }
    }
}
