/*
 * Helpers for the turnstile and for HTTP. AcoesComandas saves the turnstile folder as the
 * DIRETORIO_CATRACA setting and writes one XML file per tab into that folder, falling back to a
 * fixed folder on drive C when none is saved, after checking the file name cannot leave it. Http
 * posts form fields, and CookieAwareWebClient keeps the cookies each response sets and sends them
 * back to the same host.
 */
using System;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.Net;
using System.Windows.Forms;
using System.Xml;

namespace TelmeNo
{
    public static class Vm
    {
        /// <summary>
        /// Last folder passed to definirPasta; starts empty.
        /// </summary>
        public static string path = "";
    }
    public static class AcoesComandas
    {
        /// <summary>
        /// Stores path as the only DIRETORIO_CATRACA setting by deleting any existing one first,
        /// then saving the new value; Vm.path is updated too.
        /// </summary>
        public static void definirPasta(string path)
        {
            Vm.path = path;
            string caminhoAtual = TelmeNo.Sqlite.DatabaseHelper.ObterConfiguracaoByNome("DIRETORIO_CATRACA");
            if (caminhoAtual != null && caminhoAtual != "")
            {
                ConfiguracaoVo configuracaoAntiga = new ConfiguracaoVo();
                configuracaoAntiga.nomeConfiguracao = "DIRETORIO_CATRACA";
                TelmeNo.Sqlite.DatabaseHelper.Deletar(configuracaoAntiga);
            }

            ConfiguracaoVo configuracao = new ConfiguracaoVo();
            configuracao.nomeConfiguracao = "DIRETORIO_CATRACA";
            configuracao.valor = path;
            TelmeNo.Sqlite.DatabaseHelper.Salvar(configuracao);
        }
        /// <summary>
        /// received[0] is the tab number and received[1] the event name. CriandoComanda maps to C
        /// and the three other known events to L; any other name leaves valor empty and ends in the
        /// error message box. An array with fewer than two items throws and is reported by the
        /// outer catch.
        /// </summary>
        public static void gerarXml(string[] received)
        {
            try
            {
                string valor = "";

                string numero = received[0];
                if (received[1] == "CriandoComanda")
                {
                    valor = "C";
                }
                else if (received[1] == "PagandoComanda")
                {
                    valor = "L";
                }
                else if (received[1] == "TransferindoComanda")
                {
                    valor = "L";
                }
                else if (received[1] == "CancelandoComanda")
                {
                    valor = "L";
                }

                if (valor != null && valor != "" && numero != null && numero != "")
                { 
                    string path = @"C:\Arquivos-Catraca";
                    try
                    {
                        string caminho = TelmeNo.Sqlite.DatabaseHelper.ObterConfiguracaoByNome("DIRETORIO_CATRACA");
                        if (caminho != null && caminho != "")
                        {
                            path = caminho;
                        }      
                    }
                    catch (Exception ex)
                    {                                                
                        throw ex;
                    }
                    
                    if (!System.IO.Directory.Exists(path))
                    {
                        System.IO.Directory.CreateDirectory(path);
                    }
                    // Example: with the default folder and number 123, the file is
                    // C:\Arquivos-Catraca\123.xml.
                    string arquivoComanda = path + System.IO.Path.DirectorySeparatorChar + numero + ".xml";
                    // A number with separators or .. that resolves outside the folder throws, and
                    // the outer catch shows its message.
                    if (!ArquivoDentroDaPasta(path, arquivoComanda))
                    {
                        throw new ArgumentException("Número de comanda inválido: " + numero);
                    }
                    // A null encoding makes XmlTextWriter use UTF-8; an existing file with the
                    // same name is overwritten.
                    var xmlcomandaTemporaria = new XmlTextWriter(arquivoComanda, null);

                    // The layout is a DATAPACKET with METADATA describing two string fields,
                    // ID_COMANDA of width 20 and EVENTO of width 1, followed by ROWDATA holding a
                    // single ROW with their values.
                    xmlcomandaTemporaria.WriteStartDocument(true);
                    xmlcomandaTemporaria.WriteStartElement("DATAPACKET");
                    xmlcomandaTemporaria.WriteAttributeString("Version", "2.0");

                    xmlcomandaTemporaria.WriteStartElement("METADATA");
                    xmlcomandaTemporaria.WriteStartElement("FIELDS");
                    xmlcomandaTemporaria.WriteStartElement("FIELD");
                    xmlcomandaTemporaria.WriteAttributeString("WIDTH", "20");
                    xmlcomandaTemporaria.WriteAttributeString("fieldtype", "string");
                    xmlcomandaTemporaria.WriteAttributeString("attrname", "ID_COMANDA");
                    xmlcomandaTemporaria.WriteEndElement();

                    xmlcomandaTemporaria.WriteStartElement("FIELD");
                    xmlcomandaTemporaria.WriteAttributeString("WIDTH", "1");
                    xmlcomandaTemporaria.WriteAttributeString("fieldtype", "string");
                    xmlcomandaTemporaria.WriteAttributeString("attrname", "EVENTO");
                    xmlcomandaTemporaria.WriteEndElement();

                    // Closes FIELDS, then an empty PARAMS is written and METADATA is closed.
                    xmlcomandaTemporaria.WriteEndElement();
                    xmlcomandaTemporaria.WriteStartElement("PARAMS");
                    xmlcomandaTemporaria.WriteEndElement();
                    xmlcomandaTemporaria.WriteEndElement();


                    xmlcomandaTemporaria.WriteStartElement("ROWDATA");

                    xmlcomandaTemporaria.WriteStartElement("ROW");
                    xmlcomandaTemporaria.WriteAttributeString("EVENTO", valor);
                    xmlcomandaTemporaria.WriteAttributeString("ID_COMANDA", numero);
                    xmlcomandaTemporaria.WriteAttributeString("RowState", "4");
                    xmlcomandaTemporaria.WriteEndElement();

                    // Closes ROWDATA and then DATAPACKET; Close flushes the document to the file.
                    xmlcomandaTemporaria.WriteEndElement();
                    xmlcomandaTemporaria.WriteEndElement();

                    xmlcomandaTemporaria.Close();
                }
                else
                {
                    MessageBox.Show("Erro de variável ao gerar arquivo da comanda");
                
                }
            }
            catch (Exception ex)
            {                
                 MessageBox.Show(ex.Message);                
            }
        }

        private static bool ArquivoDentroDaPasta(string pasta, string arquivo)
        {
            // A separator is appended so that a folder C:\A does not match a file under C:\AB, and
            // the length check rejects a path equal to the folder itself. Comparison ignores case,
            // as Windows paths do.
            string pastaCompleta = System.IO.Path.GetFullPath(pasta).TrimEnd('\\', '/') + System.IO.Path.DirectorySeparatorChar;
            string arquivoCompleto = System.IO.Path.GetFullPath(arquivo);
            return arquivoCompleto.StartsWith(pastaCompleta, StringComparison.OrdinalIgnoreCase)
                && arquivoCompleto.Length > pastaCompleta.Length;
        }
        

    }
    public static class Http
    {
        /// <summary>
        /// Sends pairs as a form-encoded POST and returns the response body bytes; the WebClient is
        /// disposed afterwards.
        /// </summary>
        public static byte[] Post(string uri, NameValueCollection pairs)
        {
            byte[] response = null;
            using (WebClient client = new WebClient())
            {
                response = client.UploadValues(uri, pairs);
            }
            return response;
        }
    }
    public class CookieAwareWebClient : WebClient
    {
        /// <summary>
        /// Holds one cookie header string per host name; the scheme, port and path of the URL are
        /// ignored, and a new value replaces the old one.
        /// </summary>
        class CookieContainer
        {
            private Dictionary<string, string> _cookies;

            public string this[Uri url]
            {
                get
                {
                    string result;
                    // Returns null for a host with nothing stored, so GetWebRequest sends no
                    // cookie header.
                    if (_cookies.TryGetValue(url.Host, out result))
                        return result;
                    else
                        return null;
                }
                set { _cookies[url.Host] = value; }
            }
            public CookieContainer()
            {
                _cookies = new Dictionary<string, string>();
            }
        }



        CookieContainer cookies;
        public CookieAwareWebClient()
        {
            cookies = new CookieContainer();
        }

        protected override WebRequest GetWebRequest(Uri address)
        {
            WebRequest request = base.GetWebRequest(address);
            // Only HTTP requests get the stored cookie string as their cookie header.
            if (request is HttpWebRequest)
            {
                string cookie = cookies[address];
                if (cookie != null)
                    ((HttpWebRequest)request).Headers.Set("cookie", cookie);
            }
            return request;
        }

        protected override WebResponse GetWebResponse(WebRequest request, IAsyncResult result)
        {
            WebResponse response = base.GetWebResponse(request, result);

            // Keeps only the name=value part of each Set-Cookie header, before the first
            // semicolon, and joins them with a semicolon and space. Example: a=1; Path=/ and b=2;
            // HttpOnly give a=1; b=2, stored for the response host and replacing earlier cookies.
            String[] cookies = response.Headers.GetValues("Set-Cookie");
            if (cookies != null && cookies.Length != 0)
            {
                string cookieCli = "";
                foreach (string c in cookies)
                    cookieCli += (cookieCli == "" ? "" : "; ") + c.Split(';')[0];

                this.cookies[response.ResponseUri] = cookieCli;
            }

            return response;
        }

        /// <summary>
        /// The synchronous path, doing the same cookie capture as the asynchronous overload above.
        /// </summary>
        protected override WebResponse GetWebResponse(WebRequest request)
        {
            WebResponse response = base.GetWebResponse(request);

            String[] cookies = response.Headers.GetValues("Set-Cookie");
            if (cookies != null && cookies.Length != 0)
            {
                string cookieCli = "";
                foreach (string c in cookies)
                    cookieCli += (cookieCli == "" ? "" : "; ") + c.Split(';')[0];

                this.cookies[response.ResponseUri] = cookieCli;
            }
            return response;
        }
    }
}
