/*
 * A plain property bag with no logic: method, type and function names, an assembly index, an
 * arguments string and a DataTypes return type.
 */
namespace Caltafen
{
    internal class FunctionInvoker
    {
        public string MethodName { get; set; }
        public string TypeName { get; set; }
        public int AssemblyIndex { get; set; }
        public string FunctionName { get; set; }
        public string Arguments { get; set; }
        public DataTypes ReturnType { get; set; }
    }
}
