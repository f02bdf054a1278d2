namespace talnoza.API.WinForms
{
    partial class formInputBox
    {
        /// <summary>
        /// Variable del diseñador requerida.
        /// </summary>
        private System.ComponentModel.IContainer components = null;

        /// <summary>
        /// Limpiar los recursos que se estén utilizando.
        /// </summary>
        /// <param name="disposing">true si los recursos administrados se deben desechar; false en caso contrario.</param>
        protected override void Dispose(bool disposing)
        {
            if (disposing && (components != null))
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        #region Código generado por el Diseñador de Windows Forms

        /// <summary>
        /// Método necesario para admitir el Diseñador. No se puede modificar
        /// el contenido del método con el editor de código.
        /// </summary>
        private void InitializeComponent()
        {
            this.cLabel = new System.Windows.Forms.Label();
            this.cInput = new System.Windows.Forms.TextBox();
            this.cOk = new System.Windows.Forms.Button();
            this.cCancel = new System.Windows.Forms.Button();
            this.SuspendLayout();
            // 
            // cLabel
            // 
            this.cLabel.Anchor = ((System.Windows.Forms.AnchorStyles)(((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Left) 
            | System.Windows.Forms.AnchorStyles.Right)));
            this.cLabel.Location = new System.Drawing.Point(12, 9);
            this.cLabel.Name = "cLabel";
            this.cLabel.Size = new System.Drawing.Size(360, 32);
            this.cLabel.TabIndex = 0;
            this.cLabel.TextAlign = System.Drawing.ContentAlignment.BottomLeft;
            // 
            // cInput
            // 
            this.cInput.Anchor = ((System.Windows.Forms.AnchorStyles)(((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Left) 
            | System.Windows.Forms.AnchorStyles.Right)));
            this.cInput.Location = new System.Drawing.Point(15, 48);
            this.cInput.Name = "cInput";
            this.cInput.Size = new System.Drawing.Size(357, 20);
            this.cInput.TabIndex = 1;
            // 
            // cOk
            // 
            this.cOk.Location = new System.Drawing.Point(200, 80);
            this.cOk.Name = "cOk";
            this.cOk.Size = new System.Drawing.Size(83, 30);
            this.cOk.TabIndex = 2;
            this.cOk.Text = "&Aceptar";
            this.cOk.UseVisualStyleBackColor = true;
            this.cOk.Click += new System.EventHandler(this.cOk_Click);
            // 
            // cCancel
            // 
            this.cCancel.DialogResult = System.Windows.Forms.DialogResult.Cancel;
            this.cCancel.Location = new System.Drawing.Point(289, 80);
            this.cCancel.Name = "cCancel";
            this.cCancel.Size = new System.Drawing.Size(83, 30);
            this.cCancel.TabIndex = 3;
            this.cCancel.Text = "&Cancelar";
            this.cCancel.UseVisualStyleBackColor = true;
            // 
            // formInputBox
            // 
            this.AcceptButton = this.cOk;
            this.AutoScaleDimensions = new System.Drawing.SizeF(6F, 13F);
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
            this.CancelButton = this.cCancel;
            this.ClientSize = new System.Drawing.Size(384, 120);
            this.Controls.Add(this.cCancel);
            this.Controls.Add(this.cOk);
            this.Controls.Add(this.cInput);
            this.Controls.Add(this.cLabel);
            this.FormBorderStyle = System.Windows.Forms.FormBorderStyle.FixedDialog;
            this.MaximizeBox = false;
            this.MinimizeBox = false;
            this.Name = "formInputBox";
            this.ShowIcon = false;
            this.ShowInTaskbar = false;
            this.StartPosition = System.Windows.Forms.FormStartPosition.CenterScreen;
            this.ResumeLayout(false);
            this.PerformLayout();

        }

        #endregion

        private System.Windows.Forms.Label cLabel;
        private System.Windows.Forms.TextBox cInput;
        private System.Windows.Forms.Button cOk;
        private System.Windows.Forms.Button cCancel;
    }
}
