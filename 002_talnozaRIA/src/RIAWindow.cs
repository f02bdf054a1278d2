using System;
using System.IO;
using System.Diagnostics;
using System.Security.Permissions;
using System.Windows.Forms;
using Microsoft.Win32;






namespace talnoza.RIA {
    public enum WindowStateConstants {
        Normal,
        Minimized,
        Maximized
    }

    public partial class RIAWindow : Form {

        // objecto que encapsula las propiedades de la ventana actual
        private WindowSettings _settings = null;
        /// <summary>
        /// Only flags the condition; the window is still built and callers decide what to do.
        /// </summary>
        private bool _VersionNotSupported = false;

        // Clave de Version emulacion por parte del usuario actual, no impacta implicitamente a usuarios
        private const string key_user_emulation = @"Software\Microsoft\Internet Explorer\Main\FeatureControl\FEATURE_BROWSER_EMULATION";
        // Clave de la version de Internet explorer a usar, impacto general, no VERRA EL TRACKING de errores de Script, es util para el Debug.
        private const string key_win_emulation = @"SOFTWARE\Microsoft\Internet Explorer\Main\FeatureControl\FEATURE_BROWSER_EMULATION";
        // Clave de emulacion para aplicaciones de 32bits en plataformas de 64...
        private const string key_wow_emulation = @"SOFTWARE\Wow6432Node\Microsoft\Internet Explorer\Main\FeatureControl\FEATURE_BROWSER_EMULATION";

        private const string default_file = "default.htm";
        
        public string localBasePath {get;set;}
        public RIAWindow () {
            _settings = new WindowSettings();
            Initialize();
        }
        public RIAWindow (WindowSettings settings) {
            _settings = (settings != null) ? settings : new WindowSettings();
            Initialize();
        }
        public RIAWindow(WindowSettings settings, string localPath){
            _settings = (settings != null) ? settings : new WindowSettings();
            localBasePath = localPath;
            Initialize();
        }

        /// <summary>
        /// Emulation values are written before InitializeComponent creates the WebBrowser control,
        /// so they are in place when the control starts.
        /// </summary>
        private void Initialize() {
            
            // Comprobar que se ejecuta en una version adecuada de Internet Explorer
            this.CheckIEEmulationMode();
            if (this.MajorIEVersion() < _settings.IEMinVer) {
                _VersionNotSupported = true;
            }

            InitializeComponent();

            this.ApplySettings();

            // inicializar la ruta de trabajo local
            if ( string.IsNullOrEmpty(localBasePath) ) {
                // Without a path, the executable's folder is used.
                this.localBasePath = System.IO.Path.GetDirectoryName(Process.GetCurrentProcess().MainModule.FileName);
            }

            // Si existe un programa que survirá como origen para cargarse al iniciar
            // lo activamos
            if ( File.Exists(Path.Combine(localBasePath,this.defaultPageFileName)) ) {
                // default.htm is optional. Without it the browser stays blank until Navigate or
                // Services.Run is called.
                Browser.Navigate(new Uri(System.IO.Path.Combine(localBasePath,this.defaultPageFileName)).AbsoluteUri);
            }
        }

        public void Navigate(string url){
            Browser.Navigate(url);
        }
        public string defaultPageFileName {
            get {
                return default_file;
            }
        }
        public bool IERequiredNotSupported {
            get {
                return _VersionNotSupported;
            }
        }

        // Aplica las opciones descritas en las referencias a _settings
        private void ApplySettings() {

            this.SetIcon(_settings.Icon);
            this.Text = _settings.Title;
            this.Width = _settings.Width;
            this.Height = _settings.Height;

            switch (_settings.State) {
                case WindowStateConstants.Normal :
                    this.WindowState = FormWindowState.Normal;
                    break;
                case WindowStateConstants.Minimized:
                    this.WindowState = FormWindowState.Minimized;
                    break;
                case WindowStateConstants.Maximized :
                    this.WindowState = FormWindowState.Maximized;
                    break;
                // Unknown values leave the form's current state.
                default:
                    break;
            }

            // FullMode takes precedence over Sizable.
            if (_settings.FullMode) {
                // La ventana se creará sin barra de título
                // sin menu, sin maexmizador, y sin tamaño, ocupará el espacio total de la pantalla
                this.FormBorderStyle = FormBorderStyle.None;
            } else if (_settings.Sizable) {
                this.FormBorderStyle = FormBorderStyle.Sizable;
            } else {
                this.FormBorderStyle = FormBorderStyle.FixedSingle;
                // Fixed-size windows also lose the maximize button, so their size cannot change.
                this.MaximizeBox = false;
            }
        }
        /// <summary>
        /// Any file works, because its associated shell icon is used. A missing file or an
        /// extraction error keeps the designer icon.
        /// </summary>
        private void SetIcon(string p) {
            if (string.IsNullOrEmpty(p)) {
                return; // nothing to need
            }

            try {

                if (File.Exists(p)) {
                    this.Icon = System.Drawing.Icon.ExtractAssociatedIcon(p);
                    return; 
                }

            } catch (Exception) {
                // Ignorar Cualquier error al cargar el icono
            }

            // Uso incorrecto de icono no implica error
        }
        

        enum RegistryTree {
            currentUser,
            localMachine
        };
        /// <summary>
        /// For HKCU the key is created if missing. For HKLM an existing key is only opened for
        /// writing, which usually needs elevation. Any failure, including a missing key, is
        /// ignored.
        /// </summary>
        private void setRegistryKey(RegistryTree tree, string key, string subkey, System.Int32 value){
            try {
                RegistryKey rk;
                if (tree == RegistryTree.currentUser) {
					rk = Registry.CurrentUser.CreateSubKey(key);
				} else {
                    rk = Registry.LocalMachine.OpenSubKey(key, true);
                }
                rk.SetValue(subkey,value,RegistryValueKind.DWord);
            } catch (Exception) {
                // Ignorar los errores, solo usado para eliminar mensajes estupidos, y resolver el lack de espacio en las pantallas.
            }
        }

        /// <summary>
        /// Reads under HKCU only; a missing key or value returns 0.
        /// </summary>
        private int RegistryKeyValue(string key, string subkey){
            RegistryKey rk = Registry.CurrentUser.OpenSubKey(key);
            if (rk == null){ return 0; }
            return Convert.ToInt32((rk.GetValue(subkey) == null) ? (object) 0 : rk.GetValue(subkey));
        }

        public int currentUserEmulationVersion(){
            return RegistryKeyValue(key_user_emulation,Path.GetFileName(Process.GetCurrentProcess().MainModule.FileName));
        }
        public int WinEmulationVersion(){
            return RegistryKeyValue(key_win_emulation,Path.GetFileName(Process.GetCurrentProcess().MainModule.FileName));
        }
        public int WOWEmulationVersion(){
            return RegistryKeyValue(key_wow_emulation,Path.GetFileName(Process.GetCurrentProcess().MainModule.FileName));
        }
        // Nos aseguramos que la version actual del motor de Internet Eplorer sea la mayor posible para obtener la mejor experiencia posible.
        public void CheckIEEmulationMode () {
            // Propaga el error si no puede continuar...
            int iever = this.MajorIEVersion();

            // The value is named after this executable's file name, so only this program is
            // affected. The major version, such as 11, is compared with the stored DWORD. Once
            // 11001 is stored the test is false and later runs write nothing.
            if (iever > currentUserEmulationVersion()) {
				// configurar la version del emulador local while we are not elevated
				this.setRegistryKey(RegistryTree.currentUser, key_user_emulation, Path.GetFileName(Process.GetCurrentProcess().MainModule.FileName), this.VersionConstant(iever));

                // configurar la version de emulacion local (si se ejecutara la aplicacion en un servidor habria que basarse en la VERSION 32Bits o 64Bits)
                this.setRegistryKey(RegistryTree.localMachine, key_win_emulation, Path.GetFileName(Process.GetCurrentProcess().MainModule.FileName), this.VersionConstant(iever));
                this.setRegistryKey(RegistryTree.localMachine, key_wow_emulation, Path.GetFileName(Process.GetCurrentProcess().MainModule.FileName), this.VersionConstant(iever));

            }
        }

        /// <summary>
        /// Versions below 8 map to 7000, and anything above 11 maps to 11001.
        /// </summary>
        private int VersionConstant(int version) {
            if (version < 8) {
                return 7000; // IE7 or less
            }

            switch (version) {
                case 8:
                    return 8888; // Trident 4 IE8 mode
                case 9:
                    return 9999; // IE9
                case 10: 
                    return 10001; // IE10
                case 11: 
                    return 11001; // IE11
                default:
                    return 11001; // El resto de los navegadores
            }
        }



        /// <summary>
        /// Returns the highest major version among the three values. A missing key or value counts
        /// as 0, so with no IE data the result is 0.
        /// </summary>
        public int MajorIEVersion(){

            string subKey = @"Software\Microsoft\Internet Explorer";
            // obtener los valores desde el subkey de IE en HKLM, pues estamos interesados en la version instalada en el host
            string ver = null, svcVer = null, w2kVer = null;
            int max_ver = 0;

            RegistryKey localMachineKey = Registry.LocalMachine.OpenSubKey(subKey, false);
            try{
                // Obtiene la version basica de por ejemplo Internet Explorer 9
                ver = localMachineKey.GetValue("Version").ToString();
            }catch (Exception) {}

            try{
                // Obtiene la version basica de por ejemplo Windows 7
                svcVer = localMachineKey.GetValue("svcVersion").ToString();
            }catch (Exception) {}
                
            try{
                // Obtiene la Version de windows XP
                w2kVer = localMachineKey.GetValue("W2kVersion").ToString();
            }catch (Exception) {}

            max_ver = (this.parseFirstKeyVer(ver) > max_ver) ? this.parseFirstKeyVer(ver) : max_ver;
            max_ver = (this.parseFirstKeyVer(w2kVer) > max_ver) ? this.parseFirstKeyVer(w2kVer) : max_ver;
            max_ver = (this.parseFirstKeyVer(svcVer) > max_ver) ? this.parseFirstKeyVer(svcVer) : max_ver;
             
            return max_ver;
           
        }

        /// <summary>
        /// Takes the text before the first dot, so "9.11.9600" gives 9. A value with no dot, a
        /// leading dot or a non-numeric start gives 0.
        /// </summary>
        private int parseFirstKeyVer(string data) {
            if (data == null){return 0;}
            try {
                if (data.IndexOf('.') > 0){
                    return int.Parse(data.Split('.')[0]);
                }
            } catch (Exception) {
            }
            return 0;
        }



    }
}
