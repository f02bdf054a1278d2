namespace talnoza.API.WinForms
{
    /// <summary>
    /// Regla de fortaleza que debe cumplir una contraseña nueva.
    /// </summary>
    public enum PasswordStrengthEnum
    {
        /// <summary>
        /// Las reglas las indica quien llama: Min, Max, ULCases, RequireNumber, SpecialChars.
        /// </summary>
        Simple,
        /// <summary>
        /// Al menos 8 caracteres, mayúsculas y minúsculas, un número y un símbolo.
        /// </summary>
        Strong
    }
}
