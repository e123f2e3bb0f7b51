/*
 * Opens one diagnostics adapter, by the chosen connection type, and hands it to a protocol manager
 * and to that manager's security manager. It can also read a supply voltage through a power
 * interface. OpenDevice picks one Open…Device method, each of which fills diagDevice and, where
 * none is set yet, securityDiagDevice. Then it attaches both devices; if either attach fails,
 * CloseDevice first detaches from the managers and then releases the devices. The internal static
 * helpers take plain objects and cast them to the library interfaces, so an object of the wrong
 * type throws InvalidCastException.
 */
using System;
namespace CarAPIUtilities
{
	public partial class CarAPIUtilities
	{
		/// <summary>
		/// The primary adapter; it is non-null exactly while DeviceOpened reports true.
		/// </summary>
		public CarAPILib.IDiagnosticsDevice diagDevice;

		/// <summary>
		/// The adapter given to the security manager; it may be the same object as diagDevice,
		/// which ReleaseDevices checks so it is detached only once.
		/// </summary>
		public CarAPILib.IDiagnosticsDevice securityDiagDevice;

		public CarAPILib.CoProtocolManager protocolManager;

		/// <summary>
		/// Only OpenCanDevice sets this field, so a power pointer is released in DetachDevices only
		/// after a CAN adapter was opened.
		/// </summary>
		public CarAPILib.IPowerManagment powerManager;

		private ServiceAPILib.CoLogHelper logHelper;

		/// <summary>
		/// Holds the last logged reading, not the last one read, so small changes add up until they
		/// pass the logging threshold.
		/// </summary>
		private double lastVoltage;

		/// <summary>
		/// Checks only diagDevice, so an opened security device alone does not count as an open
		/// adapter.
		/// </summary>
		public bool DeviceOpened()
		{
			if (diagDevice == null)
			{
				return false;
			}
			return true;
		}

		public void CloseDevice()
		{
			// Detaching comes first because DetachDevices releases the power pointer through
			// diagDevice, which ReleaseDevices sets to null.
			DetachDevices();
			ReleaseDevices();
		}

		/// <summary>
		/// Opens the adapter of the given type, then attaches it to the protocol manager and its
		/// security device to the security manager. The Adapter is the CAN device.
		/// </summary>
		public bool OpenDevice(CarAPILib.DeviceType type, string port, string settings)
		{
			bool opened;
			// Every type not listed, including dtCAN, goes to OpenCanDevice.
			switch (type)
			{
				case CarAPILib.DeviceType.dtUSB:
					opened = OpenUsbDevice(port, settings);
					break;
				case CarAPILib.DeviceType.dtCOM:
					opened = OpenComDevice(port, settings);
					break;
				case CarAPILib.DeviceType.dtSerial:
					opened = OpenSerialDevice(port, settings);
					break;
				default:
					opened = OpenCanDevice(port, settings);
					break;
			}
			if (!opened)
			{
				return false;
			}
			// The security attach is skipped when the protocol attach fails, because ||
			// short-circuits; CloseDevice still detaches from both managers either way.
			if (!AttachDiagnosticsToProtocol(protocolManager, diagDevice) || !AttachDiagnosticsToSecurity(GetSecurityManager(protocolManager), securityDiagDevice))
			{
				CloseDevice();
				return false;
			}
			return true;
		}

		/// <summary>
		/// Detaches the devices from the protocol and security managers and gives back the power
		/// interface, before the devices themselves are released.
		/// </summary>
		private void DetachDevices()
		{
			// Both managers are detached even if only one attach succeeded in OpenDevice.
			DetachProtocolDiagnostics(protocolManager);
			DetachSecurityDiagnostics(GetSecurityManager(protocolManager));
			if (powerManager != null)
			{
				ReleaseDevicePointer(diagDevice, CarAPILib.DeviceFunctionality.dfPower, powerManager);
				powerManager = null;
			}
		}

		/// <summary>True while an adapter is open, which is while a connection is held.</summary>
		public bool ConnectionAvailable
		{
			get { return DeviceOpened(); }
		}

		/// <summary>The adapter's last error text, empty when there is none.</summary>
		public object LastError
		{
			get { return protocolManager.LastError; }
		}

		private void ReleaseDevices()
		{
			if (diagDevice != null)
			{
				DetachDevice(diagDevice);
				if (securityDiagDevice == diagDevice)
				{
					securityDiagDevice = null;
				}
				diagDevice = null;
			}
			// When both fields refer to the same adapter, it is detached once through diagDevice.
			// The second block is then skipped because the second field was cleared with the first.
			if (securityDiagDevice != null)
			{
				DetachDevice(securityDiagDevice);
				securityDiagDevice = null;
			}
		}

		private bool OpenUsbDevice(string port, string settings)
		{
			try
			{
				diagDevice = new CarAPILib.CoDiagnosticsDevice_SMClass();
				// With no separate security device already set, the USB adapter also serves as the
				// security device.
				if (securityDiagDevice == null)
				{
					securityDiagDevice = diagDevice;
				}
				if (!AttachDevice(diagDevice, CarAPILib.DeviceType.dtUSB, port, settings))
				{
					// The fields are cleared without detaching, because the attach did not
					// succeed. A security device that was attached before this call is kept.
					if (securityDiagDevice == diagDevice)
					{
						securityDiagDevice = null;
					}
					diagDevice = null;
					return false;
				}
				// ReleaseDevices here also detaches a separate security device that was attached
				// before this call, not only the new adapter.
				if (!IsFunctionalityAvailable(diagDevice, CarAPILib.DeviceFunctionality.dfDiagnostics))
				{
					ReleaseDevices();
					return false;
				}
				OpenFunctionality(diagDevice, CarAPILib.DeviceFunctionality.dfDiagnostics);
				return true;
			}
			catch (Exception)
			{
				ReleaseDevices();
				return false;
			}
		}

		private bool OpenComDevice(string port, string settings)
		{
			try
			{
				// A separate USB security adapter is created only when none exists yet; a later
				// call reuses it.
				if (securityDiagDevice == null)
				{
					securityDiagDevice = new CarAPILib.CoDiagnosticsDevice_SMClass();
					// Both the port and the settings argument come from the same string table
					// entry.
					if (!AttachDevice(securityDiagDevice, CarAPILib.DeviceType.dtUSB, StringTable.LocalizedStrings.GetString(13696), StringTable.LocalizedStrings.GetString(13696)))
					{
						securityDiagDevice = null;
						ShowMessage(StringTable.LocalizedStrings.GetString(23432));
						return false;
					}
				}
				diagDevice = new CarAPILib.CoDiagnosticsDevice_COMClass();
				// The settings argument is not forwarded; the COM adapter is attached with empty
				// settings.
				if (!AttachDevice(diagDevice, CarAPILib.DeviceType.dtCOM, port, ""))
				{
					ReleaseDevices();
					return false;
				}
				if (!IsFunctionalityAvailable(diagDevice, CarAPILib.DeviceFunctionality.dfDiagnostics))
				{
					ReleaseDevices();
					return false;
				}
				OpenFunctionality(diagDevice, CarAPILib.DeviceFunctionality.dfDiagnostics);
				return true;
			}
			catch (Exception)
			{
				ReleaseDevices();
				return false;
			}
		}

		private bool OpenSerialDevice(string port, string settings)
		{
			try
			{
				if (securityDiagDevice == null)
				{
					securityDiagDevice = new CarAPILib.CoDiagnosticsDevice_SMClass();
					if (!AttachDevice(securityDiagDevice, CarAPILib.DeviceType.dtUSB, StringTable.LocalizedStrings.GetString(13696), StringTable.LocalizedStrings.GetString(13696)))
					{
						securityDiagDevice = null;
						ShowMessage(StringTable.LocalizedStrings.GetString(23432));
						return false;
					}
				}
				// The serial path checks and opens dfOBD, where the USB and COM paths use
				// dfDiagnostics.
				diagDevice = new CarAPILib.CoDiagnosticsDevice_ELM327Class();
				if (!AttachDevice(diagDevice, CarAPILib.DeviceType.dtSerial, port, ""))
				{
					ReleaseDevices();
					return false;
				}
				if (!IsFunctionalityAvailable(diagDevice, CarAPILib.DeviceFunctionality.dfOBD))
				{
					ReleaseDevices();
					return false;
				}
				OpenFunctionality(diagDevice, CarAPILib.DeviceFunctionality.dfOBD);
				return true;
			}
			catch (Exception)
			{
				ReleaseDevices();
				return false;
			}
		}

		private bool OpenCanDevice(string port, string settings)
		{
			try
			{
				// Any port other than the one string table entry is rejected before a device is
				// created, so the fields are left unchanged.
				if (StringsDiffer(StringTable.LocalizedStrings.GetString(13682), port))
				{
					return false;
				}
				diagDevice = new CarAPILib.CoDiagnosticsDevice_ScanMasterCANClass();
				if (securityDiagDevice == null)
				{
					securityDiagDevice = diagDevice;
				}
				if (!AttachDevice(diagDevice, CarAPILib.DeviceType.dtCAN, port, settings))
				{
					if (securityDiagDevice == diagDevice)
					{
						securityDiagDevice = null;
					}
					diagDevice = null;
					return false;
				}
				// No functionality is checked or opened for this path; it only takes the power
				// interface.
				powerManager = (CarAPILib.IPowerManagment)CatchDevicePointer(diagDevice, CarAPILib.DeviceFunctionality.dfPower);
				return true;
			}
			catch (Exception)
			{
				ReleaseDevices();
				return false;
			}
		}

		public string CheckPowerSupply()
		{
			// Returns an empty string both when no adapter is open and when the read gives null,
			// so callers cannot tell the two apart.
			if (!DeviceOpened())
			{
				return "";
			}
			object value = ReadAdcValue(powerManager, StringTable.LocalizedStrings.GetString(23538));
			if (value == null)
			{
				return "";
			}
			double voltage = (double)value;
			// The text is the number, formatted with a string table pattern, followed by a string
			// table suffix, and it is reused in the log entry and the result.
			string text = (string)ConcatStrings(voltage.ToString(StringTable.LocalizedStrings.GetString(23574)), StringTable.LocalizedStrings.GetString(23582));
			// Logs only when the reading moved more than 0.2 from the last logged value. Example:
			// last 12.5, read 12.6 gives 0.1, nothing is logged; then 12.8 gives 0.3, which is
			// logged and becomes the new reference.
			if (0.2 < AbsoluteValue(voltage - lastVoltage))
			{
				PostLogString(logHelper, ServiceAPILib.LogStringType.ltLog, ConcatStrings(StringTable.LocalizedStrings.GetString(23588), text));
				lastVoltage = voltage;
			}
			// Three bands: below 12.0, above 14.0, and otherwise. Exactly 12.0 or 14.0 falls into
			// the last one; for example 13.1 gives the third message.
			if (12.0 > voltage)
			{
				return (string)ConcatStrings(StringTable.LocalizedStrings.GetString(23620), text);
			}
			if (14.0 < voltage)
			{
				return (string)ConcatStrings(StringTable.LocalizedStrings.GetString(23696), text);
			}
			return (string)ConcatStrings(StringTable.LocalizedStrings.GetString(23778), text);
		}

		public CarAPIUtilities()
		{
			protocolManager = new CarAPILib.CoProtocolManagerClass();
			logHelper = new ServiceAPILib.CoLogHelperClass();
			// Starting at -1.0 means any first reading of zero or more differs by over 0.2 and is
			// logged.
			lastVoltage = -1.0;
		}

		/// <summary>
		/// The port and settings are cast to string, so a non-string argument throws instead of
		/// being converted.
		/// </summary>
		internal static bool AttachDevice(object device, CarAPILib.DeviceType type, object port, object settings)
		{
			return ((CarAPILib.IDiagnosticsDevice)device).AttachDevice(type, (string)port, (string)settings);
		}

		internal static object ConcatStrings(object first, object second)
		{
			return (string)first + (string)second;
		}

		internal static System.Windows.Forms.DialogResult ShowMessage(object text)
		{
			return System.Windows.Forms.MessageBox.Show((string)text);
		}

		internal static object GetSecurityManager(object manager)
		{
			return ((CarAPILib.IProtocolManager)manager).SecurityManager;
		}

		internal static bool AttachDiagnosticsToSecurity(object manager, object device)
		{
			return ((CarAPILib.ISecurityManager)manager).AttachDiagnostics((CarAPILib.IDiagnosticsDevice)device);
		}

		internal static bool AttachDiagnosticsToProtocol(object manager, object device)
		{
			return ((CarAPILib.IProtocolManager)manager).AttachDiagnostics((CarAPILib.IDiagnosticsDevice)device);
		}

		internal static void DetachDevice(object device)
		{
			((CarAPILib.IDiagnosticsDevice)device).DetachDevice();
		}

		internal static void ReleaseDevicePointer(object device, CarAPILib.DeviceFunctionality functionality, object pointer)
		{
			((CarAPILib.IDiagnosticsDevice)device).ReleaseInternalDevicePointer(functionality, pointer);
		}

		internal static void DetachProtocolDiagnostics(object manager)
		{
			((CarAPILib.IProtocolManager)manager).DetachDiagnostics();
		}

		internal static void DetachSecurityDiagnostics(object manager)
		{
			((CarAPILib.ISecurityManager)manager).DetachDiagnostics();
		}

		internal static bool IsFunctionalityAvailable(object device, CarAPILib.DeviceFunctionality functionality)
		{
			return ((CarAPILib.IDiagnosticsDevice)device).IsDeviceFunctionalityAvailableForOpening(functionality);
		}

		internal static void OpenFunctionality(object device, CarAPILib.DeviceFunctionality functionality)
		{
			((CarAPILib.IDiagnosticsDevice)device).OpenDeviceFunctionality(functionality);
		}

		internal static bool StringsDiffer(object first, object second)
		{
			// This is the string inequality operator, an ordinal value comparison; two nulls count
			// as equal.
			return (string)first != (string)second;
		}

		internal static object CatchDevicePointer(object device, CarAPILib.DeviceFunctionality functionality)
		{
			return ((CarAPILib.IDiagnosticsDevice)device).CatchInternalDevicePointer(functionality);
		}

		internal static object ReadAdcValue(object manager, object channel)
		{
			return ((CarAPILib.IPowerManagment)manager).GetADCValue((string)channel);
		}

		internal static double AbsoluteValue(double value)
		{
			return Math.Abs(value);
		}

		internal static void PostLogString(object helper, ServiceAPILib.LogStringType type, object text)
		{
			((ServiceAPILib.ILogHelper)helper).PostString(type, (string)text);
		}
	}
}
