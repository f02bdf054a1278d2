namespace talnoza.Connections.WinForms
{
    partial class WSetDictionary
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
            this.cEngine = new System.Windows.Forms.ComboBox();
            this.label2 = new System.Windows.Forms.Label();
            this.cFile = new System.Windows.Forms.TextBox();
            this.cBrowseFile = new System.Windows.Forms.Button();
            this.cCancel = new System.Windows.Forms.Button();
            this.cOk = new System.Windows.Forms.Button();
            this.pictureBox1 = new System.Windows.Forms.PictureBox();
            ((System.ComponentModel.ISupportInitialize)(this.pictureBox1)).BeginInit();
            this.SuspendLayout();
            // 
            // label1
            // 
            this.label1.AutoSize = true;
            this.label1.Location = new System.Drawing.Point(16, 9);
            this.label1.Name = "label1";
            this.label1.Size = new System.Drawing.Size(37, 13);
            this.label1.TabIndex = 0;
            this.label1.Text = "Motor:";
            // 
            // cEngine
            // 
            this.cEngine.FormattingEnabled = true;
            this.cEngine.Location = new System.Drawing.Point(19, 25);
            this.cEngine.Name = "cEngine";
            this.cEngine.Size = new System.Drawing.Size(254, 21);
            this.cEngine.TabIndex = 1;
            // 
            // label2
            // 
            this.label2.AutoSize = true;
            this.label2.Location = new System.Drawing.Point(16, 55);
            this.label2.Name = "label2";
            this.label2.Size = new System.Drawing.Size(63, 13);
            this.label2.TabIndex = 2;
            this.label2.Text = "Diccionario:";
            // 
            // cFile
            // 
            this.cFile.Location = new System.Drawing.Point(19, 76);
            this.cFile.Name = "cFile";
            this.cFile.Size = new System.Drawing.Size(386, 20);
            this.cFile.TabIndex = 3;
            // 
            // cBrowseFile
            // 
            this.cBrowseFile.Location = new System.Drawing.Point(19, 102);
            this.cBrowseFile.Name = "cBrowseFile";
            this.cBrowseFile.Size = new System.Drawing.Size(83, 30);
            this.cBrowseFile.TabIndex = 8;
            this.cBrowseFile.Text = "Examinar";
            this.cBrowseFile.UseVisualStyleBackColor = true;
            this.cBrowseFile.Click += new System.EventHandler(this.cBrowseFile_Click);
            // 
            // cCancel
            // 
            this.cCancel.DialogResult = System.Windows.Forms.DialogResult.Cancel;
            this.cCancel.Location = new System.Drawing.Point(322, 102);
            this.cCancel.Name = "cCancel";
            this.cCancel.Size = new System.Drawing.Size(83, 30);
            this.cCancel.TabIndex = 11;
            this.cCancel.Text = "&Cancelar";
            this.cCancel.UseVisualStyleBackColor = true;
            // 
            // cOk
            // 
            this.cOk.Location = new System.Drawing.Point(233, 102);
            this.cOk.Name = "cOk";
            this.cOk.Size = new System.Drawing.Size(83, 30);
            this.cOk.TabIndex = 10;
            this.cOk.Text = "&Aceptar";
            this.cOk.UseVisualStyleBackColor = true;
            this.cOk.Click += new System.EventHandler(this.cOk_Click);
            // 
            // pictureBox1
            // 
            this.pictureBox1.Cursor = System.Windows.Forms.Cursors.Hand;
            this.pictureBox1.Image = global::talnoza.Connections.Properties.Resources.logo_talnoza;
            this.pictureBox1.Location = new System.Drawing.Point(288, 25);
            this.pictureBox1.Name = "pictureBox1";
            this.pictureBox1.Size = new System.Drawing.Size(117, 38);
            this.pictureBox1.SizeMode = System.Windows.Forms.PictureBoxSizeMode.Zoom;
            this.pictureBox1.TabIndex = 14;
            this.pictureBox1.TabStop = false;
            this.pictureBox1.Click += new System.EventHandler(this.pictureBox1_Click);
            // 
            // WSetDictionary
            // 
            this.AutoScaleDimensions = new System.Drawing.SizeF(6F, 13F);
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
            this.ClientSize = new System.Drawing.Size(417, 140);
            this.Controls.Add(this.pictureBox1);
            this.Controls.Add(this.cCancel);
            this.Controls.Add(this.cOk);
            this.Controls.Add(this.cBrowseFile);
            this.Controls.Add(this.cFile);
            this.Controls.Add(this.label2);
            this.Controls.Add(this.cEngine);
            this.Controls.Add(this.label1);
            this.FormBorderStyle = System.Windows.Forms.FormBorderStyle.FixedDialog;
            this.MaximizeBox = false;
            this.MinimizeBox = false;
            this.Name = "WSetDictionary";
            this.ShowIcon = false;
            this.StartPosition = System.Windows.Forms.FormStartPosition.CenterScreen;
            this.Text = "Establecer diccionario";
            this.Load += new System.EventHandler(this.WSetDictionary_Load);
            ((System.ComponentModel.ISupportInitialize)(this.pictureBox1)).EndInit();
            this.ResumeLayout(false);
            this.PerformLayout();

        }

        #endregion
        private System.Windows.Forms.Label label1;
        private System.Windows.Forms.ComboBox cEngine;
        private System.Windows.Forms.Label label2;
        private System.Windows.Forms.TextBox cFile;
        private System.Windows.Forms.Button cBrowseFile;
        private System.Windows.Forms.Button cCancel;
        private System.Windows.Forms.Button cOk;
        private System.Windows.Forms.PictureBox pictureBox1;
    }
}
