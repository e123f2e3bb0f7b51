/*
 * Builds an ECU write sequence by queuing request packets into an exchange storage rather than
 * sending them. GenerateWriteSequence erases flash once, then for each of two regions (0–32767 and
 * 98304–851967) writes the image in blocks and queues a CRC-32 check. It stops at the first step
 * that returns false. Every helper rejects ranges whose endpoints touch the gap 32768–98303 or
 * exceed 851967. The image is indexed by flash address, so binOffset equals the start address in
 * both calls.
 */
using CarAPILib;
using CarExchangeStorageLib;
using IExchangeStorage = CarExchangeStorageLib.IExchangeStorage;
using Kwp2000Exchange;
using ML2Mini;
using ML2Mini.Properties;
using System;
using System.Collections.Generic;
using System.Diagnostics;

namespace EcuProtocol4
{
	internal class EcuWriteProtocol : ECUHelper
	{
		public EcuWriteProtocol(ECUType ecuType) : base(ecuType)
		{
		}

		public override ECUFunctions[] ecuFunctions
		{
			get
			{
				return new ECUFunctions[] { ECUFunctions.Write };
			}
		}

		public override string GetProtocolData()
		{
			return Resources.M7_9_7Protocol();
		}

		/// <summary>
		/// Returns false without adding anything when storage is null. Otherwise it appends a new
		/// storage and queues into storage[0], which is that new entry only when the list arrived
		/// empty. blIncF is not read.
		/// </summary>
		public override bool GenerateWriteSequence(ref List<IExchangeStorage> storage, byte[] binImage, object blIncF)
		{
			IExchangeStorage exchangeStorage = null;
			if (storage == null)
			{
				return false;
			}
			storage.Add(new CoExchangeStorageClass());
			exchangeStorage = storage[0];
			// The single erase covers both regions, and each region is written before its checksum
			// is queued; && stops queuing at the first false.
			if (this.EraseFlash(exchangeStorage, 0U, 851967U, 15000.0) && this.WriteBlocks(exchangeStorage, 0U, 32767U, binImage, 0U, 240U) && this.VerifyChecksum(exchangeStorage, 0U, 32767U, binImage, 0U) && this.WriteBlocks(exchangeStorage, 98304U, 851967U, binImage, 98304U, 240U) && this.VerifyChecksum(exchangeStorage, 98304U, 851967U, binImage, 98304U))
			{
				return true;
			}
			return false;
		}

		private bool EraseFlash(IExchangeStorage storage, uint startAddress, uint endAddress, double timeout)
		{
			if (!this.IsRangeValid(startAddress, endAddress))
			{
				return false;
			}
			// Routine request led by 2, then start and end addresses as three bytes each; the
			// reply is expected to begin with 2.
			if (!this.exchangeWriter.WriteToStorage(storage, 49, new byte[]
			{
				2,
				GetByte(startAddress, 2),
				GetByte(startAddress, 1),
				GetByte(startAddress, 0),
				GetByte(endAddress, 2),
				GetByte(endAddress, 1),
				GetByte(endAddress, 0)
			}, new byte[] { 2 }, true))
			{
				return false;
			}
			// The script event attaches to the packet just queued, which is the last item in
			// storage; the timeout is concatenated into its text.
			IScriptableExchangeData scriptableExchangeData = (IScriptableExchangeData)storage.get_Items(storage.count - 1U);
			scriptableExchangeData.SetScriptEventByName(StringTable.LocalizedStrings.GetString(4598), StringTable.LocalizedStrings.GetString(4626) + timeout + StringTable.LocalizedStrings.GetString(4720));
			// Queues a results request for routine 2 and tags it with its own script event.
			if (!this.exchangeWriter.WriteToStorage(storage, 51, new byte[] { 2 }, new byte[] { 2 }, true))
			{
				return false;
			}
			scriptableExchangeData = (IScriptableExchangeData)storage.get_Items(storage.count - 1U);
			scriptableExchangeData.SetScriptEventByName(StringTable.LocalizedStrings.GetString(4726), StringTable.LocalizedStrings.GetString(4754));
			return true;
		}

		private bool WriteBlocks(IExchangeStorage storage, uint startAddress, uint endAddress, byte[] binImage, uint binOffset, uint blockSize)
		{
			// Inclusive range, so 0..32767 gives a length of 32768.
			uint length = endAddress - startAddress + 1U;
			if (!this.IsRangeValid(startAddress, endAddress))
			{
				return false;
			}
			// Block size must be 1..254; the caller passes 240.
			if (blockSize == 0U || blockSize > 254U)
			{
				return false;
			}
			// Download request: start address in three bytes, a 0 byte, then length in three
			// bytes; the reply is expected to begin with 254.
			if (!this.exchangeWriter.WriteToStorage(storage, 52, new byte[]
			{
				GetByte(startAddress, 2),
				GetByte(startAddress, 1),
				GetByte(startAddress, 0),
				0,
				GetByte(length, 2),
				GetByte(length, 1),
				GetByte(length, 0)
			}, new byte[] { 254 }, false))
			{
				return false;
			}
			int written = 0;
			// Copies the image in chunks of at most blockSize. For example, 32768 bytes at 240 per
			// block gives 136 full blocks (32640 bytes) and a final 128-byte block.
			while (written < length)
			{
				uint chunkSize = length - (uint)written;
				if (chunkSize > blockSize)
				{
					chunkSize = blockSize;
				}
				byte[] block = new byte[chunkSize];
				Array.Copy(binImage, written + binOffset, block, 0L, chunkSize);
				if (!this.exchangeWriter.WriteToStorage(storage, 54, block, new byte[0], false))
				{
					return false;
				}
				written += (int)chunkSize;
			}
			// Closes the transfer with an empty request.
			return this.exchangeWriter.WriteToStorage(storage, 55, new byte[0], new byte[0], false);
		}

		private bool VerifyChecksum(IExchangeStorage storage, uint startAddress, uint endAddress, byte[] binImage, uint binOffset)
		{
			if (!this.IsRangeValid(startAddress, endAddress))
			{
				return false;
			}
			// The CRC covers the same image bytes that WriteBlocks copied for this range.
			uint checksum = EcuWriteProtocol.ComputeCrc32(binImage, binOffset, endAddress - startAddress + 1U);
			// Routine 1 request carries both addresses plus the CRC as four bytes, from index 3
			// down to 0.
			if (!this.exchangeWriter.WriteToStorage(storage, 49, new byte[]
			{
				1,
				GetByte(startAddress, 2),
				GetByte(startAddress, 1),
				GetByte(startAddress, 0),
				GetByte(endAddress, 2),
				GetByte(endAddress, 1),
				GetByte(endAddress, 0),
				GetByte(checksum, 3),
				GetByte(checksum, 2),
				GetByte(checksum, 1),
				GetByte(checksum, 0)
			}, new byte[] { 1 }, false))
			{
				return false;
			}
			if (!this.exchangeWriter.WriteToStorage(storage, 51, new byte[] { 1 }, new byte[] { 1 }, true))
			{
				return false;
			}
			IScriptableExchangeData scriptableExchangeData = (IScriptableExchangeData)storage.get_Items(storage.count - 1U);
			scriptableExchangeData.SetScriptEventByName(StringTable.LocalizedStrings.GetString(4726), StringTable.LocalizedStrings.GetString(4754));
			return true;
		}

		private bool IsRangeValid(uint startAddress, uint endAddress)
		{
			// Only the endpoints are tested, so the erase range 0..851967 passes even though it
			// spans the gap.
			if (startAddress > endAddress || endAddress > 851967U || (startAddress >= 32768U && startAddress < 98304U) || (endAddress >= 32768U && endAddress < 98304U))
			{
				Trace.WriteLine(StringTable.LocalizedStrings.GetString(4830));
				return false;
			}
			return true;
		}

		public static uint ComputeCrc32(object data, uint offset, uint length)
		{
			// The table is rebuilt on every call from 0xEDB88320, the reflected standard CRC-32
			// polynomial.
			uint[] table = new uint[256];
			for (uint index = 0U; index <= 255U; index += 1U)
			{
				uint entry = index;
				for (int bit = 8; bit > 0; bit--)
				{
					if ((entry & 1U) == 1U)
					{
						entry = (entry >> 1 ^ 3988292384U);
					}
					else
					{
						entry >>= 1;
					}
				}
				table[index] = entry;
			}
			// Throws when offset plus length runs past the array; data must be a byte[] or the
			// cast throws.
			if (((byte[])data).Length < (long)((ulong)(offset + length)))
			{
				throw new Exception(StringTable.LocalizedStrings.GetString(4864));
			}
			// Starting at all ones and inverting the result follows standard CRC-32.
			uint crc = uint.MaxValue;
			for (uint position = 0U; position < length; position += 1U)
			{
				crc = (crc >> 8 ^ table[(((byte[])data)[offset + position] ^ crc) & 255U]);
			}
			return ~crc;
		}

		/// <summary>
		/// Shared by all helpers, so every queued request uses physical addressing.
		/// </summary>
		private Kwp2000ExchangeWriter exchangeWriter = new Kwp2000ExchangeWriter(KWP2000Packet_PacketType.KWP2000_PacketType_PhysicalAddressing);
	}
}
