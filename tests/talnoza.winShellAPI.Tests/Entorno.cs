using System;
using System.IO;
using talnoza.Connections;
using talnoza.Connections.Adapters;
using talnoza.Data.DataAccess;
using talnoza.Data.DataModel.AccessDriver;
using talnoza.Services;
using talnoza.winShellAPI.Example;
using Xunit;

// Los repositorios, el registro de adaptadores y ConnectionManager son estáticos: una prueba a la vez.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace talnoza.Tests
{
    /// <summary>
    /// Carpeta temporal, el adaptador MY_SQL registrado junto a talnoza.dll, y una base nueva en
    /// MariaDB preparada como la instala el shell de ejemplo (aplicación "Ejemplo", conexión
    /// "principal", usuario admin/admin, tabla cliente con tres filas). Se borran al terminar.
    /// Servidor: 127.0.0.1:3306 root sin contraseña salvo TALNOZA_DB_HOST/PORT/USER/PWD.
    /// </summary>
    public sealed class Entorno : IDisposable
    {
        public string Dir { get; private set; }
        public string Base { get; private set; }
        public string Repositorio { get { return Path.Combine(Dir, "connections.xml"); } }

        public Entorno()
        {
            Dir = Path.Combine(Path.GetTempPath(), "talnoza-shell-" + Guid.NewGuid().ToString("N").Substring(0, 8));
            Directory.CreateDirectory(Dir);
            Base = "tz_test_" + Guid.NewGuid().ToString("N").Substring(0, 10);
            File.WriteAllText(Path.Combine(AdaptersManager.AssemblyDirectory, ProcArc.AdaptersRepository),
                "<?xml version=\"1.0\"?><ArrayOfAdapterInf />");
            Instalacion.Preparar(Repositorio, Base);
        }

        /// <summary>Sesión abierta como admin sobre la conexión principal, como la abre la opción "db".</summary>
        public IServices Sesion()
        {
            DirectServices s = new DirectServices(new Driver());
            s.UseHashMD5Unicode = true;
            s.Connect("principal@" + Instalacion.App, "admin", "admin");
            return s;
        }

        /// <summary>Un valor leído directo de la base de prueba.</summary>
        public object Valor(string sql)
        {
            Access acc = Manager.Storage.NewAccess("principal@" + Instalacion.App);
            try { return acc.command(sql, null).ExecuteScalar(); }
            finally { acc.disconnect(); }
        }

        public void Dispose()
        {
            try
            {
                Access acc = Manager.Storage.NewAccess("principal@" + Instalacion.App);
                acc.command("DROP DATABASE IF EXISTS `" + Base + "`", null).ExecuteNonQuery();
                acc.disconnect();
            }
            catch (Exception) { }
            Manager.ResetStorage();
            try { Directory.Delete(Dir, true); } catch (Exception) { }
        }
    }
}
