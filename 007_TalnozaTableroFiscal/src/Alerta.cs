namespace Talnoza.TableroFiscal;

/// <summary>Una alerta fiscal de un RFC, con su nivel ("rojo" para las graves).</summary>
public sealed record Alerta(string Id, string Tipo, string Rfc, string Nivel, string Titulo, string Detalle, string Desde);
