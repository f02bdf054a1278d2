/*
 * Holds the window options as an XML-serializable object with explicit element names. The
 * constructor sets the defaults, and XmlSerializer creates the object through it before filling in
 * the elements present in the XML, so absent elements keep those defaults: sizable, IE minimum 9,
 * 400 by 250. The root element name is the class name, which matches the WindowSettings element
 * that CmdLine extracts. A single serializer is created on first use and shared by Serialize and
 * Deserialize.
 */
using System;
using System.IO;
using System.Xml;
using System.Xml.Serialization;
using System.Xml.Schema;

namespace talnoza.RIA {
    [Serializable()]
    public class WindowSettings {

        // Propiedades públicas ------------------------------------------

        [XmlElement("title")]
        public string Title { get; set; }
        
        [XmlElement("icon")]
        public string Icon { get; set; }

        [XmlElement("full-mode")]
        public bool FullMode { get; set; }

        /// <summary>
        /// The enum is written as its member name, for example "Maximized".
        /// </summary>
        [XmlElement("state")]
        public WindowStateConstants State { get; set; }
            
        [XmlElement("width")]
        public int Width { get; set; }

        [XmlElement("height")]
        public int Height { get; set; }

        [XmlElement("sizable")]
        public bool Sizable { get; set; }
        

        /// <summary>
        /// RIAWindow compares this against the installed major IE version and flags the window as
        /// unsupported when the installed version is lower.
        /// </summary>
        [XmlElement("ie-min-version")]
        public int IEMinVer { get; set; }


        public WindowSettings () {
            Sizable = true;
            IEMinVer = 9;
            Width = 400;
            Height = 250;
        }

        // Serialización / Deserialización ------------------------------

        private static XmlSerializer serializer;

        private static XmlSerializer Serializer {
            get {
                if (serializer == null){
                    serializer = new XmlSerializerFactory().CreateSerializer(typeof(WindowSettings));
                }
                return serializer;
            }
        }
        public string Serialize () {
            StreamReader rd = null;
            MemoryStream ms = null;
            try {
                ms = new MemoryStream();
                Serializer.Serialize(ms,this);
                // Serializing leaves the stream at its end, so it is rewound; otherwise ReadToEnd
                // would return an empty string.
                ms.Seek(0,System.IO.SeekOrigin.Begin);
                rd = new StreamReader(ms);
                
                return rd.ReadToEnd();
            } finally {
                if (rd != null) {
                    rd.Dispose();
                }
                if (ms != null){
                    ms.Dispose();
                }
            }
        }
        public static WindowSettings Deserialize (string data){

            StringReader sr= null;
            try {
                sr = new StringReader(data);
                // Malformed XML or an unexpected root element makes Deserialize throw, and the
                // finally block still disposes the reader.
                return (WindowSettings)Serializer.Deserialize(System.Xml.XmlReader.Create (sr));
            } finally {
                if (sr != null){
                    sr.Dispose();
                }
            }
        }
    }
}
