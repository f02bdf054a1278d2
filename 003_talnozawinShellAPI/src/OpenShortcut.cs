/*
 * Delegate type for a callback that takes no arguments and returns nothing.
 */
namespace talnoza.winShellAPI
{
    public delegate void OpenShortcut();
}
