/*
 * Creates, and later removes, a private MariaDB schema and a connection repository file for the
 * login tests. Preparar registers the MySQL adapter and writes the repository with one application
 * and its default "principal" connection. It then points the shared Manager at that file, creates
 * the schema, runs the security script and seeds users, groups and permissions. DbFixture ties
 * Preparar and Eliminar to the test class lifetime. Scalar, Exec and P give tests short one-off
 * queries through the same "principal" connection.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Security.Cryptography;
using System.Text;
using talnoza.Connections;
using talnoza.Connections.Adapters;
using talnoza.Data.DataAccess;

namespace talnoza.Login.Tests
{
    /// <summary>
    /// Repositorio local en una carpeta temporal con la conexión "principal" de la aplicación de
    /// prueba, sobre una base de MariaDB propia con las tablas de seguridad y sus datos iniciales:
    /// admin/admin (grupo ADMIN, permiso seguridad.autorizar), cajero/cajero sin grupo, y el permiso
    /// ventas.descuento sin asignar. La base se elimina al terminar.
    /// </summary>
    /// <summary>
    /// Prepara la base al empezar las pruebas y la elimina al terminar.
    /// </summary>
    public class DbFixture : IDisposable
    {
        /// <summary>
        /// Preparar returns at once if it has already run, so a second fixture instance does not
        /// create another schema.
        /// </summary>
        public DbFixture() { Db.Preparar(); }
        public void Dispose() { Db.Eliminar(); }
    }

    static class Db
    {
        public const string App = "PruebasLogin";
        /// <summary>
        /// Set by Preparar and read by the tests: the temporary folder, the repository file inside
        /// it, and the generated schema name.
        /// </summary>
        public static string Dir, Repo, Schema;
        /// <summary>
        /// Marks a finished Preparar. Eliminar does nothing while it is false.
        /// </summary>
        static bool listo;

        public static void Preparar()
        {
            if (listo) return;
            string bin = AppDomain.CurrentDomain.BaseDirectory;
            // Eight hex characters of a fresh Guid keep the folder and schema names distinct
            // between runs.
            Dir = Path.Combine(Path.GetTempPath(), "talnoza-login-" + Guid.NewGuid().ToString("N").Substring(0, 8));
            Directory.CreateDirectory(Dir);
            Schema = "talnoza_login_" + Guid.NewGuid().ToString("N").Substring(0, 8);

            AdaptersManager.RegisterAdapter(Path.Combine(bin, "talnoza.Data.MySql.dll"));
            Repo = Path.Combine(Dir, "connections.xml");
            IConnectionSet set = Manager.initLocalISet(Repo);
            set.AddApplication(App, new Dictionary<string, string> { { "MY_SQL", Path.Combine(bin, "SqlDic", "MY_SQL.xml") } });
            // Host, port, user and password come from the TALNOZA_DB_* variables, falling back to
            // the defaults shown. DefaultSchema is the new schema.
            string engine = "<Engine><Host>" + Env("TALNOZA_DB_HOST", "127.0.0.1") + "</Host><Port>" + Env("TALNOZA_DB_PORT", "3306") +
                "</Port><UserName>" + Env("TALNOZA_DB_USER", "root") + "</UserName><Password>" + Env("TALNOZA_DB_PWD", "") +
                "</Password><DefaultSchema>" + Schema + "</DefaultSchema></Engine>";
            // The engine XML is stored, encrypted to base64 by AdaptersManager, as the default
            // "principal" connection of the application.
            set.AddConnection(App, "principal", true, "MY_SQL", AdaptersManager.EncryptBase64(engine), "");
            // The file name is set before ResetStorage, so that later Manager.Storage calls in
            // Scalar and Exec start from this repository.
            CnnRepo.FileName = Repo;
            Manager.ResetStorage();

            Access acc = set.NewAccess("principal@" + App);
            // A failed connect rethrows the stored exception, which stops setup before any schema
            // work.
            if (!acc.Connected) throw (Exception)acc.LastException.Exception;
            // Creates the schema, switches to it, then runs the security script so that its tables
            // are created there.
            acc.getDataDefinition().createDatabase(Schema);
            acc.setDB(Schema);
            acc.command(File.ReadAllText(Path.Combine(bin, "SqlDic", "MY_SQL.security.sql")), null).ExecuteNonQuery();
            // Passwords are stored as Md5 hashes. The literal 1 values in usergroupmember and
            // grouppermission refer to the first group and user rows inserted here.
            acc.command(
                "INSERT INTO tuser (sys_guid, UserID, UserName, UserPwd) VALUES ('u1', 'admin', 'Administrador', @p1), ('u2', 'cajero', 'Cajero', @p2);" +
                "INSERT INTO usergroup (sys_guid, GroupID, GroupName) VALUES ('g1', 'ADMIN', 'Administradores');" +
                "INSERT INTO usergroupmember (fk_group, fk_user) VALUES (1, 1);" +
                "INSERT INTO permission (PermissionID, ParentID, Description) VALUES ('seguridad', NULL, 'Seguridad'), " +
                "('seguridad.autorizar', 'seguridad', 'Autorizar operaciones'), ('ventas.descuento', NULL, 'Descuentos');" +
                "INSERT INTO grouppermission (fk_group, PermissionID) VALUES (1, 'seguridad.autorizar');",
                P("p1", Md5("admin"), "p2", Md5("cajero"))).ExecuteNonQuery();
            acc.disconnect();

            listo = true;
        }

        public static void Eliminar()
        {
            if (!listo) return;
            // The schema is dropped first, while the repository file in Dir still exists, and only
            // then is the folder deleted.
            Exec("DROP DATABASE IF EXISTS `" + Schema + "`");
            Directory.Delete(Dir, true);
        }

        /// <summary>
        /// Opciones de conexión de la aplicación: "db" (por defecto) y "http" al servidor indicado.
        /// </summary>
        public static string Settings(string server)
        {
            return "<connection xmlns=\"http://dev.talnoza.net/xsd/connection.xsd\" application=\"" + App + "\">" +
                "<option id=\"db\" type=\"db\" caption=\"Base de datos\" default=\"true\" uhash=\"true\"/>" +
                "<option id=\"http\" type=\"http\" caption=\"Servidor\" server=\"" + server + "\" account=\"principal\" uhash=\"true\">" +
                "<entry field=\"server\" visible=\"true\" enabled=\"true\"/><entry field=\"account\" visible=\"true\" enabled=\"true\"/>" +
                "<entry field=\"user_pwd\" visible=\"true\" enabled=\"true\"/></option></connection>";
        }

        /// <summary>
        /// Reads alternating name/value arguments. A trailing unpaired item is ignored, and P()
        /// gives an empty set; for example, P("p1", a, "p2", b) adds two parameters.
        /// </summary>
        public static Parameters P(params object[] pares)
        {
            Parameters p = new Parameters();
            for (int i = 0; i + 1 < pares.Length; i += 2) p.add((string)pares[i], pares[i + 1]);
            return p;
        }

        /// <summary>
        /// Opens a fresh access for each call and disconnects in finally, even when the query
        /// throws.
        /// </summary>
        public static object Scalar(string sql, Parameters p = null)
        {
            Access acc = Manager.Storage.NewAccess("principal@" + App);
            try { return acc.command(sql, p).ExecuteScalar(); }
            finally { acc.disconnect(); }
        }

        static void Exec(string sql)
        {
            Access acc = Manager.Storage.NewAccess("principal@" + App);
            try { acc.command(sql, null).ExecuteNonQuery(); }
            finally { acc.disconnect(); }
        }

        public static string Md5(string s)
        {
            // Hashes the UTF-16LE bytes of Encoding.Unicode, not UTF-8, and writes 32 lowercase
            // hex characters. This must match UseHashMD5Unicode in the login tests.
            byte[] h = MD5.Create().ComputeHash(Encoding.Unicode.GetBytes(s));
            StringBuilder sb = new StringBuilder();
            foreach (byte b in h) sb.Append(b.ToString("x2"));
            return sb.ToString();
        }

        static string Env(string name, string def)
        {
            return Environment.GetEnvironmentVariable(name) ?? def;
        }
    }
}
