using System;
using System.Collections.Generic;
using System.IO;
using System.Windows.Forms;

using CarExchangeStorageLib;

using Caching;
using DeviceRegisters;
using ExchangeStorageClient;
using ExtentManagement;
using Kwp2000Exchange;

namespace EcuStorage
{
    internal partial class BlockWriter
    {
        RegisterMap registerMap;

        /// <summary>
        /// The flash starts at 0 (0x80000 bytes on the MR140, 0x100000 on the HV240); the 0x800
        /// bytes of the second block are read through the loader, which runs at 0xFF9000 and
        /// answers the routines 0xE1 (copy a range to its buffer), 0xE2 (erase a range) and 0xE3
        /// (check a range's CRC). The loader's own bytes are not part of this source.
        /// </summary>
        public BlockWriter(ECUType ecuType) : base(ecuType)
        {
            exchst_imp_write = new ExchangeStorageWriter();
            exchst_imp_kwp = new Kwp2000ExchangeWriter(KWP2000Packet_PacketType.KWP2000_PacketType_PhysicalAddressing);

            exchst_Cmdr1 = 0xE2;
            exchst_Cmdr2 = 0xE3;
            exchst_scripteventdata = 0;
            exchst_countofrw_size = 0x800;
            exchst_countofrw = 0x800;
            exchst_rwbs = 240;
            exchst_baseaddress = 0xFF9000;
            exchst_blockdata = new byte[0];
        }

        uint FlashSize
        {
            get
            {
                if (ecuType == ECUType.Delphi_HV240 || ecuType == ECUType.Delphi_HV240_Repair)
                    return 0x100000;
                return 0x80000;
            }
        }

        /// <summary>
        /// The flash block with its register, and the second block with its register, whose bytes
        /// follow the flash in the file. Built once, on the first connect.
        /// </summary>
        public override bool OnECUConnected(out string message)
        {
            if (!base.OnECUConnected(out message))
                return false;

            if (registerMap == null)
            {
                registerMap = new RegisterMap();
                registerMap.AddBlock(StringTable.LocalizedStrings.GetString(64));
                registerMap.AddRegister(StringTable.LocalizedStrings.GetString(64), StringTable.LocalizedStrings.GetString(64), StringTable.LocalizedStrings.GetString(78), true, true, StringTable.LocalizedStrings.GetString(92));
                registerMap.DefineFixedRange(StringTable.LocalizedStrings.GetString(64), StringTable.LocalizedStrings.GetString(64), StringTable.LocalizedStrings.GetString(104), 0, FlashSize, 0);
                registerMap.AddBlock(StringTable.LocalizedStrings.GetString(5058));
                registerMap.AddRegister(StringTable.LocalizedStrings.GetString(5058), StringTable.LocalizedStrings.GetString(5076), StringTable.LocalizedStrings.GetString(5076), true, true, null);
                registerMap.DefineFixedRange(StringTable.LocalizedStrings.GetString(5058), StringTable.LocalizedStrings.GetString(5076), StringTable.LocalizedStrings.GetString(104), 0, exchst_countofrw_size, FlashSize);
            }
            return true;
        }

        /// <summary>
        /// Offers every register, then reads the chosen ones of both blocks in chunks of
        /// exchst_rwbs bytes. A cancelled checklist reads nothing and counts as success.
        /// </summary>
        public override bool GenerateReadSequence(ref List<IExchangeStorage> storages, object fileName)
        {
            if (storages == null)
                return false;

            registerMap.ApplyBlockFlags(true, true);
            string selection = ShowRegisterChecklist(StringTable.LocalizedStrings.GetString(222), StringTable.LocalizedStrings.GetString(268));
            if (String.IsNullOrEmpty(selection))
                return true;
            registerMap.FilterRegisters(selection.Split(new char[] { '|' }));

            if (!BuildWriteStorage(ref storages, registerMap, (string)fileName, StringTable.LocalizedStrings.GetString(64), exchst_rwbs))
                return false;
            return BuildWriteStorage(ref storages, registerMap, (string)fileName, StringTable.LocalizedStrings.GetString(5058), exchst_rwbs);
        }

        /// <summary>
        /// Only a file of the flash's size is taken. After the checklist the loader is uploaded
        /// and started; then each chosen range is erased, written with WriteMemoryByAddress and
        /// checked against the CRC of its bytes.
        /// </summary>
        public override bool GenerateWriteSequence(ref List<IExchangeStorage> storages, byte[] data, object fileName)
        {
            if (storages == null)
                return false;

            long fileLength = new FileInfo((string)fileName).Length;
            uint flashLength = registerMap.GetFreeRangeLength(StringTable.LocalizedStrings.GetString(64));
            if (fileLength != flashLength)
            {
                MessageBox.Show(String.Format(StringTable.LocalizedStrings.GetString(1664), flashLength, fileLength));
                return false;
            }

            registerMap.ApplyBlockFlags(false, false);
            registerMap.SetEntryFlags(StringTable.LocalizedStrings.GetString(64), true, true);
            string selection = ShowRegisterChecklist(StringTable.LocalizedStrings.GetString(1832), StringTable.LocalizedStrings.GetString(1878));
            if (String.IsNullOrEmpty(selection))
                return true;
            registerMap.FilterRegisters(selection.Split(new char[] { '|' }));

            ExtentTable extentTable = null;
            List<ConfigRepository.Section> sections = null;
            registerMap.GetRegisterInfo(StringTable.LocalizedStrings.GetString(64), (string)fileName, out extentTable, out sections);
            if (extentTable.Extents.Count <= 0)
                return true;

            IExchangeStorage storage = new CoExchangeStorageClass();
            storages.Add(storage);

            if (!exchst_imp_write.SendExchangeData(storage, StringTable.LocalizedStrings.GetString(354)))
                return false;
            if (!WriteMemoryBlocks(storage, exchst_baseaddress, exchst_blockdata, 240))
                return false;
            if (!StartRoutineAtAddress(storage, exchst_baseaddress))
                return false;

            foreach (ExtentTable.Extent extent in extentTable.Extents)
            {
                // The range's bytes lie in the file at its label.
                byte[] block = new byte[extent.Length];
                Array.Copy(data, extent.Label, block, 0L, extent.Length);

                if (!RunLoaderCommand(storage, exchst_baseaddress, (byte)exchst_Cmdr1, extent.Start, extent.Length, 0, 0, 0, 0))
                    return false;
                if (!WriteMemoryBlocks(storage, extent.Start, block, (byte)exchst_rwbs))
                    return false;

                uint crc = ComputeCrc32(block);
                if (!RunLoaderCommand(storage, exchst_baseaddress, (byte)exchst_Cmdr2, extent.Start, extent.Length,
                        GetByte(crc, 3), GetByte(crc, 2), GetByte(crc, 1), GetByte(crc, 0)))
                    return false;
            }

            return exchst_imp_write.SendExchangeData(storage, StringTable.LocalizedStrings.GetString(1580));
        }

        /// <summary>The checklist of the shown registers, preset with their checked states.</summary>
        string ShowRegisterChecklist(string title, string prompt)
        {
            bool twoColumns = false;
            uint[] states = null;
            string[] names = registerMap.CollectRegisterNames(ref twoColumns, ref states);
            uint[] columnWidths = twoColumns ? new uint[] { 70, 30 } : new uint[] { 100 };
            ScriptAPILib.IScriptUtilities utilities = new ScriptAPILib.CoScriptUtilitiesClass();
            return (string)utilities.ShowCheckList(title, prompt, columnWidths, names, states, true, StringTable.LocalizedStrings.GetString(348));
        }

        /// <summary>
        /// KWP2000 StartRoutineByAddress (0x38) of the loader at baseAddress: the 3-byte big-endian
        /// base, the loader's command, the range's 3-byte address and 3-byte length, then four
        /// parameter bytes.
        /// </summary>
        bool RunLoaderCommand(IExchangeStorage storage, uint baseAddress, byte command, uint address, uint length, byte p0, byte p1, byte p2, byte p3)
        {
            byte[] request = new byte[] {
                GetByte(baseAddress, 2), GetByte(baseAddress, 1), GetByte(baseAddress, 0),
                command,
                GetByte(address, 2), GetByte(address, 1), GetByte(address, 0),
                GetByte(length, 2), GetByte(length, 1), GetByte(length, 0),
                p0, p1, p2, p3 };
            return exchst_imp_kwp.WriteToStorage(storage, 0x38, request, new byte[0], false);
        }
    }
}
