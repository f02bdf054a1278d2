/*
 * Dialog that edits which permissions belong to the group LogicAccess.PkValue. Load fills the
 * checkbox tree with every permission, then checks each node whose Name equals a permission id
 * returned for the group. OK gathers every checked node at any depth and rewrites the group's
 * assignments: it removes them all, then adds one row per checked id.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Data;
using System.Windows.Forms;

namespace talnoza.Login.WinForms
{
    /// <summary>
    /// Asignación de permisos al grupo LogicAccess.PkValue: los permisos marcados en el árbol quedan
    /// asignados al grupo al aceptar.
    /// </summary>
    public class ListPermission : Form
    {
        private IContainer components = null;
        private Label lblGrupo;
        private TreeView trvPermisos;
        private Button btnOk;
        private Button btnCancel;

        /// <summary>
        /// Texto con el nombre del grupo que se muestra en la ventana.
        /// </summary>
        public string NameGrupo { get; set; }

        public ListPermission()
        {
            InitializeComponent();
        }

        private void ListPermission_Load(object sender, EventArgs e)
        {
            Text = ConnectionManager.TitleListPermission;
            BaseForms.LoadIconForm(this);
            lblGrupo.Text = NameGrupo;
            try
            {
                LogicAccess.LoadDataPermissions(trvPermisos);
                trvPermisos.ExpandAll();
                DataTable dt = Consultas.Tabla(Consultas.PermisosDeGrupo, Consultas.Params("grupo", LogicAccess.PkValue));
                foreach (DataRow row in dt.Rows)
                {
                    // Find with true searches every level by node Name, so the first column of
                    // each row must match the names the tree was filled with. An id with no
                    // matching node is ignored.
                    foreach (TreeNode n in trvPermisos.Nodes.Find(row[0].ToString(), true))
                        n.Checked = true;
                }
            }
            catch (Exception ex)
            {
                MessageBox.Show(ex.Message, ConnectionManager.TitleMessageBox);
            }
        }

        /// <summary>
        /// Walks the tree depth-first in pre-order and always descends, so a checked child is
        /// collected even when its parent is unchecked.
        /// </summary>
        private static void Marcados(TreeNodeCollection nodes, List<string> lista)
        {
            foreach (TreeNode n in nodes)
            {
                if (n.Checked)
                    lista.Add(n.Name);
                Marcados(n.Nodes, lista);
            }
        }

        private void btnOk_Click(object sender, EventArgs e)
        {
            List<string> lista = new List<string>();
            Marcados(trvPermisos.Nodes, lista);
            try
            {
                // Removing everything first is what drops the permissions the user unchecked. Each
                // checked id then gets a new row with its own new guid.
                Consultas.Ejecutar(Consultas.PermisosDeGrupoQuitar, Consultas.Params("grupo", LogicAccess.PkValue));
                foreach (string id in lista)
                    Consultas.Ejecutar(Consultas.PermisoDeGrupoAgregar, Consultas.Params("guid", Consultas.NuevoGuid(),
                        "grupo", LogicAccess.PkValue, "permiso", id));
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
            this.lblGrupo = new System.Windows.Forms.Label();
            this.trvPermisos = new System.Windows.Forms.TreeView();
            this.btnOk = new System.Windows.Forms.Button();
            this.btnCancel = new System.Windows.Forms.Button();
            this.SuspendLayout();
            // 
            // lblGrupo
            // 
            this.lblGrupo.Font = new System.Drawing.Font("Microsoft Sans Serif", 9F, System.Drawing.FontStyle.Bold, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
            this.lblGrupo.Location = new System.Drawing.Point(12, 9);
            this.lblGrupo.Name = "lblGrupo";
            this.lblGrupo.Size = new System.Drawing.Size(360, 20);
            this.lblGrupo.TabIndex = 0;
            // 
            // trvPermisos
            // 
            this.trvPermisos.CheckBoxes = true;
            this.trvPermisos.Location = new System.Drawing.Point(12, 32);
            this.trvPermisos.Name = "trvPermisos";
            this.trvPermisos.Size = new System.Drawing.Size(360, 270);
            this.trvPermisos.TabIndex = 0;
            // 
            // btnOk
            // 
            this.btnOk.Location = new System.Drawing.Point(214, 312);
            this.btnOk.Name = "btnOk";
            this.btnOk.Size = new System.Drawing.Size(77, 27);
            this.btnOk.TabIndex = 1;
            this.btnOk.Text = "&Aceptar";
            this.btnOk.UseVisualStyleBackColor = true;
            this.btnOk.Click += new System.EventHandler(this.btnOk_Click);
            // 
            // btnCancel
            // 
            this.btnCancel.DialogResult = System.Windows.Forms.DialogResult.Cancel;
            this.btnCancel.Location = new System.Drawing.Point(295, 312);
            this.btnCancel.Name = "btnCancel";
            this.btnCancel.Size = new System.Drawing.Size(77, 27);
            this.btnCancel.TabIndex = 2;
            this.btnCancel.Text = "&Cancelar";
            this.btnCancel.UseVisualStyleBackColor = true;
            // 
            // ListPermission
            // 
            this.AcceptButton = this.btnOk;
            this.AutoScaleDimensions = new System.Drawing.SizeF(6F, 13F);
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
            this.CancelButton = this.btnCancel;
            this.ClientSize = new System.Drawing.Size(384, 351);
            this.Controls.Add(this.btnCancel);
            this.Controls.Add(this.btnOk);
            this.Controls.Add(this.trvPermisos);
            this.Controls.Add(this.lblGrupo);
            this.FormBorderStyle = System.Windows.Forms.FormBorderStyle.FixedDialog;
            this.MaximizeBox = false;
            this.MinimizeBox = false;
            this.Name = "ListPermission";
            this.StartPosition = System.Windows.Forms.FormStartPosition.CenterParent;
            this.Text = "Asignación de Permisos";
            this.Load += new System.EventHandler(this.ListPermission_Load);
            this.ResumeLayout(false);
        }
    }
}
