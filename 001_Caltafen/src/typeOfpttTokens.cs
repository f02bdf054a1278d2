/*
 * Token categories with fixed numeric values, RegExpr set apart at 99.
 */
namespace Caltafen
{
    internal enum typeOfpttTokens
    {
        Identifier = 0,
        ReservedWord = 1,
        Operator = 2,
        Expression = 3,
        Definer = 4,
        String = 5,
        Number = 6,
        Mix = 7,
        RegExpr = 99
    }
}
