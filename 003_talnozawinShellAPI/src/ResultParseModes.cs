/*
 * Three result-handling levels: no parsing, parsing, or parsing and also setting the record
 * parameter.
 */
namespace talnoza.winShellAPI
{
    public enum ResultParseModes
    {
        NoParse,
        Parse,
        ParseAndSetRecordParam
    }
}
