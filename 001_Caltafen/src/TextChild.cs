/*
 * A tree child holding plain text, whose Type is always Text.
 */
using System;

namespace Caltafen
{
    public class TextChild : baseObject, IChild
    {
        public childTypes Type
        {
            get
            {
                return childTypes.Text;
            }
        }

        public string Text { get; set; }
    }
}
