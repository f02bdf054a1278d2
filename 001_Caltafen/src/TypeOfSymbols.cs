/*
 * Kinds of symbol an ISymbol reports through its Type property.
 */
namespace Caltafen
{
    public enum TypeOfSymbols { Desconocido, Variable, Funcion, Numero, Cadena, Operador, Expresion, Sentencia }
}
