/*
 * Event data that eSolver.execFunc passes to OnGetFunction. FuncName and the evaluated Parameters
 * go out, and a handler answers by setting Done with ReturnValue, or RiseError with ErrorMessage.
 */
using System;
using System.Collections.Generic;

namespace Caltafen
{
    public class EventGetFunction : EventArgs
    {
        public string FuncName { get; set; }
        public bool RiseError { get; set; }
        public string ErrorMessage { get; set; }
        public bool Done { get; set; }
        public List<object> Parameters { get; set; }
        public DataItem ReturnValue { get; set; }

        public EventGetFunction()
        {
            Parameters = new List<object>();
            ReturnValue = new DataItem();
        }
    }
}
