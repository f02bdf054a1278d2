/*
 * Shows a modal text-entry dialog (formInputBox) and returns the entered text on OK, or an empty
 * string otherwise. All overloads funnel into the six-argument Show. By default they use an empty
 * caption, label and default text, accept empty input with no message, and do not mask the input.
 */
using talnoza.API.WinForms;
using System.Windows.Forms;



namespace talnoza.API.WinForms
{                
    public  class InputBox
    {

        public static string Show()
        {
            return Show("", "", "", true, "");
        }

        /// <summary>
        /// Masks the input and rejects empty entries, with an empty rejection message.
        /// </summary>
        public static string ShowGetPassword(string caption, string label)
        {
            return InputBox.Show(caption, label, "", false, "", true);
        }
        public static string Show(string caption, string label)
        {
            return Show(caption, label, "", true, "");
        }
        public static string Show(string caption, string label, string textDefault)
        {
            return Show(caption, label, textDefault, true, "");
        }
        public static string Show(string caption, string label, string textDefault, bool aceptEmpty, string emptyMessage)
        {
            return Show(caption, label, textDefault, aceptEmpty, emptyMessage, false);
        }
        /// <summary>
        /// Properties are set before ShowDialog so the dialog starts with them. textDefault goes
        /// into InputText, which is also the value read back on OK, so confirming without typing
        /// returns the default.
        /// </summary>
        public static string Show(string caption, string label, string textDefault, bool aceptEmpty, string emptyMessage, bool pwdMask)
        {
            formInputBox box = new formInputBox();
            box.Text = caption;
            box.Label = label;
            box.AceptEmpty = aceptEmpty;
            box.EmptyMessage = emptyMessage;
            box.InputText = textDefault;
            box.Password = pwdMask;
            if (box.ShowDialog() == DialogResult.OK)
                return box.InputText;
            else
                return string.Empty;
        }
       

        
    }
}
