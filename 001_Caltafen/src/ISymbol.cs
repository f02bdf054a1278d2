/*
 * Contract for a symbol that exposes its TypeOfSymbols kind and its symbol string.
 */
namespace Caltafen
{
    public interface ISymbol
    {
        TypeOfSymbols Type { get; }
        string SymbolString { get; }
    }
}
