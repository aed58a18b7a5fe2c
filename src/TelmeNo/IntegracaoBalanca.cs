/*
 * Reads weight from a serial scale. AbrirConexao configures and opens the one shared port from app
 * settings and attaches DataReceivedHandler, which parses each reply into Balanca.Peso on the
 * port's event thread. ObterPeso clears that value, sends request bytes through EnviarByteBalanca
 * and polls it until a positive weight appears or the retries run out, so the port must be open
 * first.
 */
using SatBrivaDor;
using System;
using System.Configuration;
using System.IO.Ports;
using System.Text.RegularExpressions;
using System.Threading;

namespace TelmeNo
{
    class IntegracaoBalanca
    {

        /// <summary>
        /// Shared by every method; created once and reopened by AbrirConexao.
        /// </summary>
        public static SerialPort spComunica = new SerialPort();

        public static void AbrirConexao()
        {
            try
            {
                Log.Logar("LOG BALANÇA - Vai verificar se tem comunicação aberta com a balança " + DateTime.Now.ToString() + " " + spComunica.IsOpen.ToString());
                // An open port is closed and the method calls itself once; the port is then
                // closed, so the second call takes the configuring branch.
                if (spComunica != null && spComunica.IsOpen)
                {
                    spComunica.Close();
                    AbrirConexao();
                }
                else
                {
                    // An invalid PortaSerial or BaudRate setting throws here; the catch only logs
                    // it and the port stays closed.
                    spComunica.PortName = ConfigurationManager.AppSettings["PortaSerial"];
                    spComunica.BaudRate = Convert.ToInt32(ConfigurationManager.AppSettings["BaudRate"]);
                    spComunica.Parity = Parity.None;
                    spComunica.DataBits = 8;
                    spComunica.RtsEnable = true;
                    spComunica.DtrEnable = true;
                    spComunica.StopBits = StopBits.One;
                    spComunica.Handshake = Handshake.None;

                    // Removing before adding keeps exactly one handler attached no matter how many
                    // times the port is reopened.
                    spComunica.DataReceived -= new SerialDataReceivedEventHandler(DataReceivedHandler);
                    spComunica.DataReceived += new SerialDataReceivedEventHandler(DataReceivedHandler);
                    Log.Logar("LOG BALANÇA - Vai tentar abrir conexão com a balança " + DateTime.Now.ToString() + " " + spComunica.IsOpen.ToString());
                    spComunica.Open();
                    Log.Logar("LOG BALANÇA - Conectou? " + DateTime.Now.ToString() + " " + spComunica.IsOpen.ToString());
                }
            }
            catch (Exception ex)
            {
                Log.Logar("LOG BALANÇA - Exception " + DateTime.Now.ToString() + " " + ex);
            }
        }

        public static void ObterPeso()
        {
            Log.Logar("LOG BALANÇA - Entrou no ObterPeso " + DateTime.Now.ToString() + " ");
            // Cleared first so a reading left from an earlier call is not taken as this one.
            Balanca.Peso = 0;
            IntegracaoBalanca integracao = new IntegracaoBalanca();
            Log.Logar("LOG BALANÇA - Vai enviar byte/sinal pra pegar peso balança" + DateTime.Now.ToString() + " ", false);
            integracao.EnviarByteBalanca();
            Thread.Sleep(100);
            
            // If there is no positive weight after 100 ms, up to five more requests are sent, 800
            // ms apart, so the worst case waits about 4.1 seconds.
            if (Balanca.Peso <= 0)
            {
                for (int i = 0; i < 5; i++)
                {
                    integracao.EnviarByteBalanca();
                    Thread.Sleep(800);

                    if (Balanca.Peso > 0)
                    {
                        Log.Logar("LOG BALANÇA - Dentro do for, achou peso > 0: " + DateTime.Now.ToString() + " " + Balanca.Peso, false);
                        break;
                    }
                }

                if (Balanca.Peso <= 0)
                {
                    Log.Logar("LOG BALANÇA - Apos o for, Peso esta < 0: " + Balanca.Peso, false);
                    Console.WriteLine("LOG BALANÇA - Apos o for, Peso esta < 0: " + Balanca.Peso, false);
                    
                    // When the scale never answered with a positive weight, 1 is stored instead of
                    // 0.
                    Balanca.Peso = 1;
                }
            }          
        }

        public void EnviarByteBalanca()
        {
            Log.Logar("LOG BALANÇA - Entrou EnviarByteBalanca " + DateTime.Now.ToString() + " ", false);
            // Sends the single byte 0x05 as the weight request; the reply arrives through
            // DataReceivedHandler.
            byte[] buff = new byte[1];
            Log.Logar("LOG BALANÇA - Instanciou byte[] buff byte1 " + DateTime.Now.ToString() + " ", false);
            buff[0] = 0x05;
            Log.Logar("LOG BALANÇA - Setou no buff0 0x05, vai dar write " + DateTime.Now.ToString() + " ", false);
            spComunica.Write(buff, 0, 1);
            Log.Logar("LOG BALANÇA - Deu write " + DateTime.Now.ToString() + " ", false);
        }

        public static void DataReceivedHandler(
                              object sender,
                              SerialDataReceivedEventArgs e)
        {
            // An optional DelayLeitura in milliseconds lets more of the reply arrive before
            // ReadExisting takes what is buffered.
            if (ConfigurationManager.AppSettings["DelayLeitura"] != null)
            {
                string loopDelay = ConfigurationManager.AppSettings["DelayLeitura"];
                int delay = Convert.ToInt32(loopDelay);
                if (delay > 0)
                {
                    Thread.Sleep(delay);
                }
            }

            string indata = spComunica.ReadExisting();
            Console.WriteLine(ConfigurationManager.AppSettings["PortaSerial"]);
            Console.WriteLine(ConfigurationManager.AppSettings["BaudRate"]);
            Console.WriteLine(ConfigurationManager.AppSettings["DelayRate"]);

            if (!indata.Contains("I"))//Instabilidade na Balança
            {
                Log.Logar("LOG BALANÇA - Valor indata antes regex " + DateTime.Now.ToString() + " " + indata, false);

                // Removes every character that is not a digit, a letter (accented Portuguese ones
                // included, in either case) or whitespace, so signs, dots and commas go too.
                string str = @"(?i)[^0-9a-záéíóúàèìòùâêîôûãõç\s]";
                Regex rgx = new Regex(str);
                indata = rgx.Replace(indata, "");

                if (indata != null && indata != "")
                {
                    Log.Logar("LOG BALANÇA - Valor indata após regex " + DateTime.Now.ToString() + " " + indata, false);

                    double pesoLido;
                    if (double.TryParse(indata, out pesoLido))
                    {
                        Log.Logar("LOG BALANÇA - Indata é numero " + DateTime.Now.ToString() + " " + indata, false);
                        Log.Logar("LOG BALANÇA - Indata Double: " + DateTime.Now.ToString() + " " + pesoLido, false);

                        // A comma goes after the first two characters before parsing. Example:
                        // 01250 becomes 01,250, which parses to 1.25 under a culture whose decimal
                        // separator is a comma.
                        if (indata.Length >= 2)
                        {
                            indata = indata.Insert(2, ",");
                        }

                        double value = double.Parse(indata);
                        Balanca.Peso = value;
                        Console.WriteLine(Balanca.Peso);
                    }
                    else
                    {
                        Log.Logar("LOG BALANÇA - Indata NÃO É numero valido: " + DateTime.Now.ToString() + " " + indata, false);
                    }
                }
            }
            else
            {
                Balanca.Peso = 0;
            }
        }
        /// <summary>
        /// Closes the shared port; AbrirConexao opens it again with the same handler.
        /// </summary>
        public static void FecharConexao()
        {
            spComunica.Close();
        }
    }
}
