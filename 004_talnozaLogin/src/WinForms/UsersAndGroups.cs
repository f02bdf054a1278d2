/*
 * Lets the user manage security groups and users on two tabs, where the users grid is reloaded for
 * whichever group row is current. Selecting a group rebuilds the shared LogicAccess.Parametros
 * from that group's sys_pk and refills dgvUsuarios. Edit, delete and permission actions pass the
 * selected row's key to other forms and services through the static LogicAccess.PkValue. Refreshes
 * reselect a row by the value in LogicAccess.Guid. Because this state is static, handlers set it
 * right before the dialog or call that follows.
 */
using System;
using System.Diagnostics;
using System.Windows.Forms;

namespace talnoza.Login.WinForms
{
    public partial class UsersAndGroups : Form
    {
        public UsersAndGroups()
        {
            InitializeComponent();
        }

        private void UsersAndGroups_Load(object sender, EventArgs e)
        {
            this.Text = ConnectionManager.TitleUsersAndGroups;
            BaseForms.LoadIconForm(this);
            BaseForms.LoadImagePic(pic_logo, "developer.png");
            // Only groups are loaded here; dgvUsuarios is filled by dgvGrupos_SelectionChanged
            // once a group row is current.
            LogicAccess.LoadDataGroups(dgvGrupos);
            // Places the current cell in column 2 of the first group, when there is one.
            if (dgvGrupos.RowCount > 0)
                dgvGrupos.CurrentCell = dgvGrupos[2, 0];
        }

        #region GRUPOS

        private void btnNewGroup_Click(object sender, EventArgs e)
        {
            // Clears the key and Guid left by an earlier edit or refresh before the Group dialog
            // is built.
            LogicAccess.PkValue = 0;
            LogicAccess.Guid = "";

            var group = new Group();
            if (group.ShowDialog() == DialogResult.OK)
            {
                // Refreshes only on OK, then reselects whatever row matches LogicAccess.Guid after
                // the dialog closed.
                ActualizarGrupos();
            }

        }

        private void btnEditGroup_Click(object sender, EventArgs e)
        {
            if (dgvGrupos.RowCount == 0)
            {
                return; //No hay grupos para seleccionar
            }

            // The unboxing cast needs column 0 to hold an int; any other type throws
            // InvalidCastException.
            LogicAccess.PkValue = (int)dgvGrupos.CurrentRow.Cells[0].Value;

            var group = new Group();
            if (group.ShowDialog() == DialogResult.OK)
            {
                ActualizarGrupos();
            }
        }

        private void btnDeleteGroup_Click(object sender, EventArgs e)
        {
            if (dgvGrupos.RowCount == 0)
            {
                return; //No hay grupos que eliminar
            }

            if (MessageBox.Show("Esta seguro que desea eliminar el grupo seleccionado", "Advertencia",
                MessageBoxButtons.YesNo) == DialogResult.No)
            {
                return;
            }

            // The key is stored only after the user confirms, and it stays set if Delete throws,
            // since the early return skips the reset below.
            LogicAccess.PkValue = (int)dgvGrupos.CurrentRow.Cells[0].Value;
            try
            {
                ConnectionManager.Services.Delete("usergroup", LogicAccess.PkValue, false);
            }
            catch (Exception ex)
            {
                MessageBox.Show(ex.Message);
                return;
            }
            // After a successful delete the Guid is emptied, so the search in ActualizarGrupos
            // looks for an empty sys_guid.
            LogicAccess.PkValue = 0;
            LogicAccess.Guid = "";

            ActualizarGrupos();
        }

        private void btnRefreshGroup_Click(object sender, EventArgs e)
        {
            if (dgvGrupos.RowCount > 0)
            {
                // Column 1 of the current row is kept so the same row can be found again after
                // reloading.
                LogicAccess.Guid = dgvGrupos.CurrentRow.Cells[1].Value.ToString();
                ActualizarGrupos();
            }
        }

        private void ActualizarGrupos()
        {
            LogicAccess.LoadDataGroups(dgvGrupos);
            // dgvFindData receives the grid, the column name sys_guid, the value to find and 2.
            LogicAccess.dgvFindData(dgvGrupos, "sys_guid", LogicAccess.Guid, 2);
        }

        #endregion

        #region USUARIOS

        private void btnNewUser_Click(object sender, EventArgs e)
        {
            LogicAccess.PkValue = 0;
            LogicAccess.Guid = "";

            var user = new User();
            if (user.ShowDialog() == DialogResult.OK)
            {
                ActualizarUsuarios();
            }
        }

        private void btnEditUser_Click(object sender, EventArgs e)
        {
            if (dgvUsuarios.RowCount == 0)
            {
                return; //No hay usuarios para seleccionar
            }

            LogicAccess.PkValue = (int)dgvUsuarios.CurrentRow.Cells[0].Value;

            var user = new User();
            if (user.ShowDialog() == DialogResult.OK)
            {
                ActualizarUsuarios();
            }
        }

        private void btnDeleteUser_Click(object sender, EventArgs e)
        {
            if (dgvUsuarios.RowCount == 0)
            {
                return; //No hay usuarios que eliminar
            }

            if (MessageBox.Show("Esta seguro que desea eliminar el usuario seleccionado", "Advertencia",
                MessageBoxButtons.YesNo) == DialogResult.No)
            {
                return;
            }

            LogicAccess.PkValue = (int)dgvUsuarios.CurrentRow.Cells[0].Value;
            try
            {
                // Same flow as for groups: on failure the message is shown and PkValue keeps this
                // user's key.
                ConnectionManager.Services.Delete("tuser", LogicAccess.PkValue, false);
            }
            catch (Exception ex)
            {
                MessageBox.Show(ex.Message);
                return;
            }
            LogicAccess.PkValue = 0;
            LogicAccess.Guid = "";

            ActualizarUsuarios();
        }

        private void btnRefreshUser_Click(object sender, EventArgs e)
        {
            if (dgvUsuarios.RowCount > 0)
            {
                LogicAccess.Guid = dgvUsuarios.CurrentRow.Cells[1].Value.ToString();
                ActualizarUsuarios();
            }
        }

        private void ActualizarUsuarios()
        {
            // The selection handler is called with null arguments so it rebuilds the grupo
            // parameter from the current group and refills dgvUsuarios before the search.
            dgvGrupos_SelectionChanged(null, null);
            LogicAccess.dgvFindData(dgvUsuarios, "sys_guid", LogicAccess.Guid, 2);
        }

        #endregion

        private void dgvGrupos_SelectionChanged(object sender, EventArgs e)
        {
            // Without rows or a current row there is no sys_pk to read, so dgvUsuarios keeps its
            // previous contents.
            if (dgvGrupos.RowCount == 0)
            {
                return;
            }
            if (dgvGrupos.CurrentRow == null)
            {
                return;
            }

            // Clearing first leaves a single grupo parameter, read from the sys_pk column by name
            // rather than by position.
            LogicAccess.Parametros.clear();
            LogicAccess.Parametros.add("grupo", dgvGrupos.CurrentRow.Cells["sys_pk"].Value.ToString());
            LogicAccess.LoadDataUsers(dgvUsuarios);
        }

        /// <summary>
        /// Double-clicks reuse the edit handlers, including their empty-grid check.
        /// </summary>
        private void dgvGrupos_CellMouseDoubleClick(object sender, DataGridViewCellMouseEventArgs e)
        {
            btnEditGroup_Click(null, null);
        }

        private void dgvUsuarios_CellDoubleClick(object sender, DataGridViewCellEventArgs e)
        {
            btnEditUser_Click(null, null);
        }

        private void btnPermiso_Click(object sender, EventArgs e)
        {
            if (dgvGrupos.RowCount == 0)
            {
                return;
            }

            LogicAccess.PkValue = (int)dgvGrupos.CurrentRow.Cells[0].Value;
            // The caption comes from column 3, so a group named Admin gives "Grupo: Admin"; the
            // dialog result is ignored and no refresh follows.
            var permissions = new ListPermission { NameGrupo = "Grupo: " + dgvGrupos.CurrentRow.Cells[3].Value.ToString() };
            permissions.ShowDialog();
        }

        private void pic_logo_Click(object sender, EventArgs e)
        {
            Process.Start(ConnectionManager.UrlDeveloper);
        }
    }
}
