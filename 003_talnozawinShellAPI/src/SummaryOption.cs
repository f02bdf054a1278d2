/*
 * Per-column summary choices; Nothing is 0 and is therefore the default.
 */
namespace talnoza.winShellAPI
{
    public enum SummaryOption
    {
        Nothing,
        Sum,
        Avg,
        Max,
        Min,
        Count
    }
}
