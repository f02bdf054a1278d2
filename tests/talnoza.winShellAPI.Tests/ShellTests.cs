/*
 * End-to-end tests of the Windows shell API against a fresh MariaDB test database. Each database
 * test creates an Entorno and opens an admin session from it. The code under test runs on a
 * separate STA thread through Ui.Run, while the test thread drives it through Ui: it waits for
 * windows, posts clicks, dismisses message boxes and reads controls. Results are checked both on
 * screen and by direct SQL through Entorno.Valor. The settings and DesktopServices tests need no
 * database.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.Serialization;
using System.Runtime.Serialization.Formatters.Binary;
using System.Windows.Forms;
using talnoza.API.DB;
using talnoza.Login.WinForms;
using talnoza.Services;
using talnoza.winShellAPI;
using talnoza.winShellAPI.Example;
using Xunit;

namespace talnoza.Tests
{
    /// <summary>Tipo ajeno a la configuración: anota si alguien lo reconstruyó.</summary>
    [Serializable]
    public class Sonda
    {
        /// <summary>
        /// Static flag that only the deserialization callback sets. It stays false unless something
        /// rebuilds a Sonda, so the settings test can tell whether the loader reconstructed a
        /// foreign type.
        /// </summary>
        public static bool Leida;
        /// <summary>
        /// The formatter calls an OnDeserialized method after it has rebuilt the object, so just
        /// deserializing a Sonda sets Leida.
        /// </summary>
        [OnDeserialized] void Leer(StreamingContext c) { Leida = true; }
    }

    public class ShellTests
    {
        static ToolStripItem Item(ToolStrip s, string name)
        {
            // The true argument also searches nested drop-down items. First throws
            // InvalidOperationException when no item has that name, which fails the test.
            return s.Items.Find(name, true).First();
        }

        /// <summary>El shell de ejemplo con el módulo de clientes cargado y mostrado.</summary>
        static int ConShell(IServices sesion, Action<Shell> script)
        {
            // Application.Run blocks the UI thread until the shell closes. The script therefore
            // runs on the test thread, and Ui.Run joins the UI thread only after the script's
            // finally has closed the shell. The returned 0 carries no information.
            return Ui.Run(() =>
            {
                Shell shell = new Shell(sesion);
                // Registers the example module by assembly path and full type name, and it must be
                // added before LoadModules reads Modulos.
                shell.Modulos.Add(new Shell.ModuloCargado { file = typeof(ModuloClientes).Assembly.Location, className = typeof(ModuloClientes).FullName });
                shell.LoadModules();
                Application.Run(shell);
                return 0;
            }, () =>
            {
                Shell shell = (Shell)Ui.WaitForm("Shell");
                // The shell is closed even when an assertion throws, so a failing test does not
                // leave a running shell and message loop behind for the next test.
                try { script(shell); }
                finally { Ui.Do(shell, () => shell.Close()); }
            });
        }

        static void Opcion(Shell shell, string nombre)
        {
            // Post does not wait, because clicking an option can open a modal window, and an
            // Invoke would block until that window closed.
            Ui.Post(shell, () =>
            {
                ToolStripMenuItem barra = (ToolStripMenuItem)shell.MainMenuStrip.Items[0];
                barra.ShowDropDown();
                // Items are looked up by Name, such as "web" or "clientes", not by their visible
                // text. Only the first bar's direct drop-down items are searched.
                barra.DropDownItems.Find(nombre, false).First().PerformClick();
            });
        }

        // S1: las barras y grupos del módulo llegan al shell; una opción abre su ventana dentro de él.
        [Fact]
        public void Host_loads_the_module_and_its_options_open_windows()
        {
            using (Entorno e = new Entorno())
            {
                ConShell(e.Sesion(), shell =>
                {
                    // Flattens the menu into "Bar:item,item|Bar:…". Only ToolStripMenuItem entries
                    // are kept, and their text is trimmed before comparison.
                    string menu = Ui.Get(shell, f => string.Join("|", shell.MainMenuStrip.Items.Cast<ToolStripMenuItem>().Select(b =>
                        b.Text + ":" + string.Join(",", b.DropDownItems.OfType<ToolStripMenuItem>().Select(i => i.Text.Trim())))));
                    Assert.Equal("Clientes:Datos,Catálogo de clientes,Elegir un cliente,Vistas,Clientes por grupo,Página del módulo", menu);
                    Opcion(shell, "web");
                    // Matches the module's web window by its title prefix. It also requires that
                    // the literal "@idSession" is no longer in the title.
                    Form web = Ui.WaitForm(f => f.Text.StartsWith("about:blank?sesion=") && !f.Text.Contains("@idSession"));
                    // Having the shell as MdiParent shows the window opened inside the shell and
                    // not as a separate top-level form.
                    Assert.Same(shell, Ui.Get(web, f => f.MdiParent));
                    Ui.Shot("shell-modulo");
                });
            }
        }

        // S1: un módulo de otra aplicación no agrega opciones.
        [Fact]
        public void Module_of_another_application_adds_nothing()
        {
            using (Entorno e = new Entorno())
            {
                IServices s = e.Sesion();
                // Overwrites the session's qualified name with another application before the
                // shell is built, so the loaded module belongs to a different application than the
                // session.
                s.DataSession["qname"] = "principal@OtraApp";
                // Here show returns the menu bar count without calling Application.Run. Meanwhile
                // the test thread waits for and dismisses the "no corresponde" message that module
                // loading shows.
                int barras = Ui.Run(() =>
                {
                    Shell shell = new Shell(s);
                    shell.Modulos.Add(new Shell.ModuloCargado { file = typeof(ModuloClientes).Assembly.Location, className = typeof(ModuloClientes).FullName });
                    shell.LoadModules();
                    return shell.MainMenuStrip.Items.Count;
                }, () => Assert.Contains("no corresponde", Ui.DismissMessage()));
                Assert.Equal(0, barras);
            }
        }

        // S2: el catálogo lista, agrega, modifica, ejecuta la acción propia, busca y elimina.
        [Fact]
        public void Catalogue_lists_adds_edits_runs_action_searches_and_deletes()
        {
            using (Entorno e = new Entorno())
            {
                ConShell(e.Sesion(), shell =>
                {
                    Opcion(shell, "clientes");
                    formCatBrw cat = (formCatBrw)Ui.WaitForm("clientes");
                    System.Windows.Forms.DataGridView grid = (System.Windows.Forms.DataGridView)Ui.Find(cat, "grid");
                    // Three rows are the three clients the test installation seeds.
                    Assert.Equal(3, Ui.Get(cat, f => grid.Rows.Count));
                    ToolStrip barra = (ToolStrip)Ui.Find(cat, "tsBotones");

                    Ui.Post(cat, () => Item(barra, "btnAdd").PerformClick());
                    Form dlg = Ui.WaitForm("ClienteDialog");
                    Ui.Do(dlg, () => { Ui.Find(dlg, "nombre").Text = "Zapatería Paso"; Ui.Find(dlg, "grupo").Text = "C"; });
                    Ui.Shot("catalogo-alta");
                    Ui.Post(dlg, () => ((Button)Ui.Find(dlg, "ok")).PerformClick());
                    // After OK the catalogue saves and refreshes on its own thread. The one-second
                    // pause lets that finish before the row count is read.
                    System.Threading.Thread.Sleep(1000);
                    Assert.Equal(4, Ui.Get(cat, f => grid.Rows.Count));
                    // The new key is read straight from the database, so later steps can address
                    // this exact row.
                    int pk = Convert.ToInt32(e.Valor("SELECT sys_pk FROM cliente WHERE nombre='Zapatería Paso'"));

                    // None of the seeded names contain "Zapa", so this filter leaves only the new
                    // row, as the next assertion expects.
                    Ui.Do(cat, () => cat.RefreshData("Zapa"));
                    Assert.Equal(1, Ui.Get(cat, f => grid.Rows.Count));
                    // Setting CurrentCell selects the row that the edit button acts on.
                    Ui.Do(cat, () => grid.CurrentCell = grid.Rows[0].Cells[0]);
                    Ui.Post(cat, () => Item(barra, "btnEdit").PerformClick());
                    dlg = Ui.WaitForm("ClienteDialog");
                    Assert.Equal("Zapatería Paso", Ui.Get(dlg, f => Ui.Find(dlg, "nombre").Text));
                    Ui.Do(dlg, () => Ui.Find(dlg, "nombre").Text = "Zapatería El Paso");
                    Ui.Post(dlg, () => ((Button)Ui.Find(dlg, "ok")).PerformClick());
                    System.Threading.Thread.Sleep(1000);
                    // The rename is checked in the database, not the grid, to show that the edit
                    // was saved.
                    Assert.Equal("Zapatería El Paso", e.Valor("SELECT nombre FROM cliente WHERE sys_pk=" + pk));

                    ToolStripDropDownButton acciones = (ToolStripDropDownButton)Item(barra, "btnActions");
                    // A single Invoke runs the filter, the selection and the opening of the
                    // drop-down in order on the UI thread, before the screenshot is taken.
                    Ui.Do(cat, () => { cat.RefreshData("El Paso"); grid.CurrentCell = grid.Rows[0].Cells[0]; acciones.ShowDropDown(); });
                    Ui.Shot("catalogo-acciones");
                    // Do, not Post: the "marcar" action is expected to finish without a modal
                    // window, so its database effect can be checked right away.
                    Ui.Do(cat, () => acciones.DropDownItems.Find("marcar", false).First().PerformClick());
                    Assert.Equal(1, Convert.ToInt32(e.Valor("SELECT marcado FROM cliente WHERE sys_pk=" + pk)));

                    Ui.Do(cat, () => grid.CurrentCell = grid.Rows[0].Cells[0]);
                    Ui.Post(cat, () => Item(barra, "btnDelete").PerformClick());
                    // Delete asks for confirmation with text containing "eliminar", and the test
                    // answers with the "Yes" button.
                    Assert.Contains("eliminar", Ui.DismissMessage("Yes"));
                    System.Threading.Thread.Sleep(1000);
                    Assert.Equal(0L, Convert.ToInt64(e.Valor("SELECT COUNT(*) FROM cliente WHERE sys_pk=" + pk)));
                    // The grid is empty because the "El Paso" filter still applies and its only
                    // row is gone.
                    Assert.Equal(0, Ui.Get(cat, f => grid.Rows.Count));
                });
            }
        }

        // S2: una baja con servicio propio la hace ese servicio (y no informa éxito sin hacerla).
        [Fact]
        public void Delete_with_custom_service_runs_it()
        {
            using (Entorno e = new Entorno())
            {
                IServices s = e.Sesion();
                CRUDHandler<Cliente, CRUDHack> h = new CRUDHandler<Cliente, CRUDHack>(s, "cliente");
                // UseCustomAction makes Delete call the named service, with sys_pk passed as the
                // parameter, instead of the handler's default delete.
                h.InvokerInfo = new CRUDInvokerInfo
                {
                    DeleteMode = CRUDDefaultActionMode.UseCustomAction,
                    DeleteService = new ServiceInvokerWithRecord { Name = "ejemplo.cliente.baja", FieldsAsParameters = "sys_pk" }
                };
                int pk = Convert.ToInt32(e.Valor("SELECT sys_pk FROM cliente WHERE nombre='Papelería Rayas'"));
                Assert.True(h.Delete(pk, true, false));
                // Success is judged by sys_deleted becoming 1 for that key in the database, not
                // only by Delete's return value.
                Assert.Equal(1, Convert.ToInt32(e.Valor("SELECT sys_deleted FROM cliente WHERE sys_pk=" + pk)));
            }
        }

        // S2: un alta con el modo predeterminado regresa la clave asignada; un BeforeInsert que falla muestra
        // su mensaje y vuelve al diálogo sin guardar; un servicio de alta propio que falla se informa.
        [Fact]
        public void Insert_returns_the_new_key_and_reports_handler_and_service_errors()
        {
            using (Entorno e = new Entorno())
            {
                CRUDHandler<Cliente, ClienteDialog> h = new CRUDHandler<Cliente, ClienteDialog>(e.Sesion(), "cliente") { InvokerInfo = new CRUDInvokerInfo() };
                int avisado = 0;
                // The first OK is pressed with an empty name, so this handler throws, and its
                // message must appear to the user.
                h.BeforeInsert += (o, ev) => { if (Convert.ToString(ev.CurrentRecord["nombre"]) == "") throw new Exception("Falta el nombre"); };
                h.AfterInsert += (o, ev) => avisado = ev.sys_pk;
                // Insert shows ClienteDialog modally, so it runs on the UI thread. The script
                // fails once, then waits for the dialog to be shown again, fills in the name and
                // confirms.
                IRecord r = Ui.Run(() => h.Insert(), () =>
                {
                    Form dlg = Ui.WaitForm("ClienteDialog");
                    Ui.Post(dlg, () => ((Button)Ui.Find(dlg, "ok")).PerformClick());
                    Assert.Contains("Falta el nombre", Ui.DismissMessage());
                    dlg = Ui.WaitForm("ClienteDialog");
                    Ui.Do(dlg, () => Ui.Find(dlg, "nombre").Text = "Mercería Hilos");
                    Ui.Post(dlg, () => ((Button)Ui.Find(dlg, "ok")).PerformClick());
                });
                int pk = Convert.ToInt32(e.Valor("SELECT sys_pk FROM cliente WHERE nombre='Mercería Hilos'"));
                Assert.Equal(pk, Convert.ToInt32(r["sys_pk"]));
                Assert.Equal(pk, avisado);
                // Four is the three seeded clients plus one. The failed first attempt must not
                // have saved a row.
                Assert.Equal(4L, Convert.ToInt64(e.Valor("SELECT COUNT(*) FROM cliente")));

                // A new handler whose insert goes to a service name the test expects not to exist.
                h = new CRUDHandler<Cliente, ClienteDialog>(e.Sesion(), "cliente") { InvokerInfo = new CRUDInvokerInfo {
                    InsertMode = CRUDDefaultActionMode.UseCustomAction, InsertService = new ServiceInvokerWithRecord { Name = "ejemplo.cliente.noexiste" } } };
                // A failing custom insert service gives a null record and a message containing "no
                // existe".
                Assert.Null(Ui.Run(() => h.Insert(), () => Assert.Contains("no existe", Ui.DismissMessage())));
            }
        }

        // S3: árbol y rejilla llenos desde el servicio con parámetros fijos; el grupo elegido filtra la rejilla.
        [Fact]
        public void Tree_and_grid_fill_from_service_with_fixed_parameters()
        {
            using (Entorno e = new Entorno())
            {
                ConShell(e.Sesion(), shell =>
                {
                    Opcion(shell, "grupos");
                    Form vista = Ui.WaitForm("grupos");
                    TreeView arbol = (TreeView)Ui.Find(vista, "arbol");
                    System.Windows.Forms.DataGridView rejilla = (System.Windows.Forms.DataGridView)Ui.Find(vista, "rejilla");
                    string nodos = Ui.Get(vista, f => string.Join("|", arbol.Nodes.Cast<TreeNode>().Select(n =>
                        n.Text + ":" + string.Join(",", n.Nodes.Cast<TreeNode>().Select(c => c.Text)))));
                    // Groups A and B, with their clients as child nodes, come from the service
                    // with fixed parameters. The order is as listed.
                    Assert.Equal("A:Abarrotes Lupita,Papelería Rayas|B:Ferretería El Clavo", nodos);
                    Assert.Equal(3, Ui.Get(vista, f => rejilla.Rows.Count));
                    Ui.Do(vista, () => arbol.SelectedNode = arbol.Nodes[1]);
                    // Selecting the second node (group B) filters the grid down to its one client.
                    Assert.Equal(1, Ui.Get(vista, f => rejilla.Rows.Count));
                    Ui.Shot("vista-grupos");
                });
            }
        }

        // S4: el diálogo de búsqueda devuelve la fila elegida.
        [Fact]
        public void SelectRowDialog_returns_the_chosen_row()
        {
            using (Entorno e = new Entorno())
            {
                SelectRowDialog<Cliente> d = new SelectRowDialog<Cliente>
                {
                    ServiceProvider = e.Sesion(), ServiceName = "ejemplo.clientes", SearchParameterName = "buscar",
                    Caption = "Elegir un cliente", HelpText = "Escriba parte del nombre"
                };
                d.ColumnsLayout.Add(new colProperty("nombre", "Nombre", 220));
                // "Ferre" is the initial search text passed to the "buscar" parameter. Only the
                // seeded "Ferretería El Clavo" matches it, hence one row.
                DialogResult r = Ui.Run(() => d.ShowDialog("Ferre"), () =>
                {
                    Form dlg = Ui.WaitForm("dlgSelRow");
                    Assert.Equal(1, Ui.Get(dlg, f => ((System.Windows.Forms.DataGridView)Ui.Find(f, "grid")).Rows.Count));
                    Ui.Shot("seleccionar-fila");
                    Ui.Post(dlg, () => ((Button)Ui.Find(dlg, "btnOk")).PerformClick());
                });
                Assert.Equal(DialogResult.OK, r);
                Assert.Equal("Ferretería El Clavo", d.SelectedRow["nombre"]);
            }
        }

        // S5: la configuración guardada conserva las credenciales; un archivo ausente es un error propio.
        [Fact]
        public void Settings_keep_saved_credentials()
        {
            // A unique temporary file, so runs do not collide. It is deleted before the load-error
            // check reuses the path.
            string file = Path.Combine(Path.GetTempPath(), "talnoza-settings-" + Guid.NewGuid().ToString("N") + ".bin");
            Settings s = new Settings();
            s.UseTalnozaProfile.Profiles = new List<Settings.profileInfo> { new Settings.profileInfo {
                GUID = "ABC", id = "admin", winUser = Environment.UserName,
                Credentials = new List<Credential> { new Credential { optionID = "Ejemplo.db", userID = "admin", userPwd = "admin" } } } };
            s.SaveToFile(file);
            Settings l = Settings.LoadFromFile(file);
            File.Delete(file);
            // The profile is found through winUser, which was set to the current Windows user
            // name.
            Settings.profileInfo p = l.UseTalnozaProfile.selectProfileByWinUser();
            Assert.Equal("admin", p.Credentials.Single().userPwd);
            // "abc" differs from the saved GUID "ABC" only in case, yet the same profile instance
            // is returned.
            Assert.Same(p, l.UseTalnozaProfile.selectProfile("abc"));
            // A missing file surfaces as a plain Exception with the library's own message prefix.
            Exception ex = Assert.Throws<Exception>(() => Settings.LoadFromFile(file));
            Assert.StartsWith("Error al cargar la configuración desde archivo", ex.Message);
            // Un archivo con otro tipo se rechaza sin reconstruirlo.
            using (Stream f = File.Create(file)) new BinaryFormatter().Serialize(f, new Sonda());
            Assert.Throws<Exception>(() => Settings.LoadFromFile(file));
            File.Delete(file);
            // Leida still false shows that the foreign Sonda object was never rebuilt while the
            // load was rejected.
            Assert.False(Sonda.Leida);
        }

        // S6: la contraseña cifrada se descifra; el JSON regresa como diccionario con la fecha.
        [Fact]
        public void DesktopServices_encrypts_and_round_trips_json()
        {
            string cifrada = DesktopServices.Encrypt("Contraseña e.firma 1");
            // The ciphertext must not contain the plain word, and Decrypt must give back the exact
            // original string.
            Assert.DoesNotContain("Contraseña", cifrada);
            Assert.Equal("Contraseña e.firma 1", DesktopServices.Decrypt(cifrada));

            DateTime f = new DateTime(2024, 5, 17, 10, 30, 0, DateTimeKind.Local);
            string json = DesktopServices.JSONSerialize(new Dictionary<string, object> { { "id", "X1" }, { "fenvio", f }, { "archivos", 3 } });
            Dictionary<string, object> d = DesktopServices.JSONDeserialize(json) as Dictionary<string, object>;
            Assert.Equal("X1", d["id"]);
            // The number must come back as Int32 3. Boxed 3 of another numeric type would not
            // equal it.
            Assert.Equal(3, d["archivos"]);
            // The date is compared after ToLocalTime, so the deserialized value may differ in
            // kind. Only the instant must match the original local time.
            Assert.Equal(f, Convert.ToDateTime(d["fenvio"]).ToLocalTime());
        }
    }
}
