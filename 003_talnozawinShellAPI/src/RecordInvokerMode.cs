/*
 * Two invocation modes: a record's fields as separate parameters, or the whole record as JSON.
 */
namespace talnoza.winShellAPI
{
    public enum RecordInvokerMode
    {
        RecordFieldsAsParameters,
        RecordAsJSON
    }
}
