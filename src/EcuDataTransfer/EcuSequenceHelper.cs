using System.Collections.Generic;
using System.IO;
using System.Windows.Forms;
using CarExchangeStorageLib;
using ScriptAPILib;
using DeviceRegisters;
using ExchangeStorageClient;
using ExtentManagement;
using Caching;
using StringTable;

namespace EcuDataTransfer
{

    /// <summary>
    /// Builds the command sequences that read or erase and write the control unit's memory, driven
    /// by the register map set up on connect.
    /// </summary>
    internal class EcuSequenceHelper : ML2Mini.ECUHelper
    {
        private ExchangeStorageWriter _storageWriter;
        private RegisterMap _registerMap;
        private uint _fullRangeStart;
        private uint _fullRangeLength;
        private uint _partRangeStart;
        private uint _partRangeLength;
        private uint _extraRangeStart;
        private uint _extraRangeLength;

        /// <summary>
        /// The whole area runs from 0xA0000000 for 0x178000 bytes. The part register covers its
        /// first 0x8000 bytes in two ranges that lie in the file as in the whole image.
        /// </summary>
        public EcuSequenceHelper(ML2Mini.ECUHelper.ECUType ecuType) : base(ecuType)
        {
            _storageWriter = new ExchangeStorageWriter();
            _fullRangeStart = 0xA0000000u;
            _fullRangeLength = 0x00178000u;
            _partRangeStart = 0xA0000000u;
            _partRangeLength = 0x00004000u;
            _extraRangeStart = 0xA0004000u;
            _extraRangeLength = 0x00004000u;
        }

        /// <summary>
        /// Only index 1 is set; index 0 keeps the enum's default value, so the array always holds
        /// that default plus Write.
        /// </summary>
        public override ML2Mini.ECUHelper.ECUFunctions[] ecuFunctions
        {
            get
            {
                ML2Mini.ECUHelper.ECUFunctions[] functions = new ML2Mini.ECUHelper.ECUFunctions[2];
                functions[1] = ML2Mini.ECUHelper.ECUFunctions.Write;
                return functions;
            }
        }

        public override string GetProtocolData()
        {
            return ML2Mini.Properties.Resources.ME17_9_7RepairProtocol();
        }

        public override bool OnECUConnected(out string securityAccessError)
        {
            securityAccessError = null;
            if (api == null)
            {
                return false;
            }
            // The register map is built once, on the first connect, and reused on later connects
            // while this helper lives.
            if (_registerMap == null)
            {
                _registerMap = new RegisterMap();
                _registerMap.AddBlock(LocalizedStrings.GetString(64));
                _registerMap.AddRegister(LocalizedStrings.GetString(64), LocalizedStrings.GetString(64), LocalizedStrings.GetString(78), true, true, LocalizedStrings.GetString(92));
                // The full-range register covers the whole area in one fixed range with no extra
                // offset.
                _registerMap.DefineFixedRange(LocalizedStrings.GetString(64), LocalizedStrings.GetString(64), LocalizedStrings.GetString(104), _fullRangeStart, _fullRangeLength, 0u);
                _registerMap.AddRegister(LocalizedStrings.GetString(64), LocalizedStrings.GetString(116), LocalizedStrings.GetString(144), true, true, LocalizedStrings.GetString(170));
                _registerMap.DefineFixedRange(LocalizedStrings.GetString(64), LocalizedStrings.GetString(116), LocalizedStrings.GetString(194), _partRangeStart, _partRangeLength, 0u);
                // The part register carries two fixed ranges; this second one is given 16384 as
                // its last argument, where the other ranges pass zero.
                _registerMap.DefineFixedRange(LocalizedStrings.GetString(64), LocalizedStrings.GetString(116), LocalizedStrings.GetString(208), _extraRangeStart, _extraRangeLength, 16384u);
            }
            return true;
        }

        public override bool GenerateReadSequence(ref List<IExchangeStorage> storageArea, object options)
        {
            if (storageArea == null)
            {
                return false;
            }
            // Every block is flagged before the checklist is built, so the read dialog can offer
            // every register.
            _registerMap.ApplyBlockFlags(true, true);
            bool hasSecondColumn = false;
            uint[] secondColumn = null;
            string[] registerNames = _registerMap.CollectRegisterNames(ref hasSecondColumn, ref secondColumn);
            uint[] columnWidths;
            // The widths split the dialog into one full-width column, or 70 and 30 when a second
            // column of values exists.
            if (!hasSecondColumn)
            {
                columnWidths = new uint[1];
                columnWidths[0] = 100u;
            }
            else
            {
                columnWidths = new uint[2];
                columnWidths[0] = 70u;
                columnWidths[1] = 30u;
            }
            ScriptAPILib.CoScriptUtilities scriptUtilities = new ScriptAPILib.CoScriptUtilitiesClass();
            string selection = (string)scriptUtilities.ShowCheckList(LocalizedStrings.GetString(222), LocalizedStrings.GetString(268), columnWidths, registerNames, secondColumn, true, LocalizedStrings.GetString(348));
            // An empty or null selection counts as a cancel and returns true, so the caller sees
            // success with no storage object added.
            if (string.IsNullOrEmpty(selection))
            {
                return true;
            }
            // The checklist returns the chosen register names joined by '|'; only those are kept
            // in the map.
            _registerMap.FilterRegisters(selection.Split(new char[] { '|' }));
            // Reads are split into chunks of 4096 bytes.
            return BuildReadSequence(ref storageArea, _registerMap, (string)options, LocalizedStrings.GetString(64), 4096u);
        }

        private bool BuildReadSequence(ref List<IExchangeStorage> storageArea, RegisterMap device, string dataSource, string blockName, uint blockSize)
        {
            ExtentTable readStorageDefinition = null;
            List<ConfigRepository.Section> writeStorageDefinitions = null;
            device.GetRegisterInfo(blockName, dataSource, out readStorageDefinition, out writeStorageDefinitions);
            // Nothing selected to read or write yields success without adding a storage object.
            if (readStorageDefinition.Extents.Count <= 0 && writeStorageDefinitions.Count <= 0)
            {
                return true;
            }
            IExchangeStorage storageObject = new CarExchangeStorageLib.CoExchangeStorageClass();
            // The storage object joins the caller's list before any command is sent, so a failure
            // part way through leaves a partly filled object in the list.
            storageArea.Add(storageObject);
            if (!_storageWriter.SendExchangeData(storageObject, LocalizedStrings.GetString(354)))
            {
                return false;
            }
            if (readStorageDefinition.Extents.Count > 0)
            {
                if (!_storageWriter.SendExchangeData(storageObject, LocalizedStrings.GetString(414) + blockName + LocalizedStrings.GetString(450)))
                {
                    return false;
                }
                foreach (ExtentTable.Extent section in readStorageDefinition.Extents)
                {
                    uint offsetInStream = 0;
                    // Splits each extent into blockSize chunks; the last chunk takes the
                    // remainder. For a 10000-byte extent with 4096 blocks this sends 4096, 4096
                    // and 1808.
                    while (offsetInStream < section.Length)
                    {
                        uint address = section.Start + offsetInStream;
                        uint lengthToProcess = (section.Length - offsetInStream >= blockSize ? blockSize : section.Length - offsetInStream);
                        if (!_storageWriter.SendExchangeData(storageObject, string.Format(LocalizedStrings.GetString(476) + blockName + LocalizedStrings.GetString(508), address, lengthToProcess)))
                        {
                            return false;
                        }
                        offsetInStream += lengthToProcess;
                    }
                }
            }
            if (writeStorageDefinitions.Count > 0)
            {
                foreach (ConfigRepository.Section writeStorageDefinition in writeStorageDefinitions)
                {
                    string code = LocalizedStrings.GetString(598);
                    int i = 0;
                    // Each layout option gets its own index i, counting from zero within one
                    // section.
                    foreach (ConfigRepository.LayoutOption option in writeStorageDefinition.Options.Values)
                    {
                        code += string.Format(LocalizedStrings.GetString(976), new object[] { i, option.Left, option.Top, option.Width });
                        i++;
                    }
                    // One command per section combines the option list, the block header and the
                    // output path after the string replacement.
                    if (!_storageWriter.SendExchangeData(storageObject, code + string.Format(LocalizedStrings.GetString(414) + blockName + LocalizedStrings.GetString(1182), new object[0]) + writeStorageDefinition.OutputPath.Replace(LocalizedStrings.GetString(1512), LocalizedStrings.GetString(1518)) + LocalizedStrings.GetString(1526)))
                    {
                        return false;
                    }
                }
            }
            return _storageWriter.SendExchangeData(storageObject, LocalizedStrings.GetString(1580));
        }

        public override bool GenerateWriteSequence(ref List<IExchangeStorage> storageArea, byte[] data, object dataSource)
        {
            if (storageArea == null)
            {
                return false;
            }
            // The file size alone picks the target: it must equal either the full range length or
            // the part plus extra range lengths.
            long fileLength = new FileInfo((string)dataSource).Length;
            // All blocks are cleared first so that only the register chosen by file size is
            // offered.
            _registerMap.ApplyBlockFlags(false, false);
            // If _fullRangeLength equals _partRangeLength + _extraRangeLength, this first branch
            // always wins and the part register is never chosen.
            if (fileLength == _fullRangeLength)
            {
                _registerMap.SetEntryFlags(LocalizedStrings.GetString(64), true, true);
            }
            else if (fileLength == _partRangeLength + _extraRangeLength)
            {
                _registerMap.SetEntryFlags(LocalizedStrings.GetString(116), true, true);
            }
            else
            {
                // Any other size shows both accepted sizes and stops without building a sequence.
                MessageBox.Show(string.Format(LocalizedStrings.GetString(1664), _fullRangeLength, _partRangeLength + _extraRangeLength));
                return false;
            }
            bool hasSecondColumn = false;
            uint[] secondColumn = null;
            string[] registerNames = _registerMap.CollectRegisterNames(ref hasSecondColumn, ref secondColumn);
            uint[] columnWidths;
            if (!hasSecondColumn)
            {
                columnWidths = new uint[1];
                columnWidths[0] = 100u;
            }
            else
            {
                columnWidths = new uint[2];
                columnWidths[0] = 70u;
                columnWidths[1] = 30u;
            }
            ScriptAPILib.CoScriptUtilities scriptUtilities = new ScriptAPILib.CoScriptUtilitiesClass();
            string selection = (string)scriptUtilities.ShowCheckList(LocalizedStrings.GetString(1832), LocalizedStrings.GetString(1878), columnWidths, registerNames, secondColumn, true, LocalizedStrings.GetString(348));
            if (string.IsNullOrEmpty(selection))
            {
                return true;
            }
            _registerMap.FilterRegisters(selection.Split(new char[] { '|' }));
            // Erase runs in 32768-byte chunks and writes in 4096-byte chunks.
            return BuildWriteSequence(ref storageArea, _registerMap, (string)dataSource, LocalizedStrings.GetString(64), 32768u, 4096u);
        }

        private bool BuildWriteSequence(ref List<IExchangeStorage> storageArea, RegisterMap device, string dataSource, string blockName, uint eraseBlockSize, uint writeBlockSize)
        {
            ExtentTable writeStorageDefinition = null;
            List<ConfigRepository.Section> sectionDefinitions = null;
            device.GetRegisterInfo(blockName, dataSource, out writeStorageDefinition, out sectionDefinitions);
            if (writeStorageDefinition.Extents.Count <= 0 && sectionDefinitions.Count <= 0)
            {
                return true;
            }
            IExchangeStorage storageObject = new CarExchangeStorageLib.CoExchangeStorageClass();
            storageArea.Add(storageObject);
            if (!_storageWriter.SendExchangeData(storageObject, LocalizedStrings.GetString(354)))
            {
                return false;
            }
            // Section commands go out before any erase or write of the extents.
            if (sectionDefinitions.Count > 0)
            {
                if (!_storageWriter.SendExchangeData(storageObject, LocalizedStrings.GetString(414) + blockName + LocalizedStrings.GetString(450)))
                {
                    return false;
                }
                foreach (ConfigRepository.Section sectionDefinition in sectionDefinitions)
                {
                    foreach (ConfigRepository.LayoutOption option in sectionDefinition.Options.Values)
                    {
                        if (!_storageWriter.SendExchangeData(storageObject, string.Format(LocalizedStrings.GetString(414) + blockName + LocalizedStrings.GetString(1960), new object[] { sectionDefinition.SourcePath.Replace(LocalizedStrings.GetString(1512), LocalizedStrings.GetString(1518)), option.Width, option.Top, option.Left })))
                        {
                            return false;
                        }
                    }
                }
            }
            if (writeStorageDefinition.Extents.Count > 0)
            {
                foreach (ExtentTable.Extent section in writeStorageDefinition.Extents)
                {
                    // The extent at 0xA0000000 with length 0x00178000 is erased by a fixed command
                    // set instead of chunked erases, but it is still written in chunks below.
                    if (section.Start == 0xA0000000u && section.Length == 0x00178000u)
                    {
                        if (!SendSpecialEraseCommands(storageObject))
                        {
                            return false;
                        }
                    }
                    else if (eraseBlockSize > 0u)
                    {
                        uint eraseOffset = 0;
                        while (eraseOffset < section.Length)
                        {
                            uint eraseAddress = section.Start + eraseOffset;
                            // With 32768-byte blocks, an extent of 0x00010000 bytes is erased in
                            // two chunks of 0x8000.
                            uint eraseLength = (section.Length - eraseOffset >= eraseBlockSize ? eraseBlockSize : section.Length - eraseOffset);
                            if (!_storageWriter.SendExchangeData(storageObject, string.Format(LocalizedStrings.GetString(2300) + blockName + LocalizedStrings.GetString(508), eraseAddress, eraseLength)))
                            {
                                return false;
                            }
                            eraseOffset += eraseLength;
                        }
                    }
                    // Each extent is written only after its erase, so the order within the loop
                    // must stay the same.
                    uint writeOffset = 0;
                    while (writeOffset < section.Length)
                    {
                        uint writeAddress = section.Start + writeOffset;
                        uint writeLength = (section.Length - writeOffset >= writeBlockSize ? writeBlockSize : section.Length - writeOffset);
                        if (!_storageWriter.SendExchangeData(storageObject, string.Format(LocalizedStrings.GetString(2334) + blockName + LocalizedStrings.GetString(508), writeAddress, writeLength)))
                        {
                            return false;
                        }
                        writeOffset += writeLength;
                    }
                }
            }
            return _storageWriter.SendExchangeData(storageObject, LocalizedStrings.GetString(1580));
        }

        /// <summary>
        /// Sends five fixed commands in a set order; the first failure stops the sequence and
        /// returns false.
        /// </summary>
        private bool SendSpecialEraseCommands(IExchangeStorage storageObject)
        {
            if (!_storageWriter.SendExchangeData(storageObject, LocalizedStrings.GetString(20566)))
            {
                return false;
            }
            if (!_storageWriter.SendExchangeData(storageObject, LocalizedStrings.GetString(2644)))
            {
                return false;
            }
            if (!_storageWriter.SendExchangeData(storageObject, LocalizedStrings.GetString(2782)))
            {
                return false;
            }
            if (!_storageWriter.SendExchangeData(storageObject, LocalizedStrings.GetString(20704)))
            {
                return false;
            }
            return _storageWriter.SendExchangeData(storageObject, LocalizedStrings.GetString(20842));
        }
    }
}
