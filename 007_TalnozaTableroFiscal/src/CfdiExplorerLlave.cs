namespace Talnoza.TableroFiscal;

/// <summary>
/// Identidad de la app «cfdiexplorer» en el servicio de licenciamiento.
/// </summary>
internal static class CfdiExplorerLlave {
    /// <summary>
    /// The identity sent for "cfdiexplorer" mode.
    /// </summary>
    internal const string Did = "YOUR_DEVICE_ID";
    internal const string Lic = "YOUR_LICENSE_KEY";
    internal const string ApplicationId = "YOUR_APPLICATION_ID";
}
