/*
 * Builds the command sequences that read, write and run utilities on an engine control unit whose
 * memory is described as a register map of fixed address ranges. OnECUConnected has to run before
 * the generators, because it creates that map once, with a whole-image range and a
 * program-plus-data pair. The read and write generators set flags on the map, show a check-list
 * dialog of its registers, narrow the map to the ticked names, then pass it to a builder that
 * fills one exchange storage with text commands, cut into fixed-size chunks per extent. Every
 * command goes through the shared storageWriter, and the first failed send makes the builder
 * return false. The static helpers at the end cast their object arguments and forward them to the
 * map, the dialog, string and file APIs.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Runtime.CompilerServices;
using System.Windows.Forms;
using ML2Mini;
using ScriptAPILib;
using ExtentManagement;
using Caching;
using ExchangeStorageClient;
using CarExchangeStorageLib;
using DeviceRegisters;

namespace EcuProtocol
{
    internal class CarEcuProtocol : ML2Mini.ECUHelper
    {
        /// <summary>
        /// Held as object and cast back to ExchangeStorageWriter in CheckStorage; one writer serves
        /// every sequence this instance builds.
        /// </summary>
        private object storageWriter;

        /// <summary>
        /// Stays null until the first successful OnECUConnected; the generators cast and use it, so
        /// they depend on that call having run.
        /// </summary>
        private object registerMap;

        /// <summary>
        /// Whole-image range, also compared against the chosen file's length in
        /// GenerateWriteSequence to pick which block gets written.
        /// </summary>
        private uint fullImageAddress;

        private uint fullImageSize;

        /// <summary>
        /// Program and data sizes are summed (0x8000 + 0xC000 = 0x14000, 81920 bytes) as the second
        /// accepted file length.
        /// </summary>
        private uint programAddress;

        private uint programSize;

        private uint dataAddress;

        private uint dataSize;

        /// <summary>
        /// The whole image runs from 0xA0000000 for 0x180000 bytes. The program and data ranges
        /// are its first 0x8000 and the 0xC000 after them, where the file holds them too.
        /// </summary>
        public CarEcuProtocol(ML2Mini.ECUHelper.ECUType ecuType) : base(ecuType)
        {
            storageWriter = new ExchangeStorageWriter();
            fullImageAddress = 0xA0000000u;
            fullImageSize = 0x00180000u;
            programAddress = 0xA0000000u;
            programSize = 0x00008000u;
            dataAddress = 0xA0008000u;
            dataSize = 0x0000C000u;
        }

        /// <summary>
        /// Read, Write and the utilities sequence overridden below. A new array is built on every
        /// access.
        /// </summary>
        public override ML2Mini.ECUHelper.ECUFunctions[] ecuFunctions => new ML2Mini.ECUHelper.ECUFunctions[3]
        {
            ML2Mini.ECUHelper.ECUFunctions.Read,
            ML2Mini.ECUHelper.ECUFunctions.Write,
            ML2Mini.ECUHelper.ECUFunctions.Utilities
        };

        /// <summary>
        /// Lets code holding only object references raise this helper's error event; both arguments
        /// are cast, so values of any other type throw InvalidCastException.
        /// </summary>
        internal static void RaiseError(object helper, object args)
        {
            ((ML2Mini.ECUHelper)helper).FireOnError((ML2Mini.ErrorEventArgs)args);
        }

        public override string GetProtocolData()
        {
            // The resource is returned as object and cast here, so a non-string value would throw.
            return (string)LoadProtocolResource();
        }

        public override bool OnECUConnected(out string message)
        {
            message = null;
            // With no api the connection is refused, and the map is not built.
            if (api == null)
            {
                return false;
            }
            // The map is built only on the first connection; later calls keep the existing map,
            // including any filtering a previous dialog applied to it.
            if (registerMap == null)
            {
                registerMap = new RegisterMap();
                AddBlock(registerMap, StringTable.LocalizedStrings.GetString(64));
                AddRegister(registerMap, StringTable.LocalizedStrings.GetString(64), StringTable.LocalizedStrings.GetString(64), StringTable.LocalizedStrings.GetString(78), true, true, StringTable.LocalizedStrings.GetString(92));
                // The first block carries the whole image, 0xA0000000 for 0x180000 bytes, with 0
                // as the last argument.
                DefineFixedRange(registerMap, StringTable.LocalizedStrings.GetString(64), StringTable.LocalizedStrings.GetString(64), StringTable.LocalizedStrings.GetString(104), fullImageAddress, fullImageSize, 0u);
                AddRegister(registerMap, StringTable.LocalizedStrings.GetString(64), StringTable.LocalizedStrings.GetString(116), StringTable.LocalizedStrings.GetString(144), true, true, StringTable.LocalizedStrings.GetString(170));
                DefineFixedRange(registerMap, StringTable.LocalizedStrings.GetString(64), StringTable.LocalizedStrings.GetString(116), StringTable.LocalizedStrings.GetString(194), programAddress, programSize, 0u);
                // The data range gets 32768 (0x8000, the program size) as its last argument where
                // the other ranges get 0, matching the summary's point that data follows the
                // program's first 0x8000 bytes in the file too.
                DefineFixedRange(registerMap, StringTable.LocalizedStrings.GetString(64), StringTable.LocalizedStrings.GetString(116), StringTable.LocalizedStrings.GetString(208), dataAddress, dataSize, 32768u);
            }
            return true;
        }

        public override bool GenerateReadSequence(ref List<IExchangeStorage> sequence, object parameter)
        {
            if (sequence == null)
            {
                return false;
            }
            // Reading passes true, true to every block; writing instead passes false, false and
            // then sets only the block that matches the file size.
            ApplyBlockFlags(registerMap, true, true);
            bool twoColumns = false;
            uint[] itemStates = null;
            string[] itemNames = ((RegisterMap)registerMap).CollectRegisterNames(ref twoColumns, ref itemStates);
            uint[] columnWidths = new uint[1] { 100u };
            // One column takes width 100; when the map reports two columns, the widths become 70
            // and 30.
            if (twoColumns)
            {
                columnWidths = new uint[2] { 70u, 30u };
            }
            CoScriptUtilities utilities = new CoScriptUtilitiesClass();
            string selection = (string)ShowCheckListDialog(utilities, StringTable.LocalizedStrings.GetString(222), StringTable.LocalizedStrings.GetString(268), columnWidths, itemNames, itemStates, true, StringTable.LocalizedStrings.GetString(348));
            // A null or empty selection ends the call with true and leaves sequence untouched, so
            // nothing is read.
            if (IsEmptyString(selection))
            {
                return true;
            }
            // The selection is a '|'-joined list of ticked names; the map is narrowed to those
            // before the builder reads it.
            FilterRegisters(registerMap, SplitString(selection, new char[1] { '|' }));
            // parameter must be a string path; the read is cut into 4096-byte chunks.
            return BuildReadSequence(ref sequence, (RegisterMap)registerMap, (string)parameter, StringTable.LocalizedStrings.GetString(64), 4096u);
        }

        private bool BuildReadSequence(ref List<IExchangeStorage> sequence, RegisterMap map, string sourcePath, string blockName, uint chunkSize)
        {
            ExtentTable extentTable = null;
            List<ConfigRepository.Section> sections = null;
            // The map supplies both the address extents and the configuration sections for the
            // named block and path.
            map.GetRegisterInfo(blockName, sourcePath, out extentTable, out sections);
            // With neither extents nor sections, no storage is created and the call still counts
            // as success.
            if (CountEntries(extentTable.Extents) <= 0 && CountStorages(sections) <= 0)
            {
                return true;
            }
            IExchangeStorage storage = new CoExchangeStorageClass();
            // The storage joins the sequence before any command is sent, so a later failure leaves
            // a partly filled storage in the list.
            sequence.Add(storage);
            if (!CheckStorage(storageWriter, storage, StringTable.LocalizedStrings.GetString(354)))
            {
                return false;
            }
            if (CountEntries(extentTable.Extents) > 0)
            {
                if (!CheckStorage(storageWriter, storage, ConcatThree(StringTable.LocalizedStrings.GetString(414), blockName, StringTable.LocalizedStrings.GetString(450))))
                {
                    return false;
                }
                foreach (ExtentTable.Extent extent in extentTable.Extents)
                {
                    uint offset = 0u;
                    while (offset < extent.Length)
                    {
                        uint address = extent.Start + offset;
                        // The last chunk takes whatever remains. For example, an extent of 0x2800
                        // bytes with chunk 0x1000 yields reads at +0, +0x1000 and +0x2000 of
                        // 0x1000, 0x1000 and 0x800 bytes.
                        uint length = (extent.Length - offset >= chunkSize) ? chunkSize : (extent.Length - offset);
                        if (!CheckStorage(storageWriter, storage, FormatTwo(ConcatThree(StringTable.LocalizedStrings.GetString(476), blockName, StringTable.LocalizedStrings.GetString(508)), address, length)))
                        {
                            return false;
                        }
                        offset += length;
                    }
                }
            }
            if (CountStorages(sections) > 0)
            {
                foreach (ConfigRepository.Section section in sections)
                {
                    // Each section starts its own layout text from the same base string, and one
                    // formatted piece per option is appended.
                    string layout = StringTable.LocalizedStrings.GetString(598);
                    int index = 0;
                    foreach (ConfigRepository.LayoutOption option in section.Options.Values)
                    {
                        // The format receives the option's running index and its Left, Top and
                        // Width, in that order; index restarts at 0 for each section.
                        layout = (string)ConcatTwo(layout, FormatArgs(StringTable.LocalizedStrings.GetString(976), new object[4]
                        {
                            index,
                            option.Left,
                            option.Top,
                            option.Width
                        }));
                        index++;
                    }
                    // One command per section: the layout, the block's formatted text, the output
                    // path with one substring replaced, and a fixed suffix.
                    if (!CheckStorage(storageWriter, storage, ConcatFour(layout, FormatArgs(ConcatThree(StringTable.LocalizedStrings.GetString(414), blockName, StringTable.LocalizedStrings.GetString(1182)), new object[0]), ReplaceText(section.OutputPath, StringTable.LocalizedStrings.GetString(1512), StringTable.LocalizedStrings.GetString(1518)), StringTable.LocalizedStrings.GetString(1526))))
                    {
                        return false;
                    }
                }
            }
            // A closing command ends the storage; its result is the method's result.
            return CheckStorage(storageWriter, storage, StringTable.LocalizedStrings.GetString(1580));
        }

        public override bool GenerateWriteSequence(ref List<IExchangeStorage> sequence, byte[] data, object filePath)
        {
            if (sequence == null)
            {
                return false;
            }
            // filePath must be a string naming an existing file, since FileInfo.Length throws
            // FileNotFoundException otherwise.
            long fileLength = GetFileLength(new FileInfo((string)filePath));
            ApplyBlockFlags(registerMap, false, false);
            // A length of 0x180000 (1572864 bytes) selects the whole-image block; 0x14000 (81920
            // bytes) selects the program-plus-data block. Any other length shows a message with
            // both sizes and returns false.
            if (fileLength == fullImageSize)
            {
                SetEntryFlags(registerMap, StringTable.LocalizedStrings.GetString(64), true, true);
            }
            else if (fileLength == programSize + dataSize)
            {
                SetEntryFlags(registerMap, StringTable.LocalizedStrings.GetString(116), true, true);
            }
            else
            {
                ShowMessage(FormatTwo(StringTable.LocalizedStrings.GetString(1664), fullImageSize, programSize + dataSize));
                return false;
            }
            bool twoColumns = false;
            uint[] itemStates = null;
            string[] itemNames = ((RegisterMap)registerMap).CollectRegisterNames(ref twoColumns, ref itemStates);
            uint[] columnWidths = new uint[1] { 100u };
            if (twoColumns)
            {
                columnWidths = new uint[2] { 70u, 30u };
            }
            CoScriptUtilities utilities = new CoScriptUtilitiesClass();
            string selection = (string)ShowCheckListDialog(utilities, StringTable.LocalizedStrings.GetString(1832), StringTable.LocalizedStrings.GetString(1878), columnWidths, itemNames, itemStates, true, StringTable.LocalizedStrings.GetString(348));
            // As in reading, an empty selection returns true and adds nothing.
            if (IsEmptyString(selection))
            {
                return true;
            }
            FilterRegisters(registerMap, SplitString(selection, new char[1] { '|' }));
            // Erasing uses 32768-byte chunks and writing 4096-byte chunks.
            return BuildWriteSequence(ref sequence, (RegisterMap)registerMap, (string)filePath, StringTable.LocalizedStrings.GetString(64), 32768u, 4096u);
        }

        private bool BuildWriteSequence(ref List<IExchangeStorage> sequence, RegisterMap map, string filePath, string blockName, uint eraseChunkSize, uint writeChunkSize)
        {
            ExtentTable extentTable = null;
            List<ConfigRepository.Section> sections = null;
            map.GetRegisterInfo(blockName, filePath, out extentTable, out sections);
            if (CountEntries(extentTable.Extents) <= 0 && CountStorages(sections) <= 0)
            {
                return true;
            }
            IExchangeStorage storage = new CoExchangeStorageClass();
            sequence.Add(storage);
            if (!CheckStorage(storageWriter, storage, StringTable.LocalizedStrings.GetString(354)))
            {
                return false;
            }
            // Unlike reading, the block header here is sent only when sections exist, and sections
            // come before the extents.
            if (CountStorages(sections) > 0)
            {
                if (!CheckStorage(storageWriter, storage, ConcatThree(StringTable.LocalizedStrings.GetString(414), blockName, StringTable.LocalizedStrings.GetString(450))))
                {
                    return false;
                }
                foreach (ConfigRepository.Section section in sections)
                {
                    foreach (ConfigRepository.LayoutOption option in section.Options.Values)
                    {
                        // One command per option, with the section's source path after replacement
                        // and the option's Width, Top and Left, which is the reverse of the order
                        // the read layout uses.
                        if (!CheckStorage(storageWriter, storage, FormatArgs(ConcatThree(StringTable.LocalizedStrings.GetString(414), blockName, StringTable.LocalizedStrings.GetString(1960)), new object[4]
                        {
                            ReplaceText(section.SourcePath, StringTable.LocalizedStrings.GetString(1512), StringTable.LocalizedStrings.GetString(1518)),
                            option.Width,
                            option.Top,
                            option.Left
                        })))
                        {
                            return false;
                        }
                    }
                }
            }
            // This command is sent every time, between the section commands and the extent
            // commands.
            if (!CheckStorage(storageWriter, storage, StringTable.LocalizedStrings.GetString(2136)))
            {
                return false;
            }
            if (CountEntries(extentTable.Extents) > 0)
            {
                foreach (ExtentTable.Extent extent in extentTable.Extents)
                {
                    // Only an extent that exactly covers the whole image takes the fixed command
                    // list instead of chunked erasure; it is still written in chunks below.
                    if (extent.Start == 0xA0000000u && extent.Length == 0x180000u)
                    {
                        if (!AppendSpecialBlockCommands(storage))
                        {
                            return false;
                        }
                    }
                    else if (eraseChunkSize > 0u)
                    {
                        uint eraseOffset = 0u;
                        while (eraseOffset < extent.Length)
                        {
                            uint address = extent.Start + eraseOffset;
                            // For example, the 0xC000-byte data range is erased as 0x8000 bytes at
                            // 0xA0008000 and then 0x4000 bytes at 0xA0010000.
                            uint length = (extent.Length - eraseOffset >= eraseChunkSize) ? eraseChunkSize : (extent.Length - eraseOffset);
                            if (!CheckStorage(storageWriter, storage, FormatTwo(ConcatThree(StringTable.LocalizedStrings.GetString(2300), blockName, StringTable.LocalizedStrings.GetString(508)), address, length)))
                            {
                                return false;
                            }
                            eraseOffset += length;
                        }
                    }
                    // Every extent, the whole image included, is then written in writeChunkSize
                    // pieces, so the 0xC000-byte data range becomes 12 writes of 0x1000 bytes.
                    uint writeOffset = 0u;
                    while (writeOffset < extent.Length)
                    {
                        uint address = extent.Start + writeOffset;
                        uint length = (extent.Length - writeOffset >= writeChunkSize) ? writeChunkSize : (extent.Length - writeOffset);
                        if (!CheckStorage(storageWriter, storage, FormatTwo(ConcatThree(StringTable.LocalizedStrings.GetString(2334), blockName, StringTable.LocalizedStrings.GetString(508)), address, length)))
                        {
                            return false;
                        }
                        writeOffset += length;
                    }
                }
            }
            return CheckStorage(storageWriter, storage, StringTable.LocalizedStrings.GetString(1580));
        }

        /// <summary>
        /// Sends eight fixed commands in order and stops at the first one that fails.
        /// </summary>
        private bool AppendSpecialBlockCommands(IExchangeStorage storage)
        {
            if (!CheckStorage(storageWriter, storage, StringTable.LocalizedStrings.GetString(2368)))
            {
                return false;
            }
            if (!CheckStorage(storageWriter, storage, StringTable.LocalizedStrings.GetString(2506)))
            {
                return false;
            }
            if (!CheckStorage(storageWriter, storage, StringTable.LocalizedStrings.GetString(2644)))
            {
                return false;
            }
            if (!CheckStorage(storageWriter, storage, StringTable.LocalizedStrings.GetString(2782)))
            {
                return false;
            }
            if (!CheckStorage(storageWriter, storage, StringTable.LocalizedStrings.GetString(2920)))
            {
                return false;
            }
            if (!CheckStorage(storageWriter, storage, StringTable.LocalizedStrings.GetString(3058)))
            {
                return false;
            }
            if (!CheckStorage(storageWriter, storage, StringTable.LocalizedStrings.GetString(3196)))
            {
                return false;
            }
            return CheckStorage(storageWriter, storage, StringTable.LocalizedStrings.GetString(3334));
        }

        /// <summary>
        /// Only shows a one-item check list; its result is discarded, no storage is added, and the
        /// call returns true whenever sequence is non-null.
        /// </summary>
        public override bool GenerateUtilitiesSequence(ref List<IExchangeStorage> sequence, object parameter)
        {
            if (sequence == null)
            {
                return false;
            }
            uint[] itemStates = null;
            string[] itemNames = new string[1] { StringTable.LocalizedStrings.GetString(3472) };
            uint[] columnWidths = new uint[1] { 100u };
            CoScriptUtilities utilities = new CoScriptUtilitiesClass();
            ShowCheckListDialog(utilities, StringTable.LocalizedStrings.GetString(3546), StringTable.LocalizedStrings.GetString(3576), columnWidths, itemNames, itemStates, true, StringTable.LocalizedStrings.GetString(348));
            return true;
        }

        internal static object LoadProtocolResource()
        {
            return ML2Mini.Properties.Resources.ME17_9_71Protocol();
        }

        /// <summary>
        /// The helpers from here on take object parameters and cast each one to the expected type,
        /// so a wrong type throws InvalidCastException instead of being converted.
        /// </summary>
        internal static void AddBlock(object map, object blockName)
        {
            ((RegisterMap)map).AddBlock((string)blockName);
        }

        internal static void AddRegister(object map, object blockName, object groupName, object registerName, bool first, bool second, object description)
        {
            ((RegisterMap)map).AddRegister((string)blockName, (string)groupName, (string)registerName, first, second, (string)description);
        }

        internal static void DefineFixedRange(object map, object blockName, object groupName, object rangeName, uint address, uint size, uint extra)
        {
            ((RegisterMap)map).DefineFixedRange((string)blockName, (string)groupName, (string)rangeName, address, size, extra);
        }

        internal static void ApplyBlockFlags(object map, bool first, bool second)
        {
            ((RegisterMap)map).ApplyBlockFlags(first, second);
        }

        internal static object ShowCheckListDialog(object utilities, object title, object prompt, object columnWidths, object items, object states, bool flag, object separator)
        {
            // Returns the dialog's result string, which the callers treat as a '|'-separated list
            // of ticked names.
            return ((IScriptUtilities)utilities).ShowCheckList((string)title, (string)prompt, columnWidths, items, states, flag, (string)separator);
        }

        internal static bool IsEmptyString(object value)
        {
            return string.IsNullOrEmpty((string)value);
        }

        internal static object SplitString(object value, object separators)
        {
            // String.Split keeps empty entries, so "a||b" becomes three names, the middle one
            // empty.
            return ((string)value).Split((char[])separators);
        }

        internal static void FilterRegisters(object map, object names)
        {
            ((RegisterMap)map).FilterRegisters((string[])names);
        }

        internal static int CountEntries(object extents)
        {
            // A null extent list would throw here; the caller trusts the map to supply one.
            return ((List<ExtentTable.Extent>)extents).Count;
        }

        internal static int CountStorages(object sections)
        {
            return ((List<ConfigRepository.Section>)sections).Count;
        }

        internal static bool CheckStorage(object writer, object storage, object command)
        {
            // True means the command was accepted; every builder step returns false as soon as
            // this fails.
            return ((ExchangeStorageWriter)writer).SendExchangeData((IExchangeStorage)storage, (string)command);
        }

        internal static object ConcatThree(object first, object second, object third)
        {
            return string.Concat((string)first, (string)second, (string)third);
        }

        internal static object FormatTwo(object format, object first, object second)
        {
            // Uses composite formatting with two boxed values, such as an address and a length.
            return string.Format((string)format, first, second);
        }

        internal static object FormatArgs(object format, object args)
        {
            return string.Format((string)format, (object[])args);
        }

        internal static object ConcatTwo(object first, object second)
        {
            return string.Concat((string)first, (string)second);
        }

        internal static object ReplaceText(object value, object oldValue, object newValue)
        {
            // Replaces every occurrence of oldValue, not only the first.
            return ((string)value).Replace((string)oldValue, (string)newValue);
        }

        internal static object ConcatFour(object first, object second, object third, object fourth)
        {
            return string.Concat((string)first, (string)second, (string)third, (string)fourth);
        }

        internal static long GetFileLength(object file)
        {
            return ((FileInfo)file).Length;
        }

        internal static void SetEntryFlags(object map, object blockName, bool first, bool second)
        {
            ((RegisterMap)map).SetEntryFlags((string)blockName, first, second);
        }

        internal static DialogResult ShowMessage(object text)
        {
            // The returned DialogResult is ignored by the only caller.
            return MessageBox.Show((string)text);
        }
    }
}
