using System;
using System.Diagnostics;
using System.IO;
namespace talnoza.RIA {
    /// <summary>
    /// Keeps one file per process in the temp folder, named by start time and process id. Each
    /// Writte appends one timestamped line and creates the file on first use.
    /// </summary>
    public static class Log{
        // Archivo de la sesion: uno por ejecucion del programa, en la carpeta temporal
        public static readonly string SessionFile = Path.Combine(Path.GetTempPath(), string.Concat("talnoza.RIA.", DateTime.Now.ToString("yyyyMMddHHmmss"), ".", Process.GetCurrentProcess().Id, ".log"));

        public static void Writte(string text){
            File.AppendAllText(SessionFile, string.Concat(DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss"), " ", text, Environment.NewLine));
        }
        public static void Writte(Exception e){
            Writte(e.ToString());
        }

    }
}
