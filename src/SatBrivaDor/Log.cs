/*
 * Appends lines of text to one file per day in a fixed folder on drive C, and can first empty that
 * day's file. Both overloads end in the synchronized one.
 */
using System;

namespace SatBrivaDor
{
    public class Log
    {
       
        static System.IO.StreamWriter writer = null;
        public static void Logar(string textoLogar)
        {
            Logar(textoLogar,false);
            
        }

        // One thread at a time, as they all share the writer and the file.
        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.Synchronized)]
        public static void Logar(string textoLogar, bool zeraLog)
        {
            try
            {
                // The day part is the current culture's short date with slashes removed.
                string path = "c:\\logImpressaoTalvarex\\log-" + DateTime.Now.ToShortDateString().Replace("/", "") + ".txt";
                string pathPasta = "c:\\logImpressaoTalvarex";

                // Only this branch creates the folder; if it is missing, the append below throws
                // and the catch drops the line.
                if (zeraLog)
                {
                    if (!System.IO.Directory.Exists(pathPasta))
                    {
                        System.IO.Directory.CreateDirectory(pathPasta);
                    }
                    
                    writer = new System.IO.StreamWriter(path);
                    writer.WriteLine("");
                    writer.Close();
                }                

                using (writer = System.IO.File.AppendText(path))
                {
                    writer.WriteLine(textoLogar);
                }
            }
            catch (Exception ex)
            {

            }
        }      
    }
}
