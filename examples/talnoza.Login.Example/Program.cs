// Ejemplo de talnoza.Login: una aplicación que inicia sesión con la ventana Login (opción "db" sobre
// una conexión del repositorio, u opción "http" sobre un servidor talnoza), abre la consola de
// usuarios y grupos, pide una autorización a otro usuario y cierra la sesión.
//
//   talnoza.Login.Example.exe --preparar        crea la base, las tablas de seguridad, el usuario
//                                               admin/admin y la conexión "principal" del repositorio
//   talnoza.Login.Example.exe [--servidor URL]  inicia sesión y recorre las ventanas
//
// Base de datos: TALNOZA_DB_HOST, TALNOZA_DB_PORT, TALNOZA_DB_USER, TALNOZA_DB_PWD (127.0.0.1, 3306, root, vacío).
using System;
using System.Collections.Generic;
using System.IO;
using System.Windows.Forms;
using talnoza.Connections;
using talnoza.Connections.Adapters;
using talnoza.Data.DataAccess;
using talnoza.Data.DataModel.AccessDriver;
using talnoza.Login;

namespace talnoza.Login.Example
{
    static class Program
    {
        const string App = "EjemploLogin";
        const string Base = "talnoza_login_ejemplo";

        [STAThread]
        static int Main(string[] args)
        {
            string dir = AppDomain.CurrentDomain.BaseDirectory;
            AdaptersManager.RegisterAdapter(Path.Combine(dir, "talnoza.Data.MySql.dll"));
            CnnRepo.FileName = Path.Combine(dir, "connections.xml");

            if (Array.IndexOf(args, "--preparar") >= 0)
            {
                Preparar(dir);
                Console.WriteLine("Listo: usuario admin, contraseña admin");
                return 0;
            }

            int i = Array.IndexOf(args, "--servidor");
            string servidor = i >= 0 && i + 1 < args.Length ? args[i + 1] : "http://127.0.0.1:8085/";
            string settings =
                "<connection xmlns=\"http://dev.talnoza.net/xsd/connection.xsd\" application=\"" + App + "\">" +
                "<option id=\"db\" type=\"db\" caption=\"Base de datos\" default=\"true\" uhash=\"true\"/>" +
                "<option id=\"http\" type=\"http\" caption=\"Servidor talnoza\" server=\"" + servidor + "\" account=\"principal\" uhash=\"true\">" +
                "<entry field=\"server\" visible=\"true\" enabled=\"true\"/><entry field=\"account\" visible=\"true\" enabled=\"true\"/>" +
                "<entry field=\"user_pwd\" visible=\"true\" enabled=\"true\"/></option></connection>";

            ConnectionManager.Initialize(new Driver(), settings);
            try
            {
                ConnectionManager.Login();
            }
            catch (Exception ex)
            {
                Console.WriteLine(ex.Message);
                return 1;
            }
            Console.WriteLine("Sesión " + ConnectionManager.Services.IdSession + " de " + ConnectionManager.User +
                " (" + ConnectionManager.Type + ", " + ConnectionManager.Account + ")");

            if (ConnectionManager.Type == "db")
            {
                ConnectionManager.ShowConsole();
                ((Form)ConnectionManager.New(EnumSecurityWindowType.Permissions)).ShowDialog();
                ((Form)ConnectionManager.New(EnumSecurityWindowType.SessionViewer)).ShowDialog();
            }
            Console.WriteLine(ConnectionManager.CheckOrRequestAuth("ejemplo.autorizar")
                ? "Operación autorizada" : "Operación no autorizada");

            ConnectionManager.Logout();
            Console.WriteLine("Sesión cerrada");
            return 0;
        }

        /// <summary>
        /// Lo que hace el instalador de la aplicación: repositorio con la conexión, base con las tablas
        /// de seguridad y el primer usuario.
        /// </summary>
        static void Preparar(string dir)
        {
            IConnectionSet set = Manager.initLocalISet(CnnRepo.FileName);
            if (!set.Applications().Contains(App))
            {
                set.AddApplication(App, new Dictionary<string, string> { { "MY_SQL", Path.Combine(dir, "SqlDic", "MY_SQL.xml") } });
                string engine = "<Engine><Host>" + Env("TALNOZA_DB_HOST", "127.0.0.1") + "</Host><Port>" + Env("TALNOZA_DB_PORT", "3306") +
                    "</Port><UserName>" + Env("TALNOZA_DB_USER", "root") + "</UserName><Password>" + Env("TALNOZA_DB_PWD", "") +
                    "</Password><DefaultSchema>" + Base + "</DefaultSchema></Engine>";
                set.AddConnection(App, "principal", true, "MY_SQL", AdaptersManager.EncryptBase64(engine), "");
            }

            Access acc = set.NewAccess("principal@" + App);
            if (!acc.Connected)
                throw new Exception(((Exception)acc.LastException.Exception).Message);
            acc.getDataDefinition().createDatabase(Base);
            acc.setDB(Base);
            acc.command(File.ReadAllText(Path.Combine(dir, "SqlDic", "MY_SQL.security.sql")), null).ExecuteNonQuery();
            Parameters p = new Parameters();
            p.add("pwd", "19a2854144b63a8f7617a6f225019b12"); // MD5 (UTF-16) de "admin", como lo calcula la opción uhash="true"
            acc.command("INSERT IGNORE INTO tuser (sys_guid, sys_timestamp, UserID, UserName, UserPwd) " +
                "VALUES (REPLACE(UUID(), '-', ''), NOW(), 'admin', 'Administrador', @pwd)", p).ExecuteNonQuery();
            acc.command("INSERT IGNORE INTO permission (sys_guid, sys_timestamp, PermissionID, ParentID, Description) VALUES " +
                "(REPLACE(UUID(), '-', ''), NOW(), 'ejemplo.autorizar', NULL, 'Autorizar la operación del ejemplo')", null).ExecuteNonQuery();
            acc.disconnect();
        }

        static string Env(string name, string def)
        {
            return Environment.GetEnvironmentVariable(name) ?? def;
        }
    }
}
