using System;
using System.Windows.Forms;

namespace talnoza.API.WinForms
{
    /// <summary>
    /// Ventana que pide un valor al usuario (texto o contraseña).
    /// </summary>
    internal partial class formInputBox : Form
    {
        public formInputBox()
        {
            InitializeComponent();
            AceptEmpty = true;
            EmptyMessage = "";
        }

        /// <summary>
        /// Texto que explica lo que se pide.
        /// </summary>
        public string Label
        {
            get { return cLabel.Text; }
            set { cLabel.Text = value; }
        }

        /// <summary>
        /// Valor capturado (o el valor por omisión antes de mostrar la ventana).
        /// </summary>
        public string InputText
        {
            get { return cInput.Text; }
            set { cInput.Text = value; }
        }

        /// <summary>
        /// Indica si se acepta una respuesta vacía.
        /// </summary>
        public bool AceptEmpty { get; set; }

        /// <summary>
        /// Mensaje que se muestra cuando la respuesta vacía no se acepta.
        /// </summary>
        public string EmptyMessage { get; set; }

        /// <summary>
        /// Oculta lo que se escribe, como en una contraseña.
        /// </summary>
        public bool Password
        {
            get { return cInput.UseSystemPasswordChar; }
            set { cInput.UseSystemPasswordChar = value; }
        }

        private void cOk_Click(object sender, EventArgs e)
        {
            if (!AceptEmpty && string.IsNullOrEmpty(cInput.Text))
            {
                MessageBox.Show(string.IsNullOrEmpty(EmptyMessage) ? "Debe capturar un valor" : EmptyMessage, this.Text, MessageBoxButtons.OK, MessageBoxIcon.Warning);
                cInput.Focus();
                return;
            }
            this.DialogResult = DialogResult.OK;
        }
    }
}
