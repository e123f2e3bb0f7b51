/*
 * Builds a Windows Forms window whose constructor creates the controls, reads a caption text from
 * an XML file under the user's application data folder, logs it and shows it as the window title,
 * then fills the ECU selector and runs further setup steps in a fixed order. The selector is a
 * flat ComboBox list in which each group header row is followed by member rows that point back to
 * it, with a few rows that belong to no group. The API, connection and sequence objects are held
 * in static fields, so all instances of the form share them rather than each owning its own.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Windows.Forms;
using System.Xml;
using CarAPILib;
using CarExchangeStorageLib;
using IExchangeStorage = CarExchangeStorageLib.IExchangeStorage;
using ServiceAPILib;

namespace ML2Mini
{

    public partial class ML2Mini : Form
	{

		/// <summary>
		/// Static, so the flag belongs to the class rather than to one window; the constructor does
		/// not change it.
		/// </summary>
		private static bool isInitialized;

		/// <summary>
		/// Starts as the default localized text, which is also the fallback the constructor assigns
		/// when the XML lookup fails, so the caption is the same whether or not a file was read.
		/// </summary>
		private string statusMessage = StringTable.LocalizedStrings.GetString(10916);
		private CoLogHelper logHelper = new CoLogHelperClass();
		/// <summary>
		/// Created unstarted; the constructor does not start it.
		/// </summary>
		private System.Diagnostics.Stopwatch stopwatch = new Stopwatch();
		private ECUHelper ecuHelper;

		/// <summary>
		/// These three start as null and are static, so any value assigned later is shared by every
		/// instance of the form.
		/// </summary>
		private static CarAPIUtilities.CarAPIUtilities carApi = null;
		private static IConnectionControl connectionControl = null;
		private static CoSequenceExecutor sequenceExecutor = null;

		private Dictionary<int, DataPoint> dataPoints = new Dictionary<int, DataPoint>();
		private List<IExchangeStorage> exchangeStorages = null;

		private int attemptCount;
		private bool isRunning;

		private System.ComponentModel.IContainer components = null;
		private System.Windows.Forms.Button B_SaveFile;
		private System.Windows.Forms.Label statusLabel2;
		private System.Windows.Forms.ProgressBar progressBar;
		private System.Windows.Forms.Button flashButton;
		private System.Windows.Forms.OpenFileDialog openFileDialog;
		private System.Windows.Forms.ComboBox ecuComboBox;
		private System.Windows.Forms.Label infoLabel;
		private System.Windows.Forms.Label detailLabel;
		private System.Windows.Forms.CheckBox optionCheckBox;
		private System.Windows.Forms.LinkLabel helpLink;
		private System.Windows.Forms.WebBrowser browser;
		private System.Windows.Forms.LinkLabel downloadLink;
		private System.Windows.Forms.Button saveButton;
		private System.Windows.Forms.SaveFileDialog saveFileDialog;
		private System.Windows.Forms.Label statusLabel;
		private System.Windows.Forms.Timer pollTimer;
		private System.Windows.Forms.Button cancelButton;

		public ML2Mini()
			: base()
		{
			// Must run first: it creates the designer controls such as ecuComboBox, and
			// PopulateEcuList below would hit a null combo box if it ran earlier.
			this.InitializeComponent();

			// Plain string concatenation, so the localized suffix must carry its own path
			// separator for the result to point inside the application data folder.
			string path = Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData) + StringTable.LocalizedStrings.GetString(10994);
			XmlDocument xml = new XmlDocument();
			// With no resolver, Load does not fetch external DTDs or entities that the file might
			// reference.
			xml.XmlResolver = null;
			try
			{
				xml.Load(path);
				// If the XPath matches no node, SelectSingleNode returns null and reading
				// InnerText throws NullReferenceException, which the catch below treats the same
				// as a missing or malformed file.
				this.statusMessage = StringTable.LocalizedStrings.GetString(11058) + xml.SelectSingleNode(StringTable.LocalizedStrings.GetString(11096)).InnerText;
			}
			catch (Exception)
			{
				// Any exception, whether the file is absent, unreadable, not well-formed or lacks
				// the node, resets the message to the default; no error is shown to the user.
				this.statusMessage = StringTable.LocalizedStrings.GetString(10916);
			}

			// The message, loaded or default, is logged at info level and then used as the window
			// caption.
			this.logHelper.Log(LogStringType.lstInfo, this.statusMessage);
			this.Text = this.statusMessage;

			// The list is filled before ConnectSelectedEcu is called, so that call sees a
			// populated combo box rather than an empty one.
			this.PopulateEcuList();
			this.ConnectSelectedEcu();
			this.ApplyCompactLayout(false);
			this.PopulateItems();
		}

		private void PopulateEcuList()
		{
			ComboBoxItem item;

			// Clearing first means a repeated call rebuilds the list instead of appending a second
			// set of rows.
			this.ecuComboBox.Items.Clear();

			// Header rows pass 65535 as the third argument and null as the last; member rows pass
			// a small number and the header as the last argument. The item variable holds the
			// current header, so each member added after it links to that header until item is
			// reassigned for the next group.
			item = new ComboBoxItem(StringTable.LocalizedStrings.GetString(11214), ECUHelper.ECUType.GROUP_ME17_9_7, 65535, false, StringTable.LocalizedStrings.GetString(11244), null);
			// Only header rows have GroupItem set here. Member rows keep whatever default
			// ComboBoxItem gives them.
			item.GroupItem = true;
			// Items show in the order added, so each header is added before its members to appear
			// directly above them.
			this.ecuComboBox.Items.Add(item);
			this.ecuComboBox.Items.Add(new ComboBoxItem(StringTable.LocalizedStrings.GetString(11292), ECUHelper.ECUType.ME17_9_7_VAZ, 0, false, StringTable.LocalizedStrings.GetString(11320), item));
			this.ecuComboBox.Items.Add(new ComboBoxItem(StringTable.LocalizedStrings.GetString(11402), ECUHelper.ECUType.ME17_9_7_UAZ_M_E3, 0, false, StringTable.LocalizedStrings.GetString(11320), item));
			this.ecuComboBox.Items.Add(new ComboBoxItem(StringTable.LocalizedStrings.GetString(11434), ECUHelper.ECUType.ME17_9_7_UAZ_ME_E3, 0, false, StringTable.LocalizedStrings.GetString(11320), item));
			this.ecuComboBox.Items.Add(new ComboBoxItem(StringTable.LocalizedStrings.GetString(11468), ECUHelper.ECUType.ME17_9_7_UAZ_M_ME_E4, 0, false, StringTable.LocalizedStrings.GetString(11320), item));
			this.ecuComboBox.Items.Add(new ComboBoxItem(StringTable.LocalizedStrings.GetString(11506), ECUHelper.ECUType.ME17_9_7_Repair, 0, false, StringTable.LocalizedStrings.GetString(11564), item));
			this.ecuComboBox.Items.Add(new ComboBoxItem(StringTable.LocalizedStrings.GetString(11652), ECUHelper.ECUType.ME17_9_71, 4, false, StringTable.LocalizedStrings.GetString(11674), item));
			// These two rows pass null as the parent and are not marked as headers, so they stand
			// outside any group even though they follow the first group's members.
			this.ecuComboBox.Items.Add(new ComboBoxItem(StringTable.LocalizedStrings.GetString(11732), ECUHelper.ECUType.M7_9_7, 1, false, StringTable.LocalizedStrings.GetString(11750), null));
			this.ecuComboBox.Items.Add(new ComboBoxItem(StringTable.LocalizedStrings.GetString(11830), ECUHelper.ECUType.EMS3132, 2, false, StringTable.LocalizedStrings.GetString(11848), null));

			// Reassigning item starts a new group; the rows below point at this header. The header
			// and its first member use the same text id, so both show the same label and differ
			// only in GroupItem, ECU type and the numeric argument.
			item = new ComboBoxItem(StringTable.LocalizedStrings.GetString(11908), ECUHelper.ECUType.GROUP_M7_9_8, 65535, false, StringTable.LocalizedStrings.GetString(11244), null);
			item.GroupItem = true;
			this.ecuComboBox.Items.Add(item);
			this.ecuComboBox.Items.Add(new ComboBoxItem(StringTable.LocalizedStrings.GetString(11908), ECUHelper.ECUType.M7_9_8, 3, false, StringTable.LocalizedStrings.GetString(11930), item));
			this.ecuComboBox.Items.Add(new ComboBoxItem(StringTable.LocalizedStrings.GetString(11990), ECUHelper.ECUType.M7_9_8_Repair, 3, false, StringTable.LocalizedStrings.GetString(12040), item));
			this.ecuComboBox.Items.Add(new ComboBoxItem(StringTable.LocalizedStrings.GetString(12100), ECUHelper.ECUType.M7_9_8_Repair, 3, false, StringTable.LocalizedStrings.GetString(12152), item));

			item = new ComboBoxItem(StringTable.LocalizedStrings.GetString(12214), ECUHelper.ECUType.GROUP_M74, 65535, false, StringTable.LocalizedStrings.GetString(11244), null);
			item.GroupItem = true;
			this.ecuComboBox.Items.Add(item);
			this.ecuComboBox.Items.Add(new ComboBoxItem(StringTable.LocalizedStrings.GetString(12258), ECUHelper.ECUType.M74_CAN, 5, false, StringTable.LocalizedStrings.GetString(12278), item));
			this.ecuComboBox.Items.Add(new ComboBoxItem(StringTable.LocalizedStrings.GetString(12334), ECUHelper.ECUType.M74_5, 5, false, StringTable.LocalizedStrings.GetString(12348), item));
			this.ecuComboBox.Items.Add(new ComboBoxItem(StringTable.LocalizedStrings.GetString(12412), ECUHelper.ECUType.M74_5_CAN, 5, false, StringTable.LocalizedStrings.GetString(12348), item));
			this.ecuComboBox.Items.Add(new ComboBoxItem(StringTable.LocalizedStrings.GetString(12434), ECUHelper.ECUType.M74_5_Repair, 5, false, StringTable.LocalizedStrings.GetString(12482), item));

			// The header and the first member again share one text id, as in the group built
			// above.
			item = new ComboBoxItem(StringTable.LocalizedStrings.GetString(10224), ECUHelper.ECUType.GROUP_M75, 65535, false, StringTable.LocalizedStrings.GetString(11244), null);
			item.GroupItem = true;
			this.ecuComboBox.Items.Add(item);
			this.ecuComboBox.Items.Add(new ComboBoxItem(StringTable.LocalizedStrings.GetString(10224), ECUHelper.ECUType.M75, 6, false, StringTable.LocalizedStrings.GetString(12560), item));
			this.ecuComboBox.Items.Add(new ComboBoxItem(StringTable.LocalizedStrings.GetString(12610), ECUHelper.ECUType.M75_Repair, 6, false, StringTable.LocalizedStrings.GetString(12654), item));

			item = new ComboBoxItem(StringTable.LocalizedStrings.GetString(12712), ECUHelper.ECUType.GROUP_Mikas12, 65535, false, StringTable.LocalizedStrings.GetString(11244), null);
			item.GroupItem = true;
			this.ecuComboBox.Items.Add(item);
			this.ecuComboBox.Items.Add(new ComboBoxItem(StringTable.LocalizedStrings.GetString(12712), ECUHelper.ECUType.Mikas12, 6, false, StringTable.LocalizedStrings.GetString(12732), item));
			this.ecuComboBox.Items.Add(new ComboBoxItem(StringTable.LocalizedStrings.GetString(12784), ECUHelper.ECUType.Mikas12_Repair, 6, false, StringTable.LocalizedStrings.GetString(12838), item));

			item = new ComboBoxItem(StringTable.LocalizedStrings.GetString(10252), ECUHelper.ECUType.GROUP_M86, 65535, false, StringTable.LocalizedStrings.GetString(11244), null);
			item.GroupItem = true;
			this.ecuComboBox.Items.Add(item);
			this.ecuComboBox.Items.Add(new ComboBoxItem(StringTable.LocalizedStrings.GetString(12904), ECUHelper.ECUType.M86_NoProtect, 6, false, StringTable.LocalizedStrings.GetString(12936), item));
			this.ecuComboBox.Items.Add(new ComboBoxItem(StringTable.LocalizedStrings.GetString(12980), ECUHelper.ECUType.M86_Protect, 6, false, StringTable.LocalizedStrings.GetString(12936), item));
			this.ecuComboBox.Items.Add(new ComboBoxItem(StringTable.LocalizedStrings.GetString(13012), ECUHelper.ECUType.M86_Protect_Repair, 6, false, StringTable.LocalizedStrings.GetString(13056), item));

			// Last group; after its rows are added the method returns without choosing a row, and
			// since Clear resets the selection and Add does not set one, nothing is selected at
			// that point.
			item = new ComboBoxItem(StringTable.LocalizedStrings.GetString(13114), ECUHelper.ECUType.GROUP_Delphi, 65535, false, StringTable.LocalizedStrings.GetString(11244), null);
			item.GroupItem = true;
			this.ecuComboBox.Items.Add(item);
			this.ecuComboBox.Items.Add(new ComboBoxItem(StringTable.LocalizedStrings.GetString(13130), ECUHelper.ECUType.Delphi_MR140, 7, false, StringTable.LocalizedStrings.GetString(13144), item));
			this.ecuComboBox.Items.Add(new ComboBoxItem(StringTable.LocalizedStrings.GetString(13192), ECUHelper.ECUType.Delphi_HV240, 7, false, StringTable.LocalizedStrings.GetString(13206), item));
			this.ecuComboBox.Items.Add(new ComboBoxItem(StringTable.LocalizedStrings.GetString(13254), ECUHelper.ECUType.Delphi_MR140_Repair, 7, false, StringTable.LocalizedStrings.GetString(13302), item));
			this.ecuComboBox.Items.Add(new ComboBoxItem(StringTable.LocalizedStrings.GetString(13364), ECUHelper.ECUType.Delphi_HV240_Repair, 7, false, StringTable.LocalizedStrings.GetString(13412), item));
			this.ecuComboBox.Items.Add(new ComboBoxItem(StringTable.LocalizedStrings.GetString(13474), ECUHelper.ECUType.Delphi_MT05_2, 8, false, StringTable.LocalizedStrings.GetString(13494), item));
			this.ecuComboBox.Items.Add(new ComboBoxItem(StringTable.LocalizedStrings.GetString(13554), ECUHelper.ECUType.Delphi_MT05_2, 8, false, StringTable.LocalizedStrings.GetString(13608), item));
		}
	}
}
