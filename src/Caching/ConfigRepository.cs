using System.Collections.Generic;

namespace Caching
{
    /// <summary>How the ranges of a register lie in a data file.</summary>
    internal static class ConfigRepository
    {
        /// <summary>One data file and the ranges of one register in it, by slice name.</summary>
        internal class Section
        {
            public string OutputPath;
            public string SourcePath;
            public Dictionary<string, LayoutOption> Options = new Dictionary<string, LayoutOption>();
        }

        /// <summary>A range: its offset in the file (Left), its address (Top) and its size (Width).</summary>
        internal class LayoutOption
        {
            public uint Left;
            public uint Top;
            public uint Width;
        }
    }
}
