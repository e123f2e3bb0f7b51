/*
 * Builds sequences of exchange-storage entries that read or write an ECU memory image, through a
 * register map that splits the address space into a program range, a calibration range and an
 * extra range. OnECUConnected builds the map once. GenerateReadSequence and GenerateWriteSequence
 * then set register flags and slice values, show a checklist dialog and filter the map by the
 * user's picks. ReadBlocks or WriteBlocks then take the map's extents and sections, append one new
 * storage to the caller's list and emit text entries through the shared writer, splitting each
 * extent into chunks of at most a set byte count. The first entry that fails stops the sequence
 * with false. The static helpers at the end cast their object arguments and forward them to the
 * library calls.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Runtime.CompilerServices;
using System.Windows.Forms;
using System.Xml.Linq;
using ML2Mini;
using ML2Mini.Properties;
using CarExchangeStorageLib;
using ExchangeStorageClient;
using DeviceRegisters;
using ExtentManagement;
using Caching;

namespace EcuProtocol2
{
	class ReadWriteProtocol : ML2Mini.ECUHelper
	{
		/// <summary>
		/// Every entry goes through this writer via CheckEntry. It is held as object, so CheckEntry
		/// casts it on each call.
		/// </summary>
		private object exchangeWriter;
		/// <summary>
		/// Stays null until the first successful OnECUConnected. Both Generate methods use it
		/// without a null check, so a connect must come first.
		/// </summary>
		private object registerMap;
		/// <summary>
		/// Compared with the chosen file's length in GenerateWriteSequence. With the constructor's
		/// values it is 0x80000 (524288) bytes.
		/// </summary>
		private uint fullImageSize;
		private uint rangeStart;
		private uint extraStart;
		private uint extraEnd;
		private uint extraSize;
		private uint rangeEnd;
		private uint partialImageSize;
		/// <summary>
		/// The program runs from 0x800000 to 0x870000 and the 0x10000-byte calibration (the
		/// partial image) follows it; a full image holds both. The extra range is the program's
		/// last 0x10000 bytes.
		/// </summary>
		public ReadWriteProtocol(ECUHelper.ECUType ecuType) : base(ecuType)
		{
			exchangeWriter = new ExchangeStorageWriter();
			rangeStart = 0x800000u;
			rangeEnd = 0x870000u;
			extraStart = 0x860000u;
			extraEnd = 0x86FFFFu;
			// The end is inclusive, so 0x86FFFF - 0x860000 + 1 = 0x10000.
			extraSize = extraEnd - extraStart + 1u;
			partialImageSize = 0x10000u;
			// 0x870000 - 0x800000 = 0x70000, plus 0x10000 gives 0x80000.
			fullImageSize = rangeEnd - rangeStart + partialImageSize;
		}
		/// <summary>
		/// The main register holds the program, the partial register the calibration and the
		/// extra register its range of the program, each where it lies in a full image. Built
		/// once, on the first connect.
		/// </summary>
		public override bool OnECUConnected(out string message)
		{
			// If the base connect fails, its message is passed back and the map is not built.
			if (!base.OnECUConnected(out message))
			{
				return false;
			}
			// This check keeps a reconnect from adding the block and registers a second time.
			if (registerMap == null)
			{
				registerMap = new RegisterMap();
				AddBlock(registerMap, StringTable.LocalizedStrings.GetString(64));
				AddRegister(registerMap, StringTable.LocalizedStrings.GetString(64), StringTable.LocalizedStrings.GetString(64), StringTable.LocalizedStrings.GetString(78), true, true, StringTable.LocalizedStrings.GetString(92));
				// The last argument is the position in a full image: the program sits at offset 0
				// with length 0x70000.
				DefineFixedRange(registerMap, StringTable.LocalizedStrings.GetString(64), StringTable.LocalizedStrings.GetString(64), StringTable.LocalizedStrings.GetString(104), rangeStart, rangeEnd - rangeStart, 0u);
				AddRegister(registerMap, StringTable.LocalizedStrings.GetString(64), StringTable.LocalizedStrings.GetString(116), StringTable.LocalizedStrings.GetString(144), true, true, StringTable.LocalizedStrings.GetString(170));
				// The calibration range starts at 0x870000 with length 0x10000. The Generate
				// methods later rewrite its slice value to 0 or 0x70000.
				DefineFixedRange(registerMap, StringTable.LocalizedStrings.GetString(64), StringTable.LocalizedStrings.GetString(116), StringTable.LocalizedStrings.GetString(104), rangeEnd, partialImageSize, 0u);
				// The extra register passes true, false and null where the other two pass true,
				// true and a string.
				AddRegister(registerMap, StringTable.LocalizedStrings.GetString(64), StringTable.LocalizedStrings.GetString(4990), StringTable.LocalizedStrings.GetString(4990), true, false, null);
				// Its offset in a full image is 0x860000 - 0x800000 = 0x60000.
				DefineFixedRange(registerMap, StringTable.LocalizedStrings.GetString(64), StringTable.LocalizedStrings.GetString(4990), StringTable.LocalizedStrings.GetString(104), extraStart, extraSize, extraStart - rangeStart);
			}
			return true;
		}
		/// <summary>
		/// Each get builds a new array holding Write and the enum's default value.
		/// </summary>
		public override ECUHelper.ECUFunctions[] ecuFunctions
		{
			get
			{
				return new ECUHelper.ECUFunctions[]
                {
                    ECUHelper.ECUFunctions.Write,
                    default(ECUHelper.ECUFunctions)
                };
			}
		}
		public override string GetProtocolData()
		{
			return (string)LoadProtocolResource();
		}
		/// <summary>
		/// Returns false only when Exch is null or an entry fails. If the dialog gives an empty or
		/// null selection, the method returns true and adds nothing to Exch.
		/// </summary>
		public override bool GenerateReadSequence(ref List<CarExchangeStorageLib.IExchangeStorage> Exch, object ecuInfo)
		{
			if (Exch == null)
			{
				return false;
			}
			// Sets the calibration register's slice value to 0, the same value it gets on connect
			// and for a partial image on write.
			SetSliceValue(this.registerMap, StringTable.LocalizedStrings.GetString(116), StringTable.LocalizedStrings.GetString(104), 0u);
			ApplyBlockFlags(this.registerMap, true, true);
			// Block flags are applied first, so this call then changes only the extra register's
			// flags.
			SetEntryFlags(this.registerMap, StringTable.LocalizedStrings.GetString(4990), true, false);
			bool bitMode = false;
			uint[] array = null;
			// CollectRegisterNames also fills bitMode and array. bitMode chooses two dialog
			// columns (70/30) or one column (100).
			string[] array2 = ((RegisterMap)this.registerMap).CollectRegisterNames(ref bitMode, ref array);
			uint[] columnWidths;
			if (bitMode)
			{
				columnWidths = new uint[]
                {
                    70u,
                    30u
                };
			}
			else
			{
				columnWidths = new uint[]
                {
                    100u
                };
			}
			ScriptAPILib.CoScriptUtilities utilities = new ScriptAPILib.CoScriptUtilitiesClass();
			// The selection comes back as one string; it is split on '|' below, and the names
			// filter the map before reading.
			string selection = (string)ShowCheckListDialog(utilities, StringTable.LocalizedStrings.GetString(222), StringTable.LocalizedStrings.GetString(268), columnWidths, array2, array, true, StringTable.LocalizedStrings.GetString(348));
			if (IsEmptyString(selection))
			{
				return true;
			}
			FilterRegisters(this.registerMap, SplitString(selection, new char[]
            {
                '|'
            }));
			// Each read request covers at most 4096 bytes.
			return this.ReadBlocks(ref Exch, (RegisterMap)this.registerMap, (string)ecuInfo, StringTable.LocalizedStrings.GetString(64), 4096u);
		}
		private bool ReadBlocks(ref List<CarExchangeStorageLib.IExchangeStorage> Exch, RegisterMap Diag, string ecuInfo, string SequenceName, uint maxRequestBytes)
		{
			ExtentTable extentTable = null;
			List<ConfigRepository.Section> sections = null;
			Diag.GetRegisterInfo(SequenceName, ecuInfo, out extentTable, out sections);
			// If there are no extents and no sections, no storage is added and the method returns
			// true.
			if (GetEntryCount(extentTable.Extents) <= 0 && GetGroupCount(sections) <= 0)
			{
				return true;
			}
			CarExchangeStorageLib.IExchangeStorage storage = new CarExchangeStorageLib.CoExchangeStorageClass();
			// The storage joins the list before any entry is written, so after a failure the list
			// still holds a partly filled storage.
			Exch.Add(storage);
			if (!CheckEntry(this.exchangeWriter, storage, StringTable.LocalizedStrings.GetString(354)))
			{
				return false;
			}
			if (GetEntryCount(extentTable.Extents) > 0)
			{
				if (!CheckEntry(this.exchangeWriter, storage, ConcatStrings(StringTable.LocalizedStrings.GetString(414), SequenceName, StringTable.LocalizedStrings.GetString(450))))
				{
					return false;
				}
				foreach (ExtentTable.Extent extent in extentTable.Extents)
				{
					uint offset = 0u;
					// A zero-length extent emits no entry.
					while (offset < extent.Length)
					{
						uint address = extent.Start + offset;
						// Example: an extent of 0x1800 bytes with a 4096-byte limit gives entries
						// for 0x1000 bytes at Start and 0x800 bytes at Start+0x1000.
						uint chunk = (extent.Length - offset >= maxRequestBytes) ? maxRequestBytes : (extent.Length - offset);
						if (!CheckEntry(this.exchangeWriter, storage, FormatString(ConcatStrings(StringTable.LocalizedStrings.GetString(476), SequenceName, StringTable.LocalizedStrings.GetString(508)), address, chunk)))
						{
							return false;
						}
						offset += chunk;
					}
				}
			}
			if (GetGroupCount(sections) > 0)
			{
				foreach (ConfigRepository.Section section in sections)
				{
					// Each section becomes one entry: a prefix, then one formatted piece per
					// option holding its running index, Left, Top and Width, then the sequence
					// text and the section's OutputPath with text replaced.
					string text = StringTable.LocalizedStrings.GetString(598);
					int index = 0;
					foreach (ConfigRepository.LayoutOption option in section.Options.Values)
					{
						text = (string)ConcatPair(text, FormatStringArray(StringTable.LocalizedStrings.GetString(5134), new object[]
                        {
                            index,
                            option.Left,
                            option.Top,
                            option.Width
                        }));
						index++;
					}
					if (!CheckEntry(this.exchangeWriter, storage, ConcatFour(text, FormatStringArray(ConcatStrings(StringTable.LocalizedStrings.GetString(414), SequenceName, StringTable.LocalizedStrings.GetString(1182)), new object[0]), ReplaceText(section.OutputPath, StringTable.LocalizedStrings.GetString(1512), StringTable.LocalizedStrings.GetString(1518)), StringTable.LocalizedStrings.GetString(1526))))
					{
						return false;
					}
				}
			}
			// A closing entry ends every sequence that gets this far.
			return CheckEntry(this.exchangeWriter, storage, StringTable.LocalizedStrings.GetString(1580));
		}
		/// <summary>
		/// Picks registers by the file's length. At exactly fullImageSize, the program and
		/// calibration registers are enabled and the calibration slice is set to 0x70000. At
		/// exactly partialImageSize, only calibration is enabled and its slice is set to 0. Any
		/// other length shows a message and returns false. The file path is also handed to
		/// WriteBlocks as its ecuInfo.
		/// </summary>
		public override bool GenerateWriteSequence(ref List<CarExchangeStorageLib.IExchangeStorage> Exch, byte[] data, object fileToProcess)
		{
			if (Exch == null)
			{
				return false;
			}
			// FileInfo.Length throws FileNotFoundException if the path names no existing file.
			long fileLength = GetFileLength(new FileInfo((string)fileToProcess));
			// Clears all block flags first, so only the branch taken below enables registers. The
			// extra register is not enabled again here.
			ApplyBlockFlags(this.registerMap, false, false);
			if (fileLength == (long)((ulong)this.fullImageSize))
			{
				SetEntryFlags(this.registerMap, StringTable.LocalizedStrings.GetString(64), true, true);
				SetEntryFlags(this.registerMap, StringTable.LocalizedStrings.GetString(116), true, false);
				// 0x870000 - 0x800000 = 0x70000, the calibration's offset after the program in a
				// full image.
				SetSliceValue(this.registerMap, StringTable.LocalizedStrings.GetString(116), StringTable.LocalizedStrings.GetString(104), this.rangeEnd - this.rangeStart);
			}
			else if (fileLength == (long)((ulong)this.partialImageSize))
			{
				SetEntryFlags(this.registerMap, StringTable.LocalizedStrings.GetString(116), true, true);
				SetSliceValue(this.registerMap, StringTable.LocalizedStrings.GetString(116), StringTable.LocalizedStrings.GetString(104), 0u);
			}
			else
			{
				// The message is formatted with fullImageSize, partialImageSize and fullImageSize,
				// in that order.
				ShowMessageBox(FormatMessage(StringTable.LocalizedStrings.GetString(19316), this.fullImageSize, this.partialImageSize, this.fullImageSize));
				return false;
			}
			bool bitMode = false;
			uint[] array = null;
			string[] array2 = ((RegisterMap)this.registerMap).CollectRegisterNames(ref bitMode, ref array);
			uint[] columnWidths;
			if (bitMode)
			{
				columnWidths = new uint[]
                {
                    70u,
                    30u
                };
			}
			else
			{
				columnWidths = new uint[]
                {
                    100u
                };
			}
			ScriptAPILib.CoScriptUtilities utilities = new ScriptAPILib.CoScriptUtilitiesClass();
			string selection = (string)ShowCheckListDialog(utilities, StringTable.LocalizedStrings.GetString(1832), StringTable.LocalizedStrings.GetString(1878), columnWidths, array2, array, true, StringTable.LocalizedStrings.GetString(348));
			if (IsEmptyString(selection))
			{
				return true;
			}
			FilterRegisters(this.registerMap, SplitString(selection, new char[]
            {
                '|'
            }));
			// Write requests carry at most 32768 bytes each; read requests carry at most 4096.
			return this.WriteBlocks(ref Exch, (RegisterMap)this.registerMap, (string)fileToProcess, StringTable.LocalizedStrings.GetString(64), 32768u, 4096u);
		}
		private bool WriteBlocks(ref List<CarExchangeStorageLib.IExchangeStorage> Exch, RegisterMap Diag, string ecuInfo, string SequenceName, uint maxRequestBytes, uint maxResponseBytes)
		{
			ExtentTable extentTable = null;
			List<ConfigRepository.Section> sections = null;
			Diag.GetRegisterInfo(SequenceName, ecuInfo, out extentTable, out sections);
			// If there are no extents and no sections, no storage is added and the method returns
			// true.
			if (GetEntryCount(extentTable.Extents) <= 0 && GetGroupCount(sections) <= 0)
			{
				return true;
			}
			CarExchangeStorageLib.IExchangeStorage storage = new CarExchangeStorageLib.CoExchangeStorageClass();
			// The storage joins the list before any entry is written, so after a failure the list
			// still holds a partly filled storage.
			Exch.Add(storage);
			if (!CheckEntry(this.exchangeWriter, storage, StringTable.LocalizedStrings.GetString(354)))
			{
				return false;
			}
			// Section entries come before any memory entries. Each option gets its own entry,
			// formatted with SourcePath, Width, Top and Left.
			if (GetGroupCount(sections) > 0)
			{
				if (!CheckEntry(this.exchangeWriter, storage, ConcatStrings(StringTable.LocalizedStrings.GetString(414), SequenceName, StringTable.LocalizedStrings.GetString(450))))
				{
					return false;
				}
				foreach (ConfigRepository.Section section in sections)
				{
					foreach (ConfigRepository.LayoutOption option in section.Options.Values)
					{
						if (!CheckEntry(this.exchangeWriter, storage, FormatStringArray(ConcatStrings(StringTable.LocalizedStrings.GetString(414), SequenceName, StringTable.LocalizedStrings.GetString(1960)), new object[]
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
			// A separate entry always comes between the section entries and the extent entries.
			if (!CheckEntry(this.exchangeWriter, storage, StringTable.LocalizedStrings.GetString(19540)))
			{
				return false;
			}
			if (GetEntryCount(extentTable.Extents) > 0)
			{
				foreach (ExtentTable.Extent extent in extentTable.Extents)
				{
					// A limit of 0 would make each chunk 0 and the offset would never advance, so
					// the write loop is skipped.
					if (maxRequestBytes > 0u)
					{
						uint writeOffset = 0u;
						while (writeOffset < extent.Length)
						{
							uint writeAddress = extent.Start + writeOffset;
							// Example: a 0x70000-byte extent with a 32768-byte limit gives 14
							// write entries. The read loop then gives 112 entries of 4096 bytes.
							uint writeChunk = (extent.Length - writeOffset >= maxRequestBytes) ? maxRequestBytes : (extent.Length - writeOffset);
							if (!CheckEntry(this.exchangeWriter, storage, FormatString(ConcatStrings(StringTable.LocalizedStrings.GetString(2300), SequenceName, StringTable.LocalizedStrings.GetString(508)), writeAddress, writeChunk)))
							{
								return false;
							}
							writeOffset += writeChunk;
						}
					}
					// These read entries cover the same addresses as the write entries, in
					// response-sized chunks, and come after all writes for this extent.
					uint readOffset = 0u;
					while (readOffset < extent.Length)
					{
						uint readAddress = extent.Start + readOffset;
						uint readChunk = (extent.Length - readOffset >= maxResponseBytes) ? maxResponseBytes : (extent.Length - readOffset);
						if (!CheckEntry(this.exchangeWriter, storage, FormatString(ConcatStrings(StringTable.LocalizedStrings.GetString(2334), SequenceName, StringTable.LocalizedStrings.GetString(508)), readAddress, readChunk)))
						{
							return false;
						}
						readOffset += readChunk;
					}
				}
			}
			// A closing entry ends every sequence that gets this far.
			return CheckEntry(this.exchangeWriter, storage, StringTable.LocalizedStrings.GetString(1580));
		}
		/// <summary>
		/// The static helpers below cast object arguments to the types their calls need, so a wrong
		/// type throws InvalidCastException.
		/// </summary>
		internal static void RaiseError(object obj, object obj2)
		{
			((ECUHelper)obj).FireOnError((ML2Mini.ErrorEventArgs)obj2);
		}
		internal static object LoadProtocolResource()
		{
			return Resources.GetProtocolData();
		}
		internal static object GetProtocol(object obj)
		{
			return ((CarAPILib.IProtocolManager)obj).Protocol;
		}
		internal static object GetScript(object obj)
		{
			return ((ECUConfiguratorLib.IProtocol)obj).Script;
		}
		internal static object GetScriptHost(object obj)
		{
			return ((ECUConfiguratorLib.IScript)obj).ScriptHost;
		}
		internal static object EvaluateScript(object obj, object obj2, double num)
		{
			return ((ScriptAPILib.IScriptHost)obj).Evaluate((string)obj2, num);
		}
		internal static object ParseXml(object obj)
		{
			return XDocument.Parse((string)obj);
		}
		internal static object GetXmlRoot(object obj)
		{
			return ((XDocument)obj).Root;
		}
		internal static object ToXName(object obj)
		{
			return (XName)(string)obj;
		}
		internal static object GetAttribute(object obj, object obj2)
		{
			return ((XElement)obj).Attribute((XName)obj2);
		}
		internal static object GetAttributeValue(object obj)
		{
			return ((XAttribute)obj).Value;
		}
		/// <summary>
		/// Convert.ToUInt32 accepts only base 2, 8, 10 or 16 and throws ArgumentException for any
		/// other base.
		/// </summary>
		internal static uint ParseUIntWithBase(object obj, int num)
		{
			return Convert.ToUInt32((string)obj, num);
		}
		/// <summary>
		/// The string == operator compares ordinally and returns true when both values are null.
		/// </summary>
		internal static bool AreStringsEqual(object obj, object obj2)
		{
			return (string)obj == (string)obj2;
		}
		internal static void AddBlock(object obj, object obj2)
		{
			((RegisterMap)obj).AddBlock((string)obj2);
		}
		internal static void AddRegister(object obj, object obj2, object obj3, object obj4, bool flag, bool flag2, object obj5)
		{
			((RegisterMap)obj).AddRegister((string)obj2, (string)obj3, (string)obj4, flag, flag2, (string)obj5);
		}
		internal static void DefineFixedRange(object obj, object obj2, object obj3, object obj4, uint num, uint num2, uint num3)
		{
			((RegisterMap)obj).DefineFixedRange((string)obj2, (string)obj3, (string)obj4, num, num2, num3);
		}
		internal static void SetSliceValue(object obj, object obj2, object obj3, uint num)
		{
			((RegisterMap)obj).SetSliceValue((string)obj2, (string)obj3, num);
		}
		internal static void ApplyBlockFlags(object obj, bool flag, bool flag2)
		{
			((RegisterMap)obj).ApplyBlockFlags(flag, flag2);
		}
		internal static void SetEntryFlags(object obj, object obj2, bool flag, bool flag2)
		{
			((RegisterMap)obj).SetEntryFlags((string)obj2, flag, flag2);
		}
		internal static object ShowCheckListDialog(object obj, object obj2, object obj3, object obj4, object obj5, object obj6, bool flag, object obj7)
		{
			return ((ScriptAPILib.IScriptUtilities)obj).ShowCheckList((string)obj2, (string)obj3, obj4, obj5, obj6, flag, (string)obj7);
		}
		/// <summary>
		/// Null and empty both count as empty, so either kind of dialog result ends a Generate
		/// method early.
		/// </summary>
		internal static bool IsEmptyString(object obj)
		{
			return string.IsNullOrEmpty((string)obj);
		}
		internal static object SplitString(object obj, object obj2)
		{
			return ((string)obj).Split((char[])obj2);
		}
		internal static void FilterRegisters(object obj, object obj2)
		{
			((RegisterMap)obj).FilterRegisters((string[])obj2);
		}
		/// <summary>
		/// Throws NullReferenceException if the list is null.
		/// </summary>
		internal static int GetEntryCount(object obj)
		{
			return ((List<ExtentTable.Extent>)obj).Count;
		}
		internal static int GetGroupCount(object obj)
		{
			return ((List<ConfigRepository.Section>)obj).Count;
		}
		/// <summary>
		/// Returns SendExchangeData's result. Every step in ReadBlocks and WriteBlocks stops the
		/// sequence when this returns false.
		/// </summary>
		internal static bool CheckEntry(object obj, object obj2, object obj3)
		{
			return ((ExchangeStorageWriter)obj).SendExchangeData((CarExchangeStorageLib.IExchangeStorage)obj2, (string)obj3);
		}
		internal static object ConcatStrings(object obj, object obj2, object obj3)
		{
			return string.Concat((string)obj, (string)obj2, (string)obj3);
		}
		/// <summary>
		/// The two values fill slots {0} and {1} of the format; ReadBlocks and WriteBlocks pass the
		/// address first and the chunk size second.
		/// </summary>
		internal static object FormatString(object obj, object obj2, object obj3)
		{
			return string.Format((string)obj, obj2, obj3);
		}
		internal static object FormatStringArray(object obj, object obj2)
		{
			return string.Format((string)obj, (object[])obj2);
		}
		internal static object ConcatPair(object obj, object obj2)
		{
			return string.Concat((string)obj, (string)obj2);
		}
		internal static object ReplaceText(object obj, object obj2, object obj3)
		{
			return ((string)obj).Replace((string)obj2, (string)obj3);
		}
		internal static object ConcatFour(object obj, object obj2, object obj3, object obj4)
		{
			return string.Concat((string)obj, (string)obj2, (string)obj3, (string)obj4);
		}
		internal static long GetFileLength(object obj)
		{
			return ((FileInfo)obj).Length;
		}
		internal static object FormatMessage(object obj, object obj2, object obj3, object obj4)
		{
			return string.Format((string)obj, obj2, obj3, obj4);
		}
		/// <summary>
		/// Shows the text and returns the button the user pressed.
		/// </summary>
		internal static DialogResult ShowMessageBox(object obj)
		{
			return MessageBox.Show((string)obj);
		}
	}
}
