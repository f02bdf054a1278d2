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
            if (!ui.Join(TimeSpan.FromSeconds(60)))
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

        /// <summary>Espera un cuadro de mensaje que no sea la ventana indicada.</summary>
        public static Form WaitMessage(Form owner = null)
        {
            return WaitForm(f => f != owner && f.GetType().Name.Contains("MessageBox"));
        }

        public static string DismissMessage(string button = null)
        {
            return DismissMessage(null, button);
        }

        /// <summary>Texto del cuadro de mensaje que apareció; lo cierra con el botón indicado (o el primero).</summary>
        public static string DismissMessage(Form owner, string button = null)
        {
            Form box = WaitMessage(owner);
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

        public static void Do(Form form, Action<Form> action)
        {
            Do(form, () => action(form));
        }

        public static void SetText(Form form, string control, string text)
        {
            Do(form, () => Find(form, control).Text = text);
        }

        /// <summary>Pulsa el botón sin esperar: su manejador puede abrir un cuadro de mensaje.</summary>
        public static void Click(Form form, string button)
        {
            Post(form, () => ((Button)Find(form, button)).PerformClick());
        }

        /// <summary>Espera a que la ventana se cierre.</summary>
        public static void WaitGone(Form form)
        {
            DateTime limit = DateTime.Now.AddSeconds(15);
            while (OpenForms().Contains(form) && DateTime.Now < limit) Thread.Sleep(100);
            if (OpenForms().Contains(form)) throw new TimeoutException("la ventana " + form.Name + " no se cerró");
        }

        /// <summary>Espera a que la condición se cumpla (la ventana termina su trabajo tras cerrar un diálogo).</summary>
        public static bool WaitFor(Func<bool> condition)
        {
            DateTime limit = DateTime.Now.AddSeconds(10);
            while (!condition() && DateTime.Now < limit) Thread.Sleep(100);
            return condition();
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
