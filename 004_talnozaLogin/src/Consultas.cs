/*
 * Runs named queries from the SQL dictionary through the shared ConnectionManager driver, and
 * turns an error recorded on the driver's Access into a thrown exception. Tabla, Escalar and
 * Ejecutar each read Acceso first, which checks that a connection exists and clears the last
 * recorded error. They then run the query and call Verificar, so only an error raised by that
 * query is reported. The constants are dictionary keys, and Params and NuevoGuid build parameters
 * and new keys for the queries the login windows run.
 */
using System;
using System.Data;
using talnoza.Data.DataAccess;

namespace talnoza.Login
{
    /// <summary>
    /// Consultas con nombre del modelo de seguridad que ejecutan las ventanas de usuarios, grupos y
    /// permisos sobre el driver de ConnectionManager. Un error del motor se lanza como excepción con
    /// su mensaje.
    /// </summary>
    internal static class Consultas
    {
        #region Identificadores del diccionario SQL

        /// <summary>
        /// These values are keys that name queries in the engine's SQL dictionary, not SQL text.
        /// </summary>
        internal const string GrupoLeer = "sys_E62E355B6C014238B25B7DF7B0FB58AD";
        internal const string GrupoAgregar = "sys_508628F484454751B7CE85741FA4FA61";
        internal const string GrupoActualizar = "sys_8B688B5DAAA94F34A0FB8706AF205DC7";

        internal const string UsuarioLeer = "sys_2365C95058064D4082D53B9F15586DFA";
        internal const string UsuarioAgregar = "sys_69A0E91D9831485A925058A09E3B693B";
        internal const string UsuarioActualizar = "sys_65F60A344E0F41E482331C5CBB3133C4";
        internal const string UsuarioPassword = "sys_1200ECD952074CBA919F99A23EAA053D";
        internal const string UsuarioLlave = "sys_6BC04538B8354BE7BD479BE62836A4B3";
        internal const string MiembroAgregar = "sys_3B684696457D4EA3A8E1AA21899638CC";
        internal const string MiembroQuitar = "sys_F4E040EE01FA42F6926BB54F15413CE7";

        internal const string PermisoLeer = "sys_873CFAC2BBED4507B807B154BCA12491";
        internal const string PermisoAgregar = "sys_43277E6D2B1A43C4868DBB3AF71455C1";
        internal const string PermisoActualizar = "sys_F16FC8C96FF34D1ABD10AC1CA888E10F";
        internal const string PermisoBorrar = "sys_3E0CC3ACB0C64988A30098AC922BF4B2";
        internal const string PermisoBorrarDeGrupos = "sys_816B5938A8AD46C48C87EC163E529811";
        internal const string PermisosDeGrupo = "sys_2E2A2F4A9DB94C8BBF66A9F9748669F0";
        internal const string PermisoDeGrupoAgregar = "sys_07AC9109B9E84A8EA88E6A6B00A1C031";
        internal const string PermisosDeGrupoQuitar = "sys_0CA904C7EAC542B295E71C78CB182265";

        internal const string AutorizaUsuario = "sys_C8C3EEAB2FBB4ED3A8215650FF127459";
        internal const string PermisoTemporalAgregar = "sys_E66A6C13C5F04014915AEB453BA8226A";

        #endregion

        /// <summary>
        /// Throws errConst.ConnectFalse when there is no driver or its Access is null; clearing
        /// LastException lets Verificar blame only the query run next.
        /// </summary>
        static Access Acceso
        {
            get
            {
                if (ConnectionManager.ieIDriver == null || ConnectionManager.ieIDriver.Access == null)
                    throw new Exception(errConst.ConnectFalse);
                Access acc = ConnectionManager.ieIDriver.Access;
                acc.LastException.Exception = null;
                return acc;
            }
        }

        static void Verificar(Access acc)
        {
            // The driver records failures here instead of throwing; the message is rethrown with
            // the original as the inner exception.
            Exception ex = acc.LastException.Exception as Exception;
            if (ex != null)
                throw new Exception(ex.Message, ex);
        }

        internal static DataTable Tabla(string id, Parameters p)
        {
            Access acc = Acceso;
            // The query goes through ConnectionManager.ieIDriver.Query; acc is kept only to check
            // its recorded error afterwards.
            DataTable dt = ConnectionManager.ieIDriver.Query.datatable(id, p);
            Verificar(acc);
            return dt;
        }

        internal static object Escalar(string id, Parameters p)
        {
            Access acc = Acceso;
            object o = ConnectionManager.ieIDriver.Query.scalar(id, p);
            Verificar(acc);
            return o;
        }

        internal static int Ejecutar(string id, Parameters p)
        {
            Access acc = Acceso;
            int n = ConnectionManager.ieIDriver.Query.execute(id, p);
            Verificar(acc);
            return n;
        }

        /// <summary>
        /// Parámetros a partir de pares nombre, valor.
        /// </summary>
        internal static Parameters Params(params object[] pares)
        {
            Parameters p = new Parameters();
            // Reads pairs two at a time and ignores a trailing name with no value, e.g. ("a", 1,
            // "b") yields only a = 1. Names must be strings or the cast throws.
            for (int i = 0; i + 1 < pares.Length; i += 2)
                p.add((string)pares[i], pares[i + 1]);
            return p;
        }

        internal static string NuevoGuid()
        {
            // Format "N" gives 32 hex digits without hyphens, upper-cased here.
            return Guid.NewGuid().ToString("N").ToUpper();
        }
    }
}
