/*
 * Event arguments carrying a single settable Cancel flag that handlers can set.
 */
using System;

namespace talnoza.winShellAPI
{
    public class EventArgsDisconnecting:EventArgs
    {
        public bool Cancel { get; set; }
    }
}
