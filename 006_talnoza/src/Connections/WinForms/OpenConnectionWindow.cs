/*
 * Dialog that lists one application's connections from an IConnectionSet and lets the user pick
 * one. The caller must set ConnectionSet and ApplicationName before showing it, because Load uses
 * both to fill the list. When the user accepts, the dialog closes with OK and ConnectionName holds
 * the qualified name. The Manage button opens the manager window on the same set and reloads the
 * list when it closes.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Windows.Forms;

namespace talnoza.Connections.WinForms
{
    public partial class OpenConnectionWindow : Form
    {
        public IConnectionSet ConnectionSet { get; set; }
        public string ApplicationName { get; set; }
        /// <summary>
        /// Stays null unless the user accepts a selection; ConnectionName only exposes it.
        /// </summary>
        private string _cnnName = null;
        public bool AllowManage { get; set; }
        public string ConnectionName { get { return _cnnName; } }

        public OpenConnectionWindow()
        {
            InitializeComponent();
            if (!string.IsNullOrEmpty(CfgInterface.pathLogo) && System.IO.File.Exists(CfgInterface.pathLogo))
            {
                pictureBox1.Image = Image.FromFile(CfgInterface.pathLogo);
            }
        }

        private void WOpen_Load(object sender, EventArgs e)
        {
            try
            {
                lblApplication.Text = ApplicationName;
                button3.Visible = AllowManage;
                ShowConnections(ApplicationName);
            }
            catch(Exception exc) { MessageBox.Show(exc.Message); }
        }
        private void ShowConnections(string App)
        {
            lvwConnections.Items.Clear();
            // A null ConnectionSet throws here, and WOpen_Load catches it and shows the message.
            IList<string> Cnn = ConnectionSet.Connections(App);
            string mark = ConnectionSet.GetDefaultConnectionName(App);
            foreach (string s in Cnn)
            {
                 // Image index 0 marks the default connection and 1 marks the rest, following
                 // imageList1's order; if the default is "Main", only "Main" gets 0.
                 lvwConnections.Items.Add(new ListViewItem(s,(s==mark)? 0 : 1));
            }
        }

        private void button1_Click(object sender, EventArgs e)
        {
            if (lvwConnections.SelectedItems.Count < 1)
            {
                MessageBox.Show("Seleccione una conexión"); return;
            }
            try
            {
                // Builds the qualified name as connection@application, e.g. "Main" in "Sales"
                // gives "Main@Sales"; setting DialogResult closes the modal dialog.
                _cnnName = lvwConnections.SelectedItems[0].Text + "@" + ApplicationName;
                this.DialogResult = DialogResult.OK;
            }
            catch (Exception exc) { MessageBox.Show(exc.Message); }
        }

        private void lvwConnections_DoubleClick(object sender, EventArgs e)
        {
            // Double-clicking goes through the accept path, including the no-selection warning.
            button1_Click(sender, e);
        }

        private void button3_Click(object sender, EventArgs e)
        {
            new ConnectionsManagerWindow() { ConnectionSet = ConnectionSet }.ShowDialog();
            // Reloads because the manager window may have added or removed connections or changed
            // the default.
            ShowConnections(ApplicationName);
        }

        private void pictureBox1_Click(object sender, EventArgs e)
        {
            OpenFile(CfgInterface.urlOpen);
        }

        void OpenFile(string file)
        {
            try
            {
                System.Diagnostics.ProcessStartInfo pi = new System.Diagnostics.ProcessStartInfo(file);
                // Shell execute lets a URL or document open in its associated program.
                pi.UseShellExecute = true; System.Diagnostics.Process.Start(pi);
            }
            catch (Exception exc) { MessageBox.Show(exc.Message); }
        }
    }
}
