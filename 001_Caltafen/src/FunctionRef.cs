/*
 * Holds one function name, set by the constructor and publicly settable afterwards.
 */
namespace Caltafen
{
    internal class FunctionRef
    {
        public string FuncName
        {
            get;
            set;
        }

        public FunctionRef(string name)
        {
            FuncName = name;
        }
    }
}
