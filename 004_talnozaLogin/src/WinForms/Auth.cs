/*
 * Dialog in which a second user authorizes one permission for the current operation. On OK it
 * first validates that user's credentials through a named query, then confirms they hold
 * IdPermission. Next it records a temporary permission row, and only then publishes the new code
 * in ConnectionManager.pCodeBurn. The caller sets IdPermission before showing the form and reads
 * pCodeBurn after it closes with OK.
 */
using System;
using System.ComponentModel;
using System.Drawing;
using System.Windows.Forms;
using talnoza.Data.DataAccess;
using talnoza.Services;

namespace talnoza.Login.WinForms
{
    /// <summary>
    /// Solicitud de autorización: otro usuario, con el permiso requerido, escribe su usuario y
    /// contraseña; se registra un permiso temporal cuyo código queda en ConnectionManager.CodeBurn.
    /// </summary>
    public class Auth : Form
    {
        private IContainer components = null;
        private PictureBox picTop;
        private Label lblMensaje;
        private Label lblUser;
        private TextBox txtUser;
        private Label lblPwd;
        private TextBox txtPwd;
        private Button btnOk;
        private Button btnCancel;

        /// <summary>
        /// Identificador del permiso que se solicita.
        /// </summary>
        public string IdPermission { get; set; }

        public Auth()
        {
            InitializeComponent();
        }

        private void Auth_Load(object sender, EventArgs e)
        {
            Text = ConnectionManager.TitleAuth;
            BaseForms.LoadIconForm(this);
            BaseForms.LoadImagePic(picTop, "bannertop.bmp");
            // Cleared on every load, so a cancel or any failed attempt leaves the code empty.
            ConnectionManager.pCodeBurn = "";
            lblMensaje.Text = msgConst.BoxAuthDefault + Environment.NewLine + "Permiso: " + IdPermission;
        }

        private void btnOk_Click(object sender, EventArgs e)
        {
            if (txtUser.Text.Trim() == "")
            {
                MessageBox.Show(msgConst.BoxUserAuth, ConnectionManager.TitleMessageBox);
                txtUser.Focus();
                return;
            }

            try
            {
                // A missing service throws into the catch below, which reports it like any other
                // failure.
                IServices svc = ConnectionManager.Services;
                if (svc == null)
                    throw new Exception(errConst.ConnectFalse);

                Parameters p = new Parameters();
                p.add("usuario", txtUser.Text.Trim());
                // Only the MD5 of the password is sent. The service's UseHashMD5Unicode flag is
                // passed along to pick the hashing variant it expects.
                p.add("pwd", InfoPassword.GetMD5(txtPwd.Text, svc.UseHashMD5Unicode));
                // A null scalar means no user matched that name and password hash.
                if (svc.Get(Consultas.AutorizaUsuario, p, ResultType.scalar) == null)
                    throw new Exception("Usuario o contraseña incorrectos");

                if (!svc.CheckPermission(txtUser.Text.Trim(), IdPermission))
                    throw new Exception("El usuario '" + txtUser.Text.Trim() + "' no tiene asignado el permiso solicitado");

                // Two distinct GUIDs are created: one identifies the new row, the other is the
                // code handed back to the caller.
                string code = Consultas.NuevoGuid();
                p = new Parameters();
                p.add("guid", Consultas.NuevoGuid());
                p.add("codigo", code);
                p.add("permiso", IdPermission);
                p.add("autoriza", txtUser.Text.Trim());
                ActionResult r = svc.Put(Consultas.PermisoTemporalAgregar, p);
                if (!r.Success)
                    throw new Exception(r.Message);

                // Assigned only after Put reports success, so pCodeBurn never holds a code that
                // was not stored.
                ConnectionManager.pCodeBurn = code;
            }
            catch (Exception ex)
            {
                // Clearing the password and returning keeps the dialog open for another try.
                txtPwd.Text = "";
                MessageBox.Show(ex.Message, ConnectionManager.TitleMessageBox);
                return;
            }

            MessageBox.Show(msgConst.MessageAddTempPermission, ConnectionManager.TitleMessageBox);
            DialogResult = DialogResult.OK;
        }

        protected override void Dispose(bool disposing)
        {
            if (disposing && (components != null))
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        private void InitializeComponent()
        {
            this.picTop = new System.Windows.Forms.PictureBox();
            this.lblMensaje = new System.Windows.Forms.Label();
            this.lblUser = new System.Windows.Forms.Label();
            this.txtUser = new System.Windows.Forms.TextBox();
            this.lblPwd = new System.Windows.Forms.Label();
            this.txtPwd = new System.Windows.Forms.TextBox();
            this.btnOk = new System.Windows.Forms.Button();
            this.btnCancel = new System.Windows.Forms.Button();
            ((System.ComponentModel.ISupportInitialize)(this.picTop)).BeginInit();
            this.SuspendLayout();
            // 
            // picTop
            // 
            this.picTop.BackColor = System.Drawing.Color.White;
            this.picTop.BackgroundImage = global::talnoza.Login.Properties.Resources.login1;
            this.picTop.BackgroundImageLayout = System.Windows.Forms.ImageLayout.None;
            this.picTop.Dock = System.Windows.Forms.DockStyle.Top;
            this.picTop.Location = new System.Drawing.Point(0, 0);
            this.picTop.Name = "picTop";
            this.picTop.Size = new System.Drawing.Size(360, 70);
            this.picTop.SizeMode = System.Windows.Forms.PictureBoxSizeMode.StretchImage;
            this.picTop.TabIndex = 0;
            this.picTop.TabStop = false;
            // 
            // lblMensaje
            // 
            this.lblMensaje.ForeColor = System.Drawing.Color.FromArgb(((int)(((byte)(192)))), ((int)(((byte)(0)))), ((int)(((byte)(0)))));
            this.lblMensaje.Location = new System.Drawing.Point(12, 78);
            this.lblMensaje.Name = "lblMensaje";
            this.lblMensaje.Size = new System.Drawing.Size(336, 48);
            this.lblMensaje.TabIndex = 1;
            // 
            // lblUser
            // 
            this.lblUser.AutoSize = true;
            this.lblUser.Location = new System.Drawing.Point(12, 132);
            this.lblUser.Name = "lblUser";
            this.lblUser.Size = new System.Drawing.Size(46, 13);
            this.lblUser.TabIndex = 2;
            this.lblUser.Text = "Usuario:";
            // 
            // txtUser
            // 
            this.txtUser.Location = new System.Drawing.Point(15, 148);
            this.txtUser.Name = "txtUser";
            this.txtUser.Size = new System.Drawing.Size(330, 20);
            this.txtUser.TabIndex = 0;
            // 
            // lblPwd
            // 
            this.lblPwd.AutoSize = true;
            this.lblPwd.Location = new System.Drawing.Point(12, 174);
            this.lblPwd.Name = "lblPwd";
            this.lblPwd.Size = new System.Drawing.Size(64, 13);
            this.lblPwd.TabIndex = 4;
            this.lblPwd.Text = "Contraseña:";
            // 
            // txtPwd
            // 
            this.txtPwd.Location = new System.Drawing.Point(15, 190);
            this.txtPwd.Name = "txtPwd";
            this.txtPwd.PasswordChar = '*';
            this.txtPwd.Size = new System.Drawing.Size(330, 20);
            this.txtPwd.TabIndex = 1;
            // 
            // btnOk
            // 
            this.btnOk.Location = new System.Drawing.Point(110, 224);
            this.btnOk.Name = "btnOk";
            this.btnOk.Size = new System.Drawing.Size(77, 27);
            this.btnOk.TabIndex = 2;
            this.btnOk.Text = "&Autorizar";
            this.btnOk.UseVisualStyleBackColor = true;
            this.btnOk.Click += new System.EventHandler(this.btnOk_Click);
            // 
            // btnCancel
            // 
            this.btnCancel.DialogResult = System.Windows.Forms.DialogResult.Cancel;
            this.btnCancel.Location = new System.Drawing.Point(193, 224);
            this.btnCancel.Name = "btnCancel";
            this.btnCancel.Size = new System.Drawing.Size(77, 27);
            this.btnCancel.TabIndex = 3;
            this.btnCancel.Text = "&Cancelar";
            this.btnCancel.UseVisualStyleBackColor = true;
            // 
            // Auth
            // 
            this.AcceptButton = this.btnOk;
            this.AutoScaleDimensions = new System.Drawing.SizeF(6F, 13F);
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
            this.BackColor = System.Drawing.Color.White;
            this.CancelButton = this.btnCancel;
            this.ClientSize = new System.Drawing.Size(360, 263);
            this.Controls.Add(this.btnCancel);
            this.Controls.Add(this.btnOk);
            this.Controls.Add(this.txtPwd);
            this.Controls.Add(this.lblPwd);
            this.Controls.Add(this.txtUser);
            this.Controls.Add(this.lblUser);
            this.Controls.Add(this.lblMensaje);
            this.Controls.Add(this.picTop);
            this.FormBorderStyle = System.Windows.Forms.FormBorderStyle.FixedToolWindow;
            this.MaximizeBox = false;
            this.MinimizeBox = false;
            this.Name = "Auth";
            this.StartPosition = System.Windows.Forms.FormStartPosition.CenterScreen;
            this.Text = "Autorizar Operación";
            this.Load += new System.EventHandler(this.Auth_Load);
            ((System.ComponentModel.ISupportInitialize)(this.picTop)).EndInit();
            this.ResumeLayout(false);
            this.PerformLayout();
        }
    }
}
