/*
 * Turns a token list into a tree of symbols by recursive descent. Strings, numbers and variables
 * become Symbol nodes, and a parenthesised group becomes a nested Expression. An identifier
 * followed by "(" becomes a Function whose arguments are split at commas, and adjacent operator
 * tokens that form one of ten two-character operators are merged. The read position and the
 * open-parenthesis depth are fields shared by every recursive call, so a closing parenthesis ends
 * the innermost call and returns to its caller. Failures return null, with ErrorCode telling why
 * when a code was set; Init resets position, depth and error before an instance parses again.
 */
using System;
using System.Collections.Generic;

namespace Caltafen
{
	public class eGrammatic
	{
		/*
		 * G1 - S ->(S)|SS|SOS|FS|variable|cadena|número|^
		 * G2 - F -> identificador(1|S)|identificador()
		 * G3 - 1 -> V,1|SxV
		 * G4 - V -> S
		 * Leyend: x is a prameter marker
		 */
		private const string cParentesisAbre = "(";
		private const string cParentesisCierra = ")";
		private const string cComa = ",";

		/// <summary>
		/// Input tokens; Tree reads them starting at idx.
		/// </summary>
		private IList<TokenNode> ptokens;

		/// <summary>
		/// Codes are 1-based indexes into ErrorSintaxis, and 0 means no error.
		/// </summary>
		const int ERROR_OPERADOR_INVALIDO = 1;
		const int ERROR_FALTA_PARENTESIS_CIERRA = 2;
		const int ERROR_FALTA_PARENTESIS_ABRE = 3;
		int pNumError;
		/// <summary>
		/// Current read position in ptokens, advanced by every recursive call.
		/// </summary>
		int idx;
		/// <summary>
		/// Count of open parentheses not yet closed.
		/// </summary>
		int anidacion;

		public eGrammatic()
		{
			ptokens = null;
		}
		public eGrammatic(IList<TokenNode> tokens)
		{
			ptokens = tokens;
		}

		public IList<TokenNode> Expression
		{
			set
			{
				ptokens = value;
			}
			get
			{
				return ptokens;
			}
		}

		string[] ErrorSintaxis = {
								"Error 1 - Operador no inválido",
								"Error 2 - Se esperaba paréntesis de cierre",
								"Error 3 - Paréntesis de cierre sin apertura" };


		public void Init()
		{
			idx = 0;
			anidacion = 0;
			ClearErrors();
		}

		/// <summary>
		/// Reads from idx until the tokens run out or a closing parenthesis ends this level.
		/// Returns null for a missing or empty token list.
		/// </summary>
		public IList<ISymbol> Tree()
		{
			IList<ISymbol> res = new List<ISymbol>();
			TokenNode TN = null;
			ISymbol NewNode = null;

			if (ptokens == null) return null;
			if (ptokens.Count < 1) return null;
			while (idx < ptokens.Count)
			{
				TokenNode token = ptokens[idx];

				switch (token.Type)
				{
					case TypeOfTokens.Cadena:
						NewNode = new Symbol(token.Token, TypeOfSymbols.Cadena);
						res.Add(NewNode); idx++;
						break;
					case TypeOfTokens.Numero:
						NewNode = new Symbol(token.Token, TypeOfSymbols.Numero);
						res.Add(NewNode); idx++;
						break;
					// An identifier is a call only when the very next token is the "(" operator;
					// otherwise, including at the end of input, it is a variable.
					case TypeOfTokens.Identificador:
						TN = VerSiguiente();
						if (TN != null)
						{
							if (TN.Type == TypeOfTokens.Operador && TN.Token == cParentesisAbre)
							{
								NewNode = new Function(token.Token);
								((Function)NewNode).Args = obtiene_argumentos();
								res.Add(NewNode);
								// For a call, idx is not advanced here, because the argument parse
								// consumes the name, the parenthesis and everything up to the
								// matching close.
								break; // de este sub-bloque
							}
							NewNode = new Symbol(token.Token, TypeOfSymbols.Variable);
						}
						else
						{
							NewNode = new Symbol(token.Token, TypeOfSymbols.Variable);
						}
						res.Add(NewNode); idx++;
						break;
					case TypeOfTokens.Operador:

						switch (token.Token)
						{
							// The recursive call parses the nested level, which is stored as one
							// Expression; its failure fails this level too.
							case cParentesisAbre:
								anidacion++;
								idx++;
								NewNode = new Expression();
								((Expression)NewNode).Symbols = Tree();
								if (((Expression)NewNode).Symbols == null)
								{
									return null;
								}
								res.Add(NewNode);
								break;
							case cParentesisCierra:
								// Consumes the closing parenthesis and ends this level. A level
								// with nothing in it returns null, so a bare "()" fails the parse,
								// while an empty call such as f() ends with no arguments.
								if (anidacion < 1)
								{
									pNumError = ERROR_FALTA_PARENTESIS_ABRE;
									return null;
								}
								else
								{
									anidacion--;
									idx++;
									if (res.Count < 1) return null;
									return res;
								}
							default:
								// Two adjacent operator tokens whose text joins into one of the
								// listed pairs become one symbol and are both consumed, so "+"
								// then "=" gives "+=". Any other pair, such as "+" then "(",
								// leaves the first as a single operator.
								TN = VerSiguiente();
								if (TN != null)
								{
									if (TN.Type == TypeOfTokens.Operador)
									{
										if (token.Token + TN.Token == "++")
										{
											NewNode = new Symbol("++", TypeOfSymbols.Operador);
											idx++;
										}
										else if (token.Token + TN.Token == "--")
										{
											NewNode = new Symbol("--", TypeOfSymbols.Operador);
											idx++;
										}
										else if (token.Token + TN.Token == "+=")
										{
											NewNode = new Symbol("+=", TypeOfSymbols.Operador);
											idx++;
										}
										else if (token.Token + TN.Token == "-=")
										{
											NewNode = new Symbol("-=", TypeOfSymbols.Operador);
											idx++;
										}
										else if (token.Token + TN.Token == ">=")
										{
											NewNode = new Symbol(">=", TypeOfSymbols.Operador);
											idx++;
										}
										else if (token.Token + TN.Token == "<=")
										{
											NewNode = new Symbol("<=", TypeOfSymbols.Operador);
											idx++;
										}
										else if (token.Token + TN.Token == "==")
										{
											NewNode = new Symbol("==", TypeOfSymbols.Operador);
											idx++;
										}
										else if (token.Token + TN.Token == "!=")
										{
											NewNode = new Symbol("!=", TypeOfSymbols.Operador);
											idx++;
										}
										else if (token.Token + TN.Token == "&&")
										{
											NewNode = new Symbol("&&", TypeOfSymbols.Operador);
											idx++;
										}
										else if (token.Token + TN.Token == "||")
										{
											NewNode = new Symbol("||", TypeOfSymbols.Operador);
											idx++;
										}
										else
										{
											NewNode = new Symbol(token.Token, TypeOfSymbols.Operador);
										}
									}
									else
									{
										NewNode = new Symbol(token.Token, TypeOfSymbols.Operador);
									}
								}
								else
								{
									NewNode = new Symbol(token.Token, TypeOfSymbols.Operador);
								}
								res.Add(NewNode);
								idx++;
								break;
						}

						break;
				} // switch (token.Type)
			} // while
			// Running out of tokens with a parenthesis still open fails with the missing-close
			// error.
			if (anidacion > 0)
			{
				pNumError = ERROR_FALTA_PARENTESIS_CIERRA;
				return null;
			}
			return res;
		}

		/// <summary>
		/// Skips the function name and its "(", parses up to the matching ")", and splits the flat
		/// result at top-level commas. Example: f(a, b+1) gives two arguments, [a] and [b + 1].
		/// Commas inside nested parentheses stay in their nested Expression and do not split.
		/// </summary>
		private IList<ISymbol> obtiene_argumentos()
		{
			// idx apunta a un identificador de funcion
			IList<ISymbol> nod = null;
			IList<ISymbol> args = new List<ISymbol>();
			idx = idx + 2; // apuntar al argumento.
			anidacion++;

			nod = Tree();
			if (nod != null)
			{
				if (nod.Count < 1)
				{
					return args;
				}
				ISymbol arg = new Expression();
				foreach (ISymbol sym in nod)
				{
					if (sym.Type == TypeOfSymbols.Operador && sym.SymbolString == cComa)
					{
						args.Add(arg);
						arg = new Expression();
					}
					else
					{
						((Expression)arg).Symbols.Add(sym);
					}
				}
				args.Add(arg);
			}
			return args;
		}


		/// <summary>
		/// Returns the token after the current one, or null at the end.
		/// </summary>
		TokenNode VerSiguiente()
		{
			if (ptokens == null) return null;
			if (idx + 1 > ptokens.Count - 1)
			{
				return null;
			}
			return ptokens[idx + 1];
		}

		/// <summary>
		/// Returns the current token, or null past the end.
		/// </summary>
		TokenNode Token()
		{
			if (ptokens == null) return null;
			if (idx > ptokens.Count - 1)
			{
				return null;
			}
			return ptokens[idx];
		}
		/// <summary>
		/// Returns the current token's text, or "" when there are no tokens or idx is out of range.
		/// </summary>
		public string TokenString
		{
			get
			{
				if (ptokens == null)
				{
					return "";
				}
				if (idx >= 0 && idx < ptokens.Count)
				{
					return ptokens[idx].Token;
				}

				return "";
			}
		}
		public void ClearErrors()
		{
			pNumError = 0;
		}

		public int ErrorCode
		{
			get { return pNumError; }
		}
		/// <summary>
		/// Empty when no error code is set; otherwise the message at the code minus one.
		/// </summary>
		public string ErrorMessage
		{
			get
			{
				/* No error */
				if (pNumError < 1)
				{
					return "";
				}
				else
				{
					/* there is an error */
					return ErrorSintaxis[pNumError - 1];
				}
			}
		}
	}
}
