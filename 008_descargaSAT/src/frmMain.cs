/*
 * Runs a WinForms window for working with SAT e.firma contributors and their download requests.
 * The constructor fills the combo boxes and the contributor list. The selected contributor
 * (Actual) drives which requests the grid shows, and the selected grid row (SolicitudActual)
 * drives verify and download. Each SAT operation goes through Ejecutar, which reloads the grid
 * afterwards and reselects a request by its id. Downloaded zip packages are unpacked by Guardar
 * into per-RFC folders under Directorios.Destino.
 */
using System;
using System.Data;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Windows.Forms;
using talnoza.API.WinForms;

namespace descargaSAT
{
    /// <summary>
    /// Ventana de descargaSAT: alta de la e.firma, contribuyentes del equipo y sus solicitudes al SAT
    /// (envío por fechas o por UUID, verificación y descarga de paquetes). Los XML descargados se
    /// guardan en la carpeta de CFDI que llega como argumento (Directorios.Destino).
    /// </summary>
    public partial class frmMain : Form
    {
        public frmMain(string destino)
        {
            InitializeComponent();
            // A blank argument leaves Directorios.Destino at whatever value it already holds, and
            // the text box shows that value.
            if (!string.IsNullOrWhiteSpace(destino)) Directorios.Destino = destino;
            txtDestino.Text = Directorios.Destino;
            cmbTipoSolicitud.Items.AddRange(new object[] { TipoSolicitud.Emitidos, TipoSolicitud.Recibidos });
            // Selecting index 0 here gives the send handlers a SelectedItem to cast from the
            // start.
            cmbTipoSolicitud.SelectedIndex = 0;
            cmbTipoDocumento.Items.AddRange(new object[] { TipoDocumento.CFDI, TipoDocumento.CR });
            cmbTipoDocumento.SelectedIndex = 0;
            // The default range runs from the first day of the current month to today.
            dtpInicio.Value = new DateTime(DateTime.Today.Year, DateTime.Today.Month, 1);
            dtpFinal.Value = DateTime.Today;
            // Passing null asks for no particular RFC, so the fallback in CargarContribuyentes
            // picks the first contributor.
            CargarContribuyentes(null);
        }

        /// <summary>
        /// Null when nothing is selected in the list.
        /// </summary>
        Contribuyente Actual { get { return lstContribuyentes.SelectedItem as Contribuyente; } }

        void CargarContribuyentes(string rfc)
        {
            // The list is cleared first, so if reading the contributors throws, only those added
            // before the failure remain.
            lstContribuyentes.Items.Clear();
            try
            {
                foreach (Contribuyente c in Directorios.ObtenerContribuyentes().Values.OrderBy(x => x.RFC))
                {
                    lstContribuyentes.Items.Add(c);
                    if (c.RFC == rfc) lstContribuyentes.SelectedItem = c;
                }
            }
            catch (Exception ex) { Error(ex); }
            // When no RFC matched, or rfc was null, the first contributor is selected if there is
            // one.
            if (lstContribuyentes.SelectedIndex < 0 && lstContribuyentes.Items.Count > 0) lstContribuyentes.SelectedIndex = 0;
            // Called directly so the label and the grid are refreshed even when the list is empty
            // and no selection event fires.
            CargarSolicitudes();
        }

        void CargarSolicitudes()
        {
            Contribuyente c = Actual;
            lblRazonSocial.Text = c == null ? "" : c.RFC + "  " + c.RazonSocial;
            // A null data source empties the grid when there is no contributor.
            dgvSolicitudes.DataSource = c == null ? null : c.ObtenerSolicitudes();
        }

        DataRow SolicitudActual
        {
            get
            {
                if (dgvSolicitudes.CurrentRow == null) return null;
                // DataBoundItem is a DataRowView only when the grid is bound to table data; in any
                // other case this returns null.
                DataRowView v = dgvSolicitudes.CurrentRow.DataBoundItem as DataRowView;
                return v == null ? null : v.Row;
            }
        }

        /// <summary>
        /// Corre una operación con el cursor de espera; el error se muestra y la lista se vuelve a leer
        /// dejando seleccionada la solicitud que la operación devuelve.
        /// </summary>
        void Ejecutar(Func<string> operacion)
        {
            // The id is captured before the operation runs, so if the operation throws, the
            // request that was selected before is selected again after the reload.
            string id = SolicitudActual == null ? null : SolicitudActual["id"].ToString();
            Cursor = Cursors.WaitCursor;
            try { id = operacion(); }
            catch (Exception ex) { lblEstado.Text = ""; Error(ex); }
            finally { Cursor = Cursors.Default; }
            // Rebinding the grid loses the current row, which is why the loop below looks the id
            // up again; if several rows match, the last one stays current.
            CargarSolicitudes();
            foreach (DataGridViewRow r in dgvSolicitudes.Rows)
                if (r.Cells["id"].Value.ToString() == id) dgvSolicitudes.CurrentCell = r.Cells["id"];
        }

        void Error(Exception ex)
        {
            MessageBox.Show(this, ex.Message, Text, MessageBoxButtons.OK, MessageBoxIcon.Error);
        }

        private void lstContribuyentes_SelectedIndexChanged(object sender, EventArgs e)
        {
            CargarSolicitudes();
        }

        private void dgvSolicitudes_DataBindingComplete(object sender, DataGridViewBindingCompleteEventArgs e)
        {
            DataTable dt = dgvSolicitudes.DataSource as DataTable;
            if (dt == null) return;
            foreach (DataGridViewColumn col in dgvSolicitudes.Columns)
                if (dt.Columns.Contains(col.DataPropertyName)) col.HeaderText = dt.Columns[col.DataPropertyName].Caption;
        }

        private void btnCer_Click(object sender, EventArgs e)
        {
            if (dlgAbrir.ShowDialog(this) == DialogResult.OK) txtCer.Text = dlgAbrir.FileName;
        }

        private void btnKey_Click(object sender, EventArgs e)
        {
            if (dlgAbrir.ShowDialog(this) == DialogResult.OK) txtKey.Text = dlgAbrir.FileName;
        }

        private void btnAlta_Click(object sender, EventArgs e)
        {
            // Both paths must point to existing files before the password is requested.
            if (!File.Exists(txtCer.Text) || !File.Exists(txtKey.Text))
            {
                MessageBox.Show(this, "Indique el certificado (.cer) y la llave privada (.key) de la e.firma", Text, MessageBoxButtons.OK, MessageBoxIcon.Warning);
                return;
            }
            string pwd = InputBox.ShowGetPassword("Alta de e.firma", "Contraseña de la llave privada");
            // An empty password stops the registration without touching the list.
            if (string.IsNullOrEmpty(pwd)) return;
            Cursor = Cursors.WaitCursor;
            try
            {
                Contribuyente c = Contribuyente.Crear(txtCer.Text, txtKey.Text, pwd);
                lblEstado.Text = "e.firma registrada: " + c.RFC;
                // Reloads the list with the new RFC selected, so its requests are shown.
                CargarContribuyentes(c.RFC);
            }
            catch (Exception ex) { Error(ex); }
            finally { Cursor = Cursors.Default; }
        }

        private void btnEnviar_Click(object sender, EventArgs e)
        {
            Contribuyente c = Actual;
            if (c == null) return;
            // Only the date part of each picker is sent.
            Ejecutar(() => Enviada(c.EnviarSolicitud(dtpInicio.Value.Date, dtpFinal.Value.Date,
                (TipoSolicitud)cmbTipoSolicitud.SelectedItem, chkMetadata.Checked, (TipoDocumento)cmbTipoDocumento.SelectedItem)));
        }

        private void btnEnviarFolio_Click(object sender, EventArgs e)
        {
            Contribuyente c = Actual;
            if (c == null || string.IsNullOrWhiteSpace(txtUUID.Text)) return;
            // The UUID text is passed exactly as typed; a blank box does nothing.
            Ejecutar(() => Enviada(c.EnviarSolicitudFolio(txtUUID.Text, (TipoSolicitud)cmbTipoSolicitud.SelectedItem)));
        }

        string Enviada(string id)
        {
            lblEstado.Text = "Solicitud enviada: " + id;
            return id;
        }

        private void btnVerificar_Click(object sender, EventArgs e)
        {
            Contribuyente c = Actual;
            DataRow r = SolicitudActual;
            if (c == null || r == null) return;
            string id = r["id"].ToString();
            // Any tiposol value other than "Recibidos" is treated as Emitidos.
            TipoSolicitud tipo = r["tiposol"].ToString() == "Recibidos" ? TipoSolicitud.Recibidos : TipoSolicitud.Emitidos;
            Ejecutar(() => { c.VerificarSolicitud(id, tipo); lblEstado.Text = "Solicitud verificada: " + id; return id; });
        }

        private void btnDescargar_Click(object sender, EventArgs e)
        {
            Contribuyente c = Actual;
            DataRow r = SolicitudActual;
            if (c == null || r == null) return;
            // The "paquetes" column holds comma-separated ids with empty entries dropped; for
            // example "A,,B," gives the two ids A and B.
            string[] paquetes = r["paquetes"].ToString().Split(new char[] { ',' }, StringSplitOptions.RemoveEmptyEntries);
            if (paquetes.Length == 0)
            {
                MessageBox.Show(this, "La solicitud no tiene paquetes para descargar; verifíquela primero", Text, MessageBoxButtons.OK, MessageBoxIcon.Information);
                return;
            }
            TipoDocumento tipodoc = r["tipodoc"].ToString() == "CR" ? TipoDocumento.CR : TipoDocumento.CFDI;
            // "R" or "E" is the fallback for XML files whose RFCs match neither side of the
            // contributor.
            string tipo = r["tiposol"].ToString() == "Recibidos" ? "R" : "E";
            string id = r["id"].ToString();
            Ejecutar(() =>
            {
                int archivos = 0;
                foreach (string p in paquetes)
                {
                    // Each package is downloaded and then read from c.Directorio as <id>.zip; an
                    // exception stops the loop, and packages saved before it stay on disk.
                    c.DescargarPaquete(p, tipodoc);
                    archivos += Guardar(c, Path.Combine(c.Directorio, p + ".zip"), tipo);
                }
                lblEstado.Text = paquetes.Length + " paquete(s) descargado(s), " + archivos + " archivo(s) nuevo(s) en " + Directorios.Destino;
                return id;
            });
        }

        /// <summary>
        /// Guarda el contenido del paquete en la carpeta de CFDI: cada XML en RFC\año\mes\Emitidos|Recibidos|Retenciones
        /// con su UUID como nombre, como lo hace la vuelta; lo demás (metadatos) en la carpeta del RFC. Lo que ya existe no se toca.
        /// </summary>
        int Guardar(Contribuyente c, string zip, string tipo)
        {
            int nuevos = 0;
            // Non-XML entries, and XML entries without a usable date, go directly into this RFC
            // folder under their entry name.
            string raiz = Path.Combine(Directorios.Destino, c.RFC);
            using (ZipArchive za = ZipFile.OpenRead(zip))
                foreach (ZipArchiveEntry entry in za.Entries)
                {
                    // Empty entries are skipped and are not counted.
                    if (entry.Length == 0) continue;
                    byte[] datos;
                    // The whole entry is read into memory because the bytes are needed both to
                    // read the XML data and to write the file.
                    using (Stream st = entry.Open()) using (MemoryStream ms = new MemoryStream()) { st.CopyTo(ms); datos = ms.ToArray(); }
                    string destino = Path.Combine(raiz, entry.Name);
                    if (entry.Name.EndsWith(".xml", StringComparison.OrdinalIgnoreCase))
                    {
                        Vuelta.InfoXml x = Vuelta.LeerInfo(datos);
                        DateTime? fecha = Vuelta.P(x.Fecha);
                        // A UUID that is not 36 characters long is replaced by the entry name
                        // without its extension, in upper case; for example "abc.xml" gives "ABC".
                        string uuid = x.Uuid.Length == 36 ? x.Uuid : Path.GetFileNameWithoutExtension(entry.Name).ToUpperInvariant();
                        // The direction comes from the XML itself: if the emitter RFC is the
                        // contributor's RFC it is "E", if the receptor RFC is, it is "R", and only
                        // otherwise is the request's tipo used.
                        string t = x.RfcEmisor == c.RFC ? "E" : x.RfcReceptor == c.RFC ? "R" : tipo;
                        // The month is written with two digits, so a March date goes under
                        // <year>\03.
                        if (fecha != null) destino = Path.Combine(raiz, fecha.Value.ToString("yyyy"), fecha.Value.ToString("MM"), Vuelta.Dir(x.Retencion ? "CR" : "CFDI", t), uuid + ".xml");
                    }
                    // Files that already exist are left as they are and are not counted, so
                    // downloading the same package again adds nothing.
                    if (File.Exists(destino)) continue;
                    // Creates the whole nested folder path; nothing happens if it already exists.
                    Directory.CreateDirectory(Path.GetDirectoryName(destino));
                    File.WriteAllBytes(destino, datos);
                    nuevos++;
                }
            return nuevos;
        }
    }
}
