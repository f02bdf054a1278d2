/*
 * Dialog that creates or edits one permission: its id, its parent and a description. Load fills
 * the parent list through LogicAccess.LoadDataPermissions and, when IdPermission is set, loads
 * that permission into the fields. OK checks that the id is present and is not its own parent. It
 * then either updates the row found by the previous id or inserts a new one, and leaves the saved
 * id in IdPermission for the caller.
 */
using System;
using System.ComponentModel;
using System.Data;
using System.Windows.Forms;
using talnoza.Data.DataAccess;

namespace talnoza.Login.WinForms
{
    /// <summary>
    /// Alta o edición de un permiso del sistema (identificador, permiso padre y descripción).
    /// IdPermission vacío crea uno nuevo.
    /// </summary>
    public class Permission : Form
    {
        private IContainer components = null;
        private Label lblId;
        private TextBox txtIdPermission;
        private Label lblParent;
        private ComboBox cboParent;
        private Label lblDescripcion;
        private TextBox txtDescripcion;
        private Button btnOk;
        private Button btnCancel;

        /// <summary>
        /// Permiso que se edita; vacío para uno nuevo. Tras guardar, el identificador guardado.
        /// </summary>
        public string IdPermission { get; set; }

        public Permission()
        {
            InitializeComponent();
            // Set after InitializeComponent so IdPermission starts empty rather than null. The
            // caller assigns it before showing the form to edit an existing permission.
            IdPermission = "";
        }

        private void Permission_Load(object sender, EventArgs e)
        {
            Text = ConnectionManager.TitlePermission;
            BaseForms.LoadIconForm(this);
            try
            {
                LogicAccess.LoadDataPermissions(cboParent);
                if (!string.IsNullOrEmpty(IdPermission))
                {
                    DataTable dt = Consultas.Tabla(Consultas.PermisoLeer, Consultas.Params("permiso", IdPermission));
                    if (dt.Rows.Count > 0)
                    {
                        txtIdPermission.Text = dt.Rows[0]["PermissionID"].ToString();
                        txtDescripcion.Text = dt.Rows[0]["Description"].ToString();
                        // The parent is selected by value, so the combo's values must be
                        // permission ids stored as strings.
                        cboParent.SelectedValue = dt.Rows[0]["ParentID"].ToString();
                    }
                }
            }
            catch (Exception ex)
            {
                MessageBox.Show(ex.Message, ConnectionManager.TitleMessageBox);
            }
        }

        private void btnOk_Click(object sender, EventArgs e)
        {
            if (txtIdPermission.Text.Trim() == "")
            {
                MessageBox.Show("Es necesario indique el IDENTIFICADOR del permiso", ConnectionManager.TitleMessageBox);
                txtIdPermission.Focus();
                return;
            }
            // No selection counts as an empty parent, and that empty value is what gets sent. For
            // example, id "VENTAS" with parent "VENTAS" is rejected below; the comparison is exact
            // and case-sensitive.
            string parent = cboParent.SelectedValue == null ? "" : cboParent.SelectedValue.ToString();
            if (parent == txtIdPermission.Text.Trim())
            {
                MessageBox.Show("Un permiso no puede ser su propio padre", ConnectionManager.TitleMessageBox);
                return;
            }

            try
            {
                Parameters p = Consultas.Params("permiso", txtIdPermission.Text.Trim(), "padre", parent,
                    "descripcion", txtDescripcion.Text.Trim());
                if (!string.IsNullOrEmpty(IdPermission))
                {
                    // The original id goes along as "anterior" because the id box stays editable,
                    // so an update can change the id itself.
                    p.add("anterior", IdPermission);
                    Consultas.Ejecutar(Consultas.PermisoActualizar, p);
                }
                else
                {
                    p.add("guid", Consultas.NuevoGuid());
                    Consultas.Ejecutar(Consultas.PermisoAgregar, p);
                }
                // Updated only after the statement succeeds, so callers read the id exactly as
                // saved, trimmed.
                IdPermission = txtIdPermission.Text.Trim();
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
            this.lblId = new System.Windows.Forms.Label();
            this.txtIdPermission = new System.Windows.Forms.TextBox();
            this.lblParent = new System.Windows.Forms.Label();
            this.cboParent = new System.Windows.Forms.ComboBox();
            this.lblDescripcion = new System.Windows.Forms.Label();
            this.txtDescripcion = new System.Windows.Forms.TextBox();
            this.btnOk = new System.Windows.Forms.Button();
            this.btnCancel = new System.Windows.Forms.Button();
            this.SuspendLayout();
            // 
            // lblId
            // 
            this.lblId.AutoSize = true;
            this.lblId.Location = new System.Drawing.Point(12, 12);
            this.lblId.Name = "lblId";
            this.lblId.Size = new System.Drawing.Size(68, 13);
            this.lblId.TabIndex = 0;
            this.lblId.Text = "Identificador:";
            // 
            // txtIdPermission
            // 
            this.txtIdPermission.Location = new System.Drawing.Point(15, 28);
            this.txtIdPermission.MaxLength = 100;
            this.txtIdPermission.Name = "txtIdPermission";
            this.txtIdPermission.Size = new System.Drawing.Size(330, 20);
            this.txtIdPermission.TabIndex = 0;
            // 
            // lblParent
            // 
            this.lblParent.AutoSize = true;
            this.lblParent.Location = new System.Drawing.Point(12, 54);
            this.lblParent.Name = "lblParent";
            this.lblParent.Size = new System.Drawing.Size(78, 13);
            this.lblParent.TabIndex = 2;
            this.lblParent.Text = "Permiso padre:";
            // 
            // cboParent
            // 
            this.cboParent.DropDownStyle = System.Windows.Forms.ComboBoxStyle.DropDownList;
            this.cboParent.FormattingEnabled = true;
            this.cboParent.Location = new System.Drawing.Point(15, 70);
            this.cboParent.Name = "cboParent";
            this.cboParent.Size = new System.Drawing.Size(330, 21);
            this.cboParent.TabIndex = 1;
            // 
            // lblDescripcion
            // 
            this.lblDescripcion.AutoSize = true;
            this.lblDescripcion.Location = new System.Drawing.Point(12, 98);
            this.lblDescripcion.Name = "lblDescripcion";
            this.lblDescripcion.Size = new System.Drawing.Size(66, 13);
            this.lblDescripcion.TabIndex = 4;
            this.lblDescripcion.Text = "Descripción:";
            // 
            // txtDescripcion
            // 
            this.txtDescripcion.Location = new System.Drawing.Point(15, 114);
            this.txtDescripcion.MaxLength = 200;
            this.txtDescripcion.Name = "txtDescripcion";
            this.txtDescripcion.Size = new System.Drawing.Size(330, 20);
            this.txtDescripcion.TabIndex = 2;
            // 
            // btnOk
            // 
            this.btnOk.Location = new System.Drawing.Point(187, 148);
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
            this.btnCancel.Location = new System.Drawing.Point(268, 148);
            this.btnCancel.Name = "btnCancel";
            this.btnCancel.Size = new System.Drawing.Size(77, 27);
            this.btnCancel.TabIndex = 4;
            this.btnCancel.Text = "&Cancelar";
            this.btnCancel.UseVisualStyleBackColor = true;
            // 
            // Permission
            // 
            this.AcceptButton = this.btnOk;
            this.AutoScaleDimensions = new System.Drawing.SizeF(6F, 13F);
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
            this.CancelButton = this.btnCancel;
            this.ClientSize = new System.Drawing.Size(360, 187);
            this.Controls.Add(this.btnCancel);
            this.Controls.Add(this.btnOk);
            this.Controls.Add(this.txtDescripcion);
            this.Controls.Add(this.lblDescripcion);
            this.Controls.Add(this.cboParent);
            this.Controls.Add(this.lblParent);
            this.Controls.Add(this.txtIdPermission);
            this.Controls.Add(this.lblId);
            this.FormBorderStyle = System.Windows.Forms.FormBorderStyle.FixedDialog;
            this.MaximizeBox = false;
            this.MinimizeBox = false;
            this.Name = "Permission";
            this.StartPosition = System.Windows.Forms.FormStartPosition.CenterParent;
            this.Text = "Permiso";
            this.Load += new System.EventHandler(this.Permission_Load);
            this.ResumeLayout(false);
            this.PerformLayout();
        }
    }
}
