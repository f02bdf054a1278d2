/*
 * Creates two uniquely named MySQL databases and leaves the server as it found it by dropping both
 * at the end. Connection settings are built as XML from environment variables and stored
 * encrypted. The same application dictionary file is used by the local repository, the database
 * repository and the data connection. The steps must run in order: the database repository uses
 * the local "repo" connection, and the Driver works through the local "datos" connection. The
 * process returns 1 when that data connection cannot be opened, and 0 otherwise.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.IO;
using System.Security;
using talnoza.Connections;
using talnoza.Connections.Adapters;
using talnoza.Data.DataAccess;
using talnoza.Data.DataModel;
using talnoza.Data.DataModel.AccessDriver;

namespace talnoza.Example
{
    /// <summary>
    /// Plays a program that uses talnoza: registers the MY_SQL adapter, keeps its connections in a
    /// local XML repository and in a database repository, then works with data through a Driver.
    /// Usage: talnoza.Example [work-folder]   (server: TALNOZA_DB_HOST/PORT/USER/PWD, default
    /// 127.0.0.1:3306 root without password)
    /// </summary>
    static class Program
    {
        static string Env(string name, string def)
        {
            string v = Environment.GetEnvironmentVariable(name);
            // An empty variable counts as unset, so the default is used.
            return string.IsNullOrEmpty(v) ? def : v;
        }

        static string Settings(string schema)
        {
            // Values coming from the environment are XML-escaped so that characters such as < or &
            // cannot break the element; the schema is not escaped because it is always built here
            // from the timestamped names.
            return "<Engine><Host>" + SecurityElement.Escape(Env("TALNOZA_DB_HOST", "127.0.0.1")) + "</Host>" +
                   "<Port>" + SecurityElement.Escape(Env("TALNOZA_DB_PORT", "3306")) + "</Port>" +
                   "<UserName>" + SecurityElement.Escape(Env("TALNOZA_DB_USER", "root")) + "</UserName>" +
                   "<Password>" + SecurityElement.Escape(Env("TALNOZA_DB_PWD", "")) + "</Password>" +
                   "<DefaultSchema>" + schema + "</DefaultSchema></Engine>";
        }

        static int Main(string[] args)
        {
            // Without an argument, the work folder is a fixed folder under the temporary
            // directory.
            string work = args.Length > 0 ? args[0] : Path.Combine(Path.GetTempPath(), "talnoza-example");
            Directory.CreateDirectory(work);
            string dicFile = Path.Combine(AdaptersManager.AssemblyDirectory, "SqlDic", "MY_SQL.xml");
            // The timestamp makes the database names unique for each run, down to the second, for
            // example talnoza_ex_<14 digits>_repo.
            string stamp = DateTime.Now.ToString("yyyyMMddHHmmss");
            string repoDb = "talnoza_ex_" + stamp + "_repo", dataDb = "talnoza_ex_" + stamp + "_data";

            // 1. the engine adapter
            if (!AdaptersManager.Engines().Contains("MY_SQL"))
                AdaptersManager.RegisterAdapter(Path.Combine(AdaptersManager.AssemblyDirectory, "talnoza.Data.MySql.dll"));
            // The adapter is registered only when the MY_SQL engine is not already known.
            Console.WriteLine("Adaptadores: " + string.Join(", ", AdaptersManager.Adapters()));

            // 2. local XML repository: one application, two connections
            string repoFile = Path.Combine(work, "connections.xml");
            // Deleting the file makes every run start from an empty local repository.
            if (File.Exists(repoFile)) File.Delete(repoFile);
            IConnectionSet local = Manager.initLocalISet(repoFile);
            local.AddApplication("Ejemplo", new Dictionary<string, string> { { "MY_SQL", dicFile } });
            // Connection settings are encrypted before they are stored; "repo" is added as the
            // default connection and "datos" is not.
            local.AddConnection("Ejemplo", "repo", true, "MY_SQL", AdaptersManager.EncryptBase64(Settings(repoDb)), "");
            local.AddConnection("Ejemplo", "datos", false, "MY_SQL", AdaptersManager.EncryptBase64(Settings(dataDb)), "");
            Console.WriteLine("Local: " + string.Join(", ", local.Connections("Ejemplo")) + " (predeterminada: " + local.GetDefaultConnectionName("Ejemplo") + ")");

            // 3. database repository, created by Manager through the local "repo" connection
            CnnRepo.FileName = repoFile;
            // The repository file, the storage name and the dictionary folder are all set before
            // CreateStructDataBaseConnecction, so it builds the structure in repoDb through
            // "repo@Ejemplo".
            Manager.ResetStorage();
            Manager.QNameStorage = "repo@Ejemplo";
            Manager.SqlDicPath = Path.GetDirectoryName(dicFile);
            Manager.CreateStructDataBaseConnecction(true, false, repoDb);
            IConnectionSet db = Manager.Storage;
            db.AddApplication("Ventas", new Dictionary<string, string> { { "MY_SQL", dicFile } });
            db.AddConnection("Ventas", "central", true, "MY_SQL", AdaptersManager.EncryptBase64(Settings(dataDb)), "");
            // Only "sucursal" is given its own dictionary file; "central" passes an empty one.
            db.AddConnection("Ventas", "sucursal", false, "MY_SQL", AdaptersManager.EncryptBase64(Settings(dataDb)), dicFile);
            // Connections are named as "connection@application".
            db.SetAsDefault("sucursal@Ventas");
            Console.WriteLine("Repositorio " + repoDb + ": " + string.Join(", ", db.Applications()) + " -> " +
                              string.Join(", ", db.Connections("Ventas")) + " (predeterminada: " + db.GetDefaultConnectionName("Ventas") + ")");

            // 4. data through a Driver on the local "datos" connection
            Access acc = local.NewAccess("datos@Ejemplo");
            // A failed connection ends the example with exit code 1 and nothing created in the
            // data database.
            if (!acc.Connected)
            {
                Console.WriteLine("Error: " + acc.LastException.Exception);
                return 1;
            }
            Driver drv = new Driver(acc);
            drv.Struct.CreateDatabase(dataDb);
            // The data database has to be selected before CreateAllTables, so that the tables are
            // created there.
            acc.setDB(dataDb);
            drv.Struct.CreateAllTables();

            AppDB app = (AppDB)drv.GetEntityObject("AppDB");
            app.AppName = "Nómina";
            // The child DicDB is created from its parent and added to DetalleDic, so save(app)
            // stores both.
            DicDB dic = app.new_DicDB();
            dic.DicEngine = "MY_SQL";
            dic.DicData = File.ReadAllText(dicFile);
            app.DetalleDic.add(dic);
            Console.WriteLine("save: " + drv.Manipulation.save(app) + " sys_pk=" + app.sys_pk);

            AppDB loaded = (AppDB)drv.GetEntityObject("AppDB");
            // WithChildrens loads the DicDB rows as well, which is what makes the count printed
            // below available.
            drv.Manipulation.load(loaded, "AppName='Nómina'", loadLevel.WithChildrens);
            Console.WriteLine("load: " + loaded.AppName + " con " + loaded.DetalleDic.count + " diccionario(s)");

            Parameters p = new Parameters();
            p.add("App", "Nómina");
            DataTable t = drv.Query.datatable("sys_60E6A953EDF3437BB1D9AAC11474C17C", p);
            Console.WriteLine("consulta sys_60E6A953…: " + t.Rows.Count + " fila(s), motor " + t.Rows[0][0]);

            // The child row is deleted before its parent is removed.
            Console.WriteLine("delete: " + drv.Manipulation.delete("DicDB", dic.sys_pk) + ", remove: " + drv.Manipulation.remove("AppDB", app.sys_pk));

            // the example leaves the server as it found it
            acc.Engine.SQLdictionary.add("example_drop_repo", "DROP DATABASE `" + repoDb + "`");
            // Both DROP statements are registered in the SQL dictionary under names and then
            // executed by those names; the database names are quoted with backticks.
            acc.Engine.SQLdictionary.add("example_drop_data", "DROP DATABASE `" + dataDb + "`");
            drv.Query.execute("example_drop_repo", null);
            drv.Query.execute("example_drop_data", null);
            // Disconnects after both databases have been dropped.
            acc.disconnect();
            return 0;
        }
    }
}
