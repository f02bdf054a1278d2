/*
 * Event data carrying the current SourceObject, a template file name, code texts and two flags;
 * EventPropertySet derives from it.
 */
using System;

namespace Caltafen
{
    public class EventProcessorArgs : EventArgs
    {
        public SourceObject Current { get; set; }
        public bool Skip { get; set; }
        public string TemplateFileName { get; set; }
        public string Code { get; set; }
        public string CodeBase { get; set; }
        public bool flgReplaceCodeBase { get; set; }
    }
}
