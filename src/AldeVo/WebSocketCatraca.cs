/*
 * Receives WebSocket text messages, splits each one on the '|||' delimiter and passes the parts to
 * AcoesComandas.gerarXml. Any exception is shown to the user in a message box.
 */
using TelmeNo;
using System;
using System.Windows.Forms;
using WebSocketSharp;
using WebSocketSharp.Server;

namespace AldeVo
{
    public class WebSocketCatraca : WebSocketBehavior
    {
        protected override void OnMessage(MessageEventArgs e)
        {
            FluxoComandaNaCatraca(e.Data);
        }

        public void FluxoComandaNaCatraca(String dados)
        {
            try
            {
                // StringSplitOptions.None keeps empty fields, so 'A||||||B' yields three entries
                // with an empty middle one.
                String[] informacoesProcesso = dados.Split(
                new string[] { "|||" },
                         StringSplitOptions.None);

                AcoesComandas.gerarXml(informacoesProcesso);

            }
            catch (Exception ex)
            {
                String execao = (ex.InnerException != null) ? ex.Message + " - " + ex.InnerException.Message : ex.Message;
                MessageBox.Show("Erro ao gerar arquivo da catraca: " + execao);
            }
        }

    }
}
