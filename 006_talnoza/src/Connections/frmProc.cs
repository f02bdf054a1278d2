/*
 * Runs a DataAction against each of its connections in a progress window and logs the outcome. On
 * Shown the form calls one routine chosen by the action's Type, then hides, calls FuncOnFinish or
 * shows a message, and closes. All work runs on the UI thread inside Shown; the loops call
 * Application.DoEvents so the labels and bars repaint and the Cancel button can set _Cancel.
 * progressBar2 counts connections and progressBar1 counts steps within one. Each routine falls
 * back to a LogByDay log when passed null.
 */
using talnoza.Connections.Adapters;
using talnoza.Data.DataAccess;
using talnoza.Descriptors.Log;
using System;
using System.Diagnostics;
using System.IO;
using System.Threading;
using System.Windows.Forms;
namespace talnoza.Connections
{
    public partial class frmProc : Form
    {
        /// <summary>
        /// Set by the Cancel button during a DoEvents pump. The verify, SQL and deploy loops read
        /// it only at the top of each connection, so the current connection finishes first.
        /// </summary>
        private bool _Cancel = false;
        public DataAction Action { get; set; }

        /// <summary>
        /// The title comes from the runtime subclass, not from Type. progressBar2's maximum counts
        /// blank names too, so each routine sets the bar to full after its loop.
        /// </summary>
        public frmProc(DataAction action)
        {
            InitializeComponent();
            Action = action;
            progressBar2.Minimum = 0;
            progressBar2.Maximum = Action.Connections.Count;
            progressBar2.Value = 0;
            if (Action is ExecuteSQLAction) this.Text = "Ejecución de comandos SQL";
            if (Action is DeployFiles) this.Text = "Distribución de archivos";
            if (Action is TestAndDelete) this.Text = "Limpieza de conexiones";
            if (Action is Clean) this.Text = "Limpieza de bitácoras";
            if (Action is Execute) this.Text = "Ejecución de líneas de comando";
            if (action is Reconfiguration) this.Text = "Reconfigurando conexiones";
        }

        /// <summary>
        /// Tests each connection. On failure, when Delete is set, it retries and removes the
        /// connection from ConnectionSet only if every retry also fails. Action is assumed to be a
        /// TestAndDelete.
        /// </summary>
        private void VerificarYEliminar(LogBase log)
        {
            if (log == null) log = new LogByDay();
            progressBar1.Minimum = 0;
            progressBar1.Maximum = 1;
            log.AddLine("Verificación de conexiones");
            log.AddLine("************************************************");
            int i = 0;
            foreach (String qn in Action.Connections)
            {
                if (_Cancel)
                {
                    log.AddLine("Interrumpido por el usuario");
                    break;
                }
                if (string.IsNullOrWhiteSpace(qn)) continue;
                progressBar2.Value++;
                // progressBar1 has the range 0..1 and flips as an activity sign. Because i starts
                // at 0, the first flip comes on the sixth connection, then on the eleventh,
                // sixteenth and so on.
                if (i == 5)
                {
                    Application.DoEvents();
                    if (progressBar1.Value > 0)
                        progressBar1.Value = 0;
                    else
                        progressBar1.Value = 1;
                    i = 0;
                }
                i++;
                Application.DoEvents();
                lblMsg1.Text = "Prueba de conexión";
                lblMsg2.Text = "Verificando " + qn;
                if (!TestQName(log, qn))
                {
                    TestAndDelete act = Action as TestAndDelete;
                    if (act.Delete)
                    {
                        bool Nodelete = false;
                        // Retries Attempts-1 times, sleeping 500 ms after each failed retry. With
                        // Attempts 3 it retries twice; with 1 or less the connection is deleted
                        // right after the first failure.
                        for (int x = 1; x < act.Attempts; x++)
                        {
                            log.AddLine("Reintento " + x.ToString());
                            if (TestQName(log, qn))
                            {
                                Nodelete = true;
                                break;
                            }
                            Thread.Sleep(500);
                        }
                        if (!Nodelete)
                        {
                            try
                            {
                                // A failed delete is logged and the loop moves on to the next
                                // connection.
                                Action.ConnectionSet.DelConnection(qn);
                                log.AddLine(qn + " -| Conexión eliminada");
                            }
                            catch (Exception ex)
                            {
                                log.AddLine(qn + " -| No se pudo eliminar la conexión. " + ex.Message);
                            }
                        }
                    }
                }
                Application.DoEvents();
            }
            progressBar1.Value = progressBar1.Maximum;
            progressBar2.Value = progressBar2.Maximum;
            Application.DoEvents();
        }

        /// <summary>
        /// Opens an Access per connection, selects its default schema and runs every command in
        /// order. Results go to the shared log, the connection's sql.log and its
        /// sql_error_last.log. A failing command is logged and the next one still runs.
        /// </summary>
        private void EjecutarSQL(LogBase log)
        {
            if (log == null) log = new LogByDay();
            ExecuteSQLAction act = Action as ExecuteSQLAction;
            progressBar1.Minimum = 0;
            progressBar1.Maximum = act.SQLCommands.Count;
            log.AddLine("Ejecución de comandos en grupo de conexiones");
            log.AddLine("************************************************");
            foreach (String qn in Action.Connections)
            {
                if (_Cancel)
                {
                    log.AddLine("Interrumpido por el usuario");
                    break;
                }
                if (string.IsNullOrWhiteSpace(qn)) continue;
                // Blank names are skipped before this increment, so the bar can stop short until
                // it is set full after the loop.
                progressBar2.Value++;
                lblMsg2.Text = "Ejecutando en " + qn;
                progressBar1.Value = 0;
                Application.DoEvents();
                Access acc = null;
                try
                {
                    log.AddLine("===Inicio de ejecución de comandos");
                    log.AddLine(qn);
                    // A null access, a failed schema selection or a thrown exception each end this
                    // connection with a log line, and the loop continues with the next.
                    acc = act.ConnectionSet.NewAccess(qn);
                    if (acc == null)
                    {
                        log.AddLine("No se pudo obtener acceso a la conexión");
                    }
                    else if (acc.setDB(acc.Engine.DefaultSchema))
                    {
                        LogSchema LogSql = new LogSchema(qn, "sql.log");
                        LogSchema LogSqlLastEror = new LogSchema(qn, "sql_error_last.log");
                        LogSql.AddLine("Ejecución de comandos");
                        LogSql.AddLine("****************************");
                        LogSqlLastEror.AddLine("Errores de comandos");
                        LogSqlLastEror.AddLine("****************************");

                        foreach (String sql in act.SQLCommands)
                        {
                            // Each command is registered in the engine's SQL dictionary under a
                            // fresh name, "q_" plus a 32-digit hex GUID, and is then executed by
                            // that name.
                            String q_name = "q_" + Guid.NewGuid().ToString("N");
                            int affected = 0;
                            // The bar advances before the blank check, so skipped commands still
                            // count toward the maximum taken from SQLCommands.Count.
                            progressBar1.Value++;
                            Application.DoEvents();
                            if (string.IsNullOrWhiteSpace(sql)) continue;
                            log.AddLine("-> " + sql);
                            LogSql.AddLine("-> " + sql);
                            lblMsg1.Text = sql;
                            Query qe = acc.getDataQuery();
                            acc.Engine.SQLdictionary.add(q_name, sql);
                            // Cleared first so an error left by an earlier command isn't taken as
                            // this one's failure. Success is judged from LastException, not from
                            // the returned row count.
                            acc.LastException.Exception = null;
                            affected = qe.execute(q_name, null);
                            if (acc.LastException.Exception != null)
                            {
                                log.AddLine("Error durante la ejecución del comando");
                                log.AddLine(MsgException(acc));
                                LogSql.AddLine("Error durante la ejecución del comando");
                                LogSql.AddLine(MsgException(acc));
                                LogSqlLastEror.AddLine(sql);
                                LogSqlLastEror.AddLine("============================");
                                LogSqlLastEror.AddLine(MsgException(acc));
                                LogSqlLastEror.AddLine("****************************");
                                continue;
                            }
                            else
                            {
                                log.AddLine("Comando ejecutado con éxito, " + affected.ToString() + " filas afectadas.");
                                LogSql.AddLine("Comando ejecutado con éxito, " + affected.ToString() + " filas afectadas.");
                            }
                        }
                        // Disconnect is attempted only after the schema was selected.
                        if (!acc.disconnect()) log.AddLine("Error al desconectar");
                    }
                    else
                    {
                        log.AddLine("No se pudo seleccionar el esquema o base de datos");
                    }
                    log.AddLine("Fin de ejecución de comandos ===");
                }
                catch (Exception ex)
                {
                    log.AddLine(ex.Message + " ** " + MsgException(acc));
                    log.AddLine("Fin de ejecución de comandos ===");
                }

                progressBar1.Value = progressBar1.Maximum;
                Application.DoEvents();
            }
            progressBar2.Value = progressBar2.Maximum;
            Application.DoEvents();
        }

        /// <summary>
        /// Copies the top-level files of Source into each connection's folder under Paths.Schemas,
        /// plus SubFolder when given, creating the folder as needed. It returns before touching any
        /// connection if Source is missing or holds no files.
        /// </summary>
        private void DistribuirArchivos(LogBase log)
        {
            if (log == null) log = new LogByDay();
            DeployFiles act = Action as DeployFiles;
            if (!Directory.Exists(act.Source))
            {
                log.AddLine("No existe la ruta de origen " + act.Source);
                return;
            }
            String[] filesOrigen = Directory.GetFiles(act.Source);
            if (filesOrigen.Length < 1)
            {
                log.AddLine("No hay archivos que distribuir");
                return;
            }
            progressBar1.Minimum = 0;
            progressBar1.Maximum = filesOrigen.Length;
            log.AddLine("Distribución de archivos de descriptores de Caltafen a carpetas de esquema");
            log.AddLine("**************************************************************************");

            foreach (String qn in Action.Connections)
            {
                if (_Cancel)
                {
                    log.AddLine("Interrumpido por el usuario");
                    break;
                }
                if (string.IsNullOrWhiteSpace(qn)) continue;
                progressBar2.Value++;
                lblMsg2.Text = qn;
                progressBar1.Value = 0;
                Application.DoEvents();

                try
                {
                    LogSchema LogFiles = new LogSchema(qn, "files.log");
                    LogFiles.AddLine("===Inicio de distribución de archivos");
                    log.AddLine("===Inicio de distribución de archivos");
                    log.AddLine(qn);
                    foreach (String file in filesOrigen)
                    {
                        progressBar1.Value++;
                        Application.DoEvents();
                        // Example: connection "a@b", SubFolder "x" and file "f.txt" give
                        // <Schemas>\a@b\x\f.txt. Paths.Schemas itself may be redirected by a
                        // _dir.redir file.
                        String fileDestino = Path.Combine(Paths.Schemas, qn);
                        if (!string.IsNullOrWhiteSpace(act.SubFolder)) fileDestino = Path.Combine(fileDestino, act.SubFolder);
                        try
                        {
                            bool Copy = true;
                            if (!Directory.Exists(fileDestino)) Directory.CreateDirectory(fileDestino);

                            fileDestino = Path.Combine(fileDestino, Path.GetFileName(file));
                            log.AddLine(Path.GetFileName(file));
                            lblMsg1.Text = Path.GetFileName(fileDestino);
                            log.AddLine(file + "->" + fileDestino);
                            LogFiles.AddLine(file + "->" + fileDestino);

                            if (File.Exists(fileDestino))
                            {
                                log.AddLine("El archivo existe en el destino");
                                LogFiles.AddLine("El archivo existe en el destino");
                                // With OverwriteOld, an existing file is replaced only when the
                                // source's UTC last-write time is later. NoOverwrite skips the
                                // file. Any other option leaves Copy true and overwrites.
                                switch (act.Option)
                                {
                                    case optionDeployFile.OverwriteOld:
                                        {
                                            Copy = new FileInfo(fileDestino).LastWriteTimeUtc < new FileInfo(file).LastWriteTimeUtc;
                                            break;
                                        }
                                    case optionDeployFile.NoOverwrite:
                                        {
                                            Copy = false;
                                            break;
                                        }
                                }
                            }
                            if (!Copy)
                            {
                                log.AddLine("Se omitió la copia del archivo");
                                LogFiles.AddLine("Se omitió la copia del archivo");
                            }
                            else
                            {
                                File.Copy(file, fileDestino, true);
                                log.AddLine("Copiado.");
                                LogFiles.AddLine("Copiado.");
                            }
                        }
                        catch (Exception ex)
                        {
                            // A per-file failure is logged and the next file is tried. A failure
                            // outside this step, such as creating the connection's LogSchema, is
                            // caught below and ends only this connection.
                            log.AddLine(ex.Message);
                        }
                    }
                    LogFiles.AddLine("Fin de distribución de archivos ===");
                    log.AddLine("Fin de distribución de archivos ===");
                }
                catch (Exception ex)
                {
                    log.AddLine(ex.Message);
                    log.AddLine("Fin de distribución de archivos ===");
                }
                progressBar1.Value = progressBar1.Maximum;
                Application.DoEvents();
            }
            progressBar2.Value = progressBar2.Maximum;
            Application.DoEvents();
        }

        /// <summary>
        /// Deletes files older than three days from each connection's Files\Inbox and log folders
        /// under Paths.Schemas, as selected, and from the machine log folder under Paths.Talnoza
        /// when GlobalLog is set. DeleteFiles resizes progressBar1 for each folder.
        /// </summary>
        private void CleanFiles(LogBase log)
        {
            if (log == null)
                log = new LogByDay();
            log.AddLine("Limpieza de archivos");
            Clean action = (Clean)(Action);
            if (action.ConnectionInbox || action.ConnectionLog)
            {
                progressBar2.Minimum = 0; progressBar2.Maximum = action.Connections.Count;
                foreach (string item in action.Connections)
                {
                    progressBar2.Value++;
                    log.AddLine(item);
                    if (action.ConnectionInbox)
                    {
                        DeleteFiles(Path.Combine(Paths.Schemas, item, "Files", "Inbox"), 3, log);
                    }
                    if (action.ConnectionLog)
                    {
                        DeleteFiles(Path.Combine(Paths.Schemas, item, "log"), 3, log);
                    }
                    Application.DoEvents();
                }
            }
            if (action.GlobalLog)
            {
                DeleteFiles(Path.Combine(Paths.Talnoza, "machine", "log"), 3, log);
            }
            progressBar1.Value = progressBar1.Maximum; progressBar2.Value = progressBar2.Maximum;
        }

        /// <summary>
        /// When wait is true this blocks the UI thread until the process exits, without pumping
        /// messages. A failure to start is logged, not thrown.
        /// </summary>
        private void Ejecutar(String cmd, String args, LogBase log, bool wait)
        {
            try
            {
                log.AddLine(cmd + " " + args);
                Process proc = new Process();
                proc.StartInfo.FileName = cmd;
                proc.StartInfo.Arguments = args;
                proc.Start();
                if (wait)
                    proc.WaitForExit();
            }
            catch (Exception ex)
            {
                log.AddLine(ex.Message);
            }
        }

        /// <summary>
        /// For each connection and each change item, loads the engine's properties, edits the one
        /// key the item names when the filters pass, and stores the result back through
        /// UpdateConnection.
        /// </summary>
        private void Reconfig(LogBase Log)
        {
            if (Log == null)
                Log = new LogByDay();
            Log.AddLine("Reconfiguración de conexiones");
            Reconfiguration action = (Reconfiguration)Action;
            progressBar2.Minimum = 0; progressBar2.Maximum = action.Connections.Count;
            foreach (String qn in action.Connections)
            {
                progressBar1.Value = 0;
                progressBar2.Value++;
                Log.AddLine(qn);
                Application.DoEvents();
                if (string.IsNullOrWhiteSpace(qn)) continue;

                foreach (var item in action.Changes)
                {
                    // The engine is fetched again for every change item.
                    Engine eng = action.ConnectionSet.NewEngine(qn);
                    bool Ok = true;
                    // A blank action.Engine matches every engine; otherwise only the engine Name
                    // given passes.
                    if (String.IsNullOrWhiteSpace(action.Engine) || eng.Name == action.Engine)
                    {
                        ElementsDic dic = ElementsDic.Load(eng.GetProperties());
                        String ke = "";
                        switch (item.Type)
                        {
                            case typeItemChange.Host:
                                {
                                    ke = "Host"; break;
                                }
                            case typeItemChange.User:
                                {
                                    ke = "UserName"; break;
                                }
                            case typeItemChange.Pwd:
                                {
                                    ke = "Password"; break;
                                }
                        }
                        // Both filters must pass: a non-blank IfoldValue must equal the key's
                        // current value, and a non-blank ifHost must equal the Host property.
                        // Blank filters match anything.
                        if (!string.IsNullOrWhiteSpace(item.IfoldValue))
                            if (dic.Get(ke) != item.IfoldValue) Ok = false;
                        if (!string.IsNullOrWhiteSpace(action.ifHost))
                            if (dic.Get("Host") != action.ifHost) Ok = false;
                        if (Ok)
                        {

                            String oldValue = dic.Get(ke);
                            dic[ke] = item.NewValue;
                            // The name must contain '@'; for "a@b" this passes "b" and then "a".
                            // Properties are written back as an Engine element without the XML
                            // declaration and then encoded with AdaptersManager.EncryptBase64.
                            action.ConnectionSet.UpdateConnection
                                (qn.Split('@')[1], qn.Split('@')[0],
                                AdaptersManager.EncryptBase64(dic.getXML("Engine",false)));
                            // Password values never reach the log. Other changes log the old and
                            // new values followed by the required old value.
                            if (item.Type == typeItemChange.Pwd)
                                Log.AddLine(ke + "[***->***]");
                            else
                                Log.AddLine(ke + "[" + oldValue + "->" + item.NewValue + "]:" + item.IfoldValue);
                        }
                    }
                }
            }
            progressBar1.Value = progressBar1.Maximum; progressBar2.Value = progressBar2.Maximum;
        }


        private void Ejecutar(LogBase log)
        {
            if (log == null)
                log = new LogByDay();
            log.AddLine("Ejecución de comandos");
            Execute action = (Execute)Action;
            progressBar2.Minimum = 0; progressBar2.Maximum = action.Connections.Count;
            int cont = 0;
            foreach (String qn in action.Connections)
            {
                progressBar1.Value = 0; progressBar2.Value++;
                log.AddLine(qn);
                if (action.Async)
                {
                    bool Esperar = false;
                    // cont counts launches since the last wait. With Max 2, the third, fifth,
                    // seventh and later odd launches wait for their process, because after a wait
                    // cont resets to 0 and is then incremented to 1. A Max of 0 never waits.
                    if ((action.Max > 0) && cont == action.Max)
                    {
                        Esperar = true; cont = 0;
                    }
                    Ejecutar(action.Cmd, action.Args.Replace("@@qname", qn), log, Esperar);
                    Esperar = false;
                    cont++;
                }
                else
                {
                    Ejecutar(action.Cmd, action.Args.Replace("@@qname", qn), log, true);
                }
                progressBar1.Value = progressBar1.Maximum;
                Application.DoEvents();
            }
            progressBar1.Value = progressBar1.Maximum; progressBar2.Value = progressBar2.Maximum;
        }

        /// <summary>
        /// Runs the whole job before returning, so the form repaints only through DoEvents. Close
        /// then ends the Application.Run loop started by GlobalAction.
        /// </summary>
        private void frmProc_Shown(object sender, EventArgs e)
        {
            switch (Action.Type)
            {
                case typeAction.VerifyAndDelete:
                    VerificarYEliminar(null);
                    break;
                case typeAction.doSQL:
                    EjecutarSQL(null);
                    break;
                case typeAction.DeployFile:
                    DistribuirArchivos(null);
                    break;
                case typeAction.CleanFiles:
                    CleanFiles(null);
                    break;
                case typeAction.Execute:
                    Ejecutar(null);
                    break;
                case typeAction.Reconfig:
                    Reconfig(null);
                    break;
                default:
                    break;
            }
            Hide();
            // The callback runs after Hide and before Close, on this form's thread.
            if (Action.FuncOnFinish != null)
                Action.FuncOnFinish(Action);
            else
                MessageBox.Show("Operación terminada");
            Close();

        }

        /// <summary>
        /// Returns the message of the access's last recorded exception. It returns an empty string
        /// when there is no access, no recorded exception, or the cast fails.
        /// </summary>
        private string MsgException(Access acc)
        {
            if (acc == null || acc.LastException == null) return string.Empty;
            if (acc.LastException.Exception == null) return string.Empty;
            try
            {
                return ((Exception)(acc.LastException.Exception)).Message;
            }
            catch (Exception)
            {

                return string.Empty;
            }
        }

        /// <summary>
        /// Connects, selects the default schema and disconnects, logging one line. It returns true
        /// once the schema is selected, whether or not disconnect succeeds. It returns false on a
        /// null access, a failed selection or any exception.
        /// </summary>
        private bool TestQName(LogBase log, String qname)
        {
            String Print = "";
            try
            {

                Access acc = null;
                acc = Action.ConnectionSet.NewAccess(qname);
                if (acc == null)
                {
                    log.AddLine(qname + "\tNo se pudo establecer la conexión.");
                    return false;
                }
                ElementsDic dic = ElementsDic.Load(acc.Engine.GetProperties());
                // For engines named "MY_SQL", the log line also shows the Host property.
                if (acc.Engine.Name == "MY_SQL")
                    Print = qname + "\t" + dic.Get("Host");
                else
                    Print = qname;
                if (!(acc.setDB(acc.Engine.DefaultSchema)))
                {
                    log.AddLine(Print + "\tNo se pudo seleccionar la base de datos ->" + MsgException(acc));
                    return false;
                }
                if (acc.disconnect())
                    log.AddLine(Print + "\tConexión exitosa.");

                return true;
            }
            catch (Exception ex)
            {
                log.AddLine(Print + "\tError: " + ex.Message);
                return false;
            }

        }

        private void button1_Click(object sender, EventArgs e)
        {
            _Cancel = true;
        }

        private void frmProc_ResizeBegin(object sender, EventArgs e)
        {

        }

        /// <summary>
        /// Keeps the window at a fixed 454×241 outer size unless it is minimized.
        /// </summary>
        private void frmProc_Resize(object sender, EventArgs e)
        {
            try
            {
                if (this.WindowState != FormWindowState.Minimized)
                {
                    Width = 454;
                    Height = 241;
                }
            }
            catch (Exception)
            {
            }
        }

        /// <summary>
        /// Deletes the top-level files in path whose UTC last-write time is earlier than now minus
        /// dias_atras days. A missing folder does nothing, and a file that fails is logged and
        /// skipped.
        /// </summary>
        private void DeleteFiles(String path, int dias_atras, LogBase log)
        {
            if (!Directory.Exists(path))
                return;
            String[] files = Directory.GetFiles(path);
            progressBar1.Maximum = files.Length;
            progressBar1.Value = 0;
            foreach (String file in files)
            {
                log.AddLine(file);
                try
                {
                    progressBar1.Value++;
                    lblMsg1.Text = Path.GetFileName(file);
                    DateTime fa = new FileInfo(file).LastWriteTimeUtc;
                    DateTime dActual = DateTime.Now;
                    // With dias_atras 3, the cutoff is this moment three days ago, converted to
                    // UTC to compare with the file's UTC last-write time.
                    dActual = dActual.AddDays(dias_atras * -1);
                    if (fa < dActual.ToUniversalTime())
                    {
                        File.Delete(file);
                        log.AddLine("Eliminado");
                    }
                    Application.DoEvents();
                }
                catch (Exception ex)
                {
                    log.AddLine(ex.Message);
                }
            }
        }
    }
}
