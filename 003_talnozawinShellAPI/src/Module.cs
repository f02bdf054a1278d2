/*
 * Abstract base for a shell module that tracks its MDI child forms in a name-keyed dictionary and
 * exposes option bars, options and favorites dictionaries for the host to fill and read.
 * Initialize must run before anything that opens a form or checks the session, because those paths
 * read MainWindow, which stays null until then. AddForm registers a form under its Name and hooks
 * FormClosed so the entry disappears when the form closes. ShowBrowserWindow and showRIAForm open
 * a form the first time a key is seen and only activate it on later calls.
 */
using System;
using System.Collections.Generic;
using System.Windows.Forms;
using talnoza.RIA;
using talnoza.Services;

namespace talnoza.winShellAPI
{
    public abstract class Module : IModule
    {
        private IMainWindow _mainWindow = null;
        private Dictionary<string, OptionsBar> _optionsbars = new Dictionary<string, OptionsBar>();
        private Dictionary<string, OptionsGroup> _favorites = new Dictionary<string, OptionsGroup>();
        private bool _enabledCnnWiz = false;
        private Dictionary<string, Option> _options = new Dictionary<string, Option>();
        /// <summary>
        /// Open forms keyed by Form.Name; the key and the form's Name must stay equal, because the
        /// FormClosed handler removes the entry by the form's current Name.
        /// </summary>
        private Dictionary<string, Form> _Forms = new Dictionary<string, Form>();

        public abstract bool ShowConnectionWizard();
        public HashSet<string> Applications{get;set;}
        public int Version { get; set; }
        public string Description { get; set; }
        public string URL { get; set; }
        protected void setEnabledCnnWiz(bool v)
        {
            _enabledCnnWiz = v;
        }

        public bool EnabledConnectionWizard { get { return _enabledCnnWiz; } }

        public void ShowBrowserWindow(string uri) {
            try
            {
                // Placeholders are substituted before the lookup, so the finished URI, not the
                // template, is the dictionary key and the form's name.
                uri = uri.Replace("@idSession", MainWindow.ServicesProvider.IdSession)
                    .Replace("@account", MainWindow.ServicesProvider.Account);

                // The cast throws when the main window does not implement IWebViewForms; the catch
                // below turns that into an error message box.
                IWebViewForms mw = (IWebViewForms)MainWindow;
                if (!mw.WebView2Enabled)
                {
                    MessageBox.Show("Esta característica no está disponible, necesita actualizar algunos componentes para habilitar el runtime de Microsoft WebView2", "Talnoza Windows Desktop Cliente V10", MessageBoxButtons.OK, MessageBoxIcon.Error);
                    return;
                }

                // AddForm already sets the form's Name to uri and hooks closing cleanup, so the
                // Name assignment that follows repeats it.
                if (!_Forms.ContainsKey(uri))
                {
                    AddForm(uri, mw.ShowBrowser(uri));
                    
                    _Forms[uri].Name = uri;
                    MainWindow.AddMDIForm(_Forms[uri]);
                    _Forms[uri].WindowState = FormWindowState.Maximized;
                    _Forms[uri].Show();
                }
                else
                {
                    _Forms[uri].Activate();
                }
            }catch(Exception ex)
            {
                MessageBox.Show(ex.Message, "Talnoza Windows Desktop Cliente V10", MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
        }

        protected void showRIAForm(string id, string url,string title,System.Drawing.Icon icon, object ObjectForScripting = null)
        {
            // This method has no try/catch, so exceptions from building the window or navigating
            // reach the caller, unlike ShowBrowserWindow.
            if(MainWindow.ServicesProvider == null)
            {
                MessageBox.Show("No se ha inicializado el proveedor de servicios o no hay una conexión válida");
                return;
            }

            // The key is id, not the URL, so a second call with the same id but a different url
            // only activates the existing window and does not navigate it.
            if (!_Forms.ContainsKey(id))
            {
                WindowSettings ws = new WindowSettings();
                ws.Title = title;
                this.AddForm(id, new RIAWindow(ws));
                _Forms[id].Name = id;
                if (icon != null)
                {
                    _Forms[id].Icon = icon;
                }

                // Assigned before Navigate, so the scripting object is already in place when the
                // page first loads.
                if (ObjectForScripting != null)
                {
                    ((RIAWindow)_Forms[id]).Browser.ObjectForScripting = ObjectForScripting;
                }

                ((RIAWindow)_Forms[id]).Navigate(
                    url.Replace("@idSession", MainWindow.ServicesProvider.IdSession).Replace("@account", MainWindow.ServicesProvider.Account)
                    );
                MainWindow.AddMDIForm(_Forms[id]);
                _Forms[id].WindowState = FormWindowState.Maximized;
                _Forms[id].Show();

                return;
            }
            else
            {
                _Forms[id].Activate();
            }
        }

        public Dictionary<string, Form> Forms { get { return _Forms; } }

        public void CloseAll()
        {
            // Close raises FormClosed, whose handler removes the form from _Forms; looping over a
            // copied list avoids changing the dictionary while it is being enumerated.
            foreach (Form f in new List<Form>(_Forms.Values))
            {
                f.Close();
            }
        }

        public void AddForm(string name, Form frm)
        {
            frm.Name = name;
            AddForm(frm);
        }

        public void AddForm(Form frm)
        {
            // A blank or whitespace name is rejected because the name is the dictionary key.
            if(string.IsNullOrWhiteSpace(frm.Name))
            {
                throw new Exception("Todos los formularios deben tener un nombre único y válido como identificador");
            }
            // Dictionary.Add throws ArgumentException if a form with the same name is already
            // registered.
            _Forms.Add(frm.Name, frm);
            frm.FormClosed += frm_FormClosed;
        }

        void frm_FormClosed(object sender, FormClosedEventArgs e)
        {
            // Removes by the name the form has when it closes; if Name was changed after
            // registration, the old entry stays.
            _Forms.Remove(((Form)sender).Name);
        }

        public Module()
        {
            Applications = new HashSet<string>();
        }

        /// <summary>
        /// Overrides must call this base method, otherwise MainWindow remains null.
        /// </summary>
        public virtual void Initialize(IMainWindow mainWindow)
        {
            _mainWindow = mainWindow;
        }

        public IMainWindow MainWindow { get { return _mainWindow; } }
        public Dictionary<string, OptionsBar> OptionsBars { get { return _optionsbars; } }
        public Dictionary<string, Option> AllOptions { get { return _options; } }
        public Dictionary<string, OptionsGroup> Favorites { get { return _favorites; } }

        /// <summary>
        /// Returns true only when the session data has a "qname" containing '@' and the text
        /// between the first and second '@' matches one entry of Applications ignoring case; for
        /// example qname "x@Sales" matches an application "sales". An empty Applications set always
        /// gives false.
        /// </summary>
        protected bool ValidateAppId()
        {
            if (MainWindow.ServicesProvider == null)
            {
                return false;
            }

            if (MainWindow.ServicesProvider.DataSession == null)
            {
                return false;
            }

            if(!MainWindow.ServicesProvider.DataSession.ContainsKey("qname"))
            {
                return false;
            }

            if (MainWindow.ServicesProvider.DataSession["qname"].IndexOf('@') < 0)
            {
                return false;
            }

            foreach (string app in Applications)
            {
                // Split('@')[1] takes only the segment after the first '@', so "a@b@c" compares
                // "b".
                if (MainWindow.ServicesProvider.DataSession["qname"].Split('@')[1].ToLower() == app.ToLower())
                {
                    return true;
                }
            }

            return false;
        }
    }
}
