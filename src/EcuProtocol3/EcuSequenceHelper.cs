/*
 * Builds the command sequences that read and write an ECU's flash for several ECU types that share
 * one memory layout. The constructor fixes the addresses and sizes, and the first successful
 * connect builds a register map from them. Each generate method reconfigures that same map, lets
 * the user pick registers in a checklist dialog, and hands the filtered map to a block builder. A
 * block builder turns the map's extents and sections into text commands, written through the
 * shared storage writer into one new storage object appended to the sequence. The static wrappers
 * cast their object arguments and forward each one to a library call.
 */
using System;
using System.Collections.Generic;
using System.IO;
using CarAPILib;
using CarExchangeStorageLib;
using IExchangeStorage = CarExchangeStorageLib.IExchangeStorage;
using ML2Mini.Properties;
using ScriptAPILib;
using System.Xml.Linq;
using DeviceRegisters;
using System.Windows.Forms;
using ExtentManagement;
using Caching;
using LocalizedStrings = StringTable.LocalizedStrings;
using ExchangeStorageClient;


namespace EcuProtocol3
{

        /// <summary>
        /// Register map state persists across calls, so each generate method first resets the slice
        /// flags and values it depends on, then collects names.
        /// </summary>
        internal class EcuSequenceHelper : ML2Mini.ECUHelper
        {
            /// <summary>
            /// One writer serves every storage entry of both block builders. Each command goes
            /// through its SendExchangeData, and a false result stops the build.
            /// </summary>
            private object storageWriter;
            /// <summary>
            /// Stays null until the first successful OnECUConnected. The generate methods use it
            /// without a null check, so they rely on an earlier connect.
            /// </summary>
            private object registerMap;
            private object protocolContext;
            /// <summary>
            /// Set to 0x870000 - 0x800000 + 0x10000 = 0x80000 bytes (524288), the length a write
            /// file must have to be taken as a full image.
            /// </summary>
            private uint fullImageSize;
            private uint regionStart;
            private uint reservedStart;
            private uint reservedSize;
            private uint reserved3;
            private uint reserved4;
            private uint headerSize;
            private uint regionEnd;
            private uint calibrationSize;
            /// <summary>
            /// A new two-element array is built on each access, offering only read and write.
            /// </summary>
            public override ML2Mini.ECUHelper.ECUFunctions[] ecuFunctions
            {
                get
                {
                    return new ML2Mini.ECUHelper.ECUFunctions[2]
                    {
                        ML2Mini.ECUHelper.ECUFunctions.Read,
                        ML2Mini.ECUHelper.ECUFunctions.Write
                    };
                }
            }
            /// <summary>
            /// The program runs from 0x800000 to 0x870000, its last 0x10000 bytes reserved (taken
            /// only in repair mode); the 0x10000-byte calibration follows it, and a full image holds
            /// both. A calibration file may carry a 0x100-byte header.
            /// </summary>
            public EcuSequenceHelper(ML2Mini.ECUHelper.ECUType ecuType) : base(ecuType)
            {
                storageWriter = new ExchangeStorageWriter();
                regionStart = 0x800000u;
                regionEnd = 0x870000u;
                reservedStart = 0x860000u;
                reservedSize = 0x10000u;
                calibrationSize = 0x10000u;
                headerSize = 0x100u;
                // Derived from the other values, so the full-image length follows any change to
                // the region or calibration size.
                fullImageSize = regionEnd - regionStart + calibrationSize;
            }
            /// <summary>
            /// The main register holds the free program range and the reserved range; the
            /// calibration register and the reserved register hold one range each. Every range lies
            /// in the file where it lies in a full image. Built once, on the first connect.
            /// </summary>
            public override bool OnECUConnected(out string message)
            {
                // Nothing is built when the base connect fails, and the message from the base is
                // passed out.
                if (!base.OnECUConnected(out message))
                {
                    return false;
                }
                // The null check keeps a reconnect from adding the same block and registers a
                // second time.
                if (registerMap == null)
                {
                    registerMap = new RegisterMap();
                    AddBlock(registerMap, LocalizedStrings.GetString(64));
                    AddRegister(registerMap, LocalizedStrings.GetString(64), LocalizedStrings.GetString(64), LocalizedStrings.GetString(78), true, true, LocalizedStrings.GetString(92));
                    // The free program range is 0x860000 - 0x800000 = 0x60000 bytes at file offset
                    // 0, and the reserved range that follows it starts at file offset 0x60000.
                    DefineFixedRange(registerMap, LocalizedStrings.GetString(64), LocalizedStrings.GetString(64), LocalizedStrings.GetString(104), regionStart, reservedStart - regionStart, 0u);
                    DefineFixedRange(registerMap, LocalizedStrings.GetString(64), LocalizedStrings.GetString(64), LocalizedStrings.GetString(5780), reservedStart, reservedSize, reservedStart - regionStart);
                    AddRegister(registerMap, LocalizedStrings.GetString(64), LocalizedStrings.GetString(116), LocalizedStrings.GetString(144), true, true, LocalizedStrings.GetString(170));
                    // The calibration range is defined at file offset 0 here. A full-image write
                    // later moves it to 0x70000.
                    DefineFixedRange(registerMap, LocalizedStrings.GetString(64), LocalizedStrings.GetString(116), LocalizedStrings.GetString(104), regionEnd, calibrationSize, 0u);
                    AddRegister(registerMap, LocalizedStrings.GetString(64), LocalizedStrings.GetString(4990), LocalizedStrings.GetString(4990), true, false, null);
                    DefineFixedRange(registerMap, LocalizedStrings.GetString(64), LocalizedStrings.GetString(4990), LocalizedStrings.GetString(5780), reservedStart, reservedSize, reservedStart - regionStart);
                }
                return true;
            }
            /// <summary>
            /// Each static helper below only casts its object arguments to the concrete types and
            /// forwards one call, so an argument of the wrong type fails with an
            /// InvalidCastException at the cast.
            /// </summary>
            static internal void RaiseErrorEvent(object helper, object args) {   ((ML2Mini.ECUHelper)helper).FireOnError((ML2Mini.ErrorEventArgs)args);  }
            static internal object GetM74Resource() {   return Resources.M74Protocol();  }
            static internal object GetM74CanResource() {   return Resources.M74CanProtocol();  }
            static internal object GetRepairResource() {   return Resources.M74RepairProtocol();  }
            static internal object GetManagerProtocol(object manager) {   return ((IProtocolManager)manager).Protocol;  }
            static internal object GetProtocolScript(object protocol) {   return ((ECUConfiguratorLib.IProtocol)protocol).Script;  }
            static internal object GetScriptHost(object script) {   return ((ECUConfiguratorLib.IScript)script).ScriptHost;  }
            static internal object ConcatThreeStrings(object first, object second, object third) {   return string.Concat((string)first, (string)second, (string)third);  }
            static internal object EvaluateScript(object host, object expression, double value) {   return ((ScriptAPILib.IScriptHost)host).Evaluate((string)expression, value);  }
            static internal object ParseXml(object xml) {   return System.Xml.Linq.XDocument.Parse((string)xml);  }
            static internal object GetXmlRoot(object document) {   return ((System.Xml.Linq.XDocument)document).Root;  }
            static internal object ToXName(object name) {   return (System.Xml.Linq.XName)(string)name;  }
            static internal object GetXmlAttribute(object element, object name) {   return ((System.Xml.Linq.XElement)element).Attribute((System.Xml.Linq.XName)name);  }
            static internal object GetAttributeValue(object attribute) {   return ((System.Xml.Linq.XAttribute)attribute).Value;  }
            /// <summary>
            /// Convert.ToUInt32 throws FormatException or OverflowException on text that is not a
            /// valid number in the given base or does not fit a uint.
            /// </summary>
            static internal uint ParseHexUInt(object text, int fromBase) {   return System.Convert.ToUInt32((string)text, fromBase);  }
            static internal bool StringEquals(object first, object second) {   return (string)first == (string)second;  }
            static internal void AddBlock(object map, object name) {   ((RegisterMap)map).AddBlock((string)name);  }
            static internal void AddRegister(object map, object block, object name, object value, bool first, bool second, object extra) {   ((RegisterMap)map).AddRegister((string)block, (string)name, (string)value, first, second, (string)extra);  }
            static internal void DefineFixedRange(object map, object block, object name, object value, uint start, uint length, uint step) {   ((RegisterMap)map).DefineFixedRange((string)block, (string)name, (string)value, start, length, step);  }
            static internal void SetSliceFlag(object map, object block, object slice, bool value) {   ((RegisterMap)map).SetSliceFlag((string)block, (string)slice, value);  }
            static internal void SetSliceValue(object map, object block, object slice, uint value) {   ((RegisterMap)map).SetSliceValue((string)block, (string)slice, value);  }
            static internal void ApplyBlockFlags(object map, bool first, bool second) {   ((RegisterMap)map).ApplyBlockFlags(first, second);  }
            static internal void SetEntryFlags(object map, object name, bool first, bool second) {   ((RegisterMap)map).SetEntryFlags((string)name, first, second);  }
            static internal object ShowSelectionDialog(object utilities, object title, object caption, object steps, object names, object selection, bool flag, object separator) {   return ((ScriptAPILib.IScriptUtilities)utilities).ShowCheckList((string)title, (string)caption, steps, names, selection, flag, (string)separator);  }
            static internal object SplitString(object text, object separators) {   return ((string)text).Split((char[])separators);  }
            static internal void FilterRegisters(object map, object parts) {   ((RegisterMap)map).FilterRegisters((string[])parts);  }
            static internal int GetBlockCount(object extents) {   return ((List<ExtentTable.Extent>)extents).Count;  }
            static internal int GetSectionCount(object sections) {   return ((List<ConfigRepository.Section>)sections).Count;  }
            /// <summary>
            /// Returns the writer's result for one command. Every builder step treats false as
            /// fatal and stops.
            /// </summary>
            static internal bool CheckStorageEntry(object writer, object storage, object command) {   return ((ExchangeStorageWriter)writer).SendExchangeData((IExchangeStorage)storage, (string)command);  }
            static internal object FormatString(object format, object first, object second) {   return string.Format((string)format, first, second);  }
            static internal object FormatStringArray(object format, object args) {   return string.Format((string)format, (object[])args);  }
            static internal object ConcatTwoStrings(object first, object second) {   return string.Concat((string)first, (string)second);  }
            static internal object ReplaceText(object text, object oldValue, object newValue) {   return ((string)text).Replace((string)oldValue, (string)newValue);  }
            static internal object ConcatFourStrings(object first, object second, object third, object fourth) {   return string.Concat((string)first, (string)second, (string)third, (string)fourth);  }
            static internal long GetFileLength(object file) {   return ((FileInfo)file).Length;  }
            static internal DialogResult ShowMessage(object text) {   return MessageBox.Show((string)text);  }
            static internal uint GetFreeRangeLength(object map, object name) {   return ((RegisterMap)map).GetFreeRangeLength((string)name);  }
            static internal object FormatThreeArgs(object format, object first, object second, object third) {   return string.Format((string)format, first, second, third);  }
            /// <summary>
            /// Repair types share the repair protocol, the CAN and protect types share the CAN
            /// protocol, and the remaining listed types share the main protocol. An unlisted type
            /// yields null.
            /// </summary>
            public override string GetProtocolData()
            {
                switch (ecuType)
                {
                case ML2Mini.ECUHelper.ECUType.M74_5:
                    return (string)GetM74Resource();
                case ML2Mini.ECUHelper.ECUType.M74_5_CAN:
                    return (string)GetM74CanResource();
                case ML2Mini.ECUHelper.ECUType.M74_5_Repair:
                    return (string)GetRepairResource();
                case ML2Mini.ECUHelper.ECUType.M75:
                    return (string)GetM74Resource();
                case ML2Mini.ECUHelper.ECUType.M75_Repair:
                    return (string)GetRepairResource();
                case ML2Mini.ECUHelper.ECUType.Mikas12:
                    return (string)GetM74Resource();
                case ML2Mini.ECUHelper.ECUType.Mikas12_Repair:
                    return (string)GetRepairResource();
                case ML2Mini.ECUHelper.ECUType.M86_Protect:
                    return (string)GetM74CanResource();
                case ML2Mini.ECUHelper.ECUType.M86_Protect_Repair:
                    return (string)GetRepairResource();
                }
                return null;
            }
            /// <summary>
            /// Reconfigures the shared map for reading, lets the user narrow the registers, then
            /// appends the read block. filePath is passed through to the map's register info.
            /// </summary>
            public override bool GenerateReadSequence(ref List<IExchangeStorage> sequence, object filePath)
            {
                bool twoSteps;
                string[] names;
                uint[] selection;
                CoScriptUtilities coScriptUtilities;
                string json;
                uint[] step;
                // A null list is rejected before the shared register map is touched.
                if (sequence == null)
                {
                    return false;
                }
                // Unlike a write, a read always includes the reserved range in both the main and
                // the reserved register, whatever the ECU type.
                SetSliceFlag(registerMap, LocalizedStrings.GetString(64), LocalizedStrings.GetString(5780), true);
                SetSliceFlag(registerMap, LocalizedStrings.GetString(4990), LocalizedStrings.GetString(5780), true);
                // Calibration is put back at file offset 0 so that reading it alone yields a bare
                // calibration file. A full-image write before this call may have left it at
                // 0x70000.
                SetSliceValue(registerMap, LocalizedStrings.GetString(116), LocalizedStrings.GetString(104), 0u);
                ApplyBlockFlags(registerMap, true, true);
                SetEntryFlags(registerMap, LocalizedStrings.GetString(4990), true, false);
                twoSteps = false;
                selection = null;
                // Returns the names for the dialog, and reports through the ref arguments whether
                // two steps are needed and which entries start selected.
                names = ((RegisterMap)registerMap).CollectRegisterNames(ref twoSteps, ref selection);
                // In both cases the step array sums to 100 and is passed to the dialog as is.
                if (twoSteps)
                {
                    step = new uint[2]
                    {
                        70u, 
                        30u
                    };
                }
                else
                {
                    step = new uint[1]
                    {
                        100u
                    };
                }
                coScriptUtilities = new CoScriptUtilitiesClass();
                // The dialog returns the chosen entries as one string joined by '|'. Splitting it
                // and filtering the map leaves only those registers.
                json = (string)ShowSelectionDialog(coScriptUtilities, LocalizedStrings.GetString(222), LocalizedStrings.GetString(268), step, names, selection, true, LocalizedStrings.GetString(348));
                FilterRegisters(registerMap, SplitString(json, new char[1]
                {
                    '|'
                }));
                // Reads use 4096-byte chunks for every extent.
                if (!AppendReadBlock(ref sequence, (RegisterMap)registerMap, (string)filePath, LocalizedStrings.GetString(64), 4096u))
                {
                    return false;
                }
                return true;
            }
            /// <summary>
            /// Emits a begin command, one read command per chunk of each extent, one command per
            /// section, and then an end command, all into one new storage added to the sequence.
            /// </summary>
            private bool AppendReadBlock(ref List<IExchangeStorage> sequence, RegisterMap map, string filePath, string blockName, uint chunkSize)
            {
                ExtentTable extentTable = null;
                List<ConfigRepository.Section> sections = null;
                IExchangeStorage storage;
                uint offset;
                uint address;
                uint size;
                map.GetRegisterInfo(blockName, filePath, out extentTable, out sections);
                // With no extents and no sections nothing is emitted and no storage is added, and
                // this still counts as success.
                if (0 >= GetBlockCount(extentTable.Extents) && 0 >= GetSectionCount(sections))
                {
                    return true;
                }
                storage = new CoExchangeStorageClass();
                // The storage is added before any command is written, so on failure a partly
                // filled storage stays in the sequence.
                sequence.Add(storage);
                if (!CheckStorageEntry(storageWriter, storage, LocalizedStrings.GetString(354)))
                {
                    return false;
                }
                // Extents get one block header command, followed by their chunked reads.
                if (0 < GetBlockCount(extentTable.Extents))
                {
                    if (!CheckStorageEntry(storageWriter, storage, ConcatThreeStrings(LocalizedStrings.GetString(414), blockName, LocalizedStrings.GetString(450))))
                    {
                        return false;
                    }
                    foreach (ExtentTable.Extent extent in extentTable.Extents)
                    {
                        offset = 0u;
                        // Example with chunkSize 4096 and an extent of 0x2500 bytes at 0x800000:
                        // the commands cover 0x800000 size 0x1000, then 0x801000 size 0x1000, then
                        // 0x802000 size 0x500, after which offset reaches 0x2500 and the loop
                        // ends. A zero chunk size would never advance the offset.
                        while (offset < extent.Length)
                        {
                            address = extent.Start + offset;
                            size = (extent.Length - offset >= chunkSize) ? chunkSize : (extent.Length - offset);
                            if (!CheckStorageEntry(storageWriter, storage, FormatString(ConcatThreeStrings(LocalizedStrings.GetString(476), blockName, LocalizedStrings.GetString(508)), address, size)))
                            {
                                return false;
                            }
                            offset += size;
                        }
                    }
                }
                if (0 < GetSectionCount(sections))
                {
                    // Sections need no header command, and each produces exactly one command.
                    foreach (ConfigRepository.Section section in sections)
                    {
                        string text = LocalizedStrings.GetString(598);
                        int index = 0;
                        // Each option is appended to the prefix with its running index and its
                        // left, top and width values, in the order Values yields them, so one
                        // command lists all options of the section.
                        foreach (ConfigRepository.LayoutOption option in section.Options.Values)
                        {
                            text = (string)ConcatTwoStrings(text, FormatStringArray(LocalizedStrings.GetString(5134), new object[] { index, option.Left, option.Top, option.Width }));
                            index++;
                        }
                        // The section's output path has one substring replaced before it is
                        // embedded. The options text, the block command and the path are then
                        // joined into one command.
                        if (!CheckStorageEntry(storageWriter, storage, ConcatFourStrings(text, FormatStringArray(ConcatThreeStrings(LocalizedStrings.GetString(414), blockName, LocalizedStrings.GetString(1182)), new object[0]), ReplaceText(section.OutputPath, LocalizedStrings.GetString(1512), LocalizedStrings.GetString(1518)), LocalizedStrings.GetString(1526))))
                        {
                            return false;
                        }
                    }
                }
                // The closing command also decides success: a false result from it fails the whole
                // build.
                if (CheckStorageEntry(storageWriter, storage, LocalizedStrings.GetString(1580)))
                {
                    return true;
                }
                return false;
            }
            /// <summary>
            /// Chooses the registers from the file's length, not its content, then follows the same
            /// selection flow as a read.
            /// </summary>
            public override bool GenerateWriteSequence(ref List<IExchangeStorage> sequence, byte[] data, object filePath)
            {
                long fileLength;
                uint freeLength;
                bool twoSteps;
                uint[] selection;
                string[] names;
                uint[] step;
                CoScriptUtilities coScriptUtilities;
                string json;
                bool repairMode;
                if (sequence == null)
                {
                    return false;
                }
                // Normal types never write the reserved range and repair types do. Any other type
                // is refused before the map changes.
                switch (ecuType)
                {
                case ML2Mini.ECUHelper.ECUType.M74_5:
                case ML2Mini.ECUHelper.ECUType.M74_5_CAN:
                case ML2Mini.ECUHelper.ECUType.M75:
                case ML2Mini.ECUHelper.ECUType.Mikas12:
                case ML2Mini.ECUHelper.ECUType.M86_Protect:
                    repairMode = false;
                    break;
                case ML2Mini.ECUHelper.ECUType.M74_5_Repair:
                case ML2Mini.ECUHelper.ECUType.M75_Repair:
                case ML2Mini.ECUHelper.ECUType.Mikas12_Repair:
                case ML2Mini.ECUHelper.ECUType.M86_Protect_Repair:
                    repairMode = true;
                    break;
                default:
                    return false;
                }
                SetSliceFlag(registerMap, LocalizedStrings.GetString(64), LocalizedStrings.GetString(5780), repairMode);
                SetSliceFlag(registerMap, LocalizedStrings.GetString(4990), LocalizedStrings.GetString(5780), repairMode);
                // FileInfo.Length throws FileNotFoundException when the path does not exist. From
                // here on, only the length decides what gets written.
                fileLength = GetFileLength(new FileInfo((string)filePath));
                switch (ecuType)
                {
                // Only these three types get their file length adjusted. For the others, an
                // oversized or headered file falls through to the mismatch message.
                case ML2Mini.ECUHelper.ECUType.M74_5:
                case ML2Mini.ECUHelper.ECUType.M74_5_CAN:
                case ML2Mini.ECUHelper.ECUType.M74_5_Repair:
                    // An oversized file is capped at 0x80000 after a message, so it is then
                    // written as a full image.
                    if (fileLength > fullImageSize)
                    {
                        ShowMessage(FormatString(LocalizedStrings.GetString(10598), fileLength, fullImageSize));
                        fileLength = fullImageSize;
                    }
                    // A file of 0x10000 + 0x100 = 0x10100 bytes (65792) is taken as a calibration
                    // with a header and treated as 0x10000 bytes.
                    if (fileLength == (long)(calibrationSize + headerSize))
                    {
                        ShowMessage(FormatString(LocalizedStrings.GetString(10598), fileLength, calibrationSize));
                        fileLength = calibrationSize;
                    }
                    break;
                }
                // Every entry is switched off first, so only the branch below decides which
                // registers take part.
                ApplyBlockFlags(registerMap, false, false);
                freeLength = GetFreeRangeLength(registerMap, LocalizedStrings.GetString(64));
                // A full image enables the main and calibration registers. It also moves the
                // calibration to file offset 0x870000 - 0x800000 = 0x70000, where it follows the
                // program in the file.
                if (fileLength == fullImageSize)
                {
                    SetEntryFlags(registerMap, LocalizedStrings.GetString(64), true, true);
                    SetEntryFlags(registerMap, LocalizedStrings.GetString(116), true, false);
                    SetSliceValue(registerMap, LocalizedStrings.GetString(116), LocalizedStrings.GetString(104), regionEnd - regionStart);
                }
                else if (fileLength == freeLength)
                {
                    // A file whose length matches the main register's free length enables only
                    // that register.
                    SetEntryFlags(registerMap, LocalizedStrings.GetString(64), true, true);
                }
                else if (fileLength == calibrationSize)
                {
                    // A bare calibration enables only the calibration register, taken from file
                    // offset 0.
                    SetEntryFlags(registerMap, LocalizedStrings.GetString(116), true, true);
                    SetSliceValue(registerMap, LocalizedStrings.GetString(116), LocalizedStrings.GetString(104), 0u);
                }
                else
                {
                    // Any other length shows the three accepted sizes and fails before any storage
                    // is added to the sequence.
                    ShowMessage(FormatThreeArgs(LocalizedStrings.GetString(10692), fullImageSize, freeLength, calibrationSize));
                    return false;
                }
                twoSteps = false;
                selection = null;
                names = ((RegisterMap)registerMap).CollectRegisterNames(ref twoSteps, ref selection);
                if (twoSteps)
                {
                    step = new uint[2]
                    {
                        70u, 
                        30u
                    };
                }
                else
                {
                    step = new uint[1]
                    {
                        100u
                    };
                }
                coScriptUtilities = new CoScriptUtilitiesClass();
                // Same selection flow as a read, with its own dialog texts. The '|'-joined result
                // filters the map.
                json = (string)ShowSelectionDialog(coScriptUtilities, LocalizedStrings.GetString(1832), LocalizedStrings.GetString(1878), step, names, selection, true, LocalizedStrings.GetString(348));
                FilterRegisters(registerMap, SplitString(json, new char[1]
                {
                    '|'
                }));
                // Erase chunks are 32768 bytes and write chunks are 4096 bytes.
                if (!AppendWriteBlock(ref sequence, (RegisterMap)registerMap, (string)filePath, LocalizedStrings.GetString(64), 32768u, 4096u))
                {
                    return false;
                }
                return true;
            }
            /// <summary>
            /// Unlike a read, sections are sent before extents, and each extent is erased in full
            /// before it is written.
            /// </summary>
            private bool AppendWriteBlock(ref List<IExchangeStorage> sequence, RegisterMap map, string filePath, string blockName, uint eraseChunkSize, uint writeChunkSize)
            {
                ExtentTable extentTable = null;
                List<ConfigRepository.Section> sections = null;
                IExchangeStorage storage;
                uint offset;
                uint address;
                uint size;
                map.GetRegisterInfo(blockName, filePath, out extentTable, out sections);
                // With nothing to write, it returns success and adds no storage.
                if (0 >= GetBlockCount(extentTable.Extents) && 0 >= GetSectionCount(sections))
                {
                    return true;
                }
                storage = new CoExchangeStorageClass();
                sequence.Add(storage);
                if (!CheckStorageEntry(storageWriter, storage, LocalizedStrings.GetString(354)))
                {
                    return false;
                }
                if (0 < GetSectionCount(sections))
                {
                    if (!CheckStorageEntry(storageWriter, storage, ConcatThreeStrings(LocalizedStrings.GetString(414), blockName, LocalizedStrings.GetString(450))))
                    {
                        return false;
                    }
                    foreach (ConfigRepository.Section section in sections)
                    {
                        foreach (ConfigRepository.LayoutOption option in section.Options.Values)
                        {
                            // Emits one command per option of each section. Each command carries
                            // the section's source path after the same substring replacement, then
                            // width, top and left in that order.
                            if (!CheckStorageEntry(storageWriter, storage, FormatStringArray(ConcatThreeStrings(LocalizedStrings.GetString(414), blockName, LocalizedStrings.GetString(1960)), new object[] { ReplaceText(section.SourcePath, LocalizedStrings.GetString(1512), LocalizedStrings.GetString(1518)), option.Width, option.Top, option.Left })))
                            {
                                return false;
                            }
                        }
                    }
                }
                if (0 < GetBlockCount(extentTable.Extents))
                {
                    // One erase command with two constant arguments is emitted before any extent
                    // is processed.
                    if (!CheckStorageEntry(storageWriter, storage, FormatString(ConcatThreeStrings(LocalizedStrings.GetString(2300), blockName, LocalizedStrings.GetString(508)), 12586752, 128)))
                    {
                        return false;
                    }
                    foreach (ExtentTable.Extent extent in extentTable.Extents)
                    {
                        // The guard keeps a zero erase size from looping forever. With zero, the
                        // extent is written without erase commands.
                        if (0u < eraseChunkSize)
                        {
                            offset = 0u;
                            while (offset < extent.Length)
                            {
                                address = extent.Start + offset;
                                // Example: an extent of 0x60000 bytes gives 0x60000 / 0x8000 = 12
                                // erase commands, then 0x60000 / 0x1000 = 96 write commands.
                                size = (extent.Length - offset >= eraseChunkSize) ? eraseChunkSize : (extent.Length - offset);
                                if (!CheckStorageEntry(storageWriter, storage, FormatString(ConcatThreeStrings(LocalizedStrings.GetString(2300), blockName, LocalizedStrings.GetString(508)), address, size)))
                                {
                                    return false;
                                }
                                offset += size;
                            }
                        }
                        offset = 0u;
                        // The write loop has no such guard, so writeChunkSize must be nonzero for
                        // the offset to advance.
                        while (offset < extent.Length)
                        {
                            address = extent.Start + offset;
                            size = (extent.Length - offset >= writeChunkSize) ? writeChunkSize : (extent.Length - offset);
                            if (!CheckStorageEntry(storageWriter, storage, FormatString(ConcatThreeStrings(LocalizedStrings.GetString(2334), blockName, LocalizedStrings.GetString(508)), address, size)))
                            {
                                return false;
                            }
                            offset += size;
                        }
                    }
                }
                // As in the read builder, the closing command decides the final result.
                if (CheckStorageEntry(storageWriter, storage, LocalizedStrings.GetString(1580)))
                {
                    return true;
                }
                return false;
            }
        }
}
