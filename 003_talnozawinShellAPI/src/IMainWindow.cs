/*
 * Contract for the shell's main window. It covers shortcuts, the connection lifecycle, loaded
 * modules, the main and extra service providers, settings and the user profile, MDI child forms
 * and the shell's management dialogs. Connection changes are announced through Connected,
 * Disconnecting and Disconnected, and the Raise methods let other code fire those events. It also
 * creates progress and waiting windows.
 */
using talnoza.API.DB;
using talnoza.Data.DataAccess;
using talnoza.Services;
using System;
using System.Collections.Generic;
using System.Windows.Forms;

namespace talnoza.winShellAPI
{
    public interface IMainWindow
    {
        bool AddShortcut(Shortcut obj);
        bool RemoveShortcut(string id);
        Shortcut[] GetShorcuts();
        void ShowShortcuts();
        string basePath { get; }
        bool checkLocalPassword();
        void Connect();
        event System.EventHandler<EventArgs> Connected;
        string ConnectionPath { get; }
        bool ConnectionReady { get; }
        void Disconnect();
        /// <summary>
        /// A call to Disconnect() with no argument binds to the parameterless overload, not to this
        /// one with its default.
        /// </summary>
        void Disconnect(bool prompt = true);
        event System.EventHandler<EventArgs> Disconnected;
        event System.EventHandler<EventArgsDisconnecting> Disconnecting;
        void TalnozaLogin();
        void TalnozaLogut();
        void LoadModules();
        IDictionary<string, IModuleLoadedInfo> Modules { get; }
        void RaiseConnected(EventArgs e);
        void RaiseDisconnected(EventArgs e);
        void RaiseDisconnecting(EventArgsDisconnecting e);
        IServices ServicesProvider { get; }
        Settings Settings { get; set; }
        void ShowAssemblies();
        void ShowConnectionManager();
        void ShowLicenses();
        void ShowPreferences();
        void ShowUsersManager();
        void UnloadAll();
        void AddMDIForm(Form f);

        Form activeForm { get; }
        string Epifania_URL { get; }
        IServices EpifaniaServices { get; }
        UserProfile Profile { get; }
        IServices AddRemoteConnections(string id, string url, string AppId, string account);
        IDictionary<string,IServices> OtherServiceProviders { get; }

        void HideTopTextBar();
        void setTopTextBar(string htmlText, string urlLinkText, string url, string helpUrl);
        /// <summary>
        /// With the defaults, the bar runs from 0 to 100 and has neither a cancel nor a pause
        /// button.
        /// </summary>
        IWinProgressBar newWinProgressBar(string title, int min = 0, int max = 100, bool canCancel = false, bool canPause = false);
        IWinWaiting newWinWaiting(string title, bool canCancel = false);
        void RefreshTalnozaCustomerInfo();
    }
}
