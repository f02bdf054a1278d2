using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading;
using System.Windows.Forms;

namespace talnoza.Tests
{
    /// <summary>
    /// Abre ventanas en su propio hilo de interfaz y las maneja desde el hilo de la prueba, como lo
    /// haría un usuario: busca controles, escribe, pulsa, cierra cuadros de mensaje y fotografía la
    /// pantalla.
    /// </summary>
    static class Ui
    {
        public static T Run<T>(Func<T> show, Action script)
        {
            T result = default(T);
            Exception error = null;
            Thread ui = new Thread(() =>
            {
                try { result = show(); } catch (Exception e) { error = e; }
            });
            ui.SetApartmentState(ApartmentState.STA);
            ui.IsBackground = true;
            ui.Start();
            script();
            if (!ui.Join(TimeSpan.FromSeconds(30)))
                throw new TimeoutException("la ventana no se cerró");
            if (error != null) throw error;
            return result;
        }

        public static Form[] OpenForms()
        {
            for (int i = 0; ; i++)
            {
                try { return Application.OpenForms.Cast<Form>().Where(f => f.Visible).ToArray(); }
                catch (InvalidOperationException) when (i < 10) { Thread.Sleep(50); }
            }
        }

        public static Form WaitForm(Func<Form, bool> match)
        {
            DateTime limit = DateTime.Now.AddSeconds(20);
            while (DateTime.Now < limit)
            {
                Form f = OpenForms().FirstOrDefault(match);
                if (f != null && f.IsHandleCreated) { Thread.Sleep(300); return f; }
                Thread.Sleep(100);
            }
            throw new TimeoutException("no apareció la ventana");
        }

        public static Form WaitForm(string name)
        {
            return WaitForm(f => f.Name == name);
        }

        public static Form WaitMessage()
        {
            return WaitForm(f => f.GetType().Name.Contains("MessageBox"));
        }

        /// <summary>Texto del cuadro de mensaje que apareció; lo cierra con el botón indicado (o el primero).</summary>
        public static string DismissMessage(string button = null)
        {
            Form box = WaitMessage();
            string text = Get(box, f => string.Join(" ", f.Controls.Cast<Control>().Select(c => c.Text)) + " " + TextOf(f));
            box.Invoke((Action)(() =>
            {
                Button b = box.Controls.OfType<Button>().FirstOrDefault(x => button == null || x.Text.Replace("&", "") == button) ?? box.Controls.OfType<Button>().First();
                b.PerformClick();
            }));
            DateTime limit = DateTime.Now.AddSeconds(10);
            while (OpenForms().Contains(box) && DateTime.Now < limit) Thread.Sleep(100);
            return text;
        }

        // El MessageBoxForm de Mono dibuja su texto sin control: se lee su campo msgbox_text.
        static string TextOf(Form box)
        {
            var f = box.GetType().GetField("msgbox_text", System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance);
            return f == null ? "" : Convert.ToString(f.GetValue(box));
        }

        public static void Do(Control c, Action a)
        {
            c.Invoke(a);
        }

        /// <summary>Ejecuta sin esperar: lo que hace puede abrir una ventana modal.</summary>
        public static void Post(Control c, Action a)
        {
            c.BeginInvoke(a);
        }

        public static T Get<T>(Control c, Func<Form, T> read)
        {
            Form f = c as Form ?? c.FindForm();
            return (T)c.Invoke((Func<T>)(() => read(f)));
        }

        public static Control Find(Control form, string name)
        {
            return form.Controls.Find(name, true).First();
        }

        /// <summary>Fotografía la pantalla de Xvfb en la carpeta temporal (talnoza-capturas/nombre.png).</summary>
        public static void Shot(string name)
        {
            Thread.Sleep(500);
            string dir = Path.Combine(Path.GetTempPath(), "talnoza-capturas");
            Directory.CreateDirectory(dir);
            try
            {
                using (Process p = Process.Start(new ProcessStartInfo("import", "-window root \"" + Path.Combine(dir, name + ".png") + "\"") { UseShellExecute = false }))
                    p.WaitForExit(15000);
            }
            catch (Exception) { }
        }
    }
}
