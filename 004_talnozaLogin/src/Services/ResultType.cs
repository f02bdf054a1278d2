namespace talnoza.Services
{
    /// <summary>
    /// Tipo de resultado de una consulta nombrada. talnoza.RIA usa Scalar/DataTable y
    /// talnoza.winShellAPI scalar/table: ambos nombres son el mismo valor.
    /// </summary>
    public enum ResultType
    {
        scalar,
        table,
        Scalar = scalar,
        DataTable = table
    }
}
