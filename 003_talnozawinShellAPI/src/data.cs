/*
 * Runs create, edit and delete operations for records behind WinForms dialogs and list windows.
 * CRUDHandler fills a new record with defaults and opens a fresh FormType dialog in a loop until
 * the user saves or cancels. It saves through either the service provider's entity Put/Delete or a
 * configured service call (Exec), and raises before and after events around each step. CRUDBrowser
 * ties a browser's add, edit and delete buttons to those operations and refreshes its rows after
 * each success, so CreateBrowser must run before Show or the buttons are used. DataServices
 * converts data rows to dictionaries and records to and from JSON, which Exec uses to build
 * parameters and read responses.
 */
using System;
using System.Windows.Forms;
using System.Collections.Generic;

using talnoza.winShellAPI;
using talnoza.API.DB;
using talnoza.Data.DataAccess;

using fastJSON;


namespace talnoza.winShellAPI
{
    /// <summary>
    /// Base for dialogs used as FormType; ShowDialog returns Cancel unless overridden, so with an
    /// unmodified subclass Update's loop ends at once and the operation returns null.
    /// </summary>
    public class CRUDHack : IDataDialog
    {
        public IRecord Record
        {
            get;
            set;
        }

        public virtual System.Windows.Forms.DialogResult ShowDialog() { return System.Windows.Forms.DialogResult.Cancel; }

        public talnoza.Services.IServices ServiceProvider
        {
            get;
            set;
        }

        public ICRUDHandler DataHandler
        {
            get;
            set;
        }

        /// <summary>
        /// A record counts as new when it is null, lacks sys_pk, or has sys_pk of zero or less;
        /// e.g. sys_pk 15 gives false, while a null sys_pk becomes 0 and gives true.
        /// </summary>
        protected bool IsNew(IRecord r)
        {
            if(r==null) return true;

            if(r.ContainsKey("sys_pk"))
            {
                // Convert.ToInt32 throws on a value that is not numeric text or a number, so a
                // malformed sys_pk surfaces as an exception here.
                if(Convert.ToInt32(r["sys_pk"]??0)>0) return false;
            }

            return true;
        }
    }

    /// <summary>
    /// DataType is instantiated for new records and for edit copies, and FormType is created anew
    /// for each Update call, which is why both need public parameterless constructors.
    /// </summary>
    public class  CRUDHandler<DataType, FormType> : ICRUDHandler where DataType : talnoza.API.DB.IRecord, new() where FormType : IDataDialog, new()
    {
        
        /// <summary>
        /// When null, insert, update and delete all take the default entity path; when set, its
        /// per-operation mode chooses a custom service, the default path, or disables the
        /// operation.
        /// </summary>
        public CRUDInvokerInfo InvokerInfo { get; set; }
        
		public CRUDHandler(talnoza.Services.IServices serviceProvider, string entityName)
        {
            this.ServiceProvider=serviceProvider;
            this.EntityName=entityName;
            // Starts as an empty record rather than null, so the static CRUDBrowser.Show can write
            // default fields into it straight away.
            this.DefaultFields=new talnoza.API.DB.Record();
        }

		public CRUDHandler(talnoza.Services.IServices serviceProvider, string entityName, string fieldList)
        {
            this.ServiceProvider=serviceProvider;
            this.EntityName=entityName;
            // Handed on to the browser by CreateBrowser; the handler itself does not read it.
            this.FieldList=fieldList;

            this.DefaultFields=new talnoza.API.DB.Record();
        }
        
        public talnoza.Services.IServices ServiceProvider
        {
            get;
            set;
        }

        public string FieldList
        {
            get;
            set;
        }

        public string EntityName
        {
            get;
            set;
        }

        public IRecord DefaultFields
        {
            get;
            set;
        }

        public event EventHandler<InterceptCRUDActionEvent> BeforeInsert;
        public event EventHandler<InterceptCRUDActionEvent> AfterInsert;
        public event EventHandler<InterceptCustomCRUDActionEvent> BeforeAction;
        public event EventHandler<InterceptCRUDActionEvent> BeforeUpdate;
        public event EventHandler<InterceptCRUDActionEvent> AfterUpdate;
        public event EventHandler<InterceptCustomCRUDActionEvent> AfterAction;

        /// <summary>
        /// Builds a new DataType, copies in the default fields, then either calls InsertService
        /// directly, fires BeforeInsert and stops, or falls through to the dialog via
        /// Update(r,true). A null return tells the browser that nothing was added.
        /// </summary>
        public IRecord Insert()
        {
            var r = new DataType();
            if(this.DefaultFields!=null)
            {
                foreach(var kv in this.DefaultFields)
                {
                    // Null defaults are skipped, so a default set to null leaves whatever value
                    // the DataType constructor gave that field.
                    if(kv.Value!=null)
                    {
                        r[kv.Key]=kv.Value;
                    }
                }
            }

            if(this.InvokerInfo!=null)
            {
                InterceptCRUDActionEvent ev=null;

                switch(this.InvokerInfo.InsertMode)
                {
                    // No dialog is shown in this mode; the record holding only defaults goes
                    // straight to InsertService.
                    case CRUDDefaultActionMode.UseCustomAction:
                        ev=new InterceptCRUDActionEvent();
                        ev.CurrentRecord=r;

                        if(BeforeInsert!=null) BeforeInsert(this,ev);

                        // A cancelled BeforeInsert returns null, so the browser does not refresh.
                        if(ev.Cancel) return null;

                        object res;
                        // A failed or null response is shown, as Update and Delete do, and nothing is
                        // inserted.
                        try { res=Exec(this.InvokerInfo.InsertService,r); }
                        catch (Exception ex) { MessageBox.Show(ex.Message); return null; }
                        IRecord rr=null;
                        // Only a concrete Record response counts; any other result type leaves rr
                        // null, so AfterInsert receives a null record and the caller gets null.
                        if(res is Record)
                        {
                            rr=(IRecord)res;
                        
                        }
                        ev=new InterceptCRUDActionEvent();
                        ev.CurrentRecord=rr;
                        ev.Result=rr;
                        if(AfterInsert!=null) AfterInsert(this,ev);

                        return rr;
                    
                    // BeforeInsert still fires so a handler can react, but its Cancel is ignored
                    // and nothing is inserted or shown.
                    case CRUDDefaultActionMode.DisableAction:
                        ev=new InterceptCRUDActionEvent();
                        ev.CurrentRecord=r;
                        if(BeforeInsert!=null) BeforeInsert(this,ev);

                        return null;
                }
            }

            // Reached when InvokerInfo is null or InsertMode is the default action, opening the
            // dialog as an insert.
            return Update(r,true);
        }
        
        /// <summary>
        /// Turns a record into service parameters according to svc.Mode, adds the fixed extra
        /// parameters, calls ServiceProvider.Put by service name and shapes the response by
        /// svc.ResultParseMode. It throws on a null or unsuccessful response; Insert, Update and
        /// Delete catch this and show the message, while DoAction lets it propagate.
        /// </summary>
        public object Exec(ServiceInvokerWithRecord svc, IRecord data)
        {
            // A null record returns null without calling the service at all.
            if(data==null) return null;

            var parameters=new talnoza.Data.DataAccess.Parameters();
            
            // A mode other than these two adds no record parameters, so only the additional
            // parameters are sent.
            switch(svc.Mode)
            {
                case RecordInvokerMode.RecordFieldsAsParameters:
                    // An empty or blank field list sends every field of the record as a parameter.
                    if(string.IsNullOrWhiteSpace(svc.FieldsAsParameters))
                    {
                        foreach(var kv in data)
                        {
                            parameters.add(kv.Key,kv.Value);
                        }
                    }
                    else
                    {
                        // Names are split on commas without trimming, so with "a, b" the second
                        // name is " b" and matches only a key with that leading space; names
                        // absent from the record are skipped rather than sent as null.
                        foreach(var fld in svc.FieldsAsParameters.Split(','))
                        {
                            if(data.ContainsKey(fld))
                            {
                                parameters.add(fld,data[fld]);
                            }
                        }
                    }
                    break;
                case RecordInvokerMode.RecordAsJSON:
                    var json="";
                    // The whole record is sent as one parameter named JSONParameterName, either as
                    // JSON text or as the Base64 of that text's UTF-8 bytes.
                    if(svc.Base64Encode)
                    {
                        json=Convert.ToBase64String(System.Text.Encoding.UTF8.GetBytes(DataServices.GetJSON(data)));
                    }
                    else
                    {
                        json=DataServices.GetJSON(data);
                    }
                    parameters.add(svc.JSONParameterName,json);
                    break;
            }

            //Agregar parametros adicionales
            if(svc.AditionalParameters!=null)
            {
                // These are added after the record's own parameters and do not depend on the
                // record.
                foreach(var kv in svc.AditionalParameters)
                {
                    parameters.add(kv.Key,kv.Value);
                }
            }

            //Ejecutar el servicio
            var rslt=this.ServiceProvider.Put(svc.Name,parameters);

            if(rslt==null) throw new Exception("Respuesta nula del servicio");
            if(!rslt.Success) throw new Exception(rslt.Message);

            // NoParse returns the raw data, Parse builds a new Record from the response JSON, and
            // ParseAndSetRecordParam merges the response keys into the input record, overwriting
            // matching keys and keeping the rest. An unlisted mode returns null.
            switch(svc.ResultParseMode)
            {
                case ResultParseModes.NoParse:
                    return rslt.Data;

                case ResultParseModes.Parse:
                    var rcp=new Record();
                    // The response text must be a JSON object, because ParseJSON casts the parsed
                    // value to a dictionary.
                    DataServices.ParseJSON(Convert.ToString(rslt.Data),rcp);
                    return rcp;

                case ResultParseModes.ParseAndSetRecordParam:
                    DataServices.ParseJSON(Convert.ToString(rslt.Data),data);
                    return data;
            }

            return null;
        }

        /// <summary>
        /// Returns null when there is no InvokerInfo or the action id is not configured; otherwise
        /// returns Exec's result for that action's service.
        /// </summary>
        public object DoAction(string actionId, IRecord data)
        {
            if(this.InvokerInfo==null) return null;

            if(!this.InvokerInfo.Actions.ContainsKey(actionId)) return null;

            return Exec(this.InvokerInfo.Actions[actionId].Service,data);
        }

        /// <summary>
        /// The empty DataType is non-null, so Exec still calls the service; in field-parameter mode
        /// it then sends only the additional parameters.
        /// </summary>
        public object DoAction(string actionId)
        {
            return DoAction(actionId,new DataType());
        }

        /// <summary>
        /// Creates a fresh dialog bound to this handler and shows it repeatedly. OK runs the before
        /// events, saves, runs the after events and returns the saved record; a save error shows
        /// the message and reopens the same dialog with the user's entries. Any other dialog result
        /// returns null.
        /// </summary>
        private IRecord Update(IRecord data, bool isInsert)
        {
            var frm = new FormType();
            frm.DataHandler=this;
            frm.ServiceProvider=this.ServiceProvider;
            frm.Record=data;

            // The before events receive the original data object, while the save and the after
            // events use frm.Record; these differ only if the dialog replaced its Record.
            while (frm.ShowDialog() == DialogResult.OK)
            {
                // A failing BeforeInsert or BeforeUpdate shows its message and reopens the dialog
                // without saving, as a failed save does; setting Cancel returns null without saving.
                try
                {
                    if (BeforeInsert != null && isInsert) 
                    {
                        var ev = new InterceptCRUDActionEvent();
                        ev.CurrentRecord=data;
                        BeforeInsert(this, ev);
                        if (ev.Cancel) return null;
                    }

                    if (BeforeUpdate != null && !isInsert) 
                    {
                        var ev = new InterceptCRUDActionEvent();
                        ev.CurrentRecord=data;

                        // sys_pk is filled only when the key exists; otherwise the event carries
                        // 0.
                        if(data.ContainsKey("sys_pk"))
                        {
                            ev.sys_pk = Convert.ToInt32(data["sys_pk"]??0);
                        }

                        BeforeUpdate(this, ev);
                        if (ev.Cancel) return null;
                    }
                }
                catch (Exception ex)
                {
                    MessageBox.Show(ex.Message);
                    continue;
                }

                try 
                {
                    #region Exec/Update
                    // UseDefaultAction is handled exactly like a missing InvokerInfo, by the
                    // entity save in the else branch.
                    if(this.InvokerInfo!=null && this.InvokerInfo.UpdateMode!=CRUDDefaultActionMode.UseDefaultAction)
                    {
                        switch(this.InvokerInfo.UpdateMode)
                        {
                            case CRUDDefaultActionMode.UseCustomAction:
                                var res=Exec(this.InvokerInfo.UpdateService,frm.Record);
                                // Only a Record response replaces the dialog's record; otherwise
                                // frm.Record is kept as it is, including any keys Exec merged into
                                // it.
                                if(res is Record) frm.Record=(IRecord)res;
                                break;
                            case CRUDDefaultActionMode.DisableAction:
                                // The dialog was accepted, but nothing is saved, no after events
                                // fire and the caller gets null.
                                return null;
                        }
                    }
                    else
                    {
                        // Without InvokerInfo, or with the default update mode, the entity is saved
                        // and its system fields are copied back, so a new record leaves here with
                        // the sys_pk assigned by the save.
                        var ee=frm.Record.ToEntity(EntityName);

                        this.ServiceProvider.Put(ee);

                        frm.Record["sys_pk"]=ee.sys_pk;
                        frm.Record["sys_guid"]=ee.sys_guid;
                        frm.Record["sys_lock"]=ee.sys_lock;
                        frm.Record["sys_dtcreated"]=ee.sys_dtcreated;
                        frm.Record["sys_timestamp"]=ee.sys_timestamp;
                        frm.Record["sys_recver"]=ee.sys_recver;
                    }

                    // Exceptions from the after handlers are swallowed, so they neither reopen the
                    // dialog nor change the result of a save that already succeeded.
                    try
                    {
                        if (AfterInsert != null && isInsert) 
                        {
                            var ev = new InterceptCRUDActionEvent();
                            ev.CurrentRecord=frm.Record;

                            if(frm.Record.ContainsKey("sys_pk"))
                            {
                                ev.sys_pk = Convert.ToInt32(frm.Record["sys_pk"]??0);
                            }

                            AfterInsert(this, ev);
                        }

                        if (AfterUpdate != null && !isInsert) 
                        {
                            var ev = new InterceptCRUDActionEvent();
                            ev.CurrentRecord=frm.Record;

                            if(frm.Record.ContainsKey("sys_pk"))
                            {
                                ev.sys_pk = Convert.ToInt32(frm.Record["sys_pk"]??0);
                            }

                            AfterUpdate(this, ev);
                        }
                    }
                    catch (Exception)
                    {
                    }

                    #endregion
                    return frm.Record;
                }
                catch (Exception ex)
                {
                    // The loop then reopens the dialog, letting the user correct the entries and
                    // try again.
                    MessageBox.Show(ex.Message);
                }
            }

            return null;
        }

        /// <summary>
        /// Edits an existing record; the browser passes a copy of the selected row, so a cancelled
        /// dialog leaves the row itself unchanged.
        /// </summary>
        public IRecord Update(IRecord data)
        {
            return Update(data,false);
        }

        public event EventHandler<InterceptCRUDActionEvent> BeforeDelete;
        public event EventHandler<InterceptCRUDActionEvent> AfterDelete;

        /// <summary>
        /// Asks for confirmation when confirm is true, runs BeforeDelete, deletes through the
        /// configured mode and runs AfterDelete. It returns true only on success, so the browser
        /// refreshes only then; fisico is passed on as the hard-delete flag.
        /// </summary>
        public bool Delete(int sys_pk, bool fisico, bool confirm = true)
        {
            if (confirm && MessageBox.Show("¿Seguro desea eliminar el elemento seleccionado?", "Advertencia", MessageBoxButtons.YesNo, MessageBoxIcon.Question) != DialogResult.Yes)
            {
                return false;
            }

            try 
            {
                #region Before Delete Handler
                if (this.BeforeDelete != null) 
                {
                    var ev = new InterceptCRUDActionEvent();
                    ev.sys_pk = sys_pk;
                    BeforeDelete(this, ev);
                    if (ev.Cancel) 
                    {
                        // A cancelling handler decides the result: Result true makes Delete report
                        // success and the browser refresh, even though nothing was deleted here; a
                        // null Result converts to false.
                        return Convert.ToBoolean(ev.Result);
                    }
                }
                #endregion

                #region Exec/Update
                if(this.InvokerInfo!=null)
                {
                    switch(this.InvokerInfo.DeleteMode)
                    {
                        case CRUDDefaultActionMode.UseCustomAction:
                            // The custom service gets a record with keys sys_pk, hard, confirm and
                            // entity; its response is ignored, so only an exception counts as
                            // failure.
                            var r=new Record("sys_pk",sys_pk, "hard", fisico, "confirm", confirm, "entity", this.EntityName);
                            this.Exec(this.InvokerInfo.DeleteService, r);
                            break;
                        case CRUDDefaultActionMode.UseDefaultAction:
                            this.ServiceProvider.Delete(this.EntityName,sys_pk,fisico);
                            break;
                        // By this point the confirmation has been shown and BeforeDelete has run,
                        // yet the method still returns false.
                        case CRUDDefaultActionMode.DisableAction:
                            return false;
                    }
                }
                else
                {
                    // With no InvokerInfo, deletion uses the default entity delete, the same as
                    // UseDefaultAction.
                    this.ServiceProvider.Delete(this.EntityName,sys_pk,fisico);
                }
                #endregion
                #region After Delete Handler
                // Failures in AfterDelete are ignored so they cannot turn a completed delete into
                // a false result.
                try
                {
                    if (this.AfterDelete != null) 
                    {
                        var ev = new InterceptCRUDActionEvent();
                        ev.sys_pk = sys_pk;
                        ev.Result=true;
                        AfterDelete(this, ev);
                    }
                }
                catch (Exception)
                {
                }
                #endregion
                return true;
            }
            catch(Exception ex)
            {
                // An exception from BeforeDelete or from the delete itself is shown to the user
                // and reported as false.
                MessageBox.Show(ex.Message);
            }
            return false;
        }
        
    }

     /// <summary>
     /// Adds a list window, Browser, whose add, edit and delete buttons route to the inherited
     /// operations and refresh the rows after each success.
     /// </summary>
     public class CRUDBrowser<DataType, FormType> : CRUDHandler<DataType, FormType> 
        where DataType : IRecord, new()
        where FormType : IDataDialog, new()
    {
        /// <summary>
        /// Static fields exist once per constructed generic type, so each DataType and FormType
        /// pair has its own Name; the overloads without a name use it as the form key.
        /// </summary>
        public static String Name = "";
        public static String Caption = "";
        public static String Entity = "";
        public static String Service = "";

        /// <summary>
        /// An open form with the same name is activated instead of creating another; the browser
        /// must have been created first or an exception is thrown. A Form browser is renamed,
        /// registered with the module and the MDI main window, and shown, while a control browser
        /// is only refreshed.
        /// </summary>
        public void Show(Module m, string name, string caption = "")
        {
            if (m.Forms.ContainsKey(name))
            {
                m.Forms[name].Activate();
                return;
            }
            if (this.Browser == null)
            {
                throw new Exception("No se ha inicializado el Browser");
            }
            if (this.Browser is Form)
            {
                var frm = (Form)this.Browser;
                frm.Name = name;
                if (!string.IsNullOrWhiteSpace(caption))
                {
                    frm.Text = caption;
                }
                m.AddForm(frm);
                m.MainWindow.AddMDIForm(frm);
                frm.Show();
                return;
            }
            ((IRowsViewControl)this.Browser).RefreshData();
        }

        /// <summary>
        /// Passes no fixed parameters and no default fields.
        /// </summary>
        public static void Show(Module m, Type crudSpecificType, String name)
        {
            Show(m, crudSpecificType, name, null, null);
        }

        public static void Show(Module m, Type crudSpecificType, IRecord defaultFields)
        {
            Show(m, crudSpecificType, Name, null, defaultFields);
        }

        public static void Show(Module m, Type crudSpecificType, IRecord fixedParameters, IRecord defaultFields)
        {
            Show(m, crudSpecificType, Name, fixedParameters, defaultFields);
        }

        /// <summary>
        /// Creates the concrete browser type through a constructor taking only the main window's
        /// services provider, so that type must have such a public constructor and derive from this
        /// CRUDBrowser pair. Its constructor must also build the Browser, or the method returns
        /// silently; name is only checked against m.Forms here and is not assigned to the form.
        /// </summary>
        public static void Show(Module m, Type crudSpecificType, String name, IRecord fixedParameters, IRecord defaultFields)
        {
            if (m.Forms.ContainsKey(name))
            {
                m.Forms[name].Activate();
                return;
            }
            var o = (CRUDBrowser<DataType, FormType>)Activator.CreateInstance(crudSpecificType, m.MainWindow.ServicesProvider);
            var i = o.Browser;
            if (i == null)
            {
                return;
            }
            if(fixedParameters!=null)
            {
                foreach(var kv in fixedParameters)
                {
                    // Fixed parameters are added to the browser's own list before it is first
                    // shown or refreshed.
                    i.FixedParameters.add(kv.Key,kv.Value);
                }
            }
            if (defaultFields != null)
            {
                foreach (var kv in defaultFields)
                {
                    // These overwrite defaults with the same key, including with null values,
                    // which Insert then skips.
                    i.CRUDHandler.DefaultFields[kv.Key] = kv.Value;
                }
            }
            if (i is Form)
            {
                m.AddForm((Form)i);
                m.MainWindow.AddMDIForm((Form)i);
                ((Form)i).Show();
                return;
            }
            ((IRowsViewControl)i).RefreshData();
        }

        public static void Show(Module m, Type crudSpecificType)
        {
            Show(m, crudSpecificType, CRUDBrowser<DataType,FormType>.Name);
        }
        public IModule AppModule { get; set; }
        public CRUDBrowser(talnoza.Services.IServices serviceProvider, string entityName) : base(serviceProvider, entityName)
        {

        }

		public CRUDBrowser(talnoza.Services.IServices serviceProvider, string entityName,string fieldList) : base(serviceProvider, entityName,fieldList)
        {

        }

        public IFormCRUDBrowser Browser { get; set; }

        /// <summary>
        /// Wraps a rows-view control in baseCRUDBrowser so it can be used like a browser form.
        /// </summary>
        public void CreateBrowser(IRowsViewControl control, string serviceName)
        {
            this.CreateBrowser((IFormCRUDBrowser)(new baseCRUDBrowser(control)),serviceName);
        }
        /// <summary>
        /// Copies the service name, provider and field list onto the browser, subscribes its
        /// buttons and sets the back-reference that the static Show uses to reach DefaultFields.
        /// </summary>
        public void CreateBrowser(IFormCRUDBrowser brw,string serviceName)
        {
            this.Browser=brw;
            this.Browser.ServiceName=serviceName;
            this.Browser.ServiceProvider=this.ServiceProvider;
            this.Browser.FieldList=this.FieldList;
            this.Browser.ClickAddButton += ClickAddButton;
            this.Browser.ClickEditButton += ClickEditButton;
            this.Browser.ClickDeleteButton += ClickDeleteButton;
            this.Browser.CRUDHandler = this;
            
        }

        public void CreateBrowser( string formName, string serviceName, string formCaption, colProperty col1 = null, colProperty col2 = null, colProperty col3 = null, colProperty col4 = null, colProperty col5 = null, colProperty col6 = null, colProperty col7 = null, colProperty col8 = null)
        {
            // Uses a new formCatBrw as the browser form.
            CreateBrowser(new formCatBrw(), formName, serviceName, formCaption, col1, col2, col3, col4, col5, col6, col7, col8);
        }

        /// <summary>
        /// FormBrowser must implement IFormCRUDBrowser and be a Form, or one of the casts throws;
        /// columns are added in order col1 to col8, skipping nulls.
        /// </summary>
        public void CreateBrowser(object FormBrowser, string formName, string serviceName, string formCaption, colProperty col1 = null, colProperty col2 = null, colProperty col3 = null, colProperty col4 = null, colProperty col5 = null, colProperty col6 = null, colProperty col7 = null, colProperty col8 = null)
        {
            this.Browser = (IFormCRUDBrowser)FormBrowser;
            this.Browser.ServiceName = serviceName;
            this.Browser.ServiceProvider = this.ServiceProvider;
            this.Browser.FieldList = this.FieldList;

            if (col1!=null) this.Browser.ColumnsLayout.Add(col1);
            if (col2!=null) this.Browser.ColumnsLayout.Add(col2);
            if (col3!=null) this.Browser.ColumnsLayout.Add(col3);
            if (col4!=null) this.Browser.ColumnsLayout.Add(col4);
            if (col5!=null) this.Browser.ColumnsLayout.Add(col5);
            if (col6!=null) this.Browser.ColumnsLayout.Add(col6);
            if (col7!=null) this.Browser.ColumnsLayout.Add(col7);
            if (col8!=null) this.Browser.ColumnsLayout.Add(col8);
            this.Browser.ClickAddButton += ClickAddButton;
            this.Browser.ClickEditButton += ClickEditButton;
            this.Browser.ClickDeleteButton += ClickDeleteButton;
            ((Form)this.Browser).Name=formName;
            ((Form)this.Browser).Text=formCaption;
            
            this.Browser.CRUDHandler = this;
        }

        /// <summary>
        /// Lets code trigger the same action as the button, with Browser as the sender.
        /// </summary>
        public void ClickAddButton()
        {
            ClickAddButton(this.Browser, new EventArgs());
        }
        private void ClickAddButton(object sender, EventArgs e)
        {
            // Rows are refreshed only when Insert returned a record, so cancelled, disabled or
            // failed inserts leave the list as it was.
            if (Insert() != null)
            {
                ((IRowsViewControl)this.Browser).RefreshData();
            }
        }

        public void ClickEditButton()
        {
            ClickEditButton(this.Browser, new EventArgs());
        }
        
        /// <summary>
        /// Needs a selected row, then copies it into a new DataType so the dialog edits a copy; a
        /// null result from Update means no refresh.
        /// </summary>
        private void ClickEditButton(object sender, EventArgs e)
        {
            if (((IFormCRUDBrowser)sender).SelectedRow == null)
            {
                MessageBox.Show("Seleccione una fila");
                return;
            }

            IRecord d = new DataType();
            d.AddFrom(((IFormCRUDBrowser)sender).SelectedRow);
            d = Update(d);
            if (d != null)
            {
                ((IRowsViewControl)this.Browser).RefreshData();
            }
        }

        public void ClickDeleteButton()
        {
            ClickDeleteButton(this.Browser, new EventArgs());
        }

        private void ClickDeleteButton(object sender, EventArgs e)
        {
            if (((IFormCRUDBrowser)sender).SelectedRow == null)
            {
                MessageBox.Show("Seleccione una fila");
                return;
            }

            // The browser always requests a hard delete; a null sys_pk converts to 0.
            if (Delete(Convert.ToInt32(((IFormCRUDBrowser)sender).SelectedRow["sys_pk"]), true))
            {
                ((IRowsViewControl)this.Browser).RefreshData();
            }
        }
        
    }

    /// <summary>
    /// Carries the record and key to handlers; Cancel is honored by the before events, and Result
    /// is read when BeforeDelete cancels.
    /// </summary>
    public class InterceptCRUDActionEvent : EventArgs
    {
        public IRecord CurrentRecord { get; set; }
        public int sys_pk { get; set; }
        public bool Cancel { get; set; }
        public object Result { get; set; }
    }
    public class InterceptCustomCRUDActionEvent : InterceptCRUDActionEvent
    {
        public string ActionId { get; set; }
    }

    public class DataServices
    {
        /// <summary>
        /// Rebuilds the browser's fixed parameters through a dictionary, so each key appears once
        /// and name ends up with the new value whether or not it was already present.
        /// </summary>
        public static void SetFixedParameter(IRowsViewControl rwvc, string name, object value)
        {
            var d=new System.Collections.Generic.Dictionary<string,object>();
            
            foreach(var kv in rwvc.FixedParameters)
            {
                d[kv.Key]=kv.Value;
            }
            
            d[name]=value;

            rwvc.FixedParameters.clear();
            
            foreach(var kv in d)
            {
                rwvc.FixedParameters.add(kv.Key,kv.Value);
            }
        }

        /// <summary>
        /// Converts only the first row, returning null for a null table or one with no rows.
        /// </summary>
        public static Dictionary<string,object> RowToDictionary(System.Data.DataTable table, string fieldList="")
        {
            if(table==null) return null;
            if(table.Rows.Count<1) return null;

            return RowToDictionary(table.Rows[0],fieldList);
        }

        public static Dictionary<string,object> RowToDictionary(System.Data.DataRow row, string fieldList="")
        {
            var d = new Dictionary<string,object>();
            
            RowToDictionary(row,d,fieldList);

            return d;
        }

        /// <summary>
        /// An empty, blank or "*" field list keeps every column; otherwise names are trimmed and
        /// matched case-insensitively. For example, "Name, sys_pk" against the columns SYS_PK, Name
        /// and Total keeps SYS_PK and Name. d must not already hold a kept column name, since Add
        /// throws for an existing key in a Dictionary.
        /// </summary>
        public static void RowToDictionary(System.Data.DataRow row, IDictionary<string,object> d, string fieldList="")
        {
            HashSet<string> fieldListSet=null;
            if(!string.IsNullOrWhiteSpace(fieldList) && fieldList.Trim()!="*")
            {
                fieldListSet=new HashSet<string>(StringComparer.OrdinalIgnoreCase);
                foreach(var lfld in fieldList.Split(','))
                {
                    if(!fieldListSet.Contains(lfld.Trim()))
                    {
                        fieldListSet.Add(lfld.Trim());
                    }
                }
            }

            foreach(System.Data.DataColumn c in row.Table.Columns)
            {

                var efld=true;
                if(fieldListSet!=null) efld=fieldListSet.Contains(c.ColumnName);

                if(efld)
                {
                    // Both null and DBNull become plain null, so callers never see DBNull.Value.
                    if(row[c.ColumnName]==null)
                    {
                        d.Add(c.ColumnName,null);
                    }
                    else if(row[c.ColumnName]==System.DBNull.Value)
                    {
                        d.Add(c.ColumnName,null);
                    }
                    else
                    {
                        d.Add(c.ColumnName,row[c.ColumnName]);
                    }
                }
            }
        }

        public static String GetJSON(IDictionary<string,object> rec)
        {
            var jp = new fastJSON.JSONParameters();
            // With extensions off, fastJSON emits plain JSON without its type metadata, which
            // suits the external services in Exec.
            jp.UseExtensions = false;
            return fastJSON.JSON.ToJSON(rec, jp);
        }

        /// <summary>
        /// Merges into the existing dictionary, overwriting matching keys and keeping the others;
        /// the text must parse to a JSON object.
        /// </summary>
        public static void ParseJSON(String data, IDictionary<string,object> result)
        {
            foreach(var kv in (IDictionary<String,Object>)(fastJSON.JSON.Parse(data)))
            {
                result[kv.Key]=kv.Value;
            }
        }
    }    
}
