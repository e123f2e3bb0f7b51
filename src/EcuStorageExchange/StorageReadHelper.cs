/*
 * Lets a user choose which fixed ECU memory ranges to read or write, and turns that choice into
 * text commands on one exchange storage. The register map is built once, on the first successful
 * connect, and kept in registerMap. That connect must come first, because both Generate methods
 * cast and use the map. Each Generate method sets the map's flags and slice values, shows a
 * checklist of its registers, and filters the map to the ticked names. It then hands the map to
 * AppendSectionCommands or AppendReadCommands, which cut each extent into blocks of at most 512
 * bytes and send the commands through storageWriter.
 */
using CarExchangeStorageLib;
using Caching;
using DeviceRegisters;
using ExchangeStorageClient;
using ExtentManagement;
using ML2Mini;
using ScriptAPILib;
using StringTable;
using System;
using System.Collections.Generic;
using System.Windows.Forms;
using System.Xml.Linq;

namespace EcuStorageExchange
{
	internal class StorageReadHelper : ECUHelper
	{
		/// <summary>
		/// Created in the constructor and held as object; CheckStorage casts it to
		/// ExchangeStorageWriter for every command sent.
		/// </summary>
		private object storageWriter;

		private object sessionValue;

		/// <summary>
		/// Null until the first successful OnECUConnected; both Generate methods and the static
		/// wrappers would throw on it before then.
		/// </summary>
		private object registerMap;

		private uint calibrationAddress;

		private uint calibrationSize;

		private uint programAddress;

		private uint programSize;

		private uint registerValue5;

		private uint registerValue6;

		private uint registerValue7;

		/// <summary>
		/// The calibration takes 0x10000 bytes from 0x70000, the program 0x60000 bytes from
		/// 0x10000. A full image holds the program, then the calibration.
		/// </summary>
		public StorageReadHelper(ECUType ecuType) : base(ecuType)
		{
			storageWriter = new ExchangeStorageWriter();
			calibrationAddress = 0x70000u;
			calibrationSize = 0x10000u;
			programAddress = 0x10000u;
			programSize = 0x60000u;
		}

		/// <summary>
		/// One block with the calibration register and the program register. Built once, on the
		/// first connect.
		/// </summary>
		public override bool OnECUConnected(out string message)
		{
			// When the base connect fails, the map is not built and message carries the base's
			// text.
			if (!base.OnECUConnected(out message))
			{
				return false;
			}
			if (registerMap == null)
			{
				registerMap = new RegisterMap();
				AddBlock(registerMap, LocalizedStrings.GetString(64));
				AddRegister(registerMap, LocalizedStrings.GetString(64), LocalizedStrings.GetString(5832), LocalizedStrings.GetString(144), true, true, LocalizedStrings.GetString(170));
				// The calibration's last argument is programSize, the same value
				// GenerateWriteSequence sets as its slice value for a full image; the program
				// range passes 0.
				DefineFixedRange(registerMap, LocalizedStrings.GetString(64), LocalizedStrings.GetString(5832), LocalizedStrings.GetString(104), calibrationAddress, calibrationSize, programSize);
				AddRegister(registerMap, LocalizedStrings.GetString(64), LocalizedStrings.GetString(4990), LocalizedStrings.GetString(78), true, true, LocalizedStrings.GetString(92));
				DefineFixedRange(registerMap, LocalizedStrings.GetString(64), LocalizedStrings.GetString(4990), LocalizedStrings.GetString(5780), programAddress, programSize, 0u);
			}
			return true;
		}

		/// <summary>
		/// The file size picks the registers: a calibration file, or a full image with the
		/// calibration after the program. Any other size shows both accepted sizes. After the
		/// checklist, the chosen ranges are written in blocks of 512 bytes.
		/// </summary>
		public override bool GenerateWriteSequence(ref List<IExchangeStorage> storages, byte[] data, object parameter)
		{
			if (storages == null)
			{
				return false;
			}
			// parameter must be a file path string; FileInfo.Length throws if the file does not
			// exist, and the same path is passed on to AppendSectionCommands.
			long fileLength = GetFileLength(new System.IO.FileInfo((string)parameter));
			// Clears both flags on every register, so only the registers chosen by the file size
			// below end up set.
			ApplyBlockFlags(registerMap, false, false);
			// Example: a 65536-byte (0x10000) file is a calibration alone, with slice value 0; a
			// 458752-byte (0x70000) file is a full image, and the calibration's slice value
			// becomes 0x60000.
			if (fileLength == calibrationSize)
			{
				SetEntryFlags(registerMap, LocalizedStrings.GetString(5832), true, true);
				SetSliceValue(registerMap, LocalizedStrings.GetString(5832), LocalizedStrings.GetString(104), 0u);
			}
			else if (fileLength == programSize + calibrationSize)
			{
				SetEntryFlags(registerMap, LocalizedStrings.GetString(4990), true, true);
				SetEntryFlags(registerMap, LocalizedStrings.GetString(5832), true, true);
				SetSliceValue(registerMap, LocalizedStrings.GetString(5832), LocalizedStrings.GetString(104), programSize);
			}
			else
			{
				// Any other size, even one byte off, shows the two accepted sizes and adds no
				// storage.
				ShowMessage(FormatTwo(LocalizedStrings.GetString(1664), programSize + calibrationSize, calibrationSize));
				return false;
			}
			bool twoColumns = false;
			uint[] registerValues = null;
			string[] registerNames = ((RegisterMap)registerMap).CollectRegisterNames(ref twoColumns, ref registerValues);
			// Two columns are used when the map reports values to show beside the register names.
			uint[] columnWidths = twoColumns ? new uint[] { 70u, 30u } : new uint[] { 100u };
			CoScriptUtilities utilities = new CoScriptUtilitiesClass();
			string selection = (string)ShowCheckListDialog(utilities, LocalizedStrings.GetString(1832), LocalizedStrings.GetString(1878), columnWidths, registerNames, registerValues, true, LocalizedStrings.GetString(348));
			// An empty or null selection returns true and adds no storage, so the caller sees
			// success with nothing queued.
			if (IsEmptyString(selection))
			{
				return true;
			}
			// Split keeps empty entries, so a selection such as "a||b" yields three names, one of
			// them empty.
			FilterRegisters(registerMap, SplitString(selection, new char[] { '|' }));
			return AppendSectionCommands(ref storages, (RegisterMap)registerMap, (string)parameter, LocalizedStrings.GetString(64), 512u);
		}

		public override ECUFunctions[] ecuFunctions
		{
			get
			{
				ECUFunctions[] functions = new ECUFunctions[2];
				functions[0] = ECUFunctions.Write;
				return functions;
			}
		}

		public override string GetProtocolData()
		{
			return (string)GetProtocolResource();
		}

		/// <summary>
		/// No file is read here; parameter is only passed on as the name for AppendReadCommands.
		/// </summary>
		public override bool GenerateReadSequence(ref List<IExchangeStorage> storages, object parameter)
		{
			if (storages == null)
			{
				return false;
			}
			// Sets the calibration slice back to 0, replacing the programSize a full-image write
			// may have left in the shared map.
			SetSliceValue(registerMap, LocalizedStrings.GetString(5832), LocalizedStrings.GetString(104), 0u);
			SetSliceFlag(registerMap, LocalizedStrings.GetString(4990), LocalizedStrings.GetString(5780), true);
			// Sets both flags on every register, where the write path clears them all and sets
			// only the registers matching the file size.
			ApplyBlockFlags(registerMap, true, true);
			bool twoColumns = false;
			uint[] registerValues = null;
			string[] registerNames = ((RegisterMap)registerMap).CollectRegisterNames(ref twoColumns, ref registerValues);
			uint[] columnWidths = new uint[1];
			columnWidths[0] = 100u;
			if (twoColumns)
			{
				columnWidths = new uint[2];
				columnWidths[0] = 70u;
				columnWidths[1] = 30u;
			}
			CoScriptUtilities utilities = new CoScriptUtilitiesClass();
			string selection = (string)ShowCheckListDialog(utilities, LocalizedStrings.GetString(222), LocalizedStrings.GetString(268), columnWidths, registerNames, registerValues, true, LocalizedStrings.GetString(348));
			if (IsEmptyString(selection))
			{
				return true;
			}
			FilterRegisters(registerMap, SplitString(selection, new char[] { '|' }));
			return AppendReadCommands(ref storages, (RegisterMap)registerMap, (string)parameter, LocalizedStrings.GetString(64), 512u);
		}

		/// <summary>
		/// Builds one storage: an opening command, then for each extent a header and block reads,
		/// then one layout command per section, then a closing command. It returns false at the
		/// first rejected command and returns true without adding a storage when there are neither
		/// extents nor sections.
		/// </summary>
		private bool AppendReadCommands(ref List<IExchangeStorage> storages, RegisterMap registers, string name, string prefix, uint blockSize)
		{
			ExtentTable extents = null;
			List<ConfigRepository.Section> sections = null;
			// Both lists must come back non-null; the Count wrappers below cast and dereference
			// them.
			registers.GetRegisterInfo(prefix, name, out extents, out sections);
			if (GetEntryCount(extents.Extents) <= 0 && GetModuleCount(sections) <= 0)
			{
				return true;
			}
			IExchangeStorage storage = new CoExchangeStorageClass();
			storages.Add(storage);
			SetScriptEvent(storage, LocalizedStrings.GetString(5890), LocalizedStrings.GetString(5926));
			if (!CheckStorage(storageWriter, storage, LocalizedStrings.GetString(6084)))
			{
				return false;
			}
			if (GetEntryCount(extents.Extents) > 0)
			{
				if (!CheckStorage(storageWriter, storage, ConcatThree(LocalizedStrings.GetString(414), prefix, LocalizedStrings.GetString(450))))
				{
					return false;
				}
				foreach (ExtentTable.Extent extent in extents.Extents)
				{
					// The header formats each extent twice, once as Start with Length and once as
					// Start with Length - 1, e.g. 0x70000 with 0x10000 and with 0xFFFF.
					if (!CheckStorage(storageWriter, storage, ConcatArray(new string[]
					{
						LocalizedStrings.GetString(6142),
						prefix,
						LocalizedStrings.GetString(6188),
						(string)FormatTwo(LocalizedStrings.GetString(6236), extent.Start, extent.Length),
						LocalizedStrings.GetString(6272),
						prefix,
						LocalizedStrings.GetString(6462),
						(string)FormatTwo(LocalizedStrings.GetString(6494), extent.Start, extent.Length - 1u),
						LocalizedStrings.GetString(6624)
					})))
					{
						return false;
					}
					// Only the last block may be shorter than blockSize. With 512, the
					// 0x10000-byte calibration gives 128 reads at 0x70000, 0x70200, up to 0x7FE00;
					// a 0x300-byte extent gives 0x200, then 0x100.
					uint offset = 0u;
					while (offset < extent.Length)
					{
						uint address = extent.Start + offset;
						uint size = (extent.Length - offset >= blockSize) ? blockSize : (extent.Length - offset);
						if (!CheckStorage(storageWriter, storage, FormatTwo(ConcatThree(LocalizedStrings.GetString(476), prefix, LocalizedStrings.GetString(508)), address, size)))
						{
							return false;
						}
						offset += size;
					}
				}
			}
			if (GetModuleCount(sections) > 0)
			{
				foreach (ConfigRepository.Section section in sections)
				{
					// Each option appends one formatted line with its position in the Options
					// enumeration and its Left, Top and Width.
					string layout = LocalizedStrings.GetString(598);
					int index = 0;
					foreach (ConfigRepository.LayoutOption option in section.Options.Values)
					{
						layout = (string)ConcatStrings(layout, FormatWithArgs(LocalizedStrings.GetString(5134), new object[] { index, option.Left, option.Top, option.Width }));
						index++;
					}
					// One command per section, joining the accumulated layout, a prefixed command,
					// the output path with one substring replaced, and a terminator.
					if (!CheckStorage(storageWriter, storage, ConcatFour(layout, FormatWithArgs(ConcatThree(LocalizedStrings.GetString(414), prefix, LocalizedStrings.GetString(1182)), new object[0]), ReplaceText(section.OutputPath, LocalizedStrings.GetString(1512), LocalizedStrings.GetString(1518)), LocalizedStrings.GetString(1526))))
					{
						return false;
					}
				}
			}
			// The closing command's send result becomes the method's result.
			return CheckStorage(storageWriter, storage, LocalizedStrings.GetString(1580));
		}

		/// <summary>
		/// Same shape as AppendReadCommands, with three differences. Sections go before extents,
		/// and the shared prefixed command is sent only when sections exist. Each option becomes
		/// its own command with the source path and then Width, Top and Left, in that order.
		/// </summary>
		private bool AppendSectionCommands(ref List<IExchangeStorage> storages, RegisterMap registers, string name, string prefix, uint blockSize)
		{
			ExtentTable extents = null;
			List<ConfigRepository.Section> sections = null;
			registers.GetRegisterInfo(prefix, name, out extents, out sections);
			if (GetEntryCount(extents.Extents) <= 0 && GetModuleCount(sections) <= 0)
			{
				return true;
			}
			IExchangeStorage storage = new CoExchangeStorageClass();
			storages.Add(storage);
			SetScriptEvent(storage, LocalizedStrings.GetString(5890), LocalizedStrings.GetString(5926));
			if (!CheckStorage(storageWriter, storage, LocalizedStrings.GetString(6978)))
			{
				return false;
			}
			if (GetModuleCount(sections) > 0)
			{
				if (!CheckStorage(storageWriter, storage, ConcatThree(LocalizedStrings.GetString(414), prefix, LocalizedStrings.GetString(450))))
				{
					return false;
				}
				foreach (ConfigRepository.Section section in sections)
				{
					foreach (ConfigRepository.LayoutOption option in section.Options.Values)
					{
						if (!CheckStorage(storageWriter, storage, FormatWithArgs(ConcatThree(LocalizedStrings.GetString(414), prefix, LocalizedStrings.GetString(7142)), new object[] { ReplaceText(section.SourcePath, LocalizedStrings.GetString(1512), LocalizedStrings.GetString(1518)), option.Width, option.Top, option.Left })))
						{
							return false;
						}
					}
				}
			}
			if (GetEntryCount(extents.Extents) > 0)
			{
				foreach (ExtentTable.Extent extent in extents.Extents)
				{
					// Each extent gets a header with Start and Length, then the same block
					// splitting as the read path.
					if (!CheckStorage(storageWriter, storage, FormatTwo(ConcatThree(LocalizedStrings.GetString(2300), prefix, LocalizedStrings.GetString(508)), extent.Start, extent.Length)))
					{
						return false;
					}
					uint offset = 0u;
					while (offset < extent.Length)
					{
						uint address = extent.Start + offset;
						uint size = (extent.Length - offset >= blockSize) ? blockSize : (extent.Length - offset);
						if (!CheckStorage(storageWriter, storage, FormatTwo(ConcatThree(LocalizedStrings.GetString(2334), prefix, LocalizedStrings.GetString(508)), address, size)))
						{
							return false;
						}
						offset += size;
					}
				}
			}
			return CheckStorage(storageWriter, storage, LocalizedStrings.GetString(7316));
		}

		/// <summary>
		/// The wrappers from here on take object arguments and cast them, so an argument of any
		/// other type throws InvalidCastException.
		/// </summary>
		internal static void RaiseErrorEvent(object OP_0, object OP_1)
		{
			((ECUHelper)OP_0).FireOnError((ML2Mini.ErrorEventArgs)OP_1);
		}

		internal static object GetProtocolResource()
		{
			return ML2Mini.Properties.Resources.GetProtocolTemplate();
		}

		internal static object GetManagerProtocol(object OP_0)
		{
			return ((CarAPILib.IProtocolManager)OP_0).Protocol;
		}

		internal static object GetProtocolScript(object OP_0)
		{
			return ((ECUConfiguratorLib.IProtocol)OP_0).Script;
		}

		internal static object GetScriptHost(object OP_0)
		{
			return ((ECUConfiguratorLib.IScript)OP_0).ScriptHost;
		}

		internal static object EvaluateScript(object OP_0, object OP_1, double OP_2)
		{
			return ((IScriptHost)OP_0).Evaluate((string)OP_1, OP_2);
		}

		internal static object ParseXml(object OP_0)
		{
			return XDocument.Parse((string)OP_0);
		}

		internal static object GetXmlRoot(object OP_0)
		{
			return ((XDocument)OP_0).Root;
		}

		internal static object ToXName(object OP_0)
		{
			return (XName)(string)OP_0;
		}

		internal static object GetXmlAttribute(object OP_0, object OP_1)
		{
			return ((XElement)OP_0).Attribute((XName)OP_1);
		}

		internal static object GetAttributeValue(object OP_0)
		{
			return ((XAttribute)OP_0).Value;
		}

		/// <summary>
		/// OP_1 is the base; Convert.ToUInt32 accepts only 2, 8, 10 or 16 and throws on any other
		/// base or on digits invalid for it.
		/// </summary>
		internal static uint ParseUInt32(object OP_0, int OP_1)
		{
			return Convert.ToUInt32((string)OP_0, OP_1);
		}

		internal static object FormatString(object OP_0, object OP_1)
		{
			return string.Format((string)OP_0, OP_1);
		}

		internal static object ConcatStrings(object OP_0, object OP_1)
		{
			return string.Concat((string)OP_0, (string)OP_1);
		}

		internal static void AddBlock(object OP_0, object OP_1)
		{
			((RegisterMap)OP_0).AddBlock((string)OP_1);
		}

		internal static void AddRegister(object OP_0, object OP_1, object OP_2, object OP_3, bool OP_4, bool OP_5, object OP_6)
		{
			((RegisterMap)OP_0).AddRegister((string)OP_1, (string)OP_2, (string)OP_3, OP_4, OP_5, (string)OP_6);
		}

		internal static void DefineFixedRange(object OP_0, object OP_1, object OP_2, object OP_3, uint OP_4, uint OP_5, uint OP_6)
		{
			((RegisterMap)OP_0).DefineFixedRange((string)OP_1, (string)OP_2, (string)OP_3, OP_4, OP_5, OP_6);
		}

		internal static void SetSliceValue(object OP_0, object OP_1, object OP_2, uint OP_3)
		{
			((RegisterMap)OP_0).SetSliceValue((string)OP_1, (string)OP_2, OP_3);
		}

		internal static void SetSliceFlag(object OP_0, object OP_1, object OP_2, bool OP_3)
		{
			((RegisterMap)OP_0).SetSliceFlag((string)OP_1, (string)OP_2, OP_3);
		}

		internal static void ApplyBlockFlags(object OP_0, bool OP_1, bool OP_2)
		{
			((RegisterMap)OP_0).ApplyBlockFlags(OP_1, OP_2);
		}

		internal static object ShowCheckListDialog(object OP_0, object OP_1, object OP_2, object OP_3, object OP_4, object OP_5, bool OP_6, object OP_7)
		{
			return ((IScriptUtilities)OP_0).ShowCheckList((string)OP_1, (string)OP_2, OP_3, OP_4, OP_5, OP_6, (string)OP_7);
		}

		/// <summary>
		/// True for null as well as for an empty string.
		/// </summary>
		internal static bool IsEmptyString(object OP_0)
		{
			return string.IsNullOrEmpty((string)OP_0);
		}

		internal static object SplitString(object OP_0, object OP_1)
		{
			return ((string)OP_0).Split((char[])OP_1);
		}

		internal static void FilterRegisters(object OP_0, object OP_1)
		{
			((RegisterMap)OP_0).FilterRegisters((string[])OP_1);
		}

		internal static int GetEntryCount(object OP_0)
		{
			return ((List<ExtentTable.Extent>)OP_0).Count;
		}

		internal static int GetModuleCount(object OP_0)
		{
			return ((List<ConfigRepository.Section>)OP_0).Count;
		}

		internal static void SetScriptEvent(object OP_0, object OP_1, object OP_2)
		{
			((IExchangeStorage)OP_0).SetScriptEventByName((string)OP_1, (string)OP_2);
		}

		/// <summary>
		/// Returns the writer's send result; each caller returns false as soon as it is false.
		/// </summary>
		internal static bool CheckStorage(object OP_0, object OP_1, object OP_2)
		{
			return ((ExchangeStorageWriter)OP_0).SendExchangeData((IExchangeStorage)OP_1, (string)OP_2);
		}

		internal static object ConcatThree(object OP_0, object OP_1, object OP_2)
		{
			return string.Concat((string)OP_0, (string)OP_1, (string)OP_2);
		}

		internal static object FormatTwo(object OP_0, object OP_1, object OP_2)
		{
			return string.Format((string)OP_0, OP_1, OP_2);
		}

		internal static object ConcatArray(object OP_0)
		{
			return string.Concat((string[])OP_0);
		}

		internal static object FormatWithArgs(object OP_0, object OP_1)
		{
			return string.Format((string)OP_0, (object[])OP_1);
		}

		internal static object ReplaceText(object OP_0, object OP_1, object OP_2)
		{
			return ((string)OP_0).Replace((string)OP_1, (string)OP_2);
		}

		internal static object ConcatFour(object OP_0, object OP_1, object OP_2, object OP_3)
		{
			return string.Concat((string)OP_0, (string)OP_1, (string)OP_2, (string)OP_3);
		}

		/// <summary>
		/// Throws FileNotFoundException when the path names no existing file.
		/// </summary>
		internal static long GetFileLength(object OP_0)
		{
			return ((System.IO.FileInfo)OP_0).Length;
		}

		internal static void SetEntryFlags(object OP_0, object OP_1, bool OP_2, bool OP_3)
		{
			((RegisterMap)OP_0).SetEntryFlags((string)OP_1, OP_2, OP_3);
		}

		internal static DialogResult ShowMessage(object OP_0)
		{
			return MessageBox.Show((string)OP_0);
		}
	}
}
