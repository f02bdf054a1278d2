namespace talnoza.Data.Serialization
{
    /// <summary>
    /// Formato de intercambio de entidades entre la aplicación y los servicios.
    /// </summary>
    public enum SwapFormat
    {
        JSON
    }
}
