/*
 * Runs the program as a tray icon with no main window, doing all startup work in the context's
 * constructor. That constructor clears a setting, can fetch a test order, creates the SQLite
 * database, builds the tray menu and starts two WebSocket servers, one for printing on port 3010
 * and one for the turnstile on port 3020. It then may open the scale's serial port, creates the
 * tables, loads the saved turnstile folder into the configuration window and starts the print job
 * manager. Menu handlers later show that window, toggle order logging and exit the process.
 */
using TelmeNo;
using System;
using System.Configuration;
using System.Deployment.Application;
using System.Net;
using System.Windows.Forms;
using WebSocketSharp;
using WebSocketSharp.Server;

namespace SatBrivaDor
{
    static class Program
    {


        /// <summary>
        /// The main entry point for the application.
        /// </summary>
        [STAThread]
        static void Main()
        {

            Application.EnableVisualStyles();
            Application.SetCompatibleTextRenderingDefault(false);
            // Run drives the message loop with this context, which has no form, so the program
            // lives on in the tray.
            Application.Run(new AldeVoContext());
        }

       

    }
    /// <summary>
    /// Owns the tray icon and the single configuration window that every ShowConfig call reuses.
    /// </summary>
    class AldeVoContext : ApplicationContext
    {
        private NotifyIcon notifyIcon = new NotifyIcon();
        private Configuration configWindow = new Configuration();

        public AldeVoContext()
        {
            try
            {
                Console.WriteLine("Context - APP INICIOU");

                string versao = Application.ProductVersion;
                MenuItem menuItemVersao = new MenuItem("Versão: " + versao);

                // When installed with ClickOnce, the deployment's four-part version replaces the
                // assembly's product version in the menu label.
                if (ApplicationDeployment.IsNetworkDeployed)
                {
                    versao = ApplicationDeployment.CurrentDeployment.CurrentVersion.ToString(4);
                    menuItemVersao = new MenuItem("Versão: " + versao);
                }

                // Empties this setting on every start.
                Util.SetSetting("iniciouExecucaoJobGestor", "");
                string pedidoTeste = ConfigurationManager.AppSettings["pedidoTeste"];

                // If the key is absent, pedidoTeste is null and Equals throws; the catch below
                // then skips the rest of this block, so no tray icon or socket server is started.
                if (pedidoTeste.Equals("1"))
                {
                    IntegracaoPedidos integracaoPedidos = new IntegracaoPedidos();
                    integracaoPedidos.BuscarPedidosTalvarex("");
                }

                // The database is created here, before the tray and sockets; its tables are
                // created later, after the scale step.
                CriarBancoSqlite();

                MenuItem menuInformacoes = new MenuItem("Informações", ShowConfig);
                MenuItem menuLig = new MenuItem("Ativar log pedido", ActiveLogOrder);
                MenuItem menuExit = new MenuItem("Exit", Exit);

                notifyIcon.Icon = TelmeNo.Properties.Resources.favicon;
                notifyIcon.DoubleClick += new EventHandler(ShowConfig);

                ContextMenu menu = new ContextMenu();
                menu.MenuItems.Add(menuItemVersao);
                menu.MenuItems.Add("-");
                menu.MenuItems.Add(menuInformacoes);
                menu.MenuItems.Add("-");
                menu.MenuItems.Add(menuLig);
                menu.MenuItems.Add("-");
                menu.MenuItems.Add(menuExit);
                notifyIcon.ContextMenu = menu;

                notifyIcon.Visible = true;

                Log.Logar("Inicio do Log impressao socket", false);
                // Order logging starts off on each run; the menu item toggles it.
                LogPedido.Ativo = false;

                // Each WebSocketServer listens on every local address; the service type given here
                // handles connections on the /impressao path.
                var wssv = new WebSocketServer(IPAddress.Any, 3010);
                wssv.AddWebSocketService<AldeVo.WebSocketImpressao>("/impressao");
                wssv.Start();

                Log.Logar("Inicio do Log catraca socket", false);
                // A second server on its own port serves the turnstile path, so the two kinds of
                // clients never share a socket.
                var wssv_catraca = new WebSocketServer(IPAddress.Any, 3020);
                wssv_catraca.AddWebSocketService<AldeVo.WebSocketCatraca>("/catraca");
                wssv_catraca.Start();

            }
            catch (Exception ex)
            {
                // Any startup failure is only logged; the lines after this block still run.
                Log.Logar("Exception ao iniciar projeto" + ex.Message);
            }

            Log.Logar("Condicional se entra em abrir conexão" + DateTime.Now.ToString());
            // The scale is used only when UtilizaBalanca is exactly the lowercase string true; a
            // missing key is tested for null first, so it just skips the scale.
            if (ConfigurationManager.AppSettings["UtilizaBalanca"] != null && ConfigurationManager.AppSettings["UtilizaBalanca"].Equals("true"))
            {
                Log.Logar("Entrou em abrir conexão" + DateTime.Now.ToString());
                IntegracaoBalanca.AbrirConexao();
            }

            // The table and folder steps run even when the block above failed; both catch their
            // own errors and show them in a message box.
            CriarTabelaSqlite();
            DefineTextoCaminhoCatraca();
            Configuration.IniciarExecucaoGestorImpressao("pelo context");
        }

        void ShowMessage(object sender, System.EventArgs e)
        {
        }

        /// <summary>
        /// The same window object is reused: when already visible it only gets focus, otherwise it
        /// is opened with ShowDialog.
        /// </summary>
        void ShowConfig(object sender, System.EventArgs e)
        {
            if (configWindow.Visible)
                configWindow.Focus();
            else
                configWindow.ShowDialog();
        }

        /// <summary>
        /// Flips order logging, then rebuilds the whole context menu rather than editing the
        /// existing item, so the toggle item's label shows the new state: Desativar when on, Ativar
        /// when off. The layout matches the menu built in the constructor.
        /// </summary>
        void ActiveLogOrder(object sender, System.EventArgs e)
        {
            LogPedido.Ativo = !LogPedido.Ativo;


            string versao = Application.ProductVersion;
            if (ApplicationDeployment.IsNetworkDeployed)
                versao = ApplicationDeployment.CurrentDeployment.CurrentVersion.ToString(4);
            MenuItem menuItemVersao = new MenuItem("Versão: " + versao);
            MenuItem menuInformacoes = new MenuItem("Informações", ShowConfig);
            MenuItem menuLig = new MenuItem("Ativar log pedido", ActiveLogOrder);
            if (LogPedido.Ativo)
            {
                menuLig = new MenuItem("Desativar log pedido", ActiveLogOrder);
            }
            MenuItem menuExit = new MenuItem("Exit", Exit);

            ContextMenu menu = new ContextMenu();
            menu.MenuItems.Add(menuItemVersao);
            menu.MenuItems.Add("-");
            menu.MenuItems.Add(menuInformacoes);
            menu.MenuItems.Add("-");
            menu.MenuItems.Add(menuLig);
            menu.MenuItems.Add("-");
            menu.MenuItems.Add(menuExit);
            notifyIcon.ContextMenu = menu;

            notifyIcon.Visible = true;
        }

        void Exit(object sender, System.EventArgs e)
        {
            // Hide tray icon, otherwise it will remain shown until user mouses over it
            notifyIcon.Visible = false;

            // Environment.Exit ends the process at once with exit code 0.
            System.Environment.Exit(0);
            Application.Exit();
        }


        void IsUpdate(object sender, System.EventArgs e)
        {
            InstallUpdateSyncWithInfo();
        }

        /// <summary>
        /// Checks the ClickOnce server for a newer version and installs it. Outside a ClickOnce
        /// install it does nothing. Each failure of the check shows a message and returns, so info
        /// is set whenever it is read below.
        /// </summary>
        private void InstallUpdateSyncWithInfo()
        {
            UpdateCheckInfo info = null;

            if (ApplicationDeployment.IsNetworkDeployed)
            {
                ApplicationDeployment ad = ApplicationDeployment.CurrentDeployment;

                try
                {
                    info = ad.CheckForDetailedUpdate();

                }
                catch (DeploymentDownloadException dde)
                {
                    MessageBox.Show("A nova versão do aplicativo não pode ser baixada neste momento. \n \nVerifique a conexão de rede ou tente novamente mais tarde. Erro:" + dde.Message);
                    return;
                }
                catch (InvalidDeploymentException ide)
                {
                    MessageBox.Show("Não é possível verificar se há uma nova versão do aplicativo. A implantação do ClickOnce está corrompida. Redirecione o aplicativo e tente novamente. Erro:" + ide.Message);
                    return;
                }
                catch (InvalidOperationException ioe)
                {
                    MessageBox.Show("Este aplicativo não pode ser atualizado. Provavelmente não é um aplicativo ClickOnce. Erro:" + ioe.Message);
                    return;
                }
                catch (TrustNotGrantedException tnge)
                {
                    MessageBox.Show("Erro: " + tnge.Message);
                    return;
                }
                catch (Exception ex)
                {
                    MessageBox.Show("Erro: " + ex.Message);
                    return;
                }

                if (info.UpdateAvailable)
                {
                    Boolean doUpdate = true;

                    // An optional update asks the user first; a required one only informs and
                    // always proceeds.
                    if (!info.IsUpdateRequired)
                    {
                        DialogResult dr = MessageBox.Show("Uma atualização está disponível. Gostaria de atualizar o aplicativo para a versão " + info.AvailableVersion.ToString() + " agora?", "Atualização disponível", MessageBoxButtons.YesNo);
                        if (!(DialogResult.Yes == dr))
                        {
                            doUpdate = false;
                        }
                    }
                    else
                    {
                        // Display a message that the app MUST reboot. Display the minimum required version.
                        MessageBox.Show("Esta aplicação detectou uma atualização obrigatória da sua atual versão para a versão " + info.MinimumRequiredVersion.ToString() +
                            ".O aplicativo agora instalará a atualização e reiniciará.", "Atualização disponível", MessageBoxButtons.OK, MessageBoxIcon.Information);
                    }

                    if (doUpdate)
                    {
                        try
                        {
                            // Update downloads and installs synchronously; then the app restarts
                            // and this process exits with code 0.
                            ad.Update();
                            MessageBox.Show("O aplicativo foi atualizado e agora será reiniciado.");
                            Application.Restart();
                            System.Environment.Exit(0);
                            Application.Exit();
                        }
                        catch (DeploymentDownloadException dde)
                        {
                            MessageBox.Show("Não é possível instalar a versão mais recente do aplicativo. \n\nVerifique a conexão de rede ou tente novamente mais tarde. Erro: " + dde);
                            return;
                        }
                    }
                }
                else
                {
                    MessageBox.Show("Que ótimo, o seu aplicativo já está atualizado!");
                }
            }
        }

        private bool CheckForUpdateAvailable()
        {
            return false;
        }

        /// <summary>
        /// Wraps the database helper so a failure shows a message box instead of aborting the
        /// constructor.
        /// </summary>
        private void CriarBancoSqlite()
        {
            try
            {
                TelmeNo.Sqlite.DatabaseHelper.CriarBancoSqlite();
            }
            catch (Exception ex)
            {
                MessageBox.Show("Erro : " + ex.Message);
            }
        }

        private void CriarTabelaSqlite()
        {
            try
            {
                TelmeNo.Sqlite.DatabaseHelper.CriarTabelaSqlite();
            }
            catch (Exception ex)
            {
                MessageBox.Show("Erro : " + ex.Message);
            }
        }

        /// <summary>
        /// Reads the saved DIRETORIO_CATRACA setting and passes it to the configuration window only
        /// when it is neither null nor empty.
        /// </summary>
        private void DefineTextoCaminhoCatraca()
        {
            try
            {
                string caminho = TelmeNo.Sqlite.DatabaseHelper.ObterConfiguracaoByNome("DIRETORIO_CATRACA");
                if (caminho != null && caminho != "")
                {
                    configWindow.DefineTextoCaminhoCatraca(caminho);
                }
                
                
            }
            catch (Exception ex)
            {
                MessageBox.Show("Erro : " + ex.Message);
            }
        }



    }
}
