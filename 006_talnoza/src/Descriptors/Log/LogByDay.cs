using System;
using System.IO;
using talnoza.Connections;

namespace talnoza.Descriptors.Log
{
    /// <summary>
    /// Bitácora general del equipo, un archivo por día: …\talnoza\machine\log\yyyy-MM-dd.log.
    /// </summary>
    public class LogByDay : LogBase
    {
        /// <summary>
        /// Carpeta de las bitácoras diarias.
        /// </summary>
        public static string Folder
        {
            get { return Path.Combine(Paths.Talnoza, "machine", "log"); }
        }

        public override string FileName
        {
            get { return Path.Combine(Folder, DateTime.Now.ToString("yyyy-MM-dd") + ".log"); }
        }
    }
}
