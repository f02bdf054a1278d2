/*
 * Shows the talnoza.API.WinForms dialogs one after another: a required text input, a password
 * input and a password change. It then builds a small form whose check box is tied to the RFC text
 * box through IfCheckedThenEnabled. A ValueOf object picks its result from one of two text boxes
 * depending on the check box, and that result is read after the form closes.
 */
using System;
using System.Windows.Forms;
using talnoza.API.WinForms;

// Ejemplo: un programa que usa los cuadros de diálogo de talnoza.API.WinForms.
static class Program
{
    [STAThread]
    static void Main()
    {
        string nombre = InputBox.Show("Ejemplo", "Nombre del contribuyente:", "", false, "El nombre es obligatorio");
        Console.WriteLine("Nombre: " + nombre);

        string clave = InputBox.ShowGetPassword("Ejemplo", "Contraseña actual:");
        Console.WriteLine("Contraseña capturada: " + (clave.Length > 0 ? "sí" : "no"));

        // Only the MD5 returned by the dialog is printed, never the password itself.
        string md5 = ChangePasswordBox.Show(clave, false);
        Console.WriteLine("MD5 de la contraseña nueva: " + md5);

        // Ayudas de FCClass: una casilla habilita un campo y el valor sale de uno u otro campo.
        Form form = new Form { Text = "Ejemplo FCClass", Width = 320, Height = 170, StartPosition = FormStartPosition.CenterScreen };
        MixControl campos = new MixControl();
        campos["usarRfc"] = new CheckBox { Name = "usarRfc", Text = "Usar RFC", Left = 10, Top = 10 };
        campos["rfc"] = new TextBox { Name = "rfc", Left = 10, Top = 40, Width = 280 };
        campos["nombre"] = new TextBox { Name = "nombre", Left = 10, Top = 70, Width = 280, Text = nombre };
        Button aceptar = new Button { Name = "aceptar", Text = "&Aceptar", Left = 207, Top = 100, DialogResult = DialogResult.OK };
        foreach (Control c in campos.Values) form.Controls.Add(c);
        form.Controls.Add(aceptar);
        form.AcceptButton = aceptar;

        // The rule is built on the check box, and the RFC text box is added as the control it
        // governs.
        IfCheckedThenEnabled regla = new IfCheckedThenEnabled((CheckBox)campos["usarRfc"]);
        regla.Add(campos["rfc"]);
        regla.Do();

        ValueOf<string, CheckBox, TextBox, TextBox> valor = new ValueOf<string, CheckBox, TextBox, TextBox>(
            (CheckBox)campos["usarRfc"], (TextBox)campos["rfc"], (TextBox)campos["nombre"]);
        // Eval decides which of the two text boxes supplies Value, and both take their value from
        // Text.
        valor.Eval = chk => chk.Checked;
        valor.TrueValueProperty = t => t.Text;
        valor.FalseValueProperty = t => t.Text;

        form.ShowDialog();
        // The value is read after ShowDialog returns, so it reflects the check box and the text as
        // they were left in the form.
        Console.WriteLine("Valor: " + valor.Value);
    }
}
