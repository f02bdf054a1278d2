/*
 * Base type carrying only a settable integer SourceCodePosition.
 */
namespace Caltafen
{
    public class baseObject
    {
        public int SourceCodePosition { get; set; }
    }
}
