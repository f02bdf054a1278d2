/*
 * Shows the permission catalogue as an expanded tree and lets the user add, edit or delete
 * entries. Each tree node's Name is used as the permission id. New and Edit open the Permission
 * dialog. When it returns OK, the tree is reloaded and the node matching the dialog's IdPermission
 * is reselected. Double-clicking a node takes the Edit path. Delete acts only on a leaf node, and
 * only after the user confirms.
 */
using System;
using System.ComponentModel;
using System.Windows.Forms;

namespace talnoza.Login.WinForms
{
    /// <summary>
    /// Catálogo de permisos del sistema en árbol: nuevo, editar y borrar.
    /// </summary>
    public class Permissions : Form
    {
        private IContainer components = null;
        private TreeView trvPermisos;
        private Button btnNew;
        private Button btnEdit;
        private Button btnDelete;
        private Button btnClose;

        public Permissions()
        {
            InitializeComponent();
        }

        private void Permissions_Load(object sender, EventArgs e)
        {
            Text = ConnectionManager.TitlePermissions;
            BaseForms.LoadIconForm(this);
            // An empty selection string means the tree is reloaded without reselecting any node.
            Actualizar("");
        }

        private void Actualizar(string seleccion)
        {
            try
            {
                LogicAccess.LoadDataPermissions(trvPermisos);
                // Expanding everything keeps nested permissions visible, including a node selected
                // below.
                trvPermisos.ExpandAll();
                if (!string.IsNullOrEmpty(seleccion))
                {
                    // Find with searchAllChildren set to true matches node keys (Name) at every
                    // depth, and the first match is selected.
                    TreeNode[] n = trvPermisos.Nodes.Find(seleccion, true);
                    if (n.Length > 0)
                        trvPermisos.SelectedNode = n[0];
                }
            }
            catch (Exception ex)
            {
                // Load errors are shown rather than rethrown, so the form stays open with whatever
                // the tree holds.
                MessageBox.Show(ex.Message, ConnectionManager.TitleMessageBox);
            }
        }

        private void btnNew_Click(object sender, EventArgs e)
        {
            Permission frm = new Permission();
            // A cancelled dialog leaves the tree untouched.
            if (frm.ShowDialog() == DialogResult.OK)
                Actualizar(frm.IdPermission);
        }

        private void btnEdit_Click(object sender, EventArgs e)
        {
            // Without a selection this is a no-op, which also covers double-clicks that leave
            // nothing selected.
            if (trvPermisos.SelectedNode == null)
                return;
            Permission frm = new Permission();
            // The id must be set before ShowDialog so the dialog opens on that permission.
            frm.IdPermission = trvPermisos.SelectedNode.Name;
            if (frm.ShowDialog() == DialogResult.OK)
                Actualizar(frm.IdPermission);
        }

        private void btnDelete_Click(object sender, EventArgs e)
        {
            if (trvPermisos.SelectedNode == null)
                return;
            // Only leaf permissions can be deleted, so a branch has to be removed bottom-up.
            if (trvPermisos.SelectedNode.Nodes.Count > 0)
            {
                MessageBox.Show("El permiso tiene permisos dependientes, elimínelos primero", ConnectionManager.TitleMessageBox);
                return;
            }
            // Answering No aborts; only Yes continues to the delete queries.
            if (MessageBox.Show("Esta seguro que desea eliminar el permiso seleccionado", "Advertencia",
                MessageBoxButtons.YesNo) == DialogResult.No)
                return;
            try
            {
                string id = trvPermisos.SelectedNode.Name;
                // Group assignments for the id are removed before the permission row itself.
                Consultas.Ejecutar(Consultas.PermisoBorrarDeGrupos, Consultas.Params("permiso", id));
                Consultas.Ejecutar(Consultas.PermisoBorrar, Consultas.Params("permiso", id));
            }
            catch (Exception ex)
            {
                MessageBox.Show(ex.Message, ConnectionManager.TitleMessageBox);
                // On failure, returning skips the reload, so the tree still shows the node.
                return;
            }
            Actualizar("");
        }

        private void trvPermisos_NodeMouseDoubleClick(object sender, TreeNodeMouseClickEventArgs e)
        {
            // Passing nulls works because the Edit handler reads neither argument.
            btnEdit_Click(null, null);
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
            this.trvPermisos = new System.Windows.Forms.TreeView();
            this.btnNew = new System.Windows.Forms.Button();
            this.btnEdit = new System.Windows.Forms.Button();
            this.btnDelete = new System.Windows.Forms.Button();
            this.btnClose = new System.Windows.Forms.Button();
            this.SuspendLayout();
            // 
            // trvPermisos
            // 
            this.trvPermisos.HideSelection = false;
            this.trvPermisos.Location = new System.Drawing.Point(12, 12);
            this.trvPermisos.Name = "trvPermisos";
            this.trvPermisos.Size = new System.Drawing.Size(360, 290);
            this.trvPermisos.TabIndex = 0;
            this.trvPermisos.NodeMouseDoubleClick += new System.Windows.Forms.TreeNodeMouseClickEventHandler(this.trvPermisos_NodeMouseDoubleClick);
            // 
            // btnNew
            // 
            this.btnNew.Location = new System.Drawing.Point(12, 312);
            this.btnNew.Name = "btnNew";
            this.btnNew.Size = new System.Drawing.Size(82, 30);
            this.btnNew.TabIndex = 1;
            this.btnNew.Text = "&Nuevo";
            this.btnNew.UseVisualStyleBackColor = true;
            this.btnNew.Click += new System.EventHandler(this.btnNew_Click);
            // 
            // btnEdit
            // 
            this.btnEdit.Location = new System.Drawing.Point(100, 312);
            this.btnEdit.Name = "btnEdit";
            this.btnEdit.Size = new System.Drawing.Size(82, 30);
            this.btnEdit.TabIndex = 2;
            this.btnEdit.Text = "&Editar";
            this.btnEdit.UseVisualStyleBackColor = true;
            this.btnEdit.Click += new System.EventHandler(this.btnEdit_Click);
            // 
            // btnDelete
            // 
            this.btnDelete.Location = new System.Drawing.Point(188, 312);
            this.btnDelete.Name = "btnDelete";
            this.btnDelete.Size = new System.Drawing.Size(82, 30);
            this.btnDelete.TabIndex = 3;
            this.btnDelete.Text = "&Borrar";
            this.btnDelete.UseVisualStyleBackColor = true;
            this.btnDelete.Click += new System.EventHandler(this.btnDelete_Click);
            // 
            // btnClose
            // 
            this.btnClose.DialogResult = System.Windows.Forms.DialogResult.Cancel;
            this.btnClose.Location = new System.Drawing.Point(290, 312);
            this.btnClose.Name = "btnClose";
            this.btnClose.Size = new System.Drawing.Size(82, 30);
            this.btnClose.TabIndex = 4;
            this.btnClose.Text = "&Cerrar";
            this.btnClose.UseVisualStyleBackColor = true;
            // 
            // Permissions
            // 
            this.AutoScaleDimensions = new System.Drawing.SizeF(6F, 13F);
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
            this.CancelButton = this.btnClose;
            this.ClientSize = new System.Drawing.Size(384, 354);
            this.Controls.Add(this.btnClose);
            this.Controls.Add(this.btnDelete);
            this.Controls.Add(this.btnEdit);
            this.Controls.Add(this.btnNew);
            this.Controls.Add(this.trvPermisos);
            this.FormBorderStyle = System.Windows.Forms.FormBorderStyle.FixedDialog;
            this.MaximizeBox = false;
            this.MinimizeBox = false;
            this.Name = "Permissions";
            this.StartPosition = System.Windows.Forms.FormStartPosition.CenterScreen;
            this.Text = "Permisos de Sistema";
            this.Load += new System.EventHandler(this.Permissions_Load);
            this.ResumeLayout(false);
        }
    }
}
