/*
 * Login and security tests for ConnectionManager, DirectServices and RemoteServices, run against
 * the schema that DbFixture prepares. Tests initialise the static ConnectionManager with
 * Db.Settings, sign in through the Login window driven by Ui, work with the consoles,
 * authorisation or services, and log out at the end. Because ConnectionManager and the seeded
 * database are shared by every test, the assembly turns off test parallelisation. The http test
 * starts the server executable on a free loopback port with the same repository file.
 */
using System;
using System.Data;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Windows.Forms;
using talnoza.Data.DataModel.AccessDriver;
using talnoza.Services;
using talnoza.Tests;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace talnoza.Login.Tests
{
    public class LoginTests : IClassFixture<DbFixture>
    {

        /// <summary>
        /// Inicia sesión por la ventana Login en la opción indicada.
        /// </summary>
        static void Login(string user, string pwd, int option = 0, string server = "http://127.0.0.1:1/")
        {
            // Option 0 is the "db" entry and option 1 the "http" entry, in their order in
            // Db.Settings. The default server is port 1 on loopback and matters only when the http
            // option is picked.
            ConnectionManager.Initialize(new Driver(), Db.Settings(server));
            // The first function blocks in ConnectionManager.Login until the window closes, while
            // the second fills in the window.
            Ui.Run(() => { ConnectionManager.Login(); return true; }, () =>
            {
                Form login = Ui.WaitForm("Login");
                Ui.Do(login, f => ((ComboBox)Ui.Find(f, "cboListTypeConecction")).SelectedIndex = option);
                Ui.SetText(login, "txtUser", user);
                Ui.SetText(login, "txtPwd", pwd);
                Ui.Click(login, "btnOk");
            });
        }

        // L1 (db): una contraseña equivocada se rechaza y la ventana sigue; la correcta abre la sesión.
        [Fact]
        public void L1_Login_db_refuses_wrong_password_then_opens_session()
        {
            ConnectionManager.Initialize(new Driver(), Db.Settings("http://127.0.0.1:1/"));
            Ui.Run(() => { ConnectionManager.Login(); return true; }, () =>
            {
                Form login = Ui.WaitForm("Login");
                // The default connection "principal" from the repository comes preselected.
                Assert.Equal("principal", Ui.Get(login, f => Ui.Find(f, "cboConetions").Text));
                Ui.SetText(login, "txtUser", "admin");
                Ui.SetText(login, "txtPwd", "mala");
                Ui.Click(login, "btnOk");
                // The refusal shows a message, and the window stays among the open forms without
                // connecting.
                Assert.Contains("Usuario o contraseña incorrectos", Ui.DismissMessage(login));
                Assert.Contains(login, Ui.OpenForms());
                Assert.False(ConnectionManager.Connected);
                Ui.SetText(login, "txtPwd", "admin");
                Ui.Click(login, "btnOk");
            });
            Assert.True(ConnectionManager.Connected);
            // The db option yields DirectServices, whose qname is "principal@" followed by the
            // application name.
            Assert.IsType<DirectServices>(ConnectionManager.Services);
            Assert.Equal("principal@" + Db.App, ConnectionManager.Services.DataSession["qname"]);
            Assert.Equal("principal", ConnectionManager.Account);
            // A usersession row without SessionEnd shows that the session was recorded as open
            // under admin.
            Assert.Equal("admin", Db.Scalar("SELECT UserID FROM usersession WHERE IdSession = @s AND SessionEnd IS NULL",
                Db.P("s", ConnectionManager.Services.IdSession)));
            ConnectionManager.Logout();
        }

        // L1 (http): la opción http inicia sesión en el servidor (stand-in en 127.0.0.1) con su cuenta.
        [Fact]
        public void L1_Login_http_through_the_server()
        {
            int port = FreePort();
            // started from bin/ as the README starts it
            string root = AppDomain.CurrentDomain.BaseDirectory;
            while (!File.Exists(Path.Combine(root, "Program.sln"))) root = Path.GetDirectoryName(root.TrimEnd('/', '\\'));
            // The server gets the application name, the chosen port and the same repository file,
            // so it reaches the same schema.
            Process server = Process.Start(new ProcessStartInfo(Path.Combine(root, "bin", "talnozaServer.exe"),
                "--app " + Db.App + " --port " + port + " --repo \"" + Db.Repo + "\"")
            { UseShellExecute = false, RedirectStandardOutput = true });
            try
            {
                // ReadLine blocks until the server writes its first line, so the login starts only
                // after that.
                Assert.Contains("talnozaServer", server.StandardOutput.ReadLine());
                // Option 1 selects the http entry of Db.Settings.
                Login("admin", "admin", 1, "http://127.0.0.1:" + port + "/");
                IServices svc = ConnectionManager.Services;
                Assert.IsType<RemoteServices>(svc);
                Assert.Equal("principal", svc.Account);
                Assert.True(svc.CheckPermission("admin", "seguridad.autorizar"));
                // The named stored query returns a DataTable whose sys_pk column arrives typed as
                // int over http and which holds the seeded ADMIN group.
                DataTable groups = (DataTable)svc.Get("sys_11B2CA94F3774E41B8B9F6D7698743B3", Db.P());
                Assert.Equal(typeof(int), groups.Columns["sys_pk"].DataType);
                Assert.Contains(groups.Rows.Cast<DataRow>(), r => (string)r["GroupID"] == "ADMIN");
                // The JSON overload fetches tuser row 1, the seeded admin, at entity level only.
                Assert.Contains("\"UserID\":\"admin\"", svc.Get(talnoza.Data.Serialization.SwapFormat.JSON, "tuser", 1,
                    talnoza.Data.DataModel.loadLevel.EntityOnly));
                string id = svc.IdSession;
                ConnectionManager.Logout();
                // Logging out over http still closes the session row in the database.
                Assert.NotNull(Db.Scalar("SELECT SessionEnd FROM usersession WHERE IdSession = @s", Db.P("s", id)));
            }
            finally
            {
                // Kill runs in finally, so the server is stopped even when an assertion fails.
                server.Kill();
            }
        }

        // L2: consola de usuarios y grupos: grupo nuevo, permiso al grupo, usuario nuevo en el grupo y sesión activa.
        [Fact]
        public void L2_Console_creates_group_user_permission_and_shows_session()
        {
            Login("admin", "admin");
            Ui.Run(() => { ConnectionManager.ShowConsole(); return true; }, () =>
            {
                Form console = Ui.WaitForm("UsersAndGroups");
                // The VENTAS group is created first, because the permission list and the new user
                // both refer to it.
                Ui.Click(console, "btnNewGroup");
                Form group = Ui.WaitForm("Group");
                Ui.SetText(group, "txtClave", "VENTAS");
                Ui.SetText(group, "txtNombre", "Ventas");
                Ui.Click(group, "btnOk");
                Ui.WaitGone(group);

                Ui.Click(console, "btnPermiso");
                Form perms = Ui.WaitForm("ListPermission");
                // The list opens for the new Ventas group, and the unassigned ventas.descuento
                // node is checked for it.
                Assert.Equal("Grupo: Ventas", Ui.Get(perms, f => Ui.Find(f, "lblGrupo").Text));
                Ui.Do(perms, f => ((TreeView)Ui.Find(f, "trvPermisos")).Nodes.Find("ventas.descuento", true)[0].Checked = true);
                Ui.Click(perms, "btnOk");
                Ui.WaitGone(perms);

                // The second tab holds the users. The new user joins Ventas and so gains
                // ventas.descuento.
                Ui.Do(console, f => ((TabControl)Ui.Find(f, "tabControl1")).SelectedIndex = 1);
                Ui.Click(console, "btnNewUser");
                Form user = Ui.WaitForm("User");
                Ui.SetText(user, "txtUserId", "vendedor");
                Ui.SetText(user, "txtNombre", "Vendedor");
                Ui.SetText(user, "txtPwd", "v123");
                Ui.SetText(user, "txtPwd2", "v123");
                Ui.Do(user, f => ((ListView)Ui.Find(f, "lsvGrupos")).Items.Cast<ListViewItem>().First(i => i.Text == "Ventas").Checked = true);
                Ui.Click(user, "btnOk");
                Ui.WaitGone(user);
                // WaitFor polls until the grid refreshes and shows the new user.
                Assert.True(Ui.WaitFor(() => Ui.Get(console, f => ((DataGridView)Ui.Find(f, "dgvUsuarios")).Rows
                    .Cast<DataGridViewRow>().Any(r => r.Cells["UserID"].Value.ToString() == "vendedor"))), "vendedor en la lista");
                Ui.Click(console, "btnClose");
            });
            Assert.True(ConnectionManager.Services.CheckPermission("vendedor", "ventas.descuento"));
            // admin belongs only to ADMIN, which lacks ventas.descuento, so this check is false.
            Assert.False(ConnectionManager.Services.CheckPermission("admin", "ventas.descuento"));

            Ui.Run(() => ((Form)ConnectionManager.New(EnumSecurityWindowType.Permissions)).ShowDialog(), () =>
            {
                Form catalog = Ui.WaitForm("Permissions");
                Ui.Click(catalog, "btnNew");
                Form perm = Ui.WaitForm("Permission");
                Ui.SetText(perm, "txtIdPermission", "ventas.cancelar");
                Ui.SetText(perm, "txtDescripcion", "Cancelar ventas");
                Ui.Click(perm, "btnOk");
                Ui.WaitGone(perm);
                // The new permission appears in the tree under its id, with its description as the
                // node text.
                Assert.Equal("Cancelar ventas", Ui.Get(catalog, f => ((TreeView)Ui.Find(f, "trvPermisos")).Nodes.Find("ventas.cancelar", true)[0].Text));
                Ui.Click(catalog, "btnClose");
            });

            string[] sessions = Ui.Run(() =>
            {
                ((Form)ConnectionManager.New(EnumSecurityWindowType.SessionViewer)).ShowDialog();
                return new string[0];
            }, () =>
            {
                Form viewer = Ui.WaitForm("SessionViewer");
                string[] users = Ui.Get(viewer, f => ((DataGridView)Ui.Find(f, "dgvSesiones")).Rows
                    .Cast<DataGridViewRow>().Select(r => r.Cells["UserID"].Value.ToString()).ToArray());
                // The session viewer must list at least admin's own open session.
                Assert.Contains("admin", users);
                Ui.Click(viewer, "btnClose");
            });
            ConnectionManager.Logout();

            // el usuario creado inicia sesión con su contraseña
            DirectServices svc = new DirectServices(new Driver()) { UseHashMD5Unicode = true };
            svc.Connect("principal@" + Db.App, "vendedor", "v123");
            svc.Disconnect();
        }

        // L3: otro usuario autoriza una operación; el código temporal se quema una sola vez.
        [Fact]
        public void L3_Auth_by_another_user_burns_a_one_off_permission()
        {
            Login("cajero", "cajero");
            // cajero lacks the permission, so the Auth window asks for another user. cajero is
            // refused for lacking it, admin with a wrong password is refused, and admin with the
            // right one is accepted.
            bool ok = Ui.Run(() => ConnectionManager.CheckOrRequestAuth("seguridad.autorizar", true, false), () =>
            {
                Form auth = Ui.WaitForm("Auth");
                Ui.SetText(auth, "txtUser", "cajero");
                Ui.SetText(auth, "txtPwd", "cajero");
                Ui.Click(auth, "btnOk");
                Assert.Contains("no tiene asignado el permiso", Ui.DismissMessage(auth));
                Ui.SetText(auth, "txtUser", "admin");
                Ui.SetText(auth, "txtPwd", "otra");
                Ui.Click(auth, "btnOk");
                Assert.Contains("incorrectos", Ui.DismissMessage(auth));
                Ui.SetText(auth, "txtPwd", "admin");
                Ui.Click(auth, "btnOk");
                Assert.Contains("Autorización Otorgada", Ui.DismissMessage(auth));
            });
            Assert.True(ok);
            string code = ConnectionManager.CodeBurn;
            // CodeBurn holds the one-off code. Its temppermission row names admin as the
            // authoriser and stays unused until the first burn.
            Assert.Equal("admin", Db.Scalar("SELECT AuthUserID FROM temppermission WHERE Code = @c AND Used = 0", Db.P("c", code)));
            ConnectionManager.Services.BurnTempPermission(code);
            // Burning the same code a second time throws.
            Assert.Throws<Exception>(() => ConnectionManager.Services.BurnTempPermission(code));
            ConnectionManager.Logout();
        }

        // L4: al cerrar la sesión se registra su fin y el gestor queda desconectado.
        [Fact]
        public void L4_Logout_ends_the_session()
        {
            Login("admin", "admin");
            string id = ConnectionManager.Services.IdSession;
            ConnectionManager.Logout();
            Assert.False(ConnectionManager.Connected);
            // After Logout, Connected is false and Services is null, and the session row now has
            // SessionEnd set.
            Assert.Null(ConnectionManager.Services);
            Assert.NotNull(Db.Scalar("SELECT SessionEnd FROM usersession WHERE IdSession = @s", Db.P("s", id)));
        }

        // Reglas y errores en que descansan los trabajos.
        [Fact]
        public void Services_rules_and_errors()
        {
            // The lowercase ResultType members equal their named aliases.
            Assert.Equal(ResultType.scalar, ResultType.Scalar);
            Assert.Equal(ResultType.table, ResultType.DataTable);

            DirectServices db = new DirectServices(new Driver()) { UseHashMD5Unicode = true };
            // A connection name without '@' is rejected.
            Assert.Throws<Exception>(() => db.Connect("sin-arroba", "admin", "admin"));
            Exception e = Assert.Throws<Exception>(() => db.Connect("principal@" + Db.App, "nadie", "x"));
            Assert.Equal("Usuario o contraseña incorrectos", e.Message);
            // sin Unicode el MD5 es otro: la misma contraseña no entra
            db.UseHashMD5Unicode = false;
            Assert.Throws<Exception>(() => db.Connect("principal@" + Db.App, "admin", "admin"));

            db.UseHashMD5Unicode = true;
            db.Connect("principal@" + Db.App, "admin", "admin");
            // An unknown query name throws from Get, while Put returns an unsuccessful result
            // without throwing.
            Assert.Contains("no existe", Assert.Throws<Exception>(() => db.Get("sys_NO_EXISTE", Db.P())).Message);
            Assert.False(db.Put("sys_NO_EXISTE", Db.P()).Success);
            // The string overload takes JSON parameters and returns JSON text that contains the
            // ADMIN group row.
            Assert.Contains("\"GroupID\":\"ADMIN\"", db.Get("sys_11B2CA94F3774E41B8B9F6D7698743B3", "{}", ResultType.DataTable));
            Assert.Throws<Exception>(() => db.BurnTempPermission("NO-EXISTE"));
            db.Disconnect();

            RemoteServices remote = new RemoteServices(new Driver());
            // Nothing listens on a fresh free port, so Connect fails with a communication error.
            Assert.Contains("No fue posible comunicarse", Assert.Throws<Exception>(() =>
                remote.Connect("principal@http://127.0.0.1:" + FreePort() + "/", "admin", "admin")).Message);
        }

        static int FreePort()
        {
            // Port 0 lets the system pick an unused loopback port. The listener is stopped at once
            // so the caller can use that port number.
            TcpListener l = new TcpListener(IPAddress.Loopback, 0);
            l.Start();
            int port = ((IPEndPoint)l.LocalEndpoint).Port;
            l.Stop();
            return port;
        }
    }
}
