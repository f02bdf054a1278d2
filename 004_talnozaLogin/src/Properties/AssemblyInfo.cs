using System.Runtime.CompilerServices;

// El servidor de prueba (stubs/talnozaServer) atiende RemoteServices con las mismas clases internas.
[assembly: InternalsVisibleTo("talnozaServer")]
