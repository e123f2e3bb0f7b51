/*
 * Drives flash and EEPROM transfers for one ECU type by turning a register map into text command
 * sequences. On connect it builds the map once. A write picks registers from the input file's size
 * and a user checklist, while a read picks them from the checklist alone. Both paths narrow the
 * map to the checked names and pass it to a helper. The helper asks the map for address extents
 * and layout sections, adds a new exchange storage to the caller's list, and sends a header,
 * commands and a closing string through one shared writer, returning false at the first failed
 * send.
 */
using System.Collections.Generic;
using System.IO;
using System.Windows.Forms;

using CarExchangeStorageLib;
using ScriptAPILib;

using ExchangeStorageClient;
using DeviceRegisters;
using ExtentManagement;
using Caching;
using StringTable;

namespace EcuProtocol5
{
    class EcuDataReader : ML2Mini.ECUHelper
    {
        /// <summary>
        /// Shared by both helpers and created in the constructor, so it exists before any sequence
        /// is built.
        /// </summary>
        private ExchangeStorageWriter storageWriter;
        /// <summary>
        /// Null until the first successful connect; both Generate methods use it without a check,
        /// so OnECUConnected must run first.
        /// </summary>
        private RegisterMap registerMap;

        public override ECUFunctions[] ecuFunctions
        {
            get
            {
                // The array has two slots and only the first is set to Write; the second keeps the
                // enum's default value.
                ECUFunctions[] functions = new ECUFunctions[2];
                functions[0] = ECUFunctions.Write;
                return functions;
            }
        }

        public EcuDataReader(ECUType ecuType) : base(ecuType)
        {
            storageWriter = new ExchangeStorageWriter();
        }

        /// <summary>
        /// Returns the same resource text for every ECU type, since the constructor's type plays no
        /// part here.
        /// </summary>
        public override string GetProtocolData() { return ML2Mini.Properties.Resources.M74OrCanProtocol(); }

        /// <summary>
        /// The flash block holds the program (0x70000 bytes from 0x800000), the calibration after
        /// it (0x10000 bytes) and the boot area (0x8000 bytes from 0x880000); the second block
        /// holds the 0x800-byte EEPROM. Built once, on the first connect.
        /// </summary>
        public override bool OnECUConnected(out string message)
        {
            // When the base connect fails, its message is passed back unchanged and the map is not
            // built, so a later connect tries again.
            if (!base.OnECUConnected(out message))
            {
                return false;
            }
            // The null guard keeps blocks and registers from being added a second time on a
            // reconnect.
            if (registerMap == null)
            {
                registerMap = new RegisterMap();
                registerMap.AddBlock(LocalizedStrings.GetString(64));
                registerMap.AddRegister(LocalizedStrings.GetString(64), LocalizedStrings.GetString(64), LocalizedStrings.GetString(78), true, true, LocalizedStrings.GetString(92));
                registerMap.DefineFixedRange(LocalizedStrings.GetString(64), LocalizedStrings.GetString(64), LocalizedStrings.GetString(104), 0x800000u, 0x70000u, 0u);
                registerMap.AddRegister(LocalizedStrings.GetString(64), LocalizedStrings.GetString(116), LocalizedStrings.GetString(144), true, true, LocalizedStrings.GetString(170));
                registerMap.DefineFixedRange(LocalizedStrings.GetString(64), LocalizedStrings.GetString(116), LocalizedStrings.GetString(104), 0x870000u, 0x10000u, 0u);
                // Unlike the other registers, this one is created with its second flag false and
                // no value string.
                registerMap.AddRegister(LocalizedStrings.GetString(64), LocalizedStrings.GetString(4990), LocalizedStrings.GetString(4990), true, false, null);
                registerMap.DefineFixedRange(LocalizedStrings.GetString(64), LocalizedStrings.GetString(4990), LocalizedStrings.GetString(104), 0x880000u, 0x8000u, 0u);
                registerMap.AddBlock(LocalizedStrings.GetString(5058));
                registerMap.AddRegister(LocalizedStrings.GetString(5058), LocalizedStrings.GetString(5076), LocalizedStrings.GetString(5076), true, true, null);
                // EEPROM addresses start at 0, so this range spans 0 to 0x7FF.
                registerMap.DefineFixedRange(LocalizedStrings.GetString(5058), LocalizedStrings.GetString(5076), LocalizedStrings.GetString(104), 0u, 0x800u, 0u);
            }
            return true;
        }

        /// <summary>
        /// The file size picks the registers: program and calibration together (the calibration
        /// then lies after the program in the file), or the calibration alone. Any other size
        /// shows both accepted sizes. The checklist then narrows the choice, and the flash block
        /// is erased in 32768-byte and written in 4096-byte chunks.
        /// </summary>
        public override bool GenerateWriteSequence(ref List<IExchangeStorage> storage, byte[] data, object csm)
        {
            // A null list fails at once, before the file is read or the map is touched.
            if (storage == null)
            {
                return false;
            }

            // csm must be a path string to an existing file; its byte count decides which case
            // below applies.
            long fileLength = new FileInfo((string)csm).Length;
            uint programLength = registerMap.GetFreeRangeLength(LocalizedStrings.GetString(64));
            uint calibrationLength = registerMap.GetFreeRangeLength(LocalizedStrings.GetString(116));
            // Flags are reset across the map before one of the cases sets them for the registers
            // it picks.
            registerMap.ApplyBlockFlags(false, false);
            // With the ranges from connect, 0x70000 + 0x10000 = 0x80000 (524288) bytes picks both
            // registers, and 0x10000 (65536) bytes picks the calibration alone.
            if (fileLength == programLength + calibrationLength)
            {
                registerMap.SetEntryFlags(LocalizedStrings.GetString(64), true, true);
                registerMap.SetEntryFlags(LocalizedStrings.GetString(116), true, false);
                // In the example the calibration's offset in the file becomes 0x70000.
                registerMap.SetSliceValue(LocalizedStrings.GetString(116), LocalizedStrings.GetString(104), programLength);
            }
            else if (fileLength == calibrationLength)
            {
                registerMap.SetEntryFlags(LocalizedStrings.GetString(116), true, true);
                registerMap.SetSliceValue(LocalizedStrings.GetString(116), LocalizedStrings.GetString(104), 0);
            }
            else
            {
                // The message gets the combined size, then the calibration size, and nothing is
                // added to storage.
                MessageBox.Show(string.Format(LocalizedStrings.GetString(1664), programLength + calibrationLength, calibrationLength));
                return false;
            }

            bool hasValues = false;
            uint[] selection = null;
            string[] registerNames = registerMap.CollectRegisterNames(ref hasValues, ref selection);
            // Two columns of 70 and 30 when the map reports values, otherwise one column of 100.
            uint[] columnWidths = hasValues ? new uint[] { 70, 30 } : new uint[] { 100 };
            IScriptUtilities scriptUtilities = new CoScriptUtilitiesClass();
            string selected = (string)scriptUtilities.ShowCheckList(LocalizedStrings.GetString(1832), LocalizedStrings.GetString(1878), columnWidths, registerNames, selection, true, LocalizedStrings.GetString(348));
            // An empty or cancelled selection returns true with no storage added, so the caller
            // sees success with nothing to send.
            if (string.IsNullOrEmpty(selected))
            {
                return true;
            }
            // The checklist joins the checked names with '|', and the split list limits what the
            // map resolves next.
            registerMap.FilterRegisters(selected.Split(new char[] { '|' }));

            // Only the flash block is written; a 0x70000-byte extent gives 14 commands of 32768
            // bytes in the first pass, then 112 of 4096 in the second.
            return ReadBlockTwoPass(ref storage, registerMap, (string)csm, LocalizedStrings.GetString(64), 32768, 4096);
        }

        public override bool GenerateReadSequence(ref List<IExchangeStorage> storage, object csm)
        {
            if (storage == null)
            {
                return false;
            }

            // Offsets go back to 0 so that a calibration offset of 0x70000 left by an earlier
            // write does not shift this read.
            registerMap.SetSliceValue(LocalizedStrings.GetString(64), LocalizedStrings.GetString(104), 0);
            registerMap.SetSliceValue(LocalizedStrings.GetString(116), LocalizedStrings.GetString(104), 0);
            registerMap.SetSliceValue(LocalizedStrings.GetString(4990), LocalizedStrings.GetString(104), 0);
            if (registerMap.HasBlock(LocalizedStrings.GetString(5058)))
            {
                registerMap.SetSliceValue(LocalizedStrings.GetString(5076), LocalizedStrings.GetString(104), 0);
            }
            registerMap.ApplyBlockFlags(true, true);
            // After the map-wide call, the 0x880000 register gets back the flag pair it was
            // created with.
            registerMap.SetEntryFlags(LocalizedStrings.GetString(4990), true, false);

            bool hasValues = false;
            uint[] selection = null;
            string[] registerNames = registerMap.CollectRegisterNames(ref hasValues, ref selection);

            uint[] columnWidths = new uint[1];
            columnWidths[0] = 100;
            if (hasValues)
            {
                columnWidths = new uint[2];
                columnWidths[0] = 70;
                columnWidths[1] = 30;
            }

            // let the user choose the registers to read
            IScriptUtilities scriptUtilities = new CoScriptUtilitiesClass();
            string selected = (string)scriptUtilities.ShowCheckList(LocalizedStrings.GetString(222), LocalizedStrings.GetString(268), columnWidths, registerNames, selection, true, LocalizedStrings.GetString(348));
            if (string.IsNullOrEmpty(selected))
            {
                return true;
            }

            registerMap.FilterRegisters(selected.Split(new char[] { '|' }));

            // Flash goes first, then EEPROM, each into its own storage; a block whose info comes
            // back empty adds nothing and counts as success.
            if (!ReadBlock(ref storage, registerMap, (string)csm, LocalizedStrings.GetString(64), 4096))
                return false;

            // EEPROM is sent in 256-byte commands, so its 0x800 bytes take 8 commands.
            if (!ReadBlock(ref storage, registerMap, (string)csm, LocalizedStrings.GetString(5058), 256))
                return false;

            return true;
        }

        /// <summary>
        /// Resolves a block's extents and sections for the file path, then emits one stream: a
        /// header, an extent header with chunked commands, one line per section, and a closing
        /// string.
        /// </summary>
        private bool ReadBlock(ref List<IExchangeStorage> storage, RegisterMap ecu, string csm, string address, uint max)
        {
            ExtentTable extents = null;
            List<ConfigRepository.Section> sections = null;

            // split address
            ecu.GetRegisterInfo(address, csm, out extents, out sections);
            // When both lists are empty there is nothing to send, so no storage is created.
            if (extents.Extents.Count <= 0 && sections.Count <= 0)
            {
                return true;
            }

            IExchangeStorage exchangeStorage = new CoExchangeStorageClass();
            // The storage joins the caller's list before the first send, so it stays there even
            // when a later send fails.
            storage.Add(exchangeStorage);
            if (!storageWriter.SendExchangeData(exchangeStorage, LocalizedStrings.GetString(354)))
                return false;

            if (extents.Extents.Count > 0)
            {
                if (!storageWriter.SendExchangeData(exchangeStorage, LocalizedStrings.GetString(414) + address + LocalizedStrings.GetString(450)))
                    return false;

                foreach (ExtentTable.Extent extent in extents.Extents)
                {
                    uint offset = 0;
                    while (offset < extent.Length)
                    {
                        uint start = extent.Start + offset;
                        // The last chunk takes whatever is left: a 0x2100-byte extent with max
                        // 4096 gives starts +0, +0x1000 and +0x2000 with lengths 4096, 4096 and
                        // 256.
                        uint chunk = (extent.Length - offset >= max) ? max : extent.Length - offset;
                        if (!storageWriter.SendExchangeData(exchangeStorage, string.Format(LocalizedStrings.GetString(476) + address + LocalizedStrings.GetString(508), start, chunk)))
                            return false;
                        offset += chunk;
                    }
                }
            }

            if (sections.Count > 0)
            {
                foreach (ConfigRepository.Section section in sections)
                {
                    // Each section builds one line from a prefix and one formatted entry per
                    // layout option, carrying its running index and its left, top and width.
                    string line = LocalizedStrings.GetString(598);
                    int index = 0;
                    foreach (ConfigRepository.LayoutOption option in section.Options.Values)
                    {
                        line = line + string.Format(LocalizedStrings.GetString(5134), new object[] { index, option.Left, option.Top, option.Width });
                        index++;
                    }

                    // This format call has no arguments and adds only fixed text; the output path
                    // has one string replaced by another before the suffix.
                    if (!storageWriter.SendExchangeData(exchangeStorage, line + string.Format(LocalizedStrings.GetString(414) + address + LocalizedStrings.GetString(1182), new object[0]) + section.OutputPath.Replace(LocalizedStrings.GetString(1512), LocalizedStrings.GetString(1518)) + LocalizedStrings.GetString(1526)))
                        return false;
                }
            }

            // The closing string goes out only after every chunk and section line has succeeded,
            // and its result becomes the method's result.
            return storageWriter.SendExchangeData(exchangeStorage, LocalizedStrings.GetString(1580));
        }

        /// <summary>
        /// Same resolve-and-emit shape as ReadBlock, with two differences: sections come before
        /// extents, and each layout option becomes its own command built from the section's source
        /// path. Each extent is also sent twice, first in firstChunk pieces under one prefix and
        /// then in secondChunk pieces under another.
        /// </summary>
        private bool ReadBlockTwoPass(ref List<IExchangeStorage> storage, RegisterMap ecu, string csm, string address, uint firstChunk, uint secondChunk)
        {
            ExtentTable extents = null;
            List<ConfigRepository.Section> sections = null;

            // split address
            ecu.GetRegisterInfo(address, csm, out extents, out sections);
            if (extents.Extents.Count <= 0 && sections.Count <= 0)
            {
                return true;
            }

            IExchangeStorage exchangeStorage = new CoExchangeStorageClass();
            storage.Add(exchangeStorage);
            if (!storageWriter.SendExchangeData(exchangeStorage, LocalizedStrings.GetString(354)))
                return false;

            if (sections.Count > 0)
            {
                // Here the extent header string is sent only when sections exist; extents alone go
                // out without it.
                if (!storageWriter.SendExchangeData(exchangeStorage, LocalizedStrings.GetString(414) + address + LocalizedStrings.GetString(450)))
                    return false;

                foreach (ConfigRepository.Section section in sections)
                {
                    foreach (ConfigRepository.LayoutOption option in section.Options.Values)
                    {
                        // The arguments run width, top, left, the reverse of the left, top, width
                        // order in ReadBlock.
                        if (!storageWriter.SendExchangeData(exchangeStorage, string.Format(LocalizedStrings.GetString(414) + address + LocalizedStrings.GetString(1960), new object[] { section.SourcePath.Replace(LocalizedStrings.GetString(1512), LocalizedStrings.GetString(1518)), option.Width, option.Top, option.Left })))
                            return false;
                    }
                }
            }

            if (extents.Extents.Count > 0)
            {
                foreach (ExtentTable.Extent extent in extents.Extents)
                {
                    // A firstChunk of 0 skips the first pass, leaving only the second for this
                    // extent.
                    if (firstChunk > 0)
                    {
                        uint offset = 0;
                        while (offset < extent.Length)
                        {
                            uint start = extent.Start + offset;
                            uint chunk = (extent.Length - offset >= firstChunk) ? firstChunk : extent.Length - offset;
                            if (!storageWriter.SendExchangeData(exchangeStorage, string.Format(LocalizedStrings.GetString(2300) + address + LocalizedStrings.GetString(508), start, chunk)))
                                return false;
                            offset += chunk;
                        }
                    }

                    // The second pass starts again at the extent start, so both passes cover the
                    // same addresses.
                    uint position = 0;
                    while (position < extent.Length)
                    {
                        uint start = extent.Start + position;
                        uint chunk = (extent.Length - position >= secondChunk) ? secondChunk : extent.Length - position;
                        if (!storageWriter.SendExchangeData(exchangeStorage, string.Format(LocalizedStrings.GetString(2334) + address + LocalizedStrings.GetString(508), start, chunk)))
                            return false;
                        position += chunk;
                    }
                }
            }

            // As in ReadBlock, the closing send's result is returned after all passes have
            // succeeded.
            return storageWriter.SendExchangeData(exchangeStorage, LocalizedStrings.GetString(1580));
        }
    }
}
