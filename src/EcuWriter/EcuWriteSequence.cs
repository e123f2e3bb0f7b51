/*
 * Builds, but does not send, the request lists that rewrite flash regions of the target unit.
 * GenerateWriteSequence picks one of four block plans by ecuType, and each plan calls
 * WriteFlashBlock once per region. WriteFlashBlock appends to an IExchangeStorage, in this order,
 * an erase routine, a chunked download and an optional checksum routine. CreateExchangeData builds
 * every exchange as a physically addressed KWP2000 request with its expected positive response,
 * and timeouts are attached as script events on scriptable items. Defining TRACE keeps the
 * Trace.WriteLine call for rejected address ranges compiled in.
 */
#define TRACE

using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Text;
using CarExchangeStorageLib;

namespace EcuWriter
{
    internal partial class EcuWriteSequence : ML2Mini.ECUHelper
    {
        public EcuWriteSequence(ML2Mini.ECUHelper.ECUType ecuType) : base(ecuType)
        {
        }

        #region ECUHelper Members

        /// <summary>
        /// Write is the only function advertised, and a new array is returned on each read.
        /// </summary>
        public override ML2Mini.ECUHelper.ECUFunctions[] ecuFunctions
        {
            get { return new ML2Mini.ECUHelper.ECUFunctions[] { ML2Mini.ECUHelper.ECUFunctions.Write }; }
        }

        public override String GetProtocolData()
        {
            return ML2Mini.Properties.Resources.ME17_9_7Protocol;
        }

        public override bool GenerateWriteSequence(ref List<IExchangeStorage> exchangeStorageCopies,
                                                   byte[] initialProgBlock,
                                                   object coSequenceExecutor)
        {
            // A null list is rejected before any plan runs. An ecuType with no matching case also
            // returns false and leaves the list untouched.
            if (exchangeStorageCopies == null) return false;

            bool ret = false;

            switch (this.ecuType)
            {
                // Go by the case labels, not the method names: the ME_E3 type runs
                // UAZ_M_MEEcuWriteSequence, and the M_ME_E4 type runs UAZ_MEEEcuWriteSequence.
                case ML2Mini.ECUHelper.ECUType.ME17_9_7_VAZ:
                    ret = VAZEcuWriteSequence(ref exchangeStorageCopies, initialProgBlock);
                    break;
                case ML2Mini.ECUHelper.ECUType.ME17_9_7_UAZ_ME_E3:
                    ret = UAZ_M_MEEcuWriteSequence(ref exchangeStorageCopies, initialProgBlock);
                    break;
                case ML2Mini.ECUHelper.ECUType.ME17_9_7_UAZ_M_E3:
                    ret = UAZ_M_EEcuWriteSequence(ref exchangeStorageCopies, initialProgBlock);
                    break;
                case ML2Mini.ECUHelper.ECUType.ME17_9_7_UAZ_M_ME_E4:
                    ret = UAZ_MEEEcuWriteSequence(ref exchangeStorageCopies, initialProgBlock);
                    break;
            }

            return ret;
        }

        private bool VAZEcuWriteSequence(ref List<IExchangeStorage> exchangeStorageCopies,
                                         byte[] initialProgBlock)
        {
            IExchangeStorage exchangeStorageCopy = null;
            // A new storage is appended, but index 0 is used, so every block of this plan goes
            // into the first storage of the list. That storage is the new one only when the list
            // starts empty.
            exchangeStorageCopies.Add(new CoExchangeStorageClass());
            exchangeStorageCopy = exchangeStorageCopies[0];

            // Three regions, in this order: 0x0000–0x7FFF, 0x40000–0xFFFFF and 0x20000–0x3FFFF
            // above 0xA0000000. In each call the buffer offset equals the address minus
            // 0xA0000000. Verify is on and the timeout override is off, so the verify routine
            // start carries no timeout.
            if (!WriteFlashBlock(exchangeStorageCopy, initialProgBlock, 0xA0000000, 0xA0007FFF, 0xA0007FFF, initialProgBlock,
                                 0x00000000, 0xF0, true, false, 15000.0, 15000.0))
                return false;

            if (!WriteFlashBlock(exchangeStorageCopy, initialProgBlock, 0xA0040000, 0xA00FFFFF, 0xA00FFFFF, initialProgBlock,
                                 0x00040000, 0xF0, true, false, 15000.0, 15000.0))
                return false;

            if (!WriteFlashBlock(exchangeStorageCopy, initialProgBlock, 0xA0020000, 0xA003FFFF, 0xA003FFFF, initialProgBlock,
                                 0x00020000, 0xF0, true, false, 15000.0, 15000.0))
                return false;

            return true;
        }

        private bool UAZ_M_MEEcuWriteSequence(ref List<IExchangeStorage> exchangeStorageCopies,
                                              byte[] initialProgBlock)
        {
            IExchangeStorage exchangeStorageCopy = null;
            exchangeStorageCopies.Add(new CoExchangeStorageClass());
            exchangeStorageCopy = exchangeStorageCopies[0];

            // This region is erased up to 0xA0013FFF but written and verified only up to
            // 0xA0012FFF, so its last 0x1000 bytes are left erased. The override is on in all four
            // calls, so each verify start gets the 15000.0 timeout.
            if (!WriteFlashBlock(exchangeStorageCopy, initialProgBlock, 0xA0008000, 0xA0013FFF, 0xA0012FFF, initialProgBlock,
                                 0x00008000, 0xF0, true, true, 15000.0, 15000.0))
                return false;

            if (!WriteFlashBlock(exchangeStorageCopy, initialProgBlock, 0xA0040000, 0xA00FFFFF, 0xA00FFFFF, initialProgBlock,
                                 0x00040000, 0xF0, true, true, 15000.0, 15000.0))
                return false;

            if (!WriteFlashBlock(exchangeStorageCopy, initialProgBlock, 0xA0000000, 0xA0007FFF, 0xA0007FFF, initialProgBlock,
                                 0x00000000, 0xF0, true, true, 15000.0, 15000.0))
                return false;

            if (!WriteFlashBlock(exchangeStorageCopy, initialProgBlock, 0xA0020000, 0xA003FFFF, 0xA003FFFF, initialProgBlock,
                                 0x00020000, 0xF0, true, true, 15000.0, 15000.0))
                return false;

            return true;
        }

        private bool UAZ_M_EEcuWriteSequence(ref List<IExchangeStorage> exchangeStorageCopies,
                                             byte[] initialProgBlock)
        {
            IExchangeStorage exchangeStorageCopy = null;
            exchangeStorageCopies.Add(new CoExchangeStorageClass());
            exchangeStorageCopy = exchangeStorageCopies[0];

            // Same regions, order and flags as the VAZ plan.
            if (!WriteFlashBlock(exchangeStorageCopy, initialProgBlock, 0xA0000000, 0xA0007FFF, 0xA0007FFF, initialProgBlock,
                                 0x00000000, 0xF0, true, false, 15000.0, 15000.0))
                return false;

            if (!WriteFlashBlock(exchangeStorageCopy, initialProgBlock, 0xA0040000, 0xA00FFFFF, 0xA00FFFFF, initialProgBlock,
                                 0x00040000, 0xF0, true, false, 15000.0, 15000.0))
                return false;

            if (!WriteFlashBlock(exchangeStorageCopy, initialProgBlock, 0xA0020000, 0xA003FFFF, 0xA003FFFF, initialProgBlock,
                                 0x00020000, 0xF0, true, false, 15000.0, 15000.0))
                return false;

            return true;
        }

        private bool UAZ_MEEEcuWriteSequence(ref List<IExchangeStorage> exchangeStorageCopies,
                                             byte[] initialProgBlock)
        {
            // Each region gets its own newly appended storage. These are indexes 0 to 3 only when
            // the list starts empty. The override is off here, so VerifyFlashBlock never reads the
            // 3000.0 verify timeout.
            exchangeStorageCopies.Add(new CoExchangeStorageClass());

            if (!WriteFlashBlock(exchangeStorageCopies[0], initialProgBlock, 0xA0008000, 0xA0013FFF, 0xA0013FFF, initialProgBlock,
                                 0x00008000, 0xF0, true, false, 15000.0, 3000.0))
                return false;

            exchangeStorageCopies.Add(new CoExchangeStorageClass());

            if (!WriteFlashBlock(exchangeStorageCopies[1], initialProgBlock, 0xA0000000, 0xA0007FFF, 0xA0007FFF, initialProgBlock,
                                 0x00000000, 0xF0, true, false, 15000.0, 3000.0))
                return false;

            exchangeStorageCopies.Add(new CoExchangeStorageClass());

            if (!WriteFlashBlock(exchangeStorageCopies[2], initialProgBlock, 0xA0040000, 0xA00FFFFF, 0xA00FFFFF, initialProgBlock,
                                 0x00040000, 0xF0, true, false, 15000.0, 3000.0))
                return false;

            exchangeStorageCopies.Add(new CoExchangeStorageClass());

            if (!WriteFlashBlock(exchangeStorageCopies[3], initialProgBlock, 0xA0020000, 0xA003FFFF, 0xA003FFFF, initialProgBlock,
                                 0x00020000, 0xF0, true, false, 15000.0, 3000.0))
                return false;

            return true;
        }

        #endregion /* ECUHelper Members */

        #region Low-level CarAPI communications

        private bool WriteFlashBlock(IExchangeStorage exchangeStorageCopy,
            byte[] dataBuffer,
            UInt32 addr_start, UInt32 addr_erase_end, /* Start and end of the erased area */
            UInt32 addr_write_end,
            byte[] initialProgBlock, UInt32 BufferOffset, /* Buffer and it's offset */
            UInt32 MaxBlockLength, /* Maximum number of bytes per transfer */
            Boolean VerifyAfterWrite, Boolean OverrideKWP2000ExecTimeout,
            double EraseTimeout, double VerifyTimeout)
        {
            // Erasing uses addr_erase_end, which can lie past addr_write_end.
            if (!EraseFlash(exchangeStorageCopy, addr_start, addr_erase_end, EraseTimeout))
                return false;

            // A failure at any step returns false, and the items already appended stay in the
            // storage.
            if (!DownloadData(exchangeStorageCopy, addr_start, addr_write_end, dataBuffer, BufferOffset, MaxBlockLength))
                return false;

            if (VerifyAfterWrite)
            {
                // Verify covers the same range and buffer slice as the download, so the checksum
                // is taken over exactly the bytes sent.
                if (!VerifyFlashBlock(exchangeStorageCopy, addr_start, addr_write_end, dataBuffer, BufferOffset,
                                      OverrideKWP2000ExecTimeout, VerifyTimeout))
                    return false;
            }

            return true;
        }

        private bool EraseFlash(IExchangeStorage exchangeStorageCopy,
            UInt32 addr_start, UInt32 addr_end, double ExecutionTimeout)
        {
            // The range is checked before anything is appended, so an invalid range adds no items.
            if (!IsAddressRangeValid(addr_start, addr_end))
                return false;

            // StartRoutineByLocalIdentifier: erase the range
            if (!AddExchange(exchangeStorageCopy, 0x31,
                             new byte[] { 0x02,
                                          GetByte(addr_start, 2),
                                          GetByte(addr_start, 1),
                                          GetByte(addr_start, 0),
                                          GetByte(addr_end, 2),
                                          GetByte(addr_end, 1),
                                          GetByte(addr_end, 0) },
                             new byte[] { 0x02 }, true))
                return false;

            // The cast relies on AddExchange with true having just appended a scriptable item as
            // the last entry. It must come straight after that call.
            IScriptableExchangeData scriptableExchangeData =
                (IScriptableExchangeData)exchangeStorageCopy.get_Items(exchangeStorageCopy.count - 1);
            // The timeout text is a string-table prefix, then the timeout, then a suffix. For
            // example, 15000.0 is formatted by the double's ToString as "15000" between the two.
            scriptableExchangeData.SetScriptEventByName(StringTable.LocalizedStrings.GetString(4598),
                string.Concat(StringTable.LocalizedStrings.GetString(4626), ExecutionTimeout,
                              StringTable.LocalizedStrings.GetString(4720)));
            scriptableExchangeData.SetScriptEventByName(StringTable.LocalizedStrings.GetString(7984),
                                                        StringTable.LocalizedStrings.GetString(9730));

            // RequestRoutineResultsByLocalIdentifier
            if (!AddExchange(exchangeStorageCopy, 0x33, new byte[] { 0x02 }, new byte[] { 0x02 }, true))
                return false;

            scriptableExchangeData =
                (IScriptableExchangeData)exchangeStorageCopy.get_Items(exchangeStorageCopy.count - 1);
            scriptableExchangeData.SetScriptEventByName(StringTable.LocalizedStrings.GetString(4726),
                                                        StringTable.LocalizedStrings.GetString(9764));

            return true;
        }

        /// <summary>
        /// Adds two exchanges: routine start 0x31 with local id 0x01, the start and end addresses
        /// and the CRC-32 of the written bytes, then routine results 0x33. With the override flag
        /// the routine is scriptable and carries the verify timeout as its execution timeout.
        /// </summary>
        private bool VerifyFlashBlock(IExchangeStorage exchangeStorageCopy,
            UInt32 addr_start, UInt32 addr_end,
            byte[] dataBuffer, UInt32 BufferOffset,
            Boolean OverrideKWP2000ExecTimeout, double VerifyTimeout)
        {
            // Only the low three bytes of each address are sent below. The range check guarantees
            // that the top byte is 0xA0.
            if (!IsAddressRangeValid(addr_start, addr_end))
                return false;

            // The CRC spans addr_end - addr_start + 1 bytes from BufferOffset. For example,
            // 0xA0020000..0xA003FFFF gives 0x20000 bytes starting at offset 0x20000.
            UInt32 checksum = EcuProtocol4.EcuWriteProtocol.ComputeCrc32(dataBuffer, BufferOffset, addr_end - addr_start + 1);

            // StartRoutineByLocalIdentifier: checksum of the range
            if (!AddExchange(exchangeStorageCopy, 0x31,
                             new byte[] { 0x01,
                                          GetByte(addr_start, 2),
                                          GetByte(addr_start, 1),
                                          GetByte(addr_start, 0),
                                          GetByte(addr_end, 2),
                                          GetByte(addr_end, 1),
                                          GetByte(addr_end, 0),
                                          GetByte(checksum, 3),
                                          GetByte(checksum, 2),
                                          GetByte(checksum, 1),
                                          GetByte(checksum, 0) },
                             new byte[] { 0x01 }, OverrideKWP2000ExecTimeout))
                return false;

            IScriptableExchangeData scriptableExchangeData;
            // The item is scriptable only when the flag was passed to AddExchange. Without it, the
            // last item is a plain exchange, so the cast must stay inside this guard.
            if (OverrideKWP2000ExecTimeout)
            {
                scriptableExchangeData =
                    (IScriptableExchangeData)exchangeStorageCopy.get_Items(exchangeStorageCopy.count - 1);
                scriptableExchangeData.SetScriptEventByName(StringTable.LocalizedStrings.GetString(4598),
                    string.Concat(StringTable.LocalizedStrings.GetString(4626), VerifyTimeout,
                                  StringTable.LocalizedStrings.GetString(4720)));
            }

            // RequestRoutineResultsByLocalIdentifier
            if (!AddExchange(exchangeStorageCopy, 0x33, new byte[] { 0x01 }, new byte[] { 0x01 }, true))
                return false;

            // The results exchange is always added as scriptable, so this cast is unconditional.
            scriptableExchangeData =
                (IScriptableExchangeData)exchangeStorageCopy.get_Items(exchangeStorageCopy.count - 1);
            scriptableExchangeData.SetScriptEventByName(StringTable.LocalizedStrings.GetString(4726),
                                                        StringTable.LocalizedStrings.GetString(9764));

            return true;
        }

        private bool DownloadData(IExchangeStorage exchangeStorageCopy,
            UInt32 addr_start, UInt32 addr_end,
            byte[] dataBuffer, UInt32 BufferOffset,
            UInt32 MaxBlockLength)
        {
            // The end address is inclusive. For example, 0xA0000000..0xA0007FFF gives 0x8000
            // bytes.
            UInt32 length = addr_end - addr_start + 1;

            // This checks addr_start + length, which is one byte past the region's last byte.
            if (!IsAddressRangeValid(addr_start, addr_start + length))
                return false;

            // The chunk size must be 1 to 254. Every plan passes 0xF0, which is 240.
            if (MaxBlockLength == 0)
                return false;

            if (MaxBlockLength > 254)
                return false;

            // RequestDownload
            byte[] requestData = new byte[7];
            // The layout is three start-address bytes at indexes 0–2, byte 3 left at zero by the
            // new array, and three length bytes at indexes 4–6. The expected response data is
            // 0xFE.
            requestData[0] = GetByte(addr_start, 2);
            requestData[1] = GetByte(addr_start, 1);
            requestData[2] = GetByte(addr_start, 0);
            requestData[4] = GetByte(length, 2);
            requestData[5] = GetByte(length, 1);
            requestData[6] = GetByte(length, 0);
            if (!AddExchange(exchangeStorageCopy, 0x34, requestData, new byte[] { 0xFE }, false))
                return false;

            int lengthWritten = 0;
            // For 0x8000 bytes with 240-byte chunks, this runs 136 full transfers (32640 bytes)
            // and then one of 128.
            while (lengthWritten < length)
            {
                UInt32 bytesLeft = (UInt32)(length - lengthWritten);
                if (bytesLeft > MaxBlockLength)
                    bytesLeft = MaxBlockLength;

                byte[] data_send = new byte[bytesLeft];
                // The source index is BufferOffset plus progress, so dataBuffer must hold
                // BufferOffset + length bytes, or Array.Copy throws. For the 0xA0040000–0xA00FFFFF
                // region that is 0x100000 bytes.
                Array.Copy(dataBuffer, lengthWritten + BufferOffset, data_send, 0, bytesLeft);

                // TransferData
                if (!AddExchange(exchangeStorageCopy, 0x36, data_send, new byte[0], false))
                    return false;

                lengthWritten += (int)bytesLeft;
            }

            // RequestTransferExit
            if (!AddExchange(exchangeStorageCopy, 0x37, new byte[0], new byte[0], false))
                return false;

            return true;
        }

        /// <summary>
        /// Appends ECUReset with 0x01, then StopCommunication. StopCommunication passes a null
        /// response, so no expected response packet is attached.
        /// </summary>
        private bool ResetEcu(IExchangeStorage exchangeStorageCopy)
        {
            // ECUReset
            if (!AddExchange(exchangeStorageCopy, 0x11, new byte[] { 0x01 }, new byte[] { 0x01 }, false))
                return false;

            // StopCommunication
            if (!AddExchange(exchangeStorageCopy, 0x82, new byte[0], null, false))
                return false;

            return true;
        }

        #endregion /* Low-level CarAPI communications */


        #region IExchangeData utility functions

        private bool AddExchange(IExchangeStorage exchangeStorageCopy, byte type,
                                 byte[] requestBytes, byte[] responseBytes,
                                 bool createNewScriptableDataStorage)
        {
            // Callers that later cast the last item to IScriptableExchangeData must pass true
            // here, because that is the only path that wraps the exchange in a scriptable item.
            if (createNewScriptableDataStorage)
            {
                CoScriptableExchangeData newScriptableData = new CoScriptableExchangeDataClass();
                ((IScriptableExchangeData)newScriptableData).exchangeData =
                    CreateExchangeData(type, requestBytes, responseBytes);
                exchangeStorageCopy.AddItem((IExchangeData)newScriptableData);
            }
            else
                exchangeStorageCopy.AddItem(CreateExchangeData(type, requestBytes, responseBytes));

            // Every path returns true, so the callers' failure checks on this method never
            // trigger.
            return true;
        }

        private IExchangeData CreateExchangeData(byte type, byte[] requestBytes, byte[] responseBytes)
        {
            CoExchangeData exchangeData;
            CoKWP2000Packet requestPacket, responsePacket;

            exchangeData = new CoExchangeDataClass();
            // The request packet is physically addressed, and its SID is the service byte passed
            // in.
            requestPacket = new CoKWP2000PacketClass();

            ((IKWP2000Packet)requestPacket).KWP2000Type = KWP2000Packet_PacketType.
                                                          KWP2000_PacketType_PhysicalAddressing;
            ((IKWP2000Packet)requestPacket).SID = type;

            // A request is attached only when requestBytes is not null. Every caller in this class
            // passes an array.
            if (null != requestBytes)
            {
                ((IKWP2000Packet)requestPacket).data = requestBytes;
                ((IGeneralExchangeData)exchangeData).Request = (IPacket)requestPacket;
            }

            if (null != responseBytes)
            {
                // The expected response is derived from the request and then given the caller's
                // data. An empty array yields a response with no data, while null yields no
                // response at all.
                responsePacket = (CoKWP2000Packet)((IKWP2000Packet)requestPacket).CreateEmptyPositiveResponse();
                ((IKWP2000Packet)responsePacket).data = responseBytes;
                ((IGeneralExchangeData)exchangeData).Response = (IPacket)responsePacket;
            }

            return (IExchangeData)exchangeData;
        }

        #endregion /* IExchangeData utility functions */


        #region Generic helper functions

        private bool IsAddressRangeValid(UInt32 addr_start, UInt32 addr_end)
        {
            // The accepted window is 0xA0000000–0xA0FFFFFF inclusive, with start ≤ end. For
            // example, (0xA0040000, 0xA00FFFFF) passes, while (0xA0008000, 0xA0007FFF) fails the
            // ordering test.
            if (addr_start > addr_end ||
                addr_start < 0xA0000000 ||
                addr_end < 0xA0000000 ||
                addr_start > 0xA0FFFFFF ||
                addr_end > 0xA0FFFFFF)
            {
                // The rejection is logged through Trace with a localized message.
                Trace.WriteLine(StringTable.LocalizedStrings.GetString(4830));
                return false;
            }

            return true;
        }

        #endregion
    }
}
