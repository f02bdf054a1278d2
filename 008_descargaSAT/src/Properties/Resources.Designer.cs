namespace descargaSAT.Properties
{
    [global::System.CodeDom.Compiler.GeneratedCode("System.Resources.Tools.StronglyTypedResourceBuilder", "16.0.0.0")]
    [global::System.Diagnostics.DebuggerNonUserCode]
    internal class Resources
    {
        private static global::System.Resources.ResourceManager resourceMan;
        private static global::System.Globalization.CultureInfo resourceCulture;

        internal Resources()
        {
        }

        [global::System.ComponentModel.EditorBrowsable(global::System.ComponentModel.EditorBrowsableState.Advanced)]
        internal static global::System.Resources.ResourceManager ResourceManager
        {
            get
            {
                if (resourceMan == null)
                    resourceMan = new global::System.Resources.ResourceManager("descargaSAT.Properties.Resources", typeof(Resources).Assembly);
                return resourceMan;
            }
        }

        [global::System.ComponentModel.EditorBrowsable(global::System.ComponentModel.EditorBrowsableState.Advanced)]
        internal static global::System.Globalization.CultureInfo Culture
        {
            get { return resourceCulture; }
            set { resourceCulture = value; }
        }

        /// <summary>Nodo de la solicitud de emitidos que se firma (@EstadoComprobante, @FechaInicial, @FechaFinal, @TipoSolicitud, @RfcEmisor).</summary>
        internal static string xmlNodoSolicitudEmitidos
        {
            get { return ResourceManager.GetString("xmlNodoSolicitudEmitidos", resourceCulture); }
        }

        /// <summary>Nodo de la petición de descarga de un paquete que se firma (@IdPaquete, @RfcSolicitante).</summary>
        internal static string xmlNodoDescarga
        {
            get { return ResourceManager.GetString("xmlNodoDescarga", resourceCulture); }
        }

        /// <summary>SignedInfo de la firma de la petición de descarga (@DigestValue).</summary>
        internal static string xmlFirmaDescarga
        {
            get { return ResourceManager.GetString("xmlFirmaDescarga", resourceCulture); }
        }
    }
}
