/*
 * Renders one text document with simple line tags onto a single page, sends it to a named Windows
 * printer, and then checks the print queue to decide whether the job went through. A caller builds
 * an instance with the text, the printer name and either a QR-code URL or a ficha flag, then calls
 * Printing. Printing attaches Pd_PrintPage to a PrintDocument and prints. Pd_PrintPage lays the
 * text out line by line, using the printFont field both to draw and to advance the vertical
 * position, so the font left by one line affects the spacing before the next image. Printing
 * returns "ok", the printer name on failure, or "erro".
 */
using System;
using System.Configuration;
using System.Drawing;
using System.Drawing.Imaging;
using System.Drawing.Printing;
using System.Linq;
using System.Printing;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;

namespace SatBrivaDor
{
    public class ImpressaoFactory
    {
        /// <summary>
        /// Current font. Printing sets it before printing so that a first line holding an image
        /// already has a height to advance by; each text line then replaces it.
        /// </summary>
        private System.Drawing.Font printFont;
        private String strPrint;
        private String printName;
        private String urlQrCode;
        /// <summary>
        /// When true, Printing skips watching the spooler after the job is sent.
        /// </summary>
        private Boolean impressaoFicha;

        public ImpressaoFactory(String print, String printName)
        {
            this.strPrint = print;
            this.printName = printName;
        }

        public ImpressaoFactory(String print, String printName, Boolean impressaoFicha)
        {
            this.strPrint = print;
            this.printName = printName;
            this.impressaoFicha = impressaoFicha;
        }

        /// <summary>
        /// A non-null urlQrCode makes Pd_PrintPage draw a QR code and a footer after all the text
        /// lines.
        /// </summary>
        public ImpressaoFactory(String print, String printName,String urlQrCode)
        {
            this.strPrint = print;
            this.printName = printName;
            this.urlQrCode = urlQrCode;
        }

        /// <summary>
        /// Draws everything on one page. HasMorePages is never set, so content past the bottom of
        /// the page is not continued on another page. yPos is the running top of the next row, in
        /// page units.
        /// </summary>
        private void Pd_PrintPage(object sender, PrintPageEventArgs ev)
        {
            String fonte = "Arial";
            float yPos = 0;
            StringFormat drawFormat = new StringFormat();
            // Tab stops: the first at 150, then every 100 after it, used when a line contains tab
            // characters.
            float[] tabs = { 150, 100, 100, 100 };
            drawFormat.SetTabStops(0, tabs);
            String[] texto = strPrint.Split(new string[] { "\n" }, StringSplitOptions.None);
            foreach (string text in texto)
            {
                // A line starting with <qrcode> becomes a 130 by 130 QR image at x 80, placed one
                // current-font row below the previous content. If encoding fails, the error is
                // logged and the line is skipped without advancing.
                if(text.StartsWith("<qrcode>"))
                {
                    string urlTemp = text.Replace("<qrcode>", "");
                    MessagingToolkit.QRCode.Codec.QRCodeEncoder qrcode = new MessagingToolkit.QRCode.Codec.QRCodeEncoder();
                    qrcode.QRCodeScale = 8;
                    qrcode.QRCodeVersion = 8;
                    qrcode.QRCodeErrorCorrect = MessagingToolkit.QRCode.Codec.QRCodeEncoder.ERROR_CORRECTION.Q;
                    // This second assignment replaces the version 8 set above, so version 0 is the
                    // value the encoder gets.
                    qrcode.QRCodeVersion = 0;
                    string urlTemp2 = urlTemp.Replace("\0", string.Empty);
                    try
                    {
                        using (Bitmap codigoQr = qrcode.Encode(urlTemp2, System.Text.Encoding.UTF8))
                        using (Bitmap bmp1 = new Bitmap(codigoQr))
                        {
                            yPos += printFont.GetHeight(ev.Graphics);
                            ev.Graphics.DrawImage(bmp1, 80, yPos, 130, 130);
                        }
                        yPos += 130;
                    }
                    catch (Exception ee)
                    {
                        System.Console.Write(ee);
                        Log.Logar("Draw Qrcode - ERRO Message: " +ee.Message);
                        Log.Logar("Draw Qrcode - ERRO InnerException: " + ee.InnerException);
                        Log.Logar("Draw Qrcode - ERRO StackTrace: " + ee.StackTrace);
                    }
                }
                else if (text.StartsWith("<barcode128>"))
                {
                    // The rest of a <barcode128> line is drawn as a bars-only Code 128 image, 265
                    // by 45 at x 8. A failure is logged and the line is skipped.
                    String barcode128 = text.Replace("<barcode128>", "");
                    String barcode128Temp = barcode128.Replace("\0", string.Empty);
                    try
                    {
                        var barcodeWriter = new ZXing.BarcodeWriter
                        {
                            Format = ZXing.BarcodeFormat.CODE_128,
                            Options = { PureBarcode = true }
                        };
                        using (var barcodeBitmap = barcodeWriter.Write(barcode128Temp))
                        {
                            yPos += printFont.GetHeight(ev.Graphics);
                            ev.Graphics.DrawImage(barcodeBitmap, 8, yPos, 265, 45);
                        }
                        yPos += 45;
                    }
                    catch (Exception ee)
                    {
                        System.Console.Write(ee);
                        Log.Logar("Draw BARCODE128 - ERRO Message: " + ee.Message);
                        Log.Logar("Draw BARCODE128 - ERRO InnerException: " + ee.InnerException);
                        Log.Logar("Draw BARCODE128 - ERRO StackTrace: " + ee.StackTrace);
                    }
                }
                else
                {
                    // Plain text line: every line starts again from Arial 9 and 40 characters per
                    // printed row, and a leading tag below changes both.
                    int max = 40;
                    printFont = new Font(fonte, 9);
                    string msg = text;

                    // Only the tag at the very start of the line counts, and <bold> anywhere in a
                    // heading line makes it bold. Sizes and row lengths are: h1 16 pt and 21
                    // characters, h2 12 pt and 27, h3 10 pt and 40 or 31, h4 7 pt, small 8 pt,
                    // bold 9 pt bold.
                    if (text.StartsWith("<h1>"))
                    {
                        if (text.Contains("<bold>"))
                        {
                            msg = msg.Replace("<bold>", "");
                            printFont = new Font(fonte, 16, FontStyle.Bold);
                        }
                        else
                        {
                            printFont = new Font(fonte, 16);
                        }
                        msg = msg.Replace("<h1>", "");
                        max = 21;
                    }

                    if (text.StartsWith("<h2>"))
                    {
                        if (text.Contains("<bold>"))
                        {
                            msg = msg.Replace("<bold>", "");
                            printFont = new Font(fonte, 12, FontStyle.Bold);
                        }
                        else
                        {
                            printFont = new Font(fonte, 12);
                        }

                        msg = msg.Replace("<h2>", "");
                        max = 27;
                    }
                    if (text.StartsWith("<h3>"))
                    {
                        if (text.Contains("<bold>"))
                        {
                            msg = msg.Replace("<bold>", "");
                            printFont = new Font(fonte, 10, FontStyle.Bold);
                        }
                        else
                        {
                            printFont = new Font(fonte, 10);
                        }

                        msg = msg.Replace("<h3>", "");
                        max = 40;
                        // An h3 line gets the shorter 31-character row as soon as one word, longer
                        // than one character, contains an ASCII letter and equals its upper-case
                        // form. Example: in "<h3>Pedido MESA 5", "MESA" qualifies, so max becomes
                        // 31; "5" has no letter and is ignored.
                        String[] palavraExibida = msg.Split(new string[] { " " }, StringSplitOptions.None);
                        foreach (String palavra in palavraExibida)
                        {
                            if (Regex.IsMatch(palavra, "[a-zA-Z\\s]+"))
                            {
                                if (palavra.Length > 1 && palavra.ToUpper().Equals(palavra))
                                {
                                    max = 31;
                                    break;
                                }
                            }
                        }
                    }

                    if (text.StartsWith("<h4>"))
                    {
                        if (text.Contains("<bold>"))
                        {
                            msg = msg.Replace("<bold>", "");
                            printFont = new Font(fonte, 7, FontStyle.Bold);
                        }
                        else
                        {
                            printFont = new Font(fonte, 7);
                        }
                        msg = msg.Replace("<h4>", "");
                    }

                    if (text.StartsWith("<small>"))
                    {
                        msg = msg.Replace("<small>", "");
                        printFont = new Font(fonte, 8);
                    }

                    if (text.StartsWith("<bold>"))
                    {
                        msg = msg.Replace("<bold>", "");
                        printFont = new Font(fonte, 9, FontStyle.Bold);
                    }

                    // Long lines are cut into rows of exactly max characters, without regard to
                    // word boundaries. Lines starting with six dashes, six underscores or
                    // <no-max-length> are drawn whole. Example: with max 21, a 50-character line
                    // prints as rows of 21, 21 and the last 8.
                    if (msg.Length > max && (!msg.StartsWith("------") && !msg.StartsWith("______") && !msg.StartsWith("<no-max-length>")))
                    {                       
                        ev.Graphics.DrawString(msg.Substring(0, max), printFont, Brushes.Black, 0, yPos, drawFormat);
                        yPos += printFont.GetHeight(ev.Graphics);

                        // Keeps cutting while at least max characters remain beyond the current
                        // row.
                        while (!(msg.Length - max < max))
                        {
                            msg = msg.Substring(max, msg.Length - max);
                            ev.Graphics.DrawString(msg.Substring(0, max), printFont, Brushes.Black, 0, yPos, drawFormat);
                            yPos += printFont.GetHeight(ev.Graphics);
                        }

                        if (msg.Length - max < max)
                        {
                            msg = msg.Substring(max, msg.Length - max);
                            ev.Graphics.DrawString(msg, printFont, Brushes.Black, 0, yPos, drawFormat);
                            yPos += printFont.GetHeight(ev.Graphics);
                        }                        
                    }
                    else
                    {
                        if (msg.StartsWith("<no-max-length>"))
                        {
                            msg = msg.Replace("<no-max-length>", "");
                        }

                        // The text before <semQuebraDestaque> is drawn in the current font 7 units
                        // lower, and the text after it in 16 pt bold on the same row, starting 7.8
                        // units per character of the first part. Example: a 10-character first
                        // part puts the highlight at x 78. Anything after a second marker is not
                        // drawn.
                        if (msg.Contains("<semQuebraDestaque>"))
                        {
                            var linhaQuebrada = msg.Split(new string[] { "<semQuebraDestaque>" }, StringSplitOptions.None);
                            var linha = linhaQuebrada[0];
                            var parteDestaque = linhaQuebrada[1];
                            
                            ev.Graphics.DrawString(linha, printFont, Brushes.Black, 0, yPos + 7, drawFormat);
                            var distanciaDestaque = (linha.Length * 7.8f);
                            // The 16 pt bold font stays in printFont, so the row advance and the
                            // spacing before a following image use its height.
                            printFont = new Font(fonte, 16, FontStyle.Bold);
                            ev.Graphics.DrawString(parteDestaque, printFont, Brushes.Black, distanciaDestaque, yPos, drawFormat);
                            yPos += printFont.GetHeight(ev.Graphics);
                        }
                        else
                        {
                            ev.Graphics.DrawString(msg, printFont, Brushes.Black, 0, yPos, drawFormat);
                            yPos += printFont.GetHeight(ev.Graphics);
                        }
                        
                    }                    
                }
            }
            // Set only by the QR-code constructor. A QR image is placed at x 70 after all the
            // text, followed by a separator and a fixed footer line.
            if (this.urlQrCode != null)
            {
                MessagingToolkit.QRCode.Codec.QRCodeEncoder qrcode = new MessagingToolkit.QRCode.Codec.QRCodeEncoder();
                qrcode.QRCodeScale = 8;
                qrcode.QRCodeVersion = 8;
                qrcode.QRCodeErrorCorrect = MessagingToolkit.QRCode.Codec.QRCodeEncoder.ERROR_CORRECTION.Q;
                qrcode.QRCodeVersion = 0;
                string urlTemp2 = urlQrCode.Replace("\0", string.Empty);
                try
                {
                    using (Bitmap codigoQr = qrcode.Encode(urlTemp2, System.Text.Encoding.UTF8))
                    using (Bitmap bmp1 = new Bitmap(codigoQr))
                    {
                        yPos += printFont.GetHeight(ev.Graphics);
                        ev.Graphics.DrawImage(bmp1, 70, yPos, 130, 130);
                    }

                    printFont = new Font(fonte, 8);
                    // 137 moves past the 130-unit image plus a small gap.
                    yPos += 137;
                    ev.Graphics.DrawString("_____________________________________________", printFont, Brushes.Black, 0, yPos, drawFormat);
                    yPos += printFont.GetHeight(ev.Graphics);

                    printFont = new Font(fonte, 10);
                    ev.Graphics.DrawString("              www.fornecedor.example", printFont, Brushes.Black, 0, yPos, drawFormat);
                    yPos += printFont.GetHeight(ev.Graphics);
                }
                catch (Exception ee)
                {
                    System.Console.Write(ee);
                    Log.Logar("Draw Qrcode - ERRO Message: " + ee.Message);
                    Log.Logar("Draw Qrcode - ERRO InnerException: " + ee.InnerException);
                    Log.Logar("Draw Qrcode - ERRO StackTrace: " + ee.StackTrace);
                }

            }


        }    

        /// <summary>
        /// Prints synchronously and then checks the queue. The printer name means the queue was not
        /// found, was in error, or still held a job. "erro" means the printer settings were
        /// invalid. "ok" means success.
        /// </summary>
        public String Printing()
        {

            printFont = new Font("Arial", 9);
            PrintDocument pd = new PrintDocument();
            pd.PrintPage += new PrintPageEventHandler(Pd_PrintPage);
            // "PADRAO" keeps the PrintDocument's default printer, whose name is then matched
            // against the local queues like any other.
            if (!this.printName.Equals("PADRAO"))
            {
                pd.PrinterSettings.PrinterName = this.printName;
            }
            try
            {
                // Queues are matched by full name. If none matches, the loop ends without printing
                // and the printer name is returned.
                PrintServer myPrintServer = new PrintServer(PrintSystemDesiredAccess.AdministrateServer);
                PrintQueueCollection printQueuesOnLocalServer = myPrintServer.GetPrintQueues();
                foreach (PrintQueue pq in printQueuesOnLocalServer)
                {
                    if (pd.PrinterSettings.PrinterName != null && pq.FullName != null && pd.PrinterSettings.PrinterName == pq.FullName)
                    {
                        pd.Print();
                        // The delayDeImpressao setting is read on every print. A missing or
                        // non-numeric value throws an exception other than
                        // InvalidPrinterException, which leaves this method for the caller after
                        // pd.Print() has already run.
                        int delay = int.Parse(ConfigurationManager.AppSettings["delayDeImpressao"]);
                        if (delay > 0)
                        {
                            Thread.Sleep(delay);
                        }

                        // Refresh makes IsInError reflect the status after the job was sent,
                        // rather than the status when the queue was listed.
                        pq.Refresh();
                        if (pq.IsInError)
                        {
                            return pd.PrinterSettings.PrinterName;
                        }
                        else
                        {
                            LocalPrintServer ps = new LocalPrintServer();
                            PrintQueue queue = null;
                            var temErrosNoSpooler = false;
                            // Unless the job is a ficha, the queue is checked ten times 400 ms
                            // apart, about four seconds in all. Jobs still listed on the last pass
                            // are cancelled and the printer name is returned. Every job then in
                            // that queue is cancelled, not only the one from this call.
                            if (!impressaoFicha)
                            {
                                for (int i = 0; i < 10; i++)
                                {
                                    Thread.Sleep(400);
                                    queue = ps.GetPrintQueue(pd.PrinterSettings.PrinterName);
                                    if (queue != null)
                                    {
                                        if (queue.GetPrintJobInfoCollection() != null)
                                        {
                                            foreach (PrintSystemJobInfo item in queue.GetPrintJobInfoCollection())
                                            {
                                                System.Console.WriteLine("Documentos no Spooler: " + item.JobIdentifier);
                                                if (i == 9)
                                                {
                                                    item.Cancel();
                                                    temErrosNoSpooler = true;
                                                }
                                            }
                                        }
                                    }
                                }
                            }
                            // Reset so that a second call on the same instance polls the spooler.
                            impressaoFicha = false;

                            if (temErrosNoSpooler)
                            {
                                return pd.PrinterSettings.PrinterName;
                            }
                        }
                        return "ok";
                    }
                }
                // No queue of that name: nothing was printed.
                return pd.PrinterSettings.PrinterName;
            }
            catch (InvalidPrinterException ip)
            {
                // Only InvalidPrinterException is handled here; any other exception reaches the
                // caller.
                Log.Logar("Erro ao imprimir: " + ip.Message);
                return "erro";
            }
        }
    }
}
