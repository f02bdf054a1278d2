/*
 * Implements IServices by sending each call as a JSON POST to a server. Call builds the request,
 * adds the session id and unwraps the reply. Connect must run first: it derives the base URL from
 * the part of qname after the @, and Call will not run until url is set. Each reply is an object
 * with ok, message and data, and ok false becomes an exception carrying the server's message.
 * Tables and parameters go through RemoteWire, and entities go through JsonText.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Text;
using talnoza.Data.DataAccess;
using talnoza.Data.DataModel;
using talnoza.Data.Serialization;

namespace talnoza.Services
{
    /// <summary>
    /// Servicios remotos (opción "http" del inicio de sesión): los mismos servicios que DirectServices,
    /// atendidos por un servidor talnoza. qname es "cuenta@servidor"; el servidor es una URL o un
    /// nombre/IP (se usa http://). Cada llamada es un POST JSON a {servidor}talnoza/{operación}.
    /// </summary>
    public class RemoteServices : IServices
    {
        protected IDataAccessDriver driver;
        readonly Dictionary<string, string> dataSession = new Dictionary<string, string>();
        /// <summary>
        /// Base URL that always ends in "/"; Connect sets it before contacting the server, and it
        /// is empty until then.
        /// </summary>
        string url = "";

        public RemoteServices(IDataAccessDriver driver)
        {
            this.driver = driver;
            IdSession = "";
        }

        #region Sesión

        public string IdSession { get; protected set; }
        public string Account { get; set; }
        public IDictionary<string, string> DataSession { get { return dataSession; } }
        public bool UseHashMD5Unicode { get; set; }

        public void Connect(string qname, string user, string pwd)
        {
            // Splits at the first @: the text before it is the account, which may be empty, and
            // the text after it is the server.
            int i = qname == null ? -1 : qname.IndexOf('@');
            if (i < 0)
                throw new Exception("No ha proporcionado un nombre cualificado válido");
            string account = qname.Substring(0, i).Trim();
            string server = qname.Substring(i + 1).Trim();
            if (server == "")
                throw new Exception("Es necesario indique el NOMBRE, URL o IP del servidor al que se desea conectar");
            url = (server.IndexOf("://", StringComparison.Ordinal) > 0 ? server : "http://" + server).TrimEnd('/') + "/";

            // Cleared before the call, so the connect request carries an empty idsession.
            IdSession = "";
            // The server checks the password; uhash passes UseHashMD5Unicode along with the
            // request.
            Dictionary<string, object> data = Call("connect", "account", account, "user", user ?? "", "pwd", pwd ?? "",
                "uhash", UseHashMD5Unicode) as Dictionary<string, object>;
            IdSession = Convert.ToString(data["idsession"]);
            // An empty account leaves Account at its previous value.
            if (!string.IsNullOrEmpty(account))
                Account = account;

            dataSession.Clear();
            dataSession["qname"] = qname;
            dataSession["user"] = user;
            dataSession["idsession"] = IdSession;
        }

        public void Disconnect()
        {
            // The server is told only when a session exists; local state is cleared only if that
            // call does not throw.
            if (!string.IsNullOrEmpty(IdSession))
                Call("disconnect");
            IdSession = "";
            dataSession.Clear();
        }

        public bool CheckPermission(string user, string idPermission)
        {
            // The returned data is converted to bool, so a null data gives false.
            return Convert.ToBoolean(Call("checkpermission", "user", user ?? "", "permission", idPermission ?? ""));
        }

        public void BurnTempPermission(string code)
        {
            Call("burn", "code", code ?? "");
        }

        #endregion

        #region Llamadas JSON

        public string Get(string id, string JSONparameters, ResultType type)
        {
            return JsonText.Write(Get(id, JsonText.ToParameters(JSONparameters), type));
        }

        public string Get(SwapFormat format, string entityType, int sys_pk, loadLevel level)
        {
            // level is sent as its enum name, and the returned data is written back as JSON text.
            return JsonText.Write(Call("getentity", "type", entityType, "sys_pk", sys_pk, "level", level.ToString()));
        }

        public string Get(SwapFormat format, string entityType)
        {
            return JsonText.Write(Call("newentity", "type", entityType));
        }

        public void Put(SwapFormat format, string JSONEntity)
        {
            // The text is parsed before sending so the entity travels as a JSON object, not as a
            // string.
            Call("putentity", "entity", JsonText.Parse(JSONEntity));
        }

        public ActionResult Put(string id, string JSONparameters)
        {
            return Put(id, JsonText.ToParameters(JSONparameters));
        }

        #endregion

        #region Llamadas con objetos

        public object Get(string service, Parameters parameters, ResultType type = ResultType.table)
        {
            // Parameters are encoded by RemoteWire; a table comes back as text for DecodeTable,
            // and a scalar comes back as a value for DecodeValue.
            object data = Call("query", "id", service, "params", RemoteWire.EncodeParameters(parameters),
                "type", type.ToString());
            if (type == ResultType.scalar)
                return RemoteWire.DecodeValue(data);
            return RemoteWire.DecodeTable(Convert.ToString(data));
        }

        public ActionResult Put(string service, Parameters parameters)
        {
            Dictionary<string, object> r = Call("execute", "id", service, "params",
                RemoteWire.EncodeParameters(parameters)) as Dictionary<string, object>;
            // The server's success, message and data are copied into the ActionResult as they
            // arrive.
            return new ActionResult(Convert.ToBoolean(r["success"]), Convert.ToString(r["message"]), r["data"]);
        }

        /// <summary>
        /// Guarda la entidad en el servidor y le copia los valores guardados (sys_pk, sys_guid, ...).
        /// </summary>
        public void Put(Entity entity)
        {
            // The entity is written and parsed again to get a plain dictionary for the request
            // body.
            object saved = Call("putentity", "entity", JsonText.Parse(JsonText.Write(entity)));
            JsonText.Fill(entity, (IDictionary<string, object>)saved);
        }

        public void Delete(string entityType, int sys_pk, bool physical)
        {
            Call("delete", "type", entityType, "sys_pk", sys_pk, "physical", physical);
        }

        #endregion

        #region HTTP

        /// <summary>
        /// POST de la operación con la sesión y los pares nombre, valor; devuelve "data" de la respuesta
        /// o lanza el mensaje de error del servidor.
        /// </summary>
        protected object Call(string operation, params object[] pares)
        {
            if (string.IsNullOrEmpty(url))
                throw new Exception("La conexión no se encuentra establecida");

            Dictionary<string, object> body = new Dictionary<string, object>();
            // Every request carries idsession, even when it is empty; a pair also named idsession
            // would overwrite it.
            body["idsession"] = IdSession;
            // Reads pairs two at a time, so a trailing name with no value is ignored.
            for (int i = 0; i + 1 < pares.Length; i += 2)
                body[(string)pares[i]] = pares[i + 1];
            byte[] bytes = Encoding.UTF8.GetBytes(JsonText.Write(body));

            HttpWebRequest req = (HttpWebRequest)WebRequest.Create(url + "talnoza/" + operation);
            req.Method = "POST";
            req.ContentType = "application/json; charset=utf-8";
            req.ContentLength = bytes.Length;
            // With Proxy set to null, the request does not go through a proxy.
            req.Proxy = null;

            string text;
            try
            {
                using (Stream s = req.GetRequestStream())
                    s.Write(bytes, 0, bytes.Length);
                using (HttpWebResponse resp = (HttpWebResponse)req.GetResponse())
                    text = Leer(resp);
            }
            catch (WebException ex)
            {
                // No response means the server could not be reached. An HTTP error response still
                // has its body read, so the server's message can be reported below.
                if (ex.Response == null)
                    throw new Exception("No fue posible comunicarse con el servidor '" + url + "': " + ex.Message, ex);
                text = Leer((HttpWebResponse)ex.Response);
            }

            IDictionary<string, object> r = JsonText.Parse(text) as IDictionary<string, object>;
            if (r == null)
                throw new Exception("Respuesta no válida del servidor '" + url + "'");
            if (!Convert.ToBoolean(r["ok"]))
                throw new Exception(Convert.ToString(r["message"]));
            // A reply without a data key yields null.
            return r.ContainsKey("data") ? r["data"] : null;
        }

        static string Leer(HttpWebResponse resp)
        {
            // The body is always read as UTF-8, whatever charset the response declares.
            using (StreamReader sr = new StreamReader(resp.GetResponseStream(), Encoding.UTF8))
                return sr.ReadToEnd();
        }

        #endregion
    }
}
