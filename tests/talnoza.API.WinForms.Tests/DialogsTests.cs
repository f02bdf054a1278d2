/*
 * Exercises the WinForms dialogs through the Ui helper. Each test passes Ui.Run two functions: one
 * opens a dialog and yields its result, the other finds the form by name and drives its controls
 * by name, typing, clicking and dismissing message boxes. The assertions then check what the first
 * function returned. Most cases walk a validation loop, where a refused entry shows a message and
 * leaves the form open for another try.
 */
using System.Windows.Forms;
using talnoza.Tests;
using Xunit;

namespace talnoza.API.WinForms.Tests
{
    public class DialogsTests
    {
        // W1: una respuesta vacía se rechaza cuando AceptEmpty es falso; la capturada se devuelve.
        [Fact]
        public void InputBox_refuses_empty_then_returns_the_text()
        {
            // Arguments: title, prompt, default text, false for AceptEmpty, and the message shown
            // when the answer is empty.
            string answer = Ui.Run(() => InputBox.Show("Ejemplo", "Nombre:", "", false, "El nombre es obligatorio"), () =>
            {
                Form box = Ui.WaitForm("formInputBox");
                // The empty first OK raises the message, which must be dismissed before the form
                // can take more input.
                Ui.Click(box, "cOk");
                Ui.DismissMessage(box);
                Assert.True(Ui.Get(box, f => f.Visible), "la ventana sigue abierta tras rechazar");
                Ui.SetText(box, "cInput", "Juan Perez");
                Ui.Click(box, "cOk");
            });
            Assert.Equal("Juan Perez", answer);
        }

        [Fact]
        public void InputBox_password_is_masked_and_cancel_gives_empty()
        {
            // Cancel yields "" even though text was typed, so the typed password is never
            // returned.
            string answer = Ui.Run(() => InputBox.ShowGetPassword("Acceso", "Contraseña:"), () =>
            {
                Form box = Ui.WaitForm("formInputBox");
                Assert.True(Ui.Get(box, f => ((TextBox)Ui.Find(f, "cInput")).UseSystemPasswordChar));
                Ui.SetText(box, "cInput", "secreta");
                Ui.Click(box, "cCancel");
            });
            Assert.Equal("", answer);
        }

        // W2: una contraseña que rompe la regla se rechaza; se devuelve el MD5 de la aceptada.
        [Fact]
        public void ChangePasswordBox_refuses_weak_and_returns_md5_of_strong()
        {
            string md5 = Ui.Run(() => ChangePasswordBox.Show("vieja", false), () =>
            {
                // The current password is given in plain text here ("vieja", with false). The
                // short "debil" is refused by the default rule, and the longer mixed password is
                // then accepted.
                Form box = Ui.WaitForm("formPwdChg");
                Ui.SetText(box, "cCurrent", "vieja");
                Ui.SetText(box, "cNew", "debil");
                Ui.SetText(box, "cConfirm", "debil");
                Ui.Click(box, "cOk");
                Ui.DismissMessage(box);
                Ui.SetText(box, "cNew", "Fuerte#2024");
                Ui.SetText(box, "cConfirm", "Fuerte#2024");
                Ui.Click(box, "cOk");
            });
            Assert.Equal("23bc54239d7ba1977c62ce2d5638d2fe", md5);
        }

        [Fact]
        public void ChangePasswordBox_checks_current_md5_and_caller_rules()
        {
            // contraseña actual dada como MD5; regla del que llama: 4 a 6 caracteres con número
            string md5 = Ui.Run(() => ChangePasswordBox.Show(ChangePasswordBox.MD5("vieja"), true, 4, 6, false, true, ""), () =>
            {
                Form box = Ui.WaitForm("formPwdChg");
                Ui.SetText(box, "cCurrent", "otra");
                Ui.SetText(box, "cNew", "abc12");
                Ui.SetText(box, "cConfirm", "abc12");
                Ui.Click(box, "cOk");
                Ui.DismissMessage(box);           // la actual no coincide
                Ui.SetText(box, "cCurrent", "vieja");
                Ui.SetText(box, "cNew", "abcdefg1");
                Ui.SetText(box, "cConfirm", "abcdefg1");
                Ui.Click(box, "cOk");
                Ui.DismissMessage(box);           // pasa de 6 caracteres
                Ui.SetText(box, "cNew", "abc12");
                Ui.SetText(box, "cConfirm", "abc13");
                Ui.Click(box, "cOk");
                Ui.DismissMessage(box);           // la confirmación no coincide
                Ui.SetText(box, "cConfirm", "abc12");
                Ui.Click(box, "cOk");
            });
            // The result is compared with ChangePasswordBox.MD5 of the new password, the same
            // function used above to pass the current one.
            Assert.Equal(ChangePasswordBox.MD5("abc12"), md5);
        }

        // W3: una casilla habilita sus controles y ValueOf lee/escribe el control que toca.
        [Fact]
        public void FCClass_checkbox_enables_and_value_follows_it()
        {
            // The form is built and shown inside the first function, which owns its thread. The
            // returned string joins the value read before writing with the two text boxes read
            // after writing.
            string value = Ui.Run(() =>
            {
                Form form = new Form { Name = "fcForm" };
                MixControl c = new MixControl();
                c["usar"] = new CheckBox { Name = "usar" };
                c["rfc"] = new TextBox { Name = "rfc", Top = 30 };
                c["nombre"] = new TextBox { Name = "nombre", Top = 60, Text = "Juan" };
                foreach (Control ctl in c.Values) form.Controls.Add(ctl);
                Button ok = new Button { Name = "ok", Top = 90, DialogResult = DialogResult.OK };
                form.Controls.Add(ok);
                IfCheckedThenEnabled rule = new IfCheckedThenEnabled((CheckBox)c["usar"]);
                rule.Add(c["rfc"]);
                // Do applies the rule once at the start: with "usar" unchecked, "rfc" starts
                // disabled, which the driver asserts first.
                rule.Do();
                // Eval picks the control. When Checked is true, reads and writes go to "rfc"
                // through TrueValueProperty; when it is false, they go to "nombre".
                var v = new ValueOf<string, CheckBox, TextBox, TextBox>((CheckBox)c["usar"], (TextBox)c["rfc"], (TextBox)c["nombre"])
                {
                    Eval = chk => chk.Checked,
                    TrueValueProperty = t => t.Text,
                    FalseValueProperty = t => t.Text
                };
                // Blocks until the "ok" button, whose DialogResult is OK, closes the form.
                form.ShowDialog();
                string before = v.Value;
                v.Value = "Pedro";
                // Trace: the box is checked when the form closes, so before holds the text typed
                // into rfc. "Pedro" is then written to rfc, and nombre keeps "Juan".
                return before + "|" + ((TextBox)c["rfc"]).Text + "|" + ((TextBox)c["nombre"]).Text;
            }, () =>
            {
                Form form = Ui.WaitForm("fcForm");
                Assert.False(Ui.Get(form, f => Ui.Find(f, "rfc").Enabled));
                // Invoke runs the change on the form's own thread, as WinForms requires for
                // touching a control. Checking "usar" then enables "rfc".
                form.Invoke((System.Action)(() => ((CheckBox)Ui.Find(form, "usar")).Checked = true));
                Assert.True(Ui.Get(form, f => Ui.Find(f, "rfc").Enabled));
                Ui.SetText(form, "rfc", "XAXX010101000");
                Ui.Click(form, "ok");
            });
            Assert.Equal("XAXX010101000|Pedro|Juan", value);
        }
    }
}
