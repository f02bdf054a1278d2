/*
 * Holds one DKL element tree and moves it between text and XML. It loads DKL source, which may be
 * encrypted, through the Syntax parser, and loads XML through XmlDocument. It runs the tree with
 * the Interpreter to build a new result Document, and serializes a tree back to XML text. File
 * lookups share a static set of search directories that grows with each file loaded, so a later
 * load can find a file by name alone in any directory seen before. Serialization records a running
 * counter on each element, which NearOf later reads to map an output position back to a source
 * position, so NearOf gives results only after GetXml has run.
 */
using System;
using System.IO;
using System.Xml;
using System.Text;
using System.Collections.Generic;
using System.Security.Cryptography;
namespace Caltafen
{


	public class Document
	{
		/// <summary>
		/// GetXml writes this before the root's XML. Load and Perform replace it with the root's
		/// "meta-xml-declaration" meta-attribute whenever one is present.
		/// </summary>
		public string XML_FirstLine = "<?xml version=\"1.0\" encoding=\"UTF-8\"?>\r\n";
		private List<DKLException> _warnings = new List<DKLException>();

		/// <summary>
		/// Returns the live list, so callers read and add to the same instance.
		/// </summary>
		public List<DKLException> Warnings

		{
			get { return _warnings; }
		}

		/// <summary>
		/// Shared by every Document and created lazily by Paths.
		/// </summary>
		static HashSet<string> _paths;
		/// <summary>
		/// ReadAllText checks file content for this prefix to decide whether to decrypt it, and
		/// Crypto writes it at the head of its output.
		/// </summary>
		internal static string __caltafen_cypt_mark = "!!CALTAFEN|";
		/// <summary>
		/// Encrypt and Decrypt both derive their AES key and IV from this value, so content written
		/// by Crypto is read back only when both see the same value.
		/// </summary>
		internal static string __caltafen_cypt_key = "KEY_PLACEHOLDER";

		/// <summary>
		/// A node of the document with all childs.
		/// </summary>
		Element _Root;
		/// <summary>
		/// A node of the document with all childs.
		/// </summary>
		/// 
		public Element Root
		{
			set { _Root = value; }
			get { return _Root; }
		}
		/// <summary>
		/// Performs the programm.
		/// </summary>
	
		public Document Perform()
		{
			// An empty name makes the overload skip adding a caller variable.
			return Perform("", null);
		}
		/// <summary>
		///Performs the programm, adding the internal var $varname.
		/// </summary>
		/// <param name="varname">Description of the internal var.</param>
		/// <param name="data">Description of the internal var.</param>
		public Document Perform(string varname, object  data)
		{
			// Running the tree builds a fresh Document, and the wrapping below fills only that new
			// document.
			Document  res_doc = new Document();
			Interpreter inter = new Interpreter();
			// The previous static first context is saved here and restored after the interpreter
			// has run.
			ContextBlock prevFirst = ContextBlock.FirstContext;
			ContextBlock ctx = new ContextBlock();
			// Every run exposes these built-in variables to the script: a null value, this source
			// document, the context itself and the interpreter.
			Interpreter.CreateVar(ctx, "&@null", ctx.StoreObject(null));
			Interpreter.CreateVar(ctx, "&@_document", ctx.StoreObject(this));
			Interpreter.CreateVar(ctx, "&@_context", ctx.StoreObject(ctx));
			Interpreter.CreateVar(ctx, "&@_parser", ctx.StoreObject(inter));
			// The caller variable is added only when the name is not blank and the data is not
			// null; otherwise it is silently skipped.
			if (!String.IsNullOrWhiteSpace(varname))
			{
				if (data != null)
				{
					Interpreter.CreateVar(ctx, "&@" + varname, ctx.StoreObject(data));
				}
			}
			// This wrapper element name is used when the result cannot serve as a root by itself.
			string elementName = "dkl-result";
			// Root must be set before Perform, since this lookup reads its meta-attributes;
			// "dkli/default-root-type" overrides the wrapper name.
			if (this.Root.Meta_Attributes.ContainsKey("dkli/default-root-type"))
			{
				elementName = this.Root.Meta_Attributes["dkli/default-root-type"];
			}
			List<IChild> Childs = inter.Perform(this.Root, ctx);
			ContextBlock.FirstContext = prevFirst;
			// Errors raised by the script are held in the context. They are thrown here only when
			// the context is not set to ignore them, and the last recorded exception is preferred.
			if (ctx.ExceptionState && !ctx.IgnoreExceptions)
			{
				if (ctx.LastException() != null)
				{
					throw ctx.LastException();
				}
				else
				{
					throw new Exception("Terminación anormal con excepción desconocida, puede que se haya eliminado la pila de excepciones.");
				}
			}
			// Several children go under a new wrapper element, and a single Element is deep-copied
			// to become the root itself. A single text or CDATA child is wrapped. No children
			// leave the result without a root, so its GetXml returns an empty string.
			if (Childs.Count > 0)
			{
				if (Childs.Count > 1)
				{
					res_doc.CreateRoot(elementName);
					res_doc.Root.Childs.AddRange(Childs);
				}
				else
				{
					if (Childs[0] is Element)
					{
						res_doc.CreateRoot((Element)Childs[0], true);
					}
					else
					{
						res_doc.CreateRoot(elementName);
						res_doc.Root.Childs.AddRange(Childs);
					}
				}
			}
			// The declaration is carried over only when the result has a root to store it on.
			if (this.Root.Meta_Attributes.ContainsKey("meta-xml-declaration") && res_doc.Root != null)
			{
				res_doc.Root.Meta_Attributes["meta-xml-declaration"] = this.Root.Meta_Attributes["meta-xml-declaration"];
				res_doc.XML_FirstLine = res_doc.Root.Meta_Attributes["meta-xml-declaration"];
			}
			return res_doc;

		}

		public string FileName { get; set; }

		/// <summary>
		/// Loads the DKL file.
		/// </summary>
		/// <param name="file">Path of the file.</param>
		public void LoadFile(string file)
		{
			FileName = file;
			// Uses the system default encoding; the overload sets FileName again after resolving
			// the path.
			LoadFile(file, Encoding.Default);

		}
		/// <summary>
		/// Creates the root through the type registry, so a subclass registered for this name is
		/// used.
		/// </summary>
		public void CreateRoot(string typeName)
		{
			_Root = NewElementTyped(typeName);
			_Root.Name = typeName;
		}

		/// <summary>
		/// A deep copy takes the whole subtree. Otherwise only the name, position, attributes and
		/// meta-attributes are copied, and the new root has no children.
		/// </summary>
		public void CreateRoot(Element element, bool deep)
		{
			if (deep)
			{
				_Root = element.Copy();
			}
			else
			{
				_Root = element.SoftCopy();
			}
		}

		public void LoadFile(string file, Encoding encoding)
		{
			// A path that does not exist as given is reduced to its file name and tried in each
			// search directory, and the first directory in the set's enumeration order that holds
			// it wins. Example: a missing "scripts/main.dkl" makes "main.dkl" be looked for under
			// each Paths entry, and the method throws if none has it.
			if (!File.Exists(file))
			{
				file = Path.GetFileName(file);
				foreach (string path in Paths)
				{
					if (File.Exists(Path.Combine(path, file)))
					{
						file = Path.Combine(path, file);
						break;
					}
				}
				if (!File.Exists(file))
				{
					throw new Exception("No se pudo encontrar el archivo: " + file);
				}
			}
			// The directory of the resolved file joins the shared search set, so files loaded
			// later by name alone can be found beside it.
			string added_dir = Path.GetDirectoryName(Path.GetFullPath(file));
			if (!String.IsNullOrWhiteSpace(added_dir))
			{
				if (!Paths.Contains(added_dir))
				{
					Paths.Add(added_dir);
				}
			}
			FileName = file;
			string text = Document.ReadAllText(file, encoding);
			Load(text);
		}
		/// <summary>
		/// Reads as UTF-8, decrypting when the content carries the mark.
		/// </summary>
		public static string ReadAllText(string filename)
		{
			return Document.ReadAllText(filename, Encoding.UTF8);
		}


		/// <summary>
		/// Encrypts the text's UTF-16 bytes with AES and returns Base64. Key and IV are the first
		/// 32 and next 16 bytes drawn from one PBKDF2 stream over the password, and Decrypt must
		/// draw them in the same order to get matching values.
		/// </summary>
		internal static string Encrypt(string txtData, string key)
		{
			string pw = key;


			byte[] src = Encoding.Unicode.GetBytes(txtData);

			using (Aes codec = Aes.Create())
			{
				Rfc2898DeriveBytes mipw = new Rfc2898DeriveBytes(pw, new byte[] { 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00 });
				codec.Key = mipw.GetBytes(32);
				codec.IV = mipw.GetBytes(16);
				using (MemoryStream msEncrypt = new MemoryStream())
				{
					using (CryptoStream encStream = new CryptoStream(msEncrypt, codec.CreateEncryptor(), CryptoStreamMode.Write))
					{
						encStream.Write(src, 0, src.Length);
						encStream.Close();
					}
					txtData = Convert.ToBase64String(msEncrypt.ToArray());
				}
			}
			return txtData;
		}
		/// <summary>
		/// Maps a case-insensitive encoding name to an Encoding. "not-set" gives null, "utf8bom"
		/// gives a UTF-8 encoding that writes a byte order mark, and any unknown name falls back to
		/// UTF-8. v must not be null.
		/// </summary>
		public static Encoding GetEncoder(string v)
		{
			switch (v.ToLower())
			{
				case "utf8":
					return Encoding.UTF8;
				case "default":
					return Encoding.Default;
				case "utf8bom":
					return new UTF8Encoding(true);
				case "utf7":
					return Encoding.UTF7;
				case "utf32":
					return Encoding.UTF32;
				case "unicode":
					return Encoding.Unicode;
				case "ascii":
					return Encoding.ASCII;
				case "not-set":
					return null;
				default:
					return Encoding.UTF8;

			}
		}

		/// <summary>
		/// Output is the mark, a trace label forced to exactly 32 characters, "!!", then the
		/// encrypted file text. The label defaults to the file name, so "a.dkl" becomes "a.dkl"
		/// followed by 27 zeros, and longer labels are cut to their first 32 characters.
		/// </summary>
		public static string Crypto(string filename, string encode, string trace)
		{
			if (String.IsNullOrWhiteSpace(trace))
			{
				trace = Path.GetFileName(filename);
			}
			if (trace.Length > 32)
			{
				trace = trace.Substring(0, 32);
			}
			if (trace.Length < 32)
			{
				trace = trace.PadRight(32, '0');
			}
			return __caltafen_cypt_mark + trace + "!!" + Encrypt(File.ReadAllText(filename, GetEncoder(encode)), __caltafen_cypt_key);
		}


		/// <summary>
		/// Reverses Encrypt: Base64 decode, AES decrypt with the same derived key and IV, then
		/// UTF-16 decode. Input that is not Base64 throws from Convert.FromBase64String.
		/// </summary>
		internal static string Decrypt(string DataEncript, string key)
		{

			string pw = key;
			byte[] src = Convert.FromBase64String(DataEncript);

			using (Aes codec = Aes.Create())
			{
				Rfc2898DeriveBytes mipw = new Rfc2898DeriveBytes(pw, new byte[] { 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00 });
				codec.Key = mipw.GetBytes(32);
				codec.IV = mipw.GetBytes(16);

				using (MemoryStream msDecrypt = new MemoryStream())
				{
					using (CryptoStream encStream = new CryptoStream(msDecrypt, codec.CreateDecryptor(),
							CryptoStreamMode.Write))
					{
						encStream.Write(src, 0,
							src.Length);
						encStream.Close();
					}
					DataEncript = Encoding.Unicode.GetString(msDecrypt.ToArray());
				}
			}

			return DataEncript;
		}
		public static string ReadAllText(string filename, Encoding encoding)
		{
			string cod = "";

			// FileShare.ReadWrite lets the file be read while another process holds it open for
			// writing.
			using (var fileStream = new FileStream(filename, FileMode.Open, FileAccess.Read, FileShare.ReadWrite))
			using (var streamReader = new StreamReader(fileStream, encoding))
			{
				cod = streamReader.ReadToEnd();
			}
			// Content longer than 44 characters that starts with the mark is treated as encrypted,
			// and everything after its first 44 characters is decrypted. Any other content is
			// returned as read.
			if (cod.Length > 44)
			{
				if (cod.Substring(0, 44).IndexOf(__caltafen_cypt_mark) == 0)
				{
					cod = Decrypt(cod.Substring(44), __caltafen_cypt_key);
				}
			}

			return cod;
		}

		/// <summary>
		/// Returns -1 when there is no root or line is below 1; otherwise returns the search
		/// result.
		/// </summary>
		public int NearOf(int line)
		{
			if (this._Root == null)
			{
				return -1;
			}
			if (line < 1)
			{
				return -1;
			}
			return _nearOF(line, this._Root);

		}

		int _nearOF(int line, Element e)
		{
			if (e.XMLLine >= line)
			{
				return e.SourceCodePosition;
			}

			foreach (IChild ch in e.Childs)
			{
				if (ch is Element)
				{
					int res = _nearOF(line, (Element)ch);
					if (res >= 0)
					{
						return res;
					}
				}
			}
			return -1;

		}



		/// <summary>
		/// Static and shared by all documents; LoadFile adds to it and Load hands it to the parser.
		/// </summary>
		public static HashSet<string> Paths
		{
			get
			{
				if (_paths == null)
				{
					_paths = new HashSet<string>();
				}
				return _paths;
			}
		}

		/// <summary>
		/// Loads the DKL code
		/// </summary>
		/// <param name="code">DKL code.</param>
		public void Load(string code)
		{
			// The parser must yield exactly one top-level node, which becomes the root; zero or
			// several nodes throw.
			Syntax S = new Syntax(1);
			S.CopyPaths(Paths, S.Paths);
			S.FileName = FileName;
			S.Load(code);
			IList<IChild> s_root = S.GetNodes();
			if (s_root.Count != 1)
			{
				throw new Exception("No hay un elemento raíz");
			}
			_Root = (Element)s_root[0];
			if (_Root.Meta_Attributes.ContainsKey("meta-xml-declaration"))
			{
				this.XML_FirstLine = _Root.Meta_Attributes["meta-xml-declaration"];
			}
		}


		/// <summary>
		/// Loads an XML file
		/// </summary>
		/// <param name="XmlFile">Path of the file.</param>
		public void LoadXmlFile(string XmlFile)
		{
			XmlDocument doc = new XmlDocument();
			// With no resolver set, XmlDocument does not fetch external resources such as DTDs
			// while loading.
			doc.XmlResolver = null;
			doc.Load(XmlFile);
			LoadXmlDoc(doc);
		}

		/// <summary>
		/// Loads the XML code.
		/// </summary>
		/// <param name="Xml">XML Code.</param>
		public void LoadXml(string Xml)
		{
			XmlDocument doc = new XmlDocument();
			doc.XmlResolver = null;
			doc.LoadXml(Xml);
			LoadXmlDoc(doc);
		}

		/// <summary>
		/// A document with no root element leaves an empty untyped Element as root, since
		/// LoadElement does nothing for a null node.
		/// </summary>
		public void LoadXmlDoc(XmlDocument doc)
		{
			if (doc.DocumentElement != null)
			{
				_Root = NewElementTyped(doc.DocumentElement.Name);
			}
			else
			{
				_Root = new Element();
			}
			LoadElement(doc.DocumentElement, _Root);
		}

		/// <summary>
		/// Copies the name and attributes, then recurses into element children. Text is trimmed, so
		/// whitespace-only text becomes an empty text child. CDATA is kept as is, and other node
		/// kinds such as comments are dropped.
		/// </summary>
		void LoadElement(XmlNode n, Element dkle)
		{

			if (n is XmlElement)
			{
				dkle.Name = n.Name;
				foreach (XmlAttribute ati in n.Attributes)
				{
					dkle.Attributes[ati.Name] = ati.Value;
				}

				foreach (XmlNode nd in n.ChildNodes)
				{
					if (nd is XmlElement)
					{
						Element te = Document.NewElementTyped(nd.Name);
						LoadElement(nd, te);
						dkle.Childs.Add(te);
					}
					else if (nd is XmlText)
					{
						TextChild tc = new TextChild();
						XmlText t = (XmlText)nd;
						tc.Text = String.IsNullOrWhiteSpace(t.Value) ? "" : t.Value.Trim();
						dkle.Childs.Add(tc);
					}
					else if (nd is XmlCDataSection)
					{
						CDataChild tcd = new CDataChild();
						XmlCDataSection t = (XmlCDataSection)nd;
						tcd.Data = t.Value == null ? "" : t.Value;
						dkle.Childs.Add(tcd);
					}

				}
			}
		}



		/// <summary>
		/// Return the XML.
		/// </summary>
		public string GetXml()
		{
			// The counter restarts on every call so that XMLLine values match this output.
			_xmlLine = 1;
			if (_Root == null)
			{
				return string.Empty;
			}
			return XML_FirstLine + getChildXML(_Root);
		}

		/// <summary>
		/// Returns one tab more than i; for example, i = 2 gives three tabs.
		/// </summary>
		string indentStr(int i)
		{
			StringBuilder C = new StringBuilder();
			for (int ix = 0; ix <= i; ix++)
			{
				C.Append("\t");
			}
			return C.ToString();
		}


		/// <summary>
		/// Replaces the five XML special characters, so a&lt;b &amp; "c" becomes a&amp;lt;b
		/// &amp;amp; &amp;quot;c&amp;quot;. Other characters pass through, and s must not be null.
		/// </summary>
		private string XMLEscape(string s)
		{
			StringBuilder o = new StringBuilder();
			for (int i = 0; i < s.Length; i++)
			{
				char c = s[i];
				switch (c)
				{
					case '<':
						o.Append("&lt;");
						continue;
					case '>':
						o.Append("&gt;");
						continue;
					case '"':
						o.Append("&quot;");
						continue;
					case '&':
						o.Append("&amp;");
						continue;
					case '\'':
						o.Append("&apos;");
						continue;
				}
				o.Append(c);
			}
			return o.ToString();
		}

		/// <summary>
		/// A throwaway Document gives a fresh counter and adds no declaration line.
		/// </summary>
		public static String GetXML(IChild element, int indent = 0)
		{
			Document d = new Document();
			return d.getChildXML(element, indent);

		}



		/// <summary>
		/// Return the XML.
		/// </summary>
		private string getChildXML(IChild element, int indent = 0)
		{
			// Hidden elements emit nothing, children included. Elements flagged Perform emit no
			// tags of their own, only their children's output, and null attribute values are
			// skipped. No line breaks are written, so _xmlLine counts emitted tags, texts and
			// CDATA blocks rather than physical lines.
			StringBuilder M = new StringBuilder();

			if (element is Element)
			{
				Element nd = (Element)element;
				if (!nd.Hide)
				{
					if (!nd.Perform)
					{
						M.Append("<" + nd.Name + " ");
						// Records the counter at this element's opening tag for NearOf.
						nd.XMLLine = _xmlLine;
						foreach (var ati in nd.Attributes)
						{
							if (ati.Value != null)
								M.Append(ati.Key + " = \"" + XMLEscape(ati.Value) + "\" ");
						}
					}
					if (nd.Childs.Count < 1)
					{
						if (!nd.Perform)
						{
							M.Append("/>");
							_xmlLine++;
						}
					}
					else
					{
						if (!nd.Perform)
						{
							M.Append(">");
							_xmlLine++;
						}
						foreach (IChild ch in nd.Childs)
						{
							M.Append(getChildXML(ch, indent + 1));
						}
						if (!nd.Perform)
						{
							M.Append("</" + nd.Name + ">");
						}
						// Counted even for Perform elements, whose closing tag is not written.
						_xmlLine++;
					}
				}
			}
			else if (element is TextChild)
			{
				M.Append(XMLEscape(((TextChild)element).Text));
				_xmlLine++;
			}
			else if (element is CDataChild)
			{
				CDataChild cdx = (CDataChild)element;
				// NoBlock data goes out raw, with no CDATA wrapper and no escaping.
				if (cdx.NoBlock)
				{
					M.Append(cdx.Data);
				}
				else
				{
					M.Append("<![CDATA[" + cdx.Data + "]]>");
				}
				_xmlLine++;
			}
			return M.ToString();
		}




		/// <summary>
		/// Saves the XML.
		/// </summary>
		/// <param name="XmlFile">Path of the XML file.</param>
		public void SaveXml(string XmlFile)
		{
			// Without an encoding argument, File.WriteAllText writes UTF-8 text.
			File.WriteAllText(XmlFile, GetXml());
		}

		/// <summary>
		/// Saves the XML.
		/// </summary>
		/// <param name="XmlFile">Path of the XML file.</param>
		/// <param name="encoding">Encoding.</param>
		public void SaveXml(string XmlFile, Encoding encoding)
		{
			// The declaration line is written as stored, whatever encoding is chosen.
			File.WriteAllText(XmlFile, GetXml(), encoding);
		}

		/// <summary>
		/// Maps an element name to the Element subclass that NewElementTyped creates for it. It is
		/// static, so it applies to every document and every load.
		/// </summary>
		public static Dictionary<string, Type> TypesOfElements = new Dictionary<string, Type>();


		/// <summary>
		/// Looks the name up in the registry and builds that type with its parameterless
		/// constructor; unregistered names give a plain Element. The name itself is not set here.
		/// </summary>
		public static Element NewElementTyped(string element_name)
		{

			Element n = null;
			if (TypesOfElements != null)
			{
				if (TypesOfElements.ContainsKey(element_name))
				{
					n = (Element)Activator.CreateInstance(TypesOfElements[element_name]);
				}
			}
			if (n == null)
			{
				n = new Element();
			}
			return n;

		}
		private int _xmlLine = 1;

	}
}
