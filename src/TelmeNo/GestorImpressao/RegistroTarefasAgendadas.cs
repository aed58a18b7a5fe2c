/*
 * A FluentScheduler registry that schedules JobImpressao every 20 seconds. It does so only when
 * the configured logged-in user is a print manager and a local with a positive id is selected. The
 * iniciouExecucaoJobGestor app setting works as a once-only flag. It is written as "true" before
 * scheduling, so a later registry built while it stays true schedules nothing.
 */
using FluentScheduler;
using SatBrivaDor;
using System;

namespace TelmeNo.GestorImpressao
{
    public class RegistroTarefasAgendadas : Registry
    {
 
        public RegistroTarefasAgendadas()
        {
          
            // Jobs become non-reentrant by default, so a JobImpressao run lasting past 20 seconds
            // is not started again while it is still running.
            NonReentrantAsDefault();

            UsuarioVo usuarioLogado = Configuration.usuarioLogado;
            LocalVo localSelecionado = Configuration.localSelecionado;

            if (usuarioLogado != null && usuarioLogado.gestorDeImpressoes && localSelecionado != null && localSelecionado.id > 0)
            {
                Console.WriteLine("RegistroTarefasAgendadas - Tem usuario logado e local logado");
                String iniciouExecucaoJob = Util.GetSetting("iniciouExecucaoJobGestor");
                if (iniciouExecucaoJob == null || iniciouExecucaoJob == "false" || iniciouExecucaoJob == "")
                {
                    Console.WriteLine("RegistroTarefasAgendadas - JOB NAO INICIOU EXECUCAO, VAI INICIAR AGORA");
                    // The flag is saved before scheduling. SetSetting needs the key to already
                    // exist in appSettings.
                    Util.SetSetting("iniciouExecucaoJobGestor", "true");
                    Schedule<JobImpressao>().ToRunEvery(20).Seconds();
                }
                else
                {
                    Console.WriteLine("RegistroTarefasAgendadas - JOB JA INICIOU EXECUCAO");
                }
            } else {
                Console.WriteLine("RegistroTarefasAgendadas - NAO Tem usuario logado e local logado");
            }
        }
    }
}
