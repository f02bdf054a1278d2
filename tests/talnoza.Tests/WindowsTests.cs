/*
 * Drives the connection windows and the bulk GlobalAction jobs as a user would. Gui.Run shows each
 * window on its own STA thread, while the test thread finds controls, sets text, clicks buttons
 * and answers message boxes. The N1 tests point CnnRepo.FileName at the temp repository before
 * opening a window, then check the outcome by reloading connections.xml with initLocalISet. The N4
 * tests build a Bulk of one application with two connections to fresh databases, run one
 * DataAction over them through GlobalAction.Do, and then check databases, files, logs or the
 * repository. Every wait in Gui polls under a time limit, so a window that never appears or
 * changes fails the test instead of hanging it.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using System.Windows.Forms;
using talnoza.Connections;
using talnoza.Connections.Adapters;
using talnoza.Data.DataAccess;
using talnoza.Descriptors.Log;
using Xunit;

namespace talnoza.Tests
{
    /// <summary>
    /// Jobs N1 (the connection windows) and N4 (GlobalAction jobs through frmProc), under Xvfb,
    /// on MariaDB through the MY_SQL adapter. The windows are driven from the test thread as a user
    /// would: find the control, type into it, press the button.
    /// </summary>
    public class WindowsTests
    {
        // ---------- N1: connection windows ----------

        [Fact]
        public void N1_Select_OpenConnectionWindow_GivesTheChosenConnection()
        {
            using (TestEnv env = new TestEnv())
            {
                // Matriz becomes the default through LocalRepository. Sucursal's schema "x" is
                // never created, because this test only lists and picks connections.
                IConnectionSet set = env.LocalRepository("Ventas", "Matriz", env.NewDatabase());
                set.AddConnection("Ventas", "Sucursal", false, "MY_SQL", TestEnv.Settings("x"), "");
                // CnnRepo.FileName is set to the temp repository before Manager.Select runs.
                // TestEnv.Dispose sets it back to connections.xml.
                CnnRepo.FileName = Path.Combine(env.Dir, "connections.xml");

                // Select runs on the window thread and returns the chosen connection as
                // name@application.
                string chosen = Gui.Run(() => Manager.Select("Ventas", true), () =>
                {
                    Form f = Gui.WaitForm("OpenConnectionWindow");
                    ListView lvw = (ListView)Gui.Find(f, "lvwConnections");
                    // the default connection wears the first image
                    Assert.Equal("Matriz:0 Sucursal:1", Gui.Get(f, () => string.Join(" ", lvw.Items.Cast<ListViewItem>().Select(i => i.Text + ":" + i.ImageIndex))));
                    // Click doesn't wait, so DismissMessage waits for the refusal box and closes
                    // it before any item is selected.
                    Gui.Click(f, "button1");               // nothing selected: refused
                    Gui.DismissMessage(f);
                    // The item is selected through Invoke, so the change happens on the window's
                    // thread.
                    f.Invoke((Action)(() => lvw.Items[1].Selected = true));
                    Gui.Click(f, "button1");
                });
                Assert.Equal("Sucursal@Ventas", chosen);
            }
        }

        [Fact]
        public void N1_AddConnection_WConnectionWizard_RegistersAWorkingConnection()
        {
            using (TestEnv env = new TestEnv())
            {
                string db = env.NewDatabase();
                // The connection the wizard adds must be able to connect, so its database is
                // created first.
                CreateDatabase(db);
                env.LocalRepository("Ventas", "Matriz", db);
                CnnRepo.FileName = Path.Combine(env.Dir, "connections.xml");

                // The pages are stepped with cNext in this order: name, then server and login,
                // then schema, then dictionary file. Each refusal shows a message box that must be
                // dismissed before the next value is typed.
                bool added = Gui.Run(() => Manager.AddConnection("Ventas", "MY_SQL", true, false), () =>
                {
                    Form f = Gui.WaitForm("WConnection");
                    Assert.Equal("MY_SQL", Gui.Get(f, () => Gui.Find(f, "cEngine").Text));
                    Gui.SetText(f, "cName", "Matriz");     // name already used: refused
                    Gui.Click(f, "cNext");
                    Gui.DismissMessage(f);
                    Gui.SetText(f, "cName", "Sucursal");
                    Gui.Click(f, "cNext");
                    Gui.SetText(f, "cHost", TestEnv.Host);
                    Gui.SetText(f, "cPort", TestEnv.Port);
                    Gui.SetText(f, "cUser", TestEnv.User);
                    Gui.SetText(f, "cPassword", TestEnv.Pwd);
                    Gui.Click(f, "cNext");                 // schema required: refused
                    Gui.DismissMessage(f);
                    Gui.SetText(f, "cSchema", db);
                    Gui.Click(f, "cNext");
                    Gui.SetText(f, "cFile", TestEnv.DicFile);
                    Gui.Click(f, "cNext");                 // Finalizar
                });

                Assert.True(added);
                // Reloading connections.xml checks that the wizard saved the connection and that
                // it opens with the typed schema and with the dictionary from DicFile.
                IConnectionSet again = Manager.initLocalISet(Path.Combine(env.Dir, "connections.xml"));
                Assert.Equal(new[] { "Matriz", "Sucursal" }, again.Connections("Ventas").ToArray());
                Access acc = again.NewAccess("Sucursal@Ventas");
                Assert.True(acc.Connected);
                Assert.Equal(db, acc.Engine.DefaultSchema);
                Assert.True(acc.Engine.SQLdictionary.contains("sys_5DC54612A3FD47C7969B282F530A8002"));
                acc.disconnect();
            }
        }

        [Fact]
        public void N1_Manage_ConnectionsManagerWindow_AppsDefaultDictionaryAndDelete()
        {
            using (TestEnv env = new TestEnv())
            {
                IConnectionSet set = env.LocalRepository("Ventas", "Matriz", env.NewDatabase());
                set.AddConnection("Ventas", "Sucursal", false, "MY_SQL", TestEnv.Settings("x"), "");
                // The application's MY_SQL dictionary is set to an empty path, and the dictionary
                // dialog below later sets it to DicFile.
                set.SetDictionary("Ventas", "MY_SQL", "");
                CnnRepo.FileName = Path.Combine(env.Dir, "connections.xml");

                Gui.Run(() => { Manager.Manage(); return 0; }, () =>
                {
                    Form f = Gui.WaitForm("ConnectionsManagerWindow");
                    ListBox apps = (ListBox)Gui.Find(f, "lstApplications");
                    ListView cnns = (ListView)Gui.Find(f, "lvwConnections");
                    Gui.SetText(f, "cNewApp", "Nomina");
                    Gui.Click(f, "cAddApp");
                    // The window updates after the asynchronous click, so Until polls the list on
                    // the window's thread rather than reading it once.
                    Gui.Until(f, () => apps.Items.Contains("Nomina"));
                    // Selecting Ventas fills lvwConnections with its two connections, which the
                    // following steps index.
                    f.Invoke((Action)(() => apps.SelectedItem = "Ventas"));

                    f.Invoke((Action)(() => cnns.Items[1].Selected = true));
                    Gui.Click(f, "cDefault");
                    // Until waits for the list to hold two connections and for the second one's
                    // second column to read "Sí".
                    Gui.Until(f, () => cnns.Items.Count == 2 && cnns.Items[1].SubItems[1].Text == "Sí");

                    Gui.Click(f, "cDictionary");
                    // cDictionary opens WSetDictionary as a separate form. After cOk, the
                    // manager's dictionary list must hold exactly one entry, MY_SQL.
                    Form d = Gui.WaitForm("WSetDictionary");
                    d.Invoke((Action)(() => ((ComboBox)Gui.Find(d, "cEngine")).SelectedItem = "MY_SQL"));
                    Gui.SetText(d, "cFile", TestEnv.DicFile);
                    Gui.Click(d, "cOk");
                    ListView dics = (ListView)Gui.Find(f, "lvwDictionaries");
                    Gui.Until(f, () => dics.Items.Count == 1 && dics.Items[0].Text == "MY_SQL");

                    f.Invoke((Action)(() => cnns.Items[0].Selected = true));
                    Gui.Click(f, "cDelCnn");
                    // Deleting asks for confirmation, which is answered Yes.
                    Gui.DismissMessage(f, DialogResult.Yes);
                    Gui.Until(f, () => cnns.Items.Count == 1);
                    Gui.Click(f, "cClose");
                });

                IConnectionSet again = Manager.initLocalISet(Path.Combine(env.Dir, "connections.xml"));
                // Applications come back in the order they were added, and Sucursal is left as the
                // only connection and the default one.
                Assert.Equal(new[] { "Ventas", "Nomina" }, again.Applications().ToArray());
                Assert.Equal(new[] { "Sucursal" }, again.Connections("Ventas").ToArray());
                Assert.Equal("Sucursal", again.GetDefaultConnectionName("Ventas"));
                Assert.True(File.Exists(again.DictionariesOf("Ventas")["MY_SQL"]));
            }
        }

        // ---------- N4: GlobalAction jobs through frmProc ----------

        [Fact]
        public void N4_ExecuteSQL_RunsEveryCommandOnEachConnectionAndLogsTheFailure()
        {
            using (Bulk b = new Bulk())
            {
                // The middle command fails on a missing table, yet the third still runs on both
                // connections. Each table therefore ends with 2 rows, and each connection's
                // sql_error_last.log names the missing table.
                b.Run(new ExecuteSQLAction(new List<string> { "CREATE TABLE t (id INT)", "INSERT INTO missing VALUES (1)", "INSERT INTO t VALUES (1),(2)" }));
                foreach (string qn in b.QNames)
                {
                    Access acc = b.Set.NewAccess(qn);
                    acc.Engine.SQLdictionary.add("n", "SELECT COUNT(*) FROM t");
                    Assert.Equal(2L, Convert.ToInt64(acc.getDataQuery().scalar("n", null)));
                    acc.disconnect();
                    Assert.Contains("missing", File.ReadAllText(new LogSchema(qn, "sql_error_last.log").FileName));
                }
            }
        }

        [Fact]
        public void N4_DeployFiles_CopiesIntoEachSchemaFolderKeepingExistingOnes()
        {
            using (Bulk b = new Bulk())
            {
                string src = Directory.CreateDirectory(Path.Combine(b.Env.Dir, "src")).FullName;
                File.WriteAllText(Path.Combine(src, "a.dkl"), "nuevo");
                File.WriteAllText(Path.Combine(src, "b.dkl"), "nuevo");
                // b.dkl already exists in the first connection's desc folder, with different
                // content.
                string kept = Path.Combine(Paths.Schemas, b.QNames[0], "desc", "b.dkl");
                Directory.CreateDirectory(Path.GetDirectoryName(kept));
                File.WriteAllText(kept, "viejo");

                // With NoOverwrite, that file keeps its content, while a.dkl reaches both folders
                // and b.dkl reaches only the second.
                b.Run(new DeployFiles(src, "desc", optionDeployFile.NoOverwrite));

                foreach (string qn in b.QNames)
                    Assert.Equal("nuevo", File.ReadAllText(Path.Combine(Paths.Schemas, qn, "desc", "a.dkl")));
                Assert.Equal("viejo", File.ReadAllText(kept));
                Assert.Equal("nuevo", File.ReadAllText(Path.Combine(Paths.Schemas, b.QNames[1], "desc", "b.dkl")));
            }
        }

        [Fact]
        public void N4_TestAndDelete_RemovesOnlyTheConnectionThatFails()
        {
            using (Bulk b = new Bulk())
            {
                // The extra connection uses the first database with a wrong password.
                b.Set.AddConnection(b.App, "mala", false, "MY_SQL", AdaptersManager.EncryptBase64(TestEnv.Settings(b.Db, "no-es-la-clave")), "");
                // Only uno and mala are passed. Afterwards the repository still holds uno and dos,
                // so only the failing connection was deleted. The day's log records the success
                // and the deletion.
                b.Run(new TestAndDelete(true, 2), b.QNames[0], "mala@" + b.App);

                Assert.Equal(new[] { "uno", "dos" }, Manager.initLocalISet(b.RepoFile).Connections(b.App).ToArray());
                string log = File.ReadAllText(new LogByDay().FileName);
                Assert.Contains(b.QNames[0] + "\t" + TestEnv.Host + "\tConexión exitosa.", log);
                Assert.Contains("mala@" + b.App + " -| Conexión eliminada", log);
            }
        }

        [Fact]
        public void N4_Clean_DeletesOldInboxAndLogFiles()
        {
            using (Bulk b = new Bulk())
            {
                string qn = b.QNames[0];
                // Old creates the file along with its folders and sets its write time five days
                // back.
                string inboxOld = Old(Path.Combine(Paths.Schemas, qn, "Files", "Inbox", "old.xml"));
                string logOld = Old(Path.Combine(Paths.Schemas, qn, "log", "old.log"));
                string logNew = Path.Combine(Paths.Schemas, qn, "log", "new.log");
                // The log folder already exists because Old created it for logOld just above. The
                // new log keeps its current date and must survive.
                File.WriteAllText(logNew, "");
                // The application's random name keeps this global log file apart from those of
                // other runs.
                string globalOld = Old(Path.Combine(LogByDay.Folder, "old-" + b.App + ".log"));

                b.Run(new Clean(true, true, true));

                Assert.False(File.Exists(inboxOld));
                Assert.False(File.Exists(logOld));
                Assert.False(File.Exists(globalOld));
                Assert.True(File.Exists(logNew));
            }
        }

        [Fact]
        public void N4_Reconfig_ChangesTheMatchingSettings()
        {
            using (Bulk b = new Bulk())
            {
                b.Set.UpdateConnection(b.App, "dos", AdaptersManager.EncryptBase64(TestEnv.Settings("x").Replace(
                    "<Host>" + TestEnv.Host + "</Host>", "<Host>127.0.0.2</Host>")));
                // The new password contains XML-special characters, to check they come back
                // unchanged from the stored settings.
                Reconfiguration r = new Reconfiguration(new List<DefChangeItem>
                {
                    new DefChangeItem { Type = typeItemChange.Host, IfoldValue = "127.0.0.2", NewValue = TestEnv.Host },
                    new DefChangeItem { Type = typeItemChange.User, NewValue = "otro" },
                    new DefChangeItem { Type = typeItemChange.Pwd, NewValue = "a&b<c" },
                }, "MY_SQL");
                b.Run(r);

                IConnectionSet again = Manager.initLocalISet(b.RepoFile);
                foreach (string qn in b.QNames)
                {
                    Engine e = again.NewEngine(qn);
                    Assert.Equal(TestEnv.Host, e.Host);
                    Assert.Equal("otro", e.UserName);
                    Assert.Equal("a&b<c", e.Password);
                }
            }
        }

        [Fact]
        public void N4_Execute_RunsTheCommandForEachConnection()
        {
            using (Bulk b = new Bulk())
            {
                string output = Path.Combine(b.Env.Dir, "salida.txt");
                // @@qname in the arguments becomes each connection's qualified name, so the shell
                // appends one line per connection in the order of QNames.
                b.Run(new Execute("/bin/sh", "-c \"echo @@qname >> '" + output + "'\"", false, 0));
                Assert.Equal(b.QNames, File.ReadAllLines(output));
            }
        }

        // ---------- helpers ----------

        static void CreateDatabase(string db)
        {
            // Connects to the server with an empty dictionary path and an empty schema, then
            // creates the database. A failing connect or create fails the test.
            Engine e = (Engine)AdaptersManager.ImplementationOf("MY_SQL", typeof(Engine).FullName, new object[] { "" });
            e.SetProperties(TestEnv.Settings(""));
            Access acc = (Access)AdaptersManager.ImplementationOf("MY_SQL", typeof(Access).FullName, null);
            Assert.True(acc.connect(e));
            Assert.True(acc.getDataDefinition().createDatabase(db));
            acc.disconnect();
        }

        static string Old(string file)
        {
            Directory.CreateDirectory(Path.GetDirectoryName(file));
            File.WriteAllText(file, "");
            // Five days back is the age that Clean is expected to treat as old.
            File.SetLastWriteTimeUtc(file, DateTime.UtcNow.AddDays(-5));
            return file;
        }

        /// <summary>
        /// An application with two connections ("uno", "dos"), each to a new database, and the job runner.
        /// </summary>
        sealed class Bulk : IDisposable
        {
            /// <summary>
            /// Field initializers run before the constructor body, so Env exists when the
            /// constructor asks it for databases. The random App suffix keeps schema folders and
            /// log names apart between runs.
            /// </summary>
            public TestEnv Env = new TestEnv();
            public string App = "Bulk" + Guid.NewGuid().ToString("N").Substring(0, 8);
            public string Db;
            public IConnectionSet Set;
            public string RepoFile;
            public string[] QNames;

            public Bulk()
            {
                // Each connection gets its own freshly created database, and uno becomes the
                // default through LocalRepository.
                Db = Env.NewDatabase();
                CreateDatabase(Db);
                Set = Env.LocalRepository(App, "uno", Db);
                string db2 = Env.NewDatabase();
                CreateDatabase(db2);
                Set.AddConnection(App, "dos", false, "MY_SQL", AdaptersManager.EncryptBase64(TestEnv.Settings(db2)), "");
                RepoFile = Path.Combine(Env.Dir, "connections.xml");
                QNames = new[] { "uno@" + App, "dos@" + App };
            }

            /// <summary>
            /// GlobalAction.Do opens frmProc on its own thread; the job ends when its finish callback runs
            /// and the thread leaves its message loop.
            /// </summary>
            public void Run(DataAction action, params string[] qnames)
            {
                // FuncOnFinish sets job to the thread its callback runs on. The ThreadExit handler
                // sets closed only when that same thread leaves its message loop. For example, if
                // the callback runs on thread T and T then exits, closed becomes true, while a
                // ThreadExit on any other thread leaves it unchanged.
                Thread job = null;
                bool closed = false;
                EventHandler exit = (s, e) => closed |= Thread.CurrentThread == job;
                // When no names are given, the job runs over both connections.
                action.Connections = new List<string>(qnames.Length > 0 ? qnames : QNames);
                action.ConnectionSet = Set;
                action.FuncOnFinish = d => job = Thread.CurrentThread;
                Application.ThreadExit += exit;
                try
                {
                    GlobalAction.Do(action);
                    // The first wait allows 60 s for the finish callback to run, and the second
                    // gives that thread 10 s more to end.
                    Assert.True(SpinWait.SpinUntil(() => job != null, TimeSpan.FromSeconds(60)), "frmProc no terminó");
                    Assert.True(job.Join(TimeSpan.FromSeconds(10)), "frmProc no cerró");
                }
                finally { Application.ThreadExit -= exit; }
                // a loop that never ran (the form already closed) throws on that thread and ends a caller
                Assert.True(closed, "frmProc no terminó su ciclo de mensajes");
            }

            public void Dispose()
            {
                // Deletes the schema folder of each connection, including the mala connection one
                // test adds, and ignores any that are missing. TestEnv then drops the databases
                // and the temp folder.
                foreach (string qn in QNames.Concat(new[] { "mala@" + App }))
                {
                    try { Directory.Delete(Path.Combine(Paths.Schemas, qn), true); } catch (Exception) { }
                }
                Env.Dispose();
            }
        }

        /// <summary>
        /// Opens a window on its own UI thread and drives it from the test thread.
        /// </summary>
        static class Gui
        {
            public static T Run<T>(Func<T> show, Action script)
            {
                T result = default(T);
                Exception error = null;
                // show runs on a background STA thread while script drives it from the calling
                // thread. An exception from show is kept and rethrown after the join, and a window
                // still open after 30 s fails the test.
                Thread ui = new Thread(() => { try { result = show(); } catch (Exception e) { error = e; } });
                ui.SetApartmentState(ApartmentState.STA);
                ui.IsBackground = true;
                ui.Start();
                script();
                Assert.True(ui.Join(TimeSpan.FromSeconds(30)), "la ventana no se cerró");
                if (error != null) throw error;
                return result;
            }

            static Form[] OpenForms()
            {
                // Enumerating Application.OpenForms throws InvalidOperationException if forms open
                // or close during the enumeration. It is retried every 50 ms, and the eleventh
                // failure escapes because the exception filter no longer matches.
                for (int i = 0; ; i++)
                {
                    try { return Application.OpenForms.Cast<Form>().Where(f => f.Visible).ToArray(); }
                    catch (InvalidOperationException) when (i < 10) { Thread.Sleep(50); }
                }
            }

            public static Form WaitForm(string name)
            {
                return WaitForm(f => f.Name == name);
            }

            static Form WaitForm(Func<Form, bool> match)
            {
                // Polls every 100 ms for up to 20 s. A match counts only once its handle is
                // created, and the method then waits another 300 ms before returning it.
                DateTime limit = DateTime.Now.AddSeconds(20);
                while (DateTime.Now < limit)
                {
                    Form f = OpenForms().FirstOrDefault(match);
                    if (f != null && f.IsHandleCreated) { Thread.Sleep(300); return f; }
                    Thread.Sleep(100);
                }
                throw new TimeoutException("no apareció la ventana");
            }

            /// <summary>
            /// Waits for the message box the window shows and answers it with the given button.
            /// </summary>
            public static void DismissMessage(Form owner, DialogResult answer = DialogResult.OK)
            {
                // The box is any visible form other than the owner whose type name contains
                // MessageBox. OK presses its first button. Any other answer looks for a button
                // reading "Yes" when the answer is Yes and "No" otherwise, ampersands removed, so
                // Cancel also presses No. Afterwards it waits up to 10 s for the box to close,
                // without failing if it stays open.
                Form box = WaitForm(f => f != owner && f.GetType().Name.Contains("MessageBox"));
                box.Invoke((Action)(() => box.Controls.OfType<Button>().First(x => answer == DialogResult.OK
                    || x.Text.Replace("&", "") == (answer == DialogResult.Yes ? "Yes" : "No")).PerformClick()));
                DateTime limit = DateTime.Now.AddSeconds(10);
                while (OpenForms().Contains(box) && DateTime.Now < limit) Thread.Sleep(100);
            }

            public static Control Find(Form f, string name)
            {
                // Searches nested controls as well, and Single throws when the name matches no
                // control or more than one.
                return f.Controls.Find(name, true).Single();
            }

            public static void SetText(Form f, string control, string text)
            {
                // Invoke blocks until the text is set on the window's thread.
                f.Invoke((Action)(() => Find(f, control).Text = text));
            }

            /// <summary>
            /// Presses the button without waiting: its handler may open a message box or a dialog.
            /// </summary>
            public static void Click(Form f, string button)
            {
                f.BeginInvoke((Action)(() => ((Button)Find(f, button)).PerformClick()));
            }

            public static T Get<T>(Form f, Func<T> read)
            {
                // Runs the read on the form's thread and returns its result, cast to T.
                return (T)f.Invoke(read);
            }

            public static void Until(Form f, Func<bool> cond)
            {
                // Checks the condition on the window's thread every 100 ms and throws once 15 s
                // have passed.
                DateTime limit = DateTime.Now.AddSeconds(15);
                while (!Get(f, cond))
                {
                    if (DateTime.Now > limit) throw new TimeoutException("la ventana no cambió");
                    Thread.Sleep(100);
                }
            }
        }
    }
}
