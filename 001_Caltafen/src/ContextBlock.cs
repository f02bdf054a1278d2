using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;

namespace Caltafen
{
    public class ContextBlock
    {
        /// <summary>
        /// Pila para almacenar valores de la última expresión de switch
        /// </summary>
        public Stack<SwitchLayer> SwitchValueStack { get; set; }
        /// <summary>
        /// Backing field created on first read by the getter, so NameSpaceStack is never null when
        /// read even though neither init method sets it; CreateSubContext replaces it with the
        /// parent's stack, so all nested contexts see and change one stack.
        /// </summary>
        private Stack<NameSpace> _NameSpaceStack;
        internal Stack<NameSpace> NameSpaceStack
        {
            get
            {
                if (_NameSpaceStack == null)
                    _NameSpaceStack = new Stack<NameSpace>();
                return _NameSpaceStack;
            }
            set { _NameSpaceStack = value; }
        }

        /// <summary>
        /// Convert.ToDecimal throws for values with no numeric conversion, such as a non-numeric
        /// string or an arbitrary object; a bool becomes 1 or 0.
        /// </summary>
        public DataItem CreateNumericDataItem(object value)
        {
            return new DataItem { NumericValue = Convert.ToDecimal(value) };
        }

        public string fullFuncName(string fname)
        {
            if (NameSpaceStack.Count > 0)
            {
                if (NameSpaceStack.Peek().name == "@global")
                {
                    return fname;
                }
                else if (fname.IndexOf(NameSpaceStack.Peek().name + ".") == 0)
                {
                    return NameSpaceStack.Peek().name + "." + fname.Replace(NameSpaceStack.Peek().name + ".", "");
                }
                return NameSpaceStack.Peek().name + "." + fname;
            }
            return fname;
        }

        public string currentNamespace()
        {
            if (NameSpaceStack.Count > 0)
            {
                if (NameSpaceStack.Peek().name == "@global")
                {
                    return "";
                }
                return NameSpaceStack.Peek().name;
            }
            return "";
        }

        /// <summary>
        /// The caller must pass a non-null value because ToString is called on it;
        /// CreateBestTypeOfDataItem checks for null before calling this.
        /// </summary>
        public DataItem CreateStringDataItem(object value)
        {
            return new DataItem { StringValue = value.ToString() };
        }

        /// <summary>
        /// Null() clears the string, the number and the message as well as setting the type, so the
        /// item carries no leftover value.
        /// </summary>
        public DataItem CreateNullDataItem()
        {
            DataItem di = new DataItem();
            di.Null();
            return di;
        }

        /// <summary>
        /// Crea el DataItem más adecuado según el tipo del valor
        /// </summary>
        /// <param name="value"></param>
        /// <returns></returns>
        public DataItem CreateBestTypeOfDataItem(object value)
        {
            // Order matters: null first, then strings, so "42" stays a string instead of being
            // turned into a number by Convert.ToDecimal. An int 5 becomes numeric 5, and true
            // becomes 1.
            if (value == null)
                return this.CreateNullDataItem();

            if (value is string)
                return this.CreateStringDataItem(value);

            try
            {
                decimal num = Convert.ToDecimal(value);
                return this.CreateNumericDataItem(num);
            }
            catch (Exception)
            {
                // Any value Convert.ToDecimal rejects, such as a DateTime, is appended to
                // ObjectsTable and returned as its index. Each call adds a new slot even when the
                // same object is already stored, so one object can end up with several indexes.
                return this.CreateNumericDataItem(this.StoreObject(value));
            }
        }

        internal Stack<IDictionary<string, object>> RecordDefinitions { get; set; }

        /// <summary>
        /// Reads the most recent exception without popping it; returns null when the stack is
        /// missing or empty.
        /// </summary>
        public Exception LastException()
        {
            if (this.Exceptions == null)
                return null;
            else if (this.Exceptions.Count < 1)
                return null;
            else
                return Exceptions.Peek();
        }

        /// <summary>
        /// Excepciones producidas durante la ejecución del script
        /// </summary>
        public Stack<DKLException> Exceptions { get; set; }
        /// <summary>
        /// Bandera en estado true indica que se produjo una excepción en el contexto actual
        /// </summary>
        public bool ExceptionState { get; set; }
        /// <summary>
        /// Bandera en estado true indica que esta ejecución no debe almacenar las exceptions, estas se ignoran
        /// </summary>
        public bool IgnoreExceptions { get; set; }
        /// <summary>
        /// Bandera en estado true indica que el proceso debe abortar por completo
        /// </summary>
        public bool Abort { get; set; }

        /// <summary>
        /// Mapping de nombres de función a sus invoke_\d+ para funciones hospedadas en un ensamblado
        /// </summary>
        internal Dictionary<string, FunctionInvoker> FunctionsMap { get; set; }

        
        /// <summary>
        /// Indica si éste contexto esta sobre el contexto inicia o un contexto secundario
        /// </summary>
        public bool MainContext { get; set; }

        /// <summary>
        /// Each context has its own dictionary, and CreateSubContext does not copy it, so a
        /// function body sees only its own locals plus the shared globals. Keys use the default
        /// case-sensitive comparer, while Functions and FunctionsMap ignore case.
        /// </summary>
        private Dictionary<string, Variable> _Variables = new Dictionary<string, Variable>();

        public Dictionary<string, Variable> Variables
        {
            get
            {
                return _Variables;
            }
        }
        /// <summary>
        /// Tabla para guardar variables globales, el contexto raiz mantiene la información para ser compartida por subcontextos
        /// </summary>
        public Dictionary<string, Variable> GlobalVars { get; internal set; }
        /// <summary>
        /// Tabla para guardar información de objetos externos, el contexto raiz mantiene la información para ser compartida por subcontextos
        /// </summary>
        internal List<object> ObjectsTable{ get; set; }

        /// <summary>
        /// Elemento actual en imprimir, este se mantiene siempre en el contexto raiz
        /// </summary>
        internal Element CurrentPrintableElement { get; set; }
        /// <summary>
        /// Último resultado desde definition o definition expression, Null si no hubo
        /// </summary>
        internal Variable LastReturn { get; set; }

        /// <summary>
        /// Pila de contextos de condiciones de éste contexto
        /// </summary>
        internal Stack<ConditionalLayer> ConditionalStack { get; set; }
        /// <summary>
        /// Pila de contextos de ciclos de éste contexto
        /// </summary>
        internal Stack<CicleLayer> CicleStack { get; set; }

        /// <summary>
        /// Funciones que definen en el script
        /// </summary>
        internal Dictionary<string, Element> Functions { get; set; }

        private Engine _interprete;

        /// <summary>
        /// Motor de expresiones de éste contexto
        /// </summary>
        internal Engine InterpreterEngine
        {
            get
            {
                return _interprete;
            }
            set
            {
                _interprete = value;
                // From here on every variable and function lookup made by the engine's Core is
                // answered by this context's handlers.
                if (_interprete != null)
                {
                    _interprete.Core.OnGetVar += Core_OnGetVar;
                    _interprete.Core.OnGetFunction += Core_OnGetFunction;
                }
            }
        }

        /// <summary>
        /// Obtiene el valor de una variable del contexto
        /// </summary>
        /// <param name="name">nombre de la variable</param>
        /// <returns></returns>
        public Variable GetVariable(string name)
        {
            // A leading '@' selects the shared GlobalVars and anything else selects this context's
            // Variables. Unlike Core_OnGetVar, this lookup does not try MapSource or member data,
            // and it returns null when the name is absent.
            if (name.IndexOf('@') == 0)
            {
                if (this.GlobalVars.ContainsKey(name))
                    return GlobalVars[name];
            }
            else
            {
                if (this.Variables.ContainsKey(name))
                    return Variables[name];
            }

            return null;
        }

        /// <summary>
        /// Uses the same '@' rule and overwrites any existing entry. A write to a global is seen by
        /// every context that shares the GlobalVars dictionary.
        /// </summary>
        public void SetVariable(string name, Variable v)
        {
            if (name.IndexOf('@') == 0)
                this.GlobalVars[name] = v;
            else
                Variables[name] = v;
        }

        /// <summary>
        /// Builds the signature for a reflection lookup from the runtime types of the argument
        /// values, so every element must be non-null. An empty array gives null, which
        /// invokeFunction turns into an empty Type array.
        /// </summary>
        private System.Type[] TypesList(object[] parameters)
        {
            List<System.Type> l = new List<System.Type>();
            foreach (object o in parameters)
            {
                l.Add(o.GetType());
            }

            if (l.Count < 1)
                return null;
            return l.ToArray();
        }

        /// <summary>
        /// Parses a comma-separated list of type names. For example, "System.Int32,
        /// System.String&amp;" gives [Int32, String], because the '&amp;' by-ref marker is
        /// stripped. A "void" entry stops the parse, so "void" on its own gives an empty list and
        /// therefore null. Each name is tried with Type.GetType first and then searched for in the
        /// given assembly and in all loaded assemblies.
        /// </summary>
        private System.Type[] TypesList(System.Reflection.Assembly assembly, string paramTypes)
        {
            if (String.IsNullOrWhiteSpace(paramTypes))
                return null;

            List<System.Type> l = new List<System.Type>();

            foreach (string o in paramTypes.Split(','))
            {
                if (o.ToLower().Trim() == "void")
                    break;

                System.Type t = System.Type.GetType(o.Replace("&", "").Trim());
                if (t == null)
                {
                    t = this.GetType(assembly, o.Replace("&", "").Trim());
                    if (t == null)
                        throw new Exception("Tipo no reconocido:" + o.Replace("&", "").Trim());
                }

                l.Add(t);
            }

            if (l.Count < 1)
                return null;
            return l.ToArray();
        }

        /// <summary>
        /// Scans the loaded assemblies in AppDomain order and returns the first match, so a name
        /// defined in two assemblies resolves to the one loaded first. It throws instead of
        /// returning null, and the name must be the full type name including its namespace.
        /// </summary>
        internal System.Type GetType(string Name)
        {
            foreach (object o in AppDomain.CurrentDomain.GetAssemblies())
            {
                System.Type t = ((Assembly)o).GetType(Name);
                if (t != null)
                {
                    return t;
                }
            }
            throw new Exception("No se pudo encontrar el tipo:" + Name);
        }

        internal System.Type GetType(System.Reflection.Assembly currAssembly, string Name)
        {
            // A null assembly, which AssemblyLoaded returns for a negative index, skips straight
            // to searching every loaded assembly; a name the given assembly does not define falls
            // back to the same search.
            if (currAssembly == null)
                return this.GetType(Name);
            System.Type t = currAssembly.GetType(Name);

            if (t != null)
            {
                return t;
            }

            return this.GetType(Name);
        }

        /// <summary>
        /// Almacena un objeto para ser referenciado por su índice en la tabla de objetos y devuelve su índice
        /// </summary>
        /// <param name="obj"></param>
        /// <returns></returns>
        public int StoreObject(object obj)
        {
            // Append-only: in a table of 3 entries the new object gets index 3. Slots nulled by
            // CleanObjects are not reused, but TrunckObjectsTable shortens the table, and later
            // stores then reuse the indexes it removed.
            this.ObjectsTable.Add(obj);
            return (this.ObjectsTable.Count - 1);
        }

        /// <summary>
        /// Recupera un objeto a partir de su indice en la tabla de objetos
        /// </summary>
        /// <param name="idx"></param>
        /// <returns></returns>
        internal object GetObjectByIndex(int idx)
        {
            // Valid range is 0 to Count-1. A slot inside that range can still hold null after
            // CleanObjects has run.
            if (idx < 0 || idx > this.ObjectsTable.Count - 1)
                throw new Exception("El índice de objeto no es válido");

            return ObjectsTable[idx];
        }

        /// <summary>
        /// Obtiene una propiedad de un objeto específico
        /// </summary>
        /// <param name="obj"></param>
        /// <param name="propertyName"></param>
        /// <returns></returns>
        internal DataItem invokeGetter(object obj, string propertyName)
        {
            if (obj == null)
                throw new Exception("El objeto referenciado es nulo");

            if (String.IsNullOrWhiteSpace(propertyName))
                throw new Exception("Debe indicar el nombre de la propiedad");

            // The first character picks the conversion and is stripped from the name: '$' gives a
            // string, '#' gives a number, '&' stores the result as an object reference, and
            // anything else lets CreateBestTypeOfDataItem choose. For example, "#Length" on "abc"
            // returns numeric 3, and "&Parent" stores the parent object and returns its index.
            char resultCast = propertyName[0];

            switch (resultCast)
            {
                case '#':
                case '$':
                case '&':
                    propertyName = propertyName.Substring(1);
                    break;
            }

            // The lookup uses the exact, case-sensitive name and finds only public properties, and
            // a property without a public getter is rejected.
            PropertyInfo m = obj.GetType().GetProperty(propertyName);
            if (m == null)
                throw new Exception("No existe la propiedad '" + propertyName + "'");

            MethodInfo minfo = m.GetGetMethod();
            if (minfo == null)
                throw new Exception("No se puede obtener el getter de la propiedad '" + propertyName + "'");

            object res = minfo.Invoke(obj, null);

            switch (resultCast)
            {
                case '$':
                    return this.CreateStringDataItem(res);
                case '#':
                    return this.CreateNumericDataItem(res);
                case '&':
                    return this.CreateNumericDataItem(this.StoreObject(res));
                default:
                    return this.CreateBestTypeOfDataItem(res);
            }
        }

        /// <summary>
        /// Asigna un valor a una propiedad de un objeto
        /// </summary>
        /// <param name="obj"></param>
        /// <param name="propertyName"></param>
        /// <param name="value"></param>
        internal void invokeSetter(object obj, string propertyName, object value)
        {
            if (obj == null)
                throw new Exception("El objeto referenciado es nulo");

            if (String.IsNullOrWhiteSpace(propertyName))
                throw new Exception("Debe indicar el nombre de la propiedad");

            // A trailing '*' means the value is an index into the object table. For example,
            // "Owner*" with value 2 sets Owner to ObjectsTable[2]. Without the suffix the raw
            // value is passed to the setter unconverted.
            char resultCast = propertyName[propertyName.Length - 1];

            object val = value;

            if (resultCast == '*')
            {
                propertyName = propertyName.Substring(0, propertyName.Length - 1);

                try
                {
                    // Both a non-numeric value and an index out of range are reported with the
                    // same generic message.
                    val = GetObjectByIndex(Convert.ToInt32(value));
                }
                catch (Exception)
                {
                    throw new Exception("La referencia al objeto no es válida");
                }
            }

            PropertyInfo m = obj.GetType().GetProperty(propertyName);
            if (m == null)
                throw new Exception("No existe la propiedad '" + propertyName + "'");


            MethodInfo minfo = m.GetSetMethod();
            if (minfo == null)
                throw new Exception("No se puede obtener el setter de la propiedad '" + propertyName + "'");

            minfo.Invoke(obj, new object[] { val });
        }

        /// <summary>
        /// Validar que el objeto referenciado por índice es de tipo Assembly
        /// </summary>
        /// <param name="idx"></param>
        /// <returns></returns>
        private Assembly AssemblyLoaded(int idx)
        {
            // A negative index means no assembly was given, which lets the type search cover every
            // loaded assembly. A bad index or a slot that is not an Assembly is reported with one
            // message.
            if (idx < 0)
                return null;
            try
            {
                return (Assembly)this.ObjectsTable[idx];
            }
            catch (Exception)
            {
                throw new Exception("El objeto referenciado no es un ensamblado o la referencia no es válida.");
            }
        }

        /// <summary>
        /// Intenta definir la lista de tipos de parámetros que recibe un método
        /// </summary>
        /// <param name="assembly"></param>
        /// <param name="argsDefinition"></param>
        /// <param name="objectvalues"></param>
        /// <returns></returns>
        private System.Type[] ArgumentsTypes(Assembly assembly, string argsDefinition, object[] objectvalues)
        {
            // When the declaration is empty, parameter types are inferred from the runtime types
            // of the passed values; otherwise the declared list is parsed.
            if (String.IsNullOrWhiteSpace(argsDefinition))
                return TypesList(objectvalues);
            else
                return TypesList(assembly, argsDefinition);
        }

        /// <summary>
        /// Llama a la función mapeada
        /// </summary>
        /// <param name="fnc"></param>
        /// <param name="obj"></param>
        /// <param name="parameters"></param>
        /// <returns></returns>
        internal DataItem invokeFunction(FunctionInvoker fnc, object obj, object[] parameters)
        {
            try
            {
				// Steps: resolve the assembly, the target type and the parameter types, then find
				// the method, convert the arguments and invoke it. The '*' object markers are
				// removed before parsing, so "*System.IO.Stream, System.Int32" is parsed as two
				// plain types.
				var assembly = AssemblyLoaded(fnc.AssemblyIndex);
                var targetType = this.GetType(assembly, fnc.TypeName);
                var typesList = ArgumentsTypes(assembly, fnc.Arguments.Replace("*", ""), parameters);
                // GetMethod(string, Type[]) throws on a null array, so a call with no arguments
                // needs an empty array to find the parameterless overload.
                typesList = typesList == null ? new Type[0] : typesList;

                // The match requires the exact parameter types and a public method. The default
                // branch of Core_OnGetFunction passes a null target, so functions reached that way
                // must be static.
                MethodInfo method = targetType.GetMethod(fnc.MethodName, typesList);
                if (method == null)
                    throw new Exception("Método '" + fnc.MethodName + "' no encontrado con la firma indicada.");
                object res = null;
                if (parameters == null)
                {
                    res = method.Invoke(obj, null);
                }
                else
                {
                    // When arguments are declared, each value is converted to its declared type.
                    // Otherwise the values are passed as they are, which matches because the types
                    // were taken from those same values.
                    if (!String.IsNullOrWhiteSpace(fnc.Arguments))
                    {
                        //Pasamos los parámetros por referencia al objeto real
                        List<object> l = new List<object>();
                        var args = fnc.Arguments.Split(',');

                        var idxT = 0;
                        foreach (var o in parameters)
                        {
                            // Values beyond the number of declared types are dropped.
                            if(idxT > typesList.Length - 1)
                                break;
                            if(idxT <= args.Length - 1)//otros tipos
                            {
                                // A declared entry starting with '*' marks an object parameter: a
                                // value of 4 passes ObjectsTable[4]. If the value is not a valid
                                // index, it falls through to the enum or ChangeType conversion
                                // below.
                                if((args[idxT].Trim().IndexOf('*') == 0))//objeto?
                                {
                                    var obji = -1;
                                    
                                    try
                                    {
                                        obji = Convert.ToInt32(o);
                                    }
                                    catch (Exception)
                                    {
                                    }
                                    
                                    if (obji >= 0 && obji < this.ObjectsTable.Count)
                                    {                                        
                                    	l.Add(ObjectsTable[obji]);
                                    	idxT++;
                                    	continue;
                                    }
                                }
                            }

                            //Enum?
                            if (typesList[idxT].IsEnum)
                            {
                                // Enum parameters are parsed from the value's text, so both a
                                // member name and a number such as "5" are accepted; null becomes
                                // "0".
                                l.Add(System.Enum.Parse(typesList[idxT], ((o == null ? "0" : o.ToString()))));
                            }
                            else
                                l.Add(Convert.ChangeType(o, typesList[idxT]));

                            idxT++;
                        }

                        res = method.Invoke(obj, l.ToArray());
                    }
                    else
                        res = method.Invoke(obj, parameters);
                }
                return this.ReturnValue(fnc.ReturnType, res);
            }
            catch (Exception ex)
            {
                // Reflection wraps exceptions thrown by the target method in
                // TargetInvocationException, so the inner exception carries the useful text. A
                // DKLException contributes its ToString, which can add the error code and the
                // line. The inner text and the outer text are joined with no separator.
                Exception iex = ex.InnerException;
                string iexMsg = "";

                if (iex !=null)
                {
                    if (iex is DKLException)
                    {
                        iexMsg = iex.ToString();
                    }
                    else
                    {
                        iexMsg = iex.Message;
                    }
                }

                iexMsg += ex.Message;

                throw new Exception("Error en '" + fnc.FunctionName + ". (" + iexMsg + ")");
            }
        }

        /// <summary>
        /// Devuelve el valor de retorno de la función mapeada
        /// </summary>
        /// <param name="ReturnType">Tipo esperado de valor de retorno de la función mapeada</param>
        /// <param name="value">valor devuelto por la función</param>
        /// <returns></returns>
        private DataItem ReturnValue(DataTypes ReturnType, object value)
        {
            // A null result becomes a Null item whatever the declared type. A string type uses
            // ToString, an object type stores the value and returns its index, and any other type
            // goes through Convert.ToDecimal, which throws for non-numeric values; that error then
            // surfaces through invokeFunction's catch.
            if (value == null)
            {
                DataItem di = new DataItem();
                di.Null();
                return di;
            }

            switch (ReturnType)
            {
                case DataTypes.String:
                    return this.CreateStringDataItem(value);
                case DataTypes.Object:
                    return this.CreateNumericDataItem(this.StoreObject(value));
                default:
                    return this.CreateNumericDataItem(value);
            }
        }

        /// <summary>
        /// Evento de invocación de función
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void Core_OnGetFunction(object sender, EventGetFunction e)
        {
            // The name is lowercased before matching, so built-in names are case-insensitive. The
            // first four cases set ReturnValue and Done directly, while the rest pass the event on
            // to their helper.
            switch (e.FuncName.ToLower())
            {
                case "_import_library":
                    // Calls that allocate an object reference are refused while IN_SET_MODE is
                    // false; init2 sets the flag to true.
                    if(!this.IN_SET_MODE)
                      throw new Exception("No se puede alojar una referencia de objeto sin una sentencia 'ref'.");
                    
                    e.ReturnValue = this.CreateNumericDataItem(BuildInFunctions._net_load_assembly(this, e.Parameters[0].ToString()));
                    e.Done = true;
                    break;
                case "_map_function":
                    // Reads six parameters by position from a list, so a call with fewer of them
                    // throws ArgumentOutOfRangeException.
                    e.ReturnValue = this.CreateNumericDataItem(BuildInFunctions._net_map_function(this, Convert.ToDecimal(e.Parameters[0]), e.Parameters[1].ToString(), e.Parameters[2].ToString(), e.Parameters[3].ToString(), e.Parameters[4].ToString(), e.Parameters[5].ToString()));
                    e.Done = true;
                    break;
                case "_free":
                    e.ReturnValue = this.CreateNumericDataItem(BuildInFunctions._free(this, Convert.ToDecimal(e.Parameters[0])));
                    e.Done = true;
                    break;
                case "_new":
                    if(!this.IN_SET_MODE)
                      throw new Exception("No se puede alojar una referencia de objeto sin una sentencia 'ref'.");
                    
                    e.ReturnValue = this.CreateNumericDataItem(BuildInFunctions._new(this, e.Parameters));
                    e.Done = true;
                    break;
                case "_gettype":
                    BuildInFunctions._gettype(this, e);
                    break;
                case "_set":
                    BuildInFunctions._Setter(this, e);
                    break;
                case "_get":
                    BuildInFunctions._Getter(this, e);
                    break;
                case "_invoke":
                    BuildInFunctions._Invoke(this, e);
                    break;
                case "print":
                    BuildInFunctions._print(this, e);
                    break;
                case "write":
                    BuildInFunctions._write(this, e);
                    break;
                case "input":
                    BuildInFunctions._input(this, e);
                    break;
                case "stdin":
                    BuildInFunctions._stdin(this, e);
                    break;
                case "runscript":
                    BuildInFunctions._runscript(this, e);
                    break;
                case "runcode":
                    BuildInFunctions._runcode(this, e);
                    break;
                case "dump_gvars":
                    BuildInFunctions._dump_gvars(this, e);
                    break;
                case "dump_vars":
                    BuildInFunctions._dump_vars(this, e);
                    break;
                case "dump_objects":
                    BuildInFunctions._dump_objects(this, e);
                    break;
                case "dump_functions":
                    BuildInFunctions._dump_functions(this, e);
                    break;
                case "last_error":
                    BuildInFunctions._last_error(this, e);
                    break;
                case "dklversion":
                    BuildInFunctions._dklversion(this, e);
                    break;
                case "dkl_license_info":
                    BuildInFunctions._dkl_license_info(this, e);
                    break;
                case "last_error_code":
                    BuildInFunctions._last_error_code(this, e);
                    break;
                case "rise_error":
                    BuildInFunctions._rise_error(this, e);
                    break;
                case "errordet":
                    BuildInFunctions._errordet(this, e);
                    break;
                case "clear_exceptions":
                    BuildInFunctions._clear_exceptions(this, e);
                    break;
                case "pop_exception":
                    BuildInFunctions._pop_exception(this, e);
                    break;
                case "write_utf8":
                    BuildInFunctions._writeUTF8Bytes(this, e);
                    break;
                case "write_bytes":
                    BuildInFunctions._writeBytes(this, e);
                    break;
                case "eval":
                    BuildInFunctions._eval(this, e);
                    break;
                case "isset":
                    BuildInFunctions._IsSet(this, e);
                    break;
                case "vartype":
                    BuildInFunctions._TypeOf(this, e);
                    break;
                case "_null":
                    BuildInFunctions._null(this, e);
                    break;
                case "isnull":
                    BuildInFunctions._isnull(this, e);
                    break;
                case "ifnull":
                    BuildInFunctions._ifnull(this, e);
                    break;
                case "fxml":
                    BuildInFunctions._xmlfunc(this, e);
                    break;
                case "ftext":
                    BuildInFunctions._parsetext(this, e);
                    break;
                default: //otras funciones
                    
                    // Mapped .NET functions are tried before script functions. A name that matches
                    // neither leaves e unchanged here. resolveFunctionName is called again on each
                    // use and throws if the name is ambiguous.
                    if (this.FunctionsMap.ContainsKey(this.resolveFunctionName(e.FuncName)))
                    {
                        e.ReturnValue = invokeFunction(this.FunctionsMap[this.resolveFunctionName(e.FuncName)], null, e.Parameters.ToArray());
                        e.Done = true;
                    }
                    else if (this.Functions.ContainsKey(this.resolveFunctionName(e.FuncName)))
                    {
                        e.ReturnValue = this.ExecuteFunction(this.resolveFunctionName(e.FuncName), e.Parameters);
                        e.Done = true;
                    }
                    break;
            }
        }

        /// <summary>
        /// Resolution order: an exact mapped name; then the current namespace prefix, mapped before
        /// script; then an exact script name; then an alias of the top namespace; then every
        /// namespace in its usings. For example, in "app" with usings ["math","text"], "len"
        /// resolves to "text.len" when only that exists, and throws when "math.len" also exists.
        /// The same name being both mapped and scripted in one using counts twice and also throws.
        /// When nothing matches, or the stack is empty after the first check, fname is returned
        /// unchanged.
        /// </summary>
        public string resolveFunctionName(string fname)
        {
            if (this.FunctionsMap.ContainsKey(fname))
            {
                return fname;
            }
            if (NameSpaceStack.Count > 0)
            {
                var ns = NameSpaceStack.Peek();
                if (!string.IsNullOrEmpty(ns.name) && ns.name != "@global")
                {
                  if (this.FunctionsMap.ContainsKey(ns.name + "." + fname))
                  {
                      return (ns.name + "." + fname);
                  }
                  else if (this.Functions.ContainsKey(ns.name + "." + fname))
                  {
                      return (ns.name + "." + fname);
                  }
                }
                if (this.Functions.ContainsKey(fname))
                {
                    return fname;
                }
                else if (ns.alias.ContainsKey(fname))
                {
                    return ns.alias[fname];
                }
                var funcFoundCounter = 0;
                var mfname = "";
                for (var i = 0; i < ns.usings.Count; i++)
                {
                    var u = ns.usings.ElementAt(i);
                    if (this.FunctionsMap.ContainsKey(u + "." + fname))
                    {
                        funcFoundCounter++;
                        if(mfname == ""){
                          mfname = u + "." + fname;
                        }
                    }
                    if (this.Functions.ContainsKey(u + "." + fname))
                    {
                        funcFoundCounter++;
                        if(mfname == ""){
                          mfname = u + "." + fname;
                        }
                    }
                }
                if (funcFoundCounter > 1)
                {
                    throw new System.Exception("Nombre de función ambiguo, uno o más namespaces resuelven a funciones diferentes. Use un alias o el nombre completo de la función '" + fname + "'");
                }
                else if (funcFoundCounter == 1)
                {
                    return mfname;
                }
                
            }

            return fname;
        }

        /// <summary>
        /// When this equals the name being executed, the child context receives this context's
        /// PasteCode. The comparison is case-sensitive, whereas the Functions lookup ignores case.
        /// </summary>
        public string pasteCodeForFunction { get; set; }

        /// <summary>
        /// Ejecuta una función del script
        /// </summary>
        /// <param name="funcName"></param>
        /// <param name="parameters"></param>
        /// <returns></returns>
        public DataItem ExecuteFunction(string funcName, List<object> parameters)
        {
            // The indexer throws KeyNotFoundException for an unknown name, so callers resolve the
            // name first, as the default branch of Core_OnGetFunction does.
            var bFunc = this.Functions[funcName];
            var newCont = this.CreateSubContext();


            // The list is created once and handed to each child, so every nested call shares one
            // list.
            if(this.lastTreeFromFunctionInvoke == null){
                this.lastTreeFromFunctionInvoke = new List<IChild>();
            }
            newCont.lastTreeFromFunctionInvoke = this.lastTreeFromFunctionInvoke;
            if(this.pasteCodeForFunction == funcName){
                newCont.PasteCode = this.PasteCode;
            }


            //asignar paametros
            Interpreter intp = new Interpreter();
            var fArgs = new List<string>();
            fArgs.AddRange(intp.FunctionArgs(bFunc).ToArray());
            // Arguments bind strictly by position and there are no defaults, so the counts must
            // match exactly.
            if (fArgs.Count != parameters.Count)
                throw new System.Exception("Número de parámetros incorrectos en la llamada");
            for (var i = 0; i < fArgs.Count; i++)
            {
                Interpreter.CreateVar(newCont, fArgs[i], parameters[i]);
            }
            string currentNS = null;
            // A function with a namespace attribute renames the top namespace entry for the
            // duration of the call, and the child sees this because the stack is shared. The
            // caller's namespace is added to usings so its functions still resolve unqualified.
            // For example, a caller in "app" calling a function in "math" runs with top "math" and
            // usings containing "app". Peek throws InvalidOperationException on an empty stack.
            if(bFunc.Attributes.ContainsKey("namespace") && !String.IsNullOrWhiteSpace(bFunc.Attributes["namespace"])){
                var ns = bFunc.Attributes["namespace"].Trim();
				currentNS = this.NameSpaceStack.Peek().name;
                if(!this.NameSpaceStack.Peek().usings.Contains(currentNS)){
                    this.NameSpaceStack.Peek().usings.Add(currentNS);
                }
                this.NameSpaceStack.Peek().name = ns;
                
            }
            intp.Perform(bFunc.Childs, newCont);
            // ExceptionState is a bool copied into the child when it is created, not shared, so
            // the child's error flag has to be raised on the caller by hand.
            if (newCont.ExceptionState)
            {
                this.ExceptionState = true;
                this.Exceptions.Push(newCont.Exceptions.Peek());
            }

            // Releases the reference counts held by the child's locals, so objects used only
            // inside the call become eligible for CleanObjects.
            newCont.UnsetAllLocalVars();

            if(currentNS != null && this.NameSpaceStack.Count > 0){
                this.NameSpaceStack.Peek().name = currentNS;
                if(this.NameSpaceStack.Peek().usings.Contains(currentNS)){
                    this.NameSpaceStack.Peek().usings.Remove(currentNS);
                }
            }

            if (newCont.LastReturn != null)
            {
                return newCont.LastReturn;
            }
            // A function that ends without a return yields numeric 0, not Null.
            return new DataItem { NumericValue = 0 };
        }

        public IList<IChild> lastTreeFromFunctionInvoke {get; set;}

        /// <summary>
        /// Evento de obtener valor de variable
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void Core_OnGetVar(object sender, EventGetVar e)
        {
            // Lookup order: '@' names read GlobalVars and fall back to member data; other names
            // try the MapVars mapping into MapSource, then locals, then member data. For example,
            // with MapVars {"x":"y"}, reading x returns MapSource's y even when a local x exists.
            // A mapping whose target MapSource lacks falls through to the locals.
            if (e.VarName.IndexOf('@') == 0)
            {
                if (this.GlobalVars.ContainsKey(e.VarName))
                {
                    e.VarValue = this.GlobalVars[e.VarName];
                }
                else
                {
                    var di = BuildInSentences.getMemberData(this, e.VarName);
                    if (di != null)
                        e.VarValue = di;
                    else
                        throw new Exception("Variable global '" + e.VarName + "' no definida.");
                }
            }
            else if(this.MapVars != null && this.MapSource != null && this.MapVars.ContainsKey(e.VarName) && this.MapSource.Variables.ContainsKey(this.MapVars[e.VarName]))
            {
                e.VarValue = this.MapSource.Variables[this.MapVars[e.VarName]];
            }
            else if (this.Variables.ContainsKey(e.VarName))
            {
                e.VarValue = this.Variables[e.VarName];
            }
            else
            {
                var di = BuildInSentences.getMemberData(this, e.VarName);
                if (di != null)
                    e.VarValue = di;
                else
                    throw new Exception("Variable '" + e.VarName + "' no definida en el contexto actual.");
            }
        }

        /// <summary>
        /// Almacena un objeto en la tabla de objetos del script y devuelve su índice
        /// </summary>
        /// <param name="obj"></param>
        /// <returns></returns>
        public decimal CreateObject(object obj)
        {
            // Same append as StoreObject, but returns the index as a decimal ready to be placed in
            // a numeric DataItem.
            this.ObjectsTable.Add(obj);
            return (decimal)(this.ObjectsTable.Count - 1);
        }

        /// <summary>
        /// Devuelve el índice correspondiente al objeto referenciado por una variable
        /// </summary>
        /// <param name="varName"></param>
        /// <returns></returns>
        public int ObjectIndex(string varName)
        {
            // Checks that the variable exists, is not null or in an error state, is a reference,
            // and holds an index inside the table. For example, a value of 7 with a table of 5
            // entries throws the out-of-range error.
            if (String.IsNullOrWhiteSpace(varName))
                throw new Exception("Nombre de variable requerido");

            int idx = -1;



            if (varName.IndexOf('@') == 0)//global var
            {
                if (!this.GlobalVars.ContainsKey(varName))
                    throw new Exception("Variable no existe o está inicializada");
                if (this.GlobalVars[varName].IsNull || this.GlobalVars[varName].IsError)
                    throw new Exception("Variable de referencia nula o en estado de error");
                if (!this.GlobalVars[varName].IsReference)
                    throw new Exception("Variable de tipo por valor no se puede usar como referencia");

                idx = Convert.ToInt32(this.GlobalVars[varName].NumericValue);
            }
            else
            {
                if (!this.Variables.ContainsKey(varName) && BuildInSentences.checkVarMap(varName, this) == null)
                    throw new Exception("Variable no existe o no está inicializada");

                if (this.Variables[varName].IsNull || this.Variables[varName].IsError)
                    throw new Exception("Variable de referencia nula o en estado de error");

                if (!this.Variables[varName].IsReference)
                    throw new Exception("Variable de tipo por valor no se puede usar como referencia");

                idx = Convert.ToInt32(this.Variables[varName].NumericValue);
            }

            if (idx > (this.ObjectsTable.Count - 1) || idx < 0)
                throw new Exception("Variable de referencia contiene un valor fuera de rango");

            return idx;
        }

        /// <summary>
        /// Devuelve el objeto referenciado en la variable especificada
        /// </summary>
        /// <param name="varName"></param>
        /// <returns></returns>
        public object GetObject(string varName)
        {
            // Can return null when the slot was cleared by CleanObjects.
            int idx = this.ObjectIndex(varName);
            return this.ObjectsTable[idx];
        }

        /// <summary>
        /// Establece un objeto como referencia de una variable
        /// </summary>
        /// <param name="varName"></param>
        /// <param name="obj"></param>
        public void SetObject(string varName, object obj)
        {
            // Replaces the object in place, so every variable holding the same index sees the new
            // object.
            int idx = this.ObjectIndex(varName);
            this.ObjectsTable[idx] = obj;
        }

        public ContextBlock()
        {
            // A root context gets a fresh engine with the two quoting and escape flags turned on.
            // init then makes it FirstContext.
            this.InterpreterEngine = new Engine();
            this.InterpreterEngine.UsarEscapeEstiloC = true;
            this.InterpreterEngine.UsarSimpleYDobleComilla = true;
            init();
        }

        public ContextBlock(bool noinit)
        {
            this.InterpreterEngine = new Engine();
            this.InterpreterEngine = new Engine();
            this.InterpreterEngine.UsarEscapeEstiloC = true;
            this.InterpreterEngine.UsarSimpleYDobleComilla = true;
            // Passing true runs only init2 and leaves the shared tables null, for the caller to
            // supply them, as CreateSubContext does through its object initializer.
            if (!noinit)
                init();
            else
                init2();
        }

        public ContextBlock(Engine engine)
        {
            // The given engine is used as it is, without setting the two flags the other
            // constructors turn on.
            this.InterpreterEngine = engine;
            init();
        }

        /// <summary>
        /// Elemento imprimible padre del subcontexto
        /// </summary>
        public Element ParentCurrentPrintableElement { get; set; }

        public bool SubContext { get; set; }

        /// <summary>
        /// Anidación del contexto actual respecto al contexto raiz
        /// </summary>
        internal int Anidacion { get; set; }
        /// <summary>
        /// Secuencia de posición de elementos imprimibles en la cadena de salida final con relación a los indices de los contextos
        /// </summary>
        internal Stack<Element> PrintableSequence { get; set; }

        /// <summary>
        /// Contexto raiz
        /// </summary>
        public Caltafen.ContextBlock ParentContext { get; set; }

        /// <summary>
        /// Crea un contexto secundario a partir del actual
        /// </summary>
        /// <returns></returns>
        public ContextBlock CreateSubContext()
        {
            // The object initializer runs after the constructor, so init2's fresh conditional,
            // loop, switch and record stacks stay private to the child, while the tables listed
            // here are shared by reference. The parent's FunctionsMap replaces the one init2
            // created. Variables, MapVars and MapSource are not copied, and nesting depth grows by
            // one from the root's 0.
            return new ContextBlock(true)
            {
                ParentContext = this,
                ObjectsTable = this.ObjectsTable,
                GlobalVars = this.GlobalVars,
                Functions = this.Functions,
                FunctionsMap = this.FunctionsMap,
                Exceptions = this.Exceptions,
                ExceptionState = this.ExceptionState,
                ObjectsInUse = this.ObjectsInUse,
                Anidacion = this.Anidacion + 1,
                PrintableSequence = this.PrintableSequence,
                CurrentPrintableElement = this.CurrentPrintableElement,
                NameSpaceStack = this.NameSpaceStack,
                SubContext = true,
                ExposedVars = new HashSet<string>()
            };
        }

        /// <summary>
        /// Set to a new empty set for each sub-context; a root context leaves it null.
        /// </summary>
        public HashSet<string> ExposedVars { get; set; }

        /// <summary>
        /// Maps a local variable name to a variable name in MapSource; Core_OnGetVar reads through
        /// this mapping only when both properties are set.
        /// </summary>
        public Dictionary<string,string> MapVars { get; set; }

        public ContextBlock MapSource { get; set; }

        public List<IChild> PasteCode { get; set; }

        /// <summary>
        /// Hashtable de objetos en uso por variables en el contexto actual
        /// </summary>
        internal Dictionary<int, int> ObjectsInUse { get; set; }

        /// <summary>
        /// Establece que una variable de referencia está en uso
        /// </summary>
        /// <param name="varname"></param>
        internal void SetObjectVar(string varname)
        {
            // Missing and non-reference variables are ignored, and conversion failures are
            // swallowed. Two variables holding index 2 bring its count to 2.
            var varRef = this.GetVariable(varname);
            if (varRef == null)
                return;
            if (!varRef.IsReference)
                return;
            try
            {
                var idx = Convert.ToInt32(varRef.NumericValue);
                if (this.ObjectsInUse.ContainsKey(idx))
                    this.ObjectsInUse[idx] = this.ObjectsInUse[idx] + 1;
                else
                    this.ObjectsInUse[idx] = 1;
            }
            catch
            {
            }
        }

        /// <summary>
        /// Marca como no referenciada a una variable
        /// </summary>
        /// <param name="varname"></param>
        internal void UnsetObjectVar(string varname)
        {
            // Decrements the count and removes the entry when it reaches zero, which lets
            // CleanObjects null the slot and TrunckObjectsTable drop it from the tail.
            var varRef = this.GetVariable(varname);
            if (varRef == null)
                return;
            if (!varRef.IsReference)
                return;
            try
            {
                var idx = Convert.ToInt32(varRef.NumericValue);
                if (this.ObjectsInUse.ContainsKey(idx))
                {
                    this.ObjectsInUse[idx] = this.ObjectsInUse[idx] - 1;
                    if (this.ObjectsInUse[idx] < 1)
                        this.ObjectsInUse.Remove(idx);
                }
            }
            catch
            {
            }
        }

        internal bool IN_SET_MODE { get; set; }

        /// <summary>
        /// Remueve objetos de la tabla de objetos que no estén en uso
        /// </summary>
        internal void CleanObjects()
        {
            // Nulls every slot without a positive count but keeps the slot itself, so indexes held
            // by other variables keep pointing at the same positions.
            for (int i = 0; i < this.ObjectsTable.Count; i++)
            {
                if (this.ObjectsInUse.ContainsKey(i))
                {
                    if (this.ObjectsInUse[i] < 1)
                        this.ObjectsTable[i] = null;
                }
                else
                    this.ObjectsTable[i] = null;
            }
        }

        /// <summary>
        /// Remueve objetos no usados desde el final de la tabla de objetos
        /// </summary>
        internal void TrunckObjectsTable()
        {
            // With no index in use the table is left as it is. For example, with 10 entries and
            // indexes {1,4} in use, entries 5 to 9 are removed, leaving 5.
            if (this.ObjectsInUse.Count < 1)
                return;

            var maxObj = this.ObjectsInUse.Keys.Max();

            if (maxObj < (this.ObjectsTable.Count - 1))
                this.ObjectsTable.RemoveRange(maxObj + 1, this.ObjectsTable.Count - maxObj - 1);
        }

        /// <summary>
        /// Elimina las referencias de los objetos en uso cuando las variables locales se remueven
        /// </summary>
        internal void UnsetAllLocalVars()
        {
            // UnsetObjectVar changes only ObjectsInUse, not Variables, so modifying it during this
            // enumeration is allowed.
            foreach (var o in this.Variables)
            {
                if (o.Value.IsReference)
                {
                    this.UnsetObjectVar(o.Key);
                }
            }
        }

        /// <summary>
        /// Inicializa propiedades para subcontextos
        /// </summary>
        private void init2()
        {
            // Each control stack starts with one base layer, so Peek works even at the top level
            // of a script; the switch stack and record definitions start empty. Function mapping
            // names ignore case.
            RecordDefinitions = new Stack<IDictionary<string, object>>();

            ConditionalStack = new Stack<ConditionalLayer>();
            ConditionalStack.Push(new ConditionalLayer());

            CicleStack = new Stack<CicleLayer>();
            CicleStack.Push(new CicleLayer());

            FunctionsMap = new Dictionary<string, FunctionInvoker>(StringComparer.OrdinalIgnoreCase);

            SwitchValueStack = new Stack<SwitchLayer>();

            IN_SET_MODE = true;
        }

        /// <summary>
        /// Static, so one value is shared by every context and thread in the AppDomain; init
        /// overwrites it on every root construction.
        /// </summary>
        private static ContextBlock _FirstContext;

        /// <summary>
        /// Root context of the run in progress; each run sets its own and gives back the previous
        /// one when it ends.
        /// </summary>
        public static ContextBlock FirstContext
        {
            get
            {
                return _FirstContext;
            }
            set
            {
                _FirstContext = value;
            }
        }

        /// <summary>
        /// Inicializa las propiedades básicas del contexto
        /// </summary>
        private void init()
        {
            // Root-only tables are created here and handed to sub-contexts by reference. Function
            // names ignore case while global variable names do not.
            PrintableSequence = new Stack<Element>();
            Exceptions = new Stack<DKLException>();
            Functions = new Dictionary<string, Element>(StringComparer.OrdinalIgnoreCase);
            GlobalVars = new Dictionary<string, Variable>();
            ObjectsInUse = new Dictionary<int, int>();
            ObjectsTable = new List<object>();
            MainContext = true;

            FirstContext = this;

            init2();
        }

        public DataItem Eval(string expression)
        {
            // The expression is stored on the engine before evaluation, and any lookups during
            // evaluation go through this context's handlers. An error result is turned into an
            // exception carrying the engine's message.
            this.InterpreterEngine.Expression = expression;
            DataItem r = this.InterpreterEngine.EVal();
            if (r.IsError || r.Type == DataTypes.Error)
            {
                throw new Exception("Error en expresión: " + r.Message);
            }
            return r;
        }
    }
}
