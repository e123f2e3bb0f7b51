/*
 * A two-tab dialog that shows the license state of an attached dongle, applies a license update
 * file to it, copies its serial to the clipboard, and exports a service log. The constructor
 * stores a mode flag and an optional connection control. On Load, device mode disables the dongle
 * panel and shows the parameter tab; otherwise ReadDongleState fills the status labels first.
 * Every dongle access follows the same order: a device is initialised read-only to get a GUID,
 * then released, and that GUID opens the dongle utility, which is closed after use.
 */
using System;
using System.IO;
using System.Drawing;
using System.Windows.Forms;
using System.Text;
using CarAPILib;
using ServiceAPILib;
using DiscoAPILib;
using ScriptAPILib;

namespace ML2Mini
{
	public class Service : System.Windows.Forms.Form
	{
		private System.ComponentModel.IContainer components;
		  // ============================================================

		// Whether this popup is being opened in device mode.
		//	
		bool OpenedDeviceMode = false;
		// ============================================================

		private System.Windows.Forms.OpenFileDialog openFileDialog1;
		private System.Windows.Forms.SaveFileDialog saveFileDialog1;
		private System.Windows.Forms.TabControl OptionsControl;
		private System.Windows.Forms.TabPage deviceTab;
		private System.Windows.Forms.TabPage paramTab;
		private System.Windows.Forms.LinkLabel UpdateParamLabel;
		private System.Windows.Forms.Panel deviceTypeSelector;
		private System.Windows.Forms.Label ExpectedLabel;
		private System.Windows.Forms.LinkLabel UpdateDongleLabel;
		private System.Windows.Forms.Label gerateLabel;
		private System.Windows.Forms.LinkLabel savelogLabel;
		private System.Windows.Forms.Label LabelDongleConnectionStatusA;
		private System.Windows.Forms.Label LabelDongleConnectionStatusB;
		private System.Windows.Forms.StatusStrip statusStrip1;
		/// <summary>
		/// May be null, in which case ExportDatabaseToFile writes the log without the storage
		/// section.
		/// </summary>
		private IConnectionControl m_ConnectionControl = null;

		private void InitializeComponent()
		{
			this.openFileDialog1 = new System.Windows.Forms.OpenFileDialog();
			this.saveFileDialog1 = new System.Windows.Forms.SaveFileDialog();
			this.OptionsControl = new System.Windows.Forms.TabControl();
			this.deviceTab = new System.Windows.Forms.TabPage();
			this.deviceTypeSelector = new System.Windows.Forms.Panel();
			this.ExpectedLabel = new System.Windows.Forms.Label();
			this.UpdateDongleLabel = new System.Windows.Forms.LinkLabel();
			this.gerateLabel = new System.Windows.Forms.Label();
			this.savelogLabel = new System.Windows.Forms.LinkLabel();
			this.LabelDongleConnectionStatusA = new System.Windows.Forms.Label();
			this.LabelDongleConnectionStatusB = new System.Windows.Forms.Label();
			this.paramTab = new System.Windows.Forms.TabPage();
			this.statusStrip1 = new System.Windows.Forms.StatusStrip();
			this.UpdateParamLabel = new System.Windows.Forms.LinkLabel();
			this.OptionsControl.SuspendLayout();
			this.deviceTab.SuspendLayout();
			this.deviceTypeSelector.SuspendLayout();
			this.paramTab.SuspendLayout();
			this.SuspendLayout();
			//
			// openFileDialog1
			//
			this.openFileDialog1.FileName = "openFileDialog1";
			//
			// saveFileDialog1
			//
			this.saveFileDialog1.DefaultExt = StringTable.LocalizedStrings.GetString(16864);
			//
			// OptionsControl
			//
			this.OptionsControl.Controls.Add(this.deviceTab);
			this.OptionsControl.Controls.Add(this.paramTab);
			this.OptionsControl.Dock = System.Windows.Forms.DockStyle.Fill;
			this.OptionsControl.Location = new System.Drawing.Point(0, 0);
			this.OptionsControl.Name = "OptionsControl";
			this.OptionsControl.SelectedIndex = 0;
			this.OptionsControl.Size = new System.Drawing.Size(486, 126);
			this.OptionsControl.TabIndex = 7;
			//
			// deviceTab
			//
			this.deviceTab.Controls.Add(this.deviceTypeSelector);
			this.deviceTab.Location = new System.Drawing.Point(4, 22);
			this.deviceTab.Name = "deviceTab";
			this.deviceTab.Padding = new System.Windows.Forms.Padding(3);
			this.deviceTab.Size = new System.Drawing.Size(478, 100);
			this.deviceTab.TabIndex = 0;
			this.deviceTab.Text = "deviceTab";
			this.deviceTab.UseVisualStyleBackColor = true;
			//
			// deviceTypeSelector
			//
			this.deviceTypeSelector.Controls.Add(this.ExpectedLabel);
			this.deviceTypeSelector.Controls.Add(this.UpdateDongleLabel);
			this.deviceTypeSelector.Controls.Add(this.gerateLabel);
			this.deviceTypeSelector.Controls.Add(this.savelogLabel);
			this.deviceTypeSelector.Controls.Add(this.LabelDongleConnectionStatusA);
			this.deviceTypeSelector.Controls.Add(this.LabelDongleConnectionStatusB);
			this.deviceTypeSelector.Dock = System.Windows.Forms.DockStyle.Fill;
			this.deviceTypeSelector.Location = new System.Drawing.Point(3, 3);
			this.deviceTypeSelector.Name = "deviceTypeSelector";
			this.deviceTypeSelector.Size = new System.Drawing.Size(472, 94);
			this.deviceTypeSelector.TabIndex = 0;
			//
			// ExpectedLabel
			//
			this.ExpectedLabel.AutoSize = true;
			this.ExpectedLabel.Location = new System.Drawing.Point(5, 9);
			this.ExpectedLabel.Name = "ExpectedLabel";
			this.ExpectedLabel.Size = new System.Drawing.Size(150, 13);
			this.ExpectedLabel.TabIndex = 8;
			this.ExpectedLabel.Text = "DongleExpectedLabel";
			//
			// UpdateDongleLabel
			//
			this.UpdateDongleLabel.AutoSize = true;
			this.UpdateDongleLabel.Location = new System.Drawing.Point(166, 55);
			this.UpdateDongleLabel.Name = "UpdateDongleLabel";
			this.UpdateDongleLabel.Size = new System.Drawing.Size(147, 13);
			this.UpdateDongleLabel.TabIndex = 11;
			this.UpdateDongleLabel.TabStop = true;
			this.UpdateDongleLabel.Text = "UpdateDongleLabel";
			this.UpdateDongleLabel.LinkClicked += new System.Windows.Forms.LinkLabelLinkClickedEventHandler(this.UpdateDongleLabel_LinkClicked);
			//
			// gerateLabel
			//
			this.gerateLabel.AutoSize = true;
			this.gerateLabel.Location = new System.Drawing.Point(5, 31);
			this.gerateLabel.Name = "gerateLabel";
			this.gerateLabel.Size = new System.Drawing.Size(150, 13);
			this.gerateLabel.TabIndex = 6;
			this.gerateLabel.Text = "DongleGenerationLabel";
			//
			// savelogLabel
			//
			this.savelogLabel.AutoSize = true;
			this.savelogLabel.Location = new System.Drawing.Point(5, 55);
			this.savelogLabel.Name = "savelogLabel";
			this.savelogLabel.Size = new System.Drawing.Size(148, 13);
			this.savelogLabel.TabIndex = 10;
			this.savelogLabel.TabStop = true;
			this.savelogLabel.Text = "Save/Open Service Log File...";
			this.savelogLabel.LinkClicked += new System.Windows.Forms.LinkLabelLinkClickedEventHandler(this.CopySerial_LinkClicked);
			//
			// LabelDongleConnectionStatusA
			//
			this.LabelDongleConnectionStatusA.AutoSize = true;
			this.LabelDongleConnectionStatusA.Location = new System.Drawing.Point(161, 31);
			this.LabelDongleConnectionStatusA.Name = "LabelDongleConnectionStatusA";
			this.LabelDongleConnectionStatusA.Size = new System.Drawing.Size(10, 13);
			this.LabelDongleConnectionStatusA.TabIndex = 7;
			this.LabelDongleConnectionStatusA.Text = "DongleConnectionStatus";
			//
			// LabelDongleConnectionStatusB
			//
			this.LabelDongleConnectionStatusB.AutoSize = true;
			this.LabelDongleConnectionStatusB.Location = new System.Drawing.Point(161, 9);
			this.LabelDongleConnectionStatusB.Name = "LabelDongleConnectionStatusB";
			this.LabelDongleConnectionStatusB.Size = new System.Drawing.Size(10, 13);
			this.LabelDongleConnectionStatusB.TabIndex = 9;
			this.LabelDongleConnectionStatusB.Text = "DongleConnectionStatus";
			//
			// paramTab
			//
			this.paramTab.Controls.Add(this.statusStrip1);
			this.paramTab.Controls.Add(this.UpdateParamLabel);
			this.paramTab.Location = new System.Drawing.Point(4, 22);
			this.paramTab.Name = "paramTab";
			this.paramTab.Padding = new System.Windows.Forms.Padding(3);
			this.paramTab.Size = new System.Drawing.Size(478, 100);
			this.paramTab.TabIndex = 1;
			this.paramTab.Text = "paramTab";
			this.paramTab.UseVisualStyleBackColor = true;
			//
			// statusStrip1
			//
			this.statusStrip1.Location = new System.Drawing.Point(3, 75);
			this.statusStrip1.Name = "statusStrip1";
			this.statusStrip1.Size = new System.Drawing.Size(472, 22);
			this.statusStrip1.TabIndex = 8;
			this.statusStrip1.Text = "statusStrip1";
			//
			// UpdateParamLabel
			//
			this.UpdateParamLabel.AutoSize = true;
			this.UpdateParamLabel.Location = new System.Drawing.Point(170, 35);
			this.UpdateParamLabel.Name = "UpdateParamLabel";
			this.UpdateParamLabel.Size = new System.Drawing.Size(120, 13);
			this.UpdateParamLabel.TabIndex = 7;
			this.UpdateParamLabel.TabStop = true;
			this.UpdateParamLabel.Text = "UpdateParamLabel";
			this.UpdateParamLabel.LinkClicked += new System.Windows.Forms.LinkLabelLinkClickedEventHandler(this.ExportServiceLog_LinkClicked);
			//
			// Service
			//
			this.AutoScaleDimensions = new System.Drawing.SizeF(6F, 13F);
			this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
			this.ClientSize = new System.Drawing.Size(486, 126);
			this.Controls.Add(this.OptionsControl);
			this.Name = "Service";
			this.Text = StringTable.LocalizedStrings.GetString(16438);
			this.Load += new System.EventHandler(this.ServiceForm_Load);
			this.OptionsControl.ResumeLayout(false);
			this.deviceTab.ResumeLayout(false);
			this.deviceTypeSelector.ResumeLayout(false);
			this.deviceTypeSelector.PerformLayout();
			this.paramTab.ResumeLayout(false);
			this.paramTab.PerformLayout();
			this.ResumeLayout(false);
		}


		/// <summary>
		/// Only stores state; the dongle is not read until the form's Load event, which reads
		/// OpenedDeviceMode.
		/// </summary>
		public Service(bool openedDeviceMode, IConnectionControl connectionControl)
		{
			//
			// Required for Windows Form Designer support
			//
			InitializeComponent();
			this.OpenedDeviceMode = openedDeviceMode;
			m_ConnectionControl = connectionControl;
		}


		/// <summary>
		/// Clean up any resources being used.
		/// </summary>
		protected override void Dispose(bool disposing)
		{
			if (disposing)
			{
				if (components != null)
				{
					components.Dispose();
				}
			}
			base.Dispose(disposing);
		}

		private void ServiceForm_Load(object sender, System.EventArgs e)
		{

			if (OpenedDeviceMode)
			{
				deviceTypeSelector.Enabled = false;
				// The tab is looked up by the Name key set in InitializeComponent, so renaming the
				// page breaks this selection.
				OptionsControl.SelectedTab = OptionsControl.TabPages["paramTab"];
			}
			else
			{
				// Any failure inside returns early and leaves both status labels at their designer
				// text.
				ReadDongleState();
				deviceTypeSelector.Enabled = true;
				OptionsControl.SelectedTab = OptionsControl.TabPages["deviceTab"];
			}
		}

		private void ReadDongleState()
		{
			IDevice device = new CoDiscoAPIClass();
			string name = StringTable.LocalizedStrings.GetString(13682);
			string version = StringTable.LocalizedStrings.GetString(13696);

			// InitEx takes name and version by ref, so the error message shows the name as it is
			// after the call.
			if (!device.InitEx(ref name, ref version, DeviceOpenMode.ReadOnly, DeviceUpdateMode.NoUpdate))
			{
				MessageBox.Show(StringTable.LocalizedStrings.GetString(17642) + name + StringTable.LocalizedStrings.GetString(17706), StringTable.LocalizedStrings.GetString(4500), MessageBoxButtons.OK, MessageBoxIcon.Hand);
				return;
			}
			// The GUID is read before Uninit because the device object is released right away.
			byte[] guid = (byte[])device.GUID;
			device.Uninit();

			CoSenselockUtilityClass dng = new CoSenselockUtilityClass();
			// Open can fail either by returning false or by throwing, and each case shows a
			// different message.
			try
			{
				if (!dng.Open(guid))
				{
					MessageBox.Show(StringTable.LocalizedStrings.GetString(13702));
					return;
				}
			}
			catch (Exception)
			{
				MessageBox.Show(StringTable.LocalizedStrings.GetString(13924));
				return;
			}

			string updateInfo = "";
			bool showSerial;
			// Every named state shows the serial, and only the default state hides it. For
			// Outdated with update index 3, updateInfo is the table prefix followed by "3".
			switch (dng.LicenseFileState)
			{
				case LicenseFileStateInfo.Invalid:
					LabelDongleConnectionStatusA.Text = StringTable.LocalizedStrings.GetString(17908);
					showSerial = true;
					break;
				case LicenseFileStateInfo.Expired:
					LabelDongleConnectionStatusA.Text = StringTable.LocalizedStrings.GetString(17844);
					showSerial = true;
					break;
				case LicenseFileStateInfo.VersionMismatch:
					LabelDongleConnectionStatusA.Text = StringTable.LocalizedStrings.GetString(17772);
					showSerial = true;
					break;
				case LicenseFileStateInfo.Outdated:
					LabelDongleConnectionStatusA.Text = StringTable.LocalizedStrings.GetString(17962);
					updateInfo = StringTable.LocalizedStrings.GetString(18022) + dng.LicenseFileUpdateIndex;
					showSerial = true;
					break;
				default:
					LabelDongleConnectionStatusA.Text = StringTable.LocalizedStrings.GetString(18028);
					showSerial = false;
					break;
			}

			if (showSerial)
			{
				byte[] serial = (byte[])dng.deviceSerial;
				// Each byte is formatted with a format string from the table, the results are
				// joined with no separator, and any update info is appended.
				LabelDongleConnectionStatusB.Text = string.Join(string.Empty, Array.ConvertAll(serial, b => b.ToString(StringTable.LocalizedStrings.GetString(19164)))) + updateInfo;
			}
			else
			{
				// The designer placeholder acts as a sentinel that CopySerial_LinkClicked checks
				// before copying.
				LabelDongleConnectionStatusB.Text = "DongleConnectionStatus";
			}
			dng.Close();
		}

		public void SaveAndOpenLogFile()
		{
			// The variable's value is joined directly to the file name with no separator added. If
			// the variable is unset, the null concatenates as empty, so the result is a relative
			// "ServiceLog.xml".
			string currentServiceFilePath = Environment.GetEnvironmentVariable("MLBEVO_CALIBRATIONDATABASE_EXPORT");
			string newFileName = currentServiceFilePath + "ServiceLog.xml";

			ExportDatabaseToFile(newFileName);
			// Opens the written file with whatever application the shell associates with it.
			System.Diagnostics.Process.Start(newFileName);
		}

		private void ExportDatabaseToFile(string fileName)
		{
			ILogHelper logHelper = new CoLogHelperClass();

			if (m_ConnectionControl != null)
			{
				CarExchangeStorageLib.IExchangeStorage exchangeStorage = (CarExchangeStorageLib.IExchangeStorage)m_ConnectionControl.Exchange.exchangeStorage;
				CarExchangeStorageLib.IXMLDOMNode storageNode = (CarExchangeStorageLib.IXMLDOMNode)exchangeStorage.ExportToXML();

				UTF8Encoding utf8 = new UTF8Encoding(true);
				// The exported storage XML is wrapped in a Storage element, encoded as UTF-8 and
				// posted under the key "Head" before the log is written.
				logHelper.PostData("Head", utf8.GetBytes("<Storage>" + storageNode.xml + "</Storage>"));
			}

			logHelper.ExportToFile(fileName);
		}

		private void CopySerial_LinkClicked(object sender, LinkLabelLinkClickedEventArgs e)
		{
			// The placeholder means no serial was read, either because the state needed none or
			// because ReadDongleState stopped early.
			if ("DongleConnectionStatus" == LabelDongleConnectionStatusB.Text)
			{
				MessageBox.Show(StringTable.LocalizedStrings.GetString(18074));
				return;
			}

			string serialText = StringTable.LocalizedStrings.GetString(18158) + LabelDongleConnectionStatusB.Text + StringTable.LocalizedStrings.GetString(18182);
			Clipboard.SetText(serialText);
			MessageBox.Show(StringTable.LocalizedStrings.GetString(18188) + serialText);
		}


		private void UpdateDongleLabel_LinkClicked(System.Object sender, LinkLabelLinkClickedEventArgs e)
		{
			IDevice device = null;
			string name, version;
			byte[] guid;

			// The file is chosen before any device access, so cancelling touches nothing.
			if (DialogResult.OK != openFileDialog1.ShowDialog())
				return;

			device = new CoDiscoAPIClass();
			name = StringTable.LocalizedStrings.GetString(13682);
			version = StringTable.LocalizedStrings.GetString(13696);
			if (!device.InitEx(ref name, ref version, DeviceOpenMode.ReadOnly, DeviceUpdateMode.NoUpdate))
			{
				MessageBox.Show(StringTable.LocalizedStrings.GetString(17642) + name + StringTable.LocalizedStrings.GetString(17706), StringTable.LocalizedStrings.GetString(4500), MessageBoxButtons.OK, MessageBoxIcon.Hand);
				return;
			}
			guid = (byte[])device.GUID;
			device.Uninit();

			CoSenselockUtilityClass dng = new CoSenselockUtilityClass();

			try
			{
				if (!dng.Open(guid))
				{
					MessageBox.Show(StringTable.LocalizedStrings.GetString(13702));
					return;
				}
			}
			catch (Exception)
			{
				MessageBox.Show(StringTable.LocalizedStrings.GetString(13924));
				return;
			}

			MSXML2.IXMLDOMDocument xmldoc = new MSXML2.DOMDocumentClass();
			// Stops MSXML from resolving external references while it loads the chosen file.
			xmldoc.resolveExternals = false;
			try
			{
				xmldoc.load(openFileDialog1.FileName);
			}
			catch (Exception)
			{
				MessageBox.Show(StringTable.LocalizedStrings.GetString(18448));
				// The dongle is already open here and must be closed before leaving.
				dng.Close();
				return;
			}

			LicenseFileStateInfo state = dng.CheckUpdateFile((ServiceAPILib.IXMLDOMNode)xmldoc.firstChild);
			switch (state)
			{
				// Only an Outdated result makes the file acceptable as an update; every other
				// state shows a message, and the check below closes the dongle without uploading.
				case LicenseFileStateInfo.Outdated:
					break;
				case LicenseFileStateInfo.Invalid:
					MessageBox.Show(StringTable.LocalizedStrings.GetString(18504));
					break;
				case LicenseFileStateInfo.VersionMismatch:
					MessageBox.Show(StringTable.LocalizedStrings.GetString(18596));
					break;
				case LicenseFileStateInfo.Suspended:
					MessageBox.Show(StringTable.LocalizedStrings.GetString(18690));
					break;
				default:
					MessageBox.Show(StringTable.LocalizedStrings.GetString(18766));
					break;
			}

			if (LicenseFileStateInfo.Outdated != state)
			{
				dng.Close();
				return;
			}

			dng.UploadUpdate((ServiceAPILib.IXMLDOMNode)xmldoc.firstChild);
			dng.Close();
			// Re-runs the Load logic to refresh the status labels. This handler sits on the panel
			// that device mode disables, so it re-reads the dongle.
			ServiceForm_Load(null, null);
			MessageBox.Show(StringTable.LocalizedStrings.GetString(18844));
		}


		private void ExportServiceLog_LinkClicked(object sender, LinkLabelLinkClickedEventArgs e)
		{
			string fileName = null;
			// A right-click skips the save dialog, writes to the environment-variable path and
			// opens the result.
			if (e.Button == MouseButtons.Right)
			{
				SaveAndOpenLogFile();
				return;
			}

			// Get name of file to store the service log in
			if (DialogResult.OK != saveFileDialog1.ShowDialog())
				return;
			fileName = saveFileDialog1.FileName;

			ExportDatabaseToFile(fileName);
			string msg = "ExportDatabaseToFile: " + fileName;
			// Confirms the export and shows the chosen path.
			MessageBox.Show(msg, StringTable.LocalizedStrings.GetString(18984));
		}
  }
}
