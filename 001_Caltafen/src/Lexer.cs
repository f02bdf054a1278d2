using System;
using System.Collections.Generic;

namespace Caltafen
{
  #region CLASE LEXER

  /// <summary>
  /// Implementa un analizador lexico para procesar expresiones matemáticas y de cualquier otro tipo
  /// Agrega identificadores, constantes numéricas, operadores y paréntesis a una lista de Tokens
  /// Incluye la validación del alfabeto que se considera válido
  /// </summary>
  public class Lexer
  {
    #region Declaraciones internas

    /// <summary>
    /// Error codes are one-based so that ErrorSintaxis[code - 1] gives the message; zero means no
    /// error.
    /// </summary>
    private const int ERROR_CARACTER_INVALIDO = 1;
    private const int ERROR_CADENA_SIN_TERMINAR = 2;
    private const int ERROR_SECUENCIA_ESCAPE_INVALIDA = 3;
    private int pNumError = 0;
    private const char cComillaSimple = '\'';
    private const char cComilla = '\"';
    /// <summary>
    /// Read position into sExpresion; it is shared by every scanning helper and is left on the
    /// failing character when Tokens() returns null.
    /// </summary>
    private int idx;

    /// <summary>
    /// Si es verdadero, trata al fin de la línea como un Token.
    /// Si es falso, los descarta
    /// </summary>
    public bool TratarFinLineaComoToken { get; set; }
    /// <summary>
    /// Only lengths 1 and 2 are recognised by EsEOL; any other length never matches there.
    /// </summary>
    public string TokenFinLinea { get; set; }
    public bool UsarSimpleYDobleComilla { get; set; }
    public bool UsarEscapeEstiloC { get; set; }
    public bool ExcluirComentariosTipoC { get; set; }

    private void Init()
    {
      TokenFinLinea = "\r\n";
      // Init must run before cAlfabeto is read, so both constructors call it first; control
      // characters are not in the alphabet because blanks are skipped before the alphabet check.
      cAlfabeto = cOperadores + cLetras + cNumeros + cPunto + "\"'";
    }

    /// <summary>
    /// Alfabeto que el Analizador lexico considera válido en la expresión
    /// </summary>
    public string Alfabeto
    {
      get
      {
        return cAlfabeto;
      }
      set
      {
        cAlfabeto = value;
      }
    }

    private string[] ErrorSintaxis = new string[] { "Error 1 - Caracter inválido, no forma parte del alfabeto o está fuera de una constante de cadena",
                                                    "Error 2 - Cadena sin terminar, falta delimitador",
                                                    "Error 3 - Secuencia de escape inválida en cadena"};
    private string cOperadores = "+-*/()=<>,;![]#$%&~^{}:|";
    private string cLetras = "ABCDEFGHIJKLMNOPQRSTUVWXYZabcdefghijklmnopqrstuvwxyz_@";
    private string cNumeros = "0123456789";
    private char cPunto = '.';
    private char cBlanco = ' ';
    private char cMenos = '-';
    private string cAlfabeto = "";

    /// <summary>
    /// Expresión a analizar
    /// </summary>
    private string sExpresion = "";

    #endregion Declaraciones internas

    #region Constructor, Propiedades y Métodos públicos

    /// <summary>
    /// Crea instancia de Lexer
    /// </summary>
    public Lexer()
    {
      Init();
      sExpresion = "";
    }

    public Lexer(string expr)
    {
      Init();
      sExpresion = expr;
    }

    /// <summary>
    /// Expresión a analizar
    /// </summary>
    public string Expression
    {
      get
      {
        return sExpresion;
      }
      set
      {
        sExpresion = value;
      }
    }

    /// <summary>
    /// Reinicia el código de error a cero 
    /// </summary>
    public void ClearErrors()
    {
      pNumError = 0;
    }

    /// <summary>
    /// Código de error asociado a la excepción de Tokens()
    /// </summary>
    public int ErrorCode
    {
      get
      {
        return pNumError;
      }
    }

    /// <summary>
    /// En caso de error, Retorna la posición del caracter erroneo en la cadena
    /// </summary>
    public int CharIndex
    {
      get
      {
        return idx;
      }
    }

    /// <summary>
    /// Retorna la descripción del error ocurrido
    /// </summary>
    public string ErrorMessage
    {
      get
      {
        if (pNumError < 1)
          return "";

        return ErrorSintaxis[pNumError - 1];
      }
    }

    /// <summary>
    /// Convierte la expresion en una lista de Tokens
    /// Si encuentra un Token invalido, retorna null y un código de error que se obtiene en ErrorCode
    /// </summary>
    public IList<TokenNode> Tokens()
    {
      // Returns null on any error; callers must check ErrorCode instead of treating null as an
      // empty list.
      IList<TokenNode> ltokens = new List<TokenNode> ();
      char c = '\0';
      TokenNode tk = null;

      ClearErrors();
      idx = 0;
      c = Caracter();
      while (c != '\0')
      {
        if (this.TratarFinLineaComoToken)
        {
          if (c == '\r' || c == '\n')
          {
            // A CRLF pair yields one end-of-line token: the extra idx++ swallows the LF, and the
            // token Position is the LF index. A lone CR or LF also gives one token.
            if (c == '\r' && this.Ver_Siguiente(false) == '\n')
            {
              idx++;
            }
            tk = new TokenNode(this.TokenFinLinea, TypeOfTokens.Operador);
            tk.Position = this.idx;
            ltokens.Add(tk);
            idx++;
            c = Caracter();
            continue;
          }
        }
        // EsBlanco treats every char up to space as blank, so tabs and line breaks are skipped
        // here unless handled above.
        if (EsBlanco(c))
        {
          idx++;
        }
        else
        {
          if (cAlfabeto.IndexOf(c) < 0)
          {
            //Si el caracter no forma parte del Alfabeto reconocido,
            //lo trata como un caracter invalido y sale con código de error (1)
            pNumError = ERROR_CARACTER_INVALIDO;
            return null;

          }
          else if (cLetras.IndexOf(c) >= 0)
          {
            //Extrae Identificadores (constituidos por caracteres del alfabeto)
            tk = Token_Identificador();
            if (tk == null)
            {
              return null;
            }
            ltokens.Add(tk);
          }
          else if (cNumeros.IndexOf(c) >= 0 || c == cPunto)
          {
            //Extrae constantes numéricas, admite el formato nn.nnn
            tk = Token_Numero();
            if (tk == null)
            {
              return null;
            }
            ltokens.Add(tk);
          }
          else if (EsNumeroNegativo(c, tk) && (cNumeros + cPunto).IndexOf(Ver_Siguiente(true)) >= 0)
          {
            tk = Token_Numero();
            if (tk == null)
            {
              return null;
            }
            ltokens.Add(tk);
          }
          else if (cOperadores.IndexOf(c) >= 0)
          {
            //Extrae los operadores y los agrega con el TokenType indicado
            //los paréntesis si se consideran como tokens
            if (this.ExcluirComentariosTipoC && c == '/')
            {
              if (Ver_Siguiente(false) == '/' || Ver_Siguiente(false) == '*')
              {
                int pos = this.idx;
                // The peek must happen before ExcluirComentario moves idx past the two opening
                // characters.
                int count = ExcluirComentario(Ver_Siguiente(false) == '*');
                if (this.TratarFinLineaComoToken)
                {
                  // One end-of-line token per line break inside the comment keeps later line
                  // counts in step; positions are numbered consecutively from the comment start,
                  // not at the real breaks.
                  for (int i = 1; i <= count; i++)
                  {
                    var ptk = new TokenNode(this.TokenFinLinea, TypeOfTokens.Operador);
                    ptk.Position = pos + i - 1;
                    ltokens.Add(ptk);
                  }
                }
                // ExcluirComentario has already advanced idx, so the loop restarts without the
                // usual increment.
                c = Caracter();
                continue;
              }
            }
            tk = new TokenNode(c.ToString(), TypeOfTokens.Operador);
            tk.Position = idx;
            ltokens.Add(tk);
            idx++;
          }
          else if (c == cComilla || (this.UsarSimpleYDobleComilla && c == cComillaSimple))
          {
            tk = Token_Cadena(this.UsarSimpleYDobleComilla && c == cComillaSimple);
            if (tk == null)
            {
              return null;
            }
            ltokens.Add(tk);
          }
        }

        c = Caracter();
      }

      return ltokens;
    }

    private bool EsEOL()
    {
      if (this.sExpresion == null) {
        return false;
      }
      if (this.idx > this.sExpresion.Length - 1) {
        return false;
      }
      switch (this.TokenFinLinea.Length)
      {
        case 1:
          if (this.sExpresion[idx] == this.TokenFinLinea[0]) {
            return true;
          }
          break;

        case 2:
          if (this.idx > this.sExpresion.Length - 2)
          {
            return false;
          }
          if (this.sExpresion[idx] == this.TokenFinLinea[0]
            && this.sExpresion[idx + 1] == this.TokenFinLinea[1])
          {
            return true;
          }
          break;

      }
      return false;

    }

    private int ExcluirComentario(bool multiline)
    {
      int count = 0;
      this.idx++;
      this.idx++;

      // Caracter(true) exposes CR and LF even when line breaks are not tokens, so a line comment
      // can stop at them.
      for (char c = this.Caracter(true); c != '\0'; c = this.Caracter(true))
      {

        if (multiline && c == '*' && this.Ver_Siguiente(false) == '/')
        {
          this.idx += 2;
          break;
        }
        if (!multiline && (c == '\r' || c == '\n'))
        {
          break;
        }
        // With a two-character TokenFinLinea, a CRLF counts once because EsEOL needs both chars
        // together.
        if (this.EsEOL())
        {
          count++;
        }
        this.idx++;
      }

      return count;
    }

    /// <summary>
    /// Position is the index of the opening quote; the token text excludes both quotes.
    /// </summary>
    private TokenNode Token_Cadena(bool useSimpleQuote)
    {
      //Inicializa variables
      string temp = "";
      char c = '\0';

      //Extrae una cadena de caracteres insertada con comillas dobles (no omite las insertadas con comillas simples)
      char charquote = cComilla;
      int pos = this.idx;
      if (useSimpleQuote)
      {
        charquote = cComillaSimple;
      }
      idx++;
      c = Caracter();
      while (c != charquote && c != '\0')
      {
        if (c == '\\' && this.UsarEscapeEstiloC)
        {
          // ReplaceEscape leaves idx on the escaped character, and the idx++ below steps past it.
          // Blanks after the backslash are skipped by the peek, and "\0" yields a NUL char with no
          // error set, so it is kept.
          c = ReplaceEscape();
          if (c == '\0' && this.pNumError > 0)
          {
            return null;
          }
        }
        temp += c;
        idx++;
        c = Caracter();
      }

      if (c != charquote)
      {
        //Cadena sin delimitador final, retorna null y código de error (2)
        pNumError = ERROR_CADENA_SIN_TERMINAR;
        return null;
      }

      idx++;


      return new TokenNode(temp, TypeOfTokens.Cadena)
      {
        Position = pos
      };
      
    }

    /// <summary>
    /// Because Ver_Siguiente(true) skips blanks, "\ n" is read as a newline escape, but idx moves
    /// by only one, so the char appended is followed by rescanning the skipped blanks.
    /// </summary>
    private char ReplaceEscape()
    {
      char res;
      switch (Ver_Siguiente(true))
      {
        case 'n':
          res = '\n';
          break;
        case 't':
          res = '\t';
          break;
        case 'v':
          res = '\v';
          break;
        case 'b':
          res = '\b';
          break;
        case 'r':
          res = '\r';
          break;
        case 'f':
          res = '\f';
          break;
        case 'a':
          res = '\a';
          break;
        case '\\':
          res = '\\';
          break;
        case '\'':
          res = '\'';
          break;
        case '\"':
          res = '\"';
          break;
        case '0':
          res = '\0';
          break;
        default:
          pNumError = ERROR_SECUENCIA_ESCAPE_INVALIDA;
          return '\0';
      }
      this.idx++;
      return res;
    }

    private TokenNode Token_Identificador()
    {
      //Inicializa variables
      string temp = "";
      char c = '\0';
      int pos = idx;

      //Extrae una cadena de caracteres del alfabeto con formato de Identificador
      c = Caracter();
      // Digits and dots are allowed after the first letter, so "a.b1" is one identifier.
      while (cNumeros.IndexOf(c) >= 0 || (c == cPunto) || cLetras.IndexOf(c) >= 0)
      {
        temp += c;
        idx++;
        c = Caracter();
      }

      return new TokenNode(temp, TypeOfTokens.Identificador)
      {
        Position = pos
      };
      
    }

    private bool EsNumeroNegativo(char c, TokenNode tk)
    {
      if (c != cMenos)
      {
        return false;
      }
      if (tk == null)
      {
        return true;
      }
      if (tk.Type == TypeOfTokens.Operador && tk.Token != ")")
      {
        return true;
      }
      return false;
    }

    /// <summary>
    /// A leading minus may be separated from the digits by blanks; "- 3" yields the token "-3".
    /// </summary>
    private TokenNode Token_Numero()
    {
      //Inicializa variables
      string temp = "";
      char c = '\0';
      bool hayPunto = false;
      int pos = this.idx;


      //Extrae una cadena de numeros del alfabeto o con formato nn.nnn
      c = Caracter();
      if (c == cMenos)
      {
        temp += c;
        idx++;
        while (this.idx <= this.sExpresion.Length - 1)
        {
          if (!EsBlanco(this.sExpresion[this.idx]))
          {
            c = Caracter();
            break;
          }
          this.idx++;
        }
      }

      while (cNumeros.IndexOf(c) >= 0 || c == cPunto)
      {
        temp += c;
        // The second dot is appended before the error, and idx is left on it for CharIndex.
        if (hayPunto && c == cPunto)
        {
          //Constante numérica mal formada, sale con código de error (1)
          pNumError = ERROR_CARACTER_INVALIDO;
          return null;
        }

        if (c == cPunto)
        {
          hayPunto = true;
        }

        idx++;
        c = Caracter();
      }

      return new TokenNode(temp, TypeOfTokens.Numero)
      {
        Position = pos
      };
      
    }

    #endregion Constructor, Propiedades y Métodos públicos

    #region Métodos privados

    /// <summary>
    /// Reinicia el indice del puntero a la posición inicial
    /// </summary>
    private void irAlPrincipio()
    {
      idx = 0;
    }

    /// <summary>
    /// Retorna verdader si el caracter dado es un espacio en blanco o menor
    /// </summary>
    private bool EsBlanco(char c)
    {
      // Every control character, including tab, CR and LF, counts as blank.
      if (c <= ' ')
      {
        return true;
      }
      return false;
    }

    /// <summary>
    /// Extrae el siguiente caracter de la expresión e incrementa el puntero al caracter siguiente
    /// </summary>
    private char sig_caracter()
    {
      if (this.sExpresion == null)
      {
        return '\0';
      }
      if (this.idx + 1 > this.sExpresion.Length - 1)
      {
        return '\0';
      }
      idx++;
      return this.sExpresion[this.idx - 1];
    }

    /// <summary>
    /// Devuelve el siguiente caracter de la expresión sin modificar el puntero
    /// </summary>
    private char Ver_Siguiente(bool flg)
    {
      if (this.sExpresion == null)
      {
        return '\0';
      }
      if (this.idx + 1 > this.sExpresion.Length - 1)
      {
        return '\0';
      }
      if (flg)
      {
        for (int i = this.idx + 1; i <= this.sExpresion.Length - 1; i++)
        {
          if (!EsBlanco(this.sExpresion[i]))
          {
            return this.sExpresion[i];
          }
        }
      }
      else
      {
        if (EsBlanco(this.sExpresion[this.idx + 1]))
        {
          if (this.TratarFinLineaComoToken)
          {
            if (this.sExpresion[this.idx + 1] == '\r' || this.sExpresion[this.idx + 1] == '\n')
            {
              return this.sExpresion[this.idx + 1];
            }
          }
          return this.cBlanco;
        }
        else
        {
          return this.sExpresion[this.idx + 1];
        }
      }
      return '\0';
    }

    /// <summary>
    /// Extrae el caracter actual y lo retorna sin modificar el puntero
    /// </summary>
    private char Caracter(bool flinea = false)
    {
      if (sExpresion == null)
      {
        return '\0';
      }

      if (this.idx > this.sExpresion.Length - 1)
      {
        return '\0';
      }

      if (EsBlanco(this.sExpresion[this.idx]))
      {
        if (TratarFinLineaComoToken | flinea)
        {
          if (this.sExpresion[this.idx] == '\r' || this.sExpresion[this.idx] == '\n')
          {
            return this.sExpresion[this.idx];
          }
        }
        return this.cBlanco;
      }
      else
      {
        return this.sExpresion[this.idx];
      }
    }

    #endregion Métodos privados
  }

  #endregion CLASE LEXER
}
