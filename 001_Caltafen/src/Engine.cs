using System;
using System.Collections.Generic;
namespace Caltafen
{
   /// <summary>
   /// Motor de evaluación de expresiones.
   /// </summary>
   public class Engine
   {

      /* Inner objects */
      eSolver _Core;

      /// <summary>
      /// Gets the internal Solver object. 
      /// </summary>
      /// <value>The core.</value>
      public eSolver Core
      {
         get
         {
            return _Core;
         }

      }
      /// <summary>
      /// The expresion being evaluated.
      /// </summary>
      public string Expression { get; set; }
		/// <summary>
		/// Inicializa una nueva instancia de la clase <see cref="Caltafen.Engine"/>.
		/// </summary>
      public Engine()
      {
         TokenFinLinea = "\r\n"; 
         _Core = new eSolver();
         BaseFunctions.AddTo(_Core);
      }
      /// <summary>
      /// Inicializa una nueva instancia de la clase <see cref="Caltafen.Engine"/>.
      /// </summary>
      /// <param name="varsCaseInsensitive">If set to <c>true</c> vars case insensitive.</param>
      /// <param name="functionsCaseInsensitive">If set to <c>true</c> functions case insensitive.</param>
      public Engine(bool varsCaseInsensitive, bool functionsCaseInsensitive)
      {
         TokenFinLinea = "\r\n";
         _Core = new eSolver(varsCaseInsensitive, functionsCaseInsensitive);
         BaseFunctions.AddTo(_Core);
      }

      /// <summary>
      /// Inicializa una nueva instancia de la clase <see cref="Caltafen.Engine"/>.
      /// </summary>
      /// <param name="expression">Expresion.</param>
      public Engine(string expression)
      {
         TokenFinLinea = "\r\n";
			Expression = expression;
         _Core = new eSolver();
         BaseFunctions.AddTo(_Core);
      }

		/// <summary>
		/// Inicializa una nueva instancia de la clase <see cref="Caltafen.Engine"/>.
		/// </summary>
		/// <param name="expression">Expresion.</param>
		/// <param name="varsCaseInsensitive">If set to <c>true</c> vars case insensitive.</param>
		/// <param name="functionsCaseInsensitive">If set to <c>true</c> functions case insensitive.</param>
		public Engine(string expression, bool varsCaseInsensitive, bool functionsCaseInsensitive)
      {
         TokenFinLinea = "\r\n";
         _Core = new eSolver(varsCaseInsensitive, functionsCaseInsensitive);
         BaseFunctions.AddTo(_Core);
			Expression = expression;
      }
      /// <summary>
      /// Allows the line break to be tokenized
		/// Permite que el salto de línea pueda ser tokenizado
      /// </summary>
      public bool TratarFinLineaComoToken { get; set; }
		/// <summary>
		/// Gets or sets the token fin linea.
		/// </summary>
		/// <value>The token fin linea.</value>
      public string TokenFinLinea { get; set; }
		/// <summary>
		/// Determina si se debe usar comillas dobles o simples para las cadenas.
		/// </summary>
		/// <value><c>true</c> if usar simple y doble comilla; otherwise, <c>false</c>.</value>
      public bool UsarSimpleYDobleComilla { get; set; }
		/// <summary>
		/// Identify strings like "\"hello\"" as a string "hello" with double quote mark in it. 
		/// </summary>
		/// <value><c>true</c> if usar escape estilo c; otherwise, <c>false</c>.</value>
      public bool UsarEscapeEstiloC { get; set; }
		/// <summary>
		/// Excluye los comentarios que inicial con // /**/.
		/// </summary>
		/// <value><c>true</c> if excluir comentarios tipo c; otherwise, <c>false</c>.</value>
      public bool ExcluirComentariosTipoC { get; set; }

      /// <summary>
      /// Evaluates the expression.
      /// </summary>
      /// <returns>The eval.</returns>
      public DataItem EVal()
      {
         if (this.Expression == null) return null;
         if (string.IsNullOrEmpty(this.Expression.Trim())) return null;

		 IList<TokenNode> ltokens = new Lexer(this.Expression)
		 {
			 UsarEscapeEstiloC = UsarEscapeEstiloC,
			 UsarSimpleYDobleComilla = UsarSimpleYDobleComilla,
			 ExcluirComentariosTipoC = ExcluirComentariosTipoC,
			 TratarFinLineaComoToken = TratarFinLineaComoToken,
			 TokenFinLinea = TokenFinLinea,
		 }.Tokens();

         if (ltokens == null)
         {
            throw new Exception("Falta símbolo de cierre.");
         }

         IList<ISymbol> astree;
         eGrammatic gram = new eGrammatic(ltokens);
         astree = gram.Tree();

         if (astree == null)
         {
            throw new Exception(gram.ErrorCode.ToString() + ":" + gram.ErrorMessage + "[" + (gram.Expression == null ? null : gram.Expression.ToString()) + "]");
         }

         this._Core.Tree = astree;

         return _Core.Eval();
      }
   }
}
