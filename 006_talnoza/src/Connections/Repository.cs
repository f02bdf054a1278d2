/*
 * Holds the applications that own saved connections as a serializable object graph. Each
 * application has a list of connections and a list of SQL dictionary files keyed by engine type.
 * Repository and AppItem find items by name without regard to case. They create their lists on the
 * first Add, so a freshly built object answers lookups with false, -1 or null instead of failing.
 * AppItem.Add clears the Default flag on the other connections whenever the added connection has
 * it set.
 */
using System;
using System.Collections.Generic;

namespace talnoza.Connections
{
    [Serializable]
    public class Repository
    {
        public List<AppItem> Applications { get; set; }

        /// <summary>
        /// Lowercases the stored name and the trimmed argument before comparing, so a stored
        /// "Sales" matches " SALES ". The stored name itself is not trimmed, and the argument must
        /// not be null.
        /// </summary>
        public Boolean Exist(string AppName)
        {
            if (Applications == null) { return false; }
            foreach (AppItem itm in Applications)
            {
                if (itm.Name.ToLower() == AppName.Trim().ToLower())
                {
                    return true;
                }
            }
            return false;
        }

        /// <summary>
        /// A name that Exist already matches makes this return false and leaves the existing entry
        /// as it was; the entry is not replaced.
        /// </summary>
        public Boolean Add(AppItem App)
        {
            if (Applications == null) { Applications = new List<AppItem>(); }

            if (Exist(App.Name)) { return false; }
            
            Applications.Add(App);
            return true;
        }

        /// <summary>
        /// Gives the zero-based position of the first match under the same rule as Exist, or -1
        /// when nothing matches or the list was never created.
        /// </summary>
        public int Index(string AppName)
        {
            if (Applications == null) { return -1; }

            int pos = 0;
            foreach (AppItem itm in Applications)
            {
                if (itm.Name.ToLower() == AppName.Trim().ToLower())
                {
                    return pos;
                }
                pos++;
            }

            return -1;
        }

        /// <summary>
        /// Goes through Index, so a missing list yields -1 and a false result before RemoveAt is
        /// reached.
        /// </summary>
        public bool Remove(string AppName)
        {
            int pos = Index(AppName);
            if (pos < 0) { return false; }

            Applications.RemoveAt(pos);
            return true;
        }

        /// <summary>
        /// Unlike Exist and Index, a null or empty name is checked first and returns null.
        /// </summary>
        public AppItem Get(string AppName)
        {
            if (Applications == null) { return null; }
            
            if (String.IsNullOrEmpty(AppName)) { return null; }

            foreach (AppItem itm in Applications)
            {
                if (itm.Name.ToLower() == AppName.Trim().ToLower())
                {
                    return itm;
                }
            }

            return null;
        }

    }

    [Serializable]
    public class AppItem
    {
        public String Name { get; set; }
        public List<SQLDictionary> SQLDictionaries { get; set; }
        public List<CnnItem> Connections { get; set; }

        /// <summary>
        /// Adds, updates or removes the dictionary file for one engine type, which must match
        /// exactly, including case. An existing entry takes the new file, or is removed when the
        /// file is null or empty. A missing entry is added only for a non-empty file. Any exception
        /// is caught and reported as false.
        /// </summary>
        public Boolean SetDictionary(string EngineType, string file)
        {
            try
            {
                if (SQLDictionaries == null)
                { SQLDictionaries = new List<SQLDictionary>(); }

                int pos = 0;
                bool Find = false;
                foreach (SQLDictionary itm in SQLDictionaries)
                {
                    if (itm.EngineType == EngineType)
                    { Find = true; break; }
                    pos++;
                }

                // Example: with ("SQLServer", "a.xml") stored, passing "b.xml" replaces the file
                // and passing "" removes the entry. Passing "" for an engine type that is not
                // listed changes nothing but still returns true.
                if (Find)
                {
                    if (String.IsNullOrEmpty(file))
                    { SQLDictionaries.RemoveAt(pos); }
                    else
                    { SQLDictionaries[pos].File = file; }
                }
                else
                {
                    if (!String.IsNullOrEmpty(file))
                    {
                        SQLDictionary dic = new SQLDictionary();
                        dic.EngineType = EngineType;
                        dic.File = file;
                        SQLDictionaries.Add(dic);
                    }
                }

                return true;
            }
            catch (Exception )
            {
                return false;
            }
        }

        /// <summary>
        /// Returns string.Empty, not null, when there is no list or no entry for the engine type.
        /// </summary>
        public string GetDictionary(string EngineType)
        {
            if (SQLDictionaries != null)
            {
                foreach (SQLDictionary itm in SQLDictionaries)
                {
                    if (itm.EngineType == EngineType)
                    {
                        return itm.File;
                    }
                }
            }
            return string.Empty;
        }

        public Boolean Exist(string CnnName)
        {
            if (Connections == null) { return false; }

            foreach (CnnItem itm in Connections)
            {
                if (itm.Name.ToLower() == CnnName.Trim().ToLower())
                {
                    return true;
                }
            }
            return false;
        }

        public CnnItem Get(string CnnName)
        {
            if (Connections == null) { return null; }
            foreach (CnnItem itm in Connections)
            {
                if (itm.Name.ToLower() == CnnName.Trim().ToLower())
                {
                    return itm;
                }
            }
            return null;
        }

        /// <summary>
        /// Adding a connection flagged Default clears that flag on every connection already in the
        /// list, so the new one becomes the default.
        /// </summary>
        public Boolean Add(CnnItem Cnn)
        {
            if (Connections == null) { Connections = new List<CnnItem>(); }

            if (Exist(Cnn.Name)) { return false; }
            // This runs after the duplicate check, so a rejected duplicate leaves the current
            // default as it was.
            if (Cnn.Default)
            {
                foreach (CnnItem itm in Connections)
                {
                    itm.Default = false;
                }
            }
            Connections.Add(Cnn);
            return true;

        }

        public int Index(string CnnName)
        {
            if (Connections == null) { return -1; }

            int pos = 0;
            foreach (CnnItem itm in Connections)
            {
                if (itm.Name.ToLower() == CnnName.Trim().ToLower())
                {
                    return pos;
                }
                pos++;
            }

            return -1;
        }

        public Boolean Remove(string CnnName)
        {
            int pos = Index(CnnName);
            if (pos < 0) { return false; }

            Connections.RemoveAt(pos);
            return true;
        }

        /// <summary>
        /// Returns the first connection with its flag set, or null when none has it or the list was
        /// never created.
        /// </summary>
        public CnnItem Default()
        {
            if (Connections == null) { return null; }
            foreach (CnnItem itm in Connections)
            {
                if (itm.Default)
                {
                    return itm;
                }
            }
            return null;
        }
    }

    [Serializable]
    public class CnnItem
    {
        const string E_Key = "<ENCRYPTION_KEY>";

        public String Name { get; set; }
        public String EngineType { get; set; }
        public String XmlSettings { get; set; }
        public String SQLDic { get; set; }
        public Boolean Default { get; set; }

        public void SetXmlSettings(string xml)
        {
            XmlSettings = xml;
        }

        public string GetXmlSettings()
        {
            return XmlSettings;
        }

    }

    [Serializable]
    public class SQLDictionary
    {
        public string EngineType { get; set; }
        public string File { get; set; }

    }
}
