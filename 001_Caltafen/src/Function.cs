/*
 * A function-call symbol. Id is the name eSolver.execFunc reports to OnGetFunction and looks up
 * among registered delegates, and Args holds one symbol per argument, each evaluated in order
 * before the call is made.
 */
using System;
using System.Collections.Generic;

namespace Caltafen
{
    public class Function : Symbol
    {
        IList<ISymbol> pargs = new List<ISymbol>();
        string pid = "";

        public Function()
        {
            Type = TypeOfSymbols.Funcion;
        }

        public Function(string symb)
        {
            Type = TypeOfSymbols.Funcion;
            SymbolString = symb;
            Id = symb;
        }

        public string Id 
        { 
            get { return pid; } 
            set { pid = value; }
        }

        public IList<ISymbol> Args
        {
            get { return pargs; }
            set { pargs = value; }
        }
    }
}
