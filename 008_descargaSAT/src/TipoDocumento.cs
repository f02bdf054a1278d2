namespace descargaSAT
{
    // Tipo de documentos que se piden al SAT: CFDI o comprobantes de retenciones (CR).
    public enum TipoDocumento
    {
        CFDI,
        CR
    }

    // Dirección de los comprobantes de una solicitud respecto al contribuyente.
    public enum TipoSolicitud
    {
        Emitidos,
        Recibidos
    }
}
