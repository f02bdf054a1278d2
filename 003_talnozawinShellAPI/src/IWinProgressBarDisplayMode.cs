/*
 * How a progress or waiting window is shown: normally, on top, or modally.
 */
namespace talnoza.winShellAPI
{
    public enum IWinProgressBarDisplayMode
    {
        Normal, TopMost, Modal
    }
}
