using System;
using System.Collections.Generic;
using System.Linq;
using CarExchangeStorageLib;
using ScriptAPILib;
using Xunit;
using ECUType = ML2Mini.ECUHelper.ECUType;

namespace ML2Mini.Tests
{
    /// <summary>Delphi MR140 / HV240: KWP2000 reads and writes, partly through the loader.</summary>
    public class BlockWriterTests : IDisposable
    {
        /// <summary>
        /// Clears the static answer so a scripted answer set here does not reach the other tests.
        /// </summary>
        public void Dispose()
        {
            CoScriptUtilitiesClass.TestAnswer = null;
        }

        private static IPacket[] Packets(IExchangeStorage storage)
        {
            return Ecu.Items(storage).Select(Ecu.Resolve).OfType<IGeneralExchangeData>().Select(d => d.Request).ToArray();
        }

        [Fact]
        public void ReadAsksForEachChunkByAddressAndCallsTheLoaderOnlyForTheSecondBlock()
        {
            ECUHelper helper = Ecu.Connected(ECUType.Delphi_MR140);
            CoScriptUtilitiesClass.TestAnswer = "#64|#5076";
            List<IExchangeStorage> sequence = Ecu.NewSequence();

            Assert.True(helper.GenerateReadSequence(ref sequence, "out.bin"));

            Assert.Equal(2, sequence.Count);
            IPacket[] flash = Packets(sequence[0]);
            Assert.All(flash, p => Assert.Equal(0x23, p.SID));
            // 0x80000 bytes in 240-byte chunks: 2184 full chunks end at 0x7FF80, and a 2185th
            // chunk of 128 bytes reaches 0x80000.
            Assert.Equal(2185, flash.Length);
            Assert.Equal(new byte[] { 0x00, 0x00, 0xF0, 240 }, Ecu.Data(flash[1]));
            Assert.Equal(new byte[] { 0x07, 0xFF, 0x80, 128 }, Ecu.Data(flash.Last()));
            Assert.Equal("#414#64#8018#5762#8048#5762#8118", ((IScriptableExchangeData)Ecu.Items(sequence[0])[3]).GetScriptEventByName("#7984"));

            IPacket[] second = Packets(sequence[1]);
            Assert.Equal(0x38, second[0].SID);
            Assert.Equal(new byte[] { 0xFF, 0x90, 0x00, 0xE1, 0, 0, 0, 0, 0x08, 0x00, 0, 0, 0, 0 }, Ecu.Data(second[0]));
            // The second block is 0x800 bytes from 0xFFB000, the length given in the 0x38 request:
            // 8 chunks of 240 plus one of 128 that starts at 0xFFB780.
            Assert.Equal(9, second.Count(p => p.SID == 0x23));
            Assert.Equal(new byte[] { 0xFF, 0xB0, 0x00, 240 }, Ecu.Data(second[1]));
            Assert.Equal(new byte[] { 0xFF, 0xB7, 0x80, 128 }, Ecu.Data(second.Last()));
        }

        [Fact]
        public void WriteStartsTheLoaderThenErasesWritesAndChecksTheCrcOfTheFlash()
        {
            ECUHelper helper = Ecu.Connected(ECUType.Delphi_HV240);
            // Multiplying by 7 repeats only every 256 bytes, so neighbouring 240-byte chunks never
            // hold the same bytes and a wrong offset shows in the data.
            byte[] image = Enumerable.Range(0, 0x100000).Select(i => (byte)(i * 7)).ToArray();
            CoScriptUtilitiesClass.TestAnswer = "#64";
            List<IExchangeStorage> sequence = Ecu.NewSequence();

            Assert.True(helper.GenerateWriteSequence(ref sequence, image, Harness.TempFile(image)));

            string[] commands = Ecu.Commands(Assert.Single(sequence));
            Assert.Equal("#354", commands.First());
            Assert.Equal("#1580", commands.Last());
            IPacket[] packets = Packets(sequence[0]);
            Assert.Equal(new byte[] { 0xFF, 0x90, 0x00 }, Ecu.Data(packets[0]));
            Assert.Equal(0x38, packets[0].SID);
            Assert.Equal(new byte[] { 0xFF, 0x90, 0x00, 0xE2, 0, 0, 0, 0x10, 0x00, 0x00, 0, 0, 0, 0 }, Ecu.Data(packets[1]));
            IPacket[] writes = packets.Skip(2).TakeWhile(p => p.SID == 0x3D).ToArray();
            // 0x100000 bytes in 240-byte chunks: 4369 full chunks end at 0xFFFF0, and the 4370th
            // chunk carries the last 16 bytes.
            Assert.Equal(4370, writes.Length);
            Assert.Equal(new byte[] { 0x00, 0x00, 0xF0, 240 }.Concat(image.Skip(240).Take(240)), Ecu.Data(writes[1]));
            Assert.Equal(new byte[] { 0x0F, 0xFF, 0xF0, 16 }.Concat(image.Skip(0xFFFF0)), Ecu.Data(writes.Last()));

            // This loader's CRC leaves out the final inversion.
            uint crc = ~Ecu.Crc32(image, 0, image.Length);
            IPacket check = packets.Last();
            Assert.Equal(new byte[] { 0xFF, 0x90, 0x00, 0xE3, 0, 0, 0, 0x10, 0x00, 0x00, (byte)(crc >> 24), (byte)(crc >> 16), (byte)(crc >> 8), (byte)crc }, Ecu.Data(check));
            // Besides the writes there are exactly three packets: the two requests ahead of them
            // and the CRC check at the end.
            Assert.Equal(packets.Length, writes.Length + 3);

            using (MessageBoxes boxes = new MessageBoxes())
            {
                Assert.False(Ecu.Connected(ECUType.Delphi_MR140).GenerateWriteSequence(ref sequence, image, Harness.TempFile(image)));
                Assert.Equal(new[] { "#1664" }, boxes.Texts);
            }
        }
    }
}
