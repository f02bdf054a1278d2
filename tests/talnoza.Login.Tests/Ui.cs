using System;
using System.Linq;
using System.Threading;
using System.Windows.Forms;

namespace talnoza.Login.Tests
{
    /// <summary>
    /// Abre una ventana en su propio hilo de interfaz y la maneja desde el hilo de la prueba,
    /// buscando sus controles y escribiendo/pulsando como lo haría un usuario.
    /// </summary>
    static class Ui
    {
        public static T Run<T>(Func<T> showDialog, Action script)
        {
            T result = default(T);
            Exception error = null;
            Thread ui = new Thread(() =>
            {
                try { result = showDialog(); } catch (Exception e) { error = e; }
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
            DateTime limit = DateTime.Now.AddSeconds(15);
            while (DateTime.Now < limit)
            {
                Form f = OpenForms().FirstOrDefault(match);
                if (f != null && f.IsHandleCreated) { Thread.Sleep(200); return f; }
                Thread.Sleep(100);
            }
            throw new TimeoutException("no apareció la ventana");
        }

        public static Form WaitForm(string name)
        {
            return WaitForm(f => f.Name == name);
        }

        /// <summary>
        /// Espera el cuadro de mensaje que la ventana muestra y lo cierra con su botón.
        /// </summary>
        public static void DismissMessage(Form owner)
        {
            Form box = WaitForm(f => f != owner && f.GetType().Name.Contains("MessageBox"));
            box.Invoke((Action)(() => box.Controls.OfType<Button>().First().PerformClick()));
            DateTime limit = DateTime.Now.AddSeconds(10);
            while (OpenForms().Contains(box) && DateTime.Now < limit) Thread.Sleep(100);
        }

        /// <summary>
        /// Texto del cuadro de mensaje (Mono guarda el texto en un campo privado del formulario).
        /// </summary>
        public static string MessageText(Form box)
        {
            return string.Join(" ", box.GetType().GetFields(System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.NonPublic)
                .Where(fi => fi.FieldType == typeof(string)).Select(fi => (string)fi.GetValue(box)).Where(v => v != null));
        }

        /// <summary>
        /// Espera el cuadro de mensaje, devuelve su texto y lo cierra.
        /// </summary>
        public static string TakeMessage(Form owner)
        {
            Form box = WaitForm(f => f != owner && f.GetType().Name.Contains("MessageBox"));
            string text = MessageText(box);
            box.Invoke((Action)(() => box.Controls.OfType<Button>().First().PerformClick()));
            DateTime limit = DateTime.Now.AddSeconds(10);
            while (OpenForms().Contains(box) && DateTime.Now < limit) Thread.Sleep(100);
            return text;
        }

        /// <summary>
        /// Espera a que la ventana se cierre.
        /// </summary>
        public static void WaitGone(Form form)
        {
            DateTime limit = DateTime.Now.AddSeconds(15);
            while (OpenForms().Contains(form) && DateTime.Now < limit) Thread.Sleep(100);
            if (OpenForms().Contains(form)) throw new TimeoutException("la ventana " + form.Name + " no se cerró");
        }

        /// <summary>
        /// Espera a que la condición se cumpla (la ventana termina su trabajo tras cerrar un diálogo).
        /// </summary>
        public static bool WaitFor(Func<bool> condition)
        {
            DateTime limit = DateTime.Now.AddSeconds(10);
            while (!condition() && DateTime.Now < limit) Thread.Sleep(100);
            return condition();
        }

        public static void Do(Form form, Action<Form> action)
        {
            form.Invoke((Action)(() => action(form)));
        }

        public static void SetText(Form form, string control, string text)
        {
            form.Invoke((Action)(() => Find(form, control).Text = text));
        }

        /// <summary>
        /// Pulsa el botón sin esperar: su manejador puede abrir un cuadro de mensaje.
        /// </summary>
        public static void Click(Form form, string button)
        {
            form.BeginInvoke((Action)(() => ((Button)Find(form, button)).PerformClick()));
        }

        public static T Get<T>(Form form, Func<Form, T> read)
        {
            return (T)form.Invoke((Func<T>)(() => read(form)));
        }

        public static Control Find(Form form, string name)
        {
            return form.Controls.Find(name, true).Single();
        }
    }
}
