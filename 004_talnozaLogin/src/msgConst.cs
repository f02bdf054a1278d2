/*
 * Holds the Spanish user-facing texts of the login module as internal constants, grouped by use:
 * captions, explanatory messages, tooltip texts, and prompts shown when a required value is
 * missing or an operation is refused.
 */
namespace talnoza.Login
{
    internal static class msgConst
    {
        public const string CaptionEntryUserPwd = "Usuario y Contraseña";
        public const string CaptionEntryServer = "Servidor";
        public const string CaptionEntryAccount = "Cuenta";

        /// <summary>
        /// MessageAddTempPermission reports a granted authorization request, unlike the other
        /// messages, which describe fields.
        /// </summary>
        public const string MessageEntryUserPwd = "Corresponde a los valores necesarios para iniciar sesión en la aplicación";
        public const string MessageAddTempPermission = "Solicitud de Autorización Otorgada";

        public const string ToolTypeConnection = "Listado de Tipos de Conexión";
        public const string ToolTipTitle = "Información de Ayuda";
        public const string ToolConnectionDB = "Conexiones Relacionadas a la Aplicación";

        public const string ToolTipUser = "Nombre del usuario relacionada a la aplicación";
        public const string ToolTipPwd = "Contraseña de acceso relacionado al nombre de usuario indicado";

        /// <summary>
        /// The Box prompts write the required item in capitals, such as TIPO DE CONEXIÓN;
        /// BoxUserAuth and BoxAuthDefault concern authorizing an operation rather than connection
        /// fields.
        /// </summary>
        public const string BoxTypeConecction = "Es necesario seleccione un TIPO DE CONEXIÓN";
        public const string BoxConnetion = "Es necesario seleccione una CONEXIÓN de la lista";
        public const string BoxServer = "Es necesario indique el NOMBRE, URL o IP del servidor al que se desea conectar";
        public const string BoxAccount = "Es necesario indique el Nombre del CUENTA relacionada a la conexión";
        public const string BoxUserPwd = "Es necesario indique el Nombre del USUARIO relacionado a la conexión";
        public const string BoxUserAuth = "Es necesario indique el nombre de usuario que otorgará el permiso solicitado";
        public const string BoxAuthDefault = "La operación no está permitida para este usuario, solicite ayuda a un usuario con mayores privilegios";


    }
}
