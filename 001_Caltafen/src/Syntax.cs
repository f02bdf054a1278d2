/*
 * Parses a token stream into a list of IChild nodes: elements, text and CDATA. Load or LoadFile
 * fills Tokens, and GetNodes then walks them with one cursor, idx. Every helper advances that
 * cursor through obtenerSiguiente, so the line counter grows as each EOL token is passed. Lines
 * starting with # are directives that fill shared state (definitions, patterns, pending #set
 * variables, search paths, the Perform flag), which later element lines consume. A { } block or an
 * include is parsed by a fresh Syntax seeded with copies of that state; a block hands back only
 * Perform and the line count, while an include also hands back its definitions, patterns and
 * variables.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Text;

namespace Caltafen
{
    /// <summary>
    /// Lee el código de tokens y construye un árbol de nodos con atributos
    /// Lanza una excepción cuando encuentra un error de sintaxis
    /// </summary>
    internal class Syntax
    {
        /// <summary>
        /// The token list that idx indexes. Load fills it, and for a nested block it is assigned
        /// directly and holds only the tokens between the braces.
        /// </summary>
        internal IList<TokenNode> Tokens { get; set; }
        /// <summary>
        /// Maps an identifier to its #def entry. The entry is either a constant, whose text
        /// replaces the identifier, or an element definition with argument order and default
        /// attributes. Nested and included parsers get a copy of these entries.
        /// </summary>
        public Dictionary<string, sentence_def> defines { get; set; }
        /// <summary>
        /// Pending #set variables. add_variables moves them into the Meta_Attributes of the next
        /// element created and then clears them, so a #set reaches only that next element. The
        /// field stays null until the first #set.
        /// </summary>
        public Dictionary<string, string> sets { get; set; }

        /// <summary>
        /// True while parsing the inside of a { } block. Only then do bare strings become text
        /// children and !/$ become CDATA; at top level a string starts an element and !/$ are error
        /// 100.
        /// </summary>
        internal bool EsContenidoElemento { get; set; }
        /// <summary>
        /// Search directories added by #path. relative uses them to resolve includes, and they are
        /// passed on to nested and included parsers.
        /// </summary>
        public HashSet<string> Paths
        {
            get
            {
                return _directorios;
            }
        }

        HashSet<string> _directorios = new HashSet<string>();
        /// <summary>
        /// Encoding used for an include that names none. After each successful load it becomes the
        /// encoding of the last file this parser read.
        /// </summary>
        private Encoding currentEncoding = Encoding.Default;
        /// <summary>
        /// Line-end text compared against operator tokens. Every EOL check in this class matches on
        /// this exact text together with the operator type.
        /// </summary>
        public string EOL = "\r\n";
        /// <summary>
        /// Current source line. obtenerSiguiente raises it for each EOL token passed, quitarEOL for
        /// EOLs skipped in bulk, and the text and CDATA handlers for newlines inside multi-line
        /// strings.
        /// </summary>
        int _LineNumber = 1;
        static public string URL_Headers = "https://dkl-headers.example/dkl/headers/";

        /// <summary>
        /// Flag stamped onto every element created. ## flips it, #! sets it and #$ clears it, and a
        /// nested block hands its final value back to the parent.
        /// </summary>
        private bool Perform;
        /// <summary>
        /// Cursor into Tokens; GetNodes resets it to 0 before parsing.
        /// </summary>
        private int idx;
        /// <summary>
        /// curln is the line of the first token, so a nested block keeps counting from the parent's
        /// line. sets is left null here and created by the first #set.
        /// </summary>
        public Syntax(int curln)
        {
            defines = new Dictionary<string, sentence_def>();
            patterns = new List<Pattern>();
            _LineNumber = curln;
        }

        public string FileName { get; set; }

        public void LoadFile(string file)
        {
            LoadFile(file, Encoding.UTF8);
        }

        /// <summary>
        /// Resolves file to a local path and records it in Program.settings.Includes. Unless
        /// includes are skipped, it then reads and tokenizes the file; GetNodes must be called
        /// afterwards to parse it. FileName switches to the loaded file, so later relative includes
        /// resolve from that file's directory.
        /// </summary>
        public void LoadFile(string file, Encoding encoding)
        {
            string fileName = file;
            bool isTemp = false;
            if (encoding == null)
                throw new Exception($"Debe indicar la codificación");

            // Any of these scheme markers, found anywhere in the string, makes the file download
            // to a uniquely named temporary file. That file is deleted after tokenizing.
            if (file.IndexOf("http://") >= 0 || file.IndexOf("https://") >= 0 || file.IndexOf("ftp://") >= 0 || file.IndexOf("ftps://") >= 0)
            {
                fileName = System.IO.Path.Combine(System.IO.Path.GetTempPath(), Guid.NewGuid().ToString("N") + ".tmp");
                WebClient wc = new WebClient();
                wc.DownloadFile(file, fileName);
                isTemp = true;
            }
            else if (file.IndexOf('/') >= 0)
            {
                try
                {
                    // A string with '/' that parses as an absolute Uri, such as a file: URI, is
                    // replaced by its LocalPath. A relative form like "sub/a.dkl" makes Uri throw
                    // and is kept unchanged.
                    var uriSite = new Uri(file);
                    fileName = uriSite.LocalPath;
                }
                catch (Exception)
                {
                    fileName = file;
                }
            }
            // A missing path is retried against the current file's directory and then the #path
            // directories. If that lookup fails while a skip setting is on, the unresolved name is
            // kept and handled by the skip branches below.
            if (System.IO.File.Exists(fileName) == false)
            {
                try
                {
                    fileName = relative(fileName);
                }
                catch (Exception ex)
                {
                    if (Program.settings.SkipAllIncludes == false && Program.settings.SkipNotFoundIncludes == false)
                        throw new Exception(ex.Message);
                }
                // The resolved path also becomes the name recorded below and adopted as FileName.
                file = fileName;
            }
            // Include record. Line is the includer's line at the include: agregar_include copies
            // its count into _LineNumber before calling. The counter then restarts at 1 for the
            // new file.
            MetaData.IncludeFile incFile = new MetaData.IncludeFile();
            incFile.FullPath = fileName;
            incFile.FileName = file;
            incFile.Line = LineNumber;
            _LineNumber = 1;
            incFile.Source = FileName;
            FileName = file;

            // With SkipAllIncludes nothing is read; only whether the file exists is recorded.
            // Tokens stays unset, so GetNodes returns no nodes.
            if (Program.settings.SkipAllIncludes)
            {
                incFile.Founded = System.IO.File.Exists(fileName);
                Program.settings.Includes.Add(incFile);
                return;
            }

            // A missing file under SkipNotFoundIncludes is recorded as not found and yields no
            // tokens.
            if (Program.settings.SkipNotFoundIncludes && System.IO.File.Exists(fileName) == false)
            {
                incFile.Founded = false;
                Program.settings.Includes.Add(incFile);
                return;
            }

            Program.settings.Includes.Add(incFile);
            // The record is added before reading, so a read or lexer failure leaves it marked
            // neither found nor loaded.
            string code = Document.ReadAllText(fileName, encoding);
            incFile.Founded = true;
            Load(code);
            incFile.Loaded = true;
            // Later includes without an explicit encoding inherit this one.
            currentEncoding = encoding;
            if (System.IO.File.Exists(fileName) && isTemp)
                System.IO.File.Delete(fileName);
        }

        /// <summary>
        /// Tries the directory of the current FileName first, then each #path directory after
        /// turning '/' into '\\'. Throws if none of them holds the file.
        /// </summary>
        string relative(string f)
        {
            if (System.IO.File.Exists(System.IO.Path.Combine(System.IO.Path.GetDirectoryName(FileName), f)))
                return (System.IO.Path.Combine(System.IO.Path.GetDirectoryName(FileName), f));
            f = f.Replace('/', '\\');
            if (_directorios != null)
            {
                foreach (var item in _directorios)
                {
                    if (System.IO.File.Exists(System.IO.Path.Combine(item, f)))
                        return (System.IO.Path.Combine(item, f));
                }
            }
            throw new Exception($"No se puede encontrar el archivo {f}");
        }

        /// <summary>
        /// Tokenizes code into Tokens without parsing it and without touching the cursor; GetNodes
        /// does the parsing.
        /// </summary>
        public void Load(string code)
        {
            Lexer l = new Lexer(code)
            {
                TratarFinLineaComoToken = true,
                UsarSimpleYDobleComilla = true,
                ExcluirComentariosTipoC = true,
                UsarEscapeEstiloC = true
            };
            Tokens = l.Tokens();
            // A null token list means the lexer failed. Its error code and character index go into
            // a fatal DKLException.
            if (Tokens == null)
            {
                throw new DKLException(l.ErrorMessage)
                {
                    Fatal = true,
                    DKLErrorCode = l.ErrorCode,
                    Position = l.CharIndex
                };
            }
        }

        /// <summary>
        /// Throws a fatal DKLException with the current line and FileName for each listed code; 131
        /// and 9999 carry the caller's msg instead of a fixed text. A code without a case returns
        /// normally and parsing goes on, so every code passed here needs a case.
        /// </summary>
        private void Error(int id, string msg = "")
        {
            switch (id)
            {
                case 100:
                    throw new DKLException(id, LineNumber, true, $"Error de sintaxis [{FileName}] [100] - Símbolo no esperado");
                case 101:
                    throw new DKLException(id, LineNumber, true, $"Error de sintaxis [{FileName}] [101] - Se esperaba una palabra reservada 'def' o ' include'");
                case 102:
                    throw new DKLException(id, LineNumber, true, $"Error de sintaxis [{FileName}] [102] - Se esperaba un identificador después de la palabra reservada 'def'");
                case 103:
                    throw new DKLException(id, LineNumber, true, $"Error de sintaxis [{FileName}] [103] - Se esperaba después de la palabra reservada 'include' una cadena con el URI del archivo a incluir");
                case 104:
                    throw new DKLException(id, LineNumber, true, $"Error de sintaxis [{FileName}] [{id}] - Se esperaba el identificador de codificación 'UTF7', 'UTF8', 'UTF32', 'UNICODE', 'ASCII' o 'ENDIANUNICODE'");
                case 105:
                    throw new DKLException(id, LineNumber, true, $"Error de sintaxis [{FileName}] [{id}] - Instrucción 'def' sin completar");
                case 106:
                    throw new DKLException(id, LineNumber, true, $"Error de sintaxis [{FileName}] [{id}] - Instrucción 'def' mal formada");
                case 107:
                    throw new DKLException(id, LineNumber, true, $"Error de sintaxis [{FileName}] [{id}] - Se esperaba símbolo de cierre de lista de argumentos delimitados");
                case 108:
                    throw new DKLException(id, LineNumber, true, $"Error de sintaxis [{FileName}] [{id}] - Símbolo inválido, la definición de orden de argumentos debe ser expresada como secuencias delimitadas de cadenas o identificadores");
                case 109:
                    throw new DKLException(id, LineNumber, true, $"Error de sintaxis [{FileName}] [{id}] - Definición de elemento incompleta, falta: (), declaración de atributos o elementos hijo");
                case 110:
                    throw new DKLException(id, LineNumber, true, $"Error de sintaxis [{FileName}] [{id}] - No se encontró el símbolo de cierre de la expresión o bloque de definición");
                case 111:
                    throw new DKLException(id, LineNumber, true, $"Error de sintaxis [{FileName}] [{id}] - Se ha indicado una lista de valores de atributos por orden, pero no hay una definición del elemento");
                case 112:
                    throw new DKLException(id, LineNumber, true, $"Error de sintaxis [{FileName}] [{id}] - La lista de valores de atributos por orden es mayor que la de la definición del elemento");
                case 113:
                    throw new DKLException(id, LineNumber, true, $"Error de sintaxis [{FileName}] [{id}] - La lista de valores de atributos por orden es mayor que la de la definición del elemento");
                case 114:
                    throw new DKLException(id, LineNumber, true, $"Error de sintaxis [{FileName}] [{id}] - Los valores de atributos deben indicarse entre comillas dobles o simples");
                case 115:
                    throw new DKLException(id, LineNumber, true, $"Error de sintaxis [{FileName}] [{id}] - Se esperaba el nombre de un atributo");
                case 116:
                    throw new DKLException(id, LineNumber, true, $"Error de sintaxis [{FileName}] [{id}] - Se esperaba el signo = para la expresión de asignación de valor a un atributo");
                case 117:
                    throw new DKLException(id, LineNumber, true, $"Error de sintaxis [{FileName}] [{id}] - Se esperaba el valor entre comillas (simples o dobles) de un atributo");
                case 118:
                    throw new DKLException(id, LineNumber, true, $"Error de sintaxis [{FileName}] [{id}] - Se esperaba un identificador para el patrón de sintaxis");
                case 119:
                    throw new DKLException(id, LineNumber, true, $"Error de sintaxis [{FileName}] [{id}] - No se ha definido el identificador para el patrón de sintaxis");
                case 120:
                    throw new DKLException(id, LineNumber, true, $"Error de sintaxis [{FileName}] [{id}] - Se esperaba una cadena entre comillas (simples o dobles) de un patrón de sintaxis");
                case 121:
                    throw new DKLException(id, LineNumber, true, $"Error de sintaxis [{FileName}] [{id}] - Secuencia de patrón inválida");
                case 122:
                    throw new DKLException(id, LineNumber, true, $"Error de sintaxis [{FileName}] [{id}] - El identificador no está definido, use una sentencia #def para asignarle un valor");
                case 123:
                    throw new DKLException(id, LineNumber, true, $"Error de sintaxis [{FileName}] [{id}] - El identificador está definido para Elementos y lo ha intentado usar como valor de atributo");
                case 124:
                    throw new DKLException(id, LineNumber, true, $"Error de sintaxis [{FileName}] [{id}] - El identificador que está intentando modificar no ha sido declarado previamente con una sentencia #def");
                case 125:
                    throw new DKLException(id, LineNumber, true, $"Error de sintaxis [{FileName}] [{id}] - Se esperaba una cadena en la forma \"identificador\" como primer elemento después de la palabra reservada #set");
                case 126:
                    throw new DKLException(id, LineNumber, true, $"Error de sintaxis [{FileName}] [{id}] - Instrucción #set mal formada, se esperaba una cadena como valor para el identificador");
                case 127:
                    throw new DKLException(id, LineNumber, true, $"Error de sintaxis [{FileName}] [{id}] - Se esperaba una cadena en la forma \"valor\" como segundo elemento después de la palabra reservada #set");
                case 128:
                    throw new DKLException(id, LineNumber, true, $"Error de sintaxis [{FileName}] [102] - Se esperaba un identificador después de la palabra reservada 'redef'");
                case 129:
                    throw new DKLException(id, LineNumber, true, $"Error de sintaxis [{FileName}] [{id}] - Instrucción 'redef' sin completar");
                case 130:
                    throw new DKLException(id, LineNumber, true, $"Error de sintaxis [{FileName}] [{id}] - se esperaba una cadena que indique el nombre de la plantilla a usar.");
                case 131:
                case 9999:
                    throw new DKLException(id, LineNumber, true, $"Error de sintaxis [{FileName}] [{id}] - {msg}");
            }
        }

        /// <summary>
        /// Steps past consecutive EOL tokens through obtenerSiguiente, so each one counts a line.
        /// It stops on the first other token or at the end.
        /// </summary>
        private void IgnoreEOL()
        {
            if (actualToken() == null)
                return;
            while (actualToken() != null)
            {
                if (actualToken().Token == EOL && actualToken().Type == TypeOfTokens.Operador)
                {
                    obtenerSiguiente();
                    if (actualToken() == null)
                        break;
                    continue;
                }
                break;
            }
        }
        /// <summary>
        /// Patterns added by #pattern, tried in declaration order by checkPatterns; the first match
        /// wins.
        /// </summary>
        public List<Pattern> patterns { get; set; }
        /// <summary>
        /// Handles #pattern ID "text" with the cursor on ID. The ID must already be defined,
        /// because the matched element takes its name and defaults from that definition. A Pattern
        /// constructor failure becomes error 121 at the string's position. The cursor stays on the
        /// pattern string.
        /// </summary>
        private void agregarPatron()
        {
            if (actualToken() == null) Error(118);
            if (actualToken().Type != TypeOfTokens.Identificador) Error(118);
            var id = actualToken().Token;
            if (!defines.ContainsKey(id)) Error(119);
            if (obtenerSiguiente() == null) Error(120);
            if (actualToken().Type != TypeOfTokens.Cadena) Error(120);
            try
            {
                var p = new Pattern(actualToken().Token)
                {
                    Id = id
                };
                if (patterns == null)
                    patterns = new List<Pattern>();
                patterns.Add(p);
                return;
            }
            catch (Exception e)
            {
                throw new DKLException(121, actualToken().Position, true, e.Message, e);
            }
        }
        /// <summary>
        /// Parses from the first token to the end and returns the nodes in source order. Each pass
        /// skips blank lines and dispatches on the first token's type. It relies on every handler
        /// leaving the cursor on the last token it used, so the single advance at the bottom
        /// reaches the next statement. Include directives splice the included file's nodes straight
        /// into the list.
        /// </summary>
        public List<IChild> GetNodes()
        {
            var list = new List<IChild>();
            idx = 0;
            while (actualToken() != null)
            {
                this.IgnoreEOL();
                if (actualToken() == null)
                    break;
                if (actualToken().Type == TypeOfTokens.Operador)
                {
                    // A # followed by another operator switches Perform: ## flips it, #! turns it
                    // on and #$ turns it off. Any other operator after # is ignored.
                    if (actualToken().Token == "#")
                    {
                        if (verSiguiente() == null)
                            Error(101);
                        obtenerSiguiente();
                        if (actualToken().Type == TypeOfTokens.Operador)
                        {
                            switch (actualToken().Token)
                            {
                                case "#":
                                    {
                                        Perform = !Perform;
                                        break;
                                    }
                                case "!":
                                    {
                                        if (Perform)
                                            break;
                                        Perform = true;
                                        break;
                                    }
                                case "$":
                                    {
                                        if (Perform == false)
                                            break;
                                        Perform = false;
                                        break;
                                    }
                            }
                        }
                        else if (actualToken().Type == TypeOfTokens.Identificador)
                        {
                            // Directive keywords; each handler is entered with the cursor on the
                            // token after the keyword. "default" is accepted and does nothing.
                            switch (actualToken().Token)
                            {
                                case "default":
                                    {
                                        break;
                                    }
                                case "def":
                                    {
                                        if (defines == null)
                                            defines = new Dictionary<string, sentence_def>();
                                        obtenerSiguiente();
                                        agregar_define();
                                        break;
                                    }
                                case "set":
                                    {
                                        if (sets == null)
                                            sets = new Dictionary<string, string>();
                                        obtenerSiguiente();
                                        establecer_set();
                                        break;
                                    }
                                case "path":
                                    {
                                        obtenerSiguiente();
                                        establecer_path();
                                        break;
                                    }
                                case "redef":
                                    {
                                        obtenerSiguiente();
                                        establecer_define();
                                        break;
                                    }
                                case "include":
                                    {
                                        // The included file's nodes join this list at the
                                        // include's position.
                                        obtenerSiguiente();
                                        list.AddRange(agregar_include());
                                        break;
                                    }
                                case "pattern":
                                    {
                                        obtenerSiguiente();
                                        agregarPatron();
                                        break;
                                    }
                                default:
                                    {
                                        Error(101);
                                        break;
                                    }
                            }
                        }
                        else
                            Error(101);
                    }
                    else if (actualToken().Token == "!" || actualToken().Token == "$")
                    {
                        // !"text" and $"text" become CDATA only inside a block; $ sets NoBlock.
                        if (EsContenidoElemento)
                            list.Add(crearCDATA(actualToken().Token == "$"));
                        else
                            Error(100);
                    }
                    else
                        Error(100);
                }
                else if (actualToken().Type == TypeOfTokens.Identificador)
                {
                    // An identifier line is first offered to the patterns. checkPatterns consumes
                    // the line only when one matches and otherwise puts the cursor back, so
                    // crearElemento sees the same tokens.
                    var v = checkPatterns();
                    var fl = "";
                    // File keeps only the name part of FileName; for example "C:\docs\a.dkl" gives
                    // "a.dkl".
                    if (false == string.IsNullOrWhiteSpace(FileName))
                    {
                        fl = System.IO.Path.GetFileName(FileName);
                    }
                    if (v != null) 
                    {
                        v.LineNumber = LineNumber;
                        v.File = fl;
                        list.Add(v);
                    }
                    else
                    {
                        v = crearElemento();
                        v.LineNumber = LineNumber;
                        v.File = fl;
                        list.Add(v);
                    }
                }
                else if (actualToken().Type == TypeOfTokens.Cadena)
                {
                    // At top level a string names an element, which lets a name that is not an
                    // identifier be written in quotes.
                    if (EsContenidoElemento == false)
                    {
                        list.Add(crearElemento());
                    }
                    else
                    {
                        // Inside a block a string is text unless the next non-EOL token is ( or {;
                        // then it is an element name.
                        var t = verSiguienteNoEOL();
                        if (t == null)
                        {
                            var txtChild = new TextChild
                            {
                                SourceCodePosition = actualToken().Position,
                                Text = actualToken().Token
                            };
                            // A multi-line string hides its line breaks from the EOL count, so
                            // they are added here. For example, "a\nb\nc" splits into 3 parts and
                            // adds 2 lines.
                            if (!string.IsNullOrWhiteSpace(txtChild.Text))
                                _LineNumber += txtChild.Text.Split(new char[] { '\n' }).Length - 1;
                            list.Add(txtChild);
                        }
                        else
                        {
                            if (t.Type == TypeOfTokens.Operador)
                            {
                                if (t.Token == "(" || t.Token == "{")
                                {
                                    // crearElemento leaves the cursor on its last token. This
                                    // advance plus continue does the same as the shared advance at
                                    // the bottom.
                                    list.Add(crearElemento());
                                    obtenerSiguiente();
                                    continue;
                                }
                            }

                            var txtChild = new TextChild
                            {
                                SourceCodePosition = actualToken().Position,
                                Text = actualToken().Token
                            };
                            if (!string.IsNullOrWhiteSpace(txtChild.Text))
                                _LineNumber += txtChild.Text.Split(new char[] { '\n' }).Length - 1;
                            list.Add(txtChild);
                        }
                    }
                }
                else Error(100);
                // Steps past the last token of the statement just handled.
                obtenerSiguiente();
            }
            return list;
        }

        /// <summary>
        /// Collects and consumes tokens up to, but not including, the next EOL or {; these are the
        /// input a pattern is matched against. Because the EOL itself is not passed, rewinding idx
        /// afterwards needs no line-count correction.
        /// </summary>
        private List<TokenNode> currentLine()
        {
            var list = new List<TokenNode>();
            while (actualToken() != null)
            {
                if (actualToken().Type == TypeOfTokens.Operador && actualToken().Token == EOL)
                {
                    break;
                }
                if (actualToken().Type == TypeOfTokens.Operador)
                    if (actualToken().Token == "{")
                        break;

                list.Add(actualToken());

                obtenerSiguiente();
            }
            return list;
        }
        /// <summary>
        /// Tries each pattern on the rest of the current line. On a match it builds the element
        /// from the captured values, passing the token index where the line began. With no match,
        /// or no patterns, it restores idx and returns null. DKLExceptions pass through unchanged;
        /// any other exception becomes error 9999 with its message.
        /// </summary>
        private Element checkPatterns()
        {
            try
            {
                var idxInicial = idx;
                var entrada = currentLine();
                foreach (Pattern p in patterns)
                {
                    // Each Eval gets this parser's current definitions, since nested parsers hold
                    // their own copies.
                    p.defines = this.defines;
                    var d = p.Eval(entrada);
                    if (d != null)
                    {
                        return crearElementoXPatron(p.Id, d, idxInicial, defines[p.Id]);
                    }
                }
                idx = idxInicial;
                return null;
            }
            catch (DKLException dkl)
            {
                throw dkl;
            }
            catch (Exception e)
            {
                Error(9999, e.Message);
            }
            return null;
        }
        /// <summary>
        /// Builds an element for a line matched by pattern name. Its type and Name come from the
        /// definition's text, then defaults are applied, then captured values, so a capture
        /// overrides a default for the same attribute. On return the cursor is on the EOL ending
        /// the line, on the closing } of a block, or past the end.
        /// </summary>
        private Element crearElementoXPatron(string name, Dictionary<string, string> d, int position, sentence_def def)
        {
            var element = Document.NewElementTyped(defines[name].text);
            
            // Pending #set variables go to this element and are cleared.
            add_variables(element);
            element.Perform = Perform;
            element.SourceCodePosition = position;
            element.Name = defines[name].text;
            TokenNode nt = null;
                setDefaults(element, def);

                foreach (var x in d)
            {
                var atrName = x.Key;
                // A capture name that is a #def constant is replaced by that constant's text;
                // element definitions keep the raw name.
                if (defines.ContainsKey(atrName))
                {
                    if (!defines[atrName].onlyElementName)
                        atrName = defines[atrName].text;
                }
                element.Attributes[atrName] = x.Value;
            }
            if (actualToken() == null)
                return element;
            // When the line ends and the next non-blank token is {, the block may start on a later
            // line, and IgnoreEOL walks there so those lines are counted. Any other token, or
            // none, ends the element at the EOL.
            if (actualToken().Type == TypeOfTokens.Operador)
            {
                if (actualToken().Token == EOL)
                {
                    nt = verSiguienteNoEOL();
                    if (nt != null)
                    {
                        if (nt.Token == "{" && nt.Type == TypeOfTokens.Operador)
                            IgnoreEOL();
                        else
                            return element;
                    }
                }
            }

            if (actualToken().Token == "{")
            {
                // The block is parsed by a child parser over only the tokens between the braces,
                // seeded with this parser's definitions, patterns and paths; definitions made
                // inside stay in the child. Its Perform and line count are taken back afterwards.
                // idx jumps to the closing }, which GetNodes then steps over.
                var anidado = new Syntax(LineNumber)
                {
                    FileName = this.FileName,
                    Perform = Perform
                };
                int nidx = idx;
                anidado.Tokens = entreSimbolos(Tokens, idx, out nidx, new TokenNode("{", TypeOfTokens.Operador), new TokenNode("}", TypeOfTokens.Operador));
                anidado.EsContenidoElemento = true;
                CopyDefines(this.defines, anidado.defines);
                CopyPatterns(this.patterns, anidado.patterns);
                CopyPaths(this.Paths, anidado.Paths);
                element.Childs.AddRange(anidado.GetNodes());
                this.Perform = anidado.Perform;
                this._LineNumber = anidado.LineNumber;
                idx = nidx;
            }

            return element;
        }
        /// <summary>
        /// Builds a CDATA child from the string after ! or $, leaving the cursor on that string.
        /// flag is true for $ and sets NoBlock. Newlines inside the data advance the line count, as
        /// for text.
        /// </summary>
        private CDataChild crearCDATA(bool flag)
        {
            // ! or $ must be followed directly by a string, otherwise it is error 100.
            if (verSiguiente() == null)
                Error(100);
            if (verSiguiente().Type != TypeOfTokens.Cadena)
                Error(100);

            obtenerSiguiente();

            var c = new CDataChild();
            c.NoBlock = flag;
            c.SourceCodePosition = actualToken().Position;
            c.Data = actualToken().Token;
            if (!string.IsNullOrWhiteSpace(c.Data))
                _LineNumber += c.Data.Split(new char[] { '\n' }).Length - 1;
            return c;
        }
        /// <summary>
        /// Copies a definition's default attributes onto the element. It runs before explicit
        /// attributes are set, so those replace the defaults. A null def, as for a name with no
        /// definition, adds nothing.
        /// </summary>
        private void setDefaults(Element nodo, sentence_def def)
        {
            if (def != null && def.defaultAttributes != null)
            {
                foreach (var atr in def.defaultAttributes)
                {
                    nodo.Attributes[atr.Key] = atr.Value;
                }
            }
        }
        private void add_variables(Element nodo)
        {
            if (sets != null)
            {
                foreach (var atr in sets)
                {
                    nodo.Meta_Attributes[atr.Key] = atr.Value;
                }
                sets.Clear();
            }
        }
        /// <summary>
        /// Builds an element whose name token is under the cursor. A string is used as is; a #def
        /// identifier is replaced by its text and supplies defaults and positional argument names;
        /// any other identifier is used as written. It then reads an optional ( ) attribute list
        /// and an optional { } block, and line breaks may stand between name, list and block. On
        /// return the cursor is on the ), the }, or the operator that followed the name.
        /// </summary>
        private Element crearElemento()
        {
            Element nodo = null;

            sentence_def def = null;
            string name;
            var pos = actualToken().Position;
            if (actualToken().Type == TypeOfTokens.Cadena)
            {
                name = actualToken().Token;
            }
            else if (defines.ContainsKey(actualToken().Token))
            {
                def = defines[actualToken().Token];
                name = def.text;
            }
            else
            {
                name = actualToken().Token;
            }

            nodo = Document.NewElementTyped(name);
            nodo.SourceCodePosition = pos;
            nodo.Name = name;

            add_variables(nodo);
            nodo.Perform = Perform;
            setDefaults(nodo, def);
            obtenerSiguiente();

            IgnoreEOL();

            // Something must follow the name, and it must be an operator. A name alone at the end
            // of input, or followed by a string or identifier, is error 109.
            if (actualToken() == null)
                Error(109);

            if (actualToken().Type != TypeOfTokens.Operador)
                Error(109);

            if (actualToken().Token == "(")
            {
                obtAtributos(nodo, def);

                // A { may follow the ) on a later line. Otherwise the element ends here with the
                // cursor on ).
                TokenNode nt = verSiguienteNoEOL();
                if (nt != null)
                {
                    if (nt.Token == "{" && nt.Type == TypeOfTokens.Operador)
                    {
                        obtenerSiguiente();
                        IgnoreEOL();
                    }
                    else
                        return nodo;
                }
                else
                    return nodo;
            }

            if (actualToken().Type != TypeOfTokens.Operador)
                Error(109);

            // Same child-parser block handling as crearElementoXPatron: definitions, patterns and
            // paths are copied in, and Perform and the line count are taken back.
            if (actualToken().Token == "{")
            {
                var anidado = new Syntax(LineNumber)
                {
                    FileName = this.FileName
                };
                int nidx = idx;
                anidado.Perform = this.Perform;
                anidado.Tokens = entreSimbolos(Tokens, idx, out nidx, new TokenNode("{", TypeOfTokens.Operador), new TokenNode("}", TypeOfTokens.Operador));
                anidado.EsContenidoElemento = true;
                CopyDefines(this.defines, anidado.defines);
                CopyPatterns(this.patterns, anidado.patterns);
                CopyPaths(this.Paths, anidado.Paths);
                nodo.Childs.AddRange(anidado.GetNodes());
                idx = nidx;
                this._LineNumber = anidado.LineNumber;
                this.Perform = anidado.Perform;
            }
            return nodo;
        }

        /// <summary>
        /// Quita los tokens de salto de línea de una lista. El cursor salta la lista entera, por lo
        /// que aquí se cuentan sus líneas.
        /// </summary>
        /// <param name="l"></param>
        /// <returns></returns>
        private List<TokenNode> quitarEOL(List<TokenNode> l)
        {
            var ret = new List<TokenNode>();
            foreach (var item in l)
            {
                if (item.Type == TypeOfTokens.Operador && item.Token == EOL)
                {
                    this._LineNumber++;
                    continue;
                }
                ret.Add(item);
            }
            return ret;
        }
        /// <summary>
        /// Returns the text of a #def constant used as an attribute value. An undefined name is
        /// error 122, and an element definition is error 123.
        /// </summary>
        private string getConst(string id)
        {
            if (defines.ContainsKey(id) == false)
                Error(122);
            if (defines[id].onlyElementName)
                Error(123);
            return defines[id].text;
        }

        /// <summary>
        /// Reads the ( ) list under the cursor into attributes and leaves idx on the closing ).
        /// Positional values come first and are mapped onto the definition's argument names; name =
        /// value triples follow after a ;. Example: with args href and title, ("a", "b"; rel = "x")
        /// sets href=a, title=b and rel=x.
        /// </summary>
        private void obtAtributos(Element nodo, sentence_def def)
        {
            int start = idx;
            int ini = 0;
            List<TokenNode> l = quitarEOL(entreSimbolos(Tokens, idx, out start, new TokenNode("(", TypeOfTokens.Operador), new TokenNode(")", TypeOfTokens.Operador)));
            // An empty () adds nothing and leaves the cursor on ).
            if (l.Count < 1)
            {
                idx = start;
                return;
            }

            var separadores = new List<TokenNode>();
            separadores.Add(new TokenNode(",", TypeOfTokens.Operador));
            separadores.Add(new TokenNode(";", TypeOfTokens.Operador));
            // Positional mode applies when the list contains , or ; anywhere, or is a single
            // string like ("a"). A single identifier such as (x) is read as a named attribute and
            // fails at the missing = with error 116.
            if (existenTokens(l, separadores) || (l.Count == 1 && l[0].Type == TypeOfTokens.Cadena))
            {
                if (def == null)
                    Error(111);
                // Reads comma-separated values up to the first ; or the end. ini receives the
                // index of that ; (or the list length), and the ++ below moves past it to the
                // named part.
                List<TokenNode> sec = listaDelimitada(l, 0, out ini, separadores[0], separadores[1]);
                if (sec.Count > def.args.Count)
                    Error(112);
                if (sec.Count == 0)
                    Error(113);
                // Values are assigned to argument names in the order def.args enumerates them. An
                // identifier value is resolved through getConst; any other token type is error
                // 113.
                var arr = def.args.ToArray();
                for (int i = 0; i < sec.Count; i++)
                {
                    if (sec[i].Type != TypeOfTokens.Cadena && sec[i].Type != TypeOfTokens.Identificador)
                        Error(113);
                    if (sec[i].Type == TypeOfTokens.Cadena)
                        nodo.Attributes[arr[i]] = sec[i].Token;
                    else
                        nodo.Attributes[arr[i]] = getConst(sec[i].Token);
                }

                ini++;
            }
            // Named part: each attribute takes three tokens, name, = and value. A name that is a
            // #def constant is replaced by its text, and the value may be a string or a constant.
            for (int i = ini; i < l.Count; i += 3)
            {
                string id = "";
                if (l[i].Type != TypeOfTokens.Cadena && l[i].Type != TypeOfTokens.Identificador) Error(115);
                id = l[i].Token;
                if (l[i].Type == TypeOfTokens.Identificador)
                {
                    if (defines.ContainsKey(l[i].Token))
                        if (defines[l[i].Token].onlyElementName == false)
                            id = defines[l[i].Token].text;
                }
                // A trailing name without = is error 116; a name and = with no value is error 117.
                if ((i + 1) > (l.Count - 1)) Error(116);
                if (l[i + 1].Type != TypeOfTokens.Operador || l[i + 1].Token != "=") Error(116);
                if ((i + 2) > (l.Count - 1)) Error(117);
                if (l[i + 2].Type != TypeOfTokens.Cadena && l[i + 2].Type != TypeOfTokens.Identificador) Error(117);
                if (l[i + 2].Type == TypeOfTokens.Cadena)
                    nodo.Attributes[id] = l[i + 2].Token;
                else
                    nodo.Attributes[id] = getConst(l[i + 2].Token);
            }

            idx = start;
        }
        /// <summary>
        /// True when any token of simbolos equals any token of buscar by text and type; false for
        /// null input.
        /// </summary>
        private bool existenTokens(IList<TokenNode> simbolos, IList<TokenNode> buscar)
        {
            if (simbolos == null || buscar == null)
                return false;
            foreach (var item in simbolos)
            {
                foreach (var item2 in buscar)
                {
                    if (this.isToken(item, item2)) return true;
                }
            }
            return false;
        }

        /// <summary>
        /// Returns the tokens between the opener at start and its matching closer, keeping nested
        /// pairs, and sets end to the closer's index. Example: for ( a ( b ) ) the result is a ( b
        /// ), and end points at the last ). Reaching the end of tokens first is error 110.
        /// </summary>
        private List<TokenNode> entreSimbolos(IList<TokenNode> tokens, int start, out int end, TokenNode apertura, TokenNode cierre)
        {
            var grupoInterior = new List<TokenNode>();
            int st = start;
            int paren = 0;
            while (true)
            {
                if (st > (tokens.Count - 1))
                    Error(110);
                if (this.isToken(tokens[st], apertura))
                {
                    if ((paren > 0))
                        grupoInterior.Add(tokens[st]); // No se incluyen en lo que hay entre símbolos de apertura y cierre
                    paren += 1;
                }
                else if (this.isToken(tokens[st], cierre))
                {
                    paren -= 1;
                    if ((paren == 0))
                        break;
                    grupoInterior.Add(tokens[st]);
                }
                else
                {
                    grupoInterior.Add(tokens[st]);
                }
                st += 1;
            }
            end = st;
            return grupoInterior;
        }

        /// <summary>
        /// A null token counts as a line end, so the directive checks treat the end of input like
        /// an unfinished line.
        /// </summary>
        private bool EsEOL(TokenNode t)
        {
            if (t == null) return true;
            if (t.Token == EOL && t.Type == TypeOfTokens.Operador) return true;
            return false;
        }
        /// <summary>
        /// #path "dir": adds the directory to this parser's search list and to the shared
        /// Document.Paths, skipping duplicates.
        /// </summary>
        private void establecer_path()
        {
            if (actualToken().Type != TypeOfTokens.Cadena)
                Error(131, $"Se esperaba una cadena de ruta");
            if (!Paths.Contains(actualToken().Token))
                Paths.Add(actualToken().Token);
            if (!Document.Paths.Contains(actualToken().Token))
                Document.Paths.Add(actualToken().Token);
            obtenerSiguiente();
        }
        /// <summary>
        /// #set "name" "value": stores the pair until the next element takes it; a repeated name
        /// keeps the last value. The cursor ends on the value string.
        /// </summary>
        private void establecer_set()
        {
            if (actualToken().Type != TypeOfTokens.Cadena)
                Error(125);
            if (EsEOL(verSiguiente()))
                Error(126);
            if (verSiguiente().Type != TypeOfTokens.Cadena)
                Error(127);
            this.sets[actualToken().Token] = verSiguiente().Token;
            obtenerSiguiente();
        }
        /// <summary>
        /// #redef ID "text": replaces the text of an existing definition, so elements written later
        /// with that identifier take the new name. With anything other than a string after ID,
        /// nothing changes and no token is consumed.
        /// </summary>
        private void establecer_define()
        {
            if (actualToken().Type != TypeOfTokens.Identificador)
                Error(128);
            if (EsEOL(verSiguiente()))
                Error(129);
            if (verSiguiente().Type == TypeOfTokens.Cadena)
            {
                if (defines.ContainsKey(actualToken().Token) == false)
                    Error(124);
                var tx = defines[actualToken().Token];
                obtenerSiguiente();
                tx.text = actualToken().Token;
            }
        }
        /// <summary>
        /// Handles #def with the cursor on the identifier. #def ID "text" makes a constant. #def ID
        /// (arg, ...) "name" (attr = "v", ...) makes an element definition: the arguments fix the
        /// order of positional attribute values, and the optional second list gives default
        /// attributes. A later #def with the same ID replaces the earlier one.
        /// </summary>
        private void agregar_define()
        {
            if (actualToken().Type != TypeOfTokens.Identificador)
                Error(102);
            var def = new sentence_def();
            def.id = actualToken().Token;
            if (EsEOL(verSiguiente()))
                Error(105);
            if (verSiguiente().Type == TypeOfTokens.Cadena)
            {
                obtenerSiguiente();
                def.text = actualToken().Token;
                defines[def.id] = def;
            }
            else if (verSiguiente().Type == TypeOfTokens.Operador && verSiguiente().Token == "(")
            {
                // Skips ID and (, then any line breaks before the first argument. Line breaks
                // between arguments are not skipped and fail as error 108.
                obtenerSiguiente();
                obtenerSiguiente();
                this.IgnoreEOL();
                int ini = idx;
                // Reads comma-separated arguments, and ini ends on the closing ).
                var al = listaDelimitada(this.Tokens, idx, out ini, new TokenNode(",", TypeOfTokens.Operador), new TokenNode(")", TypeOfTokens.Operador));
                def.onlyElementName = true;
                def.args = new HashSet<string>();
                foreach (TokenNode Item in al)
                {
                    string nom = "";
                    if (Item.Type != TypeOfTokens.Cadena && Item.Type != TypeOfTokens.Identificador)
                        Error(108);
                    nom = Item.Token;
                    if (Item.Type == TypeOfTokens.Identificador)
                    {
                        // An argument name that is a #def constant is replaced by its text.
                        if (this.defines.ContainsKey(Item.Token))
                        {
                            var dff = this.defines[Item.Token];
                            if (!dff.onlyElementName)
                                nom = dff.text;
                        }
                    }
                    def.args.Add(nom);
                }

                // The cursor jumps to ), then must move to a string on the same line that holds
                // the element name; otherwise it is error 105.
                idx = ini;
                if (EsEOL(verSiguiente()))
                    Error(105);
                if (obtenerSiguiente() == null)
                    Error(105);
                if (actualToken().Type == TypeOfTokens.Cadena)
                {
                    def.text = actualToken().Token;
                    if (verSiguiente() != null)
                    {
                        // An optional ( ) list right after the name string holds default
                        // attributes; the cursor ends on its ).
                        if (verSiguiente().Token == "(" && verSiguiente().Type == TypeOfTokens.Operador)
                        {
                            obtenerSiguiente();
                            def.onlyElementName = true;
                            var valoresDefault = new List<TokenNode>();
                            var i = idx;
                            valoresDefault = entreSimbolos(Tokens, idx, out i, new TokenNode("(", TypeOfTokens.Operador), new TokenNode(")", TypeOfTokens.Operador));
                            idx = i;
                            if (valoresDefault != null)
                            {
                                agregarValoresDefault(def, quitarEOL(valoresDefault));
                            }
                        }
                    }
                    defines[def.id] = def;
                }
                else
                    Error(105);
            }
            else
            {
                Error(106);
            }
        }

        /// <summary>
        /// Parses name = value triples into def.defaultAttributes, with the same rules and error
        /// codes as the named part of obtAtributos.
        /// </summary>
        private void agregarValoresDefault(sentence_def def, List<TokenNode> l)
        {
            for (int i = 0; i < l.Count; i += 3)
            {
                string id = "";
                if (l[i].Type != TypeOfTokens.Cadena && l[i].Type != TypeOfTokens.Identificador) Error(115);
                id = l[i].Token;
                if (l[i].Type == TypeOfTokens.Identificador)
                {
                    if (defines.ContainsKey(l[i].Token))
                        if (defines[l[i].Token].onlyElementName == false)
                            id = defines[l[i].Token].text;
                }
                if ((i + 1) > (l.Count - 1)) Error(116);
                if (l[i + 1].Type != TypeOfTokens.Operador || l[i + 1].Token != "=") Error(116);
                if ((i + 2) > (l.Count - 1)) Error(117);
                if (l[i + 2].Type != TypeOfTokens.Cadena && l[i + 2].Type != TypeOfTokens.Identificador) Error(117);
                if (l[i + 2].Type == TypeOfTokens.Cadena)
                    def.defaultAttributes[id] = l[i + 2].Token;
                else
                    def.defaultAttributes[id] = getConst(l[i + 2].Token);
            }
        }

        /// <summary>
        /// Collects items separated by delimiter, stopping when endToken or endToken2 stands where
        /// a delimiter is expected, or when the tokens run out. end is set to the index of that end
        /// token, or to the token count. A delimiter where an item is expected, or any other token
        /// between items, is error 108; a delimiter as the last token is error 107. Example: a , b
        /// ) with delimiter , and end ) gives [a, b], with end at ).
        /// </summary>
        private List<TokenNode> listaDelimitada(IList<TokenNode> tokens, int start, out int end, TokenNode delimiter, TokenNode endToken, TokenNode endToken2 = null)
        {
            List<TokenNode> grupoInterior = new List<TokenNode>();
            int st = start;
            end = st;
            while (true)
            {
                if (st > (tokens.Count - 1) && endToken != null)
                    Error(107);
                if (st > (tokens.Count - 1))
                    break;

                if (isToken(tokens[st], delimiter))
                    Error(108);
                grupoInterior.Add(tokens[st]);

                st += 1;
                end = st;
                if (st > (tokens.Count - 1) && endToken != null && endToken2 != null)
                    Error(107);
                if (st > (tokens.Count - 1) || (endToken != null && isToken(tokens[st], endToken)) || (endToken2 != null && isToken(tokens[st], endToken2)))
                    break;
                if (delimiter != null)
                {
                    if (!isToken(tokens[st], delimiter))
                        Error(108);
                    else
                    {
                        st += 1;
                        end = st;
                    }
                }
            }
            return grupoInterior;
        }
        /// <summary>
        /// Two tokens match when both their text and their type are equal.
        /// </summary>
        private bool isToken(TokenNode a, TokenNode b)
        {
            return a.Token == b.Token && a.Type == b.Type;
        }
        /// <summary>
        /// Adds each source path that target lacks.
        /// </summary>
        public void CopyPaths(HashSet<string> source, HashSet<string> target)
        {
            foreach (var item in source)
            {
                if (target.Contains(item) == false)
                    target.Add(item);
            }
        }
        /// <summary>
        /// Replaces target's contents with source's patterns, keeping their order.
        /// </summary>
        private void CopyPatterns(List<Pattern> source, List<Pattern> target)
        {
            target.Clear();
            target.AddRange(source.ToArray());
        }
        /// <summary>
        /// Adds or overwrites each entry in target; entries found only in target stay.
        /// </summary>
        private void CopyDefines(IDictionary<string, sentence_def> source, IDictionary<string, sentence_def> target)
        {
            foreach (var item in source)
            {
                target[item.Key] = item.Value;
            }
        }

        /// <summary>
        /// Handles include with the cursor after the keyword: [ENCODING] "file" [WITH "template" |
        /// BUILD]. The file is parsed by a child parser seeded with this parser's definitions,
        /// patterns and paths, and its nodes are returned. The child's definitions, patterns and
        /// pending #set variables are copied back, so they still hold after the include. The cursor
        /// ends on the last token of the statement.
        /// </summary>
        private List<IChild> agregar_include()
        {
            // Without an encoding name the include uses this parser's current encoding, which
            // starts as Encoding.Default.
            var nc = this.currentEncoding;
            if (this.actualToken().Type == TypeOfTokens.Identificador)
            {
                switch (this.actualToken().Token)
                {
                    case "ASCII":
                        nc = Encoding.ASCII;
                        break;
                    case "UTF8":
                        nc = Encoding.UTF8;
                        break;
                    case "UTF7":
                        nc = Encoding.UTF7;
                        break;
                    case "UNICODE":
                        nc = Encoding.Unicode;
                        break;
                    case "ENDIANUNICODE":
                        nc = Encoding.BigEndianUnicode;
                        break;
                    case "UTF32":
                        nc = Encoding.UTF32;
                        break;
                    default:
                        {
                            Error(104);
                            break;
                        }
                }
                obtenerSiguiente();
            }

            if (this.actualToken().Type != TypeOfTokens.Cadena)
                Error(103);
            string f = this.actualToken().Token;
            string includeTemplate = "";
            if(this.verSiguiente() != null && this.verSiguiente().Type == TypeOfTokens.Identificador)
            {
                if(this.verSiguiente().Token.ToUpper() == "WITH")
                {
                    // WITH needs a string two tokens after the file name; BUILD stands alone and
                    // is marked with "@".
                    if (this.verSiguiente(2) == null || this.verSiguiente(2).Type != TypeOfTokens.Cadena)
                        Error(130);
                    obtenerSiguiente();
                    obtenerSiguiente();
                    includeTemplate = this.actualToken().Token;
                }
                else if (this.verSiguiente().Token.ToUpper() == "BUILD")
                {
                    obtenerSiguiente();
                    includeTemplate = "@";
                }
                else
                {
                    Error(131, "No se reconoce '" + this.verSiguiente().Token + "'. Se esperaba una palabra reservada WITH o BUILD");
                }
            }
            // FileName is the includer's, so relative resolves the path from the includer's
            // directory; LoadFile then switches FileName to the included file.
            var nv = new Syntax(1)
            {
                FileName = this.FileName
            };

            CopyDefines(this.defines, nv.defines);
            CopyPatterns(this.patterns, nv.patterns);
            CopyPaths(this.Paths, nv.Paths);
            // The shared Document.Paths also receives every search path known here.
            CopyPaths(this.Paths, Document.Paths);
            if(includeTemplate != "")
            {
                // With a template LoadFile is not called: gt produces the source text and only
                // Load tokenizes it, so no include record is added here.
                nv.Load(gt(f, includeTemplate));
                nv.FileName = f;
            }
            else
            {
                // LoadFile records this line as the include's line before restarting the count at
                // 1.
                nv._LineNumber = this.LineNumber;
                nv.LoadFile(f, nc);
            }
            var childs = nv.GetNodes();
            CopyDefines(nv.defines, this.defines);
            // The pattern list becomes the child's, which began as a copy of this one plus any
            // patterns the include added.
            CopyPatterns(nv.patterns, this.patterns);
            
            if (this.sets == null)
                this.sets = new Dictionary<string, string>();
            this.copyVars(nv.sets, this.sets);
            return childs;
        }

        /// <summary>
        /// Runs GT on the include path with the template name, or with an empty argument for
        /// BUILD's "@", and returns its Code for tokenizing.
        /// </summary>
        private string gt(string include_file, string template)
        {
            GT t = new GT();
            string args = template;
            if (args == "@")
                args = "";
            t.Do(include_file, args);
            return t.Code;
        }
        /// <summary>
        /// Copies each src entry into dest, overwriting equal keys; a null src copies nothing.
        /// </summary>
        private void copyVars(Dictionary<string, string> src, Dictionary<string, string> dest)
        {
            if (src == null) return;
            if (dest == null)
                dest = new Dictionary<string, string>();
            foreach (var item in src)
            {
                dest[item.Key] = item.Value;
            }
        }
        /// <summary>
        /// Token under the cursor, or null when there are no tokens or the cursor is past the end.
        /// </summary>
        private TokenNode actualToken()
        {
            if (this.Tokens == null) return null;
            if (this.idx > (this.Tokens.Count - 1))
                return null;
            return this.Tokens[idx];
        }

        public int LineNumber { get { return _LineNumber; } }
        /// <summary>
        /// Moves the cursor one token forward and returns the token it left, not the new current
        /// one. It returns null only when the cursor is already past the end. Leaving an EOL token
        /// counts one line.
        /// </summary>
        private TokenNode obtenerSiguiente()
        {
            if (this.Tokens == null) return null;
            if (this.idx > (this.Tokens.Count - 1))
                return null;
            this.idx++;
            if (Tokens[idx - 1] != null && EsEOL(Tokens[idx - 1]))
            {
                this._LineNumber++;
            }
            return this.Tokens[idx - 1];
        }
        /// <summary>
        /// Token step places ahead of the cursor, without moving it; null beyond the end.
        /// </summary>
        private TokenNode verSiguiente(int step = 1)
        {
            if (this.Tokens == null) return null;
            if ((this.idx + step) > (this.Tokens.Count - 1))
                return null;
            return this.Tokens[idx + step];
        }
        /// <summary>
        /// First token after the cursor that is not an EOL, without moving the cursor; null if none
        /// is found. This lets ( or { appear on a later line.
        /// </summary>
        private TokenNode verSiguienteNoEOL()
        {
            if (this.Tokens == null) return null;
            for (int x = this.idx + 1; x < (this.Tokens.Count - 1); x++)
            {
                if (Tokens[x].Type != TypeOfTokens.Operador || Tokens[x].Token != EOL)
                    return Tokens[x];
            }
            return null;
        }

    }
}
