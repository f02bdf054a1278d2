namespace talnoza.API.WinForms
{
    partial class formPwdChg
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
            this.label1 = new System.Windows.Forms.Label();
            this.cCurrent = new System.Windows.Forms.TextBox();
            this.label2 = new System.Windows.Forms.Label();
            this.cNew = new System.Windows.Forms.TextBox();
            this.label3 = new System.Windows.Forms.Label();
            this.cConfirm = new System.Windows.Forms.TextBox();
            this.cRule = new System.Windows.Forms.Label();
            this.cOk = new System.Windows.Forms.Button();
            this.cCancel = new System.Windows.Forms.Button();
            this.SuspendLayout();
            // 
            // label1
            // 
            this.label1.AutoSize = true;
            this.label1.Location = new System.Drawing.Point(12, 9);
            this.label1.Name = "label1";
            this.label1.Size = new System.Drawing.Size(95, 13);
            this.label1.TabIndex = 0;
            this.label1.Text = "Contraseña actual:";
            // 
            // cCurrent
            // 
            this.cCurrent.Location = new System.Drawing.Point(15, 25);
            this.cCurrent.Name = "cCurrent";
            this.cCurrent.Size = new System.Drawing.Size(300, 20);
            this.cCurrent.TabIndex = 1;
            this.cCurrent.UseSystemPasswordChar = true;
            // 
            // label2
            // 
            this.label2.AutoSize = true;
            this.label2.Location = new System.Drawing.Point(12, 55);
            this.label2.Name = "label2";
            this.label2.Size = new System.Drawing.Size(95, 13);
            this.label2.TabIndex = 2;
            this.label2.Text = "Contraseña nueva:";
            // 
            // cNew
            // 
            this.cNew.Location = new System.Drawing.Point(15, 71);
            this.cNew.Name = "cNew";
            this.cNew.Size = new System.Drawing.Size(300, 20);
            this.cNew.TabIndex = 3;
            this.cNew.UseSystemPasswordChar = true;
            // 
            // label3
            // 
            this.label3.AutoSize = true;
            this.label3.Location = new System.Drawing.Point(12, 101);
            this.label3.Name = "label3";
            this.label3.Size = new System.Drawing.Size(120, 13);
            this.label3.TabIndex = 4;
            this.label3.Text = "Confirmar contraseña:";
            // 
            // cConfirm
            // 
            this.cConfirm.Location = new System.Drawing.Point(15, 117);
            this.cConfirm.Name = "cConfirm";
            this.cConfirm.Size = new System.Drawing.Size(300, 20);
            this.cConfirm.TabIndex = 5;
            this.cConfirm.UseSystemPasswordChar = true;
            // 
            // cRule
            // 
            this.cRule.Location = new System.Drawing.Point(12, 145);
            this.cRule.Name = "cRule";
            this.cRule.Size = new System.Drawing.Size(303, 42);
            this.cRule.TabIndex = 6;
            // 
            // cOk
            // 
            this.cOk.Location = new System.Drawing.Point(143, 194);
            this.cOk.Name = "cOk";
            this.cOk.Size = new System.Drawing.Size(83, 30);
            this.cOk.TabIndex = 7;
            this.cOk.Text = "&Aceptar";
            this.cOk.UseVisualStyleBackColor = true;
            this.cOk.Click += new System.EventHandler(this.cOk_Click);
            // 
            // cCancel
            // 
            this.cCancel.DialogResult = System.Windows.Forms.DialogResult.Cancel;
            this.cCancel.Location = new System.Drawing.Point(232, 194);
            this.cCancel.Name = "cCancel";
            this.cCancel.Size = new System.Drawing.Size(83, 30);
            this.cCancel.TabIndex = 8;
            this.cCancel.Text = "&Cancelar";
            this.cCancel.UseVisualStyleBackColor = true;
            // 
            // formPwdChg
            // 
            this.AcceptButton = this.cOk;
            this.AutoScaleDimensions = new System.Drawing.SizeF(6F, 13F);
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
            this.CancelButton = this.cCancel;
            this.ClientSize = new System.Drawing.Size(328, 234);
            this.Controls.Add(this.cCancel);
            this.Controls.Add(this.cOk);
            this.Controls.Add(this.cRule);
            this.Controls.Add(this.cConfirm);
            this.Controls.Add(this.label3);
            this.Controls.Add(this.cNew);
            this.Controls.Add(this.label2);
            this.Controls.Add(this.cCurrent);
            this.Controls.Add(this.label1);
            this.FormBorderStyle = System.Windows.Forms.FormBorderStyle.FixedDialog;
            this.MaximizeBox = false;
            this.MinimizeBox = false;
            this.Name = "formPwdChg";
            this.ShowIcon = false;
            this.ShowInTaskbar = false;
            this.StartPosition = System.Windows.Forms.FormStartPosition.CenterScreen;
            this.Text = "Cambiar contraseña";
            this.Load += new System.EventHandler(this.formPwdChg_Load);
            this.ResumeLayout(false);
            this.PerformLayout();

        }

        #endregion

        private System.Windows.Forms.Label label1;
        private System.Windows.Forms.TextBox cCurrent;
        private System.Windows.Forms.Label label2;
        private System.Windows.Forms.TextBox cNew;
        private System.Windows.Forms.Label label3;
        private System.Windows.Forms.TextBox cConfirm;
        private System.Windows.Forms.Label cRule;
        private System.Windows.Forms.Button cOk;
        private System.Windows.Forms.Button cCancel;
    }
}
