/*
 * Starts the RIA program's Main through reflection with command-line arguments and checks its exit
 * code, output file, error messages and the services its window offers a page. Aplicacion writes a
 * copy of the sample .xria into the test folder with the start page and driver path swapped in.
 * Programa invokes Main together with a callback that receives the RIAWindow and its AppContext,
 * then closes the window. Pagina runs one service call on the window's thread and waits for it.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using System.Web.Script.Serialization;
using System.Windows.Forms;
using talnoza.Connections.Adapters;
using talnoza.RIA;
using AppContext = talnoza.RIA.AppContext;
using Xunit;

namespace talnoza.Tests
{
    public class ProgramTests
    {
        static readonly string Ejemplo = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "ejemplo");

        /// <summary>La aplicación de ejemplo copiada a la carpeta de la prueba, con su driver junto a estas pruebas.</summary>
        static string Aplicacion(Entorno e, string start = "ejemplo.js", string driver = null)
        {
            // The start attribute is replaced only where the sample holds start="ejemplo.js"
            // verbatim. With no driver given, the driver path becomes talnoza.dll in
            // AdaptersManager.AssemblyDirectory.
            string xria = File.ReadAllText(Path.Combine(Ejemplo, "ejemplo.xria"))
                .Replace("start=\"ejemplo.js\"", "start=\"" + start + "\"")
                .Replace("../../bin/talnoza.dll", driver ?? Path.Combine(AdaptersManager.AssemblyDirectory, "talnoza.dll"));
            // A custom driver adds "-sin-driver" to the name, so two calls in one folder write
            // distinct files. Start "ejemplo.js" with driver "no-existe.dll" writes
            // ejemplo-sin-driver.xria, while start "falta.js" with no driver writes falta.xria.
            string file = Path.Combine(e.Dir, Path.GetFileNameWithoutExtension(start) + (driver == null ? "" : "-sin-driver") + ".xria");
            File.WriteAllText(file, xria);
            // ejemplo.js is copied whatever the start page is, overwriting any earlier copy, so
            // repeated calls in one folder don't fail.
            File.Copy(Path.Combine(Ejemplo, "ejemplo.js"), Path.Combine(e.Dir, "ejemplo.js"), true);
            return file;
        }

        /// <summary>Arranca talnoza.RIA.exe (su Main) y maneja la ventana que abre como lo haría la página.</summary>
        static int Programa(string[] args, Action<RIAWindow, AppContext> pagina)
        {
            // The entry point of the assembly that defines CmdLine is invoked with the argument
            // array as its single parameter, and its result is cast to int as the exit code.
            MethodInfo main = typeof(CmdLine).Assembly.EntryPoint;
            return Ui.Run(() => (int)main.Invoke(null, new object[] { args }), () =>
            {
                if (pagina == null) return;
                RIAWindow w = (RIAWindow)Ui.WaitForm("RIAWindow");
                // The browser's ObjectForScripting is cast to AppContext for the callback. The
                // finally closes the window whether or not an assertion in the callback throws.
                try { pagina(w, Ui.Get(w, f => (AppContext)w.Browser.ObjectForScripting)); }
                finally { Ui.Do(w, () => w.Close()); }
            });
        }

        /// <summary>Llamada de la página a window.external, en el hilo de la ventana.</summary>
        static T Pagina<T>(Control w, Func<T> llamada)
        {
            // BeginInvoke queues the call on the window's own thread, and the 30-second wait turns
            // a stuck call into a failed assertion instead of a hang. EndInvoke then returns the
            // result, cast to T.
            IAsyncResult r = w.BeginInvoke(llamada);
            Assert.True(r.AsyncWaitHandle.WaitOne(30000), "la llamada no terminó");
            return (T)w.EndInvoke(r);
        }

        // R1: arranque con una página .js: la plantilla la envuelve, la ventana abre y la salida va a -outfile:.
        [Fact]
        public void Starts_on_a_js_page_and_writes_the_output_file()
        {
            using (Entorno e = new Entorno())
            {
                string salida = Path.Combine(e.Dir, "salida.txt");
                // -in: supplies the page's input text, and -outfile: names the file that receives
                // the text given to setOutput.
                int rc = Programa(new[] { Aplicacion(e), "-u:admin", "-p:admin", "-in:hola", "-outfile:" + salida }, (w, ctx) =>
                {
                    Assert.Equal("Clientes (talnoza.RIA)", Ui.Get(w, f => f.Text));
                    Assert.Equal("hola", ctx.getInput());
                    // The .js start page is wrapped in a generated ejemplo.js.htm beside it, which
                    // loads the script by its relative name.
                    Assert.Contains("src=\"ejemplo.js\"", File.ReadAllText(Path.Combine(e.Dir, "ejemplo.js.htm")));
                    Ui.Shot("ria-ventana");
                    ctx.setOutput("3 clientes");
                });
                Assert.Equal(0, rc);
                Assert.Equal("3 clientes", File.ReadAllText(salida));
            }
        }

        // R1: arranque con una página .htm y la entrada desde -infile:.
        [Fact]
        public void Starts_on_an_htm_page_with_input_file()
        {
            using (Entorno e = new Entorno())
            {
                File.WriteAllText(Path.Combine(e.Dir, "pagina.htm"), "<html><body>Hola</body></html>");
                File.WriteAllText(Path.Combine(e.Dir, "entrada.json"), "{\"rfc\":\"XAXX010101000\"}");
                int rc = Programa(new[] { Aplicacion(e, "pagina.htm"), "-infile:" + Path.Combine(e.Dir, "entrada.json") },
                    (w, ctx) => Assert.Equal("{\"rfc\":\"XAXX010101000\"}", ctx.getInput()));
                Assert.Equal(0, rc);
            }
        }

        // R1: un .xria ausente, un driver ausente y una página .js ausente terminan con el mensaje del programa.
        [Fact]
        public void Missing_xria_driver_or_start_page_stop_with_a_message()
        {
            using (Entorno e = new Entorno())
            {
                // Each case is a single argument: a .xria that doesn't exist, one whose driver
                // path names a missing dll, and one whose start page was never copied.
                string[][] casos =
                {
                    new[] { Path.Combine(e.Dir, "no-existe.xria") },
                    new[] { Aplicacion(e, "ejemplo.js", "no-existe.dll") },
                    new[] { Aplicacion(e, "falta.js") },
                };
                // Index-aligned with casos. Each fragment must appear both in the message text and
                // in the session log file.
                string[] mensajes = { "El recurso", "El componente", "No se localizo la aplicacion inicial" };
                for (int i = 0; i < casos.Length; i++)
                {
                    string texto = null;
                    // Main is invoked directly, not through Programa, because each case ends with
                    // a message instead of a window, and the exit code must be 1.
                    int rc = Ui.Run(() => (int)typeof(CmdLine).Assembly.EntryPoint.Invoke(null, new object[] { casos[i] }),
                        () => texto = Ui.DismissMessage());
                    Assert.Equal(1, rc);
                    Assert.Contains(mensajes[i], texto);
                    Assert.Contains(mensajes[i], File.ReadAllText(Log.SessionFile));
                }
            }
        }

        // R2: los servicios como los llama la página: sesión, consultas, entidades, acciones y borrado.
        [Fact]
        public void Services_as_the_page_calls_them()
        {
            using (Entorno e = new Entorno())
            {
                JavaScriptSerializer js = new JavaScriptSerializer();
                Programa(new[] { Aplicacion(e), "-u:admin", "-p:admin" }, (w, ctx) =>
                {
                    talnoza.RIA.Services svc = ctx.Services;
                    // Login must succeed before the other calls, and MsgException serves as the
                    // failure text.
                    Assert.True(Pagina(w, () => svc.ShowLoginDialog()), svc.MsgException);
                    Assert.Equal("3", Pagina(w, () => svc.getScalar("ejemplo.clientes.cuenta", "{}")));
                    // getDataTable returns a JSON array of row objects; it is deserialized here to
                    // read the first row's nombre.
                    object[] filas = (object[])js.DeserializeObject(Pagina(w, () => svc.getDataTable("ejemplo.clientes", "{\"buscar\":\"Lupita\"}")));
                    Assert.Equal("Abarrotes Lupita", ((Dictionary<string, object>)filas[0])["nombre"]);

                    // getNewEntity returns a JSON template of a cliente. Three fields are filled
                    // in, and the object is sent back serialized to putEntity.
                    Dictionary<string, object> nuevo = (Dictionary<string, object>)js.DeserializeObject(Pagina(w, () => svc.getNewEntity("cliente")));
                    nuevo["nombre"] = "Tienda Nueva";
                    nuevo["grupo"] = "C";
                    nuevo["marcado"] = false;
                    Assert.True(Pagina(w, () => svc.putEntity(js.Serialize(nuevo))), svc.MsgException);
                    // The new key is read straight from the database through e.Valor, so the later
                    // service calls are checked against stored data.
                    string pk = Convert.ToString(e.Valor("SELECT sys_pk FROM cliente WHERE nombre='Tienda Nueva'"));
                    Assert.Contains("Tienda Nueva", Pagina(w, () => svc.getEntity("cliente", pk, "")));
                    Assert.Contains("\"Success\":true", Pagina(w, () => svc.putAction("ejemplo.cliente.marcar", "{\"sys_pk\":" + pk + "}", "", "")));
                    Assert.Equal(1, Convert.ToInt32(e.Valor("SELECT marcado FROM cliente WHERE sys_pk=" + pk)));
                    // deleteEntity returns nothing, so the lambda returns 0 to give Pagina a type.
                    // The outcome is read from svc.Success.
                    Pagina(w, () => { svc.deleteEntity("cliente", pk, "borrado", "fallo", true); return 0; });
                    Assert.True(svc.Success);
                    Assert.Equal(0L, Convert.ToInt64(e.Valor("SELECT COUNT(*) FROM cliente WHERE sys_pk=" + pk)));

                    // Asking for the deleted row returns null and leaves Success false with a
                    // non-empty MsgException.
                    Assert.Null(Pagina(w, () => svc.getEntity("cliente", pk, "")));
                    Assert.False(svc.Success);
                    Assert.NotEmpty(svc.MsgException);
                });
            }
        }
    }
}
