/*
 * Holds a single settable Break flag, with no behavior.
 */
namespace Caltafen
{
    class CicleLayer
    {
        public bool Break { get; set; }
    }
}
