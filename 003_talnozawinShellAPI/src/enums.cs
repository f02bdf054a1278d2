/*
 * Browser control kinds and column mask kinds; MaskType.Numeric right-aligns grid cells.
 */
namespace talnoza.winShellAPI
{
    public enum BrowserControlTypes
    {
        DataGrid,
        DataTree
    }
    public enum MaskType
    {
        Nothing, Numeric, DateTime
    }
}
