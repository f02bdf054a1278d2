/*
 * Lets eSolver.OnGetVar handlers check IsUndefined, replace VarValue, or set RiseError so that
 * getVar throws ErrorMessage.
 */
using System;

namespace Caltafen
{
    public class EventGetVar : EventArgs
    {
        public string VarName { get; set; }
        public bool IsUndefined { get; set; }
        public DataItem VarValue { get; set; }
        public bool RiseError { get; set; }
        public string ErrorMessage { get; set; }
    }
}
