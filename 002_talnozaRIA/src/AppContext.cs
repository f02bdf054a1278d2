/*
 * Holds the state that the host program and a page in the embedded browser share: an input string,
 * an output buffer, the window settings and a Services object that points back to this context.
 * The class is COM-visible, so page script can call its public members once the window registers
 * it as the scripting object. The Window getter builds an RIAWindow lazily from the settings and
 * localBasePath, so localBasePath must be set before Window is first read. The print and clipboard
 * methods use the field directly, so Window must have been read or assigned before they run.
 */
using System;
using System.Text;
using talnoza.Data.DataModel;

using System.Security.Permissions;
using System.Runtime.InteropServices;
namespace talnoza.RIA {
    [PermissionSet(SecurityAction.Demand, Name="FullTrust")]
    [ComVisible(true)]
    public class AppContext {
        private StringBuilder _output = null;
        private string _input = string.Empty;
        private WindowSettings _settings;
        private RIAWindow _Window = null;
        private string _password = null;
        private Services _Services = null;

        public AppContext () {
            Initialize();
        }
        public AppContext (string input) {
            Initialize();
            _input = input;
        }
        /// <summary>
        /// The settings XML replaces the defaults that Initialize created;
        /// WindowSettings.Deserialize throws on malformed XML, so the context is then not built.
        /// </summary>
        public AppContext (string input, string xmlSettings) {
            Initialize();
            _input = input;
            _settings = WindowSettings.Deserialize(xmlSettings);
        }
        /// <summary>
        /// A null settings argument keeps the default WindowSettings created by Initialize.
        /// </summary>
        public AppContext (string input, WindowSettings settings) {
            Initialize();
            _input = input;
            if (settings != null) {
                _settings = settings;
            }
        }

        /// <summary>
        /// Every constructor calls this first, so the buffer, the default settings and Services
        /// exist before input or settings are assigned. Services gets a back-reference so its calls
        /// reach this context's window.
        /// </summary>
        private void Initialize() {
            _output = new StringBuilder();
            _settings = new WindowSettings();

            // Inicializar la clase que publica los servicios
            Services = new Services();
            Services.Context = this;
        }

        public string localBasePath {get;set;}

        public String getInput(){
            return _input;
        }
        public void clearOutput(){
            _output.Clear();
        }
        public void addOutput(string v){
            _output.Append(v);
        }
        /// <summary>
        /// Replaces rather than appends: with "ab" in the buffer, setOutput("c") leaves "c".
        /// </summary>
        public void setOutput(string v){
            clearOutput();
            _output.Append(v);
        }
        public string getOutput(){
            return _output.ToString();
        }

        public string User {get;set;}
        public string IdConnectionOption {get;set;}
        public void SetPassword(string pwd){
            _password = pwd;
        }
        public void ParseArgs(string[] args){
        }
        public WindowSettings Settings {
            get {
                return _settings;
            }
        }

        public Services Services {
            get {
                return _Services;
            }
            set {
                _Services = value;
            }
        }
        public RIAWindow Window {
            get {
                if (_Window == null ) {
                    // Assigns through the setter so the new window also gets this context as its
                    // scripting object; an empty localBasePath makes RIAWindow fall back to the
                    // executable's folder.
                    Window = new RIAWindow(_settings,localBasePath);
                }
                return _Window;
            }
            set {
                _Window = value;
                // Exposes this object's public members to page script through window.external.
                _Window.Browser.ObjectForScripting = this;
            }
        }

        public void PrintPreviewDialog(){
            _Window.Browser.ShowPrintPreviewDialog();
        }
        public void PrintDialog(){
            _Window.Browser.ShowPrintDialog();
        }
        public void Print () {
            _Window.Browser.Print();
        }
        public void CopySelection(){
            // Runs the browser command against the current document, so it acts on whatever the
            // page has selected.
            _Window.Browser.Document.ExecCommand("Copy", false, null);
        }
        public void Paste () {
            _Window.Browser.Document.ExecCommand("Paste", false, null);
        }
        public void SelectAll(){
            _Window.Browser.Document.ExecCommand("SelectAll", false, null);
        }
    }
}
