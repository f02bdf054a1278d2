/*
 * Displays the active sessions in a grid filled by LogicAccess.LoadDataSessions. The grid is
 * loaded once when the form opens and again each time Refresh is pressed. Both paths go through
 * Actualizar, which reports any exception in a message box instead of propagating it. Closing
 * relies on the Cancel button, which is set as the form's CancelButton.
 */
using System;
using System.ComponentModel;
using System.Windows.Forms;

namespace talnoza.Login.WinForms
{
    /// <summary>
    /// Sesiones activas de la aplicación.
    /// </summary>
    public class SessionViewer : Form
    {
        private IContainer components = null;
        private DataGridView dgvSesiones;
        private Button btnRefresh;
        private Button btnClose;

        public SessionViewer()
        {
            InitializeComponent();
        }

        private void SessionViewer_Load(object sender, EventArgs e)
        {
            Text = ConnectionManager.TitleSessionViewer;
            BaseForms.LoadIconForm(this);
            Actualizar();
        }

        private void Actualizar()
        {
            try
            {
                // The grid's contents and columns come entirely from this call.
                LogicAccess.LoadDataSessions(dgvSesiones);
            }
            catch (Exception ex)
            {
                MessageBox.Show(ex.Message, ConnectionManager.TitleMessageBox);
            }
        }

        private void btnRefresh_Click(object sender, EventArgs e)
        {
            Actualizar();
        }

        protected override void Dispose(bool disposing)
        {
            if (disposing && (components != null))
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        private void InitializeComponent()
        {
            this.dgvSesiones = new System.Windows.Forms.DataGridView();
            this.btnRefresh = new System.Windows.Forms.Button();
            this.btnClose = new System.Windows.Forms.Button();
            ((System.ComponentModel.ISupportInitialize)(this.dgvSesiones)).BeginInit();
            this.SuspendLayout();
            // 
            // dgvSesiones
            // 
            this.dgvSesiones.ColumnHeadersHeightSizeMode = System.Windows.Forms.DataGridViewColumnHeadersHeightSizeMode.AutoSize;
            this.dgvSesiones.Location = new System.Drawing.Point(12, 12);
            this.dgvSesiones.Name = "dgvSesiones";
            this.dgvSesiones.Size = new System.Drawing.Size(560, 280);
            this.dgvSesiones.TabIndex = 0;
            // 
            // btnRefresh
            // 
            this.btnRefresh.Location = new System.Drawing.Point(402, 302);
            this.btnRefresh.Name = "btnRefresh";
            this.btnRefresh.Size = new System.Drawing.Size(82, 30);
            this.btnRefresh.TabIndex = 1;
            this.btnRefresh.Text = "&Actualizar";
            this.btnRefresh.UseVisualStyleBackColor = true;
            this.btnRefresh.Click += new System.EventHandler(this.btnRefresh_Click);
            // 
            // btnClose
            // 
            this.btnClose.DialogResult = System.Windows.Forms.DialogResult.Cancel;
            this.btnClose.Location = new System.Drawing.Point(490, 302);
            this.btnClose.Name = "btnClose";
            this.btnClose.Size = new System.Drawing.Size(82, 30);
            this.btnClose.TabIndex = 2;
            this.btnClose.Text = "&Cerrar";
            this.btnClose.UseVisualStyleBackColor = true;
            // 
            // SessionViewer
            // 
            this.AutoScaleDimensions = new System.Drawing.SizeF(6F, 13F);
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
            this.CancelButton = this.btnClose;
            this.ClientSize = new System.Drawing.Size(584, 344);
            this.Controls.Add(this.btnClose);
            this.Controls.Add(this.btnRefresh);
            this.Controls.Add(this.dgvSesiones);
            this.FormBorderStyle = System.Windows.Forms.FormBorderStyle.FixedDialog;
            this.MaximizeBox = false;
            this.MinimizeBox = false;
            this.Name = "SessionViewer";
            this.StartPosition = System.Windows.Forms.FormStartPosition.CenterScreen;
            this.Text = "Sesiones Activas";
            this.Load += new System.EventHandler(this.SessionViewer_Load);
            ((System.ComponentModel.ISupportInitialize)(this.dgvSesiones)).EndInit();
            this.ResumeLayout(false);
        }
    }
}
