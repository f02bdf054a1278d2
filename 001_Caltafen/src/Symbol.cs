using System;

namespace Caltafen
{
  /// <summary>
  /// Un <c>Symbol</c>  representa un simbolo del alfabeto
  /// </summary>
  /// 
  public class Symbol : ISymbol
  {
    private TypeOfSymbols ptype;


    /// <summary>
    /// Clasificación del símbolo
    /// 
    /// </summary>
    public TypeOfSymbols Type
    {
      get
      {
        return ptype;
      }
      set
      {
        ptype = value;
      }
    }


    /// <summary>
    /// Valor del símbolo
    /// <example>
    /// El símbolo sea representa en C# como:
    /// <code>
    /// <![CDATA[string psymbol]]>
    /// </code>
    /// </example>
    /// </summary>
    public string SymbolString
    {
      get
      {
        return psymbol;
      }
      set
      {
        psymbol = value;
      }
    }

    /// <summary>
    /// Starts empty, so SymbolString is never null unless set to null.
    /// </summary>
    private string psymbol = "";

    /// <summary>
    /// Inicializa una nueva instancia de un símbolo
    /// </summary>
    public Symbol()
    {
      ptype = TypeOfSymbols.Desconocido;
    }
    /// <summary>
    /// Inicializa una nueva instancia de un símbolo con en valor y la clasificación dada
    /// </summary>
    public Symbol(string symb, TypeOfSymbols t)
    {
      psymbol = symb;
      ptype = t;
    }
  }
}
