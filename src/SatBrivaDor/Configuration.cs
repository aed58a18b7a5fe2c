/*
 * A fixed-size dialog whose buttons drive three separate actions: logging in to the platform,
 * choosing the turnstile folder, and starting or stopping a microterminal server. A successful
 * login stores the returned user and its venue in the public static usuarioLogado and
 * localSelecionado, then starts the scheduled print-manager jobs by initializing JobManager with a
 * RegistroTarefasAgendadas registry. The chosen folder goes to AcoesComandas and is mirrored in a
 * read-only text box, which DefineTextoCaminhoCatraca can also set from outside.
 */
using FluentScheduler;
using System;
using System.Drawing;
using System.Windows.Forms;
using TelmeNo;
using TelmeNo.GestorImpressao;

namespace SatBrivaDor
{
    /// <summary>
    /// The "Informações" window: platform login, the turnstile folder and the microterminal server.
    /// </summary>
    public class Configuration : Form
    {
        public static UsuarioVo usuarioLogado;
        public static LocalVo localSelecionado;

        private TextBox txtEmail = new TextBox();
        private TextBox txtSenha = new TextBox();
        private Button btnLogin = new Button();
        private Label lblUsuario = new Label();
        private TextBox txtCaminhoCatraca = new TextBox();
        private Button btnPastaCatraca = new Button();
        private Button btnMicroterminal = new Button();
        /// <summary>
        /// Non-null exactly while a server started from this window is running; the microterminal
        /// button toggles on it.
        /// </summary>
        private TerminalServidor terminalServidor = null;

        public Configuration()
        {
            InitializeComponent();
        }

        private void InitializeComponent()
        {
            Text = "Informações";
            ClientSize = new Size(420, 250);
            FormBorderStyle = FormBorderStyle.FixedDialog;
            MaximizeBox = false;

            Controls.Add(new Label { Text = "E-mail:", Location = new Point(12, 15), AutoSize = true });
            txtEmail.Name = "txtEmail";
            txtEmail.SetBounds(90, 12, 310, 20);
            Controls.Add(new Label { Text = "Senha:", Location = new Point(12, 45), AutoSize = true });
            txtSenha.Name = "txtSenha";
            txtSenha.UseSystemPasswordChar = true;
            txtSenha.SetBounds(90, 42, 310, 20);
            btnLogin.Name = "btnLogin";
            btnLogin.Text = "Entrar";
            btnLogin.SetBounds(300, 70, 100, 25);
            btnLogin.Click += new EventHandler(BtnLogin_Click);
            lblUsuario.Name = "lblUsuario";
            lblUsuario.Text = "Nenhum usuário logado";
            lblUsuario.SetBounds(12, 100, 390, 20);

            Controls.Add(new Label { Text = "Pasta da catraca:", Location = new Point(12, 135), AutoSize = true });
            txtCaminhoCatraca.Name = "txtCaminhoCatraca";
            txtCaminhoCatraca.ReadOnly = true;
            txtCaminhoCatraca.SetBounds(12, 155, 280, 20);
            btnPastaCatraca.Name = "btnPastaCatraca";
            btnPastaCatraca.Text = "Escolher pasta";
            btnPastaCatraca.SetBounds(300, 153, 100, 25);
            btnPastaCatraca.Click += new EventHandler(BtnPastaCatraca_Click);

            btnMicroterminal.Name = "btnMicroterminal";
            btnMicroterminal.Text = "Iniciar microterminal";
            btnMicroterminal.SetBounds(12, 200, 180, 25);
            btnMicroterminal.Click += new EventHandler(BtnMicroterminal_Click);

            Controls.AddRange(new Control[] { txtEmail, txtSenha, btnLogin, lblUsuario, txtCaminhoCatraca, btnPastaCatraca, btnMicroterminal });
        }

        public static void IniciarExecucaoGestorImpressao(string origem)
        {
            Log.Logar("Iniciar execucao gestor impressao " + origem + " - " + DateTime.Now.ToString());
            JobManager.Initialize(new RegistroTarefasAgendadas());
        }

        public void DefineTextoCaminhoCatraca(string caminho)
        {
            txtCaminhoCatraca.Text = caminho;
        }

        private void BtnLogin_Click(object sender, EventArgs e)
        {
            UsuarioVo usuario = RequestTALVAREX.enviaRequisicaoTalvarexLogin(txtEmail.Text, txtSenha.Text);
            // A null user is the only failure handled here, and it leaves any earlier login in the
            // static fields untouched.
            if (usuario == null)
            {
                MessageBox.Show("Falha no login: verifique o e-mail e a senha.");
                return;
            }
            usuarioLogado = usuario;
            localSelecionado = usuario.local;
            lblUsuario.Text = "Logado: " + usuario.nomeUsuario + (usuario.local != null ? " - " + usuario.local.descricao : "");
            IniciarExecucaoGestorImpressao("pelo login");
        }

        private void BtnPastaCatraca_Click(object sender, EventArgs e)
        {
            using (FolderBrowserDialog dialog = new FolderBrowserDialog())
            {
                if (dialog.ShowDialog() == DialogResult.OK)
                {
                    AcoesComandas.definirPasta(dialog.SelectedPath);
                    DefineTextoCaminhoCatraca(dialog.SelectedPath);
                }
            }
        }

        private void BtnMicroterminal_Click(object sender, EventArgs e)
        {
            if (terminalServidor == null)
            {
                terminalServidor = new TerminalServidor();
                terminalServidor.iniciarServidor();
                btnMicroterminal.Text = "Parar microterminal";
            }
            else
            {
                terminalServidor.pararServidor();
                // Dropping the reference makes the next click build a new server rather than
                // restart this one.
                terminalServidor = null;
                btnMicroterminal.Text = "Iniciar microterminal";
            }
        }
    }
}
