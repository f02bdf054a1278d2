using System;
using System.Collections.Generic;
using System.Drawing;
using System.Windows.Forms;

namespace talnoza.Connections.WinForms
{
    /// <summary>
    /// Administra el repositorio de conexiones: aplicaciones, sus conexiones, la conexión por defecto
    /// y sus diccionarios de consultas SQL.
    /// </summary>
    public partial class ConnectionsManagerWindow : Form
    {
        public IConnectionSet ConnectionSet { get; set; }

        public ConnectionsManagerWindow()
        {
            InitializeComponent();
            if (!string.IsNullOrEmpty(CfgInterface.pathLogo) && System.IO.File.Exists(CfgInterface.pathLogo))
            {
                pictureBox1.Image = Image.FromFile(CfgInterface.pathLogo);
            }
        }

        private string SelectedApplication
        {
            get { return lstApplications.SelectedItem as string; }
        }

        private string SelectedConnection
        {
            get { return lvwConnections.SelectedItems.Count > 0 ? lvwConnections.SelectedItems[0].Text : null; }
        }

        /// <summary>
        /// Ejecuta una operación del repositorio y muestra su error, si lo hubo.
        /// </summary>
        private bool Run(Action op)
        {
            try
            {
                op();
                if (ConnectionSet.lastErrorCode != 0)
                {
                    MessageBox.Show(ConnectionSet.lastError); return false;
                }
                return true;
            }
            catch (Exception exc) { MessageBox.Show(exc.Message); return false; }
        }

        private void ConnectionsManagerWindow_Load(object sender, EventArgs e)
        {
            ShowApplications(null);
        }

        private void ShowApplications(string select)
        {
            lstApplications.Items.Clear();
            Run(() =>
            {
                foreach (string app in ConnectionSet.Applications())
                {
                    lstApplications.Items.Add(app);
                }
            });
            if (select != null && lstApplications.Items.Contains(select))
                lstApplications.SelectedItem = select;
            else if (lstApplications.Items.Count > 0)
                lstApplications.SelectedIndex = 0;
            else
                ShowApplication();
        }

        private void ShowApplication()
        {
            lvwConnections.Items.Clear();
            lvwDictionaries.Items.Clear();
            string app = SelectedApplication;
            bool selected = app != null;
            cDelApp.Enabled = selected;
            cNewCnn.Enabled = selected;
            cDelCnn.Enabled = selected;
            cDefault.Enabled = selected;
            cDictionary.Enabled = selected;
            if (!selected) return;

            Run(() =>
            {
                string mark = ConnectionSet.GetDefaultConnectionName(app);
                foreach (string cnn in ConnectionSet.Connections(app))
                {
                    ListViewItem itm = new ListViewItem(cnn);
                    itm.SubItems.Add(cnn == mark ? "Sí" : "");
                    if (cnn == mark) itm.Font = new Font(lvwConnections.Font, FontStyle.Bold);
                    lvwConnections.Items.Add(itm);
                }
                Dictionary<string, string> dics = ConnectionSet.DictionariesOf(app);
                if (dics != null)
                {
                    foreach (var dic in dics)
                    {
                        lvwDictionaries.Items.Add(new ListViewItem(new string[] { dic.Key, dic.Value }));
                    }
                }
            });
        }

        private void lstApplications_SelectedIndexChanged(object sender, EventArgs e)
        {
            ShowApplication();
        }

        private void cAddApp_Click(object sender, EventArgs e)
        {
            string app = cNewApp.Text.Trim();
            if (string.IsNullOrEmpty(app))
            {
                MessageBox.Show("Indique el nombre de la aplicación"); cNewApp.Focus(); return;
            }
            if (Run(() => ConnectionSet.AddApplication(app, null)))
            {
                cNewApp.Text = "";
                ShowApplications(app);
            }
        }

        private void cDelApp_Click(object sender, EventArgs e)
        {
            string app = SelectedApplication;
            if (app == null) return;
            if (MessageBox.Show("¿Eliminar la aplicación " + app + " y sus conexiones?", Text, MessageBoxButtons.YesNo, MessageBoxIcon.Question) != DialogResult.Yes) return;
            Run(() => ConnectionSet.DelApplication(app));
            ShowApplications(null);
        }

        private void cNewCnn_Click(object sender, EventArgs e)
        {
            string app = SelectedApplication;
            if (app == null) return;
            WConnection con = new WConnection();
            con.ConnectionSet = ConnectionSet;
            con.Application = app;
            con.VisibleSQLDic(true);
            if (con.ShowDialog() == DialogResult.OK)
                ShowApplication();
        }

        private void cDelCnn_Click(object sender, EventArgs e)
        {
            string cnn = SelectedConnection;
            if (cnn == null)
            {
                MessageBox.Show("Seleccione una conexión"); return;
            }
            if (MessageBox.Show("¿Eliminar la conexión " + cnn + "?", Text, MessageBoxButtons.YesNo, MessageBoxIcon.Question) != DialogResult.Yes) return;
            Run(() => ConnectionSet.DelConnection(cnn + "@" + SelectedApplication));
            ShowApplication();
        }

        private void cDefault_Click(object sender, EventArgs e)
        {
            string cnn = SelectedConnection;
            if (cnn == null)
            {
                MessageBox.Show("Seleccione una conexión"); return;
            }
            Run(() => ConnectionSet.SetAsDefault(cnn + "@" + SelectedApplication));
            ShowApplication();
        }

        private void cDictionary_Click(object sender, EventArgs e)
        {
            string app = SelectedApplication;
            if (app == null) return;
            if (new WSetDictionary() { ConnectionSet = ConnectionSet, Application = app }.ShowDialog() == DialogResult.OK)
                ShowApplication();
        }

        private void pictureBox1_Click(object sender, EventArgs e)
        {
            try
            {
                System.Diagnostics.ProcessStartInfo pi = new System.Diagnostics.ProcessStartInfo(CfgInterface.urlOpen);
                pi.UseShellExecute = true; System.Diagnostics.Process.Start(pi);
            }
            catch (Exception exc) { MessageBox.Show(exc.Message); }
        }
    }
}
