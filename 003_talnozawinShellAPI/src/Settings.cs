/*
 * Holds the application's user settings (password, skin name, advertising and data flags, a
 * profile group and an auto-update group) and stores them as a BinaryFormatter stream. Loading
 * passes through a binder that limits which type names the stream may name. Both groups derive
 * from SettingsGroup, whose Active setter raises ActiveChanged. Each group's constructor
 * subscribes a handler that clears its dependent flags when Active becomes false. The profile
 * group looks up stored profiles by the current Windows user name or by GUID, comparing text after
 * ToLower.
 */
using System;
using System.Collections.Generic;
using System.Runtime.Serialization;
using System.Runtime.Serialization.Formatters.Binary;
using System.IO;
using talnoza.Login.WinForms;

namespace talnoza.winShellAPI
{
    [Serializable]
    public class Settings
    {
        #region FUNCIONES_ESTATICAS
        /// <summary>
        /// Deserializes the whole object graph through SettingsBinder. A failure to open the file,
        /// a refused type, or a root object that is not a Settings (the cast throws) is rethrown as
        /// a plain Exception.
        /// </summary>
        public static Settings LoadFromFile(string file)
        {
            try
            {
                using (Stream fstream = File.OpenRead(file))
                {
                    BinaryFormatter bformatter = new BinaryFormatter { Binder = new SettingsBinder() };
                    return (Settings)bformatter.Deserialize(fstream);
                }
            }
            catch (Exception ex)
            {
                // Only the inner message text is carried over, so callers cannot catch the
                // specific exception type.
                throw new Exception("Error al cargar la configuración desde archivo. [" + ex.Message + "]");
            }
        }

        /// <summary>
        /// Only the types that a saved Settings holds, and the delegates of its ActiveChanged events,
        /// are read from the file; any other type is refused.
        /// </summary>
        sealed class SettingsBinder : SerializationBinder
        {
            /// <summary>
            /// Matched by FullName alone; the assembly name from the stream is ignored.
            /// </summary>
            static readonly Type[] allowed = { typeof(Settings), typeof(SettingsGroup), typeof(cTalnozaProfile), typeof(cAutoUpdates),
                typeof(profileInfo), typeof(List<profileInfo>), typeof(Credential), typeof(List<Credential>) };
            /// <summary>
            /// The ActiveChanged backing fields are serialized together with their subscribed
            /// delegates, so these core holder types must also resolve.
            /// </summary>
            static readonly string[] delegateHolders = { "System.DelegateSerializationHolder",
                "System.DelegateSerializationHolder+DelegateEntry", "System.Reflection.MemberInfoSerializationHolder" };

            public override Type BindToType(string assemblyName, string typeName)
            {
                foreach (Type t in allowed)
                {
                    if (t.FullName == typeName) return t;
                }
                // Holder types are looked up in the assembly that defines object.
                if (Array.IndexOf(delegateHolders, typeName) >= 0) return typeof(object).Assembly.GetType(typeName);
                throw new SerializationException("Tipo no admitido en la configuración: " + typeName);
            }
        }

        #endregion
        #region FUNCIONES_DE_INSTANCIA
        /// <summary>
        /// File.Create replaces any existing file. The graph written includes each group's event
        /// subscribers.
        /// </summary>
        public void SaveToFile(string file)
        {
            try
            {
                Stream fstream = File.Create(file);
                BinaryFormatter bformatter = new BinaryFormatter();
                bformatter.Serialize(fstream, this);
                fstream.Close();
            }
            catch (Exception ex)
            {
                throw new Exception("Error al guardar la configuración en archivo. [" + ex.Message + "]");
            }
        }
        #endregion

        /// <summary>
        /// The groups are built first because their flags are set right after. Setting Active to
        /// true raises ActiveChanged, but the handlers act only on false, so the true values set
        /// afterwards stay.
        /// </summary>
        public Settings()
        {
            UseTalnozaProfile = new cTalnozaProfile();
            AutoUpdates = new cAutoUpdates();
            Password = "";
            UseTalnozaProfile.Active = true;
            UseTalnozaProfile.LinkCredentials = true;
            UseTalnozaProfile.LinkWinUser = true;
            UseTalnozaProfile.RememberPwd = true;
            UseTalnozaProfile.ShowNotifications = true;

            AutoUpdates.Active = true;
            AutoUpdates.DownloadAndInstall = true;

            ShowTecAdvertisements = true;
            ShowAdvertisements = true;
            SendTecData = true;
            SkinName = "Office 2013 Dark Gray";
        }

        public string Password{get;set;}
        public string SkinName{get;set;}
        public cTalnozaProfile UseTalnozaProfile{get;set;}
        public bool ShowAdvertisements { get; set; }
        public bool ShowTecAdvertisements { get; set; }
        public bool SendTecData { get; set; }
        public cAutoUpdates AutoUpdates { get; set; }

        [Serializable]
        public class cAutoUpdates : SettingsGroup
        {
            public bool DownloadAndInstall { get; set; }

            public cAutoUpdates()
                : base()
            {
                DownloadAndInstall = true;
                // Constructors do not run during deserialization. The handler comes back from the
                // stream as a serialized delegate instead.
                ActiveChanged += cAutoUpdates_ActiveChanged;
            }

            void cAutoUpdates_ActiveChanged(object sender, EventArgs e)
            {
                // For example, setting Active to false turns DownloadAndInstall off, but setting
                // Active back to true does not turn it on again.
                if (!Active)
                {
                    DownloadAndInstall = false;
                }
            }
        }
        [Serializable]
        public class cTalnozaProfile : SettingsGroup
        {
            public bool LinkCredentials { get; set; }
            public bool RememberPwd { get; set; }
            public bool LinkWinUser { get; set; }
            public bool ShowNotifications { get; set; }
            public List<profileInfo> Profiles { get; set; }
            public cTalnozaProfile()
                : base()
            {
                ActiveChanged += cTalnozaProfile_ActiveChanged;
            }
            /// <summary>
            /// Turning the group off clears all four options. Turning it back on restores none of
            /// them.
            /// </summary>
            void cTalnozaProfile_ActiveChanged(object sender, EventArgs e)
            {
                if (!Active)
                {
                    this.LinkCredentials = false;
                    this.RememberPwd = false;
                    this.LinkWinUser = false;
                    this.ShowNotifications = false;
                }
            }

            /// <summary>
            /// Every profile whose winUser matches the current user, ignoring case, is blanked, not
            /// only the first. Profiles with a null winUser are skipped.
            /// </summary>
            public void unlinkThisWinUser()
            {
                if (this.Profiles == null)
                {
                    return;
                }

                foreach (profileInfo p in this.Profiles)
                {
                    if (p.winUser != null) {
                        if (p.winUser.ToLower() == Environment.UserName.ToLower())
                        {
                            p.winUser = "";
                        }
                    }
                }
            }

            /// <summary>
            /// Returns the first matching profile. It returns null when the list is null or nothing
            /// matches.
            /// </summary>
            public profileInfo selectProfileByWinUser()
            {
                if (this.Profiles == null)
                {
                    return null;
                }

                foreach (profileInfo p in this.Profiles)
                {
                    if (p.winUser != null)
                    {
                        if (p.winUser.ToLower() == Environment.UserName.ToLower())
                        {
                            return p;
                        }
                    }
                }

                return null;
            }

            public profileInfo selectProfile(string guid)
            {
                // ToLower is called on both guid and each profile's GUID, so neither may be null.
                if (this.Profiles == null) { return null;}


                foreach (profileInfo p in this.Profiles)
                {
                    if (p.GUID.ToLower() == guid.ToLower())
                    {
                        return p;
                    }
                }
                return null;
            }

            
        }
        [Serializable]
        public class SettingsGroup
        {
            /// <summary>
            /// Backing field for Active.
            /// </summary>
            private bool _Active;
            public event EventHandler<EventArgs> ActiveChanged;

            public bool Active
            {
                get { return _Active; }
                // The event fires on every assignment, even when the value is unchanged, so
                // handlers must tolerate repeated calls.
                set { _Active = value; if (ActiveChanged != null) { ActiveChanged(this, new EventArgs()); } }
            }
        }

        /// <summary>
        /// A stored profile, found by GUID or by winUser. An empty winUser is what
        /// unlinkThisWinUser leaves behind.
        /// </summary>
        [Serializable]
        public class profileInfo
        {
            public string GUID { get; set; }
            public string id { get; set; }
            public string pwd { get; set; }
            public string winUser { get; set; }

            public List<Credential> Credentials { get; set; }
        }

        
    }
}
