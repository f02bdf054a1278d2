namespace talnoza.Login
{
    using System.CodeDom.Compiler;
    using System.Xml.Serialization;

    [System.SerializableAttribute()]
    [System.CodeDom.Compiler.GeneratedCodeAttribute("System.Xml", "4.0.30319.18408")]
    [System.Xml.Serialization.XmlTypeAttribute(Namespace="http://schemas.example/xsd/connection.xsd")]
    public enum cnn_type {
        
        db,
        
        http,
    }
}
