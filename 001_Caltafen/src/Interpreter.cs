/*
 * Walks a parsed source tree and builds an output tree from it. Elements flagged Perform are
 * sentences run against a shared ContextBlock. Every other element is copied, with its #<...>
 * marks replaced by values, and becomes output. Perform dispatches each sentence by its
 * lower-cased name, visits the children through procChilds, and afterwards pops whatever switch,
 * conditional, record or namespace layer the sentence pushed. Control flow lives on the context
 * stacks: ConditionalStack for if chains, CicleStack for breaks, SwitchValueStack for switch
 * values and PrintableSequence for the open output element. A failure becomes a recorded
 * DKLException and puts the context in exception state, where only exception-handler sentences
 * run.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace Caltafen
{
    /// <summary>
    /// Holds no fields; all interpretation state travels in the ContextBlock passed to each call,
    /// so one instance serves every nested Perform call.
    /// </summary>
    class Interpreter
    {
        /// <summary>
        /// Interpreta la estructura del documento de origen
        /// </summary>
        public List<IChild> Perform(Element element, ContextBlock context)
        {
            // result is what this element contributes to its caller's output. parent starts as the
            // same list and is switched to the copied element's Childs for output elements, so the
            // children's output nests inside the copy.
            List<IChild> result = new List<IChild>();
            List<IChild> parent = result;

            // Every failure below, including throws from built-in sentences, is caught at the end
            // of this method. A failing child therefore returns normally to its parent's
            // procChilds, and the parent's own stack cleanup still runs.
            try
            {
                //si aborta la ejecución del código, entonces, desde cualquier posición, se aborta la ejecución completa
                if (context.Abort) return result;
                //si está dentro de un bloque de ciclos y se pide un break, entonces no continúa en las siguientes posiciones
                if (context.CicleStack.Peek().Break) return result;

                // Perform marks a sentence to execute; any other element is an output element
                // handled by the copy branch below.
                if (element.Perform)
                {
                    string elementName = element.Name.ToLower();
                    // In exception state the handler is the only sentence honoured; every other
                    // sentence returns with no output, and its children are not visited. If
                    // sentence_EXCEPTION_HANDLER accepts, the handler body runs and its output
                    // goes to this element's result.
                    if (context.ExceptionState)
                    {
                        if (elementName == "dkli-exception-handler")
                        {
                            if (BuildInSentences.sentence_EXCEPTION_HANDLER(element, context))
                            {
                                this.procChilds(context, element.Childs, parent);
                            }
                            return result;
                        }
                        else
                            return result;
                    }
                    else if (!context.ExceptionState || context.IgnoreExceptions)
                    {

                        //si está activo el modo de depuración paso apaso, este método pondrá al programa en pausa mostrará opciones
                        //de verificación de variables y objetos.
                        this.stepbystep(element, context);

                        // Outside a sub-context, the tree collected from a function invocation is
                        // reset before each sentence; procChilds only routes output into it while
                        // a sub-context is active.
                        if (!context.SubContext)
                            context.lastTreeFromFunctionInvoke = null;


                        // Cases that return skip both the shared child pass and the post-children
                        // cleanup. Cases that break fall through to procChilds on this element's
                        // children and then to the pop switch further down.
                        switch (elementName)
                        {
                            // Assignments, like most non-branching sentences, record themselves as
                            // LastElement of the current conditional layer. A following else or
                            // elseif then throws, because only if or elseif may precede them.
                            case "dkli-let": BuildInSentences.sentence_LET(element, context, false); context.ConditionalStack.Peek().LastElement = element; return result;
                            case "dkli-ref": BuildInSentences.sentence_LET(element, context, true); context.ConditionalStack.Peek().LastElement = element; return result;
                            case "dkli-point": BuildInSentences.sentence_POINT(element, context); context.ConditionalStack.Peek().LastElement = element; return result;

                            // After the children of if, elseif and else, the ConditionalStack is
                            // popped once, so each of these cases that breaks must leave one extra
                            // layer on it. A false condition returns before both the children and
                            // that pop.
                            case "dkli-if":
                                if (BuildInSentences.sentence_IF(element, context))
                                    break;
                                else
                                    return result;

                            // The switch value is evaluated once and held in a SwitchLayer. The
                            // extra CicleLayer lets a break inside a case stop the remaining
                            // sibling cases through the Break check at the top of Perform. Both
                            // layers are popped after the children, so that Break never reaches an
                            // enclosing loop.
                            case "dkli-switch":
                                {
                                    if (!element.Attributes.ContainsKey("expression")) throw new Exception("Se esperaba una expresión en la sentencia 'switch'");
                                    context.SwitchValueStack.Push(new SwitchLayer(context.Eval(element.Attributes["expression"])));
                                    // An error result is popped back off before throwing, so no
                                    // SwitchLayer is left without a matching post-children pop.
                                    if (context.SwitchValueStack.Peek().Value.IsError)
                                    {
                                        string switchError = context.SwitchValueStack.Pop().Value.Message;
                                        throw new Exception(switchError);
                                    }

                                    context.CicleStack.Push(new CicleLayer());
                                    break;
                                }

                            // default runs only if no earlier sibling case has matched. A default
                            // placed before the matching case therefore still runs, and the later
                            // case then runs as well.
                            case "dkli-default":
                                {
                                    if (context.SwitchValueStack.Peek() == null) throw new Exception("La sentencia 'default' debe estar dentro de un bloque 'switch'");
                                    if (!context.SwitchValueStack.Peek().CaseUsed) break;
                                    return result;
                                }

                            // Cases are tested in source order and each match sets CaseUsed;
                            // several matching cases all run unless one of them contains a break.
                            // The case value must have exactly the switch value's type, limited to
                            // null, numeric or string: with switch value 3, case 3 matches, case 4
                            // is skipped and case "3" throws the type mismatch.
                            case "dkli-case":
                                {
                                    if (!element.Attributes.ContainsKey("expression")) throw new Exception("Se esperaba una expresión en la sentencia 'case'");
                                    if (context.SwitchValueStack.Peek() != null)
                                    {
                                        DataItem caseexpr = context.Eval(element.Attributes["expression"]);
                                        if (caseexpr.IsError) throw new Exception(caseexpr.Message);
                                        if (caseexpr.Type != context.SwitchValueStack.Peek().Value.Type) throw new Exception("Tipos no coinciden");
                                        if (caseexpr.Type != DataTypes.Null && caseexpr.Type != DataTypes.Numeric && caseexpr.Type != DataTypes.String)
                                            throw new Exception("No se pueden comparar objetos en un bloque 'switch-case'");
                                        // Two nulls always match, because the type check above has
                                        // already made both sides null.
                                        if ((caseexpr.Type == DataTypes.Null) ||
                                            (caseexpr.Type == DataTypes.Numeric && caseexpr.NumericValue == context.SwitchValueStack.Peek().Value.NumericValue) ||
                                            (caseexpr.Type == DataTypes.String && caseexpr.StringValue == context.SwitchValueStack.Peek().Value.StringValue)) {
                                            context.SwitchValueStack.Peek().CaseUsed = true; 
                                            break;
                                        }
                                        else
                                            return result;
                                    }
                                    else
                                        throw new Exception("La sentencia 'case' debe estar dentro de un bloque 'switch'");
                                }

                            // elseif reads LastElement and LastResult from the enclosing
                            // conditional layer, which holds what the preceding if or elseif
                            // sibling left there. If an earlier branch already succeeded, this
                            // branch and its children are skipped.
                            case "dkli-elseif":
                                {
                                    if (context.ConditionalStack.Peek().LastElement == null)
                                        throw new Exception("Use 'else if' después de un bloque 'if' y antes de un bloque 'else'");
                                    if (context.ConditionalStack.Peek().LastElement.Name.ToLower() != "dkli-if" && context.ConditionalStack.Peek().LastElement.Name.ToLower() != "dkli-elseif")
                                        throw new Exception("Use 'else if' después de un bloque 'if' o 'else if' y antes de un bloque 'else'");
                                    if (!context.ConditionalStack.Peek().LastResult)
                                    {
                                        if (BuildInSentences.sentence_IF(element, context))
                                            break;
                                        else
                                            return result;
                                    }
                                    else
                                        return result;
                                }

                            // else overwrites LastElement with itself before testing, so a second
                            // else, or an elseif after it, fails the name check. When no earlier
                            // branch succeeded, it pushes the layer that the post-children pop
                            // removes.
                            case "dkli-else":
                                {
                                    if (context.ConditionalStack.Peek().LastElement == null)
                                        throw new Exception("Use 'else' después de un bloque 'if' y 'else if'");
                                    if (context.ConditionalStack.Peek().LastElement.Name.ToLower() != "dkli-if" && context.ConditionalStack.Peek().LastElement.Name.ToLower() != "dkli-elseif")
                                        throw new Exception("Use 'else' después de un bloque 'if' y 'else if'");

                                    context.ConditionalStack.Peek().LastElement = element;
                                    if (context.ConditionalStack.Peek().LastResult)
                                        return result;
                                    context.ConditionalStack.Push(new ConditionalLayer());                                    
                                    break;
                                }
                            case "dkli-include":
                                {
                                    BuildInSentences.sentence_INCLUDE(element, context);
                                    break;
                                }
                            // Each pass gets a fresh CicleLayer, so a break only ends this loop
                            // and is discarded with the layer. Children are processed here into
                            // the same output list on every pass: three passes that emit a
                            // paragraph give three copies. The case returns, so the shared child
                            // pass below does not run the children again.
                            case "dkli-while":
                                while (BuildInSentences.sentence_WHILE(element, context))
                                {
                                    context.CicleStack.Push(new CicleLayer());
                                    if (!this.procChilds(context, element.Childs, parent))
                                    {
                                        context.CicleStack.Pop();
                                        break;
                                    }

                                    // Leaving on ExceptionState or Abort stops the loop as soon as
                                    // a child fails or aborts, without evaluating the condition
                                    // again.
                                    if (context.CicleStack.Peek().Break || context.ExceptionState || context.Abort)
                                    {
                                        context.CicleStack.Pop();
                                        break;
                                    }

                                    context.CicleStack.Pop();

                                }
                                // Recording the loop as LastElement makes an else or elseif placed
                                // right after it throw.
                                context.ConditionalStack.Peek().LastElement = element;
                                return result;

                            // for requires var, start and test. A missing or blank step defaults
                            // to var+1, and that default is written back into the element's
                            // attributes. With var i, start 0 and test i<3, the body runs for i =
                            // 0, 1 and 2 and stops when i reaches 3.
                            case "dkli-for":
                                {
                                    if (!element.Attributes.ContainsKey("var")) throw new Exception("Debe indicar la variable a iterar en el ciclo 'for'");
                                    if (!element.Attributes.ContainsKey("start")) throw new Exception("Debe indicar un valor inicial para la variable del ciclo 'for'");
                                    if (!element.Attributes.ContainsKey("test")) throw new Exception("Debe indicar una expresión lógica para el ciclo 'for'");
                                    if (!element.Attributes.ContainsKey("step")) element.Attributes["step"] = element.Attributes["var"] + "+1";
                                    if (string.IsNullOrWhiteSpace(element.Attributes["step"])) element.Attributes["step"] = element.Attributes["var"] + "+1";
                                    // The start value and each step go through the checked
                                    // CreateVar overload, so the step expression must keep the
                                    // variable's type. The loop variable is left in the variables
                                    // after the loop ends.
                                    CreateVar(context, element.Attributes["var"], element.Attributes["start"], false);
                                    // evalOrThrow turns an evaluation error into an exception; any
                                    // non-zero numeric result counts as true.
                                    while (evalOrThrow(context, element.Attributes["test"]).NumericValue != 0)
                                    {
                                        context.CicleStack.Push(new CicleLayer());
                                        if (!this.procChilds(context, element.Childs, parent))
                                        {
                                            context.CicleStack.Pop();
                                            break;
                                        }

                                        if (context.CicleStack.Peek().Break || context.ExceptionState || context.Abort)
                                        {
                                            context.CicleStack.Pop();
                                            break;
                                        }
                                        // The step runs only after a complete pass. A break,
                                        // exception or abort leaves before it, so the variable
                                        // keeps the value of the interrupted pass.
                                        CreateVar(context, element.Attributes["var"], element.Attributes["step"], false);
                                        context.CicleStack.Pop();

                                    }
                                    context.ConditionalStack.Peek().LastElement = element;
                                    return result;
                                }

                            case "dkli-repeat":
                                {
                                    if (!element.Attributes.ContainsKey("times")) throw new Exception("No indicó la cantidad de repeticiones, use la sintaxis 'repeat n', en donde n es un valor, variable o expresión numérica.");
                                    
                                    // The times expression is evaluated again before each pass and
                                    // truncated by the int cast. So 2.9 gives two passes, zero or
                                    // a negative value gives none, and a body that changes a
                                    // variable in the expression changes the count.
                                    for (var i = 0; i < ((int)context.Eval(element.Attributes["times"]).NumericValue); i++)
                                    {
                                        context.CicleStack.Push(new CicleLayer());
                                        if (!this.procChilds(context, element.Childs, parent))
                                        {
                                            context.CicleStack.Pop();
                                            break;
                                        }

                                        if (context.CicleStack.Peek().Break || context.ExceptionState || context.Abort)
                                        {
                                            context.CicleStack.Pop();
                                            break;
                                        }
                                        context.CicleStack.Pop();
                                    }
                                    context.ConditionalStack.Peek().LastElement = element;
                                    return result;
                                }

                            // break only flags the innermost CicleLayer. Siblings after it then
                            // return at the Break check at the top of Perform, and the enclosing
                            // loop or switch reads the flag and discards it.
                            case "dkli-break":
                                {
                                    context.CicleStack.Peek().Break = true;
                                    context.ConditionalStack.Peek().LastElement = element;
                                    return result;
                                }

                            // that and call both clean context objects after running. call does so
                            // before its error check, so the cleanup also happens when the
                            // expression fails.
                            case "dkli-that": { BuildInSentences.sentence_THAT(element, context); context.ConditionalStack.Peek().LastElement = element; context.CleanObjects(); break; }
                            case "dkli-call": { if (!element.Attributes.ContainsKey("expression")) throw new Exception("Se esperaba una función o expresión"); DataItem callResult = context.Eval(element.Attributes["expression"]); context.ConditionalStack.Peek().LastElement = element; context.CleanObjects(); if (callResult.IsError) throw new Exception(callResult.Message); break; }

                            // function and return hand the whole element to their sentence, so
                            // their children are never walked here.
                            case "dkli-function": { BuildInSentences.sentence_FUNCTION(element, context); return result; }
                            case "dkli-return": { BuildInSentences.sentence_RETURN(element, context); return result; }

                            // Outside exception state, a handler is skipped together with its
                            // body; it only runs through the exception branch at the top.
                            case "dkli-exception-handler":
                                {
                                    return result;
                                }

                            // Of the record sentences, using-record, new-record, record-member and
                            // record-new-member get a RecordDefinitions pop after their children;
                            // the set and get sentences get none.
                            case "dkli-using-record": { BuildInSentences.sentence_USING_RECORD(element, context); break; }
                            case "dkli-new-record": { BuildInSentences.sentence_NEW_RECORD(element, context); break; }
                            case "dkli-set-record-member": { BuildInSentences.sentence_SET_MEMBER(element, context); break; }
                            case "dkli-set-record-member-inline": { BuildInSentences.sentence_SET_MEMBER_INLINE(element, context); break; }
                            case "dkli-get-record-value": { BuildInSentences.sentence_GET_MEMBER(element, context); break; }
                            case "dkli-record-member": { BuildInSentences.sentence_MEMBER(element, context); break; }
                            case "dkli-record-new-member": { BuildInSentences.sentence_NEW_MEMBER(element, context); break; }

                            case "dkli-text": { BuildInSentences.sentence_TEXT(element, context); return result; }
                            case "dkli-expose": { BuildInSentences.sentence_EXPOSE(element, context); return result; }
                            case "dkli-go": { BuildInSentences.sentence_GO(element, context); return result; }

                            // namespace and alias have no matching pop below. program, module and
                            // block do, and their NameSpaceStack pop is skipped when the stack is
                            // empty.
                            case "dkli-namespace": { BuildInSentences.sentence_NAMESPACE(element, context); break; }
                            case "dkli-alias": { BuildInSentences.sentence_ALIAS(element, context); break; }

                            case "dkli-program":
                            case "dkli-module":
                            case "dkli-block": { BuildInSentences.sentence_MODULE(element, context); break; }

                            case "dkli-store": { BuildInSentences.sentence_STORE(element, context); break; }
                            case "dkli-unstore": { BuildInSentences.sentence_UNSTORE(element, context); break; }

                            // Any other element flagged Perform is rejected, and the catch below
                            // records it as an exception.
                            default:
                                throw new Exception("Sentencia no válida o declaración de elemento en contexto de interpretación.");
                        }
                    }
                }
                else if (!context.ExceptionState || context.IgnoreExceptions)
                {
                    //copiar el elemento desde su fuente
                    Element zelement = element.SoftCopy();
                    // Building a separate dictionary avoids changing zelement.Attributes while it
                    // is enumerated, which Dictionary does not allow. Keys are replaced again when
                    // copied back, and any key that ends up blank is dropped, so an attribute
                    // named #<x> is emitted only when x yields a non-empty name.
                    Dictionary<string, string> replacedAttributes = new Dictionary<string, string>();
                    zelement.Name = replaceMarks(context, element.Name);
                    foreach (KeyValuePair<string, string> kv in zelement.Attributes)
                    {
                        replacedAttributes[replaceMarks(context, kv.Key)] = replaceMarks(context, kv.Value);
                    }
                    zelement.Attributes.Clear();
                    foreach (KeyValuePair<string, string> kv in replacedAttributes)
                    {
                        string attributeName = replaceMarks(context, kv.Key);
                        if (!string.IsNullOrWhiteSpace(attributeName))
                        {
                            zelement.Attributes[attributeName] = kv.Value;
                        }
                    }


                    // In a sub-context the copy is also attached to the open printable element,
                    // because procChilds does not add a sub-context's output to its parent list.
                    if (context.SubContext && context.PrintableSequence.Count > 0)
                    {
                        context.PrintableSequence.Peek().Childs.Add(zelement);
                    }

                    // The copy stays the open printable element until its children are done; the
                    // pop after procChilds restores the previous one.
                    context.CurrentPrintableElement = zelement;
                    context.PrintableSequence.Push(context.CurrentPrintableElement);

                    result.Add(zelement);
                    parent = zelement.Childs;
                    //con la copia, proceder al siguiente bloque de código del ciclo principal
                }



                // Shared child pass for output elements and for sentences that broke out of the
                // switch. In exception state it still visits an output element's children, so
                // nested handlers are reached, but their text is dropped.
                procChilds(context, element.Childs, parent);

                
                
                // After the children, the open printable element is popped, and the one below it,
                // if any, becomes current again.
                if (!element.Perform)
                {
                    if (!context.ExceptionState || context.IgnoreExceptions)
                    {
                        context.CurrentPrintableElement = null;

                        if (context.PrintableSequence.Count > 0)
                        {
                            context.PrintableSequence.Pop();

                            if (context.PrintableSequence.Count > 0)
                            {
                                context.CurrentPrintableElement = context.PrintableSequence.Peek();
                            }
                        }
                    }
                }

                // Post-children cleanup for sentences that reached this point. Cases that returned
                // early never get here, so only layers pushed on the break path are popped.
                if (element.Perform)
                {

                    switch (element.Name.ToLower())
                    {
                        case "dkli-case": break;
                        // Pops both layers pushed by the switch case, discarding any Break set
                        // inside the switch.
                        case "dkli-switch": { context.SwitchValueStack.Pop(); context.CicleStack.Pop(); break; }
                        case "dkli-using-record":
                        case "dkli-new-record":
                        case "dkli-record-member":
                        case "dkli-record-new-member": { context.RecordDefinitions.Pop(); break; }
                        case "dkli-if":
                        case "dkli-elseif":
                        case "dkli-else": { context.ConditionalStack.Pop(); break; }
                        case "dkli-program":

                        case "dkli-module":
                        case "dkli-block": { if (context.NameSpaceStack.Count > 0) context.NameSpaceStack.Pop(); break; }
                        default: break;
                    }

                }

            }
            catch (Exception e)
            {
                // An existing DKLException keeps its message; any other exception is wrapped, with
                // the element's file appended. Either way Position is set to this element's line.
                // The entry is pushed on context.Exceptions rather than rethrown, so the caller
                // continues in exception state.
                DKLException dkle = null;
                if (e is DKLException) dkle = (DKLException)e;
                else dkle = new DKLException(e.Message + " [" + element.File + "]", e);
                dkle.Position = element.LineNumber;
                context.Exceptions.Push(dkle);
                context.ExceptionState = true;
            }

            // Output produced before a failure is still returned to the caller.
            return result;
        }

        /// <summary>
        /// Pauses before each sentence when step-by-step debugging is on, optionally only for the
        /// file named in DebugProgName, compared trimmed and case-insensitively. An empty line
        /// continues, and so does end of input, since ReadLine then returns null. Entering *, @ or
        /// ! prints the object table, the global variables or the local variables; any other input
        /// prompts again.
        /// </summary>
        private void stepbystep(Element element, ContextBlock context) {
            if (Program.settings == null) return;
            if (!Program.settings.StepByStep) return;

            if (!string.IsNullOrWhiteSpace(Program.settings.DebugProgName) &&
                Program.settings.DebugProgName.ToLower().Trim() != element.File.Trim().ToLower())
            {
                return;
            }

            Console.WriteLine(element.File + " Siguiente línea:" + element.LineNumber + "::" + element.Name);
            string option = "";
            while (true) {
                Console.WriteLine("Introduzca comando de depuración (*-Tabla de objetos,@-Variables globales, !-Variables locales, para continuar presione ENTER)");
                
                option=Console.ReadLine();
                if (string.IsNullOrWhiteSpace(option)) break;
                switch (option.Trim()) { 
                    case "*":
                        Console.WriteLine(BuildInFunctions._dumpo(context));
                        break;
                    case "@":
                        Console.WriteLine(BuildInFunctions._dumpv(context.GlobalVars));
                        break;
                    case "!":
                        Console.WriteLine(BuildInFunctions._dumpv(context.Variables));
                        break;
                    default:
                        continue;
                }
            }

        }

        /// <summary>
        /// Used for the for test, so an evaluation error becomes an exception recorded by Perform's
        /// catch instead of being read as a number.
        /// </summary>
        private static DataItem evalOrThrow(ContextBlock context, string expression)
        {
            DataItem item = context.Eval(expression);
            if (item.IsError) throw new Exception(item.Message);
            return item;
        }

        /// <summary>
        /// Entry point for a list of top-level children; their output is collected into a new list
        /// under the same sub-context routing as procChilds.
        /// </summary>
        public List<IChild> Perform(List<IChild> collection, ContextBlock context)
        {

            List<IChild> result = new List<IChild>();
            procChilds(context, collection, result);

            return result;
        }

        /// <summary>
        /// Element children go through Perform; outside a sub-context their output is appended to
        /// parent in source order. In a sub-context, output is added to lastTreeFromFunctionInvoke
        /// only while no printable element is open. Nested output reaches its parent through
        /// PrintableSequence in Perform instead, and failures while adding are ignored.
        /// </summary>
        private bool procChilds(ContextBlock context, List<IChild> source, List<IChild> parent)
        {
            foreach (IChild item in source)
            {
                if (item is Element)
                {
                    List<IChild> tmp = Perform((Element)item, context);
                    if (!context.SubContext)
                        parent.AddRange(tmp);
                    else
                    {
                        try
                        {
                            if (tmp != null && context.lastTreeFromFunctionInvoke != null && context.CurrentPrintableElement == null)
                            {
                                foreach (IChild xitem in tmp)
                                {
                                    context.lastTreeFromFunctionInvoke.Add(xitem);
                                }
                            }
                        }
                        catch (Exception)
                        {
                        }
                    }
                }
                else if (item.Type == childTypes.Text)
                {
                    // Text and CDATA are copied with marks replaced and their source position
                    // kept; they are dropped in exception state unless exceptions are ignored.
                    if (!context.ExceptionState || context.IgnoreExceptions)
                    {
                        TextChild ctdata = new TextChild();
                        TextChild ctdata2 = (TextChild)item;
                        ctdata.SourceCodePosition = ctdata2.SourceCodePosition;
                        ctdata.Text = replaceMarks(context, ctdata2.Text);
                        parent.Add(ctdata);
                    }
                }
                else if (item.Type == childTypes.CData)
                {
                    if (!context.ExceptionState || context.IgnoreExceptions)
                    {
                        CDataChild ctdata = new CDataChild();
                        CDataChild ctdata2 = (CDataChild)item;
                        ctdata.SourceCodePosition = ctdata2.SourceCodePosition;
                        ctdata.Data = replaceMarks(context, ctdata2.Data);
                        ctdata.NoBlock = ctdata2.NoBlock;
                        parent.Add(ctdata);
                    }
                }
            }

            return true;
        }

        /// <summary>
        /// Carries Format, Min, Max and RoundDecs over from the variable being replaced, so
        /// settings declared once survive later assignments that build a new Variable.
        /// </summary>
        internal static void copyVarSettings(Variable src, Variable target)
        {
            target.Format = src.Format;
            target.Min = src.Min;
            target.Max = src.Max;
            target.RoundDecs = src.RoundDecs;
        }

        /// <summary>
        /// Reads a declaration body whose children must all be Perform elements named
        /// dkli-var-setting-format, -min, -max or -round, each with a value expression; any other
        /// child throws. Every error is wrapped in one generic syntax exception, with the original
        /// kept as the inner exception.
        /// </summary>
        public static void loadVarSettings(Element element, Variable var, ContextBlock context)
        {
            try
            {
                if (element.Childs.Count > 0)
                {

                    foreach (IChild child in element.Childs)
                    {
                        if (child is Element)
                        {
                            Element element2 = (Element)child;
                            if (!element2.Perform) throw new Exception("Elemento inválido fuera de contexto de interpretación");
                            switch (element2.Name.ToLower())
                            {

                                case "dkli-var-setting-format": if (!element2.Attributes.ContainsKey("value")) throw new Exception("Configuración format de variable no establecida."); var.Format = context.Eval(element2.Attributes["value"]).StringValue; break;
                                case "dkli-var-setting-min": if (!element2.Attributes.ContainsKey("value")) throw new Exception("Configuración min de variable no establecida."); var.Min = context.Eval(element2.Attributes["value"]).NumericValue; break;
                                case "dkli-var-setting-max": if (!element2.Attributes.ContainsKey("value")) throw new Exception("Configuración min de variable no establecida."); var.Max = context.Eval(element2.Attributes["value"]).NumericValue; break;
                                // Convert.ToInt32 on a decimal rounds to the nearest integer with
                                // ties to even, so a round value of 2.5 gives 2 decimals and 3.5
                                // gives 4.
                                case "dkli-var-setting-round": if (!element2.Attributes.ContainsKey("value")) throw new Exception("Configuración min de variable no establecida."); var.RoundDecs = Convert.ToInt32(context.Eval(element2.Attributes["value"]).NumericValue); break;
                                default: throw new Exception("Elemento '" + element2.Name + "' no permitido en el cuerpo de una declaración");
                            }
                            continue;
                        }
                        throw new Exception("Elemento no válido en el cuerpo de una declaración de variable.");
                    }
                }
            }
            catch (Exception e)
            {

                throw new Exception("Configuración de variable incorrecta, revise la sintaxis.", e);
            }
        }

        /// <summary>
        /// Creates or replaces a variable from a host value, with no type check against an existing
        /// one. A leading &amp; marks a reference and is stripped, so &amp;count becomes the
        /// reference count. Null gives a null variable and a string is stored as text. Anything
        /// else must convert to decimal: an int 5 becomes 5, and a value that cannot convert
        /// throws.
        /// </summary>
        public static Variable CreateVar(ContextBlock context, string name, object val)
        {
            bool isReference = false;
            if (name.IndexOf('&') == 0) { isReference = true; name = name.Substring(1); }
            Variable v = new Variable();
            v.Name = name;
            v.IsReference = isReference;
            if (val == null) v.Null();
            else if (val is string)
            {
                v.StringValue = val.ToString();
            }
            else
            {
                try
                {
                    v.NumericValue = Convert.ToDecimal(val);
                }
                catch (Exception e)
                {
                    throw new Exception("No se puede realizar una conversión de tipo.", e);
                }
            }

            // A name starting with @ goes to GlobalVars and any other name to Variables;
            // references are also registered with SetObjectVar.
            if (v.Name.IndexOf('@') == 0) context.GlobalVars[v.Name] = v;
            else context.Variables[v.Name] = v;

            if (v.IsReference) { context.SetObjectVar(v.Name); }
            return v;
        }

        /// <summary>
        /// Evaluates the expression and stores the result under name. A reference must hold a
        /// number or null, and null becomes 0. Reassigning a non-reference that already holds a
        /// non-error, non-null value must keep its type and may not turn a reference into a value:
        /// x = 5 followed by x = "a" throws. The old variable's settings are copied onto the new
        /// one.
        /// </summary>
        public static Variable CreateVar(ContextBlock context, string name, string expression, bool reference)
        {
            Variable v = new Variable(context.Eval(expression));
            v.Name = name;
            v.IsReference = reference;

            if (reference && v.Type != DataTypes.Numeric && !v.IsNull) throw new Exception("No se puede asignar un valor no numérico a una variable de referencia");
            if (reference && v.IsNull) v.NumericValue = 0;

            // Reference assignments skip the checks below and replace any existing variable
            // outright, settings included.
            if (v.Name.IndexOf('@') == 0)
            {
                if (!reference && context.GlobalVars.ContainsKey(v.Name))
                {
                    if (context.GlobalVars[v.Name].Type != DataTypes.Error && context.GlobalVars[v.Name].Type != DataTypes.Null)
                    {
                        if (context.GlobalVars[v.Name].Type != v.Type)
                            throw new Exception("La variable '" + v.Name + "' ya fué inicializada con un tipo diferente al de la asignación");

                        if ((context.GlobalVars[v.Name].IsReference) && (!reference))
                            throw new Exception("La variable '" + v.Name + "' es una referencia y se está intentando asignar como tipo valor");

                        if ((!context.GlobalVars[v.Name].IsReference) && (reference))
                            throw new Exception("La variable '" + v.Name + "' es un tipo valor y se está intentando asignar como referencia");
                    }
                    copyVarSettings(context.GlobalVars[v.Name], v);
                }
                context.GlobalVars[v.Name] = v;

            }
            else
            {
                if (!reference && context.Variables.ContainsKey(v.Name))
                {
                    if (context.Variables[v.Name].Type != DataTypes.Error && context.Variables[v.Name].Type != DataTypes.Null)
                    {
                        if (context.Variables[v.Name].Type != v.Type)
                            throw new Exception("La variable '" + v.Name + "' ya fué inicializada con un tipo diferente al de la asignación");

                        if ((context.Variables[v.Name].IsReference) && (!reference))
                            throw new Exception("La variable '" + v.Name + "' es una referencia y se está intentando asignar un valor");

                        if ((!context.Variables[v.Name].IsReference) && (reference))
                            throw new Exception("La variable '" + v.Name + "' es un tipo valor y se está intentando asignar una referencia");
                    }
                    copyVarSettings(context.Variables[v.Name], v);
                }
                context.Variables[v.Name] = v;
            }

            return v;
        }

        /// <summary>
        /// Applies the same rules as the expression overload to an already evaluated DataItem.
        /// </summary>
        public static Variable CreateVar(ContextBlock context, string name, DataItem data, bool reference)
        {
            Variable v = new Variable(data);
            v.Name = name;
            v.IsReference = reference;

            if (reference && v.Type != DataTypes.Numeric && !v.IsNull) throw new Exception("No se puede asignar un valor no numérico a una variable de referencia");
            if (reference && v.IsNull) v.NumericValue = 0;

            if (v.Name.IndexOf('@') == 0)
            {
                if (!reference && context.GlobalVars.ContainsKey(v.Name))
                {
                    if (context.GlobalVars[v.Name].Type != DataTypes.Error && context.GlobalVars[v.Name].Type != DataTypes.Null)
                    {
                        if (context.GlobalVars[v.Name].Type != v.Type)
                            throw new Exception("La variable '" + v.Name + "' ya fué inicializada con un tipo diferente al de la asignación");

                        if ((context.GlobalVars[v.Name].IsReference) && (!reference))
                            throw new Exception("La variable '" + v.Name + "' es una referencia y se está intentando asignar como tipo valor");

                        if ((!context.GlobalVars[v.Name].IsReference) && (reference))
                            throw new Exception("La variable '" + v.Name + "' es un tipo valor y se está intentando asignar como referencia");
                    }
                    copyVarSettings(context.GlobalVars[v.Name], v);
                }
                context.GlobalVars[v.Name] = v;

            }
            else
            {
                if (!reference && context.Variables.ContainsKey(v.Name))
                {
                    if (context.Variables[v.Name].Type != DataTypes.Error && context.Variables[v.Name].Type != DataTypes.Null)
                    {
                        if (context.Variables[v.Name].Type != v.Type)
                            throw new Exception("La variable '" + v.Name + "' ya fué inicializada con un tipo diferente al de la asignación");

                        if ((context.Variables[v.Name].IsReference) && (!reference))
                            throw new Exception("La variable '" + v.Name + "' es una referencia y se está intentando asignar un valor");

                        if ((!context.Variables[v.Name].IsReference) && (reference))
                            throw new Exception("La variable '" + v.Name + "' es un tipo valor y se está intentando asignar una referencia");
                    }
                    copyVarSettings(context.Variables[v.Name], v);
                }
                context.Variables[v.Name] = v;
            }

            return v;
        }



        /// <summary>
        /// Parses the args attribute into parameter names, keeping &amp; on reference parameters,
        /// so "a, &amp;b" gives a and &amp;b. Blank or missing args, or a lexer that returns null,
        /// give an empty set.
        /// </summary>
        public HashSet<string> FunctionArgs(Element element)
        {
            HashSet<string> args = new HashSet<string>();
            if (element.Attributes.ContainsKey("args"))
            {
                if (string.IsNullOrWhiteSpace(element.Attributes["args"])) return args;


                Lexer lex = new Lexer();
                lex.Expression = element.Attributes["args"];

                var tokens = lex.Tokens();
                if (tokens == null) return args;
                if (tokens.Count > 0)
                {
                    // comma_expecting is true right after a comma, and an identifier must follow
                    // it. A leading comma, a second comma in a row, or a trailing comma left
                    // pending at the end all throw.
                    bool comma_expecting = false;
                    for (int i = 0; i < tokens.Count; i++)
                    {
                        var tn = tokens[i];
                        if ((tn.Type == TypeOfTokens.Operador && tn.Token == "&"))
                        {
                            i++;
                            if (i > tokens.Count - 1) throw new Exception("Se esperaba un identificador después del operador &");
                            tn = tokens[i];
                            if (tn.Type != TypeOfTokens.Identificador) throw new Exception("Expresión inválida, se esperaba un identificado");
                            // A name counts as a duplicate whether or not either occurrence
                            // carries &, so "a, &a" throws.
                            if (args.Contains("&" + tn.Token) || args.Contains(tn.Token)) throw new Exception("Nombre de parámetro '" + tn.Token + "' duplicado.");
                            args.Add("&" + tn.Token);
                            comma_expecting = false;
                        }
                        else if (tn.Type == TypeOfTokens.Operador && tn.Token == ",")
                        {
                            if ((args.Count < 1) | comma_expecting) throw new Exception("Se esperaba un identificador como nombre de parámetro");
                            comma_expecting = true;
                        }
                        else if (tn.Type == TypeOfTokens.Identificador)
                        {
                            if (!comma_expecting && (args.Count > 0)) throw new Exception("Falta una coma como separador de parámetros");
                            if (args.Contains("&" + tn.Token) || args.Contains(tn.Token)) throw new Exception("Nombre de parámetro '" + tn.Token + "' duplicado.");
                            args.Add(tn.Token);
                            comma_expecting = false;
                        }
                        else
                            throw new Exception("Expresión inválida, símbolo no esperado");
                    }

                    if (comma_expecting) throw new Exception("Secuencia de parámetros sin completar, se esperaba un identificador");
                }
            }
            return args;
        }

        /// <summary>
        /// Replaces each #&lt;expr&gt; or #&lt;expr:format&gt; mark in text. The first loop
        /// collects the distinct mark bodies, stopping at a #&lt; with no closing &gt; or with an
        /// empty body. The second loop resolves each body and replaces every occurrence with string
        /// Replace, so a mark repeated in the text is evaluated once.
        /// </summary>
        public string replaceMarks(ContextBlock context, string text)
        {
            string dat = "";
            //Manejador de incrustación de expresiones
            if (string.IsNullOrWhiteSpace(text)) return text;
            dat = text;
            int m_start = dat.IndexOf("#<");
            HashSet<string> exprpos = new HashSet<string>();
            // The loop needs at least two characters after the #<, a body and its closing >. dat
            // is cut past each collected mark so the next search starts after it.
            while (m_start >= 0 && ((m_start)+2)<dat.Length-1)
            {
                dat = dat.Substring(m_start + 2);

                int m_end = dat.IndexOf(">");
                if (m_end <= 0) break;

                if (!exprpos.Contains(dat.Substring(0, m_end)))
                {

                    exprpos.Add(dat.Substring(0, m_end));

                    if ((m_end + 1) > (dat.Length - 1)) break;

                    dat = dat.Substring(m_end + 1);
                }

                m_start = dat.IndexOf("#<");
            }

            foreach (string expr in exprpos)
            {
                string expression = expr;
                string format = "";
                string result_final = "";
                
                //restricción a variable pura
                if (expr.IndexOf(':')>0)
                {
                    // Only the text before the first colon and the part between the first and
                    // second colons are used. So total:0.00 gives expression total and format
                    // 0.00, and a colon at position 0 is not split.
                    format = expr.Split(':')[1];
                    expression = expr.Split(':')[0];
                }

                // A body containing an arithmetic operator or parenthesis is evaluated as an
                // expression. Otherwise the trimmed name is looked up in GlobalVars, then
                // Variables, then through MapVars into MapSource, and an unknown name becomes an
                // empty string.
                if (expression.IndexOfAny(new char[] { '+', '-', '*', '(', ')', '/', '^' }) >= 0)
                {
                    result_final = new Variable(context.Eval(expression)).ToString(format);
                }
                else if (context.GlobalVars.ContainsKey(expression.Trim()))
                {
                    result_final = context.GlobalVars[expression.Trim()].ToString(format);
                }
                else if (context.Variables.ContainsKey(expression.Trim()))
                {
                    result_final = context.Variables[expression.Trim()].ToString(format);
                }
                else
                {
                    result_final = "";
                    if (context.MapVars != null && context.MapSource!=null &&
                        context.MapVars.ContainsKey(expression.Trim()) &&
                        context.MapSource.Variables.ContainsKey(context.MapVars[expression.Trim()]))
                    {
                        result_final = context.MapSource.Variables[context.MapVars[expression.Trim()]].ToString(format);
                    }

                }

                // The marker is rebuilt from the untrimmed body, so #< x > is replaced as a whole
                // while x is the name looked up.
                text = text.Replace("#<" + expr + ">", result_final);

            }
            return text;
        }


    }
}
