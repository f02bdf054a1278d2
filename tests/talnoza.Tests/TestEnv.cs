using System;
using System.Collections.Generic;
using System.IO;
using System.Security;
using talnoza.Connections;
using talnoza.Connections.Adapters;
using talnoza.Data.DataAccess;
using Xunit;

// Manager, CnnRepo and the adapters register are static: the tests run one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace talnoza.Tests
{
    /// <summary>
    /// A temp folder, the MY_SQL adapter registered beside talnoza.dll, and the MariaDB databases a
    /// test makes (dropped at the end). The server is 127.0.0.1:3306 as root with no password unless
    /// TALNOZA_DB_HOST / TALNOZA_DB_PORT / TALNOZA_DB_USER / TALNOZA_DB_PWD say otherwise.
    /// </summary>
    public sealed class TestEnv : IDisposable
    {
        public static string Host { get { return Env("TALNOZA_DB_HOST", "127.0.0.1"); } }
        public static string Port { get { return Env("TALNOZA_DB_PORT", "3306"); } }
        public static string User { get { return Env("TALNOZA_DB_USER", "root"); } }
        public static string Pwd { get { return Env("TALNOZA_DB_PWD", ""); } }

        /// <summary>The SQL dictionary shipped with talnoza (bin/SqlDic/MY_SQL.xml).</summary>
        public static string DicFile { get { return Path.Combine(AdaptersManager.AssemblyDirectory, "SqlDic", "MY_SQL.xml"); } }

        public static string AdapterFile { get { return Path.Combine(AdaptersManager.AssemblyDirectory, "talnoza.Data.MySql.dll"); } }

        public string Dir { get; private set; }
        private readonly List<string> databases = new List<string>();

        public TestEnv()
        {
            Dir = Path.Combine(Path.GetTempPath(), "talnoza-tests-" + Guid.NewGuid().ToString("N").Substring(0, 8));
            Directory.CreateDirectory(Dir);
            // A fresh, empty adapters register beside talnoza.dll, then the adapter as a user registers it.
            File.WriteAllText(Path.Combine(AdaptersManager.AssemblyDirectory, ProcArc.AdaptersRepository),
                "<?xml version=\"1.0\"?><ArrayOfAdapterInf />");
            AdaptersManager.RegisterAdapter(AdapterFile);
            Manager.ResetStorage();
        }

        private static string Env(string name, string def)
        {
            string v = Environment.GetEnvironmentVariable(name);
            return string.IsNullOrEmpty(v) ? def : v;
        }

        /// <summary>A new database name, dropped when the test ends.</summary>
        public string NewDatabase()
        {
            string name = "tz_test_" + Guid.NewGuid().ToString("N").Substring(0, 10);
            databases.Add(name);
            return name;
        }

        /// <summary>The &lt;Engine&gt; settings of a connection to the test server.</summary>
        public static string Settings(string schema, string password = null)
        {
            return "<Engine><Host>" + SecurityElement.Escape(Host) + "</Host><Port>" + SecurityElement.Escape(Port) +
                   "</Port><UserName>" + SecurityElement.Escape(User) + "</UserName><Password>" +
                   SecurityElement.Escape(password ?? Pwd) + "</Password><DefaultSchema>" + SecurityElement.Escape(schema) +
                   "</DefaultSchema></Engine>";
        }

        /// <summary>
        /// A local repository in the temp folder holding application <paramref name="app"/> with the
        /// shipped dictionary and one default connection to <paramref name="schema"/>.
        /// </summary>
        public IConnectionSet LocalRepository(string app, string cnn, string schema)
        {
            IConnectionSet set = Manager.initLocalISet(Path.Combine(Dir, "connections.xml"));
            set.AddApplication(app, new Dictionary<string, string> { { "MY_SQL", DicFile } });
            set.AddConnection(app, cnn, true, "MY_SQL", AdaptersManager.EncryptBase64(Settings(schema)), "");
            return set;
        }

        public void Dispose()
        {
            Manager.ResetStorage();
            CnnRepo.FileName = "connections.xml";
            if (databases.Count > 0)
            {
                Engine e = (Engine)AdaptersManager.ImplementationOf("MY_SQL", typeof(Engine).FullName, new object[] { "" });
                e.SetProperties(Settings(""));
                Access acc = (Access)AdaptersManager.ImplementationOf("MY_SQL", typeof(Access).FullName, null);
                if (acc.connect(e))
                {
                    foreach (string db in databases)
                    {
                        e.SQLdictionary.add("drop", "DROP DATABASE IF EXISTS `" + db + "`");
                        acc.getDataQuery().execute("drop", null);
                    }
                    acc.disconnect();
                }
            }
            try { Directory.Delete(Dir, true); } catch (Exception) { }
        }
    }
}
