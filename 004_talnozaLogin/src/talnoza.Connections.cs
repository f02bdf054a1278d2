using System;
using System.Collections.Generic;
using System.Xml.Serialization;
using System.Windows.Forms;
using System.CodeDom.Compiler;
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.Web;
using System.Xml;

using talnoza.Data.DataAccess;
using talnoza.Data.DataModel;

using talnoza.Login.WinForms;
using talnoza.Services;

namespace talnoza.Login
{
    #region Class Connection (serialize) for settings.

    [Serializable]
    [GeneratedCodeAttribute("System.Xml", "4.0.30319.18408")]
    [DebuggerStepThrough]
    [DesignerCategory("code")]
    [XmlTypeAttribute(AnonymousType = true, Namespace = "http://dev.talnoza.net/xsd/connection.xsd")]
    [XmlRootAttribute(Namespace = "http://dev.talnoza.net/xsd/connection.xsd", IsNullable = false)]
    public class connection {
        

        #region Miembros
        
        private List<t_option> _option;
        private string _application;
        private string _color;
        private string _backcolor;
        private string _imageB64;
        private string _description;

        private static System.Xml.Serialization.XmlSerializer serializer;
        #endregion

        public connection ()
        {
            _option = new List<t_option>();
            
        }

        #region Propiedades

        [XmlElementAttribute("option")]
        public List<t_option> option
        {
            get { return _option; }
            set { _option = value; }
        }


        [XmlAttribute()]
        public string color
        {
            get { return _color; }
            set { _color = value; }
        }

        [XmlAttribute()]
        public string backcolor
        {
            get { return _backcolor; }
            set { _backcolor = value; }
        }

        [XmlAttribute()]
        public string imageB64
        {
            get { return _imageB64; }
            set { _imageB64 = value; }
        }

        [XmlAttribute()]
        public string description
        {
            get { return _description; }
            set { _description = value; }
        }

        [XmlAttribute()]
        public string application
        {
            get { return _application; }
            set { _application = value; }
        }

        private static System.Xml.Serialization.XmlSerializer Serializer
        {
            get
            {
                if (serializer == null)
                    serializer = new XmlSerializerFactory().CreateSerializer(typeof(connection));
                return serializer;
            }
        }

        #endregion

        #region Metodos

        public virtual string Serialize()
        {
            
            StreamReader streamReader = null;
            MemoryStream memoryStream = null;
            try
            {
                memoryStream = new MemoryStream();
                connection.Serializer.Serialize(memoryStream, this);
                memoryStream.Seek(0L, SeekOrigin.Begin);
                streamReader = new StreamReader(memoryStream);
                return streamReader.ReadToEnd();
            }
            finally
            {
                if (streamReader != null)
                    streamReader.Dispose();
                if (memoryStream != null)
                    memoryStream.Dispose();
            }
        }

        public static bool Deserialize(string input, out connection obj, out Exception exception)
        {
            exception = null;
            obj = null;
            try
            {
                obj = connection.Deserialize(input);
                return true;
            }
            catch (Exception ex)
            {
                exception = ex;
                return false;
            }
        }

        public static bool Deserialize(string input, out connection obj)
        {
            Exception exception = null;
            return connection.Deserialize(input, out obj, out exception);
        }

        public static connection Deserialize(string input)
        {
            StringReader stringReader = null;
            try
            {
                stringReader = new StringReader(input);
                return (connection)connection.Serializer.Deserialize(XmlReader.Create(stringReader));
            }
            finally
            {
                if (stringReader != null)
                    stringReader.Dispose();
            }
        }

        public static connection Deserialize(Stream s)
        {
            return (connection)connection.Serializer.Deserialize(s);
        }

        public virtual bool SaveToFile(string fileName, out Exception exception)
        {
            exception = null;
            try
            {
                this.SaveToFile(fileName);
                return true;
            }
            catch (Exception ex)
            {
                exception = ex;
                return false;
            }
        }

        public virtual void SaveToFile(string fileName)
        {
            StreamWriter streamWriter = null;
            try
            {
                string str = this.Serialize();
                FileInfo fileInfo = new FileInfo(fileName);
                streamWriter = fileInfo.CreateText();
                streamWriter.WriteLine(str);
                streamWriter.Close();
            }
            finally
            {
                if (streamWriter != null)
                    streamWriter.Dispose();
            }
        }

        public static bool LoadFromFile(string fileName, out connection obj, out Exception exception)
        {
            exception = null;
            obj = null;
            try
            {
                obj = connection.LoadFromFile(fileName);
                return true;
            }
            catch (Exception ex)
            {
                exception = ex;
                return false;
            }
        }

        public static bool LoadFromFile(string fileName, out connection obj)
        {
            Exception exception = null;
            return connection.LoadFromFile(fileName, out obj, out exception);
        }

        public static connection LoadFromFile(string fileName)
        {
            FileStream fileStream = null;
            StreamReader streamReader = null;
            try
            {
                fileStream = new FileStream(fileName, FileMode.Open, FileAccess.Read);
                streamReader = new StreamReader(fileStream);
                string input = streamReader.ReadToEnd();
                streamReader.Close();
                fileStream.Close();
                return connection.Deserialize(input);
            }
            finally
            {
                if (fileStream != null)
                    fileStream.Dispose();
                if (streamReader != null)
                    streamReader.Dispose();
            }
        }
        #endregion
    }

    #endregion

    #region Class OPTION (serialize) from connection.xsd

    #region Class t_option

    [Serializable]
    [GeneratedCode("System.Xml", "4.0.30319.18408")]
    [DebuggerStepThrough]
    [DesignerCategory("code")]
    [XmlType(Namespace = "http://dev.talnoza.net/xsd/connection.xsd")]
    public class t_option
    {
        private List<t_entry> _entry;
        private string _id;
        private cnn_type _type;
        private string _caption;
        private string _server;
        private string _account;
        private bool? _default;
        private string _userDefault;
        private bool _userSelection;
        private string _assembly;
        private string _class;

        private bool _uhash;

        private static System.Xml.Serialization.XmlSerializer serializer;

        [XmlElement("entry")]
        public List<t_entry> entry
        {
            get { return _entry; }
            set { _entry = value; }
        }

        [XmlAttribute]
        public bool uhash
        {
            get { return _uhash; }
            set { _uhash = value; }
        }

        [XmlAttribute(DataType = "ID")]
        public string id
        {
            get { return _id; }
            set { _id = value; }
        }
        [XmlAttribute]
        public cnn_type type
        {
            get { return _type; }
            set { _type = value; }
        }
        [XmlAttribute]
        public string caption
        {
            get { return _caption; }
            set { _caption = value; }
        }
        [XmlAttribute]
        public string server
        {
            get { return _server; }
            set { _server = value; }
        }
        [XmlAttribute]
        public string account
        {
            get { return _account; }
            set { _account = value; }
        }
        [XmlAttribute()]
        public bool @default
        {
            get { return (_default.HasValue && _default.Value); }
            set { _default = new Nullable<bool>(value); }
        }
        [XmlIgnore]
        public bool defaultSpecified
        {
            get { return _default.HasValue; }
            set { if ((value == false)) { _default = new Nullable<bool>(); } }
        }
        [XmlAttribute]
        public string userDefault
        {
            get { return _userDefault; }
            set { _userDefault = value; }
        }

        [XmlAttribute]
        [DefaultValue(false)]
        public bool userSelection
        {
            get { return _userSelection; }
            set { _userSelection = value; }
        }
        [XmlAttribute]
        public string assembly
        {
            get { return _assembly; }
            set { _assembly = value; }
        }
        [XmlAttribute]
        public string @class
        {
            get { return _class; }
            set { _class = value; }
        }

        private static System.Xml.Serialization.XmlSerializer Serializer
        {
            get
            {
                if ((serializer == null))
                {
                    serializer = new System.Xml.Serialization.XmlSerializerFactory().CreateSerializer(typeof(t_option));
                }
                return serializer;
            }
        }

        public t_option()
        {
            this._entry = new List<t_entry>();
            this._userSelection = false;
        }

        #region Serialize/Deserialize
        /// <summary>
        /// Serializes current t_option object into an XML document
        /// </summary>
        /// <returns>string XML value</returns>
        public virtual string Serialize()
        {
            StreamReader streamReader = null;
            MemoryStream memoryStream = null;
            try
            {
                memoryStream = new MemoryStream();
                Serializer.Serialize(memoryStream, this);
                memoryStream.Seek(0, SeekOrigin.Begin);
                streamReader = new StreamReader(memoryStream);
                return streamReader.ReadToEnd();
            }
            finally
            {
                if ((streamReader != null))
                {
                    streamReader.Dispose();
                }
                if ((memoryStream != null))
                {
                    memoryStream.Dispose();
                }
            }
        }

        /// <summary>
        /// Deserializes workflow markup into an t_option object
        /// </summary>
        /// <param name="input">string workflow markup to deserialize</param>
        /// <param name="obj">Output t_option object</param>
        /// <param name="exception">output Exception value if deserialize failed</param>
        /// <returns>true if this XmlSerializer can deserialize the object; otherwise, false</returns>
        public static bool Deserialize(string input, out t_option obj, out System.Exception exception)
        {
            exception = null;
            obj = null;
            try
            {
                obj = Deserialize(input);
                return true;
            }
            catch (System.Exception ex)
            {
                exception = ex;
                return false;
            }
        }

        public static bool Deserialize(string input, out t_option obj)
        {
            System.Exception exception = null;
            return Deserialize(input, out obj, out exception);
        }

        public static t_option Deserialize(string input)
        {
            StringReader stringReader = null;
            try
            {
                stringReader = new StringReader(input);
                return ((t_option)(Serializer.Deserialize(XmlReader.Create(stringReader))));
            }
            finally
            {
                if ((stringReader != null))
                {
                    stringReader.Dispose();
                }
            }
        }

        public static t_option Deserialize(System.IO.Stream s)
        {
            return ((t_option)(Serializer.Deserialize(s)));
        }

        /// <summary>
        /// Serializes current t_option object into file
        /// </summary>
        /// <param name="fileName">full path of outupt xml file</param>
        /// <param name="exception">output Exception value if failed</param>
        /// <returns>true if can serialize and save into file; otherwise, false</returns>
        public virtual bool SaveToFile(string fileName, out System.Exception exception)
        {
            exception = null;
            try
            {
                SaveToFile(fileName);
                return true;
            }
            catch (System.Exception e)
            {
                exception = e;
                return false;
            }
        }

        public virtual void SaveToFile(string fileName)
        {
            StreamWriter streamWriter = null;
            try
            {
                string xmlString = this.Serialize();
                System.IO.FileInfo xmlFile = new System.IO.FileInfo(fileName);
                streamWriter = xmlFile.CreateText();
                streamWriter.WriteLine(xmlString);
                streamWriter.Close();
            }
            finally
            {
                if ((streamWriter != null))
                {
                    streamWriter.Dispose();
                }
            }
        }

        /// <summary>
        /// Creates a new t_option object based on an XML document file
        /// </summary>
        /// <param name="fileName">string workflow XML document file name</param>
        /// <param name="obj">Output t_option object</param>
        /// <param name="exception">output Exception value if deserialize failed</param>
        /// <returns>true if this XmlSerializer can deserialize the object; otherwise, false</returns>
        public static bool LoadFromFile(string fileName, out t_option obj, out System.Exception exception)
        {
            exception = null;
            obj = null;
            try
            {
                obj = LoadFromFile(fileName);
                return true;
            }
            catch (System.Exception ex)
            {
                exception = ex;
                return false;
            }
        }

        public static bool LoadFromFile(string fileName, out t_option obj)
        {
            System.Exception exception = null;
            return LoadFromFile(fileName, out obj, out exception);
        }

        public static t_option LoadFromFile(string fileName)
        {
            FileStream fileStream = null;
            StreamReader streamReader = null;
            try
            {
                fileStream = new FileStream(fileName, FileMode.Open, FileAccess.Read);
                streamReader = new StreamReader(fileStream);
                string xmlString = streamReader.ReadToEnd();
                streamReader.Close();
                fileStream.Close();
                return Deserialize(xmlString);
            }
            finally
            {
                if ((fileStream != null))
                {
                    fileStream.Dispose();
                }
                if ((streamReader != null))
                {
                    streamReader.Dispose();
                }
            }
        }
        #endregion
    }

    #endregion

    #region Class entry.cs

    [Serializable]
    [GeneratedCode("System.Xml", "4.0.30319.18408")]
    [DebuggerStepThrough]
    [DesignerCategory("code")]
    [XmlType(Namespace = "http://dev.talnoza.net/xsd/connection.xsd")]
    public class t_entry
    {

        private entry_type _field;
        private bool? _visible;
        private bool? _enabled;
        private string _caption;
        private string _message;

        private static System.Xml.Serialization.XmlSerializer serializer;

        [XmlAttribute]
        public entry_type field
        {
            get { return _field; }
            set { _field = value; }
        }

        [XmlAttribute]
        public bool visible
        {
            get { return (_visible.HasValue && _visible.Value); }
            set { _visible = new Nullable<bool>(value); }
        }

        [XmlIgnore]
        public bool visibleSpecified
        {
            get { return _visible.HasValue; }
            set { if ((value == false)) { _visible = new Nullable<bool>(); } }
        }

        [XmlAttribute]
        public bool enabled
        {
            get { return (_enabled.HasValue && _enabled.Value); }
            set { _enabled = new Nullable<bool>(value); }
        }

        [XmlIgnore]
        public bool enabledSpecified
        {
            get { return _enabled.HasValue; }
            set { if ((value == false)) { _enabled = new Nullable<bool>(); } }
        }

        [XmlAttribute]
        public string caption
        {
            get { return _caption; }
            set { _caption = value; }
        }

        [XmlAttribute]
        public string message
        {
            get { return _message; }
            set { _message = value; }
        }

        private static System.Xml.Serialization.XmlSerializer Serializer
        {
            get
            {
                if ((serializer == null))
                {
                    serializer = new System.Xml.Serialization.XmlSerializerFactory().CreateSerializer(typeof(t_entry));
                }
                return serializer;
            }
        }

        #region Serialize/Deserialize
        /// <summary>
        /// Serializes current t_entry object into an XML document
        /// </summary>
        /// <returns>string XML value</returns>
        public virtual string Serialize()
        {
            StreamReader streamReader = null;
            MemoryStream memoryStream = null;
            try
            {
                memoryStream = new MemoryStream();
                Serializer.Serialize(memoryStream, this);
                memoryStream.Seek(0, SeekOrigin.Begin);
                streamReader = new StreamReader(memoryStream);
                return streamReader.ReadToEnd();
            }
            finally
            {
                if ((streamReader != null))
                {
                    streamReader.Dispose();
                }
                if ((memoryStream != null))
                {
                    memoryStream.Dispose();
                }
            }
        }

        /// <summary>
        /// Deserializes workflow markup into an t_entry object
        /// </summary>
        /// <param name="input">string workflow markup to deserialize</param>
        /// <param name="obj">Output t_entry object</param>
        /// <param name="exception">output Exception value if deserialize failed</param>
        /// <returns>true if this XmlSerializer can deserialize the object; otherwise, false</returns>
        public static bool Deserialize(string input, out t_entry obj, out System.Exception exception)
        {
            exception = null;
            obj = null;
            try
            {
                obj = Deserialize(input);
                return true;
            }
            catch (System.Exception ex)
            {
                exception = ex;
                return false;
            }
        }

        public static bool Deserialize(string input, out t_entry obj)
        {
            System.Exception exception = null;
            return Deserialize(input, out obj, out exception);
        }

        public static t_entry Deserialize(string input)
        {
            StringReader stringReader = null;
            try
            {
                stringReader = new StringReader(input);
                return ((t_entry)(Serializer.Deserialize(XmlReader.Create(stringReader))));
            }
            finally
            {
                if ((stringReader != null))
                {
                    stringReader.Dispose();
                }
            }
        }

        public static t_entry Deserialize(System.IO.Stream s)
        {
            return ((t_entry)(Serializer.Deserialize(s)));
        }

        /// <summary>
        /// Serializes current t_entry object into file
        /// </summary>
        /// <param name="fileName">full path of outupt xml file</param>
        /// <param name="exception">output Exception value if failed</param>
        /// <returns>true if can serialize and save into file; otherwise, false</returns>
        public virtual bool SaveToFile(string fileName, out System.Exception exception)
        {
            exception = null;
            try
            {
                SaveToFile(fileName);
                return true;
            }
            catch (System.Exception e)
            {
                exception = e;
                return false;
            }
        }

        public virtual void SaveToFile(string fileName)
        {
            StreamWriter streamWriter = null;
            try
            {
                string xmlString = Serialize();
                System.IO.FileInfo xmlFile = new System.IO.FileInfo(fileName);
                streamWriter = xmlFile.CreateText();
                streamWriter.WriteLine(xmlString);
                streamWriter.Close();
            }
            finally
            {
                if ((streamWriter != null))
                {
                    streamWriter.Dispose();
                }
            }
        }

        /// <summary>
        /// Creates a new t_entry object based on an XML document file
        /// </summary>
        /// <param name="fileName">string workflow XML document file name</param>
        /// <param name="obj">Output t_entry object</param>
        /// <param name="exception">output Exception value if deserialize failed</param>
        /// <returns>true if this XmlSerializer can deserialize the object; otherwise, false</returns>
        public static bool LoadFromFile(string fileName, out t_entry obj, out System.Exception exception)
        {
            exception = null;
            obj = null;
            try
            {
                obj = LoadFromFile(fileName);
                return true;
            }
            catch (System.Exception ex)
            {
                exception = ex;
                return false;
            }
        }

        public static bool LoadFromFile(string fileName, out t_entry obj)
        {
            System.Exception exception = null;
            return LoadFromFile(fileName, out obj, out exception);
        }

        public static t_entry LoadFromFile(string fileName)
        {
            FileStream fileStream = null;
            StreamReader streamReader = null;
            try
            {
                fileStream = new FileStream(fileName, FileMode.Open, FileAccess.Read);
                streamReader = new StreamReader(fileStream);
                string xmlString = streamReader.ReadToEnd();
                streamReader.Close();
                fileStream.Close();
                return Deserialize(xmlString);
            }
            finally
            {
                if ((fileStream != null))
                {
                    fileStream.Dispose();
                }
                if ((streamReader != null))
                {
                    streamReader.Dispose();
                }
            }
        }
        #endregion
    }

    #endregion

    #endregion


}
