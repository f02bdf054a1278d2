/*
 * Evaluates a flat infix list of symbols, operands alternating with operators, into a DataItem.
 * Operands are string and number literals, variables read through getVar, nested Expression lists
 * evaluated on their own, and Function calls run by execFunc. operacion then combines them by
 * operator priority: a higher index in prioridades binds tighter, and equal priorities fold left
 * to right. Variables sit in tableVars and function delegates in tableFunc, and the OnGetVar and
 * OnGetFunction events let a host supply or veto values before those tables are used. Most
 * failures come back as an error DataItem, but handler vetoes, a missing right operand and
 * unreadable numbers throw.
 */
using System;
using System.Collections.Generic;

namespace Caltafen
{
    public class eSolver
    {
        /// <summary>
        /// The group index is the priority: * and / give 4, + and - give 3, comparisons 2,
        /// &amp;&amp; and || 1, and the assignment forms 0. prioridadop also gives 0 for any string
        /// not listed.
        /// </summary>
        string[] prioridades = { "=,+=,-=", "&&,||", "==,!=,>=,<=,<,>", "+,-", "*,/" };
        /// <summary>
        /// Case-sensitive by default; the two-flag constructors can swap in a case-insensitive
        /// table.
        /// </summary>
        IDictionary<string, DataItem> tableVars = new Dictionary<string, DataItem>();
        /// <summary>
        /// Function names ignore case by default.
        /// </summary>
        IDictionary<string, Delegate> tableFunc = new Dictionary<string, Delegate>(StringComparer.OrdinalIgnoreCase);
        /// <summary>
        /// The token list that Eval walks; it stays null until it is set through a constructor or
        /// Tree.
        /// </summary>
        IList<ISymbol> parbol;
        // Priority of the operator that started the current recursive call of pEval.
        int pisoRec = -1;

        /// <summary>
        /// Both expose the live tables, so entries added through them are seen directly by getVar
        /// and execFunc.
        /// </summary>
        public IDictionary<string, DataItem> Vars { get { return tableVars; } }
        public IDictionary<string, Delegate> Functions { get { return tableFunc; } }

        public eSolver()
        {
            parbol = null;
        }

        public eSolver(IList<ISymbol> arbol)
        {
            parbol = arbol;
        }

        /// <summary>
        /// A true flag replaces the variable or function table with an OrdinalIgnoreCase one; a
        /// false flag keeps the default declared on the field.
        /// </summary>
        public eSolver(bool varsCaseInsensitive, bool functionsCaseInsensitive)
        {
            if (varsCaseInsensitive)
            {
                this.tableVars = new Dictionary<string, DataItem>(StringComparer.OrdinalIgnoreCase);
            }
            if (functionsCaseInsensitive)
            {
                this.tableFunc = new Dictionary<string, Delegate>(StringComparer.OrdinalIgnoreCase);
            }
            this.parbol = null;
        }

        public eSolver(IList<ISymbol> arbol, bool varsCaseInsensitive, bool functionsCaseInsensitive)
        {
            if (varsCaseInsensitive)
            {
                this.tableVars = new Dictionary<string, DataItem>(StringComparer.OrdinalIgnoreCase);
            }
            if (functionsCaseInsensitive)
            {
                this.tableFunc = new Dictionary<string, Delegate>(StringComparer.OrdinalIgnoreCase);
            }
            this.parbol = arbol;
        }


        public IList<ISymbol> Tree
        {
            get { return parbol; }
            set { parbol = value; }
        }

        /// <summary>
        /// Starts at index 0 outside any recursion. An empty tree returns null rather than a
        /// DataItem, because the loop in pEval never runs.
        /// </summary>
        public DataItem Eval()
        {
            int i = 0;
            return pEval(parbol, ref i, false);
        }

        /// <summary>
        /// An existing variable's DataItem is changed in place, so an item already returned by
        /// getVar sees the new value; a new name gets a fresh item. Any exception, such as one from
        /// a null id, becomes a false return.
        /// </summary>
        public bool setStringVar(string id, string data)
        {
            try
            {
                if (tableVars.ContainsKey(id))
                {
                    tableVars[id].StringValue = data;
                }
                else
                {
                    DataItem d = new DataItem();
                    d.StringValue = data;
                    tableVars.Add(id, d);
                }
                return true;
            }
            catch (Exception)
            {
                return false;
            }
        }

        /// <summary>
        /// Follows the same in-place update rule as setStringVar, but stores a decimal.
        /// </summary>
        public bool setNumericVar(string id, decimal data)
        {
            try
            {
                if (tableVars.ContainsKey(id))
                {
                    tableVars[id].NumericValue = data;
                }
                else
                {
                    DataItem d = new DataItem();
                    d.NumericValue = data;
                    tableVars.Add(id, d);
                }
                return true;
            }
            catch (Exception)
            {
                return false;
            }
        }

        /// <summary>
        /// Follows the same rule as setStringVar, but marks the item Null, which operacion rejects
        /// in every operation.
        /// </summary>
        public bool setNullVar(string id)
        {
            try
            {
                if (tableVars.ContainsKey(id))
                {
                    tableVars[id].Null();
                }
                else
                {
                    DataItem d = new DataItem();
                    d.Null();
                    tableVars.Add(id, d);
                }
                return true;
            }
            catch (Exception)
            {
                return false;
            }
        }


        /// <summary>
        /// OnGetVar fires on every variable read, whether the variable is defined or not.
        /// OnGetFunction fires on every function call, after its arguments have been evaluated.
        /// </summary>
        public event EventHandler<EventGetVar> OnGetVar;
        public event EventHandler<EventGetFunction> OnGetFunction;

        /// <summary>
        /// A defined name returns the stored DataItem itself, so a handler or caller that changes
        /// it changes the table. An undefined name yields numeric 0 flagged IsUndefined, and a
        /// handler may replace VarValue with another item.
        /// </summary>
        public DataItem getVar(string id)
        {
            EventGetVar args = new EventGetVar();
            args.VarName = id;

            if (tableVars.ContainsKey(id))
            {
                args.VarValue = tableVars[id];
            }
            else
            {
                DataItem d = new DataItem();
                d.NumericValue = 0M;
                args.VarValue = d;
                args.IsUndefined = true;
            }

            if (OnGetVar != null)
            {
                OnGetVar(this, args);
            }

            // A handler can veto any read, defined or not, and the veto surfaces as an exception
            // rather than an error item.
            if (args.RiseError)
            {
                throw new Exception(args.ErrorMessage);
            }
            return args.VarValue;
        }

        /// <summary>
        /// Adds a delegate or replaces the one stored under the name. It is later called through
        /// DynamicInvoke with each argument as decimal, string or null, so its parameter count and
        /// types must fit the call site.
        /// </summary>
        public bool RegisterFunction(string id, Delegate func)
        {
            try
            {
                if (tableFunc.ContainsKey(id))
                {
                    tableFunc[id] = func;
                }
                else
                {
                    tableFunc.Add(id, func);
                }
                return true;
            }
            catch (Exception)
            {
                return false;
            }
        }

        /// <summary>
        /// Returns false when no function is registered under the name.
        /// </summary>
        public bool UnregisterFunction(string id)
        {
            try
            {
                if (tableFunc.ContainsKey(id))
                {
                    tableFunc.Remove(id);
                }
                else
                {
                    return false;
                }
                return true;
            }
            catch (Exception)
            {
                return false;
            }
        }

        /// <summary>
        /// Runs one call. It evaluates the arguments, offers the call to OnGetFunction, and only if
        /// no handler marks it Done does it invoke the registered delegate and wrap the result in a
        /// DataItem.
        /// </summary>
        private DataItem execFunc(Function F)
        {
            DataItem result = new DataItem();
            object[] parametros = null;
            int idxArg = 0;
            object ret = null;
            EventGetFunction arg = new EventGetFunction();

            // Arguments are evaluated left to right before any handler runs, so their side
            // effects, such as nested calls and OnGetVar events, happen even when the handler
            // answers the call. The first error argument is returned unchanged.
            if (F.Args.Count > 0)
            {
                parametros = new object[F.Args.Count];
                foreach (var exp in F.Args)
                {
                    DataItem pExp = asignar(exp);
                    if (pExp.IsError)
                    {
                        return pExp;
                    }

                    if (pExp.Type == DataTypes.Numeric)
                    {
                        parametros[idxArg] = pExp.NumericValue;
                    }
                    else if (pExp.Type == DataTypes.String)
                    {
                        parametros[idxArg] = pExp.StringValue;
                    }
                    else if (pExp.Type == DataTypes.Null)
                    {
                        parametros[idxArg] = null;
                    }
                    else
                    {
                        result.Error("Valor no válido");
                        return result;
                    }
                    idxArg++;
                }
            }

            // The handler sees Id and the converted arguments. Setting Done makes ReturnValue the
            // result and skips the delegate table entirely, while RiseError throws.
            if (OnGetFunction != null)
            {
                arg.FuncName = F.Id;
                if (parametros != null)
                {
                    arg.Parameters.AddRange(parametros);
                }

                OnGetFunction(this, arg);
                if (arg.RiseError)
                {
                    throw new Exception(arg.ErrorMessage);
                }

            }

            // With no handler attached, Done stays false and the table is used.
            if (!arg.Done)
            {
                if (!tableFunc.ContainsKey(F.Id))
                {
                    result.Error("Función: " + F.Id + " no reconocida o no registrada");
                    return result;
                }

                // A call without arguments passes null as the argument array.
                ret = tableFunc[F.Id].DynamicInvoke(parametros);
                if (ret == null)
                {
                    result.Null();
                }
                else if (ret is string)
                {
                    result.StringValue = (string)ret;
                }
                else
                {
                    // Anything other than null or string is unboxed as decimal, so a delegate that
                    // returns, for example, int or double makes this cast throw
                    // InvalidCastException out of Eval.
                    result.NumericValue = (decimal)ret;
                }
                return result;
            }
            else
            {
                return arg.ReturnValue;
            }
        }


        /// <summary>
        /// Turns one operand symbol into a DataItem. An operator found where an operand belongs
        /// falls to the default case and yields an error item.
        /// </summary>
        private DataItem asignar(ISymbol S)
        {
            DataItem result = null;
            int i = 0;

            switch (S.Type)
            {
                case TypeOfSymbols.Cadena:
                    result = new DataItem();
                    result.StringValue = ((Symbol)S).SymbolString;
                    break;

                case TypeOfSymbols.Numero:
                    result = new DataItem();
                    // decimal.Parse uses the current culture's number format, and text it cannot
                    // read throws instead of producing an error item.
                    result.NumericValue = decimal.Parse(((Symbol)S).SymbolString);
                    break;

                case TypeOfSymbols.Variable:
                    result = getVar(((Symbol)S).SymbolString);
                    break;

                case TypeOfSymbols.Funcion:
                    result = execFunc((Function)S);
                    break;

                case TypeOfSymbols.Expresion:
                    // A fresh index of 0 evaluates the nested list completely with rec false, so
                    // outer priorities and pisoRec play no part inside it. For example, an
                    // Expression holding 1 + 2 followed by * 3 gives 9.
                    result = pEval(((Expression)S).Symbols, ref i, false);
                    break;

                default:
                    result = new DataItem();
                    result.Error("Símbolo inválido");
                    break;
            }

            return result;
        }

        /// <summary>
        /// Scans the groups in order and returns the first one that contains op exactly. For
        /// example, == gives 2 and &amp;&amp; gives 1.
        /// </summary>
        private int prioridadop(string op)
        {
            for (int i = 0; i < prioridades.Length; i++)
            {
                foreach (string s in prioridades[i].Split(','))
                {
                    if (s == op)
                    {
                        return i;
                    }
                }
            }
            return 0;
        }



        /// <summary>
        /// idx is shared with recursive calls so that a nested call consumes the tokens it
        /// evaluates. When the next operator binds tighter (prioridadSiguiente &gt; prioridad), the
        /// right-hand side is evaluated recursively first. Example: 2 + 3 * 4 recurses at 3, gives
        /// 12, then 14. With rec set, meeting an operator that binds no tighter than the caller's
        /// ends the nested call so the caller can continue.
        /// </summary>
        private DataItem pEval(IList<ISymbol> E, ref int idx, bool rec)
        {
            // ar holds the running result. While it is null the loop reads a left operand;
            // otherwise it reuses ar, so a chain of operations folds into it.
            DataItem izq = null, der = null, ar = null;
            int prioridad, prioridadSiguiente;
            Symbol sm = new Symbol();

            // At the top of the loop, idx points at an operand on the first pass and at an
            // operator on later passes.
            while (idx <= E.Count - 1)
            {
                if (ar == null)
                {
                    izq = asignar(E[idx]);
                    if (izq.IsError)
                    {
                        return izq;
                    }
                    idx = idx + 1;
                }
                else
                {
                    izq = ar;
                }
                // A list holding a single operand, such as [5], returns that value here.
                if (idx > E.Count - 1)
                {
                    return izq;
                }

                // Two operands in a row give an error item.
                if (E[idx].Type != TypeOfSymbols.Operador)
                {
                    izq = new DataItem();
                    izq.Error("Se esperaba un operador");
                    return izq;
                }
                sm = (Symbol)E[idx];
                prioridad = prioridadop(sm.SymbolString);
                idx = idx + 1;
                // Lookahead: E[idx] is now the right operand, and E[idx + 1], if present, is the
                // operator after it.
                if (idx + 1 <= E.Count - 1)
                {
                    prioridadSiguiente = prioridadop(((Symbol)E[idx + 1]).SymbolString);
                    // Only a strictly tighter next operator triggers recursion, so equal
                    // priorities associate left: 8 - 3 - 2 gives 3, not 7.
                    if (prioridadSiguiente > prioridad)
                    {
                        // pisoRec is a single field shared by every nesting level, so it is saved
                        // and restored around the nested call, which reads it to decide when to
                        // stop.
                        int piso = pisoRec;
                        pisoRec = prioridad;
                        der = pEval(E, ref idx, true);
                        pisoRec = piso;
                    }
                    else
                    {
                        // No tighter operator follows, so the right operand is taken directly.
                        der = asignar(E[idx]);
                    }
                }
                else
                {
                    // The operator is the last symbol; this throws instead of returning an error
                    // item.
                    if (idx > E.Count - 1)
                    {
                        throw new Exception("Falta una expresión a la derecha del operador '" + sm.SymbolString + "'");
                    }
                    else
                    {
                        der = asignar(E[idx]);
                    }
                }
                // Errors from operacion, such as mismatched types or division by zero, stop
                // evaluation and are returned upward.
                ar = operacion(izq, der, sm);
                if (ar.IsError)
                {
                    return ar;
                }
                // Inside a recursive call, a next operator that binds no tighter than the
                // caller's means this call must return after applying the current operator,
                // leaving idx on the right operand. The caller's idx + 1 then moves past it.
                if (rec && idx + 1 <= E.Count - 1 && prioridadop(((Symbol)E[idx + 1]).SymbolString) <= pisoRec)
                {
                    break;
                }
                // Steps past the right operand so that idx lands on the next operator. Trace of 1
                // + 2 * 3 - 4: the nested call computes 6 and breaks at -, the outer call adds 1
                // to get 7, this step moves to -, and the next pass gives 3.
                idx = idx + 1;
            }

            return ar;
        }

        /// <summary>
        /// Applies one operator to two items that are already evaluated. Every failure inside,
        /// including an error carried by either operand, a type mismatch, and DivideByZeroException
        /// or OverflowException from decimal arithmetic, is caught and returned as an error item
        /// holding the message.
        /// </summary>
        private DataItem operacion(DataItem izq, DataItem der, Symbol op)
        {
            DataItem res = new DataItem();
            try
            {
                if (izq.IsError)
                {
                    throw new Exception(izq.Message);
                }

                if (der.IsError)
                {
                    throw new Exception(der.Message);
                }

                // There are no conversions: a number plus a string is an error, and Null against a
                // number is a mismatch too.
                if (izq.Type != der.Type)
                {
                    throw new Exception("Tipos no coinciden");
                }

                switch (izq.Type)
                {
                    // Comparisons and logic yield numeric 1 or 0, and any non-zero value counts as
                    // true, so 2 && -1 gives 1.
                    case DataTypes.Numeric:
                        switch (op.SymbolString)
                        {
                            case "+":
                                res.NumericValue = izq.NumericValue + der.NumericValue;
                                break;
                            case "-":
                                res.NumericValue = izq.NumericValue - der.NumericValue;
                                break;
                            case "*":
                                res.NumericValue = izq.NumericValue * der.NumericValue;
                                break;
                            case "/":
                                res.NumericValue = izq.NumericValue / der.NumericValue;
                                break;
                            case ">":
                                if (izq.NumericValue > der.NumericValue)
                                {
                                    res.NumericValue = 1M;
                                }
                                else
                                {
                                    res.NumericValue = 0M;
                                }
                                break;
                            case "<":
                                if (izq.NumericValue < der.NumericValue)
                                {
                                    res.NumericValue = 1M;
                                }
                                else
                                {
                                    res.NumericValue = 0M;
                                }
                                break;
                            case ">=":
                                if (izq.NumericValue >= der.NumericValue)
                                {
                                    res.NumericValue = 1M;
                                }
                                else
                                {
                                    res.NumericValue = 0M;
                                }
                                break;
                            case "<=":
                                if (izq.NumericValue <= der.NumericValue)
                                {
                                    res.NumericValue = 1M;
                                }
                                else
                                {
                                    res.NumericValue = 0M;
                                }
                                break;
                            case "==":
                                if (izq.NumericValue == der.NumericValue)
                                {
                                    res.NumericValue = 1M;
                                }
                                else
                                {
                                    res.NumericValue = 0M;
                                }
                                break;
                            case "!=":
                                if (izq.NumericValue != der.NumericValue)
                                {
                                    res.NumericValue = 1M;
                                }
                                else
                                {
                                    res.NumericValue = 0M;
                                }
                                break;
                            // Both sides are already evaluated, so nothing short-circuits: a
                            // function call on the right runs even when the left side decides the
                            // result.
                            case "||":
                                try
                                {
                                    bool izBool = false, deBool = false;
                                    izBool = !(izq.NumericValue == 0);
                                    deBool = !(der.NumericValue == 0);
                                    if (izBool || deBool)
                                    {
                                        res.NumericValue = 1M;
                                    }
                                    else
                                    {
                                        res.NumericValue = 0M;
                                    }
                                }
                                catch (Exception)
                                {
                                    res.NumericValue = 0M;
                                }
                                break;
                            case "&&":
                                try
                                {
                                    bool izBool = false, deBool = false;
                                    izBool = !(izq.NumericValue == 0);
                                    deBool = !(der.NumericValue == 0);
                                    if (izBool && deBool)
                                    {
                                        res.NumericValue = 1M;
                                    }
                                    else
                                    {
                                        res.NumericValue = 0M;
                                    }
                                }
                                catch (Exception)
                                {
                                    res.NumericValue = 0M;
                                }
                                break;
                            default:
                                res.Error("Operador inválido");
                                break;
                        }
                        break;
                    // Strings support only concatenation and equality. == and != compare ordinally
                    // and case-sensitively and return numeric 1 or 0, so they can be combined with
                    // && and ||.
                    case DataTypes.String:

                        switch (op.SymbolString)
                        {
                            case "+":
                                res.StringValue = izq.StringValue + der.StringValue;
                                break;
                            case "==":
                                if (izq.StringValue == der.StringValue)
                                {
                                    res.NumericValue = 1M;
                                }
                                else
                                {
                                    res.NumericValue = 0M;
                                }
                                break;
                            case "!=":
                                if (izq.StringValue != der.StringValue)
                                {
                                    res.NumericValue = 1M;
                                }
                                else
                                {
                                    res.NumericValue = 0M;
                                }
                                break;
                            default:
                                res.Error("Operación de cadenas inválida");
                                break;
                        }
                        break;
                    // Reached for two Null operands, or for any other matching type besides
                    // Numeric and String, because mismatched types have already thrown.
                    default:
                        res.Error("No se pueden realizar operaciones con NULL o en estado de error");
                        break;
                }

            }
            catch (Exception ex)
            {
                res.Error(ex.Message);
            }
            return res;
        }
    }
}
