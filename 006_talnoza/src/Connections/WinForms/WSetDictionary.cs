/*
 * Dialog that assigns a query-dictionary XML file to one engine type for an application. The
 * engine choices come from AdaptersManager.Engines. The caller must set ConnectionSet and
 * Application first. On OK, both fields are checked for text and then passed to
 * ConnectionSet.SetDictionary.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Windows.Forms;
using talnoza.Connections.Adapters;

namespace talnoza.Connections.WinForms
{
    internal partial class WSetDictionary : Form
    {
        public IConnectionSet ConnectionSet { get; set; }
        public string Application { get; set; }

        public WSetDictionary()
        {
            InitializeComponent();
            if (!string.IsNullOrEmpty(CfgInterface.pathLogo) && System.IO.File.Exists(CfgInterface.pathLogo))
            {
                pictureBox1.Image = Image.FromFile(CfgInterface.pathLogo);
            }
        }

        private void cBrowseFile_Click(object sender, EventArgs e)
        {
            OpenFileDialog Ofd = new OpenFileDialog();
            Ofd.Filter = "Archivos Xml|*.xml|Todos los archivos|*.*";
            if (Ofd.ShowDialog() == DialogResult.OK)
            {
                cFile.Text = Ofd.FileName;
            }
        }

        private void WSetDictionary_Load(object sender, EventArgs e)
        {
            // Engines reads the adapter registry on each call and returns an empty list when the
            // file is missing, so the combo can be empty.
            IList<string> Motors = AdaptersManager.Engines();
            if (Motors != null)
            {
                foreach (string Motor in Motors)
                {
                    cEngine.Items.Add(Motor);
                }
            }
        }

        private void cOk_Click(object sender, EventArgs e)
        {
            // Checks the combo's text rather than its selection, so a typed engine name is also
            // accepted.
            if (string.IsNullOrEmpty(cEngine.Text))
            {
                MessageBox.Show("Debe indicar el Tipo de motor"); cEngine.Focus(); return;
            }
            if (string.IsNullOrEmpty(cFile.Text))
            {
                MessageBox.Show("Debe indicar un archivo XML de diccionario de consultas"); cFile.Focus(); return;
            }
            // Exceptions from SetDictionary are not caught here, and DialogResult is set only
            // after it returns.
            ConnectionSet.SetDictionary(Application, cEngine.Text, cFile.Text);
            this.DialogResult = DialogResult.OK;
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
                pi.UseShellExecute = true; System.Diagnostics.Process.Start(pi);
            }
            catch (Exception exc) { MessageBox.Show(exc.Message); }
        }
    }
}
