/*
 * Builds the command sequence that writes an 851968-byte flash image to an M7_9_8 ECU over ISO-TP.
 * GenerateWriteSequence checks the ECU type, and WriteFlashImage then validates the image and asks
 * whether to write every region. For each region it queues an erase command and then a write
 * command, in ascending address order, and ends with a reset command. Every command goes through
 * the single exchangeWriter, and any failed step stops the sequence with false. The static helpers
 * at the end take object arguments and cast them to the types they need.
 */
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using System.Windows.Forms;
using CarExchangeStorageLib;
using IsoTpExchange;
using ML2Mini;
using ML2Mini.Properties;

namespace EcuFlashing
{
	internal class EcuFlashWriter : ECUHelper
	{
		/// <summary>
		/// Created once in the constructor and shared by every command. SendExchangeCommand casts
		/// it back to IsoTpExchangeWriter.
		/// </summary>
		private object exchangeWriter;

		public EcuFlashWriter(ECUType ecuType) : base(ecuType)
		{
			exchangeWriter = new IsoTpExchangeWriter(ISOTPPacket_PacketType.ISOTP_PacketType_NormalAddressing, ISOTPPacket_TargetAddressType.ISOTP_TargetAddressType_Physical);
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
			return (string)LoadProtocolResource();
		}

		/// <summary>
		/// Returns false without touching the list when the list is null or the ECU type is not
		/// M7_9_8.
		/// </summary>
		public override bool GenerateWriteSequence(ref List<IExchangeStorage> storages, byte[] image, object options)
		{
			if (storages == null)
			{
				return false;
			}
			ECUType type = ecuType;
			if (type != ECUType.M7_9_8)
			{
				return false;
			}
			return WriteFlashImage(ref storages, image);
		}

		private bool WriteFlashImage(ref List<IExchangeStorage> storages, byte[] image)
		{
			if (storages == null)
			{
				return false;
			}
			// The image is indexed by flash address, so it must span addresses 0 through 851967.
			if (image.Length != 851968)
			{
				ShowMessage(StringTable.LocalizedStrings.GetString(4372), StringTable.LocalizedStrings.GetString(4500));
				return false;
			}
			bool bootAreaUsed = false;
			// Scans the first 32768 bytes; the first byte that is not 255 marks the boot area as
			// used and ends the scan.
			for (int index = 0; index <= 32767; index++)
			{
				if (255 != image[index])
				{
					bootAreaUsed = true;
					break;
				}
			}
			bool writeAll = false;
			// A boot area that is all 255, or a Yes answer, limits the write to the region at
			// 655360. Only No, for a used boot area, queues every region.
			if (bootAreaUsed && System.Windows.Forms.DialogResult.Yes != ShowQuestion(StringTable.LocalizedStrings.GetString(4516), StringTable.LocalizedStrings.GetString(4574), MessageBoxButtons.YesNo))
			{
				writeAll = true;
			}
			storages.Add(new CoExchangeStorageClass());
			// All commands are recorded in the list's first element, which is the storage just
			// added only when the list was empty.
			IExchangeStorage storage = storages[0];
			if (writeAll)
			{
				if (!EraseRange(storage, 0u, 32767u, 10000.0))
				{
					return false;
				}
				if (!WriteRange(storage, 0u, 32767u, image, 0u, 254u))
				{
					return false;
				}
				if (!EraseRange(storage, 98304u, 655359u, 10000.0))
				{
					return false;
				}
				if (!WriteRange(storage, 98304u, 655359u, image, 98304u, 254u))
				{
					return false;
				}
			}
			// This region is queued in every run; in a full write it sits third, after the region
			// ending at 655359.
			if (!EraseRange(storage, 655360u, 786431u, 10000.0))
			{
				return false;
			}
			if (!WriteRange(storage, 655360u, 786431u, image, 655360u, 254u))
			{
				return false;
			}
			if (writeAll)
			{
				if (!EraseRange(storage, 786432u, 851967u, 10000.0))
				{
					return false;
				}
				if (!WriteRange(storage, 786432u, 851967u, image, 786432u, 254u))
				{
					return false;
				}
			}
			// The reset is queued only after every erase and write has succeeded.
			return ResetEcu(storage);
		}

		private bool EraseRange(IExchangeStorage storage, uint start, uint end, double timeout)
		{
			ushort blockId = 0;
			// TryGetBlockId fails for any range other than the four known ones, so erasing is
			// limited to those.
			if (!TryGetBlockId(start, end, ref blockId))
			{
				return false;
			}
			// Service 49 carries the two bytes of the block id, and the expected reply carries
			// only the first of them.
			if (!SendExchangeCommand(exchangeWriter, storage, 49, new byte[2]
			{
				GetByte(blockId, 1),
				GetByte(blockId, 0)
			}, new byte[1]
			{
				GetByte(blockId, 1)
			}, updateState: true))
			{
				return false;
			}
			// The erase command just queued is the last item, and the timeout is written into its
			// script text; for example, 10000.0 joins as "10000".
			IScriptableExchangeData item = (IScriptableExchangeData)GetItemAt(storage, GetItemCount(storage) - 1u);
			SetScriptEvent(item, StringTable.LocalizedStrings.GetString(4598), JoinParts(StringTable.LocalizedStrings.GetString(4626), timeout, StringTable.LocalizedStrings.GetString(4720)));
			return true;
		}

		private bool WriteRange(IExchangeStorage storage, uint start, uint end, byte[] image, uint imageOffset, uint blockSize)
		{
			// The end address is inclusive: 655360 to 786431 gives 131072 bytes.
			uint length = end - start + 1u;
			ushort blockId = 0;
			if (!TryGetBlockId(start, end, ref blockId))
			{
				return false;
			}
			// The chunk size must be from 1 to 254.
			if (blockSize == 0u || blockSize > 254u)
			{
				return false;
			}
			// Bytes 0–2 hold the start address and bytes 4–6 hold the length; byte 3 stays 0.
			byte[] request = new byte[7];
			request[0] = GetByte(start, 2);
			request[1] = GetByte(start, 1);
			request[2] = GetByte(start, 0);
			request[4] = GetByte(length, 2);
			request[5] = GetByte(length, 1);
			request[6] = GetByte(length, 0);
			if (!SendExchangeCommand(exchangeWriter, storage, 52, request, new byte[1] { 254 }, updateState: false))
			{
				return false;
			}
			int offset = 0;
			// With 131072 bytes and chunks of 254, this sends 516 full chunks (131064 bytes) and
			// then one chunk of 8.
			while (offset < length)
			{
				uint chunkSize = (uint)(length - offset);
				if (blockSize < chunkSize)
				{
					chunkSize = blockSize;
				}
				byte[] chunk = new byte[chunkSize];
				// Every caller passes imageOffset equal to start, so chunks are read from the
				// image at their own flash addresses.
				CopyArray(image, offset + imageOffset, chunk, 0L, chunkSize);
				if (!SendExchangeCommand(exchangeWriter, storage, 54, chunk, new byte[0], updateState: false))
				{
					return false;
				}
				offset += (int)chunkSize;
			}
			// Service 55 closes the transfer once every chunk has been queued.
			return SendExchangeCommand(exchangeWriter, storage, 55, new byte[0], new byte[0], updateState: false);
		}

		private bool ResetEcu(IExchangeStorage storage)
		{
			if (!SendExchangeCommand(exchangeWriter, storage, 17, new byte[1] { 1 }, new byte[0], updateState: false))
			{
				return false;
			}
			return true;
		}

		/// <summary>
		/// Only these exact start and end pairs are accepted. The region at 655360 maps to id 256,
		/// so its high byte differs from the other three ids.
		/// </summary>
		private bool TryGetBlockId(uint start, uint end, ref ushort blockId)
		{
			if (start == 0u && end == 32767u)
			{
				blockId = 0;
				return true;
			}
			if (start == 98304u && end == 655359u)
			{
				blockId = 1;
				return true;
			}
			if (start == 786432u && end == 851967u)
			{
				blockId = 2;
				return true;
			}
			if (start == 655360u && end == 786431u)
			{
				blockId = 256;
				return true;
			}
			return false;
		}

		internal static object LoadProtocolResource()
		{
			return Resources.M7_9_8Protocol();
		}

		internal static DialogResult ShowMessage(object text, object caption)
		{
			return MessageBox.Show((string)text, (string)caption);
		}

		internal static DialogResult ShowQuestion(object text, object caption, MessageBoxButtons buttons)
		{
			return MessageBox.Show((string)text, (string)caption, buttons);
		}

		/// <summary>
		/// Each argument is cast to its real type, so an object of the wrong type throws
		/// InvalidCastException.
		/// </summary>
		internal static bool SendExchangeCommand(object writer, object storage, byte serviceId, object request, object expectedResponse, bool updateState)
		{
			return ((IsoTpExchangeWriter)writer).WriteToStorage((IExchangeStorage)storage, serviceId, (byte[])request, (byte[])expectedResponse, updateState);
		}

		internal static uint GetItemCount(object storage)
		{
			return ((IExchangeStorage)storage).count;
		}

		internal static object GetItemAt(object storage, uint index)
		{
			return ((IExchangeStorage)storage).get_Items(index);
		}

		internal static object JoinParts(object first, object second, object third)
		{
			return string.Concat(first, second, third);
		}

		internal static void SetScriptEvent(object item, object eventName, object script)
		{
			((IScriptableExchangeData)item).SetScriptEventByName((string)eventName, (string)script);
		}

		internal static void CopyArray(object source, long sourceIndex, object destination, long destinationIndex, long length)
		{
			Array.Copy((Array)source, sourceIndex, (Array)destination, destinationIndex, length);
		}
	}
}
