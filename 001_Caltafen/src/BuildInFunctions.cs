/*
 * Implements the interpreter's built-in functions: console input and output, running nested
 * scripts, inspecting the error stack, dumping variables and objects, and .NET interop through
 * reflection. Most of them take a ContextBlock and an EventGetFunction, check how many parameters
 * there are, read e.Parameters, set e.ReturnValue to a data item built by the context, and set
 * e.Done. _free, _new, _net_load_assembly and _net_map_function take typed arguments and return a
 * value directly. Scripts hold .NET objects as integer indexes into context.ObjectsTable: _new,
 * _gettype, _null and _dkl_license_info store objects and return their index, while _Getter,
 * _Setter, _Invoke and _writeBytes turn an index back into an object. _net_map_function registers
 * a FunctionInvoker under an alias in FunctionsMap, and _Invoke refuses any alias that is not
 * registered there.
 */
using System;
using System.Text;
using System.Linq;
using System.Collections;
using System.Collections.Generic;
using System.Reflection;
using System.Diagnostics;
using System.IO;

namespace Caltafen
{
    internal class BuildInFunctions
    {
        /// <summary>
        /// Sorts a value into the codes that _TypeOf also reports: 0 for null or DBNull, 1 for
        /// string, 2 for any built-in numeric type, and 3 for everything else. The type match is
        /// exact, so a boxed int 5 gives 2, while a bool, char or DateTime gives 3.
        /// </summary>
        public static int TypeOfObject(object obj)
        {
            if (obj == null)
            {
                return 0;
            }
            if (DBNull.Value == obj)
            {
                return 0;
            }
            Type tobj = obj.GetType();
            if (tobj.Equals(typeof(string)))
            {
                return 1;
            }
            if (tobj.Equals(typeof(byte)) || tobj.Equals(typeof(sbyte)) || tobj.Equals(typeof(short)) ||
                tobj.Equals(typeof(ushort)) || tobj.Equals(typeof(int)) || tobj.Equals(typeof(uint)) ||
                tobj.Equals(typeof(long)) || tobj.Equals(typeof(ulong)) || tobj.Equals(typeof(float)) ||
                tobj.Equals(typeof(double)) || tobj.Equals(typeof(decimal)))
            {
                return 2;
            }
            return 3;
        }

        /// <summary>
        /// Takes an optional prompt, which is written without a newline, then reads one line from
        /// the console. Console.ReadLine returns null at end of input, and that becomes an empty
        /// string. Passing more than one parameter throws.
        /// </summary>
        public static void _input(ContextBlock context, EventGetFunction e)
        {
            if (e.Parameters.Count > 1)
            {
                throw new Exception("Parámetros incorrectos en input");
            }
            if (e.Parameters.Count == 1)
            {
                Console.Write((e.Parameters[0] ?? "").ToString());
            }
            e.ReturnValue = context.CreateStringDataItem(Console.ReadLine() ?? "");
            e.Done = true;
        }

        /// <summary>
        /// Takes either one parameter (the script) or three (the script, a second string argument,
        /// and an ObjectsTable index whose object is passed to Program.Run), and returns the run's
        /// string result. A DKLException is rewrapped with its full ToString so its details
        /// survive; any other exception keeps only its Message.
        /// </summary>
        public static void _runscript(ContextBlock context, EventGetFunction e)
        {
            if (e.Parameters.Count != 1 && e.Parameters.Count != 3)
            {
                throw new Exception("Parámetros incorrectos en runscript");

            }
            string scriptResult = "";
            try
            {
                if (e.Parameters.Count == 1)
                {
                    // With a single parameter, the second argument is an empty string and no
                    // object is passed.
                    scriptResult = Program.Run(e.Parameters[0].ToString(), "", null);
                }
                else
                {
                    // The third parameter goes through Convert.ToInt32, which rounds a decimal to
                    // the nearest even integer (2.5 becomes 2), before the object lookup.
                    scriptResult = Program.Run(e.Parameters[0].ToString(), e.Parameters[1].ToString(), context.GetObjectByIndex(Convert.ToInt32(e.Parameters[2])));
                }
            }
            catch (DKLException x)
            {
                throw new Exception("Error al invocar runscript. (" + x.ToString() + ") ");
            }
            catch (Exception ex)
            {
                throw new Exception("Error al invocar runscript. " + ex.Message);
            }
            e.ReturnValue = context.CreateStringDataItem(scriptResult);
            e.Done = true;
        }

        /// <summary>
        /// Takes the same one-or-three parameter forms as _runscript and wraps errors the same way,
        /// but delegates to Program.RunCode.
        /// </summary>
        public static void _runcode(ContextBlock context, EventGetFunction e)
        {
            if (e.Parameters.Count != 1 && e.Parameters.Count != 3)
            {
                throw new Exception("Parámetros incorrectos en runcode");

            }
            string scriptResult = "";
            try
            {
                if (e.Parameters.Count == 1)
                {
                    scriptResult = Program.RunCode(e.Parameters[0].ToString(), "", null);
                }
                else
                {
                    scriptResult = Program.RunCode(e.Parameters[0].ToString(), e.Parameters[1].ToString(), context.GetObjectByIndex(Convert.ToInt32(e.Parameters[2])));
                }
            }
            catch (DKLException x)
            {
                throw new Exception("Error al invocar runcode. (" + x.ToString() + ") ");
            }
            catch (Exception ex)
            {
                throw new Exception("Error al invocar runscript. " + ex.Message);
            }
            e.ReturnValue = context.CreateStringDataItem(scriptResult);
            e.Done = true;
        }

        /// <summary>
        /// Sets the process-wide static DKLException.OnlyMessage to the inverse of the argument, so
        /// errordet(true) turns detailed error text on and errordet(false) leaves only the message.
        /// Convert.ToBoolean treats any nonzero number as true, accepts the strings "true" or
        /// "false", and throws FormatException on a string such as "1", which ends up in the
        /// generic catch. Returns 0.
        /// </summary>
        public static void _errordet(ContextBlock context, EventGetFunction e)
        {
            if (e.Parameters.Count != 1)
            {
                throw new Exception("Parámetros incorrectos en errordet");

            }
            try
            {
                DKLException.OnlyMessage = !Convert.ToBoolean(e.Parameters[0]);
            }
            catch (DKLException x)
            {
                throw new Exception("Error al invocar errordet. (" + x.ToString() + ") ");
            }
            catch (Exception ex)
            {
                throw new Exception("Error al invocar errordet. " + ex.Message);
            }
            e.ReturnValue = context.CreateNumericDataItem(0);
            e.Done = true;
        }

        /// <summary>
        /// Reads standard input to the end and returns it as one string, decoded with
        /// Console.InputEncoding. The optional parameter is applied as the base stream's
        /// ReadTimeout in milliseconds before reading starts.
        /// </summary>
        public static void _stdin(ContextBlock context, EventGetFunction e)
        {
            if (e.Parameters.Count > 1)
            {
                throw new Exception("Parámetros incorrectos en stdin");

            }
            String s = "";
            using (var reader = new StreamReader(Console.OpenStandardInput(), Console.InputEncoding))
            {
                if (e.Parameters.Count == 1)
                {
                    reader.BaseStream.ReadTimeout = Convert.ToInt32(e.Parameters[0]);
                }
                // Disposing the reader at the end of the using block also disposes the stream that
                // OpenStandardInput returned.
                s = reader.ReadToEnd();
            }
            e.ReturnValue = context.CreateStringDataItem(s);
            e.Done = true;
        }

        /// <summary>
        /// Writes the first parameter followed by a newline and ignores any further parameters. A
        /// null parameter prints an empty line. Returns 0.
        /// </summary>
        public static void _print(ContextBlock context, EventGetFunction e)
        {
            if (e.Parameters.Count < 1)
            {
                throw new Exception("Parámetros incorrectos en print");

            }
            Console.WriteLine((e.Parameters[0] ?? "").ToString());
            e.ReturnValue = context.CreateNumericDataItem(0);
            e.Done = true;
        }

        /// <summary>
        /// Works like _print but writes without a trailing newline.
        /// </summary>
        public static void _write(ContextBlock context, EventGetFunction e)
        {
            if (e.Parameters.Count < 1)
            {
                throw new Exception("Parámetros incorrectos en write");

            }
            Console.Write((e.Parameters[0] ?? "").ToString());
            e.ReturnValue = context.CreateNumericDataItem(0);
            e.Done = true;
        }

        /// <summary>
        /// Releases an ObjectsTable slot. The decimal handle is truncated to int, so 3.9 becomes 3.
        /// Only the upper bound is checked: with 5 slots, a pointer of 5 is greater than 4 and
        /// throws.
        /// </summary>
        public static decimal _free(ContextBlock context, decimal pointer)
        {
            int target = (int)pointer;
            if (target > context.ObjectsTable.Count - 1)
            {
                throw new Exception("Referencia a objeto fuera del intervalo de la tabla");
            }

            // The slot is set to null first, and then its in-use counter is lowered but never
            // below zero. CleanObjects and TrunckObjectsTable then run on the updated table.
            context.ObjectsTable[target] = null;
            if (context.ObjectsInUse.ContainsKey(target))
            {
                if (context.ObjectsInUse[target] > 0)
                {
                    context.ObjectsInUse[target]--;
                }
            }
            context.CleanObjects();
            context.TrunckObjectsTable();
            return 0;
        }

        /// <summary>
        /// Expects an object index and a member name, and returns whatever context.invokeGetter
        /// yields. A negative index hands invokeGetter a null target instead of failing.
        /// </summary>
        public static void _Getter(ContextBlock context, EventGetFunction e)
        {
            if (e.Parameters.Count != 2)
            {
                throw new Exception("Parámetros incorrectos en _get");
            }

            int indice = -1;
            object obj = null;
            try
            {
                // A null first parameter falls back to -1, which gives a null target. A failed
                // conversion or an out-of-range table access is caught and reported as an invalid
                // first argument.
                indice = Convert.ToInt32(e.Parameters[0] ?? -1);
                if (indice >= 0)
                {
                    obj = context.ObjectsTable[indice];
                }
            }
            catch (Exception)
            {
                throw new Exception("El primer argumento de _get no es válido");
            }

            e.ReturnValue = context.invokeGetter(obj, (e.Parameters[1] ?? "").ToString());
            e.Done = true;
        }

        /// <summary>
        /// Expects an object index, a member name and a value, resolves the index the same way
        /// _Getter does, and always returns a null data item.
        /// </summary>
        public static void _Setter(ContextBlock context, EventGetFunction e)
        {
            if (e.Parameters.Count != 3)
            {
                throw new Exception("Parámetros incorrectos en _set");
            }

            int indice = -1;
            object obj = null;
            try
            {
                indice = Convert.ToInt32(e.Parameters[0] ?? -1);
                if (indice >= 0)
                {
                    obj = context.ObjectsTable[indice];
                }
            }
            catch (Exception)
            {
                throw new Exception("El primer argumento de _set no es válido");
            }

            context.invokeSetter(obj, (e.Parameters[1] ?? "").ToString(), e.Parameters[2]);
            e.ReturnValue = context.CreateNullDataItem();
            e.Done = true;
        }

        /// <summary>
        /// Expects an object index and an alias registered by _net_map_function, followed by any
        /// number of call arguments. The alias is checked before the index is resolved, so an
        /// unknown alias is reported even when the index is also bad.
        /// </summary>
        public static void _Invoke(ContextBlock context, EventGetFunction e)
        {
            if (e.Parameters.Count < 2)
            {
                throw new Exception("Parámetros incorrectos en la función implícita _invoke");
            }
            string funcname = (e.Parameters[1] ?? "").ToString();
            int indice = -1;
            object obj = null;
            if (!context.FunctionsMap.ContainsKey(funcname))
            {
                throw new Exception("El método que está intentando invocar con el alias '" + funcname + "' no está en el mapa de funciones, use _map_function");
            }
            try
            {
                indice = Convert.ToInt32(e.Parameters[0] ?? -1);
                if (indice >= 0)
                {
                    obj = context.ObjectsTable[indice];
                }
            }
            catch (Exception)
            {
                throw new Exception("El primer argumento de _invoke '" + funcname + "' no es válido");
            }

            if (e.Parameters.Count > 2)
            {
                // Parameters from position 2 onward become the argument array. For example,
                // _invoke(3, "f", 1, "a") passes [1, "a"] to the function mapped as "f".
                e.ReturnValue = context.invokeFunction(context.FunctionsMap[funcname], obj, e.Parameters.GetRange(2, e.Parameters.Count - 2).ToArray());
            }
            else
            {
                // With exactly two parameters, the argument array passed is null, not an empty
                // array.
                e.ReturnValue = context.invokeFunction(context.FunctionsMap[funcname], obj, null);
            }
            e.Done = true;
        }

        /// <summary>
        /// Creates an instance of a resolved type, stores it through StoreObject and returns that
        /// result. The parameter layout depends on the count and on whether the first parameter is
        /// a string. ("T") resolves T by name and passes no arguments. ("T", x) passes x as the
        /// only constructor argument. (3, "T") looks T up in the assembly stored at slot 3. (-1,
        /// "T") resolves T by name. Returns -1 when no type is found.
        /// </summary>
        public static object _new(ContextBlock context, List<object> parametros)
        {
            if (parametros.Count < 1)
            {
                throw new Exception("Faltan parámetros de la función _new");
            }
            Type tipo = null;
            List<object> prms = new List<object>();
            switch (parametros.Count)
            {
                case 1:
                    tipo = context.GetType(parametros[0].ToString());
                    break;
                case 2:
                    // The runtime type of the first parameter decides the form: a string is a type
                    // name, and anything else is read as an assembly index followed by a type
                    // name.
                    if (parametros[0] is string)
                    {
                        tipo = context.GetType(parametros[0].ToString());
                        prms.Add(parametros[1]);
                    }
                    else
                    {
                        try
                        {
                            if (Convert.ToInt32(parametros[0]) >= 0)
                            {
                                // If the stored object is not an Assembly, the cast throws
                                // InvalidCastException, which is wrapped in the catch below.
                                tipo = context.GetType((Assembly)context.GetObjectByIndex(Convert.ToInt32(parametros[0])), parametros[1].ToString());
                            }
                            else
                            {
                                tipo = context.GetType(parametros[1].ToString());
                            }
                        }
                        catch (Exception x)
                        {
                            throw new Exception("No se pudo crear una instancia del tipo indicado", x);
                        }
                    }
                    break;
                default:
                    // With three or more parameters and a string first, every parameter after the
                    // first is a constructor argument.
                    if (parametros[0] is string)
                    {
                        tipo = context.GetType(parametros[0].ToString());
                        for (int idx = 1; idx < parametros.Count; idx++)
                        {
                            prms.Add(parametros[idx]);
                        }
                    }
                    else
                    {
                        try
                        {
                            if (Convert.ToInt32(parametros[0]) >= 0)
                            {
                                tipo = context.GetType((Assembly)context.GetObjectByIndex(Convert.ToInt32(parametros[0])), parametros[1].ToString());
                            }
                            else
                            {
                                tipo = context.GetType(parametros[1].ToString());
                            }
                            // In the assembly-index form, the type name sits at position 1, so
                            // constructor arguments start at position 2.
                            for (int idx = 2; idx < parametros.Count; idx++)
                            {
                                prms.Add(parametros[idx]);
                            }
                        }
                        catch (Exception x)
                        {
                            throw new Exception("No se pudo crear una instancia del tipo indicado", x);
                        }
                    }

                    break;
            }
            if (tipo != null)
            {

                object instancia;

                // Activator.CreateInstance picks the constructor that matches the runtime types of
                // the arguments. With no arguments, the parameterless constructor is used.
                if (prms.Count > 0)
                {
                    instancia = Activator.CreateInstance(tipo, prms.ToArray());
                }
                else
                {
                    instancia = Activator.CreateInstance(tipo);
                }
                return context.StoreObject(instancia);
            }
            // Reached when context.GetType returned null, so the script receives -1 instead of an
            // object handle.
            return -1;
        }

        /// <summary>
        /// A name containing "PublicKeyToken" is treated as a full assembly name and loaded with
        /// Assembly.Load. Anything else is treated as a file path. A bare file name such as
        /// "Lib.dll" is resolved against the entry assembly's directory. A path that already has a
        /// directory part is passed unchanged, and Assembly.LoadFile expects an absolute path.
        /// </summary>
        public static decimal _net_load_assembly(ContextBlock context, string fileorfullname)
        {
            Assembly assembly = null;
            if (fileorfullname.IndexOf("PublicKeyToken") < 0)
            {
                if (string.IsNullOrWhiteSpace(Path.GetDirectoryName(fileorfullname)))
                {
                    fileorfullname = Path.Combine(Path.GetDirectoryName(System.Reflection.Assembly.GetEntryAssembly().Location), Path.GetFileName(fileorfullname));
                }
                assembly = Assembly.LoadFile(fileorfullname);
            }
            else
            {
                assembly = Assembly.Load(fileorfullname);
            }
            if (assembly != null)
            {
                // The loaded assembly is registered through context.CreateObject, and that call's
                // result is returned to the script.
                return context.CreateObject(assembly);
            }
            else
            {
                throw new Exception("No se pudo cargar el ensamblado");
            }
        }

        /// <summary>
        /// Registers, or replaces, the alias funcname in FunctionsMap with a FunctionInvoker
        /// describing the assembly slot, type, method and argument description. Only the upper
        /// bound of ref_assembly is checked against the table size. Returns 0.
        /// </summary>
        public static decimal _net_map_function(ContextBlock context, decimal ref_assembly, string typefullname, string methodname, string funcname, string arguments, string returnType)
        {
            if (ref_assembly > context.ObjectsTable.Count - 1)
            {
                throw new Exception("Variable de referencia de objeto con indice inválido");
            }
            // A negative index skips the assembly check and is stored in AssemblyIndex as it is.
            if (Convert.ToInt32(ref_assembly) >= 0)
            {
                try
                {
                    // The cast only checks that the slot holds an Assembly. A failed cast is
                    // reported as the referenced object not being an assembly.
                    Assembly asse = (Assembly)context.ObjectsTable[Convert.ToInt32(ref_assembly)];
                }
                catch (Exception)
                {
                    throw new Exception("El objeto referenciado no es un ensamblado");
                }
            }
            var fi = new FunctionInvoker();
            fi.AssemblyIndex = Convert.ToInt32(ref_assembly);
            fi.TypeName = typefullname;
            fi.MethodName = methodname;
            fi.FunctionName = funcname;
            fi.Arguments = arguments;
            // The return-type text is trimmed first. A leading '*' maps to Object, "$" or "string"
            // in any case maps to String, and everything else maps to Numeric. For example, "
            // *obj" gives Object, "String" gives String, and "int" gives Numeric.
            if (returnType.Trim().IndexOf('*') == 0)
            {
                fi.ReturnType = DataTypes.Object;
            }
            else
            {
                if (returnType.Trim().ToLower() == "$" || returnType.Trim().ToLower() == "string")
                {
                    fi.ReturnType = DataTypes.String;
                }
                else
                {
                    fi.ReturnType = DataTypes.Numeric;
                }
            }
            // The indexer overwrites an existing entry, so mapping the same alias twice keeps only
            // the last definition.
            context.FunctionsMap[fi.FunctionName] = fi;
            return 0;
        }

        public static void _dump_gvars(ContextBlock context, EventGetFunction e)
        {
            if (e.Parameters.Count != 0)
            {
                throw new Exception("Parámetros incorrectos en 'dump_gvars");

            }
            // Formats the global variables in the name=value layout that _dumpv produces.
            e.ReturnValue = context.CreateStringDataItem(_dumpv(context.GlobalVars));
            e.Done = true;
        }

        /// <summary>
        /// Evaluates the text with context.Eval and returns its result data item directly. A null
        /// parameter evaluates an empty string.
        /// </summary>
        public static void _eval(ContextBlock context, EventGetFunction e)
        {
            if (e.Parameters.Count != 1)
            {
                throw new Exception("Parámetros incorrectos en 'eval");

            }
            e.ReturnValue = context.Eval((e.Parameters[0] ?? "").ToString());
            e.Done = true;
        }

        /// <summary>
        /// Builds a new Interpreter on every call and returns the text with its marks replaced
        /// through replaceMarks in this context. A null parameter gives an empty string.
        /// </summary>
        public static void _parsetext(ContextBlock context, EventGetFunction e)
        {
            if (e.Parameters.Count != 1)
            {
                throw new Exception("Parámetros incorrectos en 'evaltext");

            }
            var interp = new Interpreter();

            if (e.Parameters[0] != null)
            {
                e.ReturnValue = context.CreateStringDataItem(interp.replaceMarks(context, e.Parameters[0].ToString()));
            }
            else
            {
                e.ReturnValue = context.CreateStringDataItem("");
            }
            e.Done = true;
        }

        /// <summary>
        /// Ignores its parameters. When a printable element is current, it serializes that
        /// element's children at depth 0, concatenates them, and then clears them. Otherwise it
        /// serializes lastTreeFromFunctionInvoke.
        /// </summary>
        public static void _xmlfunc(ContextBlock context, EventGetFunction e)
        {
            string strXML = "";
            if (context.CurrentPrintableElement != null)
            {
                if (context.CurrentPrintableElement.Childs != null)
                {
                    foreach (IChild child in context.CurrentPrintableElement.Childs)
                    {
                        strXML += Document.GetXML(child, 0);
                    }
                    context.CurrentPrintableElement.Childs.Clear();
                }
            }
            else
            {
                if (context.lastTreeFromFunctionInvoke != null)
                {
                    foreach (IChild child in context.lastTreeFromFunctionInvoke)
                    {
                        strXML += Document.GetXML(child, 0);
                    }
                }
            }

            // lastTreeFromFunctionInvoke is cleared on both paths, so a captured tree is returned
            // by one call at most and is discarded when the printable-element path was taken.
            if (context.lastTreeFromFunctionInvoke != null)
            {
                context.lastTreeFromFunctionInvoke.Clear();
            }
            e.ReturnValue = context.CreateStringDataItem(strXML);
            e.Done = true;
        }

        public static void _dump_vars(ContextBlock context, EventGetFunction e)
        {
            if (e.Parameters.Count != 0)
            {
                throw new Exception("Parámetros incorrectos en 'dump_gvars");

            }
            // Dumps this context's own Variables, unlike _dump_gvars, which dumps GlobalVars.
            e.ReturnValue = context.CreateStringDataItem(_dumpv(context.Variables));
            e.Done = true;
        }

        public static void _dump_functions(ContextBlock context, EventGetFunction e)
        {
            if (e.Parameters.Count != 0)
            {
                throw new Exception("Parámetros incorrectos en 'dump_gvars");

            }
            // Lists functions from ContextBlock.FirstContext regardless of which context the call
            // came from.
            e.ReturnValue = context.CreateStringDataItem(_dumpf());
            e.Done = true;
        }

        /// <summary>
        /// Lists the mapped .NET aliases first and then the script-defined functions, one name per
        /// "\n"-terminated line. Returns an empty string when there is no first context. A name
        /// found in both maps appears twice.
        /// </summary>
        internal static string _dumpf()
        {
            string s = "";
            if (ContextBlock.FirstContext == null)
            {
                return s;
            }
            if (ContextBlock.FirstContext.FunctionsMap != null)
            {
                foreach (KeyValuePair<string, FunctionInvoker> keyValuePair in ContextBlock.FirstContext.FunctionsMap)
                {
                    s = s + keyValuePair.Key + "\n";
                }
            }
            if (ContextBlock.FirstContext.Functions != null)
            {
                foreach (KeyValuePair<string, Element> keyValuePair2 in ContextBlock.FirstContext.Functions)
                {
                    s = s + keyValuePair2.Key + "\n";
                }
            }
            return s;
        }

        public static void _dump_objects(ContextBlock context, EventGetFunction e)
        {
            if (e.Parameters.Count != 0)
            {
                throw new Exception("Parámetros incorrectos en 'dump_gvars");

            }
            e.ReturnValue = context.CreateStringDataItem(_dumpo(context));
            e.Done = true;
        }

        /// <summary>
        /// Writes one line per table slot in the form index:inUse|type. The inUse part stays empty
        /// when no counter exists. For example, slot 2 holding a StringBuilder with count 1 gives
        /// "2:1|System.Text.StringBuilder", and a released slot 4 with no counter gives "4:|NULL".
        /// </summary>
        internal static string _dumpo(ContextBlock context)
        {
            StringBuilder s = new StringBuilder();

            int idx = 0;
            foreach (object obj in context.ObjectsTable)
            {
                string sref = "";
                string sinuse = "";
                if (obj == null)
                {
                    sref = "NULL";
                }
                else
                {
                    sref = obj.GetType().FullName;
                }
                if (context.ObjectsInUse.ContainsKey(idx))
                {
                    sinuse = context.ObjectsInUse[idx].ToString();
                }
                s.AppendLine(idx.ToString() + ":" + sinuse + "|" + sref);
                idx++;
            }
            return s.ToString();
        }

        /// <summary>
        /// Writes one name=content line per variable. Strings are quoted, a null string shows
        /// NULL_STR, and errors are prefixed with "Error: ". Types not listed, such as Object,
        /// leave the content empty. For example, a numeric reference x holding 3 gives "x=3
        /// Reference".
        /// </summary>
        internal static string _dumpv(IDictionary<string, Variable> col)
        {
            StringBuilder s = new StringBuilder();

            foreach (KeyValuePair<string, Variable> elem in col)
            {
                string simpleContent = "";

                switch (elem.Value.Type)
                {
                    case DataTypes.Error:
                        simpleContent = "Error: " + elem.Value.Message;
                        break;
                    case DataTypes.Null:
                        simpleContent = "NULL";
                        break;
                    case DataTypes.Numeric:
                        simpleContent = elem.Value.NumericValue.ToString();
                        break;
                    case DataTypes.String:
                        if (elem.Value.StringValue == null)
                        {
                            simpleContent = "NULL_STR";
                        }
                        else
                        {
                            simpleContent = "\"" + elem.Value.StringValue + "\"";
                        }
                        break;
                }

                if (elem.Value.IsReference)
                {
                    simpleContent += " Reference";
                }

                s.AppendLine(elem.Key + "=" + simpleContent);
            }
            return s.ToString();
        }

        public static void _last_error(ContextBlock context, EventGetFunction e)
        {
            if (e.Parameters.Count != 0)
            {
                throw new Exception("Parámetros incorrectos en 'last_error'");
            }

            // Peek leaves the exception on the stack, so repeated calls report the same error
            // until it is popped or cleared. An empty stack returns an empty string.
            DKLException x = context.Exceptions.Count > 0 ? context.Exceptions.Peek() : null;
            if (x != null)
            {
                e.ReturnValue = context.CreateStringDataItem(x.ToString());
            }
            else
            {
                e.ReturnValue = context.CreateStringDataItem("");
            }
            e.Done = true;
        }

        public static void _dklversion(ContextBlock context, EventGetFunction e)
        {
            if (e.Parameters.Count != 0)
            {
                throw new Exception("Parámetros incorrectos en 'dklversion'");
            }
            // Used when the executing assembly reports no version.
            string vers = "1.0.0.0";
            if (Assembly.GetExecutingAssembly().GetName().Version != null)
                vers = Assembly.GetExecutingAssembly().GetName().Version.ToString();

            e.ReturnValue = context.CreateStringDataItem(vers);
            e.Done = true;
        }

        public static void _last_error_code(ContextBlock context, EventGetFunction e)
        {
            if (e.Parameters.Count != 0)
            {
                throw new Exception("Parámetros incorrectos en 'last_error_code'");
            }

            // The code of the most recent exception is read without removing it. -1 means the
            // stack is empty.
            DKLException x = context.Exceptions.Count > 0 ? context.Exceptions.Peek() : null;
            if (x != null)
            {
                e.ReturnValue = context.CreateNumericDataItem(x.DKLErrorCode);
            }
            else
            {
                e.ReturnValue = context.CreateNumericDataItem(-1);
            }
            e.Done = true;
        }

        public static void _clear_exceptions(ContextBlock context, EventGetFunction e)
        {
            if (e.Parameters.Count != 0)
            {
                throw new Exception("Parámetros incorrectos en 'clear_exceptions'");
            }

            context.Exceptions.Clear();
            e.ReturnValue = context.CreateNumericDataItem(0);
            e.Done = true;
        }

        /// <summary>
        /// Removes the most recent exception. Returns 1 if one was removed and 0 if the stack was
        /// already empty, so a script can drain the stack in a loop.
        /// </summary>
        public static void _pop_exception(ContextBlock context, EventGetFunction e)
        {
            if (e.Parameters.Count != 0)
            {
                throw new Exception("Parámetros incorrectos en 'pop_exception'");
            }

            if (context.Exceptions.Count > 0)
            {
                context.Exceptions.Pop();
                e.ReturnValue = context.CreateNumericDataItem(1);
            }
            else
            {
                e.ReturnValue = context.CreateNumericDataItem(0);
            }
            e.Done = true;
        }

        /// <summary>
        /// Expects an error code and a message, and throws a DKLException carrying both. The
        /// function never sets ReturnValue or Done. Convert.ToInt32 rounds the code to the nearest
        /// even integer, so 2.5 becomes 2 and 3.5 becomes 4.
        /// </summary>
        public static void _rise_error(ContextBlock context, EventGetFunction e)
        {
            if (e.Parameters.Count != 2)
            {
                throw new Exception("Parámetros incorrectos en 'rise_error'");
            }

            DKLException x = new DKLException((e.Parameters[1] ?? "").ToString());
            x.DKLErrorCode = Convert.ToInt32(e.Parameters[0]);

            throw x;
        }

        /// <summary>
        /// Encodes the text as UTF-8 and writes the raw bytes to the standard output stream, which
        /// bypasses the encoding Console.Write would use. Returns 0.
        /// </summary>
        public static void _writeUTF8Bytes(ContextBlock context, EventGetFunction e)
        {
            if (e.Parameters.Count < 1)
            {
                throw new Exception("Parámetros incorrectos en write");

            }
            string s = (e.Parameters[0] ?? "").ToString();

            using (var stdout = Console.OpenStandardOutput())
            {
                byte[] byteBuffer = Encoding.UTF8.GetBytes(s);
                stdout.Write(byteBuffer, 0, byteBuffer.Length);
                stdout.Close();
            }
            e.ReturnValue = context.CreateNumericDataItem(0);
            e.Done = true;
        }

        /// <summary>
        /// Expects an ObjectsTable index that refers to a byte[], and writes those bytes unchanged
        /// to standard output.
        /// </summary>
        public static void _writeBytes(ContextBlock context, EventGetFunction e)
        {
            if (e.Parameters.Count < 1)
            {
                throw new Exception("Parámetros incorrectos en write");
            }
            object value = null;
            try
            {
                // Any failure during conversion or lookup is swallowed here, leaving value null,
                // so a bad index is reported as a null byte array.
                value = context.GetObjectByIndex(Convert.ToInt32(e.Parameters[0]));
            }
            catch { }
            if (value == null)
            {
                throw new Exception("El arreglo de Bytes no puede ser Null");
            }
            if (!(value is byte[]))
            {
                throw new Exception("Se esperaba un arreglo de Bytes, sin embargo se recibió un tipo '" + e.Parameters[0].GetType().FullName + "'");
            }
            using (var stdout = Console.OpenStandardOutput())
            {
                byte[] Bytes = (byte[])value;
                stdout.Write(Bytes, 0, Bytes.Length);
                stdout.Close();
            }
            e.ReturnValue = context.CreateNumericDataItem(0);
            e.Done = true;
        }

        public static void _IsSet(ContextBlock context, EventGetFunction e)
        {
            if (e.Parameters.Count != 1)
            {
                throw new Exception("Parámetros incorrectos en 'isset");

            }
            string varname = (e.Parameters[0] ?? "").ToString();
            // Passes the boolean result of whether GetVariable finds the named variable to
            // CreateNumericDataItem.
            e.ReturnValue = context.CreateNumericDataItem(context.GetVariable(varname) != null);
            e.Done = true;
        }

        /// <summary>
        /// Reports a variable's type with the codes of TypeOfObject. The reference test comes
        /// first, so a reference always gives 3 even when it is null. The result is -1 when the
        /// variable does not exist or has another type, such as Error.
        /// </summary>
        public static void _TypeOf(ContextBlock context, EventGetFunction e)
        {
            if (e.Parameters.Count != 1)
            {
                throw new Exception("Parámetros incorrectos en 'typeof");

            }
            string varname = (e.Parameters[0] ?? "").ToString();
            int varType = -1;
            var v = context.GetVariable(varname);
            if (v != null)
            {
                if (v.IsReference)
                {
                    varType = 3;
                }
                else if (v.IsNull)
                {
                    varType = 0;
                }
                else if (v.Type == DataTypes.String)
                {
                    varType = 1;
                }
                else if (v.Type == DataTypes.Numeric)
                {
                    varType = 2;
                }
            }
            e.ReturnValue = context.CreateNumericDataItem(varType);
            e.Done = true;
        }

        public static void _dkl_license_info(ContextBlock context, EventGetFunction e)
        {
            if (e.Parameters.Count != 0)
            {
                throw new Exception("Parámetros incorrectos en 'dkl_license_info()'");
            }
            e.Done = true;
            // Stores Program.LicenseInfo in the object table and returns the handle from
            // StoreObject.
            e.ReturnValue = context.CreateNumericDataItem(context.StoreObject(Program.LicenseInfo));
        }

        public static void _null(ContextBlock context, EventGetFunction e)
        {
            if (e.Parameters.Count != 0)
            {
                throw new Exception("La función _null no debe contener parámetros");
            }
            e.Done = true;
            // Gives a script an object handle whose slot holds null, which _isnull and _ifnull can
            // then test.
            e.ReturnValue = context.CreateNumericDataItem(context.StoreObject(null));
        }

        public static void _isnull(ContextBlock context, EventGetFunction e)
        {
            if (e.Parameters.Count != 1)
            {
                throw new Exception("Falta un parámetro para la función isnull");
            }
            e.Done = true;
            // Returns 1 when the slot at the given index holds null and 0 otherwise. The index is
            // not range-checked here.
            e.ReturnValue = context.CreateNumericDataItem(context.ObjectsTable[Convert.ToInt32(e.Parameters[0])] == null ? 1 : 0);
        }

        public static void _ifnull(ContextBlock context, EventGetFunction e)
        {
            if (e.Parameters.Count != 2)
            {
                throw new Exception("Parámetros incorrectos en la función ifnull");
            }
            e.Done = true;
            // When the slot is null, the second parameter is returned. Otherwise the first
            // parameter, the index itself, is returned. For example, ifnull(4, 7) gives 7 if slot
            // 4 is null and 4 otherwise.
            e.ReturnValue = context.CreateNumericDataItem(context.ObjectsTable[Convert.ToInt32(e.Parameters[0])] == null ? Convert.ToDecimal(e.Parameters[1]) : Convert.ToDecimal(e.Parameters[0]));
        }

        /// <summary>
        /// Resolves a Type either by name (one parameter) or by assembly index plus name (two
        /// parameters), stores the Type object and returns its handle. A negative index falls back
        /// to lookup by name. Any other parameter count, or a type that cannot be resolved, throws.
        /// </summary>
        public static void _gettype(ContextBlock context, EventGetFunction e)
        {
            Type tipo = null;
            switch (e.Parameters.Count)
            {
                case 1:
                    tipo = context.GetType(e.Parameters[0].ToString());
                    break;
                case 2:
                    try
                    {
                        if (Convert.ToInt32(e.Parameters[0]) >= 0)
                        {
                            tipo = context.GetType((Assembly)context.GetObjectByIndex(Convert.ToInt32(e.Parameters[0])), e.Parameters[1].ToString());
                        }
                        else
                        {
                            tipo = context.GetType(e.Parameters[1].ToString());
                        }
                    }
                    catch (Exception x)
                    {
                        throw new Exception("No se pudo obtener el tipo indicado.", x);
                    }
                    break;
                default:
                    throw new Exception("Parámetros inválidos");
            }

            if (tipo != null)
            {
                e.ReturnValue = context.CreateNumericDataItem(context.StoreObject(tipo));
                e.Done = true;
                return;
            }
            throw new Exception("No se pudo obtener el tipo indicado");
        }
    }
}
