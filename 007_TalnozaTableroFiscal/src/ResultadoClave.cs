/*
 * Holds the immutable outcome of checking a license key: the decoded key data when there is any,
 * and a state that gives a yes/no flag and a Spanish message for the user.
 */
namespace Talnoza.TableroFiscal;

public sealed record DatosClave(string Producto, string Equipo, DateTime Desde, DateTime Hasta,
    string Tipo, string Pedido);

public sealed record ResultadoClave(EstadoClave Estado, DatosClave? Datos)
{
    public bool Ok => Estado == EstadoClave.Valida;

    /// <summary>
    /// A state not listed here falls back to the enum name.
    /// </summary>
    public string Mensaje => Estado switch
    {
        EstadoClave.Valida => "Clave válida",
        EstadoClave.Malformada => "La clave no tiene el formato TF1-… Revisa que la copiaste completa.",
        EstadoClave.FirmaInvalida => "La clave no es auténtica (la firma no corresponde).",
        EstadoClave.OtroEquipo => "La clave es de otro equipo. Las licencias del Tablero Fiscal no se transfieren.",
        EstadoClave.AunNoVigente => "La clave todavía no está vigente (es una renovación que empieza al vencer la actual).",
        EstadoClave.Vencida => "La clave ya venció.",
        _ => Estado.ToString(),
    };
}
