using System;
using System.Collections.Generic;
using System.Windows.Forms;
using talnoza.Connections.Adapters;
using talnoza.Data.DataAccess;

namespace talnoza.Connections.WinForms
{
    /// <summary>
    /// Asistente para registrar una conexión nueva de una aplicación: nombre y motor,
    /// ajustes del motor y esquema, y diccionario de consultas opcional.
    /// </summary>
    public partial class WConnection : Form
    {
        public IConnectionSet ConnectionSet { get; set; }
        public string Application { get; set; }
        /// <summary>
        /// Motor que se propone al abrir el asistente.
        /// </summary>
        public string DefaultEngine { get; set; }
        /// <summary>
        /// Indica si el nombre del esquema es obligatorio.
        /// </summary>
        public bool RequireSchemaName { get; set; }

        private bool _sqlDicVisible = true;
        private List<Panel> Steps = new List<Panel>();
        private int Step = 0;

        public WConnection()
        {
            InitializeComponent();
        }

        /// <summary>
        /// Muestra u oculta el paso para elegir el diccionario SQL de la conexión.
        /// </summary>
        public void VisibleSQLDic(bool visible)
        {
            _sqlDicVisible = visible;
        }

        private void WConnection_Load(object sender, EventArgs e)
        {
            try
            {
                lblApplication.Text = Application;
                IList<string> Motors = AdaptersManager.Engines();
                foreach (string Motor in Motors)
                {
                    cEngine.Items.Add(Motor);
                }
                // The default engine is selected only when it is one of the listed engines.
                // Otherwise the first engine is selected, if there is one.
                if (!string.IsNullOrEmpty(DefaultEngine) && cEngine.Items.Contains(DefaultEngine))
                    cEngine.SelectedItem = DefaultEngine;
                else if (cEngine.Items.Count > 0)
                    cEngine.SelectedIndex = 0;

                // La primera conexión de la aplicación se propone como predeterminada.
                chkDefault.Checked = !ExistApplication() || ConnectionSet.Connections(Application).Count == 0;
            }
            catch (Exception exc) { MessageBox.Show(exc.Message); }

            // The steps are built outside the try block. If listing engines or connections fails,
            // the message is shown and the wizard still gets its pages.
            Steps.Add(pnlGeneral);
            Steps.Add(pnlSettings);
            // The dictionary step is added only if VisibleSQLDic(true) is still in effect when the
            // form loads. Save reads the flag again at save time, so with the step hidden no
            // dictionary is stored.
            if (_sqlDicVisible) Steps.Add(pnlDictionary);
            ShowStep(0);
        }

        private bool ExistApplication()
        {
            foreach (string app in ConnectionSet.Applications())
            {
                // Names match case-insensitively, and spaces around the wizard's application name
                // are ignored.
                if (app.ToLower() == Application.Trim().ToLower()) return true;
            }
            return false;
        }

        private void ShowStep(int step)
        {
            Step = step;
            foreach (Panel p in new Panel[] { pnlGeneral, pnlSettings, pnlDictionary })
            {
                // Every panel is hidden except the current step, so a panel left out of Steps is
                // never shown.
                p.Visible = (p == Steps[step]);
            }
            lblStep.Text = "Paso " + (step + 1).ToString() + " de " + Steps.Count.ToString() + ": " + Steps[step].Tag;
            cBack.Enabled = step > 0;
            // On the last step the Next button reads Finish, and its click saves instead of
            // advancing.
            cNext.Text = (step == Steps.Count - 1) ? "&Finalizar" : "&Siguiente >";
            Steps[step].SelectNextControl(null, true, true, true, false);
        }

        private bool ValidStep()
        {
            if (Steps[Step] == pnlGeneral)
            {
                if (string.IsNullOrWhiteSpace(cName.Text) || cName.Text.Contains("@"))
                {
                    MessageBox.Show("Indique un nombre de conexión (sin @)"); cName.Focus(); return false;
                }
                if (string.IsNullOrEmpty(cEngine.Text))
                {
                    MessageBox.Show("Debe indicar el Tipo de motor"); cEngine.Focus(); return false;
                }
                // Connections are looked up as "name@application", which is why '@' is rejected
                // above. The duplicate check runs only when the application is already registered.
                if (ExistApplication() && ConnectionSet.Exist(cName.Text.Trim() + "@" + Application))
                {
                    MessageBox.Show("Ya existe una conexión con ese nombre"); cName.Focus(); return false;
                }
            }
            if (Steps[Step] == pnlSettings)
            {
                if (RequireSchemaName && string.IsNullOrWhiteSpace(cSchema.Text))
                {
                    MessageBox.Show("Debe indicar el nombre del esquema"); cSchema.Focus(); return false;
                }
            }
            if (Steps[Step] == pnlDictionary)
            {
                // An empty path passes because the dictionary is optional; a typed path must
                // exist.
                if (!string.IsNullOrWhiteSpace(cFile.Text) && !System.IO.File.Exists(cFile.Text))
                {
                    MessageBox.Show("No existe el archivo de diccionario"); cFile.Focus(); return false;
                }
            }
            return true;
        }

        private void cBack_Click(object sender, EventArgs e)
        {
            if (Step > 0) ShowStep(Step - 1);
        }

        private void cNext_Click(object sender, EventArgs e)
        {
            if (!ValidStep()) return;
            if (Step < Steps.Count - 1)
            {
                ShowStep(Step + 1);
                return;
            }
            // The dialog closes with OK only when Save succeeds. On failure the message has
            // already been shown and the wizard stays on its last step.
            if (Save())
                this.DialogResult = DialogResult.OK;
        }

        /// <summary>
        /// Arma los ajustes con el propio motor y registra la conexión (ajustes cifrados, como los guarda el repositorio).
        /// </summary>
        private bool Save()
        {
            try
            {
                // The engine is created by name with a single empty-string constructor argument. A
                // null result means there is no adapter for that engine.
                Engine Eng = (Engine)AdaptersManager.ImplementationOf(cEngine.Text, "talnoza.Data.DataAccess.Engine", new object[] { string.Empty });
                if (Eng == null)
                {
                    MessageBox.Show("No hay un adaptador de acceso a datos para el motor solicitado"); return false;
                }
                Eng.Host = cHost.Text.Trim();
                Eng.Port = cPort.Text.Trim();
                Eng.UserName = cUser.Text.Trim();
                // The password is kept exactly as typed, while the other settings are trimmed.
                Eng.Password = cPassword.Text;
                Eng.DefaultSchema = cSchema.Text.Trim();

                // A new application is registered before its first connection. Each repository
                // call is followed by a lastErrorCode check, because errors are reported there
                // rather than thrown.
                if (!ExistApplication())
                {
                    ConnectionSet.AddApplication(Application, null);
                    if (ConnectionSet.lastErrorCode != 0) { MessageBox.Show(ConnectionSet.lastError); return false; }
                }
                string dic = _sqlDicVisible ? cFile.Text.Trim() : string.Empty;
                ConnectionSet.AddConnection(Application, cName.Text.Trim(), chkDefault.Checked, cEngine.Text,
                    AdaptersManager.EncryptBase64(Eng.GetProperties()), dic);
                if (ConnectionSet.lastErrorCode != 0) { MessageBox.Show(ConnectionSet.lastError); return false; }
                return true;
            }
            catch (Exception exc)
            {
                MessageBox.Show(exc.Message);
                return false;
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
    }
}
