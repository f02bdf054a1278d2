/*
 * Records which file and class a loaded Module came from.
 */
namespace talnoza.winShellAPI
{
    public interface IModuleLoadedInfo
    {
        string file { get; set; }
        string className { get; set; }
        Module Module { get; set; }
    }
}
