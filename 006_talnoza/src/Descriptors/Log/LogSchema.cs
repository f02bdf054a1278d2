using System;
using System.IO;
using talnoza.Connections;

namespace talnoza.Descriptors.Log
{
    /// <summary>
    /// Bitácora de una conexión: …\talnoza\machine\schemas\&lt;qname&gt;\log\&lt;file&gt;.
    /// </summary>
    public class LogSchema : LogBase
    {
        private readonly string file;

        /// <param name="qname">Nombre calificado de la conexión (conexión@aplicación).</param>
        /// <param name="file">Nombre del archivo de bitácora, p.ej. "sql.log".</param>
        public LogSchema(string qname, string file)
        {
            this.file = Path.Combine(Paths.Schemas, qname, "log", file);
        }

        public override string FileName
        {
            get { return file; }
        }
    }
}
