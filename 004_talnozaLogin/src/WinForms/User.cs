/*
 * Edits or creates a user together with that user's group memberships. LogicAccess.PkValue and
 * LogicAccess.Guid act as state shared with the caller. On load, a positive PkValue fills the id
 * and name fields and the guid from the stored row, and the group list is then filled. On OK, the
 * input is validated, the user row is updated or inserted, and the new key is read back into
 * PkValue. Memberships are then rewritten from the check boxes, and the guid is published before
 * the dialog closes with OK.
 */
using System;
using System.ComponentModel;
using System.Data;
using System.Windows.Forms;
using talnoza.Data.DataAccess;

namespace talnoza.Login.WinForms
{
    /// <summary>
    /// Alta o edición de un usuario y de los grupos a los que pertenece: LogicAccess.PkValue = 0 crea
    /// uno nuevo. La contraseña se guarda como MD5 (InfoPassword); al editar, vacía la conserva.
    /// </summary>
    public class User : Form
    {
        private IContainer components = null;
        private Label lblUserId;
        private TextBox txtUserId;
        private Label lblNombre;
        private TextBox txtNombre;
        private Label lblPwd;
        private TextBox txtPwd;
        private Label lblPwd2;
        private TextBox txtPwd2;
        private Label lblGrupos;
        private ListView lsvGrupos;
        private Button btnOk;
        private Button btnCancel;

        /// <summary>
        /// Holds the loaded user's sys_guid, or the guid generated for a new user; it becomes
        /// LogicAccess.Guid after a successful save.
        /// </summary>
        string guid = "";

        public User()
        {
            InitializeComponent();
        }

        private void User_Load(object sender, EventArgs e)
        {
            Text = ConnectionManager.TitleUser;
            BaseForms.LoadIconForm(this);

            try
            {
                // With a PkValue of zero the read is skipped and the form starts blank.
                if (LogicAccess.PkValue > 0)
                {
                    DataTable dt = Consultas.Tabla(Consultas.UsuarioLeer, Consultas.Params("pk", LogicAccess.PkValue));
                    // If no row comes back, the fields stay blank, but saving still takes the
                    // update branch because PkValue is positive.
                    if (dt.Rows.Count > 0)
                    {
                        guid = dt.Rows[0]["sys_guid"].ToString();
                        txtUserId.Text = dt.Rows[0]["UserID"].ToString();
                        txtNombre.Text = dt.Rows[0]["UserName"].ToString();
                    }
                }
                LogicAccess.LoadDataGroups(lsvGrupos);
            }
            catch (Exception ex)
            {
                MessageBox.Show(ex.Message, ConnectionManager.TitleMessageBox);
            }
        }

        private void btnOk_Click(object sender, EventArgs e)
        {
            // The user id is the only field required in every case; the name may be empty.
            if (txtUserId.Text.Trim() == "")
            {
                MessageBox.Show(msgConst.BoxUserPwd, ConnectionManager.TitleMessageBox);
                txtUserId.Focus();
                return;
            }
            // A password is mandatory only when creating a user.
            if (LogicAccess.PkValue == 0 && txtPwd.Text == "")
            {
                MessageBox.Show("Es necesario indique la CONTRASEÑA del usuario", ConnectionManager.TitleMessageBox);
                txtPwd.Focus();
                return;
            }
            // The two boxes are compared untrimmed, so two empty boxes pass this check.
            if (txtPwd.Text != txtPwd2.Text)
            {
                MessageBox.Show("La contraseña y su confirmación no coinciden", ConnectionManager.TitleMessageBox);
                txtPwd2.Focus();
                return;
            }

            try
            {
                // The hash is computed up front; the update branch uses it only when a new
                // password was typed.
                string pwd = InfoPassword.GetMD5(txtPwd.Text, ConnectionManager.pUseHashUnicode);
                // Both branches share these parameters: an update adds pk, and an insert adds guid
                // and pwd.
                Parameters p = Consultas.Params("usuario", txtUserId.Text.Trim(), "nombre", txtNombre.Text.Trim());
                if (LogicAccess.PkValue > 0)
                {
                    p.add("pk", LogicAccess.PkValue);
                    Consultas.Ejecutar(Consultas.UsuarioActualizar, p);
                    // On edit, an empty password box leaves the stored hash unchanged.
                    if (txtPwd.Text != "")
                        Consultas.Ejecutar(Consultas.UsuarioPassword, Consultas.Params("pwd", pwd, "pk", LogicAccess.PkValue));
                }
                else
                {
                    guid = Consultas.NuevoGuid();
                    p.add("guid", guid);
                    p.add("pwd", pwd);
                    Consultas.Ejecutar(Consultas.UsuarioAgregar, p);
                    // The new key is looked up by user id after the insert, so the membership rows
                    // below can reference it.
                    LogicAccess.PkValue = Convert.ToInt32(Consultas.Escalar(Consultas.UsuarioLlave,
                        Consultas.Params("usuario", txtUserId.Text.Trim())));
                }

                // Pertenencia a grupos: se quita de cada grupo y se agrega a los marcados.
                foreach (ListViewItem item in lsvGrupos.Items)
                {
                    // Removing the user from every listed group before re-adding the checked ones
                    // makes the check boxes the full membership. For example, with groups A, B and
                    // C and only B checked, three removals run, then one insert for B.
                    Consultas.Ejecutar(Consultas.MiembroQuitar, Consultas.Params("grupo", item.Name, "usuario", LogicAccess.PkValue));
                    if (item.Checked)
                        Consultas.Ejecutar(Consultas.MiembroAgregar, Consultas.Params("guid", Consultas.NuevoGuid(),
                            "grupo", item.Name, "usuario", LogicAccess.PkValue));
                }
                // Guid is published only after every write above has succeeded.
                LogicAccess.Guid = guid;
            }
            catch (Exception ex)
            {
                MessageBox.Show(ex.Message, ConnectionManager.TitleMessageBox);
                // Returning here keeps the dialog open so the user can retry or cancel.
                return;
            }
            // Setting DialogResult closes the modal dialog and returns OK to the caller.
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
            this.lblUserId = new System.Windows.Forms.Label();
            this.txtUserId = new System.Windows.Forms.TextBox();
            this.lblNombre = new System.Windows.Forms.Label();
            this.txtNombre = new System.Windows.Forms.TextBox();
            this.lblPwd = new System.Windows.Forms.Label();
            this.txtPwd = new System.Windows.Forms.TextBox();
            this.lblPwd2 = new System.Windows.Forms.Label();
            this.txtPwd2 = new System.Windows.Forms.TextBox();
            this.lblGrupos = new System.Windows.Forms.Label();
            this.lsvGrupos = new System.Windows.Forms.ListView();
            this.btnOk = new System.Windows.Forms.Button();
            this.btnCancel = new System.Windows.Forms.Button();
            this.SuspendLayout();
            // 
            // lblUserId
            // 
            this.lblUserId.AutoSize = true;
            this.lblUserId.Location = new System.Drawing.Point(12, 12);
            this.lblUserId.Name = "lblUserId";
            this.lblUserId.Size = new System.Drawing.Size(46, 13);
            this.lblUserId.TabIndex = 0;
            this.lblUserId.Text = "Usuario:";
            // 
            // txtUserId
            // 
            this.txtUserId.Location = new System.Drawing.Point(15, 28);
            this.txtUserId.MaxLength = 50;
            this.txtUserId.Name = "txtUserId";
            this.txtUserId.Size = new System.Drawing.Size(160, 20);
            this.txtUserId.TabIndex = 0;
            // 
            // lblNombre
            // 
            this.lblNombre.AutoSize = true;
            this.lblNombre.Location = new System.Drawing.Point(12, 54);
            this.lblNombre.Name = "lblNombre";
            this.lblNombre.Size = new System.Drawing.Size(47, 13);
            this.lblNombre.TabIndex = 2;
            this.lblNombre.Text = "Nombre:";
            // 
            // txtNombre
            // 
            this.txtNombre.Location = new System.Drawing.Point(15, 70);
            this.txtNombre.MaxLength = 200;
            this.txtNombre.Name = "txtNombre";
            this.txtNombre.Size = new System.Drawing.Size(330, 20);
            this.txtNombre.TabIndex = 1;
            // 
            // lblPwd
            // 
            this.lblPwd.AutoSize = true;
            this.lblPwd.Location = new System.Drawing.Point(12, 96);
            this.lblPwd.Name = "lblPwd";
            this.lblPwd.Size = new System.Drawing.Size(64, 13);
            this.lblPwd.TabIndex = 4;
            this.lblPwd.Text = "Contraseña:";
            // 
            // txtPwd
            // 
            this.txtPwd.Location = new System.Drawing.Point(15, 112);
            this.txtPwd.Name = "txtPwd";
            this.txtPwd.PasswordChar = '*';
            this.txtPwd.Size = new System.Drawing.Size(160, 20);
            this.txtPwd.TabIndex = 2;
            // 
            // lblPwd2
            // 
            this.lblPwd2.AutoSize = true;
            this.lblPwd2.Location = new System.Drawing.Point(182, 96);
            this.lblPwd2.Name = "lblPwd2";
            this.lblPwd2.Size = new System.Drawing.Size(71, 13);
            this.lblPwd2.TabIndex = 6;
            this.lblPwd2.Text = "Confirmación:";
            // 
            // txtPwd2
            // 
            this.txtPwd2.Location = new System.Drawing.Point(185, 112);
            this.txtPwd2.Name = "txtPwd2";
            this.txtPwd2.PasswordChar = '*';
            this.txtPwd2.Size = new System.Drawing.Size(160, 20);
            this.txtPwd2.TabIndex = 3;
            // 
            // lblGrupos
            // 
            this.lblGrupos.AutoSize = true;
            this.lblGrupos.Location = new System.Drawing.Point(12, 164);
            this.lblGrupos.Name = "lblGrupos";
            this.lblGrupos.Size = new System.Drawing.Size(44, 13);
            this.lblGrupos.TabIndex = 9;
            this.lblGrupos.Text = "Grupos:";
            // 
            // lsvGrupos
            // 
            this.lsvGrupos.CheckBoxes = true;
            this.lsvGrupos.Location = new System.Drawing.Point(15, 180);
            this.lsvGrupos.Name = "lsvGrupos";
            this.lsvGrupos.Size = new System.Drawing.Size(330, 110);
            this.lsvGrupos.TabIndex = 5;
            this.lsvGrupos.UseCompatibleStateImageBehavior = false;
            this.lsvGrupos.View = System.Windows.Forms.View.List;
            // 
            // btnOk
            // 
            this.btnOk.Location = new System.Drawing.Point(187, 302);
            this.btnOk.Name = "btnOk";
            this.btnOk.Size = new System.Drawing.Size(77, 27);
            this.btnOk.TabIndex = 6;
            this.btnOk.Text = "&Aceptar";
            this.btnOk.UseVisualStyleBackColor = true;
            this.btnOk.Click += new System.EventHandler(this.btnOk_Click);
            // 
            // btnCancel
            // 
            this.btnCancel.DialogResult = System.Windows.Forms.DialogResult.Cancel;
            this.btnCancel.Location = new System.Drawing.Point(268, 302);
            this.btnCancel.Name = "btnCancel";
            this.btnCancel.Size = new System.Drawing.Size(77, 27);
            this.btnCancel.TabIndex = 7;
            this.btnCancel.Text = "&Cancelar";
            this.btnCancel.UseVisualStyleBackColor = true;
            // 
            // User
            // 
            this.AcceptButton = this.btnOk;
            this.AutoScaleDimensions = new System.Drawing.SizeF(6F, 13F);
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
            this.CancelButton = this.btnCancel;
            this.ClientSize = new System.Drawing.Size(360, 341);
            this.Controls.Add(this.btnCancel);
            this.Controls.Add(this.btnOk);
            this.Controls.Add(this.lsvGrupos);
            this.Controls.Add(this.lblGrupos);
            this.Controls.Add(this.txtPwd2);
            this.Controls.Add(this.lblPwd2);
            this.Controls.Add(this.txtPwd);
            this.Controls.Add(this.lblPwd);
            this.Controls.Add(this.txtNombre);
            this.Controls.Add(this.lblNombre);
            this.Controls.Add(this.txtUserId);
            this.Controls.Add(this.lblUserId);
            this.FormBorderStyle = System.Windows.Forms.FormBorderStyle.FixedDialog;
            this.MaximizeBox = false;
            this.MinimizeBox = false;
            this.Name = "User";
            this.StartPosition = System.Windows.Forms.FormStartPosition.CenterParent;
            this.Text = "Usuario";
            this.Load += new System.EventHandler(this.User_Load);
            this.ResumeLayout(false);
            this.PerformLayout();
        }
    }
}
