/*
 * Checks a license dongle, then opens, runs and tears down a diagnostic connection to the ECU type
 * picked in ecuComboBox, and turns values received from the sequence executor into a text report.
 * ConnectSelectedEcu and InitializeEcu both read the dongle through a device object, close it,
 * then open the data with a CoSenselockUtilityClass. InitializeEcu fills the shared ecuHelper,
 * connectionControl and sequenceExecutor fields, and ResetConnection clears them again. Executor
 * callbacks reach the form through Invoke, which runs the UI work on the form's thread.
 */
using System;
using System.Linq;
using System.Threading;
using System.Windows.Forms;
using CarAPILib;
using ServiceAPILib;
using DiscoAPILib;
using StringTable;

namespace ML2Mini
{
	public partial class ML2Mini : Form
	{
		void ConnectSelectedEcu()
		{
			// Every entry is disabled first, so if device init or the dongle check fails,
			// everything stays disabled, including permanently available entries.
			for (int i = 0; i < ecuComboBox.Items.Count; i++)
			{
				var item = (ComboBoxItem)ecuComboBox.Items[i];
				item.Available = false;
			}

			IDevice device = new CoDiscoAPIClass();
			string deviceName = LocalizedStrings.GetString(13682);
			string devicePassword = LocalizedStrings.GetString(13696);
			if (!device.InitEx(ref deviceName, ref devicePassword, DeviceOpenMode.ReadWrite, DeviceUpdateMode.None))
			{
				return;
			}

			byte[] dongleData = (byte[])device.ReadData();
			device.Close();
			var senselock = new CoSenselockUtilityClass();
			try
			{
				if (!senselock.Open(dongleData))
				{
					MessageBox.Show(LocalizedStrings.GetString(13702));
					return;
				}
			}
			catch (Exception)
			{
				MessageBox.Show(LocalizedStrings.GetString(13924));
				return;
			}

			for (int i = 0; i < ecuComboBox.Items.Count; i++)
			{
				var item = (ComboBoxItem)ecuComboBox.Items[i];
				if (item.PermanentlyAvailable)
				{
					item.Available = true;
					continue;
				}

				// Group entries are skipped, so they keep the false set in the first loop.
				if (item.GroupItem)
				{
					continue;
				}

				// Licensed entries are enabled only when the dongle data grants their LicenseIndex.
				item.Available = senselock.CheckLicense((object)item.LicenseIndex);
			}

			senselock.Close();
		}

		/// <summary>
		/// Acts as a toggle: an open device is disconnected, otherwise the selected ECU type is
		/// connected. Any exception is shown as a message box.
		/// </summary>
		void OnFormLoad(object sender, EventArgs e)
		{
			try
			{
				statusLabel.Text = "";
				if (ecuComboBox.SelectedItem == null)
				{
					MessageBox.Show(LocalizedStrings.GetString(14122));
					return;
				}

				if (carApi.DeviceOpened())
				{
					ResetConnection();
				}
				else
				{
					// The selected item's Value is cast to ECUType, so it must hold that enum's
					// value.
					InitializeEcu((ECUHelper.ECUType)((ComboBoxItem)ecuComboBox.SelectedItem).Value);
				}
			}
			catch (Exception x)
			{
				MessageBox.Show(x.Message);
			}
		}

		/// <summary>
		/// Returns true only after the dongle check, helper creation, adapter open, helper connect
		/// and connectionControl.Connect all succeed. Each failure shows a message and returns
		/// false.
		/// </summary>
		bool InitializeEcu(ECUHelper.ECUType ecuType)
		{
			IDevice device = new CoDiscoAPIClass();
			string deviceName = LocalizedStrings.GetString(13682);
			string devicePassword = LocalizedStrings.GetString(13696);
			if (!device.InitEx(ref deviceName, ref devicePassword, DeviceOpenMode.ReadWrite, DeviceUpdateMode.None))
			{
				return false;
			}

			{
				// The dongle is checked again before anything is opened. On success the dongle
				// data is used only for this check.
				byte[] dongleData = (byte[])device.ReadData();
				device.Close();
				var senselock = new CoSenselockUtilityClass();
				try
				{
					if (!senselock.Open(dongleData))
					{
						MessageBox.Show(LocalizedStrings.GetString(13702));
						return false;
					}
				}
				catch (Exception)
				{
					MessageBox.Show(LocalizedStrings.GetString(13924));
					return false;
				}

				senselock.Close();
			}

			// CreateEcuHelper returns null for any type it doesn't map, and that is reported here.
			ecuHelper = CreateEcuHelper(ecuType);
			if (ecuHelper == null)
			{
				MessageBox.Show(LocalizedStrings.GetString(14178));
				return false;
			}

			if (!carApi.OpenDevice(DeviceType.Adapter, LocalizedStrings.GetString(13682), LocalizedStrings.GetString(13696)))
			{
				MessageBox.Show(LocalizedStrings.GetString(14240));
				return false;
			}

			try
			{
				if (!ecuHelper.Connect(carApi))
				{
					MessageBox.Show(LocalizedStrings.GetString(14292));
					carApi.CloseDevice();
					return false;
				}

				// These fields come from the protocol made active by ecuHelper.Connect, so they
				// can only be read after that call succeeds.
				connectionControl = (IConnectionControl)carApi.protocolManager.ActiveProtocol.ConnectionControl;
				sequenceExecutor = (CoSequenceExecutor)connectionControl.Protocol.SequenceExecutor;
				// Handlers and settings are applied before Connect, so events raised while
				// connecting are received.
				SubscribeExecutorEvents();
				ConfigureConnection();
				if (!connectionControl.Connect())
				{
					MessageBox.Show(LocalizedStrings.GetString(14368));
					// ResetConnection also unsubscribes the handlers and closes the device. The
					// catch branch below only closes the device.
					ResetConnection();
					return false;
				}
			}
			catch (Exception)
			{
				MessageBox.Show(LocalizedStrings.GetString(14368));
				carApi.CloseDevice();
				return false;
			}

			return true;
		}

		/// <summary>
		/// Several ECU types share one helper class. For example, all seven M74_5, M75 and Mikas12
		/// variants use EcuProtocol3.EcuSequenceHelper, as do the two M86_Protect variants.
		/// </summary>
		ECUHelper CreateEcuHelper(ECUHelper.ECUType ecuType)
		{
			switch (ecuType)
			{
				case ECUHelper.ECUType.ME17_9_7_VAZ:
				case ECUHelper.ECUType.ME17_9_7_UAZ_M_E3:
				case ECUHelper.ECUType.ME17_9_7_UAZ_ME_E3:
				case ECUHelper.ECUType.ME17_9_7_UAZ_M_ME_E4:
					return new EcuWriter.EcuWriteSequence(ecuType);
				case ECUHelper.ECUType.ME17_9_7_Repair:
					return new EcuDataTransfer.EcuSequenceHelper(ecuType);
				case ECUHelper.ECUType.M7_9_7:
					return new EcuProtocol4.EcuWriteProtocol(ecuType);
				case ECUHelper.ECUType.EMS3132:
					return new CarExchangeProtocol.ExchangeProtocol(ecuType);
				case ECUHelper.ECUType.M7_9_8:
					return new EcuFlashing.EcuFlashWriter(ecuType);
				case ECUHelper.ECUType.M7_9_8_Repair:
					return new EcuRepair.RepairProtocol(ecuType);
				case ECUHelper.ECUType.ME17_9_71:
					return new EcuProtocol.CarEcuProtocol(ecuType);
				case ECUHelper.ECUType.M74_CAN:
					return new EcuProtocol5.EcuDataReader(ecuType);
				case ECUHelper.ECUType.M74_5:
				case ECUHelper.ECUType.M74_5_CAN:
				case ECUHelper.ECUType.M74_5_Repair:
				case ECUHelper.ECUType.M75:
				case ECUHelper.ECUType.M75_Repair:
				case ECUHelper.ECUType.Mikas12:
				case ECUHelper.ECUType.Mikas12_Repair:
					return new EcuProtocol3.EcuSequenceHelper(ecuType);
				case ECUHelper.ECUType.M86_NoProtect:
					return new EcuProtocol2.ReadWriteProtocol(ecuType);
				case ECUHelper.ECUType.M86_Protect:
				case ECUHelper.ECUType.M86_Protect_Repair:
					return new EcuProtocol3.EcuSequenceHelper(ecuType);
				case ECUHelper.ECUType.Delphi_MR140:
				case ECUHelper.ECUType.Delphi_HV240:
				case ECUHelper.ECUType.Delphi_MR140_Repair:
				case ECUHelper.ECUType.Delphi_HV240_Repair:
					return new EcuStorage.BlockWriter(ecuType);
				case ECUHelper.ECUType.Delphi_MT05_2:
					return new EcuStorageExchange.StorageReadHelper(ecuType);
				default:
					return null;
			}
		}

		/// <summary>
		/// Waits for the disconnect to finish before unsubscribing and releasing the executor. It
		/// polls every 10 ms with no timeout and always returns true.
		/// </summary>
		bool ResetConnection()
		{
			((IConnectionControl)carApi.protocolManager.ActiveProtocol.ConnectionControl).Disconnect();
			while (connectionControl.State != ConnectionState.Disconnected)
			{
				Thread.Sleep(10);
			}

			UnsubscribeExecutorEvents();
			ReleaseSequenceExecutor();
			connectionControl = null;
			ecuHelper = null;
			carApi.CloseDevice();
			return true;
		}

		void ClearDataPoints()
		{
			// Keys are copied to an array first so the loop can store entries back while
			// iterating. Each DataPoint is copied out, changed and written back.
			int[] keys = dataPoints.Keys.ToArray();
			for (int i = 0; i < keys.Length; i++)
			{
				int key = keys[i];
				DataPoint point = dataPoints[key];
				point.response.Text = LocalizedStrings.GetString(14488);
				point.payload = null;
				dataPoints[key] = point;
			}

			SetElementValue("");
		}

		/// <summary>
		/// Builds the report by appending Tag and value pieces for each point that has a payload,
		/// then passes the text to SetElementValue. Points with a null payload are left out.
		/// </summary>
		void BuildReport()
		{
			string report = LocalizedStrings.GetString(14498);
			DataPoint[] points = dataPoints.Values.ToArray();
			for (int i = 0; i < points.Length; i++)
			{
				DataPoint point = points[i];
				if (point.payload == null)
				{
					continue;
				}

				if (point.response.Visible)
				{
					point.response.Text = LocalizedStrings.GetString(14488);
				}

				string value = point.payload.ToString();
				// Substring(2) assumes the matched prefix is two characters long. For example, if
				// "1A" follows it, Convert.ToInt32 gives 26, and the text becomes 26, a separator,
				// the original value and a closing string.
				if (value.IndexOf(LocalizedStrings.GetString(14538)) == 0)
				{
					object[] parts = new object[4];
					parts[0] = Convert.ToInt32(value.Substring(2), 16);
					parts[1] = LocalizedStrings.GetString(14546);
					parts[2] = value;
					parts[3] = LocalizedStrings.GetString(14554);
					value = string.Concat(parts);
				}

				string[] line = new string[6];
				line[0] = report;
				line[1] = LocalizedStrings.GetString(14560);
				line[2] = (string)point.response.Tag;
				line[3] = LocalizedStrings.GetString(14580);
				line[4] = value;
				line[5] = LocalizedStrings.GetString(14602);
				report = string.Concat(line);
			}

			report = string.Concat(report, LocalizedStrings.GetString(14626));
			SetElementValue(report);
		}

		void SetDataPointValue(int key, object value, double progress)
		{
			// An unchanged value returns early, which avoids a blocking UI call.
			if (dataPoints[key].payload == value)
			{
				return;
			}

			DataPoint point = dataPoints[key];
			point.payload = value;
			dataPoints[key] = point;
			// Invoke runs RunReport on the UI thread and blocks the caller until it finishes,
			// so this may be called from the executor's thread.
			Invoke(new MethodInvoker(RunReport));
		}

		/// <summary>
		/// The state and progress are packed into a notifier object so that a parameterless
		/// MethodInvoker can carry them to the UI thread.
		/// </summary>
		void ReportProgress(ConnectionState state, double progress)
		{
			ConnectionProgressNotifier notifier = new ConnectionProgressNotifier();
			notifier.connectionState = state;
			notifier.progress = progress;
			notifier.form = this;
			Invoke(new MethodInvoker(notifier.NotifyProgress));
		}
	}
}
