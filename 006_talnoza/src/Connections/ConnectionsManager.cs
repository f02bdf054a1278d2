using System.Collections.Generic;
using talnoza.Connections.Adapters;

namespace talnoza.Connections
{
    /// <summary>
    /// IConnectionSet: Define el comportamiento de operaciones sobre la lista de aplicaciones o componentes que pueden tener múltiples cadenas de conexión
    /// </summary>
    public interface IConnectionSet
    {
        /// <summary>
        /// Obtiene la descripción del último error en las opreaciones. 
        /// A diferencia de las propiedades last... de Engine, este no se definirá con cadena vacia si la operación es correcta
        /// </summary>
        string lastError { get; }
        /// <summary>
        /// Obtiene el código del último error en las opreaciones. 
        /// A diferencia de las propiedades last... de Engine, este no se definirá con cero (0) si la operación es correcta
        /// </summary>
        int lastErrorCode { get; }
        /// <summary>
        /// Agrega una aplicación o componente a la lista de aplicaciones o componentes cuyas conexiones administrará la clase.
        /// </summary>
        /// <param name="AppName">Nombre o clave de la aplicación o componente</param>
        /// <param name="SQLDictionaries">Lista con el tipo de motor y el archivo con el diccionario de consultas</param>
        /// <returns></returns>
        void AddApplication(string AppName, Dictionary<string, string> SQLDictionaries);
        /// <summary>
        /// Agrega o modifica el archivo con el diccionario de consultas para la lista de aplicaciones dada
        /// </summary>
        /// <param name="AppName"></param>
        /// <param name="EngineType"></param>
        /// <param name="SQLDicFile"></param>
        void SetDictionary(string AppName, string EngineType, string SQLDicFile);
        /// <summary>
        /// Obtiene la lista de diccionarios de consultas para la aplicacion indicada
        /// </summary>
        /// <param name="AppName"></param>
        /// <returns></returns>
        Dictionary<string, string> DictionariesOf(string AppName);
        /// <summary>
        /// Elimina la aplicación o componente indicado de la lista de aplicaciones o componentes cuyas conexiones administrará la clase.
        /// </summary>
        /// <param name="AppName">Nombre o clave de la aplicación o componente</param>
        void DelApplication(string AppName);
        /// <summary>
        /// Agrega una coneción a la lista de de conexiones disponibles para la aplicación o componente indicado
        /// </summary>
        /// <param name="AppName">Nombre o clave de la aplicación o componente propietario de la cadena</param>
        /// <param name="CnnName">Nombre o clave de la cadena</param>
        /// <param name="Default">true indica si la cadena será por defecto</param>
        /// <param name="EngineType">Indica el tipo de motor de datos para el que es la cadena</param>
        /// <param name="XmlSettings">Cadena de texto XML donde se especifica el servidor y parámetros de conexión</param>
        /// <param name="ConnectionSQLDictionaryFile">Archivo XML donde se encuenran las sentencias de consultas SQL que pueden ser sensible al motor</param>
        void AddConnection(string AppName, string CnnName, bool Default, string EngineType, string XmlSettings, string ConnectionSQLDictionaryFile);
        /// <summary>
        /// Actualiza los paráetros de conexión del destino indicado
        /// </summary>
        /// <param name="AppName"></param>
        /// <param name="CnnName"></param>
        /// <param name="XmlSettings"></param>
        void UpdateConnection(string AppName, string CnnName, string XmlSettings);
        /// <summary>
        /// Elimina de la lista de de conexiones disponibles la conexión indicada
        /// </summary>
        /// <param name="cnnQName">Nombre o clave de la cadena cuya aplicación propietaria se indica después del signo arroba (@).</param>
        void DelConnection(string cnnQName);
        /// <summary>
        /// Establece la conexión referida por el nombre indicado como la conexión por defecto ppara la aplicacion propietaria
        /// </summary>
        /// <param name="cnnQName">Nombre o clave de la cadena cuya aplicación propietaria se indica después del signo arroba (@).</param>
        void SetAsDefault(string cnnQName);
        /// <summary>
        /// Recupera la lista de nombres o claves de las aplicaciones o componentes disponibles en esta clase.
        /// </summary>
        /// <returns></returns>
        IList<string> Applications();
        /// <summary>
        /// Recupera la lista de nombres o claves de las conexiones de una aplicación o componente
        /// </summary>
        /// <param name="AppName">Nombre o clave de la aplicación o componente propietario de la cadena</param>
        /// <returns></returns>
        IList<string> Connections(string AppName);
        /// <summary>
        /// Recupera la lista de motores de datos disponibles que el administrador de cadenas puede manejar.
        /// </summary>
        /// <returns></returns>
        IList<string> EngineTypes();
        /// <summary>
        /// Recupera el nombre de la cadena por defecto para la aplicación o componente indicado.
        /// </summary>
        /// <param name="AppName">Nombre o clave de la aplicación o componente propietario de la cadena</param>
        /// <returns></returns>
        string GetDefaultConnectionName(string AppName);
        /// <summary>
        /// Obtiene un valor que indica si una cadena indicada existe.
        /// </summary>
        /// <param name="cnnQName">Nombre o clave de la cadena cuya aplicación propietaria se indica después del signo arroba (@).</param>
        bool Exist(string cnnQName);
        /// <summary>
        /// Instancia y recupera una nueva implementación de la interfaz Engine correspondiente a la conexión de la aplicación indicada.
        /// </summary>
        /// <param name="cnnQName">Nombre o clave de la cadena cuya aplicación propietaria se indica después del signo arroba (@).</param>
        /// <returns></returns>
        talnoza.Data.DataAccess.Engine NewEngine(string cnnQName);
        /// <summary>
        /// Instancia y recupera una nueva implementación de la interfaz Access correspondiente a la conexión indicada o por defecto para la aplicación indicada.
        /// </summary>
        /// <param name="cnnQName">Nombre o clave de la cadena cuya aplicación propietaria(AppQName) se indica después del signo arroba (@). Si se usa AppQName directamene se entiende que se quiere utilizar la cadena por defecto
        ///</param>
        /// <returns></returns>
        talnoza.Data.DataAccess.Access NewAccess(string cnnQName);
        /// <summary>
        /// cnnQName has the same "name@App" form. OpenConnectionWindow builds it as the selected
        /// item text + "@" + ApplicationName.
        /// </summary>
        talnoza.Data.DataAccess.Access NewAccess(string cnnQName,bool Closed);
    }
    /// <summary>
    /// Tareas a realizar
    /// </summary>
    public enum typeAction
    {
        /// <summary>
        /// Values are explicit and not consecutive: Execute is 99, not 5. Any int conversion must
        /// not assume a contiguous range.
        /// </summary>
        doSQL = 0,
        DeployFile = 1,
        VerifyAndDelete = 2,
        CleanFiles = 3,
        Reconfig = 4,
        Execute = 99
    }

    /// <summary>
    /// Sobreescribir, sobreescribir con archivo anterior
    /// </summary>
    public enum optionDeployFile
    {
        /// <summary>
        /// Values are implicit (0, 1, 2 in declaration order). Reordering or inserting members
        /// changes their numeric values.
        /// </summary>
        Overwrite,
        OverwriteOld,
        NoOverwrite,
    }
    /// <summary>
    /// Campo del nuevo valor para sustituir en el XML de conexión
    /// </summary>
    public enum typeItemChange
    {
        /// <summary>
        /// Implicit values 0, 1, 2 follow declaration order. Add new members at the end to keep
        /// existing numbers.
        /// </summary>
        Host,
        User,
        Pwd,
    }
    /// <summary>
    /// Método o función al finalizar tarea
    /// </summary>
    /// <param name="data"></param>
    public delegate void FinishTask(object data);


    /// <summary>
    /// Tipo de conexión actual
    /// </summary>
    public enum eConnecction { Local, DataBase };
}
