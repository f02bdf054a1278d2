/*
 * Holds a prefix, name, count, set of attribute names and ID; HasArgs is true only when that set
 * exists and is non-empty.
 */
using System.Collections.Generic;
namespace Caltafen
{ 
	internal class elementStat
	{
		public bool HasArgs
		{
			get
			{
				if (attributes == null)
				{
					return false;
				}
				if (attributes.Count >0)
				{
					return true;
				}
				return false;
			}
		}
		public string prefix { get; set; }
		public string name { get; set; }
		public int count { get; set; }
		public HashSet<string> attributes { get; set; }
		public string ID { get; set; }
	}
}
