/*
 * Builds exchange storages that hold a queued sequence of memory-write requests for a named
 * register block. BuildWriteStorage looks up the block's extents and layout sections and opens a
 * new storage. It sends header text, then splits every extent into address-prefixed requests of at
 * most maxChunk bytes and tags each request with a script event. One block name gets extra
 * handling: the block data is written first through WriteMemoryBlocks, a loader command runs for
 * each extent, and request addresses are shifted by 0xFFB000. Instance fields supply the base
 * address, block data and size limits that these steps read.
 */
using System;
using System.Collections.Generic;

using CarExchangeStorageLib;

using Caching;
using DeviceRegisters;
using ExchangeStorageClient;
using ExtentManagement;
using Kwp2000Exchange;

namespace EcuStorage
{
    internal partial class BlockWriter : ML2Mini.ECUHelper
    {
        #region API Resources
        /// <summary>
        /// These writers append text entries and KWP2000 requests to a storage. Every step of
        /// BuildWriteStorage and the helpers goes through one of them, so both must be assigned
        /// before any write method runs.
        /// </summary>
        ExchangeStorageWriter exchst_imp_write;
        Kwp2000ExchangeWriter exchst_imp_kwp;

        object protocol;
        #endregion

        #region EXCH STRUCT
        uint exchst_Cmdr0;
        uint exchst_Cmdr1;
        uint exchst_scripteventdata;
        /// <summary>
        /// exchst_countofrw and exchst_countofrw_size cap the length written for the extent whose
        /// start equals exchst_scripteventdata; see BuildWriteStorage.
        /// </summary>
        uint exchst_countofrw_size;
        uint exchst_countofrw;
        uint exchst_Cmdr2;
        uint exchst_Cmdr3;
        uint exchst_gfx;
        #endregion

        object script;
        uint exchst_rwbs;
        object scrhost;
        /// <summary>
        /// Start address and bytes that WriteMemoryBlocks writes before the extents of the
        /// specially handled block.
        /// </summary>
        uint exchst_baseaddress;
        byte[] exchst_blockdata;

        public override string GetProtocolData()
        {
            return ML2Mini.Properties.Resources.DelphiProtocol();
        }

        public override ECUFunctions[] ecuFunctions
        {
            get
            {
                var functions = new ECUFunctions[2];
                functions[0] = ECUFunctions.Write;
                return functions;
            }
        }

        /// <summary>
        /// Returns true when the block has nothing to write or every send succeeds, and false as
        /// soon as any send or request fails. The new storage is added to storages before anything
        /// is sent, so after a failure the list still holds the partly built storage.
        /// </summary>
        bool BuildWriteStorage(ref List<IExchangeStorage> storages,
            RegisterMap registerMap,
            string registerName, string blockName,
            uint maxChunk)
        {
            ExtentTable extentTable = null;
            List<ConfigRepository.Section> sections = null;
            registerMap.GetRegisterInfo(blockName, registerName, out extentTable, out sections);

            // When both are empty, no storage is created and the list is left unchanged.
            if (extentTable.Extents.Count <= 0 && sections.Count <= 0)
                return true;

            IExchangeStorage storage = new CoExchangeStorageClass();
            storages.Add(storage);

            if (!exchst_imp_write.SendExchangeData(storage, StringTable.LocalizedStrings.GetString(354)))
                return false;

            if (extentTable.Extents.Count > 0)
            {
                if (!exchst_imp_write.SendExchangeData(storage,
                        StringTable.LocalizedStrings.GetString(414) + blockName + StringTable.LocalizedStrings.GetString(450)))
                    return false;

                // For this one block name, the whole exchst_blockdata buffer is written from
                // exchst_baseaddress in pieces of up to 240 bytes. This happens once per call,
                // before any extent is processed.
                if (blockName == StringTable.LocalizedStrings.GetString(5058))
                    if (!WriteMemoryBlocks(storage, exchst_baseaddress, exchst_blockdata, 240))
                        return false;

                foreach (ExtentTable.Extent extent in extentTable.Extents)
                {
                    if (!exchst_imp_write.SendExchangeData(storage,
                            StringTable.LocalizedStrings.GetString(7654) + blockName +
                            StringTable.LocalizedStrings.GetString(7716) +
                            String.Format(StringTable.LocalizedStrings.GetString(6236), extent.Start, extent.Length) +
                            StringTable.LocalizedStrings.GetString(7790) +
                            String.Format(StringTable.LocalizedStrings.GetString(6494), extent.Start, extent.Length - 1) +
                            StringTable.LocalizedStrings.GetString(6624)))
                        return false;

                    if (blockName == StringTable.LocalizedStrings.GetString(5058))
                        if (!RunLoaderCommand(storage, exchst_baseaddress, 225, extent.Start, extent.Length, 0, 0, 0, 0))
                            return false;

                    uint length = extent.Length;

                    // Example: with exchst_countofrw at 500 and exchst_countofrw_size at 256, the
                    // extent starting at exchst_scripteventdata is written as 256 bytes, whatever
                    // its own length.
                    if (extent.Start == exchst_scripteventdata)
                        if (exchst_countofrw > exchst_countofrw_size)
                            length = exchst_countofrw_size;

                    uint offset = 0;
                    // Chunks are cut at maxChunk. A length of 300 with maxChunk 128 gives requests
                    // of 128, 128 and 44 bytes at offsets 0, 128 and 256.
                    while (offset < length)
                    {
                        uint address = extent.Start + offset;

                        uint chunk = length - offset;

                        if (chunk >= maxChunk)
                            chunk = maxChunk;

                        uint requestAddress = address;

                        // Only the request address is shifted; the script event below still
                        // reports the unshifted address. For example, 0x100 is requested as
                        // 0xFFB100 but logged as 0x100.
                        if (blockName == StringTable.LocalizedStrings.GetString(5058))
                            requestAddress += 0xFFB000u;

                        // The request carries the low 24 address bits, high byte first, followed
                        // by the chunk length as one byte, so 0x012345 becomes 01 23 45.
                        if (!exchst_imp_kwp.WriteToStorage(storage, 0x23,
                            new byte[] {
                                (byte)((requestAddress >> 16) & 0xFF), (byte)((requestAddress >> 8) & 0xFF), (byte)(requestAddress & 0xFF), (byte)chunk },
                            new byte[0], true))
                            return false;

                        // Relies on WriteToStorage having appended its request as the storage's
                        // last item, so the script event attaches to the request just queued.
                        var item = (IScriptableExchangeData)storage.get_Items(storage.count - 1);
                        item.SetScriptEventByName(StringTable.LocalizedStrings.GetString(7984),
                            StringTable.LocalizedStrings.GetString(414) + blockName +
                            StringTable.LocalizedStrings.GetString(8018) +
                            String.Format(StringTable.LocalizedStrings.GetString(5762), address) +
                            StringTable.LocalizedStrings.GetString(8048) +
                            String.Format(StringTable.LocalizedStrings.GetString(5762), chunk) +
                            StringTable.LocalizedStrings.GetString(8118));

                        offset += chunk;
                    }
                }
            }

            if (sections.Count > 0)
            {
                foreach (ConfigRepository.Section section in sections)
                {
                    string layout = StringTable.LocalizedStrings.GetString(598);
                    int index = 0;
                    // Each layout option adds one formatted entry, with a running index starting
                    // at 0, in the order the Values collection enumerates.
                    foreach (ConfigRepository.LayoutOption option in section.Options.Values)
                    {
                        layout += String.Format(StringTable.LocalizedStrings.GetString(5134), index,
                            option.Left,
                            option.Top,
                            option.Width
                            );
                        index++;
                    }

                    if (!exchst_imp_write.SendExchangeData(storage,
                            layout +
                            String.Format(StringTable.LocalizedStrings.GetString(414) + blockName + StringTable.LocalizedStrings.GetString(1182)) +
                            section.OutputPath.Replace(StringTable.LocalizedStrings.GetString(1512), StringTable.LocalizedStrings.GetString(1518)) +
                            StringTable.LocalizedStrings.GetString(1526)))
                    {
                        return false;
                    }
                }
            }

            // The result of sending the closing entry decides the final return value.
            if (exchst_imp_write.SendExchangeData(storage, StringTable.LocalizedStrings.GetString(1580)))
                return true;

            return false;
        }

        /// <summary>
        /// Writes the whole buffer as consecutive requests of at most maxBlockLength bytes, each
        /// prefixed with a 3-byte address and a length byte. A 500-byte buffer with limit 240
        /// yields pieces of 240, 240 and 20 bytes at address, address+240 and address+480. An empty
        /// buffer sends nothing and returns true, and the first failed request stops the loop.
        /// </summary>
        bool WriteMemoryBlocks(IExchangeStorage storage, uint address, byte[] buffer, byte maxBlockLength)
        {
            uint offset = 0;

            while (offset < buffer.Length)
            {
                var addr = address + offset;
                long remaining = buffer.Length - offset;
                var length = remaining > maxBlockLength ? maxBlockLength : (byte)remaining;

                var data = new byte[4 + length];

                data[0] = (byte)((addr >> 16) & 0xFF);
                data[1] = (byte)((addr >> 8) & 0xFF);
                data[2] = (byte)((addr >> 0) & 0xFF);
                data[3] = (byte)length;

                Array.Copy(buffer, offset, data, 4L, length);

                if (!exchst_imp_kwp.WriteToStorage(storage, 0x3D, data, new byte[0], false))
                    return false;

                offset += length;
            }

            return true;
        }

        private bool StartRoutineAtAddress(IExchangeStorage storage, uint address)
        {
            // Packs the low 24 bits of address, high byte first, and queues them with service byte
            // 0x38. Returns whether the queuing succeeded.
            byte[] request = new byte[3];
            request[0] = (byte)((address >> 16) & 0xFF);
            request[1] = (byte)((address >> 8) & 0xFF);
            request[2] = (byte)((address >> 0) & 0xFF);
            if (!exchst_imp_kwp.WriteToStorage(storage, 0x38, request, new byte[0], false))
                return false;
            return true;
        }

        /// <summary>
        /// Computes a bitwise CRC-32 over data, using the reflected polynomial 0xEDB88320 and start
        /// value 0xFFFFFFFF. The register is returned without a final inversion, so the result is
        /// the complement of the usual CRC-32 value. An empty array returns 0xFFFFFFFF.
        /// </summary>
        uint ComputeCrc32(byte[] data)
        {
            uint crc = uint.MaxValue;
            for (int s = 0; s < data.Length; s++)
            {
                crc ^= data[s];
                for (int i = 0; i < 8; i++)
                {
                    // If the low bit is set, shift right and fold in the polynomial; otherwise
                    // only shift.
                    if ((crc & 1) == 1)
                    {
                        crc >>= 1;
                        crc ^= 0xEDB88320;
                    }
                    else
                        crc >>= 1;
                }
            }
            return crc;
        }
    }
}
