using System;
using System.Collections.Generic;
using System.IO;
using System.Windows.Forms;
using talnoza.Login;
using talnoza.Login.WinForms;

namespace talnoza.RIA {
    static class Program {
        // talnoza.RIA.exe app.xria [-u: -p: -dc: -in: -infile: -outfile:]
        [STAThread]
        static int Main(string[] args) {
            try {
                CmdLine cmd = new CmdLine();
                cmd.Load(args);
                if (string.IsNullOrEmpty(cmd.InString) && !string.IsNullOrEmpty(cmd.InFile)) {
                    cmd.InString = File.ReadAllText(cmd.InFile);
                }
                AppContext context = cmd.CreateContext();
                context.User = cmd.User;
                context.SetPassword(cmd.Pwd);
                context.IdConnectionOption = cmd.ConnectionDefault;
                // el dialogo de inicio de sesion propone el usuario y password recibidos
                // (los toma junto con las credenciales guardadas: esta ejecucion no guarda ninguna)
                ConnectionManager.Credentials = new List<Credential>();
                ConnectionManager.proposeUserId = cmd.User;
                ConnectionManager.proposeUserPwd = cmd.Pwd;

                Application.EnableVisualStyles();
                context.Window.Navigate(cmd.StartURI);
                Application.Run(context.Window);

                if (!string.IsNullOrEmpty(cmd.OutFile)) {
                    File.WriteAllText(cmd.OutFile, context.getOutput());
                }
                return 0;
            } catch (Exception e) {
                Log.Writte(e);
                MessageBox.Show(e.Message, "talnoza.RIA", MessageBoxButtons.OK, MessageBoxIcon.Error);
                return 1;
            }
        }
    }
}
