using System;
using System.Text;
using System.Linq;
using System.Collections.Generic;

namespace Caltafen
{
    static class BuildInSentences
    {

        #region [Document::Inclusion]

        public static void sentence_INCLUDE(Element element, ContextBlock context)
        {
            Document D = new Document();
            if (!element.Attributes.ContainsKey("file"))
                throw new Exception("Sentencia 'include' debe indicar el archivo");
            // The raw attribute is checked first. The evaluated name is checked again below.
            String file = element.Attributes["file"] ?? "";
            if (string.IsNullOrWhiteSpace(file))
                throw new Exception("Debe indicar el nombre de archivo a incluir");
            String expname = context.Eval(file).StringValue;

            // This re-checks the raw text, not expname, so an expression that evaluates to empty
            // reaches LoadFile.
            if (string.IsNullOrWhiteSpace(file))
                throw new Exception("La expresión no produjo un nombre de archivo");

            D.LoadFile(expname, Program.settings.Encoding ?? Encoding.UTF8);
            // The loaded document root becomes a child of the 'include' element and is processed
            // with it.
            element.Childs.Add(D.Root);
        }

        #endregion


        #region [Records::Members]

        public static DataItem getMemberData(ContextBlock context, String id)
        {
            String[] all = id.Split('.');
            if (all.Length < 2)
                return null;

            object curobj = null;
            try
            {
                curobj = context.GetObject(all[0]);
            }
            catch
            {
            }

            if (curobj == null)
                return null;

            if (!(curobj is IDictionary<String, object>))
                return null;

            // Walks every segment except the last one. Each step must be a record, and otherwise
            // null is returned. A missing key also returns null.
            for (int n = 1; n < all.Length - 1; n++)
            {
                if (!((IDictionary<String, object>)curobj).TryGetValue(all[n], out curobj))
                    return null;

                if (curobj == null)
                    return null;

                if (!(curobj is IDictionary<String, object>))
                    return null;
            }

            object val;
            if (!((IDictionary<String, object>)curobj).TryGetValue(all[all.Length - 1], out val))
                return null;

            DataItem ret = new DataItem();
            // The type codes used here are 0 for null, 1 for text, 2 for number and 3 for object.
            // Objects are added to the object table, and the item carries their new index.
            switch (BuildInFunctions.TypeOfObject(val))
            {
                case 0:
                    ret.NumericValue = 0.0m;
                    ret.Null();
                    break;
                case 1:
                    ret.StringValue = val.ToString();
                    break;
                case 2:
                    ret.NumericValue = Convert.ToDecimal(val);
                    break;
                case 3:
                    ret.NumericValue = context.StoreObject(val);
                    break;
            }

            return ret;
        }

        public static void setMemberData(ContextBlock context, String id, String expr, bool isreference)
        {
            String[] all = id.Split('.');
            if (all.Length < 2)
                throw new Exception("No se puede usar la notación := para asignar una variable que no es un registro o sin indicar al menos un miembro");

            object curobj = createOrselectObject(context, all[0]);

            // Intermediate segments that are missing or null are created as case-insensitive
            // records. A segment that holds a non-record value stops the walk with an error.
            for (int n = 1; n < all.Length - 1; n++)
            {
                if (((IDictionary<String, object>)curobj).ContainsKey(all[n]))
                {
                    object cur = ((IDictionary<String, object>)curobj)[all[n]];
                    if (cur == null)
                    {
                        ((IDictionary<String, object>)curobj)[all[n]] = new Dictionary<String, object>(StringComparer.OrdinalIgnoreCase);
                        cur = ((IDictionary<String, object>)curobj)[all[n]];
                    }

                    if (!(cur is IDictionary<String, object>))
                        throw new Exception("El miembro '" + all[n] + "' no es un registro");

                    curobj = cur;
                }
                else
                {
                    ((IDictionary<String, object>)curobj)[all[n]] = new Dictionary<String, object>(StringComparer.OrdinalIgnoreCase); ;
                    curobj = ((IDictionary<String, object>)curobj)[all[n]];
                }

            }

            DataItem exprval = context.Eval(expr);

            // In reference mode the expression must give an object table index. A null or error
            // result stores null in the member.
            if (isreference)
            {
                object toref = null;
                if (!(exprval.IsNull || exprval.IsError))
                    toref = context.GetObjectByIndex(Convert.ToInt32(exprval.NumericValue));

                ((IDictionary<String, object>)curobj)[all[all.Length - 1]] = toref;
            }
            else
            {
                if (exprval.IsNull)
                {
                    ((IDictionary<String, object>)curobj)[all[all.Length - 1]] = null;
                    return;
                }
                // A plain := assignment accepts only numbers and strings. Any other result type
                // throws.
                switch (exprval.Type)
                {
                    case DataTypes.Numeric:
                        ((IDictionary<String, object>)curobj)[all[all.Length - 1]] = exprval.NumericValue;
                        break;
                    case DataTypes.String:
                        ((IDictionary<String, object>)curobj)[all[all.Length - 1]] = exprval.StringValue;
                        break;
                    default:
                        throw new Exception("No se puede asignar un objeto o referencia con el operador :=");
                }
            }
        }

        public static void sentence_NAMESPACE(Element element, ContextBlock context)
        {
            if (!element.Attributes.ContainsKey("name"))
                throw new Exception("Debe indicar un espacio de nombres en la sentencia 'namespace'");

            if (context.NameSpaceStack.Count < 1)
                throw new Exception("Solo puede usarse la sentencia 'namespace' dentro de un bloque 'program', 'module', 'codeblock' o 'function'");

            String nms = (element.Attributes["name"] ?? "").Trim();
            // Each namespace is added once to the 'usings' of the innermost block.
            if(!context.NameSpaceStack.Peek().usings.Contains(nms))
                context.NameSpaceStack.Peek().usings.Add(nms);

        }

        public static void sentence_ALIAS(Element element, ContextBlock context)
        {
            if (!element.Attributes.ContainsKey("fullname"))
                throw new Exception("Debe indicar un nombre completo en la sentencia 'alias'");
            if (!element.Attributes.ContainsKey("shortname"))
                throw new Exception("Debe indicar un nombre abreviado en la sentencia 'alias'");

            if (context.NameSpaceStack.Count < 1)
                throw new Exception("Solo puede usarse la sentencia 'alias' dentro de un bloque 'program', 'module' o 'codeblock'");

            String fullname = (element.Attributes["fullname"] ?? "").Trim();
            String shortname = (element.Attributes["shortname"] ?? "").Trim();

            if (string.IsNullOrEmpty(fullname) || string.IsNullOrEmpty(shortname))
                throw new Exception("Debe definir el nombre completo y largo en una sentencia 'alias'");
            // A repeated short name overwrites the earlier alias in the same block.
            context.NameSpaceStack.Peek().alias[shortname] = fullname;
        }

        public static void sentence_MODULE(Element element, ContextBlock context)
        {
            NameSpace ns = new NameSpace();
            ns.name = "@global";
            ns.description = "";

            if (element.Attributes.ContainsKey("name"))
            {
                String nms = element.Attributes["name"] ?? "";
                if (!string.IsNullOrWhiteSpace(nms))
                {
                    ns.name = "@global";
                    ns.description = nms.Trim();
                    // "description:name" form. If the name part after ':' is empty, the namespace
                    // falls back to "@global".
                    if (nms.IndexOf(':') >= 0)
                    {
                        try
                        {
                            ns.name = (nms.Split(':')[1] ?? "").Trim();
                            ns.description= (nms.Split(':')[0] ?? "").Trim();
                            if (string.IsNullOrEmpty(ns.name))
                                ns.name = "@global";
                        }
                        catch (Exception)
                        {
                            throw new Exception("Expresión de espacio de nombre inválida (namespace) " + nms);
                        }
                    }
                }
            }

            // Pushes a namespace layer. This method never pops it.
            context.NameSpaceStack.Push(ns);
               
        }

        /// <summary>
        /// Sentencia 'expose' para exponer variables
        /// en el contexto de una función.
        /// Si no se expone una sentencia con
        /// QUERY de var, no podrá usarse.
        /// </summary>
        /// <param name="element"></param>
        /// <param name="context"></param>
        public static void sentence_EXPOSE(Element element, ContextBlock context)
        {
            if (!context.SubContext)
                throw new Exception("La sentencia 'expose' solo puede usarse en el contexto de una función");

            if (!element.Attributes.ContainsKey("expr"))
                throw new Exception("Debe indicar la secuencia de variables a exponer");

            String[] vars = element.Attributes["expr"].Split(',');

            // Each 'expose' replaces the previous list rather than adding to it. Names are not
            // trimmed, so spaces after commas become part of the names.
            context.ExposedVars.Clear();
            foreach (String vname in vars)
            {
                try
                {
                    context.ExposedVars.Add(vname);
                }
                catch (Exception)
                {
                }
            }
        }

        /// <summary>
        /// Sentencia 'go' para transferir el flujo del programa
        /// a una función, incluyendo configuraciones opcionales.
        /// </summary>
        /// <param name="element"></param>
        /// <param name="context"></param>
        public static void sentence_GO(Element element, ContextBlock context)
        {
            if (!element.Attributes.ContainsKey("func"))
                throw new Exception("Debe indicar una función");

            String fExpr = element.Attributes["func"];
            if (element.Attributes.ContainsKey("params"))
                fExpr += "(" + element.Attributes["params"] +")";
            else
                fExpr += "()";

            // Estas variables deben almacenarse en el contexto
            // en el que se está llamando la función 'go'.
            String ContextForFunction = context.pasteCodeForFunction;
            List<IChild> ContextPasteChilds = context.PasteCode;
            Dictionary<String, String> ContextMapVars = context.MapVars;
            ContextBlock ContextMapSource = context.MapSource;

            try
            {
            context.pasteCodeForFunction = element.Attributes["func"];
            context.PasteCode = element.Childs;

            if (context.MapVars == null)
                context.MapVars = new Dictionary<string, string>();

            if (element.Attributes.ContainsKey("alias"))
            {
                // An 'alias' attribute replaces any existing map. Each item has the form
                // "source:target", and the map is keyed by the target. Items without a ':' are
                // silently skipped.
                context.MapVars.Clear();
                foreach (String alias in element.Attributes["alias"].Split(','))
                {
                    try
                    {
                        context.MapVars[alias.Split(':')[1]] = alias.Split(':')[0];
                    }
                    catch (Exception)
                    {
                    }
                }
            }

            if (element.Attributes.ContainsKey("res") || element.Attributes.ContainsKey("rf"))
            {
                String variableName = "";
                if (element.Attributes.ContainsKey("res"))
                    variableName = element.Attributes["res"];
                else
                    variableName = element.Attributes["rf"];

                Variable exists = context.GetVariable(variableName);

                if (exists != null)
                {
                    if (exists.IsReference && element.Attributes.ContainsKey("res"))
                        throw new Exception("La variable '"+ variableName + "' ya existe como una referencia y está intentando asignar un valor.");
                    if (!exists.IsReference && element.Attributes.ContainsKey("rf"))
                        throw new Exception("La variable '" + variableName + "' ya existe como de tipo valor y está intentando asignar una referencia.");
                }

                Variable retv = Interpreter.CreateVar(context, variableName, fExpr, element.Attributes.ContainsKey("rf"));

                // When the result is a reference, the table is cleaned and truncated only after
                // the variable is bound, so objects left unreachable by the old value are
                // released.
                if (retv.IsReference)
                {
                    context.SetObjectVar(retv.Name);
                    context.CleanObjects();
                    context.TrunckObjectsTable();
                }
                else
                {
                    // The type check runs after CreateVar, so on a mismatch the variable may
                    // already have been rewritten before the exception is raised.
                    if(exists != null)
                        if (retv.Type != exists.Type && element.Attributes.ContainsKey("res"))
                           throw new Exception("La variable '" + variableName + "' ya está declarada de un tipo diferente al que está intentando asignar");
                }

            }
            else 
                context.Eval(fExpr);

            }
            finally
            {
                context.pasteCodeForFunction = ContextForFunction;
                context.PasteCode = ContextPasteChilds;
                context.MapVars = ContextMapVars;
                context.MapSource = ContextMapSource;
            }
        }

        /// <summary>
        /// Sentencia 'that' que invoca la función almacenada en una 
        /// variable, pasando parámetros opcionales y recuperando
        /// el resultado en una variable también opcional.
        /// </summary>
        /// <param name="element"></param>
        /// <param name="context"></param>
        public static void sentence_THAT(Element element, ContextBlock context)
        {
            if (!element.Attributes.ContainsKey("var") && !element.Attributes.ContainsKey("res") && !element.Attributes.ContainsKey("expr"))
            {
                // Si es un subcontexto, prepara código para invocarse en un
                // punto posterior de la aplicación.
                if (!context.SubContext)
                    throw new Exception("La sentencia 'that' sin argumentos ni retorno solo puede usarse en el contexto de una función");
                
                if(context.PasteCode != null)
                {
                    // No tiene ningún retorno asignado, así que solo embebe el resultado de esta función
                    // en el contexto original.

                    // Pasa cualquier variable mapeada a su origen (solo si se ha expuesto)
                    if (context.ParentContext.MapVars != null)
                    {
                        // Every alias mapped by the caller must have been exposed by this
                        // function, otherwise the whole replay is rejected before any code runs.
                        foreach (KeyValuePair<String, String> kvp in context.ParentContext.MapVars)
                        {
                            if (!context.ExposedVars.Contains(kvp.Value))
                                throw new Exception("La variable '" + kvp.Value + "' no está expuesta por la función que incorpora código.");
                        }
                    }

                    Interpreter interpreter = new Interpreter();
                    context.ParentContext.MapSource = context;
                    List<IChild> childs = interpreter.Perform(context.PasteCode, context.ParentContext);
                    // The output is attached only when the parent is not itself a function
                    // context. A nested parent receives side effects but no printable children.
                    if(context.CurrentPrintableElement != null && !context.ParentContext.SubContext)
                        context.CurrentPrintableElement.Childs.AddRange(childs);
                    context.ParentContext.MapSource = null;
                }
                return;
            }

            if (!element.Attributes.ContainsKey("var"))
                throw new Exception("Debe indicar el nombre de una variable en la sentencia 'that'");

            String variableFunction = element.Attributes["var"];
            
            Variable fvar = context.GetVariable(variableFunction);

            if (fvar == null)
                throw new Exception("La variable de referencia '" + variableFunction + "' esperada no existe en el contexto actual");
            if (fvar.IsNull)
                throw new Exception("La variable '"+ variableFunction + "' es NULL");

            object obj = context.GetObject(variableFunction);

            if(obj == null)
                throw new Exception("La variable '" + variableFunction + "' contiene una referencia nula");

            if (!(obj is FunctionRef))
                throw new Exception("La variable '" + variableFunction + "' contiene una referencia a un objeto que no es un puntero de función");

            String plist = "";

            if (element.Attributes.ContainsKey("expr"))
                plist = element.Attributes["expr"];

            String expr = ((FunctionRef)obj).FuncName + "(" + plist + ")";

            if (element.Attributes.ContainsKey("res") || element.Attributes.ContainsKey("rf"))
            {
                String variableName = "";
                if (element.Attributes.ContainsKey("res"))
                    variableName = element.Attributes["res"];
                else
                    variableName = element.Attributes["rf"];

                Variable exists = context.GetVariable(variableName);

                if (exists != null)
                {
                    if (exists.IsReference && element.Attributes.ContainsKey("res"))
                        throw new Exception("La variable '" + variableName + "' ya existe como una referencia y está intentando asignar un valor.");
                    if (!exists.IsReference && element.Attributes.ContainsKey("rf"))
                        throw new Exception("La variable '" + variableName + "' ya existe como de tipo valor y está intentando asignar una referencia.");
                }

                Variable retv = Interpreter.CreateVar(context, variableName, expr, element.Attributes.ContainsKey("rf"));

                if (retv.IsReference)
                {
                    context.SetObjectVar(retv.Name);
                    context.CleanObjects();
                    context.TrunckObjectsTable();
                    return;
                }
                if (exists != null)
                   if (retv.Type != exists.Type && element.Attributes.ContainsKey("res"))
                      throw new Exception("La variable '" + variableName + "' ya está declarada de un tipo diferente al que está intentando asignar");
            }
            else
                context.Eval(expr);
        }

        /// <summary>
        /// Sentencia 'point' que hace un apuntador o
        /// referencia a una función. Solo puede hacerse
        /// hacia funciones que están declaradas en
        /// el programa, es decir, no sería aceptable
        /// si no se conoce ya la implementación.
        /// </summary>
        /// <param name="element"></param>
        /// <param name="context"></param>
        public static void sentence_POINT(Element element, ContextBlock context)
        {
            if (!element.Attributes.ContainsKey("var"))
                throw new Exception("Debe indicar el nombre de una variable en la sentencia 'point'");
            if (!element.Attributes.ContainsKey("func"))
                throw new Exception("Debe indicar el nombre de una función declarada en la sentencia 'point'");

            String variableRef = element.Attributes["var"];
            String funcName = element.Attributes["func"];

            if (!context.Functions.ContainsKey(funcName))
                throw new Exception("No existe una función '" + funcName + "' declarada.");

            Variable v = context.GetVariable(variableRef);
            if (v != null)
            {
                if (!v.IsReference)
                    throw new Exception("La variable '" + v.Name + "' ya está declarada y no es una referencia.");

                context.UnsetObjectVar(v.Name);
            }

            // Para que la referencia funcione debe ser un puntero a un elemento
            // que esté en la tabla de objetos y ahí se busca después.
            v = Interpreter.CreateVar(context, "&" + variableRef, context.StoreObject(new FunctionRef(funcName)));
        }

        #endregion

        #region [Var::Definition]

        /// <summary>
        /// Sentencia 'let' para definir una variable 'var' ligada a una expresión.
        /// La variable queda asignada en cuanto se evalua
        /// en el programa, por lo que no existe una sentencia equivalente para cambiar
        /// o modificar después.
        /// </summary>
        /// <param name="element"></param>
        /// <param name="context"></param>
        public static void sentence_LET(Element element, ContextBlock context, bool reference)
        {
            try
            {
                if (!element.Attributes.ContainsKey("var"))
                    throw new Exception("Se esperaba el nombre de la variable");

                if (!element.Attributes.ContainsKey("expression") && !element.Attributes.ContainsKey("reference")
                     && !element.Attributes.ContainsKey("template") && !element.Attributes.ContainsKey("member_ref"))
                    throw new Exception("Se esperaba una expresión");

                String expr = "";

                if (element.Attributes.ContainsKey("expression"))
                    expr = element.Attributes["expression"];
                else if (element.Attributes.ContainsKey("reference"))
                    expr = element.Attributes["reference"];
                else if (element.Attributes.ContainsKey("member_ref"))
                {
                    expr = element.Attributes["member_ref"];
                    setMemberData(context, element.Attributes["var"], expr, true);
                    return;
                }

                // Puede ser una sobreescritura, por lo que hay que tener el control
                // sobre si está o no y lo que indica
                Variable v = null;
                int old_object_index = -1;
                // The table size is recorded before evaluation so that a value assignment cleans
                // up only if it allocated objects.
                int prior_last_obj = context.ObjectsTable.Count;

                if (reference)
                {
                    v = context.GetVariable(element.Attributes["var"]);
                    if (v != null)
                    {
                        if (!v.IsReference)
                            throw new Exception("La variable '" + element.Attributes["var"] + "' ya está declarada como tipo valor.");

                        old_object_index = Convert.ToInt32(v.NumericValue);
                        context.UnsetObjectVar(v.Name);
                    }
                }
                else
                    context.IN_SET_MODE = reference;

                Variable template = null;
                if (element.Attributes.ContainsKey("template") && !reference)
                    template = context.GetVariable(element.Attributes["template"]);

                if(string.IsNullOrWhiteSpace(expr))
                {
                    expr = "0";
                    if(template != null)
                        switch(template.Type)
                        {
                            case DataTypes.Numeric:
                                // The decimal is formatted with the current culture, so a ','
                                // separator is replaced to keep the expression parseable.
                                expr = template.NumericValue.ToString().Replace(',','.');
                                break;
                            case DataTypes.String:
                                // The template's text is wrapped in quotes as it is. Any quote
                                // inside it is not escaped.
                                expr = "\"" + template.StringValue + "\"";
                                break;
                        }

                }
                v = Interpreter.CreateVar(context, element.Attributes["var"], expr, reference);

                // Si se indica una plantilla debe coincidir el tipo
                if (template != null)
                {
                    if (v.Type != template.Type)
                        throw new Exception("El tipo de la variable no coincide el tipo de su plantilla");
                    Interpreter.copyVarSettings(template, v);
                }

                // En el caso de una referencia, se tiene que mantener el índice
                // actual de la tabla de objetos, pues cambiará al definir el
                // nuevo valor, ya que en la indirección se usa el índice actual de esta tabla,
                // por lo que cuando se da una nueva referencia, en este caso al mismo objeto,
                // la tabla cambia y hay que mantener el índice anterior copiándo el nuevo en lugar
                // del anterior y asignando al nuevo el índice viejo, o con un ajuste en el índice de la variable.
                if (reference && old_object_index > 0 && element.Attributes.ContainsKey("reference"))
                {
                    Int32 newIndex = Convert.ToInt32(v.NumericValue);
                    // The new object is moved into the variable's old slot, so other variables
                    // holding that index see the new target. The fresh slot is then emptied. For
                    // example, old index 2 and new index 5 give table[2]=obj5, table[5]=null, and
                    // v points at 2.
                    context.ObjectsTable[old_object_index] = context.ObjectsTable[newIndex];
                    context.ObjectsTable[newIndex] = null;
                    v.NumericValue = Convert.ToDecimal(old_object_index);
                    context.SetVariable(v.Name, v);

                    // Si es el último en la lista, se puede quitar, para evitar
                    // que la tabla de objetos crezca innecesariamente.
                    if (newIndex == context.ObjectsTable.Count - 1)
                        context.ObjectsTable.RemoveAt(newIndex);
                }

                if (reference)
                {
                    context.SetObjectVar(v.Name);
                    context.CleanObjects();
                    context.TrunckObjectsTable();
                }
                else
                {
                    // En caso de que la variable declarada como valor haya vuelto los objetos
                    // inanalcanzables, estos deben ser limpiados y la tabla reducida.
                    if (prior_last_obj < context.ObjectsTable.Count)
                    {
                        context.CleanObjects();
                        context.TrunckObjectsTable();
                    }
                }

                if (reference)
                {
                    // The index must fall within 0..Count-1 after cleanup and truncation, or the
                    // reference is rejected.
                    if (v.NumericValue < 0 || Convert.ToInt32(v.NumericValue) > context.ObjectsTable.Count - 1)
                        throw new Exception("Referencia inválida, fuera de la tabla de objetos.");
                }

                if (reference && element.Childs.Count > 0)
                    throw new Exception("Configuraciones no son permitidas en una definición de variable por referencia");

                // El control de límites mínimo y máximo, así como si se aplica o no
                // redondeo, no aplican para las referencias.
                Interpreter.loadVarSettings(element, v, context);

                if (!reference)
                {
                    // Min and max are checked before rounding, so for example 4.96 with max 5 and
                    // 1 decimal passes the check and becomes 5.0.
                    if (v.Min != null && (v.NumericValue < v.Min && v.Min != null))
                    {
                        v.Error("El valor está por debajo del mínimo");
                        throw new Exception("El valor está por debajo del mínimo");
                    }
                    if (v.Max != null && (v.NumericValue > v.Max && v.Max != null))
                    {
                        v.Error("El valor está por encima del máximo");
                        throw new Exception("El valor está por encima del máximo");
                    }
                    if(v.RoundDecs != null)
                    {
                        v.NumericValue = Math.Round(v.NumericValue, (int)v.RoundDecs);
                    }
                }
            }
            catch(Exception ex)
            {
                context.IN_SET_MODE = true;
                // "throw ex" resets the stack trace, and the original frame is lost.
                throw ex;
            }
            context.IN_SET_MODE = true;
        }

        #endregion

        #region [Value::Flow]

        /// <summary>
        /// Sentencia 'if' que evalua una expresión lógica con
        /// valor numérico no nulo (mayor que cero).
        /// Provee el resultado como un flag y siempre asigna
        /// el último elemento y resultado en la pila de
        /// evaluaciones lógicas (ConditionalLayer).
        /// Si el resultado es verdadero crea una capa de código.
        /// </summary>
        /// <param name="element"></param>
        /// <param name="context"></param>
        /// <returns></returns>
        public static bool sentence_IF(Element element, ContextBlock context)
        {
            if (!element.Attributes.ContainsKey("test"))
                throw new Exception("Se esperaba una expresión lógica");

            DataItem testExpr = context.Eval(element.Attributes["test"]);
            if (testExpr.IsError || testExpr.Type == DataTypes.Error)
                throw new Exception(testExpr.Message);

            if (testExpr.IsNull)
                throw new Exception("La expresión resulta en un valor nulo");

            // Any non-zero number is true, including negative values.
            bool result = (testExpr.NumericValue != 0.0M);

            context.ConditionalStack.Peek().LastElement = element;
            context.ConditionalStack.Peek().LastResult = result;

            // A new conditional layer is pushed only on the true branch, and the caller must pop
            // it.
            if (result)
                context.ConditionalStack.Push(new ConditionalLayer());

            return result;
        }

        /// <summary>
        /// Sentencia 'text' para declarar una variable
        /// con texto. Permite embeber expresiones como parte
        /// del texto de la variable.
        /// </summary>
        /// <param name="element"></param>
        /// <param name="context"></param>
        public static void sentence_TEXT(Element element, ContextBlock context)
        {
            if (!element.Attributes.ContainsKey("var"))
                throw new Exception("Se esperaba un nombre de variable para el bloque 'text'");

            String data = "";

            foreach (IChild child in element.Childs)
            {
                switch (child.Type)
                {
                    case childTypes.Text:
                        // Each fragment is trimmed before concatenation, so whitespace between
                        // fragments is dropped. For example, "a " and " b" give "ab".
                        data += (((TextChild)child).Text ?? "").Trim();
                        break;
                    case childTypes.CData:
                        data += (((CDataChild)child).Data ?? "").Trim();
                        break;
                    default:
                        throw new Exception("Elemento no permitido dentro de un bloque 'text'");
                }
            }
            Interpreter.CreateVar(context, element.Attributes["var"], (data ?? "").Trim());
        }
        #endregion

        #region [Object::Handler]

        /// <summary>
        /// Selecciona un registro o lo crea. Si la variable no existe
        /// no existe como registro o es una referencia, la crea de tipo Dictionary<> como
        /// un new. La variable del registro siempre es y debe de ser una referencia por lo que
        /// -después de que el objeto es declarado- quedará con un puntero en la tabla
        /// de objetos.
        /// </summary>
        /// <param name="context"></param>
        /// <param name="name"></param>
        /// <returns></returns>
        static object createOrselectObject(ContextBlock context, String name)
        {
            Variable rec = context.GetVariable(name);
            object obj= null;
            if (rec == null)
                rec = checkVarMap(name, context);

            if (rec == null)
            {
                // An unknown name becomes a new reference variable "&name" pointing at a new
                // record.
                obj = new Dictionary<String, object>(StringComparer.OrdinalIgnoreCase);
                rec = Interpreter.CreateVar(context, "&" + name, context.StoreObject(obj));
            }
            else
            {
                if (!rec.IsReference)
                    throw new Exception("La variable '" + name + "' no contiene una referencia explícita");

                obj = context.GetObject(rec.Name);
                if (obj != null)
                {
                    if (!(obj is IDictionary<String, object>))
                        throw new Exception("El objeto referenciado no soporta la interfaz esperada para usarse como un Record");
                }
                else
                {
                    obj = new Dictionary<String, object>(StringComparer.OrdinalIgnoreCase);
                    // A null reference is filled in place in its existing slot, so every alias of
                    // that index sees the new record.
                    context.ObjectsTable[context.ObjectIndex(rec.Name)] = obj;
                }
            }
            return obj;
        }


        public static void sentence_USING_RECORD(Element element, ContextBlock context)
        {
            if (!element.Attributes.ContainsKey("var"))
                throw new Exception("Se esperaba el nombre de una variable");

            object obj = createOrselectObject(context, element.Attributes["var"]);

            context.RecordDefinitions.Push((IDictionary<String, object>)obj);
        }
        
        public static void sentence_MEMBER(Element element, ContextBlock context)
        {
            if (!element.Attributes.ContainsKey("member"))
                throw new Exception("Se esperaba el nombre del miembro");

            // Peek on an empty stack throws InvalidOperationException before this null test runs.
            if (context.RecordDefinitions.Peek() == null)
                throw new Exception("Una sentencia 'member' debe estar dentro del cuerpo de una declaración 'new' o 'using'");

            String memberName = element.Attributes["member"].Trim();

            IDictionary<String, Object> baseObj = context.RecordDefinitions.Peek();
            object obj = null;

            if (baseObj.ContainsKey(memberName))
            {
                if (baseObj[memberName] != null)
                    if (!(baseObj[memberName] is IDictionary<String, object>))
                        throw new Exception("El miembro '" + memberName + "' no soporta la interfaz esperada");
                obj = baseObj[memberName];
            }

            if (obj == null)
                obj = new Dictionary<String, object>(StringComparer.OrdinalIgnoreCase);

            // An existing record member is reused. A null or missing member is replaced by a new
            // record, and the result becomes the current record.
            baseObj[memberName] = obj;
            context.RecordDefinitions.Push((IDictionary<String, object>)obj);
        }

        public static void sentence_NEW_MEMBER(Element element, ContextBlock context)
        {
            if (!element.Attributes.ContainsKey("member"))
                throw new Exception("Se esperaba el nombre del miembro");

            if (context.RecordDefinitions.Peek() == null)
                throw new Exception("Una sentencia 'member' debe estar dentro del cuerpo de una declaración 'new' o 'using'");

            String memberName = element.Attributes["member"].Trim();
            IDictionary<String, Object> baseObj = context.RecordDefinitions.Peek();
            object obj = new Dictionary<String, object>(StringComparer.OrdinalIgnoreCase);
            baseObj[memberName] = obj;
            context.RecordDefinitions.Push((IDictionary<String, object>)obj);
        }

        public static void sentence_UNSTORE(Element element, ContextBlock context)
        {
            String names = element.Attributes["left"];
            String objref = element.Attributes["right"].Trim();

            String[] name = names.Split(',');
            // "right" must evaluate to an object table index. A '@' prefix on a target name is
            // removed to form the member key.
            int objindex = Convert.ToInt32(context.Eval(objref).NumericValue);
            object curobj = context.GetObjectByIndex(objindex);

            IDictionary<String, object> baseObj = null;

            if (curobj == null)
                throw new Exception("El objeto es Nulo");

            if (!(curobj is IDictionary<String, object>))
                throw new Exception("La variable indicada no contiene un objeto con la interfaz esperada para un registro");
            
            baseObj = ((IDictionary<String, Object>)curobj);


            foreach (String varName in name)
            {
                Variable v = context.GetVariable(varName.Trim());

                String memberName = varName.Trim().TrimStart('@');
                if (v == null)
                    v = checkVarMap(varName.Trim(), context);

                if (!baseObj.ContainsKey(memberName))
                    throw new Exception("No existe el miembro '" + memberName + "' en el registro indicado");

                object obj = baseObj[memberName];

                DataItem di = new DataItem();

                // A variable that does not exist is created with the kind of the member value. A
                // null member gives a reference variable.
                if (v == null)
                {
                    switch (BuildInFunctions.TypeOfObject(obj))
                    {
                        case 0: // Null
                            di.NumericValue = 0.0m;
                            Interpreter.CreateVar(context, varName.Trim(), di, true);
                            break;
                        case 1: // Texto
                            di.StringValue = obj.ToString();
                            Interpreter.CreateVar(context, varName.Trim(), di, false);
                            break;
                        case 2: // Numérico
                            di.NumericValue = Convert.ToDecimal(obj);
                            Interpreter.CreateVar(context, varName.Trim(), di, false);
                            break;
                        case 3: // Objeto
                            di.NumericValue = context.StoreObject(obj);
                            Interpreter.CreateVar(context, varName.Trim(), di, true);
                            break;
                    }
                    continue;
                }

                switch (BuildInFunctions.TypeOfObject(obj))
                {
                    case 0: // Null
                        if (!v.IsReference)
                            throw new Exception("La variable '" + v.Name + "' no está definida como una referencia");
                        v.Null();
                        break;
                    case 1: // Texto
                        if (v.IsReference)
                            throw new Exception("La variable '" + v.Name + "' es una referencia y no se le puede asignar un tipo valor");
                        if (v.Type == DataTypes.String)
                            v.StringValue = obj.ToString();
                        else
                        {
                            // A text member assigned to a numeric variable must convert with
                            // Convert.ToDecimal, or the assignment fails.
                            try
                            {
                                v.NumericValue = Convert.ToDecimal(obj);
                            }
                            catch (Exception)
                            {
                                throw new Exception("El valor no puede convertirse a un número para asignarse a la variable '" + v.Name + "'");
                            }
                        }
                        break;
                    case 2: // Número
                        if (v.IsReference)
                            throw new Exception("La variable '" + v.Name + "' es una referencia y no se le puede asignar un tipo valor");
                        if (v.Type == DataTypes.String)
                            v.StringValue = obj.ToString();
                        else
                        {
                            try
                            {
                                v.NumericValue = Convert.ToDecimal(obj);
                            }
                            catch (Exception)
                            {
                                throw new Exception("El valor no puede convertirse a un número para asignarse a la variable '" + v.Name + "'");
                            }
                        }
                        break;
                    case 3: // OBJETO
                        if (!v.IsReference)
                            throw new Exception("La variable '" + v.Name + "' no está definida como una referencia");
                        v.NumericValue = context.StoreObject(obj);
                        break;
                }
            }
        }

        public static void sentence_STORE(Element element, ContextBlock context)
        {
            String names = element.Attributes["left"];
            String obj = element.Attributes["right"].Trim();

            String[] name = names.Split(',');
            object curobj = null;
            
            // Si la referencia apunta a un registro lo selecciona
            // y trabaja con él. Si lo que tiene es un nombre y no una referencia
            // crea o selecciona un objeto de cualquier forma.
            if (obj.Contains('('))
            {
                int objindex = Convert.ToInt32(context.Eval(obj).NumericValue);
                curobj = context.GetObjectByIndex(objindex);
            }
            else
                curobj = createOrselectObject(context, obj);


            IDictionary<String, object> baseObj = null;

            if (curobj == null)
                throw new Exception("El objeto es Nulo");

            if (!(curobj is IDictionary<String, object>))
                throw new Exception("La variable indicada no contiene un objeto con la interfaz esperada para un registro");

            baseObj = ((IDictionary<String, Object>)curobj);

            foreach(String varName in name)
            {
                String memberName = varName.Trim().TrimStart('@');
                Variable v = context.GetVariable(varName.Trim());
                if (v == null)
                    v = checkVarMap(varName.Trim(), context);
                if (v == null)
                    throw new Exception("No existe la variable '" + varName.Trim() + "'");

                if (v.IsReference)
                    baseObj[memberName] = context.GetObject(varName.Trim());
                else
                    switch (v.Type)
                    {
                        case DataTypes.Numeric:
                            baseObj[memberName] = v.NumericValue;
                            break;
                        case DataTypes.String:
                            baseObj[memberName] = v.StringValue;
                            break;
                    }

            }
        }

        /// <summary>
        /// Instrucción para asignar un miembro en línea. Si hay registros
        /// en la pila de definiciones se comporta como 'set member'; en caso
        /// contrario, la clave se interpreta con la notación de puntos.
        /// </summary>
        /// <param name="element"></param>
        /// <param name="context"></param>
        public static void sentence_SET_MEMBER_INLINE(Element element, ContextBlock context)
        {
            if (!element.Attributes.ContainsKey("key"))
                throw new Exception("Se esperaba el nombre del miembro");

            if (!element.Attributes.ContainsKey("expression"))
                throw new Exception("Se esperaba una expresión o variable");

            if (context.RecordDefinitions != null && context.RecordDefinitions.Count > 0)
            {
                sentence_SET_MEMBER(element, context);
                return;
            }

            setMemberData(context, element.Attributes["key"], element.Attributes["expression"], false);
        }

        /// <summary>
        /// Instrucción para asignar un miembro a un registro. Si dentro
        /// de una instrucción 'using', 'new', 'member' o 'new member', no hace falta
        /// indicar el registro pues se aplica en el último en la pila de registros.
        /// En caso contrario debe indicarse el registro a modificar con el atributo
        /// 'object'. Siempre que no haya un '/' en el nombre especificado, se
        /// establecerá el miembro especificado con el valor calculado. Si termina
        /// en un asterisco (*) el elemento será interpretado como un puntero a un objeto
        /// en la tabla de objetos por lo que la evaluación expresión debe devolver un valor
        /// que sea un objeto que exista en la tabla, o -1 si el puntero no existe.
        /// 
        /// Si el nombre contiene un signo '/' entonces la ruta indicada se usará para
        /// encontrar dentro de la estructura el registro que se está modificando.
        /// </summary>
        /// <param name="element"></param>
        /// <param name="context"></param>
        /// <returns></returns>
        public static void sentence_SET_MEMBER(Element element, ContextBlock context)
        {
            if (!element.Attributes.ContainsKey("key") && !element.Attributes.ContainsKey("key-var"))
                throw new Exception("Se esperaba el nombre del miembro");

            if (!element.Attributes.ContainsKey("expression"))
                throw new Exception("Se esperaba una expresión o variable");

            IDictionary<String, object> baseObj = null;

            String errmsg = "La expresión debe estar dentro del cuerpo de una defición 'new', 'using', 'member' o 'new member'";
            if (!element.Attributes.ContainsKey("object"))
            {
                if (context.RecordDefinitions == null)
                    throw new Exception(errmsg);

                if (context.RecordDefinitions.Count < 1)
                    throw new Exception(errmsg);

                if (context.RecordDefinitions.Peek() == null)
                    throw new Exception(errmsg);

                baseObj = context.RecordDefinitions.Peek();
            }
            else
            {
                object curobj = context.GetObject(element.Attributes["object"]);

                if (curobj == null)
                    throw new Exception("El objeto es Nulo");

                if (!(curobj is IDictionary<String, object>))
                    throw new Exception("La variable indicada no contiene un objeto con la interfaz esperada para un registro");

                baseObj = ((IDictionary<String, Object>)curobj);
            }
            String key="";

            if (element.Attributes.ContainsKey("key-var"))
                key = context.Eval(element.Attributes["key-var"]).StringValue.Trim().Trim('/').Trim();
            else
                key = element.Attributes["key"].Trim().Trim('/').Trim();

            DataItem expr = context.Eval(element.Attributes["expression"]);

            // Only a trailing '*' is taken as a mode and stripped. An empty key, such as "/" after
            // trimming, makes this index -1 and throws.
            char keyMode = key[key.Length - 1];
            if ("*".IndexOf(keyMode) >= 0)
                key = key.TrimEnd('*');

            // Si se encuentra un separador '/' en la ruta, busca el siguiente objeto
            // más profundo en el arbol de relaciones para apuntar el objeto a cambiar
            if (key.IndexOf('/') >= 0)
            {
                String[] path = key.Split('/');
                for(int n = 0; n < path.Length-1; ++n)
                {
                    String lvl = path[n];
                    if(string.IsNullOrWhiteSpace(lvl))
                        throw new Exception("Ruta de atributo inválida");
                    
                    // A missing path level throws KeyNotFoundException from the indexer. Only a
                    // present null value reaches this message.
                    if (baseObj[lvl] == null)
                        throw new Exception("La ruta del atributo contiene un valor nulo");
                    if(!(baseObj[lvl] is IDictionary<String, Object>))
                        throw new Exception("El atributo señalado en la ruta no soporta la interfaz esperada");

                    baseObj = (IDictionary<String, Object>)baseObj[lvl];
                }

                key = path[path.Length - 1];
                if (string.IsNullOrWhiteSpace(key))
                    throw new Exception("La ruta del atributo no es válida");
            }

            // In pointer mode the expression is read as an object table index. A null or error
            // result stores null instead of failing, and the member then holds the object itself
            // rather than its index.
            if (keyMode == '*')
            {
                object obj = null;
                if (!(expr.IsNull || expr.IsError))
                    obj = context.GetObjectByIndex(Convert.ToInt32(expr.NumericValue));
                baseObj[key] = obj;
                return;
            }

            if (expr.IsError)
                throw new Exception(expr.Message);
            if (expr.IsNull)
            {
                baseObj[key] = null;
                return;
            }
            if (expr.Type == DataTypes.String)
                baseObj[key] = expr.StringValue;
            else
                baseObj[key] = expr.NumericValue;
        }

        /// <summary>
        /// Instrucción para obtener un miembro de un registro. Si dentro
        /// de una instrucción 'using', 'new', 'member' o 'new member', no hace falta
        /// indicar el registro pues se aplica en el último en la pila de registros.
        /// En caso contrario debe indicarse el registro a modificar con el atributo
        /// 'object'. Siempre que no haya un '/' en el nombre especificado, se
        /// obtendrá el miembro especificado con el valor calculado. Si comienza
        /// con un "&", la variable a asignar recibirá un puntero a la misma como
        /// un puntero (similar a 'point'). Si la variable resultado ya existe
        /// y no es de tipo referencia, se generará un error; si tiene un puntero
        /// actualizará ese valor. La variable de referencia local seguirá
        /// estando disponible con el nombre que tenía, pues se guardará en la
        /// tabla de objetos.
        /// 
        /// Si el nombre contiene un signo '/' entonces la ruta indicada se usará para
        /// encontrar dentro de la estructura un registro igual.
        /// </summary>
        /// <param name="element"></param>
        /// <param name="context"></param>
        /// <returns></returns>
        public static void sentence_GET_MEMBER(Element element, ContextBlock context)
        {
            if (!element.Attributes.ContainsKey("key") && !element.Attributes.ContainsKey("key-var"))
                throw new Exception("Se esperaba el nombre del miembro");

            if (!element.Attributes.ContainsKey("var"))
                throw new Exception("Se esperaba una variable");

            IDictionary<String, object> baseObj = null;

            if (!element.Attributes.ContainsKey("object"))
            {
                if (context.RecordDefinitions.Peek() == null)
                    throw new Exception("La expresión debe estar dentro del cuerpo de una defición 'new', 'using', 'member' o 'new member'");

                baseObj = context.RecordDefinitions.Peek();
            }
            else
            {
                object curobj = context.GetObject(element.Attributes["object"]);

                if (curobj == null)
                    throw new Exception("El objeto es Nulo");

                if (!(curobj is IDictionary<String, object>))
                    throw new Exception("La variable indicada no contiene un objeto con la interfaz esperada para un registro");

                baseObj = ((IDictionary<String, Object>)curobj);
            }

            String key = "";

            if (element.Attributes.ContainsKey("key-var"))
                key = context.Eval(element.Attributes["key-var"]).StringValue.Trim().Trim('/').Trim();
            else
                key = element.Attributes["key"].Trim().Trim('/').Trim();

            String varName = element.Attributes["var"];
            Variable varRes = context.GetVariable(varName);

            // A leading '&', '$' or '#' selects how the value is copied and is removed before the
            // path is split. As with set, an empty key throws here.
            char keyMode = key[0];
            if ("&$#".IndexOf(keyMode) >= 0)
                key = key.Substring(1);

            // Si se encuentra un separador '/' en la ruta, busca el siguiente objeto
            // más profundo en el arbol de relaciones para señalar el objeto a cambiar
            if (key.IndexOf('/') >= 0)
            {
                String[] path = key.Split('/');
                for (int n = 0; n < path.Length - 1; ++n)
                {
                    String lvl = path[n];
                    if (string.IsNullOrWhiteSpace(lvl))
                        throw new Exception("Ruta de atributo inválida");
                    
                    if (baseObj[lvl] == null)
                        throw new Exception("La ruta del atributo contiene un valor nulo");
                    
                    if(!(baseObj[lvl] is IDictionary<String, Object>))
                        throw new Exception("El atributo señalado en la ruta no soporta la interfaz esperada");

                    baseObj = (IDictionary<String, Object>)baseObj[lvl];
                }

                key = path[path.Length - 1];
                if (string.IsNullOrWhiteSpace(key))
                    throw new Exception("La ruta del atributo no es válida");
            }

            if (!baseObj.ContainsKey(key))
                throw new Exception("No se encuentra el atributo miembro '" + key + "'");

            // '&' binds or rebinds a reference to the member object, '$' forces text (null becomes
            // ""), '#' forces a number (null becomes 0), and no prefix passes the raw value
            // through.
            switch (keyMode)
            {
                case '&': // Usar referencia
                    if (varRes == null)
                        Interpreter.CreateVar(context, "&" + varName, context.StoreObject(baseObj[key]));
                    else
                        context.SetObject(varName,baseObj[key]);
                    break;
                case '$':
                    Interpreter.CreateVar(context, varName, (baseObj[key] ?? "").ToString());
                    break;
                case '#':
                    Interpreter.CreateVar(context, varName, Convert.ToDecimal(baseObj[key] ?? 0.0m));
                    break;
                default:
                    Interpreter.CreateVar(context, varName, baseObj[key]);
                    break;
            }
        }
        #endregion

        #region [Flow::Control]
        /// <summary>
        /// Sentencia de inicio de bucle 'while' en el que se comprueba
        /// una expresión lógica con valor numérico no nulo (mayor que cero).
        /// </summary>
        /// <param name="element"></param>
        /// <param name="context"></param>
        /// <returns></returns>
        public static bool sentence_WHILE(Element element, ContextBlock context)
        {
            if (!element.Attributes.ContainsKey("test"))
                throw new Exception("Se esperaba una expresión lógica");

            DataItem testExpr = context.Eval(element.Attributes["test"]);
            if (testExpr.IsError)
                throw new Exception(testExpr.Message);

            if (testExpr.IsNull)
                throw new Exception("La expresión resulta en un valor nulo");

            // As with 'if', any non-zero value continues the loop. Only errors and null stop it
            // with an exception.
            return (testExpr.NumericValue != 0.0M);
        }

        /// <summary>
        /// Sentencia de inicio del manejador de excepciones de programa.
        /// Retorna el estado de la bandera de excepción para imitar una
        /// sentencia if y produce un reinicio de la bandera de excepción
        /// para la próxima ronda del programa.
        /// </summary>
        /// <param name="element"></param>
        /// <param name="context"></param>
        /// <returns></returns>
        public static bool sentence_EXCEPTION_HANDLER(Element element, ContextBlock context)
        {
            bool result = context.ExceptionState;
            // Reading the flag clears it, so only the first handler after an exception sees true.
            context.ExceptionState  = false;
            return result;
        }
        #endregion

        #region [Flow::Function]

        /// <summary>
        /// La sentencia 'function' que declara una función 
        /// tiene que ser tomada en cuenta por el Interpreter
        /// de manera estática, es decir, no debe evaluar el
        /// contenido de la sentencia 'function' dentro, solo
        /// registrar el elemento en la tabla de funciones y
        /// prepararla para ser usable desde el nivel en el que está.
        /// </summary>
        /// <param name="element"></param>
        /// <param name="context"></param>
        public static void sentence_FUNCTION(Element element, ContextBlock context)
        {
            if (!element.Attributes.ContainsKey("name"))
                throw new Exception("Se esperaba el nombre de la función");

            // The declaring namespace is stored on the element so later calls resolve inside it.
            element.Attributes["namespace"] = context.currentNamespace();

            // Functions declared outside the main context are registered in the first context,
            // which makes them visible globally.
            if (!context.MainContext)
            {
                ContextBlock.FirstContext.Functions[context.fullFuncName(element.Attributes["name"])] = element;
            }
            else
                context.Functions[context.fullFuncName(element.Attributes["name"])] = element;
        }

        #endregion

        #region [Object::Reference]

        internal static Variable checkVarMap(String varName, ContextBlock context)
        {
            // Si no existe como variable y sí como mapeada, le
            // copia la referencia al subcontexto.
            if (context.MapVars != null)
            {
                if (context.MapVars.ContainsKey(varName))
                {
                    try
                    {
                        // A missing source variable, or a null MapSource, is reported as "not
                        // available". The catch also replaces the type error thrown just above.
                        if (!context.MapSource.Variables[context.MapVars[varName]].IsReference)
                            throw new Exception("La variable mapeada " + context.MapVars[varName] + "=>" + varName + " no es un tipo por referencia");
                    }
                    catch(Exception)
                    {
                       throw new Exception("La variable mapeada no está disponible");

                    }
                    // The local reference variable is created with its own name as the expression.
                    // This depends on the interpreter resolving that name through MapSource.
                    return Interpreter.CreateVar(context, varName, varName, true);
                }
            }
            return null;
        }

        /// <summary>
        /// La sentencia 'new' crea un nuevo diccionario en la tabla de 
        /// objetos. Debe guardárse el resultado con una variable paralela
        /// al prefijo '&' como por ejemplo: '&miregistro'. Con esa variable se puede
        /// descender en una jerarquía de objetos con la sentencia 'member' e ir
        /// construyendo todas las estructuras deseadas.
        /// 
        /// Nota: Cuando la variable ya existe y es una referencia, lo que hace es
        /// eliminar la referencia en la tabla de objetos y guardar el nuevo registro
        /// con la misma.
        /// </summary>
        /// <param name="element"></param>
        /// <param name="context"></param>
        public static void sentence_NEW_RECORD(Element element, ContextBlock context)
        {
            if (!element.Attributes.ContainsKey("var"))
                throw new Exception("Se esperaba el nombre de una variable");

            Variable var = context.GetVariable(element.Attributes["var"]);

            object obj = null;

            if (var == null)
                var = checkVarMap(element.Attributes["var"],context);

            // Si no existe la variable, la crea y guarda el objeto
            // es el caso de cuando se crea la cabeza de un registro
            if (var == null)
            {
                obj = new Dictionary<String, object>(StringComparer.OrdinalIgnoreCase);

                // Si la variable no existe, se crea y apunta a la relación en memoria
                var = Interpreter.CreateVar(context, "&" + element.Attributes["var"], context.StoreObject(obj));
            }
            else
            {
                if (!var.IsReference)
                    throw new Exception("La variable '" + element.Attributes["var"] + "' no contiene una referencia explícita");

                // Si la variable existe, puede ser un reparto, es decir, guarda un nuevo registro
                // en la posición que ya contiene la variable
                obj = new Dictionary<String, object>(StringComparer.OrdinalIgnoreCase);
                // Reassigning an existing reference puts the new record in the same slot, and the
                // old record is discarded.
                context.ObjectsTable[context.ObjectIndex(var.Name)] = obj;
            }


            context.RecordDefinitions.Push((IDictionary<String,object>)obj);

        }

        #endregion


        #region [Flow::Return]
        /// <summary>
        /// La sentencia 'return' solo limpia el último resultado
        /// y si no lo era, establece una expresión de resultado
        /// de tipo numérico o de error en caso de que se obtenga una
        /// excepción inesperada.
        /// </summary>
        /// <param name="element"></param>
        /// <param name="context"></param>
        public static void sentence_RETURN(Element element, ContextBlock context)
        {
            if (element.Attributes.ContainsKey("expression"))
            {
                // The expression is evaluated before the abort flag is set, so an error in it
                // leaves the flow unaborted.
                context.LastReturn = new Variable(context.Eval(element.Attributes["expression"]));
            }
            else
                context.LastReturn = null;

            context.ConditionalStack.Peek().LastElement = element;
            // Abort stops execution of the current block once the statement returns.
            context.Abort = true;
        }

        #endregion

    }
}
