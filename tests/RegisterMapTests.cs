using System;
using System.Collections.Generic;
using System.Linq;
using Caching;
using DeviceRegisters;
using ExtentManagement;
using Xunit;

namespace ML2Mini.Tests
{
    public class RegisterMapTests
    {
        /// <summary>
        /// "all" has two 0x100-byte slices at file offsets 0 and 0x100. "part" lies inside the low
        /// one at 0x1080, which is offset 0x80 = 0x1080 - 0x1000 there too. "cells" in eeprom
        /// starts out unlisted.
        /// </summary>
        private static RegisterMap Map()
        {
            RegisterMap map = new RegisterMap();
            map.AddBlock("flash");
            map.AddRegister("flash", "all", "All", true, true, null);
            map.DefineFixedRange("flash", "all", "low", 0x1000, 0x100, 0);
            map.DefineFixedRange("flash", "all", "high", 0x1100, 0x100, 0x100);
            map.AddRegister("flash", "part", "Part", true, false, null);
            map.DefineFixedRange("flash", "part", "low", 0x1080, 0x10, 0x80);
            map.AddBlock("eeprom");
            map.AddRegister("eeprom", "cells", "Cells", false, true, "bytes");
            map.DefineFixedRange("eeprom", "cells", "low", 0, 0x20, 0);
            return map;
        }

        [Fact]
        public void FlagsDecideWhatTheChecklistShowsAndWhatIsChecked()
        {
            RegisterMap map = Map();
            bool twoColumns = true;
            uint[] states = null;

            // Only flash registers are listed at first. The states follow the last flag each was
            // added with: 1 for "all", 0 for "part".
            Assert.Equal(new[] { "all", "part" }, map.CollectRegisterNames(ref twoColumns, ref states));
            Assert.Equal(new uint[] { 1, 0 }, states);
            Assert.False(twoColumns);

            // After the block flags change, both flash entries become unchecked and "cells" joins
            // the list checked.
            map.ApplyBlockFlags(true, false);
            map.SetEntryFlags("cells", true, true);
            Assert.Equal(new[] { "all", "part", "cells" }, map.CollectRegisterNames(ref twoColumns, ref states));
            Assert.Equal(new uint[] { 0, 0, 1 }, states);
            Assert.True(twoColumns);
            Assert.True(map.HasBlock("eeprom"));
            Assert.False(map.HasBlock("cells"));
        }

        [Fact]
        public void TheChosenRegistersGiveTheirRangesWithTheirFileOffsets()
        {
            RegisterMap map = Map();
            map.ApplyBlockFlags(true, true);
            map.FilterRegisters(new[] { "part", "cells" });
            ExtentTable extents;
            List<ConfigRepository.Section> sections;

            map.GetRegisterInfo("flash", "file.bin", out extents, out sections);

            ExtentTable.Extent extent = Assert.Single(extents.Extents);
            // Label carries the file offset: part starts at 0x1080, is 0x10 long and sits at
            // offset 0x80.
            Assert.Equal(new uint[] { 0x1080, 0x10, 0x80 }, new[] { extent.Start, extent.Length, extent.Label });
            ConfigRepository.Section section = Assert.Single(sections);
            Assert.Equal("file.bin", section.OutputPath);
            Assert.Equal("file.bin", section.SourcePath);
            ConfigRepository.LayoutOption option = section.Options["low"];
            // In the layout option, Left is the file offset, Top the address and Width the length.
            Assert.Equal(new uint[] { 0x80, 0x1080, 0x10 }, new[] { option.Left, option.Top, option.Width });

            // An unknown block gives empty results, not an exception.
            map.GetRegisterInfo("missing", "file.bin", out extents, out sections);
            Assert.Empty(extents.Extents);
            Assert.Empty(sections);
        }

        [Fact]
        public void SlicesThatTakeNoPartAndNewOffsetsChangeTheRanges()
        {
            RegisterMap map = Map();
            ExtentTable extents;
            List<ConfigRepository.Section> sections;

            // 0x200 is both slices of 0x100; turning "high" off leaves 0x100.
            Assert.Equal(0x200u, map.GetFreeRangeLength("all"));
            map.SetSliceFlag("all", "high", false);
            Assert.Equal(0x100u, map.GetFreeRangeLength("all"));

            // The new offset replaces 0 as the label, and with "high" off only one option remains.
            map.SetSliceValue("all", "low", 0x40);
            map.GetRegisterInfo("flash", "f", out extents, out sections);
            Assert.Equal(0x40u, Assert.Single(extents.Extents).Label);
            Assert.Single(Assert.Single(sections).Options);
        }

        [Fact]
        public void OverlappingRangesMustAgreeOnWhereTheyLieInTheFile()
        {
            RegisterMap map = Map();
            map.ApplyBlockFlags(true, true);
            ExtentTable extents;
            List<ConfigRepository.Section> sections;

            map.GetRegisterInfo("flash", "f", out extents, out sections);
            Assert.Equal(2, extents.Extents.Count);
            Assert.Equal(2, sections.Count);

            // Offset 0 puts part's 0x1080 where all has 0x1000, so the two ranges disagree about
            // the file and building throws.
            map.SetSliceValue("part", "low", 0);
            Assert.ThrowsAny<Exception>(() => map.GetRegisterInfo("flash", "f", out extents, out sections));
        }
    }
}
