/*
 * Action mode choices for CRUD operations; DisableAction is fixed at 99, and the other two take 0
 * and 1.
 */
using talnoza.API.DB;
using talnoza.Data.DataAccess;
using talnoza.Services;

namespace talnoza.winShellAPI
{
    public enum CRUDDefaultActionMode
    {
        UseDefaultAction,
        UseCustomAction,
        DisableAction = 99
    }
}
