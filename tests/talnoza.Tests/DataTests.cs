/*
 * Integration tests against a MariaDB server through the MY_SQL adapter, each run inside a
 * TestEnv. The TestEnv registers the adapter, provides a temp folder and drops every database it
 * handed out. The tests cover adapter lookup and construction, connection repositories kept in a
 * local XML file or in a database, named queries and entities through Driver, and the security
 * tables. They also cover an access refused for a wrong password and an unknown connection name.
 * Row saves a generic entity built from alternating field names and values, for the security test.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.IO;
using System.Linq;
using talnoza.Connections;
using talnoza.Connections.Adapters;
using talnoza.Data.DataAccess;
using talnoza.Data.DataModel;
using talnoza.Data.DataModel.AccessDriver;
using Xunit;

namespace talnoza.Tests
{
    /// <summary>
    /// Jobs N2, N3 and N5 of talnoza (006) on MariaDB through the MY_SQL adapter.
    /// </summary>
    public class DataTests
    {
        [Fact]
        public void N3_RegisteredAdapterListsAndBuildsTheMySqlEngine()
        {
            using (new TestEnv())
            {
                // TestEnv's constructor leaves the register holding only the MY_SQL adapter, so
                // the engine list is exactly that one name.
                Assert.Equal(new[] { "MY_SQL" }, AdaptersManager.Engines().ToArray());
                Assert.Equal("1.0.0.0", AdaptersManager.AdapterFor("MY_SQL").Version);

                // ImplementationOf builds the adapter's type named by its full name, passing the
                // array as constructor arguments. Here the Engine loads its SQL dictionary from
                // DicFile, and a null array builds the Access below.
                Engine e = (Engine)AdaptersManager.ImplementationOf("MY_SQL", typeof(Engine).FullName, new object[] { TestEnv.DicFile });
                Assert.Equal("MY_SQL", e.Name);
                Assert.True(e.SQLdictionary.contains("sys_5DC54612A3FD47C7969B282F530A8002"));
                Assert.IsAssignableFrom<Access>(AdaptersManager.ImplementationOf("MY_SQL", typeof(Access).FullName, null));
            }
        }

        [Fact]
        public void N2_LocalRepository_AppConnectionsDefaultDictionaryListAndOpen()
        {
            using (TestEnv env = new TestEnv())
            {
                string db = env.NewDatabase();
                IConnectionSet set = env.LocalRepository("Demo", "main", db);
                // Unlike the first connection, whose settings LocalRepository passes through
                // EncryptBase64 with no dictionary, this one stores plain settings and its own
                // dictionary file. Connections are named as connection@application.
                set.AddConnection("Demo", "second", false, "MY_SQL", TestEnv.Settings(db), TestEnv.DicFile);
                set.SetAsDefault("second@Demo");

                // read back from the file, as another program would
                IConnectionSet again = Manager.initLocalISet(Path.Combine(env.Dir, "connections.xml"));
                // Names come back in the order they were added, and the default has moved to
                // second.
                Assert.Equal(new[] { "main", "second" }, again.Connections("Demo").ToArray());
                Assert.Equal("second", again.GetDefaultConnectionName("Demo"));
                // In a local repository, the dictionary entry is the path to a file.
                Assert.True(File.Exists(again.DictionariesOf("Demo")["MY_SQL"]));
                Assert.True(again.Exist("main@Demo"));

                // NewAccess opens the connection, so Connected is already true.
                Access acc = again.NewAccess("main@Demo");
                Assert.True(acc.Connected);
                Assert.True(acc.Engine.SQLdictionary.contains("sys_5952B004B36542578302C52C03CD5159"));
                acc.disconnect();
            }
        }

        [Fact]
        public void N2_DatabaseRepository_CreatedByManager_AppConnectionsDefaultDictionaryListAndOpen()
        {
            using (TestEnv env = new TestEnv())
            {
                string repo = env.NewDatabase();
                string data = env.NewDatabase();
                // The repository database is reached through a local connections.xml holding a
                // "repo" connection. CnnRepo.FileName, QNameStorage and SqlDicPath are set first.
                // Then CreateStructDataBaseConnecction builds the repository in repo, and only
                // after that is Manager.Storage read.
                env.LocalRepository("Talnoza", "repo", repo);
                CnnRepo.FileName = Path.Combine(env.Dir, "connections.xml");
                Manager.QNameStorage = "repo@Talnoza";
                Manager.SqlDicPath = Path.GetDirectoryName(TestEnv.DicFile);
                Manager.CreateStructDataBaseConnecction(true, false, repo);

                IConnectionSet set = Manager.Storage;
                Assert.IsType<ConnectionSetDB>(set);
                set.AddApplication("Ventas", new Dictionary<string, string> { { "MY_SQL", TestEnv.DicFile } });
                set.AddConnection("Ventas", "main", true, "MY_SQL", AdaptersManager.EncryptBase64(TestEnv.Settings(data)), "");
                set.AddConnection("Ventas", "second", false, "MY_SQL", TestEnv.Settings(data), TestEnv.DicFile);
                set.SetAsDefault("second@Ventas");

                Assert.Contains("Ventas", set.Applications());
                Assert.Equal(new[] { "main", "second" }, set.Connections("Ventas").ToArray());
                Assert.Equal("second", set.GetDefaultConnectionName("Ventas"));
                // In the database repository, the dictionary entry holds the dictionary text
                // itself, which contains a query key. The local repository stores a file path
                // instead.
                Assert.Contains("sys_5952B004B36542578302C52C03CD5159", set.DictionariesOf("Ventas")["MY_SQL"]);
                Assert.True(set.Exist("main@Ventas"));
                Assert.False(set.Exist("nope@Ventas"));
                Assert.Equal(new[] { "MY_SQL" }, set.EngineTypes().ToArray());

                // named queries: "main" from the application's dictionary, "second" from its own
                foreach (string qn in new[] { "main@Ventas", "second@Ventas" })
                {
                    Access a = set.NewAccess(qn);
                    Assert.Equal("MY_SQL", a.Engine.Name);
                    // setDB switches each access to the repository database, where the first
                    // column of that named query must contain "Ventas".
                    a.setDB(repo);
                    Assert.Contains("Ventas", new Driver(a).Query.datatable("sys_5952B004B36542578302C52C03CD5159", null).Rows.Cast<DataRow>().Select(r => r[0]));
                    a.disconnect();
                }
                // a connection saved without engine takes the engine of its application's dictionary
                set.AddConnection("Ventas", "noengine", false, "", TestEnv.Settings(data), "");
                // A connection saved with empty engine and dictionary still opens.
                Access acc = set.NewAccess("noengine@Ventas");
                Assert.True(acc.Connected);
                acc.disconnect();
                set.DelConnection("noengine@Ventas");

                // Deleting main leaves only second, and DelApplication then drops the whole
                // application from the list.
                set.DelConnection("main@Ventas");
                Assert.Equal(new[] { "second" }, set.Connections("Ventas").ToArray());
                set.DelApplication("Ventas");
                Assert.DoesNotContain("Ventas", set.Applications());
            }
        }

        [Fact]
        public void N5_AccessThroughDriver_DefinitionNamedQueriesAndEntities()
        {
            using (TestEnv env = new TestEnv())
            {
                string db = env.NewDatabase();
                Access acc = env.LocalRepository("Demo", "data", db).NewAccess("data@Demo");
                Driver drv = new Driver(acc);
                // The order is create the database, select it with setDB, then create the tables.
                Assert.True(drv.Struct.CreateDatabase(db));
                Assert.True(acc.setDB(db));
                Assert.True(drv.Struct.CreateAllTables());

                // GetEntityObject gives an entity by type name. The DicDB child made by new_DicDB
                // and added to DetalleDic is saved with its parent in one save call.
                AppDB app = (AppDB)drv.GetEntityObject("AppDB");
                app.AppName = "Nómina";
                DicDB dic = app.new_DicDB();
                dic.DicEngine = "MY_SQL";
                dic.DicData = "<SQLDictionary/>";
                app.DetalleDic.add(dic);
                Assert.True(drv.Manipulation.save(app));

                AppDB back = (AppDB)drv.GetEntityObject("AppDB");
                // Loading by a filter string with WithChildrens fills DetalleDic again. The
                // child's foreign key points back at the parent, and its DicFkCnn stays null.
                Assert.True(drv.Manipulation.load(back, "AppName='Nómina'", loadLevel.WithChildrens));
                Assert.Equal(app.sys_pk, back.sys_pk);
                Assert.Equal(32, back.sys_guid.Length);
                DicDB child = (DicDB)back.DetalleDic.Single();
                Assert.Equal(app.sys_pk, child.DicFkApp.sys_pk);
                Assert.Null(child.DicFkCnn);
                // Saving the loaded entity again raises sys_recver to 2 and keeps sys_dtcreated
                // set.
                Assert.True(drv.Manipulation.save(back));
                Assert.Equal(2, back.sys_recver);
                Assert.NotNull(back.sys_dtcreated);

                Parameters p = new Parameters();
                p.add("App", "Nómina");
                // Named queries take their Parameters by name. The scalar returns the parent's
                // sys_pk for the App name, and the data table returns the dictionary's engine.
                Assert.Equal(app.sys_pk, (int?)drv.Query.scalar("sys_339D3939CA2D4CF19D0D8139A02D9E81", p));
                DataTable t = drv.Query.datatable("sys_60E6A953EDF3437BB1D9AAC11474C17C", p);
                Assert.Equal("MY_SQL", t.Rows.Cast<DataRow>().Single()[0]);
                // The rowset reader is read once and closed before the transaction below.
                IDataReader r = drv.Query.rowset("sys_5952B004B36542578302C52C03CD5159", null);
                Assert.True(r.Read());
                Assert.Equal("Nómina", r[0]);
                r.Close();

                // a rolled back transaction leaves nothing; execute counts affected rows
                Assert.True(drv.Manipulation.begin());
                Parameters pk = new Parameters();
                pk.add("App", app.sys_pk);
                Assert.Equal(1, drv.Query.execute("sys_B4602C6EA5A945938B48093DF2FC8F22", pk));
                Assert.True(drv.Manipulation.rollback());
                Assert.True(drv.Manipulation.load(back, "AppName='Nómina'", loadLevel.WithChildrens));
                Assert.Equal(1, back.DetalleDic.count);

                // logical delete hides the row; physical remove takes it away
                Assert.True(drv.Manipulation.delete("DicDB", dic.sys_pk));
                Assert.True(drv.Manipulation.load(back, "AppName='Nómina'", loadLevel.WithChildrens));
                Assert.Equal(0, back.DetalleDic.count);
                Assert.True(drv.Manipulation.remove("DicDB", dic.sys_pk));
                Assert.True(drv.Manipulation.remove("AppDB", app.sys_pk));
                Assert.False(drv.Manipulation.load(back, "AppName='Nómina'", loadLevel.EntityOnly));
                Assert.False(drv.Manipulation.remove("AppDB", app.sys_pk));
                acc.disconnect();
            }
        }

        [Fact]
        public void SecurityModel_QueriesReturnWhatTheLoginReads()
        {
            using (TestEnv env = new TestEnv())
            {
                string db = env.NewDatabase();
                Access acc = env.LocalRepository("Demo", "data", db).NewAccess("data@Demo");
                Driver drv = new Driver(acc);
                Assert.True(drv.Struct.CreateDatabase(db) && acc.setDB(db));
                // The security script is added to the dictionary as a named query called
                // "security" and run once. The test requires only that execute doesn't return -1.
                acc.Engine.SQLdictionary.add("security", File.ReadAllText(Path.Combine(Path.GetDirectoryName(TestEnv.DicFile), "MY_SQL.security.sql")));
                Assert.NotEqual(-1, drv.Query.execute("security", null));

                // Row saves each table row. The membership row links user and group by their
                // sys_pk values.
                Entity group = Row(drv, "usergroup", "GroupID", "ADMIN", "GroupName", "Administradores");
                Entity user = Row(drv, "tuser", "UserID", "ana", "UserName", "Ana", "UserPwd", "0cc175b9c0f1b6a831c399e269772661");
                Row(drv, "usergroupmember", "fk_group", group.sys_pk, "fk_user", user.sys_pk);
                Row(drv, "permission", "PermissionID", "VENTAS", "Description", "Ventas");
                // The second permission names the first as its parent through ParentID.
                Row(drv, "permission", "PermissionID", "VENTAS.CANCELAR", "ParentID", "VENTAS", "Description", "Cancelar");
                Row(drv, "usersession", "fk_user", user.sys_pk, "UserID", "ana", "Machine", "pc1", "SessionStart", DateTime.Now);

                Parameters none = new Parameters();
                // In the group query, the first column is the group's sys_pk and the fourth is the
                // group name.
                DataTable groups = drv.Query.datatable("sys_11B2CA94F3774E41B8B9F6D7698743B3", none);
                Assert.Equal(group.sys_pk, (int)groups.Rows[0][0]);
                Assert.Equal("Administradores", groups.Rows[0][3]);
                Parameters g = new Parameters();
                // grupo is passed as text and usuario as an int. A null scalar counts as 0, so the
                // check needs a positive value.
                g.add("grupo", group.sys_pk.ToString());
                Assert.Equal("ana", drv.Query.datatable("sys_17365CFE6EF0412C988B090945D5F69B", g).Rows[0]["UserID"]);
                g.add("usuario", user.sys_pk);
                Assert.True((int)(drv.Query.scalar("sys_D342B2F003FB4127A9B72ACA3C640784", g) ?? 0) > 0);
                Assert.Equal("pc1", drv.Query.datatable("sys_DC72CF95E7824424B8B9B34E0EB318AB", none).Rows[0]["Machine"]);
                Assert.Contains(drv.Query.datatable("sys_DE7A7CAD931B4D839F8B685F40E00953", none).Rows.Cast<DataRow>(), row => (string)row[0] == "VENTAS");
                IDataReader tree = drv.Query.rowset("sys_27E6DFB7D8394374A42A9BCD07D24EE3", none);
                List<string> pairs = new List<string>();
                while (tree.Read()) pairs.Add(tree.GetValue(0) + "<" + tree.GetValue(1) + ":" + tree.GetValue(3));
                tree.Close();
                Assert.Equal(new[] { "VENTAS<-:Ventas", "VENTAS.CANCELAR<VENTAS:Cancelar" }, pairs.ToArray());

                // After the logical delete of the group, the group query returns no rows.
                Assert.True(drv.Manipulation.delete("usergroup", group.sys_pk));
                Assert.Equal(0, drv.Query.datatable("sys_11B2CA94F3774E41B8B9F6D7698743B3", none).Rows.Count);
                acc.disconnect();
            }
        }

        /// <summary>Saves a generic entity of the given table with the given field/value pairs.</summary>
        private static Entity Row(Driver drv, string table, params object[] values)
        {
            // Values are read two at a time, as name then value. The field type comes from the
            // value: int gives INTEGER, DateTime gives DATE and anything else gives TEXT, so
            // ("fk_user", 7) makes an INTEGER field and ("Machine", "pc1") a TEXT one. An odd
            // count makes values[i + 1] throw, and a name that isn't a string fails the cast.
            Entity e = new Entity(table);
            for (int i = 0; i < values.Length; i += 2)
            {
                object v = values[i + 1];
                fieldTypes type = v is int ? fieldTypes.INTEGER : v is DateTime ? fieldTypes.DATE : fieldTypes.TEXT;
                e.addField(type, (string)values[i], false, false, false).setValue(v);
            }
            // A failed save fails the test with the access's last exception as its message.
            Assert.True(drv.Manipulation.save(e), drv.Access.LastException.Exception?.ToString());
            return e;
        }

        [Fact]
        public void WrongPassword_AccessStaysClosedAndKeepsTheServerError()
        {
            using (TestEnv env = new TestEnv())
            {
                IConnectionSet set = env.LocalRepository("Demo", "main", "mysql");
                // The bad connection points at the server's mysql schema, with extra text appended
                // to the configured password.
                set.AddConnection("Demo", "bad", false, "MY_SQL", TestEnv.Settings("mysql", TestEnv.Pwd + "-no-es-la-clave"), "");
                // NewAccess doesn't throw on the refused login. The access stays unconnected,
                // keeps the server's "Access denied" error, and setDB on it also fails.
                Access acc = set.NewAccess("bad@Demo");
                Assert.False(acc.Connected);
                Assert.Contains("Access denied", ((Exception)acc.LastException.Exception).Message);
                Assert.False(acc.setDB("mysql"));
            }
        }

        [Fact]
        public void MissingConnection_NewAccessThrowsTheRepositoryError()
        {
            using (TestEnv env = new TestEnv())
            {
                IConnectionSet set = env.LocalRepository("Demo", "main", "mysql");
                // An unknown connection name throws a plain Exception and sets lastErrorCode to
                // 14.
                Exception ex = Assert.Throws<Exception>(() => set.NewAccess("nope@Demo"));
                Assert.Equal(14, set.lastErrorCode);
                Assert.Contains("no existe en el repositorio", ex.Message);
            }
        }
    }
}
