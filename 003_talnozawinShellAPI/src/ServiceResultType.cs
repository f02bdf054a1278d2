/*
 * Kinds of service result; Unknow is fixed at 99, and the others take 0 to 2.
 */
namespace talnoza.winShellAPI
{
    public enum ServiceResultType
    {
        scalar, Record, Table, Unknow=99
    }
}
