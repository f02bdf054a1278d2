/*
 * Plain holder for prefix, name, count, ID and an elementStat reference.
 */
namespace Caltafen
{
    internal class attributeStat
    {
        public string prefix { get; set; }
        public string name { get; set; }
        public int count { get; set; }
        public elementStat element { get; set; }
        public string ID { get; set; }
    }
}
