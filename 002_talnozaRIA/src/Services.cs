/*
 * Gives page script a COM-visible set of data operations on top of the IServices access object.
 * Most methods catch their own exceptions and record the outcome in Success, MsgException and Data
 * instead of throwing, so script should check those properties after a null, false or empty
 * result. ShowLoginDialog has to succeed first, because it sets Access, which the data methods
 * use. deleteEntity instead reports back by calling named script functions in the document of
 * Context.Window.
 */
using System;


using talnoza.Services;
using talnoza.Data.DataModel;
using talnoza.Login;

using System.Windows.Forms;
using System.Security.Permissions;
using System.Runtime.InteropServices;

namespace talnoza.RIA{
    [PermissionSet(SecurityAction.Demand, Name="FullTrust")]
    [ComVisible(true)]
    public class Services{
        
        public string MsgException {get;set;}
        public AppContext Context {get;set;}
        public talnoza.Services.IServices Access {get;set;}
        public bool Success {get;set;}
        public string Data {get;set;}
        public string IdSession {get;set;}
        
        /// <summary>
        /// A non-null result picks the success callback, which is called with the name as given.
        /// The fail callback runs only when a name was supplied.
        /// </summary>
        private void InvokeJSFunction(object result, string nameSuccess, string nameFail, string dataSuccess, string error){
            if (result != null){
                // Se ejecuto satisfactoriamente
                InvokeJSFunction(nameSuccess,dataSuccess);

            } else {
                // Ocurrio un error 
                if (!string.IsNullOrEmpty(nameFail)) {
                    InvokeJSFunction(nameFail,error);
                }
            }
        }
        private void InvokeJSFunction(string name, string data){
            try {
                // The data is passed as the function's only argument. Script errors are written to
                // the session log and are not rethrown to the caller.
                this.Context.Window.Browser.Document.InvokeScript(name,new string[]{data});
            } catch (Exception ex){ 
                Log.Writte(ex);
            }
        }
        public bool ShowLoginDialog(){

            try {
                Data = string.Empty;
                MsgException = string.Empty;
                
                // Access is set only after Login returns, so a failed login leaves the previous
                // Access in place. The session id is a new GUID as 32 upper-case hex digits with
                // the dashes removed.
                ConnectionManager.Login();
                this.Access = ConnectionManager.Services;
                IdSession = Guid.NewGuid().ToString().Replace("-","").ToUpper();
                Success = true;
                return true;

            } catch (Exception e) {
                IdSession = null;
                Success = false;
                MsgException = e.Message;
                
                return false;
            }
        }

        /// <summary>
        /// Data is cleared first, so a failed call never leaves an earlier result in it. A null
        /// result from Get fails at ToString, ends in the catch and is reported as a failure with a
        /// null return.
        /// </summary>
        private string getResult(string id, string JSONparameters, ResultType type){
            Data = string.Empty;
            try {

                MsgException = string.Empty;
                Data = this.Access.Get(id,JSONparameters,type);
                Success = true; 
                return Data.ToString();

            } catch (Exception e) {
                Success = false;
                MsgException = e.Message;
                
                return null;

            }
        }
        // Cambiar la dirección del browser, si se ha inicializado exitosamente devuelve true
        public bool Run(string program){
            try {
                MsgException = string.Empty;
                // Navigate only starts the navigation, so true means the request was issued, not
                // that the page loaded. Reading Window may create the window here.
                this.Context.Window.Browser.Navigate(program);
                return true;
            } catch (System.Exception e){
                // Preservar el error en el file de sesion
                Log.Writte(e);
                MsgException = e.Message;
                return false;
            }
        }
        public string getScalar(string id, string JSONparameters){
            return getResult(id,JSONparameters, ResultType.Scalar);
        }
        public string getDataTable(string id, string JSONparameters){
            return getResult(id,JSONparameters, ResultType.DataTable);
        }
        public string getEntity(string type, string sys_pk, string LoadLevel){
            MsgException = string.Empty;
            Data = string.Empty;

            loadLevel lvl;
            try {
                // propagar error si no podemos convertir la opcion usada 
                lvl = (string.IsNullOrEmpty(LoadLevel)) ? loadLevel.Advanced : (loadLevel)loadLevel.Parse(typeof(loadLevel),LoadLevel);
            } catch (Exception) {
                lvl = loadLevel.Advanced;
            }

            try {
                // A sys_pk that is not an integer makes int.Parse throw; the message then goes to
                // MsgException and the method returns null.
                Data = this.Access.Get( talnoza.Data.Serialization.SwapFormat.JSON , type, int.Parse(sys_pk), lvl);
                Success = true;
                return Data;
            } catch (Exception e){
                Success = false;
                MsgException = e.Message;
                return null;
            }

        }
        public bool putEntity(string JSONEntity){
            MsgException = string.Empty;
            Data = string.Empty;
            try {
                this.Access.Put( talnoza.Data.Serialization.SwapFormat.JSON,JSONEntity);
                Success = true;
                return true;
            } catch (Exception e){
                Success = false;
                MsgException = e.Message;
                return false;
            }
        }
        public string putAction(string id,string JSONparameters, string successJSFunction, string failJSFunction ){
            MsgException = string.Empty;
            Data = string.Empty;
            try {
                // Returns the ActionResult's string form on success, or null with MsgException set
                // on failure.
                talnoza.Data.DataAccess.ActionResult result = this.Access.Put(id,JSONparameters);
                Success = true;
                return result.ToString();

            } catch (Exception e){
                // Fails
                Success = false;
                MsgException = e.Message;
                return null;
            }
        }
        /// <summary>
        /// Reports only through the callbacks: success passes an empty string, and failure passes
        /// the exception message; MsgException is not set here. The value 0 is just a non-null
        /// marker that selects the success branch.
        /// </summary>
        public void deleteEntity(string type, string sys_pk, string successJSFunction, string failJSFunction, bool delFis = false) {
            object retSuccess = null;
            string retFail = null;
            
            Data = string.Empty;
            try { 
                this.Access.Delete(type, int.Parse(sys_pk), delFis);
                Success = true;
                retSuccess = 0;
            } catch (Exception e){
                Success = false;
                retSuccess = null;
                retFail = e.Message;
            }
            InvokeJSFunction(retSuccess, successJSFunction, failJSFunction, string.Empty,retFail);
        }
        public string getNewEntity(string nameEntity){
            MsgException = string.Empty;
            Data = string.Empty;

            try {
                Data = this.Access.Get(talnoza.Data.Serialization.SwapFormat.JSON, nameEntity);
                Success = true;
                return Data;
            } catch (System.Exception e){
                Success = false;
                MsgException = e.Message;
            }
            // Unlike the other getters, failure returns an empty string rather than null, so
            // script must check Success.
            return "";
        }
        public void ShowVersionInfo(){
            MessageBox.Show("talnoza.RIA.Services 1.00.00");
        }

    }
}
