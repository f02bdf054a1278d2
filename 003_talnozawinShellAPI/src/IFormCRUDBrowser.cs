/*
 * Contract for a browsing form with a search bar and add, edit, delete and actions buttons. It is
 * itself an IRowsViewControl, exposes the inner RowsView, raises a click event per button, and
 * lets each bar and button be hidden.
 */
using talnoza.API.DB;
using talnoza.Services;
using System;

namespace talnoza.winShellAPI
{
    public interface IFormCRUDBrowser : IRowsViewControl
    {
        event System.EventHandler<EventArgs> ClickAddButton;
        event System.EventHandler<EventArgs> ClickDeleteButton;
        event System.EventHandler<EventArgs> ClickEditButton;
        event System.EventHandler<EventArgs> ClickActionsButton;

        ICRUDHandler CRUDHandler { get; set; }

        IRowsViewControl RowsView { get; }

        string TextSearch { get; set; }
        bool VisibleSearchBar { get; set; }
        bool VisibleAddButton { get; set; }
        bool VisibleEditButton { get; set; }
        bool VisibleDeleteButton { get; set; }
        bool VisibleActionsButton { get; set; }
        bool VisibleBottomBar { get; set; }
    }
}
