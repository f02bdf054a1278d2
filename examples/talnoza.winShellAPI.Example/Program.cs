// Anfitrión de ejemplo para módulos de talnoza.winShellAPI: hace el papel del shell de escritorio.
//
//   talnoza.winShellAPI.Example.exe --preparar      adaptador, repositorio (connections.xml beside the program),
//                                                   base talnoza_ejemplo con usuario admin/admin y tabla cliente
//   talnoza.winShellAPI.Example.exe [modulo.dll clase]
//        inicia sesión con talnoza.Login, carga el módulo (por omisión ModuloClientes de este programa),
//        llama Module.Initialize y muestra sus barras de opciones como menú.
using System;
using System.IO;
using System.Windows.Forms;
using talnoza.Connections;
using talnoza.Data.DataModel.AccessDriver;
using talnoza.Login;

namespace talnoza.winShellAPI.Example
{
    static class Program
    {
        [STAThread]
        static int Main(string[] args)
        {
            string repositorio = Path.Combine(CnnRepo.AssemblyDirectory, "connections.xml");
            if (args.Length > 0 && args[0] == "--preparar")
            {
                Instalacion.Preparar(repositorio, "talnoza_ejemplo");
                Console.WriteLine("Listo: usuario admin, contraseña admin");
                return 0;
            }
            CnnRepo.FileName = repositorio;

            Application.EnableVisualStyles();
            ConnectionManager.Initialize(new Driver(),
                "<connection xmlns=\"http://dev.talnoza.net/xsd/connection.xsd\" application=\"" + Instalacion.App + "\">" +
                "<option id=\"db\" type=\"db\" caption=\"Base de datos\" default=\"true\" uhash=\"true\"/></connection>");
            try
            {
                ConnectionManager.Login();
            }
            catch (Exception ex)
            {
                Console.WriteLine(ex.Message);
                return 1;
            }

            Shell shell = new Shell(ConnectionManager.Services);
            if (args.Length > 1)
                shell.Modulos.Add(new Shell.ModuloCargado { file = Path.GetFullPath(args[0]), className = args[1] });
            else
                shell.Modulos.Add(new Shell.ModuloCargado { file = typeof(Program).Assembly.Location, className = typeof(ModuloClientes).FullName });
            shell.LoadModules();
            Application.Run(shell);
            ConnectionManager.Logout();
            return 0;
        }
    }
}
