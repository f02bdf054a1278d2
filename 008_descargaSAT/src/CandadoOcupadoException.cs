using System;
using System.IO;

namespace descargaSAT
{
    /// <summary>
    /// La carpeta de un RFC ya está siendo trabajada por otro proceso.
    /// El que pidió descargar puede reintentar más tarde.
    /// </summary>
    public class CandadoOcupadoException : Exception
    {
        /// <summary>
        /// Only the last folder name (the RFC) appears; trailing separators are trimmed so
        /// GetFileName doesn't return an empty string.
        /// </summary>
        public CandadoOcupadoException(string dirRfc, string detalle)
            : base("La descarga automática (u otra ventana) está trabajando con el RFC "
                 + Path.GetFileName(dirRfc.TrimEnd('\\', '/')) + ". Intenta de nuevo en unos minutos."
                 + (string.IsNullOrWhiteSpace(detalle) ? "" : " [" + detalle.Trim() + "]"))
        { }
    }
}
