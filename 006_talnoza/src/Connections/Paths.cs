using System;
using System.IO;

namespace talnoza.Connections
{
    //general Paths

    public static class Paths
    {
        /// <summary>
        /// Busca el archivo _dir.redir en el path y si no es nulo o vacio
        /// y si la ruta existe en el path.
        /// </summary>
        public static String Redir(String path)
        {
            // When the folder holds a _dir.redir file naming an existing directory, that directory
            // is used instead; otherwise the path is returned unchanged.
            String rdir = System.IO.Path.Combine(path, "_dir.redir");
            if (File.Exists(rdir))
            {
                String rdir_path = File.ReadAllText(rdir);
                if (!String.IsNullOrWhiteSpace(rdir_path))
                {
                    // Trimmed so a trailing newline in the file does not break the directory
                    // check.
                    rdir_path = rdir_path.Trim();
                    if (Directory.Exists(rdir_path))
                        path = rdir_path;
                }
            }
            return path;
        }

        public static String Talnoza
        {
            get
            {
                return System.IO.Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData),
                    "Talnoza");
            }
        }

        /// <summary>
        /// Resolved on every read, so a redirect file created or changed later takes effect at
        /// once.
        /// </summary>
        public static String Schemas
        {
            get
            {
                return Redir(System.IO.Path.Combine
                    (Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData),
                    "Talnoza", "machine", "schemas"));
            }
        }
    }
}
