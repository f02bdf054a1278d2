/*
 * Turns a pattern text into a list of typed pattern tokens and matches tokenized code lines
 * against it. The constructor runs the Lexer over the pattern and classifies each token as a
 * literal word, a literal operator, or a named capture slot chosen by a leading sigil. Eval walks
 * the pattern and the code line together with two cursors, checking literals and storing each
 * capture under its slot name. Expression slots take a run of tokens through getExpr, which stops
 * at the next pattern token's text. The result is a name-to-text map, or null when the line does
 * not match, and defines must be set before Eval for Definer slots.
 */
using System;
using System.Collections.Generic;

namespace Caltafen
{
  class Pattern
  {
    #region Propiedades
    public string Id { get; set; }
    public List<pttToken> Tokens { get; set; }
    /// <summary>
    /// Definitions consulted by Eval for Definer slots; while this is null, any line that reaches a
    /// Definer slot yields null.
    /// </summary>
    public Dictionary<string, sentence_def> defines { get; set; }
    #endregion

    #region Constructor

    public Pattern(string expr)
    {

      var lex = new Lexer() { TratarFinLineaComoToken = true, UsarSimpleYDobleComilla=true, ExcluirComentariosTipoC = true, UsarEscapeEstiloC = true, Expression = expr };

      var tokens = lex.Tokens();

      Tokens = new List<pttToken>();
      pttToken prevToken = null;

      foreach (var c in tokens)
      {
        pttToken curToken = new pttToken();

        switch (c.Type)
        {
          case TypeOfTokens.Cadena:
            if (string.IsNullOrWhiteSpace(c.Token))
            {
              throw (new Exception("Nombre de atributo no especificado en el patrón"));
            }
            // The first character selects the slot kind and is removed from the name: text $var
            // gives an Identifier slot named var. Text without one of the listed sigils becomes an
            // Expression slot named by the whole trimmed text.
            switch (c.Token.Trim()[0])
            {
              case '$':
                curToken.Type = typeOfpttTokens.Identifier;
                curToken.Fixed = c.Token.Trim().Substring(1);
                break;
              case '&':
                curToken.Type = typeOfpttTokens.Expression;
                curToken.Fixed = c.Token.Trim().Substring(1);
                break;
              case '%':
                curToken.Type = typeOfpttTokens.Definer;
                curToken.Fixed = c.Token.Trim().Substring(1);
                break;
              case '@':
                curToken.Type = typeOfpttTokens.String;
                curToken.Fixed = c.Token.Trim().Substring(1);
                break;
              case '#':
                curToken.Type = typeOfpttTokens.Number;
                curToken.Fixed = c.Token.Trim().Substring(1);
                break;
              case '*':
                curToken.Type = typeOfpttTokens.Mix;
                curToken.Fixed = c.Token.Trim().Substring(1);
                break;
              default:
                curToken.Type = typeOfpttTokens.Expression;
                curToken.Fixed = c.Token.Trim();
                break;
            }
            break;
          // Bare identifiers and operators are literals that the code line must repeat exactly;
          // any other lexer type, numbers included, is rejected here.
          case TypeOfTokens.Identificador:
            curToken.Type = typeOfpttTokens.ReservedWord;
            curToken.Fixed = c.Token;
            break;
          case TypeOfTokens.Operador:
            curToken.Type = typeOfpttTokens.Operator;
            curToken.Fixed = c.Token;
            break;
          default:
            throw (new Exception("Símbolo de patrón no reconocido"));
        }

        // Eval ends an expression at the next pattern token's Fixed text, so these checks reject
        // an Expression followed by another Expression, an Identifier or a ReservedWord.
        if(prevToken != null)
        {
          if(curToken.Type == typeOfpttTokens.Expression && prevToken.Type == typeOfpttTokens.Expression)
          {
            throw (new Exception("No puede indicarse un patrón de sintaxis con dos secuencias de expresiones consecutivas"));
          }
          if(curToken.Type == typeOfpttTokens.Identifier && prevToken.Type == typeOfpttTokens.Expression)
          {
            throw (new Exception("No puede indicarse un patrón de sintaxis con un identificador siguiendo a una expresión"));
          }
          if(curToken.Type == typeOfpttTokens.ReservedWord && prevToken.Type == typeOfpttTokens.Expression)
          {
            throw (new Exception("No puede indicarse un patrón de sintaxis con una palabra reservada siguiendo a una expresión"));
          }
        }

        Tokens.Add(curToken);
        prevToken = curToken;
      }
    }

    #endregion

    /// <summary>
    /// Concatenates code tokens from index current, without separators, until the terminator
    /// appears at bracket depth zero or below, and sets i to the last consumed token. For tokens a
    /// + 1 ; with terminator ; it returns a+1 and sets i to the index of 1. An empty or whitespace
    /// terminator never matches, so every remaining token is taken.
    /// </summary>
    private string getExpr(IList<TokenNode> l, string terminator, int current, out int i)
    {
      string str = "";
      int countPar = 0;
      int countCorch = 0;
      for (int j = current; j < l.Count; j++)
      {
        // Counts are checked before updating for this token, so ")" as terminator matches only
        // outside the expression's own nesting, e.g. "f(a))" with ")" stops at the second ")".
        if (l[j].Token == terminator && (countPar + countCorch) <= 0 && (!string.IsNullOrWhiteSpace(terminator)))
        {
          i = j - 1;
          return str;
        }
        if (l[j].Token == "(")
        {
          countPar++;
        }
        if (l[j].Token == "[")
        {
          countCorch++;
        }
        if (l[j].Token == ")")
        {
          countPar--;
        }
        if (l[j].Token == "]")
        {
          countCorch--;
        }
        if (l[j].Type == TypeOfTokens.Cadena)
        {
          // String tokens are wrapped in double quotes after encodeCStr, so the captured
          // expression keeps them as string literals.
          str = str + $"\"{Writer.encodeCStr(l[j].Token)}\"";
        }
        else
        {
          str += l[j].Token;
        }
      }
      i = l.Count - 1;
      return str;
    }

    /// <summary>
    /// Matches the whole line or returns null. With a pattern of ReservedWord set, Identifier var,
    /// Operator = and Expression val, and tokens set x = a + 1: set matches, var captures x, =
    /// matches, and val, as the last slot, takes a+1. Then i reaches 6, the token count, so the map
    /// {var: x, val: a+1} is returned.
    /// </summary>
    public Dictionary<string, string> Eval(IList<TokenNode> codeLine)
    {
      int i = 0;

      var map = new Dictionary<string, string>();

      if (codeLine == null)
      {
        return null;
      }

      if (codeLine.Count < 1)
      {
        return null;
      }

      if (codeLine.Count < this.Tokens.Count)
      {
        return null;
      }

      map = new Dictionary<string, string>();
      int j = 0;
      int last = this.Tokens.Count - 1;
      for (j = 0; j <= last; j++)
      {
        pttToken ptkPattern = this.Tokens[j];
        // The code line ran out before the pattern did.
        if (i > codeLine.Count - 1)
        {
          return null;
        }
        string str;
        switch (ptkPattern.Type)
        {
          case typeOfpttTokens.ReservedWord:
            if (codeLine[i].Token != ptkPattern.Fixed)
            {
              return null;
            }
            break;
          case typeOfpttTokens.Identifier:
            if (codeLine[i].Type != TypeOfTokens.Identificador)
            {
              return null;
            }
            // Dictionary.Add throws if a pattern repeats a capture name.
            map.Add(ptkPattern.Fixed, codeLine[i].Token);
            break;
          case typeOfpttTokens.Definer:
            if (codeLine[i].Type != TypeOfTokens.Identificador)
            {
              return null;
            }
            if(this.defines == null)
            {
              return null;
            }
            if (!this.defines.ContainsKey(codeLine[i].Token))
            {
              // An identifier missing from defines is an error rather than a mismatch, so Eval
              // throws instead of returning null.
              throw( new Exception($"No se ha definido el identificador {codeLine[i].Token}. Use una sentencia #def previa para especificarlo"));
            }
            map.Add(ptkPattern.Fixed, this.defines[codeLine[i].Token].text);
            break;
          case typeOfpttTokens.Number:
            if (codeLine[i].Type != TypeOfTokens.Numero)
            {
              return null;
            }
            map.Add(ptkPattern.Fixed, codeLine[i].Token);
            break;
          case typeOfpttTokens.Mix:
            if (codeLine[i].Type != TypeOfTokens.Numero
              && codeLine[i].Type != TypeOfTokens.Cadena
              && codeLine[i].Type != TypeOfTokens.Identificador)
            {
              return null;
            }
            map.Add(ptkPattern.Fixed, codeLine[i].Token);
            break;
          case typeOfpttTokens.String:
            if (codeLine[i].Type != TypeOfTokens.Cadena)
            {
              return null;
            }
            map.Add(ptkPattern.Fixed, codeLine[i].Token);
            break;
          case typeOfpttTokens.Operator:
            if (codeLine[i].Token != ptkPattern.Fixed)
            {
              return null;
            }
            break;
          case typeOfpttTokens.Expression:
            // The last slot has no terminator and takes the rest of the line; otherwise the next
            // pattern token's Fixed text stops it. getExpr leaves i just before that token, so the
            // i++ below lands on it, and a terminator at the current position gives an empty
            // capture.
            if (j == this.Tokens.Count - 1)
            {
              str = this.getExpr(codeLine, "", i, out i);
            }
            else
            {
              str = this.getExpr(codeLine, this.Tokens[j + 1].Fixed, i, out i);
            }
            map.Add(ptkPattern.Fixed, str);
            break;
          default:
            break;
        }
        i++;
      }
      // Leftover code tokens mean the pattern covered only a prefix of the line, which counts as
      // no match.
      if (i < codeLine.Count)
      {
        return null;
      }
      return map;
    }

  }
}
