using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows.Forms;

namespace talnoza.API.WinForms
{
    /// <summary>
    /// Ventana de cambio de contraseña. Al aceptar, CurrentPassword queda con el MD5 de la contraseña nueva.
    /// </summary>
    internal partial class formPwdChg : Form
    {
        public formPwdChg()
        {
            InitializeComponent();
            CurrentPassword = "";
            Strength = PasswordStrengthEnum.Strong;
            Min = 1;
            Max = 0;
            SpecialChars = "";
        }

        /// <summary>
        /// Contraseña actual que el usuario debe confirmar (vacía: no se pide). Al aceptar, el MD5 de la nueva.
        /// </summary>
        public string CurrentPassword { get; set; }

        /// <summary>
        /// Indica que CurrentPassword viene como MD5.
        /// </summary>
        public bool AsMD5 { get; set; }

        public PasswordStrengthEnum Strength { get; set; }

        /// <summary>
        /// Longitud mínima (regla Simple).
        /// </summary>
        public int Min { get; set; }

        /// <summary>
        /// Longitud máxima (regla Simple); 0 sin límite.
        /// </summary>
        public int Max { get; set; }

        /// <summary>
        /// Exige al menos un número (regla Simple).
        /// </summary>
        public bool RequireNumber { get; set; }

        /// <summary>
        /// Exige mayúsculas y minúsculas (regla Simple).
        /// </summary>
        public bool ULCases { get; set; }

        /// <summary>
        /// Exige al menos uno de estos caracteres (regla Simple); vacío no exige.
        /// </summary>
        public string SpecialChars { get; set; }

        private void formPwdChg_Load(object sender, EventArgs e)
        {
            bool askCurrent = !string.IsNullOrEmpty(CurrentPassword);
            cCurrent.Enabled = askCurrent;
            label1.Enabled = askCurrent;
            cRule.Text = RuleText();
            if (askCurrent)
                cCurrent.Select();
            else
                cNew.Select();
        }

        string RuleText()
        {
            if (Strength == PasswordStrengthEnum.Strong)
                return "La contraseña debe tener al menos 8 caracteres, mayúsculas, minúsculas, un número y un símbolo.";

            List<string> rules = new List<string>();
            if (Max > 0)
                rules.Add(string.Format("de {0} a {1} caracteres", Min, Max));
            else
                rules.Add(string.Format("al menos {0} caracteres", Min));
            if (ULCases)
                rules.Add("mayúsculas y minúsculas");
            if (RequireNumber)
                rules.Add("un número");
            if (!string.IsNullOrEmpty(SpecialChars))
                rules.Add("uno de estos caracteres: " + SpecialChars);
            return "La contraseña debe tener " + string.Join(", ", rules) + ".";
        }

        bool MeetsRule(string pwd)
        {
            if (Strength == PasswordStrengthEnum.Strong)
                return pwd.Length >= 8 && pwd.Any(char.IsUpper) && pwd.Any(char.IsLower)
                    && pwd.Any(char.IsDigit) && pwd.Any(c => !char.IsLetterOrDigit(c));

            if (pwd.Length < Min || (Max > 0 && pwd.Length > Max))
                return false;
            if (ULCases && !(pwd.Any(char.IsUpper) && pwd.Any(char.IsLower)))
                return false;
            if (RequireNumber && !pwd.Any(char.IsDigit))
                return false;
            if (!string.IsNullOrEmpty(SpecialChars) && pwd.IndexOfAny(SpecialChars.ToCharArray()) < 0)
                return false;
            return true;
        }

        private void cOk_Click(object sender, EventArgs e)
        {
            if (!string.IsNullOrEmpty(CurrentPassword))
            {
                bool same = AsMD5
                    ? string.Equals(ChangePasswordBox.MD5(cCurrent.Text), CurrentPassword, StringComparison.OrdinalIgnoreCase)
                    : cCurrent.Text == CurrentPassword;
                if (!same)
                {
                    MessageBox.Show("La contraseña actual no es correcta", this.Text, MessageBoxButtons.OK, MessageBoxIcon.Warning);
                    cCurrent.Focus(); return;
                }
            }
            if (!MeetsRule(cNew.Text))
            {
                MessageBox.Show(RuleText(), this.Text, MessageBoxButtons.OK, MessageBoxIcon.Warning);
                cNew.Focus(); return;
            }
            if (cNew.Text != cConfirm.Text)
            {
                MessageBox.Show("La confirmación no coincide con la contraseña nueva", this.Text, MessageBoxButtons.OK, MessageBoxIcon.Warning);
                cConfirm.Focus(); return;
            }
            CurrentPassword = ChangePasswordBox.MD5(cNew.Text);
            this.DialogResult = DialogResult.OK;
        }
    }
}
