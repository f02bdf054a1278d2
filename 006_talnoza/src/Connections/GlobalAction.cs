/*
 * Do returns at once and starts a new thread whose own message loop shows frmProc for the action,
 * ending when the form closes; arguments that aren't a DataAction are ignored.
 */
using System;

namespace talnoza.Connections
{
    public static class GlobalAction
    {
        public static void Do(DataAction data)
        {
            System.Threading.Thread th = new System.Threading.Thread(new System.Threading.ParameterizedThreadStart(GoProc));
            th.Start(data);
        }

        public static void GoProc(Object data)
        {
            if (data is DataAction)
            {
                frmProc fp = new frmProc((DataAction)data);
                System.Windows.Forms.Application.Run(fp);
            }
        }
    }
}
