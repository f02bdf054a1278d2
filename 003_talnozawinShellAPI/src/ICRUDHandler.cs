/*
 * Contract for the object that inserts, updates, deletes and runs custom actions on one entity
 * through ServiceProvider. Before and after events around each kind of operation let callers
 * intercept them.
 */
using talnoza.API.DB;
using talnoza.Data.DataAccess;
using talnoza.Services;
using System;

namespace talnoza.winShellAPI
{
    public interface ICRUDHandler
    {
        event System.EventHandler<InterceptCRUDActionEvent> BeforeInsert;
        event System.EventHandler<InterceptCRUDActionEvent> AfterInsert;
        event System.EventHandler<InterceptCRUDActionEvent> BeforeUpdate;
        event System.EventHandler<InterceptCRUDActionEvent> AfterUpdate;
        event System.EventHandler<InterceptCRUDActionEvent> BeforeDelete;
        event System.EventHandler<InterceptCRUDActionEvent> AfterDelete;
        event System.EventHandler<InterceptCustomCRUDActionEvent> BeforeAction;
        event System.EventHandler<InterceptCustomCRUDActionEvent> AfterAction;

        IServices ServiceProvider { get; set; }
        /// <summary>
        /// confirm defaults to true when omitted.
        /// </summary>
        bool Delete(int sys_pk, bool fisico, bool confirm = true);
        string EntityName { get; set; }
        string FieldList { get; set; }
        IRecord Insert();
        IRecord Update(IRecord data);
        IRecord DefaultFields { get; set; }

        CRUDInvokerInfo InvokerInfo { get; set; }

        /// <summary>
        /// This overload carries no record; both DoAction overloads return an untyped result.
        /// </summary>
        object DoAction(string actionId);
        object DoAction(string actionId, IRecord data);
        object Exec(ServiceInvokerWithRecord svc, IRecord data);
    }
}
