/*
 * Data record for one include: its file name, found and loaded flags, full path, a line number and
 * a source string, which Program.PrintDeps prints.
 */
namespace Caltafen.MetaData
{
    public class IncludeFile
    {
        public string FileName { get; set; }
        public bool Founded { get; set; }
        public bool Loaded { get; set; }
        public string FullPath { get; set; }
        public int Line { get; set; }
        public string Source { get; set; }
    }
}
