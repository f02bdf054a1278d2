/*
 * Stores a LastElement reference and a LastResult flag, nothing more.
 */
namespace Caltafen
{
    class ConditionalLayer
    {
        public Element LastElement { get; set; }
        public bool LastResult { get; set; }
    }
}
