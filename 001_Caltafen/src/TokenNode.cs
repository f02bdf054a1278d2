/*
 * Token with immutable text and kind fixed at construction plus a settable Position; TypeOfTokens
 * lists the possible token kinds.
 */
using System;

namespace Caltafen
{
    public class TokenNode
    {
        TypeOfTokens ptipo;
        public int Position { get; set; }

        public TokenNode(string s, TypeOfTokens t) { ptoken = s; ptipo = t; }
        string ptoken = "";


        public TypeOfTokens Type { get { return ptipo; } }
        public string Token { get { return ptoken; } }
    }
    public enum TypeOfTokens { Desconocido, Operador, Numero, Identificador, Cadena }
}
