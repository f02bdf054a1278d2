using System;
using System.IO;
using System.Text;

namespace talnoza.Descriptors.Log
{
    /// <summary>
    /// Bitácora de texto plano: cada línea lleva fecha y hora. La carpeta se crea al escribir.
    /// </summary>
    public abstract class LogBase
    {
        private static readonly object sync = new object();

        /// <summary>
        /// Archivo de la bitácora.
        /// </summary>
        public abstract string FileName { get; }

        /// <summary>
        /// Agrega una línea "yyyy-MM-dd HH:mm:ss	texto" al archivo.
        /// </summary>
        public virtual void AddLine(string text)
        {
            string file = FileName;
            lock (sync)
            {
                string dir = Path.GetDirectoryName(file);
                if (!string.IsNullOrEmpty(dir) && !Directory.Exists(dir))
                    Directory.CreateDirectory(dir);
                File.AppendAllText(file, DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss") + "\t" + text + Environment.NewLine, Encoding.UTF8);
            }
        }
    }
}
