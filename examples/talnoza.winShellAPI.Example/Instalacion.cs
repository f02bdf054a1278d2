/*
 * Prepares the example in a fixed order. It first makes sure the MY_SQL adapter is registered. It
 * then writes the merged SQL dictionary file, because the application entry created next points at
 * that path. Next it registers the application and its connection, so that NewAccess can open
 * "principal@Ejemplo". Last, it builds the database content through that access. Most steps check
 * for earlier work first, using the engine list, the application list, IF NOT EXISTS, INSERT
 * IGNORE or a row count, so running it again mostly repeats nothing.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Security;
using System.Xml;
using talnoza.Connections;
using talnoza.Connections.Adapters;
using talnoza.Data.DataAccess;

namespace talnoza.winShellAPI.Example
{
    /// <summary>
    /// Lo que haría el instalador del shell: el adaptador MY_SQL registrado, la aplicación "Ejemplo"
    /// con su diccionario SQL (el de talnoza más ejemplo.sql.xml) y la conexión "principal" en el
    /// repositorio local, y la base con las tablas de seguridad, el usuario admin/admin y la tabla
    /// cliente. Servidor: TALNOZA_DB_HOST/PORT/USER/PWD (127.0.0.1, 3306, root, sin contraseña).
    /// </summary>
    public static class Instalacion
    {
        /// <summary>
        /// One name for the application in several places: the repository entry, the dictionary
        /// file name, ModuloClientes.Applications and the application attribute of the login XML in
        /// Program.
        /// </summary>
        public const string App = "Ejemplo";

        public static void Preparar(string repositorio, string baseDatos)
        {
            string dir = AdaptersManager.AssemblyDirectory;
            // The adapter is registered only when no MY_SQL engine is known yet; its dll is looked
            // for next to the talnoza assemblies.
            if (!AdaptersManager.Engines().Contains("MY_SQL"))
                AdaptersManager.RegisterAdapter(Path.Combine(dir, "talnoza.Data.MySql.dll"));

            // diccionario de la aplicación: el de talnoza con las consultas del módulo
            XmlDocument dic = new XmlDocument();
            dic.Load(Path.Combine(dir, "SqlDic", "MY_SQL.xml"));
            XmlDocument propio = new XmlDocument();
            propio.Load(Path.Combine(dir, "ejemplo.sql.xml"));
            // Only direct children of the root named query are copied. ImportNode with deep=true
            // is needed because a node from one XmlDocument cannot be appended to another.
            foreach (XmlNode q in propio.DocumentElement.SelectNodes("query"))
                dic.DocumentElement.AppendChild(dic.ImportNode(q, true));
            // The file goes beside the repository: for a repository at C:\app\connections.xml it
            // is C:\app\Ejemplo.MY_SQL.xml. It is rewritten on every run, even when the
            // application already exists.
            string dicFile = Path.Combine(Path.GetDirectoryName(Path.GetFullPath(repositorio)), App + ".MY_SQL.xml");
            dic.Save(dicFile);

            CnnRepo.FileName = repositorio;
            Manager.ResetStorage();
            IConnectionSet set = Manager.initLocalISet(repositorio);
            if (!set.Applications().Contains(App))
            {
                set.AddApplication(App, new Dictionary<string, string> { { "MY_SQL", dicFile } });
                // Only the password passes through SecurityElement.Escape, so a password
                // containing <, & or quotes still gives well-formed XML. The string is encrypted
                // before it is stored.
                string engine = "<Engine><Host>" + Env("TALNOZA_DB_HOST", "127.0.0.1") + "</Host><Port>" + Env("TALNOZA_DB_PORT", "3306") +
                    "</Port><UserName>" + Env("TALNOZA_DB_USER", "root") + "</UserName><Password>" + SecurityElement.Escape(Env("TALNOZA_DB_PWD", "")) +
                    "</Password><DefaultSchema>" + baseDatos + "</DefaultSchema></Engine>";
                // This block runs only when the application is missing, so changing TALNOZA_DB_*
                // later has no effect on a repository that already has it.
                set.AddConnection(App, "principal", true, "MY_SQL", AdaptersManager.EncryptBase64(engine), "");
            }

            Access acc = set.NewAccess("principal@" + App);
            // On a failed connection the message of the underlying exception is rethrown, and
            // nothing below runs.
            if (!acc.Connected)
                throw new Exception(((Exception)acc.LastException.Exception).Message);
            acc.getDataDefinition().createDatabase(baseDatos);
            acc.setDB(baseDatos);
            acc.command(File.ReadAllText(Path.Combine(dir, "SqlDic", "MY_SQL.security.sql")), null).ExecuteNonQuery();
            Parameters p = new Parameters();
            p.add("pwd", "19a2854144b63a8f7617a6f225019b12"); // MD5 (UTF-16) de "admin"
            acc.command("INSERT IGNORE INTO tuser (sys_guid, sys_dtcreated, sys_timestamp, UserID, UserName, UserPwd) " +
                "VALUES (REPLACE(UUID(), '-', ''), NOW(), NOW(), 'admin', 'Administrador', @pwd)", p).ExecuteNonQuery();
            acc.command("CREATE TABLE IF NOT EXISTS cliente (sys_pk INT NOT NULL AUTO_INCREMENT PRIMARY KEY, sys_guid VARCHAR(32) NULL, " +
                "sys_lock INT NOT NULL DEFAULT 0, sys_dtcreated DATETIME NULL, sys_timestamp DATETIME NULL, sys_recver INT NOT NULL DEFAULT 0, " +
                "sys_deleted TINYINT(1) NOT NULL DEFAULT 0, nombre VARCHAR(100) NOT NULL, grupo VARCHAR(20) NOT NULL DEFAULT '', " +
                "marcado TINYINT(1) NOT NULL DEFAULT 0) CHARACTER SET utf8mb4", null).ExecuteNonQuery();
            // The three sample rows are inserted only into an empty table, so a second run does
            // not duplicate them. Convert.ToInt64 accepts whatever numeric type COUNT(*) comes
            // back as.
            if (Convert.ToInt64(acc.command("SELECT COUNT(*) FROM cliente", null).ExecuteScalar()) == 0)
                acc.command("INSERT INTO cliente (sys_guid, sys_dtcreated, sys_timestamp, sys_recver, nombre, grupo) VALUES " +
                    "(REPLACE(UUID(), '-', ''), NOW(), NOW(), 1, 'Abarrotes Lupita', 'A'), " +
                    "(REPLACE(UUID(), '-', ''), NOW(), NOW(), 1, 'Ferretería El Clavo', 'B'), " +
                    "(REPLACE(UUID(), '-', ''), NOW(), NOW(), 1, 'Papelería Rayas', 'A')", null).ExecuteNonQuery();
            acc.disconnect();
        }

        /// <summary>
        /// An empty variable counts as unset: TALNOZA_DB_PORT="" gives "3306".
        /// </summary>
        static string Env(string name, string def)
        {
            string v = Environment.GetEnvironmentVariable(name);
            return string.IsNullOrEmpty(v) ? def : v;
        }
    }
}
