using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows.Forms;
using CarExchangeStorageLib;
using Xunit;
using ECUType = ML2Mini.ECUHelper.ECUType;

namespace ML2Mini.Tests
{
    /// <summary>The write sequences built from KWP2000 and ISO-TP packets.</summary>
    public class WriteSequenceTests
    {
        /// <summary>
        /// Values repeat every 251 bytes. No chunk size or region offset used here is a multiple of
        /// 251, so a slice read from a wrong offset compares unequal.
        /// </summary>
        private static byte[] Counting(int length)
        {
            return Enumerable.Range(0, length).Select(i => (byte)(i % 251)).ToArray();
        }

        private static byte[] Bytes(params int[] values)
        {
            return values.Select(v => (byte)v).ToArray();
        }

        /// <summary>
        /// Big-endian: 0x12345678 gives 12 34 56 78, the order the CRC takes in the check request.
        /// </summary>
        private static byte[] Be(uint value)
        {
            return Bytes((int)(value >> 24), (int)(value >> 16) & 0xFF, (int)(value >> 8) & 0xFF, (int)value & 0xFF);
        }

        /// <summary>
        /// Checks one KWP2000 erase, download, transfer, exit and CRC check of a region starting at
        /// index; returns the index after it.
        /// </summary>
        private static int AssertKwpRegion(IPacket[] requests, int index, uint start, uint eraseEnd, uint writeEnd, byte[] image, uint offset)
        {
            // writeEnd is inclusive, so 0xA0000000..0xA0007FFF gives 0x8000 bytes.
            uint length = writeEnd - start + 1;
            Assert.Equal(0x31, requests[index].SID);
            // Only the low 24 bits of each address are sent, so 0xA0040000 goes out as 04 00 00. A
            // leading 2 marks the erase call and a leading 1 marks the check below.
            Assert.Equal(Bytes(2, (int)(start >> 16) & 0xFF, (int)(start >> 8) & 0xFF, (int)start & 0xFF, (int)(eraseEnd >> 16) & 0xFF, (int)(eraseEnd >> 8) & 0xFF, (int)eraseEnd & 0xFF), Ecu.Data(requests[index]));
            Assert.Equal(0x33, requests[index + 1].SID);
            Assert.Equal(0x34, requests[index + 2].SID);
            Assert.Equal(Bytes((int)(start >> 16) & 0xFF, (int)(start >> 8) & 0xFF, (int)start & 0xFF, 0, (int)(length >> 16) & 0xFF, (int)(length >> 8) & 0xFF, (int)length & 0xFF), Ecu.Data(requests[index + 2]));
            // Transfers hold 240 bytes, rounded up: 0x8000 bytes take 137 transfers, and the last
            // one holds 128 bytes.
            int chunks = (int)((length + 239) / 240);
            IPacket[] transfers = requests.Skip(index + 3).Take(chunks).ToArray();
            Assert.All(transfers, p => Assert.Equal(0x36, p.SID));
            Assert.All(transfers.Take(chunks - 1), p => Assert.Equal(240, Ecu.Data(p).Length));
            // Only the final, shorter transfer is compared by content. The others are checked by
            // length alone.
            Assert.Equal(image.Skip((int)offset + (chunks - 1) * 240).Take((int)length - (chunks - 1) * 240).ToArray(), Ecu.Data(transfers.Last()));
            index += 3 + chunks;
            Assert.Equal(0x37, requests[index].SID);
            Assert.Equal(0x31, requests[index + 1].SID);
            // The check repeats the written range, not the erased one, followed by the CRC32 of
            // exactly the written bytes.
            Assert.Equal(Bytes(1, (int)(start >> 16) & 0xFF, (int)(start >> 8) & 0xFF, (int)start & 0xFF, (int)(writeEnd >> 16) & 0xFF, (int)(writeEnd >> 8) & 0xFF, (int)writeEnd & 0xFF).Concat(Be(Ecu.Crc32(image, (int)offset, (int)length))).ToArray(), Ecu.Data(requests[index + 1]));
            Assert.Equal(0x33, requests[index + 2].SID);
            return index + 3;
        }

        [Fact]
        public void Me1797VazWritesThreeRegionsOfTheFileWithCrcChecks()
        {
            byte[] image = Counting(0x100000);
            List<IExchangeStorage> sequence = Ecu.NewSequence();

            Assert.True(Ecu.Create(ECUType.ME17_9_7_VAZ).GenerateWriteSequence(ref sequence, image, null));

            IExchangeStorage storage = Assert.Single(sequence);
            IPacket[] requests = Ecu.Requests(storage);
            // The image offset equals the low address bits. The 0x20000 region is written after
            // the 0x40000 one.
            int index = AssertKwpRegion(requests, 0, 0xA0000000, 0xA0007FFF, 0xA0007FFF, image, 0);
            index = AssertKwpRegion(requests, index, 0xA0040000, 0xA00FFFFF, 0xA00FFFFF, image, 0x40000);
            index = AssertKwpRegion(requests, index, 0xA0020000, 0xA003FFFF, 0xA003FFFF, image, 0x20000);
            Assert.Equal(requests.Length, index);
            // 0x71 is the positive response to service 0x31.
            Assert.Equal(0x71, ((IGeneralExchangeData)Ecu.Resolve(Ecu.Items(storage)[0])).Response.SID);
            Assert.Equal("#462615000#4720", ((IScriptableExchangeData)Ecu.Items(storage)[0]).GetScriptEventByName("#4598"));
        }

        [Fact]
        public void UazVariantsEraseWiderThanTheyWriteAndSplitOrTimeTheirChecks()
        {
            byte[] image = Counting(0x100000);
            List<IExchangeStorage> single = Ecu.NewSequence();
            List<IExchangeStorage> split = Ecu.NewSequence();

            Assert.True(Ecu.Create(ECUType.ME17_9_7_UAZ_ME_E3).GenerateWriteSequence(ref single, image, null));
            Assert.True(Ecu.Create(ECUType.ME17_9_7_UAZ_M_ME_E4).GenerateWriteSequence(ref split, image, null));

            IPacket[] requests = Ecu.Requests(Assert.Single(single));
            // A single region at 0x8000, erased up to 0xA0013FFF but written and checked only up
            // to 0xA0012FFF.
            int next = AssertKwpRegion(requests, 0, 0xA0008000, 0xA0013FFF, 0xA0012FFF, image, 0x8000);
            // The override flag puts the verify timeout on the checksum routine.
            IExchangeData check = Ecu.Items(single[0])[next - 2];
            Assert.Equal("#462615000#4720", ((IScriptableExchangeData)check).GetScriptEventByName("#4598"));

            Assert.Equal(4, split.Count);
            // E4 makes one storage per region. Each address is rebuilt from the download request's
            // top two address bytes, with 0xA0 assumed on top. The 0x8000 region comes first, then
            // the three VAZ regions.
            Assert.Equal(new uint[] { 0xA0008000, 0xA0000000, 0xA0040000, 0xA0020000 }, split.Select(s => 0xA0000000u | (uint)(Ecu.Data(Ecu.Requests(s)[2])[0] << 16 | Ecu.Data(Ecu.Requests(s)[2])[1] << 8)).ToArray());
            // The check routine, which is the second-to-last item, carries no script event here.
            Assert.IsNotAssignableFrom<IScriptableExchangeData>(Ecu.Items(split[0]).Reverse().Skip(1).First());
        }

        [Fact]
        public void M797WritesBootAndMainAreaOverKwp2000AndEms3132AndM798RepairDoTheSame()
        {
            // 851968 is 0xD0000, the image size these types accept.
            byte[] image = Counting(851968);
            List<IExchangeStorage> sequence = Ecu.NewSequence();

            Assert.True(Ecu.Create(ECUType.M7_9_7).GenerateWriteSequence(ref sequence, image, null));

            IPacket[] requests = Ecu.Requests(Assert.Single(sequence));
            // A single erase covers 0..0x0CFFFF. The main area gets no erase of its own.
            Assert.Equal(Bytes(2, 0, 0, 0, 0x0C, 0xFF, 0xFF), Ecu.Data(requests[0]));
            int index = AssertKwpRegion(requests, 0, 0, 0x0CFFFF, 32767, image, 0);
            Assert.Equal(0x34, requests[index].SID);
            // The main area starts at 0x018000 and is 0x0B8000 (753664) bytes long, taken from
            // image offset 98304. Bytes 0x8000..0x17FFF are never written.
            Assert.Equal(Bytes(0x01, 0x80, 0x00, 0, 0x0B, 0x80, 0x00), Ecu.Data(requests[index]));
            // 753664 / 240 gives 3140 full transfers plus one of 64 bytes.
            Assert.Equal(3141, requests.Skip(index + 1).TakeWhile(p => p.SID == 0x36).Count());
            Assert.Equal(64, Ecu.Data(requests[index + 3141]).Length);
            // index + 3142 is the exit, this is the check over 0x018000..0x0CFFFF, and its result
            // follows.
            Assert.Equal(Bytes(1, 0x01, 0x80, 0x00, 0x0C, 0xFF, 0xFF).Concat(Be(Ecu.Crc32(image, 98304, 753664))).ToArray(), Ecu.Data(requests[index + 3143]));
            Assert.Equal(index + 3145, requests.Length);

            foreach (ECUType type in new[] { ECUType.EMS3132, ECUType.M7_9_8_Repair })
            {
                List<IExchangeStorage> other = Ecu.NewSequence();
                Assert.True(Ecu.Create(type).GenerateWriteSequence(ref other, image, null));
                // Only packet data is compared between the three types.
                Assert.Equal(requests.Select(p => Ecu.Data(p)), Ecu.Requests(Assert.Single(other)).Select(p => Ecu.Data(p)));
            }
        }

        [Fact]
        public void M798WritesOnlyTheCalibrationOverIsoTpWhenTheUserSaysYes()
        {
            byte[] image = Counting(851968);
            List<IExchangeStorage> sequence = Ecu.NewSequence();

            using (MessageBoxes boxes = new MessageBoxes(DialogResult.Yes))
            {
                // Answering Yes to the single question limits the write to one ISO-TP region.
                Assert.True(Ecu.Create(ECUType.M7_9_8).GenerateWriteSequence(ref sequence, image, null));
                Assert.Equal(new[] { "#4516" }, boxes.Texts);
            }

            IPacket[] requests = Ecu.Requests(Assert.Single(sequence));
            Assert.All(requests, p => Assert.IsType<CoISOTPPacketClass>(p));
            Assert.Equal(0x31, requests[0].SID);
            Assert.Equal(Bytes(0x01, 0x00), Ecu.Data(requests[0]));
            // Download at 0x0A0000 (image offset 655360), format byte 0, length 0x020000 bytes.
            Assert.Equal(Bytes(0x0A, 0, 0, 0, 0x02, 0, 0), Ecu.Data(requests[1]));
            // 131072 / 254 gives 516 full transfers plus one of 8 bytes, which requests[518]
            // holds.
            Assert.Equal(517, requests.Count(p => p.SID == 0x36));
            Assert.Equal(image.Skip(655360 + 516 * 254).Take(8).ToArray(), Ecu.Data(requests[518]));
            // The exit is followed by 0x11, the ECU reset.
            Assert.Equal(new byte[] { 0x37, 0x11 }, requests.Skip(519).Select(p => p.SID).ToArray());
        }

        [Fact]
        public void M798AsksOnlyForAUsedBootAreaAndRefusesAnImageOfAnotherSize()
        {
            byte[] blankBoot = Counting(851968);
            // A boot area that is all 0xFF counts as unused, so no question is asked for it.
            Array.Clear(blankBoot, 0, 32768);
            for (int i = 0; i < 32768; i++)
                blankBoot[i] = 0xFF;
            List<IExchangeStorage> blank = Ecu.NewSequence();
            List<IExchangeStorage> all = Ecu.NewSequence();
            List<IExchangeStorage> wrong = Ecu.NewSequence();

            using (MessageBoxes boxes = new MessageBoxes(DialogResult.No))
            {
                Assert.True(Ecu.Create(ECUType.M7_9_8).GenerateWriteSequence(ref blank, blankBoot, null));
                Assert.Empty(boxes.Texts);
                // Answering No writes everything, with routines 0x0000, 0x0001, 0x0100 and 0x0002.
                // Each id is read from the first two data bytes.
                Assert.True(Ecu.Create(ECUType.M7_9_8).GenerateWriteSequence(ref all, Counting(851968), null));
                // An image one byte short is refused with its own message, and nothing is added to
                // the sequence.
                Assert.False(Ecu.Create(ECUType.M7_9_8).GenerateWriteSequence(ref wrong, Counting(851967), null));
                Assert.Equal(new[] { "#4516", "#4372" }, boxes.Texts);
            }

            // A blank boot starts with routine 01 00, the same as the Yes path.
            Assert.Equal(Bytes(0x01, 0x00), Ecu.Data(Ecu.Requests(blank[0])[0]));
            Assert.Equal(new[] { 0, 1, 256, 2 }, Ecu.Requests(all[0]).Where(p => p.SID == 0x31).Select(p => Ecu.Data(p)[0] << 8 | Ecu.Data(p)[1]).ToArray());
            Assert.Empty(wrong);
            Assert.False(Ecu.Create(ECUType.M7_9_8_Repair) is EcuFlashing.EcuFlashWriter);
        }

        [Fact]
        public void RangeAndBlockChecksRefuseWithoutAddingAnything()
        {
            ECUHelper me17 = Ecu.Create(ECUType.ME17_9_7_VAZ);
            ECUHelper m797 = Ecu.Create(ECUType.M7_9_7);
            IExchangeStorage storage = new CoExchangeStorageClass();
            byte[] image = Counting(851968);

            // Each call breaks one rule: start below 0xA0000000, end at 0xA0FFFFFF, block size 255
            // instead of 0xF0, an erase ending at 0x8000, an end past the 851968-byte image, or
            // block size 0.
            Assert.False((bool)Harness.Call(me17, "WriteFlashBlock", storage, image, 0x9FFFFFFFu, 0xA0007FFFu, 0xA0007FFFu, image, 0u, 0xF0u, true, false, 1.0, 1.0));
            Assert.False((bool)Harness.Call(me17, "DownloadData", storage, 0xA0000000u, 0xA0FFFFFFu, image, 0u, 0xF0u));
            Assert.False((bool)Harness.Call(me17, "DownloadData", storage, 0xA0000000u, 0xA00000FFu, image, 0u, 255u));
            Assert.False((bool)Harness.Call(m797, "EraseFlash", storage, 0u, 0x8000u, 1.0));
            Assert.False((bool)Harness.Call(m797, "WriteBlocks", storage, 0x18000u, 0xD0000u, image, 0u, 240u));
            Assert.False((bool)Harness.Call(m797, "WriteBlocks", storage, 0u, 0xFFu, image, 0u, 0u));
            // Every refusal leaves the storage empty.
            Assert.Equal(0u, storage.count);

            List<IExchangeStorage> sequence = Ecu.NewSequence();
            // For M7_9_7 a wrong-sized image throws, whereas M7_9_8 returns false.
            Assert.ThrowsAny<ArgumentException>(() => m797.GenerateWriteSequence(ref sequence, Counting(32768), null));
        }
    }
}
