/*
 * Gathers the Spanish error texts of the login module as internal constants, covering missing or
 * hidden connection entries, missing user_pwd entries, no connection and an unknown window type.
 */
namespace talnoza.Login
{
    internal static class errConst
    {
        public const string EntryEmpty = "La configuración no contiene entradas relacionadas al tipo de conexión.";
        public const string EntryVisibleFalse = "La entrada relacionada al tipo de conexión no es visible.";
        public const string EntryEmptyUserPwd = "La configuración no contiene entradas del tipo user_pwd";
        public const string ConnectFalse = "La conexión no se encuentra establecida";
        public const string EnumLost = "Enumeracion del tipo talnoza.UI.EnumSecurityWindowType desconocida";
    }

}
