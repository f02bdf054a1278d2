/*
 * Adds the name and value of a single property, both strings, to EventProcessorArgs.
 */
namespace Caltafen
{
    public class EventPropertySet : EventProcessorArgs
    {
        public string PropertyName { get; set; }
        public string PropertyValue { get; set; }
    }
}
