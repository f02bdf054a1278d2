/*
 * Lists the kinds of value a data item can hold, including Error.
 */
namespace Caltafen
{
    public enum DataTypes
    {
        Numeric = 0,
        String = 1,
        Null = 2,
        Object = 10,
        Error = 99
    }
}
