/*
 * Contract for a waiting window with no progress position: a title, a description, an optional
 * cancel button, and start, finish and error notifications. It is shown in one of the
 * IWinProgressBarDisplayMode ways.
 */
using System;

namespace talnoza.winShellAPI
{
    public interface IWinWaiting
    {
        bool CanCancel { get; set; }
        string Title { get; set; }
        string Description { get; set; }
        event EventHandler<EventArgs> ClickCancel;
        event EventHandler<EventArgs> Start;
        event EventHandler<EventArgs> Finish;
        event EventHandler<EventArgs> Error;
        void Display(IWinProgressBarDisplayMode mode);
        void OnFinish();
        void OnStart();
        void OnError();
    }
}
