/*
 * Hosts modules in a Windows Forms MDI window that acts as their IMainWindow. Program fills
 * Modulos and calls LoadModules, which loads each assembly, creates the named class and calls
 * Initialize with this window. It then turns the option bars the module filled into top-level
 * menus, and each menu click calls back into its Option. Forms opened by modules become MDI
 * children through AddMDIForm. Shortcuts are kept only in an in-memory list.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using System.Windows.Forms;
using talnoza.Services;

namespace talnoza.winShellAPI.Example
{
    /// <summary>
    /// Ventana principal del shell: contenedor MDI cuyo menú son las barras, grupos y opciones de
    /// los módulos cargados. Lo que este ejemplo no hace lanza NotSupportedException.
    /// </summary>
    public class Shell : Form, IMainWindow, IWebViewForms
    {
        /// <summary>
        /// Program sets file and className; LoadModules fills Module.
        /// </summary>
        public class ModuloCargado : IModuleLoadedInfo
        {
            public string file { get; set; }
            public string className { get; set; }
            public Module Module { get; set; }
        }

        readonly MenuStrip menu = new MenuStrip();
        /// <summary>
        /// Keyed by className and exposed as Modules. Two entries with the same class name keep
        /// only the later one here, while both stay in Modulos.
        /// </summary>
        readonly Dictionary<string, IModuleLoadedInfo> modulos = new Dictionary<string, IModuleLoadedInfo>();
        readonly List<Shortcut> accesos = new List<Shortcut>();

        /// <summary>Módulos por cargar con LoadModules.</summary>
        public List<ModuloCargado> Modulos { get; private set; }

        /// <summary>
        /// ServicesProvider comes from the login in Program. Settings and Profile start as new,
        /// empty objects.
        /// </summary>
        public Shell(IServices servicios)
        {
            ServicesProvider = servicios;
            Modulos = new List<ModuloCargado>();
            Settings = new Settings();
            Profile = new UserProfile();
            Name = "Shell";
            Text = "Shell de ejemplo";
            IsMdiContainer = true;
            Width = 900;
            Height = 600;
            // MainMenuStrip makes WinForms merge the menus of MDI children into this strip.
            MainMenuStrip = menu;
            Controls.Add(menu);
        }

        public void LoadModules()
        {
            foreach (ModuloCargado m in Modulos)
            {
                // GetType with throwOnError=true throws when the class is missing, and the cast
                // throws when it is not a Module. Either exception leaves LoadModules, so later
                // entries are not loaded.
                m.Module = (Module)Activator.CreateInstance(Assembly.LoadFrom(m.file).GetType(m.className, true));
                m.Module.Initialize(this);
                // A module is registered only after Initialize returns, so one whose Initialize
                // throws never appears in Modules.
                modulos[m.className] = m;
                foreach (OptionsBar barra in m.Module.OptionsBars.Values)
                    AgregarBarra(barra);
            }
        }

        /// <summary>
        /// Each bar becomes one top-level menu. Each group becomes a disabled caption item, with a
        /// separator before every group but the first, and each option becomes an item indented by
        /// three spaces. The Clientes bar gives 7 items: Datos, 2 options, separator, Vistas, 2
        /// options.
        /// </summary>
        void AgregarBarra(OptionsBar barra)
        {
            ToolStripMenuItem b = new ToolStripMenuItem(barra.Caption) { Enabled = barra.Enabled, Visible = barra.Visible };
            foreach (OptionsGroup g in barra.Groups.Values)
            {
                if (b.DropDownItems.Count > 0) b.DropDownItems.Add(new ToolStripSeparator());
                b.DropDownItems.Add(new ToolStripMenuItem(g.Caption) { Enabled = false });
                foreach (Option o in g.Options.Values)
                {
                    // A local copy makes each handler capture its own option.
                    Option op = o;
                    // Enabled and Visible are read once here, so later changes to an option, group
                    // or bar do not reach the menu.
                    ToolStripMenuItem i = new ToolStripMenuItem("   " + o.Caption, o.Image16x16) { Name = o.Name, ToolTipText = o.Tip, Enabled = o.Enabled && g.Enabled };
                    i.Click += (s, e) => op.OnClick();
                    b.DropDownItems.Add(i);
                }
            }
            menu.Items.Add(b);
        }

        public IServices ServicesProvider { get; private set; }
        public Settings Settings { get; set; }
        public UserProfile Profile { get; private set; }
        public IDictionary<string, IModuleLoadedInfo> Modules { get { return modulos; } }
        public string basePath { get { return AppDomain.CurrentDomain.BaseDirectory; } }
        /// <summary>
        /// True whenever a provider was passed to the constructor; the connection itself is not
        /// checked.
        /// </summary>
        public bool ConnectionReady { get { return ServicesProvider != null; } }
        public Form activeForm { get { return ActiveMdiChild; } }

        public void AddMDIForm(Form f)
        {
            // Only sets the parent; the caller shows the form.
            f.MdiParent = this;
        }

        public bool AddShortcut(Shortcut obj) { accesos.Add(obj); return true; }
        /// <summary>
        /// Removes every shortcut with that Id and reports whether there was any.
        /// </summary>
        public bool RemoveShortcut(string id) { return accesos.RemoveAll(a => a.Id == id) > 0; }
        public Shortcut[] GetShorcuts() { return accesos.ToArray(); }

        public void UnloadAll()
        {
            // Every loaded module closes its forms before the dictionary is cleared. Modulos is
            // kept, so calling LoadModules again creates new instances.
            foreach (IModuleLoadedInfo m in modulos.Values) m.Module.CloseAll();
            modulos.Clear();
        }

        // IWebViewForms: una ventana con el WebBrowser de Windows Forms
        public bool WebViewEnableDevTools { get; set; }
        public bool WebView2Enabled { get { return true; } }
        /// <summary>
        /// The returned form has no MDI parent and is not shown; showing it is left to the caller.
        /// </summary>
        public Form ShowBrowser(string uri)
        {
            Form f = new Form { Text = uri };
            WebBrowser w = new WebBrowser { Dock = DockStyle.Fill };
            f.Controls.Add(w);
            w.Navigate(uri);
            return f;
        }

        public event EventHandler<EventArgs> Connected;
        public event EventHandler<EventArgs> Disconnected;
        public event EventHandler<EventArgsDisconnecting> Disconnecting;
        /// <summary>
        /// Each Raise method fires its event, with this window as the sender, only when it has
        /// subscribers.
        /// </summary>
        public void RaiseConnected(EventArgs e) { if (Connected != null) Connected(this, e); }
        public void RaiseDisconnected(EventArgs e) { if (Disconnected != null) Disconnected(this, e); }
        public void RaiseDisconnecting(EventArgsDisconnecting e) { if (Disconnecting != null) Disconnecting(this, e); }

        /// <summary>
        /// A new exception for each call. Every member below throws it instead of doing its work.
        /// </summary>
        static Exception NoSoportado() { return new NotSupportedException("El shell de ejemplo no ofrece esta función"); }
        public void ShowShortcuts() { throw NoSoportado(); }
        public bool checkLocalPassword() { throw NoSoportado(); }
        public void Connect() { throw NoSoportado(); }
        public string ConnectionPath { get { throw NoSoportado(); } }
        public void Disconnect() { throw NoSoportado(); }
        public void Disconnect(bool prompt = true) { throw NoSoportado(); }
        public void TalnozaLogin() { throw NoSoportado(); }
        public void TalnozaLogut() { throw NoSoportado(); }
        public void ShowAssemblies() { throw NoSoportado(); }
        public void ShowConnectionManager() { throw NoSoportado(); }
        public void ShowLicenses() { throw NoSoportado(); }
        public void ShowPreferences() { throw NoSoportado(); }
        public void ShowUsersManager() { throw NoSoportado(); }
        public string Epifania_URL { get { throw NoSoportado(); } }
        public IServices EpifaniaServices { get { throw NoSoportado(); } }
        public IServices AddRemoteConnections(string id, string url, string AppId, string account) { throw NoSoportado(); }
        public IDictionary<string, IServices> OtherServiceProviders { get { throw NoSoportado(); } }
        public void HideTopTextBar() { throw NoSoportado(); }
        public void setTopTextBar(string htmlText, string urlLinkText, string url, string helpUrl) { throw NoSoportado(); }
        public IWinProgressBar newWinProgressBar(string title, int min = 0, int max = 100, bool canCancel = false, bool canPause = false) { throw NoSoportado(); }
        public IWinWaiting newWinWaiting(string title, bool canCancel = false) { throw NoSoportado(); }
        public void RefreshTalnozaCustomerInfo() { throw NoSoportado(); }
    }
}
