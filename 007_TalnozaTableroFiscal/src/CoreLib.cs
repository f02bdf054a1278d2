// Talnoza.TableroFiscal.CoreLib: el espacio de nombres que importan las ventanas del tablero
// (FormTablero). Las piezas que usan están en Talnoza.TableroFiscal.
namespace Talnoza.TableroFiscal.CoreLib { }
