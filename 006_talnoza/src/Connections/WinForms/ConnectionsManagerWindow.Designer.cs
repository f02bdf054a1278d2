namespace talnoza.Connections.WinForms
{
    partial class ConnectionsManagerWindow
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
            this.lstApplications = new System.Windows.Forms.ListBox();
            this.cNewApp = new System.Windows.Forms.TextBox();
            this.cAddApp = new System.Windows.Forms.Button();
            this.cDelApp = new System.Windows.Forms.Button();
            this.label2 = new System.Windows.Forms.Label();
            this.lvwConnections = new System.Windows.Forms.ListView();
            this.colConnection = new System.Windows.Forms.ColumnHeader();
            this.colDefault = new System.Windows.Forms.ColumnHeader();
            this.cNewCnn = new System.Windows.Forms.Button();
            this.cDelCnn = new System.Windows.Forms.Button();
            this.cDefault = new System.Windows.Forms.Button();
            this.label3 = new System.Windows.Forms.Label();
            this.lvwDictionaries = new System.Windows.Forms.ListView();
            this.colEngine = new System.Windows.Forms.ColumnHeader();
            this.colFile = new System.Windows.Forms.ColumnHeader();
            this.cDictionary = new System.Windows.Forms.Button();
            this.pictureBox1 = new System.Windows.Forms.PictureBox();
            this.cClose = new System.Windows.Forms.Button();
            ((System.ComponentModel.ISupportInitialize)(this.pictureBox1)).BeginInit();
            this.SuspendLayout();
            // 
            // label1
            // 
            this.label1.AutoSize = true;
            this.label1.Location = new System.Drawing.Point(9, 9);
            this.label1.Name = "label1";
            this.label1.Size = new System.Drawing.Size(70, 13);
            this.label1.TabIndex = 0;
            this.label1.Text = "Aplicaciones:";
            // 
            // lstApplications
            // 
            this.lstApplications.FormattingEnabled = true;
            this.lstApplications.Location = new System.Drawing.Point(12, 25);
            this.lstApplications.Name = "lstApplications";
            this.lstApplications.Size = new System.Drawing.Size(180, 290);
            this.lstApplications.TabIndex = 1;
            this.lstApplications.SelectedIndexChanged += new System.EventHandler(this.lstApplications_SelectedIndexChanged);
            // 
            // cNewApp
            // 
            this.cNewApp.Location = new System.Drawing.Point(12, 323);
            this.cNewApp.Name = "cNewApp";
            this.cNewApp.Size = new System.Drawing.Size(180, 20);
            this.cNewApp.TabIndex = 2;
            // 
            // cAddApp
            // 
            this.cAddApp.Location = new System.Drawing.Point(12, 349);
            this.cAddApp.Name = "cAddApp";
            this.cAddApp.Size = new System.Drawing.Size(87, 30);
            this.cAddApp.TabIndex = 3;
            this.cAddApp.Text = "A&gregar";
            this.cAddApp.UseVisualStyleBackColor = true;
            this.cAddApp.Click += new System.EventHandler(this.cAddApp_Click);
            // 
            // cDelApp
            // 
            this.cDelApp.Location = new System.Drawing.Point(105, 349);
            this.cDelApp.Name = "cDelApp";
            this.cDelApp.Size = new System.Drawing.Size(87, 30);
            this.cDelApp.TabIndex = 4;
            this.cDelApp.Text = "E&liminar";
            this.cDelApp.UseVisualStyleBackColor = true;
            this.cDelApp.Click += new System.EventHandler(this.cDelApp_Click);
            // 
            // label2
            // 
            this.label2.AutoSize = true;
            this.label2.Location = new System.Drawing.Point(206, 9);
            this.label2.Name = "label2";
            this.label2.Size = new System.Drawing.Size(66, 13);
            this.label2.TabIndex = 5;
            this.label2.Text = "Conexiones:";
            // 
            // lvwConnections
            // 
            this.lvwConnections.Columns.AddRange(new System.Windows.Forms.ColumnHeader[] {
            this.colConnection,
            this.colDefault});
            this.lvwConnections.FullRowSelect = true;
            this.lvwConnections.HideSelection = false;
            this.lvwConnections.Location = new System.Drawing.Point(209, 25);
            this.lvwConnections.MultiSelect = false;
            this.lvwConnections.Name = "lvwConnections";
            this.lvwConnections.Size = new System.Drawing.Size(420, 170);
            this.lvwConnections.TabIndex = 6;
            this.lvwConnections.UseCompatibleStateImageBehavior = false;
            this.lvwConnections.View = System.Windows.Forms.View.Details;
            // 
            // colConnection
            // 
            this.colConnection.Text = "Conexión";
            this.colConnection.Width = 300;
            // 
            // colDefault
            // 
            this.colDefault.Text = "Por defecto";
            this.colDefault.Width = 100;
            // 
            // cNewCnn
            // 
            this.cNewCnn.Location = new System.Drawing.Point(209, 201);
            this.cNewCnn.Name = "cNewCnn";
            this.cNewCnn.Size = new System.Drawing.Size(110, 30);
            this.cNewCnn.TabIndex = 7;
            this.cNewCnn.Text = "&Nueva conexión";
            this.cNewCnn.UseVisualStyleBackColor = true;
            this.cNewCnn.Click += new System.EventHandler(this.cNewCnn_Click);
            // 
            // cDelCnn
            // 
            this.cDelCnn.Location = new System.Drawing.Point(325, 201);
            this.cDelCnn.Name = "cDelCnn";
            this.cDelCnn.Size = new System.Drawing.Size(110, 30);
            this.cDelCnn.TabIndex = 8;
            this.cDelCnn.Text = "&Eliminar conexión";
            this.cDelCnn.UseVisualStyleBackColor = true;
            this.cDelCnn.Click += new System.EventHandler(this.cDelCnn_Click);
            // 
            // cDefault
            // 
            this.cDefault.Location = new System.Drawing.Point(441, 201);
            this.cDefault.Name = "cDefault";
            this.cDefault.Size = new System.Drawing.Size(110, 30);
            this.cDefault.TabIndex = 9;
            this.cDefault.Text = "&Por defecto";
            this.cDefault.UseVisualStyleBackColor = true;
            this.cDefault.Click += new System.EventHandler(this.cDefault_Click);
            // 
            // label3
            // 
            this.label3.AutoSize = true;
            this.label3.Location = new System.Drawing.Point(206, 241);
            this.label3.Name = "label3";
            this.label3.Size = new System.Drawing.Size(92, 13);
            this.label3.TabIndex = 10;
            this.label3.Text = "Diccionarios SQL:";
            // 
            // lvwDictionaries
            // 
            this.lvwDictionaries.Columns.AddRange(new System.Windows.Forms.ColumnHeader[] {
            this.colEngine,
            this.colFile});
            this.lvwDictionaries.FullRowSelect = true;
            this.lvwDictionaries.HideSelection = false;
            this.lvwDictionaries.Location = new System.Drawing.Point(209, 257);
            this.lvwDictionaries.MultiSelect = false;
            this.lvwDictionaries.Name = "lvwDictionaries";
            this.lvwDictionaries.Size = new System.Drawing.Size(420, 86);
            this.lvwDictionaries.TabIndex = 11;
            this.lvwDictionaries.UseCompatibleStateImageBehavior = false;
            this.lvwDictionaries.View = System.Windows.Forms.View.Details;
            // 
            // colEngine
            // 
            this.colEngine.Text = "Motor";
            this.colEngine.Width = 100;
            // 
            // colFile
            // 
            this.colFile.Text = "Archivo";
            this.colFile.Width = 300;
            // 
            // cDictionary
            // 
            this.cDictionary.Image = global::talnoza.Connections.Properties.Resources.Red_book;
            this.cDictionary.ImageAlign = System.Drawing.ContentAlignment.MiddleLeft;
            this.cDictionary.Location = new System.Drawing.Point(209, 349);
            this.cDictionary.Name = "cDictionary";
            this.cDictionary.Size = new System.Drawing.Size(110, 30);
            this.cDictionary.TabIndex = 12;
            this.cDictionary.Text = "&Diccionario...";
            this.cDictionary.TextImageRelation = System.Windows.Forms.TextImageRelation.ImageBeforeText;
            this.cDictionary.UseVisualStyleBackColor = true;
            this.cDictionary.Click += new System.EventHandler(this.cDictionary_Click);
            // 
            // pictureBox1
            // 
            this.pictureBox1.Cursor = System.Windows.Forms.Cursors.Hand;
            this.pictureBox1.Image = global::talnoza.Connections.Properties.Resources.logo_talnoza;
            this.pictureBox1.Location = new System.Drawing.Point(423, 345);
            this.pictureBox1.Name = "pictureBox1";
            this.pictureBox1.Size = new System.Drawing.Size(117, 38);
            this.pictureBox1.SizeMode = System.Windows.Forms.PictureBoxSizeMode.Zoom;
            this.pictureBox1.TabIndex = 13;
            this.pictureBox1.TabStop = false;
            this.pictureBox1.Click += new System.EventHandler(this.pictureBox1_Click);
            // 
            // cClose
            // 
            this.cClose.DialogResult = System.Windows.Forms.DialogResult.Cancel;
            this.cClose.Location = new System.Drawing.Point(546, 349);
            this.cClose.Name = "cClose";
            this.cClose.Size = new System.Drawing.Size(83, 30);
            this.cClose.TabIndex = 14;
            this.cClose.Text = "&Cerrar";
            this.cClose.UseVisualStyleBackColor = true;
            // 
            // ConnectionsManagerWindow
            // 
            this.AutoScaleDimensions = new System.Drawing.SizeF(6F, 13F);
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
            this.CancelButton = this.cClose;
            this.ClientSize = new System.Drawing.Size(641, 391);
            this.Controls.Add(this.cClose);
            this.Controls.Add(this.pictureBox1);
            this.Controls.Add(this.cDictionary);
            this.Controls.Add(this.lvwDictionaries);
            this.Controls.Add(this.label3);
            this.Controls.Add(this.cDefault);
            this.Controls.Add(this.cDelCnn);
            this.Controls.Add(this.cNewCnn);
            this.Controls.Add(this.lvwConnections);
            this.Controls.Add(this.label2);
            this.Controls.Add(this.cDelApp);
            this.Controls.Add(this.cAddApp);
            this.Controls.Add(this.cNewApp);
            this.Controls.Add(this.lstApplications);
            this.Controls.Add(this.label1);
            this.FormBorderStyle = System.Windows.Forms.FormBorderStyle.FixedDialog;
            this.MaximizeBox = false;
            this.MinimizeBox = false;
            this.Name = "ConnectionsManagerWindow";
            this.ShowIcon = false;
            this.StartPosition = System.Windows.Forms.FormStartPosition.CenterScreen;
            this.Text = "Administrador de conexiones";
            this.Load += new System.EventHandler(this.ConnectionsManagerWindow_Load);
            ((System.ComponentModel.ISupportInitialize)(this.pictureBox1)).EndInit();
            this.ResumeLayout(false);
            this.PerformLayout();

        }

        #endregion

        private System.Windows.Forms.Label label1;
        private System.Windows.Forms.ListBox lstApplications;
        private System.Windows.Forms.TextBox cNewApp;
        private System.Windows.Forms.Button cAddApp;
        private System.Windows.Forms.Button cDelApp;
        private System.Windows.Forms.Label label2;
        private System.Windows.Forms.ListView lvwConnections;
        private System.Windows.Forms.ColumnHeader colConnection;
        private System.Windows.Forms.ColumnHeader colDefault;
        private System.Windows.Forms.Button cNewCnn;
        private System.Windows.Forms.Button cDelCnn;
        private System.Windows.Forms.Button cDefault;
        private System.Windows.Forms.Label label3;
        private System.Windows.Forms.ListView lvwDictionaries;
        private System.Windows.Forms.ColumnHeader colEngine;
        private System.Windows.Forms.ColumnHeader colFile;
        private System.Windows.Forms.Button cDictionary;
        private System.Windows.Forms.PictureBox pictureBox1;
        private System.Windows.Forms.Button cClose;
    }
}
