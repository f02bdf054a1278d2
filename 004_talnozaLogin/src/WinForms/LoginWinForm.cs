/*
 * A login dialog that lets the user pick one of the connection options in
 * ConnectionManager.CnnSettings, fills the relevant fields, connects through an IServices
 * implementation and publishes the result in ConnectionManager's static state. Login_Load lists
 * the options and selects the default one, which raises the option-change handler. That handler
 * hides every field group, shows only the groups the option's entries ask for, sets
 * ConnectionManager.cnnOption and currentID, and loads matching credentials into the user combo.
 * btnOk_Click validates the fields, builds and connects the services object, records the user,
 * account and option, stores the typed credentials and closes with OK. The Attempt counter decides
 * whether a proposed user name shown in the combo is swapped for its proposed id.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Reflection;
using System.Windows.Forms;
using static talnoza.Connections.Manager;
using talnoza.Services;
using System.Web;
using System.Xml.Serialization;
using System.Collections;
using System.ComponentModel;

namespace talnoza.Login.WinForms
{
    public class Login : Form
    {
        /// <summary>
        /// One tooltip instance is shared by all controls; RemoveAll on each option change clears
        /// the hints of the previous option before new ones are set.
        /// </summary>
        ToolTip tpMsg = new ToolTip();
        /// <summary>
        /// Counts failed connects since the last option or user selection; the proposed user id is
        /// substituted only while it is 0.
        /// </summary>
        int Attempt = 0;
        /// <summary>
        /// Built in btnOk_Click as "connection@application" for db options or "account@server"
        /// otherwise, and passed to Connect.
        /// </summary>
        string qualifiedName = "";
        /// <summary>
        /// Key "application.optionId" compared with Credential.optionID; while empty,
        /// CredentialByID and SaveCredentiales do nothing.
        /// </summary>
        string currentID = "";

        private IContainer components;
        private TableLayoutPanel tlpContenedor;
        private ComboBox cboListTypeConecction;
        private TextBox txtCuenta;
        private TextBox txtPwd;
        private ComboBox txtUser;
        private Label label3;
        private Label label2;
        private ComboBox cboConetions;
        private Label label4;
        private Label label1;
        private TextBox txtServer;
        private Label label5;
        private Panel gpUserPwd;
        private Label label6;
        private PictureBox picTop;
        private Panel pnlBtns;
        private Button btnOk;
        private Button btnCancel;
        private Panel panel1;
        private Label label7;

        public Login()
        {
            InitializeComponent();
        }

        #region // Form events

        /// <summary>
        /// Prepares each option before listing it, so every option has at least one entry, then
        /// selects an option, which fires cboListTypeConecction_SelectedIndexChanged and configures
        /// the fields.
        /// </summary>
        private void Login_Load(object sender, EventArgs e)
        {
            Text = ConnectionManager.TitleLogin;
            BaseForms.LoadIconForm(this);
            BaseForms.LoadImagePic(picTop, "bannertop.bmp");

            tpMsg.ToolTipIcon = ToolTipIcon.Info;
            tpMsg.ToolTipTitle = "Información de Ayuda";
            tpMsg.ShowAlways = true;

            // Combo positions match CnnSettings.option positions, which the change handler relies
            // on when it indexes the option list.
            cboListTypeConecction.Items.Clear();
            int index = -1;
            foreach (t_option o in ConnectionManager.CnnSettings.option)
            {
                PrepareEntrys(o);
                cboListTypeConecction.Items.Add(o.caption);
                // Each default option overwrites index, so the last one marked default wins: with
                // A(default), B, C(default) the index is 2. With none marked, the first option is
                // used.
                if (o.@default == true)
                {
                    index = cboListTypeConecction.Items.Count - 1;
                }
            }
            if (index < 0 && cboListTypeConecction.Items.Count > 0) index = 0;
            cboListTypeConecction.SelectedIndex = index;
            // Overwrites the TitleLogin text set at the top of this method.
            this.Text = ConnectionManager.CnnSettings.application + " [Inicio de sesión]";

            // With no options the input layout and banner are hidden and only the red notice label
            // is shown.
            if (cboListTypeConecction.Items.Count < 1)
            {
                this.tlpContenedor.Visible = false;
                this.label7.Visible = true;
                this.picTop.Visible = false;
            }

            // Automatic login: with exactly one option and a proposed user id, OK is pressed in
            // code. The selection above has already set cnnOption, which btnOk_Click needs.
            if(cboListTypeConecction.Items.Count == 1 && !string.IsNullOrWhiteSpace(ConnectionManager.proposeUserId))
                this.btnOk_Click(this, new EventArgs());
        }

        /// <summary>
        /// Resets the attempt count and all fields, then rebuilds the controls for the newly
        /// selected option; any exception is shown in a message box instead of leaving the handler.
        /// </summary>
        private void cboListTypeConecction_SelectedIndexChanged(object sender, EventArgs e)
        {
            Attempt = 0;
            CleanText();
            currentID = "";
            
            try
            {
                tpMsg.RemoveAll();
                tpMsg.SetToolTip(cboListTypeConecction, "Listado de Tipos de Conexión");

                t_option o = ConnectionManager.CnnSettings.option[cboListTypeConecction.SelectedIndex];
                // Only db options show the saved-connections combo, filled from Storage for this
                // application; other types empty and hide it.
                if (o.type == cnn_type.db)
                {
                    ListarConexiones(ConnectionManager.CnnSettings.application);
                    CtrlCnns(true, true);
                }
                else
                {
                    cboConetions.Items.Clear();
                    CtrlCnns(false, false);
                }
                // Must precede CtrlEntrys, because CtrlUserPwd, CtrlServer and CtrlAccount read
                // their default values from ConnectionManager.cnnOption.
                ConnectionManager.cnnOption = o;
                CtrlEntrys(o);

                // For application "App" and option id "web" the key becomes "App.web".
                currentID = ConnectionManager.CnnSettings.application + '.' + o.id;
                CredentialByID();
                Application.DoEvents();
            }
            catch (Exception ex)
            {
                MessageBox.Show(ex.Message);
            }
        }

        /// <summary>
        /// The proposed credential goes first in the combo, carrying friendlyName so
        /// Credential.ToString shows the name. Each stored credential whose optionID equals
        /// currentID is added and also written into the text boxes, so the last match supplies the
        /// shown values. Proposed values then override the text: the name if one exists, otherwise
        /// the id. btnOk_Click maps the shown name back to proposeUserId.
        /// </summary>
        private void CredentialByID()
        {
            this.txtUser.Items.Clear();
            if (ConnectionManager.Credentials == null) return;
            if (string.IsNullOrWhiteSpace(this.currentID)) return;
            if (!string.IsNullOrWhiteSpace(ConnectionManager.proposeUserName))
            {
                Credential cred = new Credential();
                cred.friendlyName = ConnectionManager.proposeUserName;
                cred.userID = ConnectionManager.proposeUserId;
                cred.userPwd = ConnectionManager.proposeUserPwd;
                this.txtUser.Items.Add(cred);
            }
            foreach (Credential credencial in ConnectionManager.Credentials)
            {
                if(credencial.optionID == this.currentID)
                {
                    this.txtUser.Items.Add(credencial);
                    this.txtUser.Text = credencial.userID;
                    this.txtPwd.Text = credencial.userPwd;
                }
            }

            if (!string.IsNullOrWhiteSpace(ConnectionManager.proposeUserId))
            {
                if (!string.IsNullOrWhiteSpace(ConnectionManager.proposeUserName))
                    this.txtUser.Text = ConnectionManager.proposeUserName;
                else
                    this.txtUser.Text = ConnectionManager.proposeUserId;
                this.txtPwd.Text = ConnectionManager.proposeUserPwd;
            }
        }

        /// <summary>
        /// Leaves the credential list unchanged when the user box still shows the proposed name.
        /// Otherwise only the first credential with this optionID is updated in place; if none
        /// matches, a new one is appended.
        /// </summary>
        private void SaveCredentiales()
        {
            if (ConnectionManager.Credentials == null) return;
            if (string.IsNullOrWhiteSpace(this.currentID)) return;

            if (!string.IsNullOrWhiteSpace(ConnectionManager.proposeUserName) && ConnectionManager.proposeUserName == this.txtUser.Text)
                return;

            foreach (Credential credencial in ConnectionManager.Credentials)
            {
                if (credencial.optionID == this.currentID)
                {
                    credencial.userID = this.txtUser.Text;
                    credencial.userPwd = this.txtPwd.Text;
                    return;
                }
            }
            Credential newCredential = new Credential();
            newCredential.optionID = this.currentID;
            newCredential.userID = this.txtUser.Text;
            newCredential.userPwd = this.txtPwd.Text;
            ConnectionManager.Credentials.Add(newCredential);
        }

        /// <summary>
        /// Keeps the form disabled with a wait cursor while connecting and restores both on success
        /// and failure. Only success sets DialogResult, so a failed connect leaves the dialog open
        /// for another try.
        /// </summary>
        private void btnOk_Click(object sender, EventArgs e)
        {
            if (!ValidateText()) return;
            this.Enabled = false;
            this.Cursor = Cursors.WaitCursor;
            try
            {
               
                // The option's assembly and class, when both are set, take precedence for either
                // type; otherwise db uses DirectServices and other types use RemoteServices, each
                // given ConnectionManager.ieIDriver.
                if (ConnectionManager.cnnOption.type == cnn_type.db)
                {
                    // For connection "Prod" and application "App" this is "Prod@App"; for other
                    // types account "acme" and server "srv" give "acme@srv".
                    qualifiedName = cboConetions.Text + "@" + ConnectionManager.CnnSettings.application;
                    if (!string.IsNullOrEmpty(ConnectionManager.cnnOption.assembly) && !string.IsNullOrEmpty(ConnectionManager.cnnOption.@class))
                    {
                        ConnectionManager.pServices = CreateServicesFromAssembly(ConnectionManager.cnnOption.assembly, ConnectionManager.cnnOption.@class);
                    }
                    else
                    {
                        ConnectionManager.pServices = new DirectServices(ConnectionManager.ieIDriver);
                    }
                }
                else
                {
                    qualifiedName = txtCuenta.Text + '@' + txtServer.Text;
                    if (!string.IsNullOrEmpty(ConnectionManager.cnnOption.assembly) && !string.IsNullOrEmpty(ConnectionManager.cnnOption.@class))
                    {
                        ConnectionManager.pServices = CreateServicesFromAssembly(ConnectionManager.cnnOption.assembly, ConnectionManager.cnnOption.@class);
                    }
                    else
                    {
                        ConnectionManager.pServices = new RemoteServices(ConnectionManager.ieIDriver);
                    }
                }
                ConnectionManager.pServices.UseHashMD5Unicode = ConnectionManager.cnnOption.uhash;
                // On the first attempt only, when a proposed id exists and the user box shows
                // exactly proposeUserName, the id is sent instead of the displayed name.
                if (this.Attempt == 0 && !string.IsNullOrWhiteSpace(ConnectionManager.proposeUserId) && this.txtUser.Text == ConnectionManager.proposeUserName)
                    ConnectionManager.pServices.Connect(qualifiedName, ConnectionManager.proposeUserId, this.txtPwd.Text);
                else
                    ConnectionManager.pServices.Connect(qualifiedName, this.txtUser.Text, this.txtPwd.Text);

                //Actualiza la variables de trabajo
                ConnectionManager.pServer = txtServer.Text;
                // Needs the connected services object, because getCNFromQN reads its DataSession.
                ConnectionManager.pAccount = this.getCNFromQN();
                ConnectionManager.pConnected = true;
                if (string.IsNullOrWhiteSpace(ConnectionManager.pServices.Account)) 
                    ConnectionManager.pServices.Account = ConnectionManager.Account;

                // Repeats the test used for Connect so the recorded user id is the one that was
                // actually sent.
                if (this.Attempt == 0 && !string.IsNullOrWhiteSpace(ConnectionManager.proposeUserId) && this.txtUser.Text == ConnectionManager.proposeUserName )
                    ConnectionManager.resultUserId = ConnectionManager.proposeUserId;
                else
                    ConnectionManager.resultUserId = this.txtUser.Text;
                ConnectionManager.resultUserPwd = this.txtPwd.Text;
                ConnectionManager.pUser = ConnectionManager.resultUserId;
                ConnectionManager.resultOptionId = ConnectionManager.cnnOption.id;

                SaveCredentiales();
            }
            catch (Exception ex)
            {
                // If the proposed identity just failed, both boxes are cleared; the incremented
                // Attempt also stops the substitution from being tried again.
                if(this.Attempt == 0 && !string.IsNullOrWhiteSpace(ConnectionManager.proposeUserId) && this.txtUser.Text == ConnectionManager.proposeUserName)
                {
                    this.txtUser.Text = "";
                    this.txtPwd.Text = "";
                }
                this.Attempt++;
                ConnectionManager.pConnected = false;
                this.Enabled = true;
                this.Cursor = Cursors.Default;
                MessageBox.Show(ex.Message, ConnectionManager.TitleMessageBox);
                return;
            }
            this.Enabled = true;
            this.Cursor = Cursors.Default;
            // Setting DialogResult closes the form when it is shown modally.
            DialogResult = DialogResult.OK;
        }

        private string getCNFromQN()
        {
            if (!ConnectionManager.pServices.DataSession.ContainsKey("qname"))
                return this.txtCuenta.Text;
            string QN = ConnectionManager.pServices.DataSession["qname"];
            if (string.IsNullOrWhiteSpace(QN)) 
                return this.txtCuenta.Text;
            if (QN.IndexOf('@') == 0)
            {
                if (string.IsNullOrWhiteSpace(this.txtCuenta.Text))
                    return "Default";
            
                return this.txtCuenta.Text;
            }
            if (QN.IndexOf('@') > 0)
                return QN.Split('@')[0];
            return this.txtCuenta.Text;
        }

        #endregion

        #region // Helpers requerimiento de l Adapter

        /// <summary>
        /// Directory of the running process's executable file.
        /// </summary>
        string GetPathAppMain()
        {
            return Path.GetDirectoryName(Process.GetCurrentProcess().MainModule.FileName);
        }

        /// <summary>
        /// Directory that WinForms reports as the application start-up path; used as the last place
        /// to look for a services assembly.
        /// </summary>
        string GetPathAppLocal()
        {
            return Application.StartupPath;
        }

        /// <summary>
        /// Looks for the assembly as given if rooted, else beside the process executable, then
        /// beside Application.StartupPath, and throws if no file exists. The class must implement
        /// IServices and have a constructor taking the driver argument. An unknown class name makes
        /// GetType return null and CreateInstance throw, which reaches btnOk_Click's catch.
        /// </summary>
        IServices CreateServicesFromAssembly(string sAssembly, string sClass)
        {
            string assemblyFile = (Path.IsPathRooted(sAssembly)) ? sAssembly : Path.Combine(GetPathAppMain(), sAssembly);
            if (!File.Exists(assemblyFile))
            {
                assemblyFile = Path.Combine(GetPathAppMain(), sAssembly);
                if (!File.Exists(assemblyFile))
                {
                    assemblyFile = Path.Combine(GetPathAppLocal(), sAssembly);
                    if (!File.Exists(assemblyFile)) throw new Exception("El ensamblado '" + sAssembly + "' no existe");
                }
            }
            // Cargo la librería del caso
            Assembly asm = Assembly.LoadFile(assemblyFile);
            // load the class by name
            Type t = asm.GetType(sClass);
            return (IServices)Activator.CreateInstance(t, ConnectionManager.ieIDriver);
        }

        #endregion

        #region // Métodos IHM

        /// <summary>
        /// Fills the combo with the stored connection names, then sets its text to the stored
        /// default name. ValidaDB rejects the form if no item ends up selected.
        /// </summary>
        private void ListarConexiones(string AppName)
        {
            IList<string> lconx = Storage.Connections(AppName);
            cboConetions.Items.Clear();
            foreach(string cnx in lconx)
            {
                cboConetions.Items.Add(cnx);
            }
            cboConetions.Text = Storage.GetDefaultConnectionName(AppName);
        }

        /// <summary>
        /// An option without entries gets one enabled, visible user/password entry; existing
        /// entries get null caption and message turned into empty strings.
        /// </summary>
        private void PrepareEntrys(t_option opt)
        {
            if(opt.entry.Count == 0)
            {
                t_entry e = new t_entry();
                e.field = entry_type.user_pwd;
                e.enabled = true;
                e.visible = true;
                e.caption = "Usuario y Contraseña";
                e.message = "Corresponde a los valores necesarios para iniciar sesión en la aplicación";
                opt.entry.Add(e);
            }
            else
            {
                foreach (t_entry e in opt.entry)
                {
                    e.caption = e.caption ?? "";
                    e.message = e.message ?? "";
                }
            }
        }

        /// <summary>
        /// Entries are applied in list order. An entry with an unrecognized field hides all three
        /// groups, including any group an earlier entry had just shown.
        /// </summary>
        private void CtrlEntrys(t_option opt)
        {
            foreach (t_entry e in opt.entry)
            {
                switch (e.field)
                {
                    case entry_type.user_pwd:
                        CtrlUserPwd(e.enabled, e.visible, e.caption, e.message, opt.caption);
                        break;
                    case entry_type.server:
                        CtrlServer(e.enabled, e.visible, e.caption, e.message, opt.caption);
                        break;
                    case entry_type.account:
                        CtrlAccount(e.enabled, e.visible, e.caption, e.message, opt.caption);
                        break;
                    default:
                        CtrlUserPwd(false, false, "", "", "");
                        CtrlServer(false, false, "", "", "");
                        CtrlAccount(false, false, "", "", "");
                        break;
                }
            }
        }

        /// <summary>
        /// Shows or hides the saved-connections label and combo together.
        /// </summary>
        private void CtrlCnns(bool Habilitar = true, bool Mostrar = true)
        {
            tpMsg.SetToolTip(cboConetions, "Conexiones Relacionadas a la Aplicación");
            label1.Enabled = Habilitar;
            cboConetions.Enabled = Habilitar;
            label1.Visible = Mostrar;
            cboConetions.Visible = Mostrar;
        }

        /// <summary>
        /// Sets the group title and tooltips, then puts the option's userDefault into the user box.
        /// The tooltips are set only when a message exists.
        /// </summary>
        private void CtrlUserPwd(bool Habilitar = true, bool Mostrar = true, string Titulo = "", string Mensaje = "", string TitOp = "")
        {
            label6.Text = (!string.IsNullOrEmpty(Titulo)) ? Titulo : "";
            if (!string.IsNullOrEmpty(Mensaje))
            {
                tpMsg.SetToolTip(gpUserPwd, Mensaje);
                tpMsg.SetToolTip(txtUser, "Nombre del usuario relacionada a la aplicación");
                tpMsg.SetToolTip(txtPwd, "Contraseña de acceso relacionado al nombre de usuario indicado");
            }
            if(ConnectionManager.cnnOption != null)
            {
                this.txtUser.Text = (string.IsNullOrEmpty(ConnectionManager.cnnOption.userDefault)) ? "" : ConnectionManager.cnnOption.userDefault;
            }  
            gpUserPwd.Enabled = Habilitar;
            label6.Enabled = Habilitar;
            gpUserPwd.Visible = Mostrar;
            label6.Visible = Mostrar;
        }

        /// <summary>
        /// Caption order: entry caption, else option caption, else "Servidor"; an empty entry
        /// caption with option caption "Web" gives "Web". The stored server value is URL-decoded
        /// before display.
        /// </summary>
        private void CtrlServer(bool Habilitar = true, bool Mostrar = true, string Titulo = "", string Mensaje = "", string TitOp = "")
        {
            label5.Text = (string.IsNullOrEmpty(Titulo)) ? (string.IsNullOrEmpty(TitOp)) ? "Servidor" : TitOp : Titulo;
            if (!string.IsNullOrEmpty(Mensaje))
            {
                tpMsg.SetToolTip(txtServer, Mensaje);
            }
            if (ConnectionManager.cnnOption != null)
            {
                this.txtServer.Text = (string.IsNullOrEmpty(ConnectionManager.cnnOption.server)) ? "" : System.Web.HttpUtility.UrlDecode(ConnectionManager.cnnOption.server);
            }
            label5.Enabled = Habilitar;
            txtServer.Enabled = Habilitar;
            label5.Visible = Mostrar;
            txtServer.Visible = Mostrar;
        }

        /// <summary>
        /// Same caption order as the server field, falling back to "Cuenta"; the account box takes
        /// the option's default account.
        /// </summary>
        private void CtrlAccount(bool Habilitar = true, bool Mostrar = true, string Titulo = "", string Mensaje = "", string TitOp = "")
        {
            label4.Text = (string.IsNullOrEmpty(Titulo)) ? (string.IsNullOrEmpty(TitOp)) ? "Cuenta" : TitOp : Titulo;
            if (!string.IsNullOrEmpty(Mensaje))
            {
                tpMsg.SetToolTip(txtCuenta, Mensaje);
            }
            if (ConnectionManager.cnnOption != null)
            {
                this.txtCuenta.Text = (string.IsNullOrEmpty(ConnectionManager.cnnOption.account)) ? "" : ConnectionManager.cnnOption.account;
            }
            label4.Enabled = Habilitar;
            txtCuenta.Enabled = Habilitar;
            label4.Visible = Mostrar;
            txtCuenta.Visible = Mostrar;
        }

        /// <summary>
        /// The Ctrl calls can refill the boxes from the previous cnnOption, so the text boxes are
        /// cleared only after them.
        /// </summary>
        private void CleanText()
        {
            CtrlCnns(false, false);
            CtrlUserPwd(false, false, "", "", "");
            CtrlServer(false, false, "", "", "");
            CtrlAccount(false, false, "", "", "");
            txtUser.Text = "";
            txtPwd.Text = "";
            txtServer.Text = "";
            txtCuenta.Text = "";
            label6.Text = "";
        }

        /// <summary>
        /// Routes to the check for the option's type; an unknown type shows a message and blocks
        /// the connect.
        /// </summary>
        private bool ValidateText()
        {
            switch(ConnectionManager.cnnOption.type)
            {
                case cnn_type.db:
                    return ValidaDB();
                case cnn_type.http:
                    return ValidaHttp();
                default:
                    MessageBox.Show("Tipo de conexión desconocida", ConnectionManager.TitleMessageBox);
                    return false;
            }
        }

        /// <summary>
        /// Checks only the visible server, account and user fields, in that order, focusing the
        /// first empty one. The password is never required.
        /// </summary>
        private bool ValidaHttp()
        {
            if (txtServer.Visible == true && txtServer.Text.Trim() == "")
            {
                MessageBox.Show("Es necesario indique el NOMBRE, URL o IP del servidor al que se desea conectar", ConnectionManager.TitleMessageBox);
                txtServer.Focus();
                return false;
            }
            if (txtCuenta.Visible == true && txtCuenta.Text.Trim() == "")
            {
                MessageBox.Show("Es necesario indique el Nombre del CUENTA relacionada a la conexión", ConnectionManager.TitleMessageBox);
                txtCuenta.Focus();
                return false;
            }
            if (gpUserPwd.Visible == true && txtUser.Text.Trim() == "")
            {
                MessageBox.Show("Es necesario indique el Nombre del USUARIO relacionado a la conexión", ConnectionManager.TitleMessageBox);
                txtUser.Focus();
                return false;
            }
            return true;
        }

        /// <summary>
        /// Requires a selected option and, when the connections combo is visible, a selected
        /// connection, then applies the shared field checks.
        /// </summary>
        private bool ValidaDB()
        {
            if(cboListTypeConecction.SelectedIndex == -1)
            {
                MessageBox.Show("Es necesario seleccione un TIPO DE CONEXIÓN", ConnectionManager.TitleMessageBox);
                cboListTypeConecction.Focus();
                return false;
            }
            if(cboConetions.Visible == true && cboConetions.SelectedIndex == -1)
            {
                MessageBox.Show("Es necesario seleccione una CONEXIÓN de la lista", ConnectionManager.TitleMessageBox);
                cboConetions.Focus();
                return false;
            }
            return ValidaHttp();
        }

        #endregion

        private void tlpContenedor_Resize(object sender, EventArgs e)
        {
        }

        /// <summary>
        /// Choosing a stored credential copies its password and resets Attempt, so the proposed-id
        /// swap can apply again.
        /// </summary>
        private void txtUser_SelectedIndexChanged(object sender, EventArgs e)
        {
            if (txtUser.SelectedItem == null) return;
            Credential credencial = (Credential)txtUser.SelectedItem;
            this.Attempt = 0;
            txtPwd.Text = credencial.userPwd;
        }

        /// <summary>
        /// Disposes the components container when present, then the form itself.
        /// </summary>
        protected override void Dispose(bool disposing)
        {
            if (disposing && (components != null))
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        /// <summary>
        /// The single-column table holds the option combo at row 0, the connections label and combo
        /// at rows 1-2, server at 3-4, account at 5-6, the user/password title at 7, the
        /// user/password panel at 8 and the buttons at 10. Cancel closes the form through its
        /// DialogResult without connecting. The notice label starts hidden.
        /// </summary>
        private void InitializeComponent()
        {
            this.tlpContenedor = new System.Windows.Forms.TableLayoutPanel();
            this.pnlBtns = new System.Windows.Forms.Panel();
            this.btnOk = new System.Windows.Forms.Button();
            this.btnCancel = new System.Windows.Forms.Button();
            this.label6 = new System.Windows.Forms.Label();
            this.gpUserPwd = new System.Windows.Forms.Panel();
            this.txtPwd = new System.Windows.Forms.TextBox();
            this.label2 = new System.Windows.Forms.Label();
            this.txtUser = new System.Windows.Forms.ComboBox();
            this.label3 = new System.Windows.Forms.Label();
            this.cboListTypeConecction = new System.Windows.Forms.ComboBox();
            this.txtCuenta = new System.Windows.Forms.TextBox();
            this.cboConetions = new System.Windows.Forms.ComboBox();
            this.label4 = new System.Windows.Forms.Label();
            this.label1 = new System.Windows.Forms.Label();
            this.txtServer = new System.Windows.Forms.TextBox();
            this.label5 = new System.Windows.Forms.Label();
            this.picTop = new System.Windows.Forms.PictureBox();
            this.panel1 = new System.Windows.Forms.Panel();
            this.label7 = new System.Windows.Forms.Label();
            this.tlpContenedor.SuspendLayout();
            this.pnlBtns.SuspendLayout();
            this.gpUserPwd.SuspendLayout();
            ((System.ComponentModel.ISupportInitialize)(this.picTop)).BeginInit();
            this.SuspendLayout();
            // 
            // tlpContenedor
            // 
            this.tlpContenedor.AutoSize = true;
            this.tlpContenedor.BackColor = System.Drawing.SystemColors.ButtonHighlight;
            this.tlpContenedor.ColumnCount = 1;
            this.tlpContenedor.ColumnStyles.Add(new System.Windows.Forms.ColumnStyle());
            this.tlpContenedor.Controls.Add(this.pnlBtns, 0, 10);
            this.tlpContenedor.Controls.Add(this.label6, 0, 7);
            this.tlpContenedor.Controls.Add(this.gpUserPwd, 0, 8);
            this.tlpContenedor.Controls.Add(this.cboListTypeConecction, 0, 0);
            this.tlpContenedor.Controls.Add(this.txtCuenta, 0, 6);
            this.tlpContenedor.Controls.Add(this.cboConetions, 0, 2);
            this.tlpContenedor.Controls.Add(this.label4, 0, 5);
            this.tlpContenedor.Controls.Add(this.label1, 0, 1);
            this.tlpContenedor.Controls.Add(this.txtServer, 0, 4);
            this.tlpContenedor.Controls.Add(this.label5, 0, 3);
            this.tlpContenedor.Location = new System.Drawing.Point(24, 122);
            this.tlpContenedor.Name = "tlpContenedor";
            this.tlpContenedor.RowCount = 11;
            this.tlpContenedor.RowStyles.Add(new System.Windows.Forms.RowStyle());
            this.tlpContenedor.RowStyles.Add(new System.Windows.Forms.RowStyle());
            this.tlpContenedor.RowStyles.Add(new System.Windows.Forms.RowStyle());
            this.tlpContenedor.RowStyles.Add(new System.Windows.Forms.RowStyle());
            this.tlpContenedor.RowStyles.Add(new System.Windows.Forms.RowStyle());
            this.tlpContenedor.RowStyles.Add(new System.Windows.Forms.RowStyle());
            this.tlpContenedor.RowStyles.Add(new System.Windows.Forms.RowStyle());
            this.tlpContenedor.RowStyles.Add(new System.Windows.Forms.RowStyle());
            this.tlpContenedor.RowStyles.Add(new System.Windows.Forms.RowStyle());
            this.tlpContenedor.RowStyles.Add(new System.Windows.Forms.RowStyle());
            this.tlpContenedor.RowStyles.Add(new System.Windows.Forms.RowStyle());
            this.tlpContenedor.RowStyles.Add(new System.Windows.Forms.RowStyle(System.Windows.Forms.SizeType.Absolute, 20F));
            this.tlpContenedor.Size = new System.Drawing.Size(348, 308);
            this.tlpContenedor.TabIndex = 9;
            this.tlpContenedor.Resize += new System.EventHandler(this.tlpContenedor_Resize);
            // 
            // pnlBtns
            // 
            this.pnlBtns.Controls.Add(this.btnOk);
            this.pnlBtns.Controls.Add(this.btnCancel);
            this.pnlBtns.Location = new System.Drawing.Point(3, 245);
            this.pnlBtns.Name = "pnlBtns";
            this.pnlBtns.Size = new System.Drawing.Size(334, 47);
            this.pnlBtns.TabIndex = 12;
            // 
            // btnOk
            // 
            this.btnOk.Location = new System.Drawing.Point(90, 14);
            this.btnOk.Name = "btnOk";
            this.btnOk.Size = new System.Drawing.Size(77, 27);
            this.btnOk.TabIndex = 0;
            this.btnOk.Text = "&Aceptar";
            this.btnOk.UseVisualStyleBackColor = true;
            this.btnOk.Click += new System.EventHandler(this.btnOk_Click);
            // 
            // btnCancel
            // 
            this.btnCancel.DialogResult = System.Windows.Forms.DialogResult.Cancel;
            this.btnCancel.Font = new System.Drawing.Font("Microsoft Sans Serif", 8.25F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
            this.btnCancel.ForeColor = System.Drawing.SystemColors.ControlText;
            this.btnCancel.Location = new System.Drawing.Point(173, 14);
            this.btnCancel.Name = "btnCancel";
            this.btnCancel.Size = new System.Drawing.Size(77, 27);
            this.btnCancel.TabIndex = 1;
            this.btnCancel.Text = "&Cancelar";
            this.btnCancel.UseVisualStyleBackColor = true;
            // 
            // label6
            // 
            this.label6.AutoSize = true;
            this.label6.Location = new System.Drawing.Point(3, 145);
            this.label6.Name = "label6";
            this.label6.Size = new System.Drawing.Size(0, 13);
            this.label6.TabIndex = 10;
            // 
            // gpUserPwd
            // 
            this.gpUserPwd.AutoSize = true;
            this.gpUserPwd.Controls.Add(this.txtPwd);
            this.gpUserPwd.Controls.Add(this.label2);
            this.gpUserPwd.Controls.Add(this.txtUser);
            this.gpUserPwd.Controls.Add(this.label3);
            this.gpUserPwd.Location = new System.Drawing.Point(3, 161);
            this.gpUserPwd.Name = "gpUserPwd";
            this.gpUserPwd.Size = new System.Drawing.Size(334, 78);
            this.gpUserPwd.TabIndex = 4;
            // 
            // txtPwd
            // 
            this.txtPwd.Location = new System.Drawing.Point(3, 55);
            this.txtPwd.Name = "txtPwd";
            this.txtPwd.PasswordChar = '*';
            this.txtPwd.Size = new System.Drawing.Size(328, 20);
            this.txtPwd.TabIndex = 1;            
            // 
            // label2
            // 
            this.label2.AutoSize = true;
            this.label2.Location = new System.Drawing.Point(3, 0);
            this.label2.Name = "label2";
            this.label2.Size = new System.Drawing.Size(46, 13);
            this.label2.TabIndex = 0;
            this.label2.Text = "Usuario:";            
            // 
            // txtUser
            // 
            this.txtUser.Location = new System.Drawing.Point(3, 16);
            this.txtUser.Name = "txtUser";
            this.txtUser.Size = new System.Drawing.Size(328, 21);
            this.txtUser.TabIndex = 0;
            this.txtUser.SelectedIndexChanged += new System.EventHandler(this.txtUser_SelectedIndexChanged);
            // 
            // label3
            // 
            this.label3.AutoSize = true;
            this.label3.Location = new System.Drawing.Point(3, 39);
            this.label3.Name = "label3";
            this.label3.Size = new System.Drawing.Size(64, 13);
            this.label3.TabIndex = 1;
            this.label3.Text = "Contraseña:";            
            // 
            // cboListTypeConecction
            // 
            this.cboListTypeConecction.DropDownStyle = System.Windows.Forms.ComboBoxStyle.DropDownList;
            this.cboListTypeConecction.FormattingEnabled = true;
            this.cboListTypeConecction.Location = new System.Drawing.Point(3, 3);
            this.cboListTypeConecction.Name = "cboListTypeConecction";
            this.cboListTypeConecction.Size = new System.Drawing.Size(331, 21);
            this.cboListTypeConecction.TabIndex = 0;
            this.cboListTypeConecction.SelectedIndexChanged += new System.EventHandler(this.cboListTypeConecction_SelectedIndexChanged);
            // 
            // txtCuenta
            // 
            this.txtCuenta.Location = new System.Drawing.Point(3, 122);
            this.txtCuenta.Name = "txtCuenta";
            this.txtCuenta.Size = new System.Drawing.Size(331, 20);
            this.txtCuenta.TabIndex = 3;
            // 
            // cboConetions
            // 
            this.cboConetions.DropDownStyle = System.Windows.Forms.ComboBoxStyle.DropDownList;
            this.cboConetions.FormattingEnabled = true;
            this.cboConetions.Location = new System.Drawing.Point(3, 43);
            this.cboConetions.Name = "cboConetions";
            this.cboConetions.Size = new System.Drawing.Size(331, 21);
            this.cboConetions.TabIndex = 1;
            // 
            // label4
            // 
            this.label4.AutoSize = true;
            this.label4.Location = new System.Drawing.Point(3, 106);
            this.label4.Name = "label4";
            this.label4.Size = new System.Drawing.Size(44, 13);
            this.label4.TabIndex = 7;
            this.label4.Text = "Cuenta:";            
            // 
            // label1
            // 
            this.label1.AutoSize = true;
            this.label1.Location = new System.Drawing.Point(3, 27);
            this.label1.Name = "label1";
            this.label1.Size = new System.Drawing.Size(0, 13);
            this.label1.TabIndex = 1;            
            // 
            // txtServer
            // 
            this.txtServer.Location = new System.Drawing.Point(3, 83);
            this.txtServer.Name = "txtServer";
            this.txtServer.Size = new System.Drawing.Size(331, 20);
            this.txtServer.TabIndex = 2;
            // 
            // label5
            // 
            this.label5.AutoSize = true;
            this.label5.Location = new System.Drawing.Point(3, 67);
            this.label5.Name = "label5";
            this.label5.Size = new System.Drawing.Size(49, 13);
            this.label5.TabIndex = 5;
            this.label5.Text = "Servidor:";            
            // 
            // picTop
            // 
            this.picTop.BackColor = System.Drawing.Color.White;
            this.picTop.BackgroundImage = global::talnoza.Login.Properties.Resources.login1;
            this.picTop.BackgroundImageLayout = System.Windows.Forms.ImageLayout.None;
            this.picTop.Dock = System.Windows.Forms.DockStyle.Top;
            this.picTop.Location = new System.Drawing.Point(0, 0);
            this.picTop.Name = "picTop";
            this.picTop.Size = new System.Drawing.Size(396, 107);
            this.picTop.SizeMode = System.Windows.Forms.PictureBoxSizeMode.StretchImage;
            this.picTop.TabIndex = 10;
            this.picTop.TabStop = false;
            // 
            // panel1
            // 
            this.panel1.BackColor = System.Drawing.Color.White;
            this.panel1.Location = new System.Drawing.Point(24, 98);
            this.panel1.Name = "panel1";
            this.panel1.Size = new System.Drawing.Size(348, 95);
            this.panel1.TabIndex = 11;
            // 
            // label7
            // 
            this.label7.BackColor = System.Drawing.Color.FromArgb(((int)(((byte)(192)))), ((int)(((byte)(0)))), ((int)(((byte)(0)))));
            this.label7.Font = new System.Drawing.Font("Microsoft Sans Serif", 10F, System.Drawing.FontStyle.Bold, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
            this.label7.ForeColor = System.Drawing.Color.White;
            this.label7.Location = new System.Drawing.Point(0, 184);
            this.label7.Name = "label7";
            this.label7.Size = new System.Drawing.Size(396, 57);
            this.label7.TabIndex = 12;
            this.label7.Text = "No hay opciones de conexión disponibles";
            this.label7.TextAlign = System.Drawing.ContentAlignment.MiddleCenter;
            this.label7.Visible = false;
            // 
            // Login
            // 
            this.AutoScaleDimensions = new System.Drawing.SizeF(6F, 13F);
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
            this.BackColor = System.Drawing.Color.White;
            this.ClientSize = new System.Drawing.Size(396, 421);
            this.Controls.Add(this.label7);
            this.Controls.Add(this.tlpContenedor);
            this.Controls.Add(this.picTop);
            this.Controls.Add(this.panel1);
            this.Font = new System.Drawing.Font("Microsoft Sans Serif", 8.25F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
            this.ForeColor = System.Drawing.SystemColors.ControlText;
            this.FormBorderStyle = System.Windows.Forms.FormBorderStyle.FixedToolWindow;
            this.MaximizeBox = false;
            this.MinimizeBox = false;
            this.Name = "Login";
            this.StartPosition = System.Windows.Forms.FormStartPosition.CenterScreen;
            this.Text = "Inicio de Sesión";
            this.Load += new System.EventHandler(this.Login_Load);
            this.tlpContenedor.ResumeLayout(false);
            this.tlpContenedor.PerformLayout();
            this.pnlBtns.ResumeLayout(false);
            this.gpUserPwd.ResumeLayout(false);
            this.gpUserPwd.PerformLayout();
            ((System.ComponentModel.ISupportInitialize)(this.picTop)).EndInit();
            this.ResumeLayout(false);
            this.PerformLayout();
        }
    }

    /// <summary>
    /// Remembered login values for one connection option; the user combo lists these objects and
    /// shows them through ToString.
    /// </summary>
    [Serializable]
    public class Credential
    {
        /// <summary>
        /// Holds the same "application.optionId" form as Login.currentID.
        /// </summary>
        public string optionID { get; set; }
        public string userID { get; set; }
        public string userPwd { get; set; }
        public string suboptionID { get; set; }
        /// <summary>
        /// Set only on the proposed credential built in CredentialByID.
        /// </summary>
        public string friendlyName { get; set; }

        /// <summary>
        /// Returns friendlyName when it is not blank, otherwise userID.
        /// </summary>
        public override string ToString()
        {
            if (!string.IsNullOrWhiteSpace(friendlyName)) return friendlyName;
            return userID;
        }
    }
}
