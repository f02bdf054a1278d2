/*
 * Dialog that creates or edits a group, keyed on the shared LogicAccess.PkValue, which the caller
 * sets before showing it. Load reads the existing row when that key is positive. OK validates the
 * key, runs either the update or the insert, and writes the group's sys_guid to LogicAccess.Guid
 * for the caller.
 */
using System;
using System.ComponentModel;
using System.Data;
using System.Windows.Forms;
using talnoza.Data.DataAccess;

namespace talnoza.Login.WinForms
{
    /// <summary>
    /// Alta o edición de un grupo: LogicAccess.PkValue = 0 crea uno nuevo, otro valor edita ese
    /// grupo. Al guardar deja en LogicAccess.Guid el sys_guid del grupo.
    /// </summary>
    public class Group : Form
    {
        private IContainer components = null;
        private Label lblClave;
        private TextBox txtClave;
        private Label lblNombre;
        private TextBox txtNombre;
        private Button btnOk;
        private Button btnCancel;

        /// <summary>
        /// Holds the sys_guid read at load when editing, or the new one created on insert; this is
        /// the value that reaches LogicAccess.Guid.
        /// </summary>
        string guid = "";

        public Group()
        {
            InitializeComponent();
        }

        private void Group_Load(object sender, EventArgs e)
        {
            Text = ConnectionManager.TitleGroups;
            BaseForms.LoadIconForm(this);

            // Any positive key means edit. Zero or a negative value leaves the fields empty for a
            // new group.
            if (LogicAccess.PkValue > 0)
            {
                try
                {
                    DataTable dt = Consultas.Tabla(Consultas.GrupoLeer, Consultas.Params("pk", LogicAccess.PkValue));
                    // If no row is found, the fields and guid stay empty, so saving then updates
                    // by key and publishes an empty guid.
                    if (dt.Rows.Count > 0)
                    {
                        guid = dt.Rows[0]["sys_guid"].ToString();
                        txtClave.Text = dt.Rows[0]["GroupID"].ToString();
                        txtNombre.Text = dt.Rows[0]["GroupName"].ToString();
                    }
                }
                catch (Exception ex)
                {
                    MessageBox.Show(ex.Message, ConnectionManager.TitleMessageBox);
                }
            }
        }

        private void btnOk_Click(object sender, EventArgs e)
        {
            if (txtClave.Text.Trim() == "")
            {
                MessageBox.Show("Es necesario indique la CLAVE del grupo", ConnectionManager.TitleMessageBox);
                txtClave.Focus();
                return;
            }

            try
            {
                // Both values are trimmed. The name may be empty; only the key is required.
                Parameters p = Consultas.Params("clave", txtClave.Text.Trim(), "nombre", txtNombre.Text.Trim());
                if (LogicAccess.PkValue > 0)
                {
                    p.add("pk", LogicAccess.PkValue);
                    Consultas.Ejecutar(Consultas.GrupoActualizar, p);
                }
                else
                {
                    guid = Consultas.NuevoGuid();
                    p.add("guid", guid);
                    Consultas.Ejecutar(Consultas.GrupoAgregar, p);
                }
                // Reached only when the statement did not throw. On an error the dialog stays open
                // and LogicAccess.Guid is left untouched.
                LogicAccess.Guid = guid;
            }
            catch (Exception ex)
            {
                MessageBox.Show(ex.Message, ConnectionManager.TitleMessageBox);
                return;
            }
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
            this.lblClave = new System.Windows.Forms.Label();
            this.txtClave = new System.Windows.Forms.TextBox();
            this.lblNombre = new System.Windows.Forms.Label();
            this.txtNombre = new System.Windows.Forms.TextBox();
            this.btnOk = new System.Windows.Forms.Button();
            this.btnCancel = new System.Windows.Forms.Button();
            this.SuspendLayout();
            // 
            // lblClave
            // 
            this.lblClave.AutoSize = true;
            this.lblClave.Location = new System.Drawing.Point(12, 12);
            this.lblClave.Name = "lblClave";
            this.lblClave.Size = new System.Drawing.Size(37, 13);
            this.lblClave.TabIndex = 0;
            this.lblClave.Text = "Clave:";
            // 
            // txtClave
            // 
            this.txtClave.Location = new System.Drawing.Point(15, 28);
            this.txtClave.MaxLength = 50;
            this.txtClave.Name = "txtClave";
            this.txtClave.Size = new System.Drawing.Size(150, 20);
            this.txtClave.TabIndex = 0;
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
            // btnOk
            // 
            this.btnOk.Location = new System.Drawing.Point(187, 106);
            this.btnOk.Name = "btnOk";
            this.btnOk.Size = new System.Drawing.Size(77, 27);
            this.btnOk.TabIndex = 3;
            this.btnOk.Text = "&Aceptar";
            this.btnOk.UseVisualStyleBackColor = true;
            this.btnOk.Click += new System.EventHandler(this.btnOk_Click);
            // 
            // btnCancel
            // 
            this.btnCancel.DialogResult = System.Windows.Forms.DialogResult.Cancel;
            this.btnCancel.Location = new System.Drawing.Point(268, 106);
            this.btnCancel.Name = "btnCancel";
            this.btnCancel.Size = new System.Drawing.Size(77, 27);
            this.btnCancel.TabIndex = 4;
            this.btnCancel.Text = "&Cancelar";
            this.btnCancel.UseVisualStyleBackColor = true;
            // 
            // Group
            // 
            this.AcceptButton = this.btnOk;
            this.AutoScaleDimensions = new System.Drawing.SizeF(6F, 13F);
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
            this.CancelButton = this.btnCancel;
            this.ClientSize = new System.Drawing.Size(360, 145);
            this.Controls.Add(this.btnCancel);
            this.Controls.Add(this.btnOk);
            this.Controls.Add(this.txtNombre);
            this.Controls.Add(this.lblNombre);
            this.Controls.Add(this.txtClave);
            this.Controls.Add(this.lblClave);
            this.FormBorderStyle = System.Windows.Forms.FormBorderStyle.FixedDialog;
            this.MaximizeBox = false;
            this.MinimizeBox = false;
            this.Name = "Group";
            this.StartPosition = System.Windows.Forms.FormStartPosition.CenterParent;
            this.Text = "Grupo";
            this.Load += new System.EventHandler(this.Group_Load);
            this.ResumeLayout(false);
            this.PerformLayout();
        }
    }
}
