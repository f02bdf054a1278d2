/*
 * A symbol that holds an ordered list of child symbols. eSolver.asignar evaluates the list of an
 * Expression-typed symbol from index zero, as a self-contained subexpression.
 */
using System;
using System.Collections.Generic;

namespace Caltafen
{
    public class Expression : Symbol
    {
        IList<ISymbol> psymbols = new List<ISymbol>();

        public Expression()
        {
            Type = TypeOfSymbols.Expresion;
        }

        public Expression(string symb)
        {
            Type = TypeOfSymbols.Funcion;
            SymbolString = symb;
        }

        public IList<ISymbol> Symbols
        {
            get { return psymbols; }
            set { psymbols = value; }
        }
    }
}
