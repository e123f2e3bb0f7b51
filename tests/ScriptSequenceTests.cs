using System;
using System.Collections.Generic;
using System.Linq;
using CarExchangeStorageLib;
using ScriptAPILib;
using Xunit;
using ECUType = ML2Mini.ECUHelper.ECUType;

namespace ML2Mini.Tests
{
    /// <summary>Read, write and utilities sequences built from script commands, behind the checklist.</summary>
    public class ScriptSequenceTests : IDisposable
    {
        public void Dispose()
        {
            // The answer is static, so it is cleared after each test and does not reach the next
            // one.
            CoScriptUtilitiesClass.TestAnswer = null;
        }

        private static int Count(string[] commands, string command)
        {
            return commands.Count(c => c == command);
        }

        private static List<IExchangeStorage> Read(ECUHelper helper, string answer, string file = "out.bin")
        {
            // The answer lists the chosen checklist items separated by '|'. An empty answer
            // chooses nothing and gives an empty sequence.
            CoScriptUtilitiesClass.TestAnswer = answer;
            List<IExchangeStorage> sequence = Ecu.NewSequence();
            Assert.True(helper.GenerateReadSequence(ref sequence, file));
            return sequence;
        }

        private static List<IExchangeStorage> Write(ECUHelper helper, string answer, int fileLength)
        {
            CoScriptUtilitiesClass.TestAnswer = answer;
            List<IExchangeStorage> sequence = Ecu.NewSequence();
            Assert.True(helper.GenerateWriteSequence(ref sequence, new byte[fileLength], Harness.TempFile(new byte[fileLength])));
            return sequence;
        }

        /// <summary>
        /// A refusal returns false, leaves the sequence empty and shows exactly one message, which
        /// is returned.
        /// </summary>
        private static string Refused(ECUHelper helper, int fileLength)
        {
            List<IExchangeStorage> sequence = Ecu.NewSequence();
            using (MessageBoxes boxes = new MessageBoxes())
            {
                Assert.False(helper.GenerateWriteSequence(ref sequence, new byte[fileLength], Harness.TempFile(new byte[fileLength])));
                Assert.Empty(sequence);
                return Assert.Single(boxes.Texts);
            }
        }

        [Fact]
        public void Me1771ReadsTheChosenRegistersInto4096ByteChunksAndLaysThemOutInTheFile()
        {
            ECUHelper helper = Ecu.Connected(ECUType.ME17_9_71);

            string[] commands = Ecu.Commands(Assert.Single(Read(helper, "#64", "C:\\data#1512.bin")));

            Assert.Equal(new[] { "#64", "#116" }, CoScriptUtilitiesClass.LastItems);
            Assert.Equal(new[] { "#354", "#414#64#450" }, commands.Take(2));
            // 0x180000 / 4096 = 384 chunk reads. 384 plus the two leading and two trailing
            // commands makes the 388 total.
            Assert.Equal(0x180000 / 4096, Count(commands, "#476#64#508"));
            Assert.Equal("#598#976#414#64#1182C:\\data#1518.bin#1526", commands[commands.Length - 2]);
            Assert.Equal("#1580", commands.Last());
            Assert.Equal(388, commands.Length);

            // The part register lies inside the whole one, where the file holds it too: one
            // extent to read, two sections to lay out.
            commands = Ecu.Commands(Read(helper, "#64|#116")[0]);
            Assert.Equal(0x180000 / 4096, Count(commands, "#476#64#508"));
            // Two layout commands for the two sections, each naming the output file.
            Assert.Equal(new[] { "#598#976#414#64#1182out.bin#1526", "#598#976#976#414#64#1182out.bin#1526" }, commands.Where(c => c.StartsWith("#598")));
        }

        [Fact]
        public void Me1771WritesTheRegisterItsFileSizeMatchesAndOffersItsUtility()
        {
            ECUHelper helper = Ecu.Connected(ECUType.ME17_9_71);

            string[] whole = Ecu.Commands(Assert.Single(Write(helper, "#64", 0x180000)));
            Assert.Equal(new[] { "#64" }, CoScriptUtilitiesClass.LastItems);
            Assert.Equal(new[] { "#354", "#414#64#450", "#414#64#1960", "#2136", "#2368", "#2506", "#2644", "#2782", "#2920", "#3058", "#3196", "#3334" }, whole.Take(12));
            Assert.Equal(0, Count(whole, "#2300#64#508"));
            // The whole image of 0x180000 bytes is written as 384 chunks of 4096.
            Assert.Equal(0x180000 / 4096, Count(whole, "#2334#64#508"));

            string[] part = Ecu.Commands(Assert.Single(Write(helper, "#116", 0x14000)));
            Assert.Equal(new[] { "#116" }, CoScriptUtilitiesClass.LastItems);
            Assert.Equal(1 + 2, Count(part, "#2300#64#508"));
            // 8 + 12 = 20 chunks = 0x14000 / 4096, the part register's two ranges of 0x8000 and
            // 0xC000.
            Assert.Equal(8 + 12, Count(part, "#2334#64#508"));
            Assert.Equal(2, Count(part, "#414#64#1960"));

            // One byte more than the part register's size is refused.
            Assert.Equal("#1664", Refused(helper, 0x14001));
            Assert.Empty(Write(helper, "", 0x180000));

            List<IExchangeStorage> utilities = Ecu.NewSequence();
            Assert.True(helper.GenerateUtilitiesSequence(ref utilities, null));
            Assert.Equal(new[] { "#3472" }, CoScriptUtilitiesClass.LastItems);
        }

        [Fact]
        public void Me1797RepairErasesTheWholeAreaWithItsFixedCommandsAndWritesThePartInChunks()
        {
            ECUHelper helper = Ecu.Connected(ECUType.ME17_9_7_Repair);

            string[] whole = Ecu.Commands(Assert.Single(Write(helper, "#64", 0x178000)));
            // Five fixed commands follow the three opening ones.
            Assert.Equal(new[] { "#20566", "#2644", "#2782", "#20704", "#20842" }, whole.Skip(3).Take(5));
            Assert.Equal(0x178000 / 4096, Count(whole, "#2334#64#508"));

            // 0x8000 / 4096 = 8 chunks.
            string[] part = Ecu.Commands(Assert.Single(Write(helper, "#116", 0x8000)));
            Assert.Equal(2, Count(part, "#2300#64#508"));
            Assert.Equal(8, Count(part, "#2334#64#508"));
            Assert.Equal("#1664", Refused(helper, 0x8001));

            Assert.Equal(0x178000 / 4096, Count(Ecu.Commands(Assert.Single(Read(helper, "#64"))), "#476#64#508"));
        }

        [Fact]
        public void M74FamilyLeavesTheReservedRangeOutUnlessRepairing()
        {
            ECUHelper normal = Ecu.Connected(ECUType.M74_5);
            ECUHelper repair = Ecu.Connected(ECUType.M74_5_Repair);

            string[] full = Ecu.Commands(Assert.Single(Write(normal, "#64", 0x80000)));
            Assert.Equal(new[] { "#64", "#116" }, CoScriptUtilitiesClass.LastItems);
            // 0x80000 bytes are given, but only 0x60000 are written: 96 chunks, plus 1 + 12 of the
            // counted command. Repairing writes 0x70000 = 112 chunks.
            Assert.Equal(1 + 0x60000 / 32768, Count(full, "#2300#64#508"));
            Assert.Equal(0x60000 / 4096, Count(full, "#2334#64#508"));
            Assert.Equal(0x70000 / 4096, Count(Ecu.Commands(Write(repair, "#64", 0x80000)[0]), "#2334#64#508"));

            // The free range alone, the calibration alone, and the calibration with its header.
            Assert.Equal(0x60000 / 4096, Count(Ecu.Commands(Write(normal, "#64", 0x60000)[0]), "#2334#64#508"));
            Assert.Equal(0x10000 / 4096, Count(Ecu.Commands(Write(normal, "#116", 0x10000)[0]), "#2334#64#508"));
            // Sizes of 0x10100 and 0x90000 are accepted after one warning each, and still write
            // only 16 and 96 chunks.
            using (MessageBoxes boxes = new MessageBoxes())
            {
                Assert.Equal(0x10000 / 4096, Count(Ecu.Commands(Write(normal, "#116", 0x10100)[0]), "#2334#64#508"));
                Assert.Equal(0x60000 / 4096, Count(Ecu.Commands(Write(normal, "#64", 0x90000)[0]), "#2334#64#508"));
                Assert.Equal(new[] { "#10598", "#10598" }, boxes.Texts);
            }
            // M75 refuses the calibration-with-header size that M74_5 accepts.
            Assert.Equal("#10692", Refused(Ecu.Connected(ECUType.M75), 0x10100));

            string[] read = Ecu.Commands(Assert.Single(Read(normal, "#64|#4990")));
            Assert.Equal(new[] { "#64", "#116", "#4990" }, CoScriptUtilitiesClass.LastItems);
            // Reading covers 0x70000, the reserved range included: 112 chunks.
            Assert.Equal(0x70000 / 4096, Count(read, "#476#64#508"));
            Assert.Empty(Read(normal, ""));
        }

        [Fact]
        public void M86WithoutProtectionWritesThenReadsBackEachRange()
        {
            ECUHelper helper = Ecu.Connected(ECUType.M86_NoProtect);

            string[] full = Ecu.Commands(Assert.Single(Write(helper, "#64|#116", 0x80000)));
            Assert.Equal("#19540", full[4]);
            // 14 + 2 blocks of 32768 over the ranges of 0x70000 and 0x10000; 0x80000 / 4096 = 128
            // chunks.
            Assert.Equal(0x70000 / 32768 + 0x10000 / 32768, Count(full, "#2300#64#508"));
            Assert.Equal(0x80000 / 4096, Count(full, "#2334#64#508"));
            Assert.Equal(0x10000 / 4096, Count(Ecu.Commands(Write(helper, "#116", 0x10000)[0]), "#2334#64#508"));
            // A size matching neither choice is refused with a message of its own.
            Assert.Equal("#19316", Refused(helper, 0x70000));

            Assert.Equal(0x70000 / 4096, Count(Ecu.Commands(Assert.Single(Read(helper, "#64"))), "#476#64#508"));
        }

        [Fact]
        public void M74OverCanReadsBothBlocksAndWritesThroughTheTwoPassBuilder()
        {
            ECUHelper helper = Ecu.Connected(ECUType.M74_CAN);

            List<IExchangeStorage> read = Read(helper, "#64|#5076");
            Assert.Equal(new[] { "#64", "#116", "#4990", "#5076" }, CoScriptUtilitiesClass.LastItems);
            Assert.Equal(2, read.Count);
            Assert.Equal(0x70000 / 4096, Count(Ecu.Commands(read[0]), "#476#64#508"));
            // The second block is read in 256-byte steps: 0x800 / 256 = 8.
            Assert.Equal(0x800 / 256, Count(Ecu.Commands(read[1]), "#476#5058#508"));

            string[] full = Ecu.Commands(Assert.Single(Write(helper, "#64|#116", 0x80000)));
            Assert.Equal(new[] { "#354", "#414#64#450", "#414#64#1960", "#414#64#1960" }, full.Take(4));
            // 0x80000 / 32768 = 16 and 0x80000 / 4096 = 128.
            Assert.Equal(0x80000 / 32768, Count(full, "#2300#64#508"));
            Assert.Equal(0x80000 / 4096, Count(full, "#2334#64#508"));
            Assert.Equal("#1664", Refused(helper, 0x70000));
        }

        [Fact]
        public void Mt05ReadsIn512ByteBlocksAndWritesTheChosenSections()
        {
            ECUHelper helper = Ecu.Connected(ECUType.Delphi_MT05_2);

            IExchangeStorage read = Assert.Single(Read(helper, "#5832|#4990"));
            Assert.Equal("#5926", read.GetScriptEventByName("#5890"));
            string[] commands = Ecu.Commands(read);
            Assert.Equal(new[] { "#6084", "#414#64#450", "#6142#64#6188#6236#6272#64#6462#6494#6624" }, commands.Take(3));
            // 512-byte blocks: (0x10000 + 0x60000) / 512 = 896 reads.
            Assert.Equal((0x10000 + 0x60000) / 512, Count(commands, "#476#64#508"));

            string[] full = Ecu.Commands(Assert.Single(Write(helper, "#5832|#4990", 0x70000)));
            Assert.Equal("#6978", full[0]);
            Assert.Equal(2, Count(full, "#2300#64#508"));
            Assert.Equal(0x70000 / 512, Count(full, "#2334#64#508"));
            Assert.Equal("#7316", full.Last());
            // 0x10000 / 512 = 128 writes for one section alone.
            Assert.Equal(0x10000 / 512, Count(Ecu.Commands(Write(helper, "#5832", 0x10000)[0]), "#2334#64#508"));
            Assert.Equal("#1664", Refused(helper, 0x60000));
        }
    }
}
