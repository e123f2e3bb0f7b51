/*
 * Thin static adapters let the form's other code call WinForms controls, XML, message boxes,
 * stopwatches, timers, device and protocol COM interfaces and a license dongle while passing every
 * value around as plain object. Each adapter casts its arguments to the concrete type it needs and
 * makes one call or property access. A wrong type throws InvalidCastException at the cast, and a
 * null target gets through the cast but fails on the member access. Several adapters are meant to
 * be chained, because each returns an object that the next one casts, such as combo items, the
 * protocol manager's object graph and exchange units. The static constructor sets the shared
 * static connection state that the rest of the form reads.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows.Forms;

using System.Threading;
using System.Xml;

using CarAPIUtilities;

using CarAPILib;

using ServiceAPILib;
using Environment = System.Environment;
using System.Runtime.CompilerServices;

namespace ML2Mini
{
    public partial class ML2Mini : Form
    {
        /// <summary>
        /// Has no logic of its own and hands all the work to BuildReport.
        /// </summary>
        private void RunReport()
        {
            BuildReport();
        }

        /// <summary>
        /// Runs once, before the first static member is used or the first form is created, so the
        /// device utility object already exists and the connection and sequence executor references
        /// start as null until a connection fills them.
        /// </summary>
        static ML2Mini()
        {
            isInitialized = false;
            carApi = new CarAPIUtilities.CarAPIUtilities();
            connectionControl = null;
            sequenceExecutor = null;
        }

        /// <summary>
        /// Returns the folder path as a boxed string, so callers pass it straight to ConcatStrings
        /// or similar helpers that cast it back.
        /// </summary>
        internal static object GetFolderPath(Environment.SpecialFolder e)
        {
            return Environment.GetFolderPath(e);
        }

        /// <summary>
        /// String concatenation treats a null operand as empty, so ConcatStrings(null, "x") gives
        /// "x" instead of throwing.
        /// </summary>
        internal static object ConcatStrings(object e, object o)
        {
            return ((string)e) + ((string)o);
        }

        internal static void LoadXmlDocument(object e, object o)
        {
            ((XmlDocument)e).Load((string)o);
        }

        /// <summary>
        /// SelectSingleNode returns null when the XPath matches nothing, so check the result before
        /// passing it to GetXmlNodeValue.
        /// </summary>
        internal static object SelectXmlNode(object e, object o)
        {
            return ((XmlNode)e).SelectSingleNode((string)o);
        }

        /// <summary>
        /// XmlNode.Value is null for element nodes and holds text only for attribute, text and
        /// similar nodes, so a selected element yields null rather than its inner text.
        /// </summary>
        internal static object GetXmlNodeValue(object e)
        {
            return ((XmlNode)e).Value;
        }

        internal static void PostLogString(object e, LogStringType o, object @as)
        {
            ((ILogHelper)e).PostString(o, (string)@as);
        }

        internal static void SetControlText(object e, object o)
        {
            ((Control)e).Text = (string)o;
        }

        /// <summary>
        /// Returns the ComboBox.ObjectCollection that ClearComboItems, AddComboItem, GetComboItemAt
        /// and GetComboItemCount expect as their first argument.
        /// </summary>
        internal static object GetComboItems(object e)
        {
            return ((ComboBox)e).Items;
        }

        internal static void ClearComboItems(object e)
        {
            ((ComboBox.ObjectCollection)e).Clear();
        }

        internal static void SetGroupItem(object e, bool value)
        {
            ((ComboBoxItem)e).GroupItem = value;
        }

        /// <summary>
        /// Returns the zero-based position of the new item, so on a list already holding three
        /// items it returns 3.
        /// </summary>
        internal static int AddComboItem(object e, object o)
        {
            return ((ComboBox.ObjectCollection)e).Add(o);
        }

        /// <summary>
        /// The index must lie in 0 to Count-1, otherwise the collection throws
        /// ArgumentOutOfRangeException.
        /// </summary>
        internal static object GetComboItemAt(object e, int o)
        {
            return ((ComboBox.ObjectCollection)e)[o];
        }

        internal static void SetItemAvailable(object e, bool value)
        {
            ((ComboBoxItem)e).Available = value;
        }

        internal static int GetComboItemCount(object e)
        {
            return ((ComboBox.ObjectCollection)e).Count;
        }

        internal static object GetDeviceGuid(object e)
        {
            return ((DiscoAPILib.IDevice)e).GUID;
        }

        internal static void UninitDevice(object e)
        {
            ((DiscoAPILib.IDevice)e).Uninit();
        }

        internal static bool OpenSenselock(object e, object o)
        {
            return ((CoSenselockUtilityClass)e).Open(o);
        }

        /// <summary>
        /// With only text and no buttons given, the box shows a single OK button, so the result is
        /// normally DialogResult.OK.
        /// </summary>
        internal static DialogResult ShowMessage(object e)
        {
            return MessageBox.Show((string)e);
        }

        internal static bool IsPermanentlyAvailable(object e)
        {
            return ((ComboBoxItem)e).PermanentlyAvailable;
        }

        internal static bool IsGroupItem(object e)
        {
            return ((ComboBoxItem)e).GroupItem;
        }

        internal static ushort GetLicenseIndex(object e)
        {
            return ((ComboBoxItem)e).LicenseIndex;
        }

        internal static bool CheckSenselockLicense(object e, object o)
        {
            return ((CoSenselockUtilityClass)e).CheckLicense(o);
        }

        internal static void CloseSenselock(object e)
        {
            ((CoSenselockUtilityClass)e).Close();
        }

        internal static object GetSelectedComboItem(object e)
        {
            return ((ComboBox)e).SelectedItem;
        }

        internal static bool IsDeviceOpened(object e)
        {
            return ((CarAPIUtilities.CarAPIUtilities)e).DeviceOpened();
        }

        internal static object GetItemValue(object e)
        {
            return ((ComboBoxItem)e).Value;
        }

        internal static bool OpenCarDevice(object e, DeviceType deviceType, object o, object @as)
        {
            return ((CarAPIUtilities.CarAPIUtilities)e).OpenDevice(deviceType, (string)o, (string)@as);
        }

        internal static bool LoadEcuProtocol(object e, object o)
        {
            return ((ECUHelper)e).Connect((CarAPIUtilities.CarAPIUtilities)o);
        }

        internal static void CloseCarDevice(object e)
        {
            ((CarAPIUtilities.CarAPIUtilities)e).CloseDevice();
        }

        /// <summary>
        /// GetPrioritySender, GetConnectionControl, GetExchange and GetSequenceExecutor are chained
        /// in that order, each taking the previous result, to walk from the protocol manager down
        /// to the sequence executor.
        /// </summary>
        internal static object GetPrioritySender(object e)
        {
            return ((IProtocolManager)e).PrioritySender;
        }

        internal static object GetConnectionControl(object e)
        {
            return ((IPrioritySender)e).ConnectionControl;
        }

        internal static object GetExchange(object e)
        {
            return ((IConnectionControl)e).Exchange;
        }

        internal static object GetSequenceExecutor(object e)
        {
            return ((IExchange)e).SequenceExecutor;
        }

        /// <summary>
        /// Returns the bool result of the connection control's Connect, and GetConnectionState can
        /// be read afterwards to see the state it reached.
        /// </summary>
        internal static bool ConnectDevice(object e)
        {
            return ((IConnectionControl)e).Connect();
        }

        internal static bool DisconnectDevice(object e)
        {
            return ((IConnectionControl)e).Disconnect();
        }

        /// <summary>
        /// Blocks the calling thread, so when called on the UI thread the form stops repainting and
        /// handling input for the whole delay.
        /// </summary>
        internal static void SleepMilliseconds(int e)
        {
            Thread.Sleep(e);
        }

        internal static ConnectionState GetConnectionState(object e)
        {
            return ((IConnectionControl)e).ConnectionState;
        }

        internal static object GetProtocol(object e)
        {
            return ((IProtocolManager)e).Protocol;
        }

        internal static object GetProtocolParameters(object e)
        {
            return ((ECUConfiguratorLib.IProtocol)e).Parameters;
        }

        internal static object GetParameterGroups(object e)
        {
            return ((ECUConfiguratorLib.IParameters)e).GroupsList;
        }

        internal static object GetGroupByName(object e, object o)
        {
            return ((ECUConfiguratorLib.IExchangeGroupsList)e).GetGroupByName((string)o);
        }

        internal static object GetUnitsList(object e)
        {
            return ((ECUConfiguratorLib.IExchangeGroup)e).UnitsList;
        }

        /// <summary>
        /// The index is uint, so a negative int must not be passed through a plain cast. Pair it
        /// with GetUnitsListCount to stay below count.
        /// </summary>
        internal static object GetUnitByIndex(object e, uint o)
        {
            return ((ECUConfiguratorLib.IExchangeUnitsList)e).get_Items(o);
        }

        internal static object GetExchangeUnitItem(object e, uint o)
        {
            return ((ECUConfiguratorLib.IExchangeUnit)e).get_Items(o);
        }

        internal static int GetEntryCount(object e)
        {
            return ((Dictionary<int, DataPoint>)e).Count;
        }

        internal static void SetResponseTag(object e, int o)
        {
            ((ECUConfiguratorLib.IResponseParameter)e).tag = o;
        }

        internal static int GetResponseTag(object e)
        {
            return ((ECUConfiguratorLib.IResponseParameter)e).tag;
        }

        /// <summary>
        /// Adds the handler to OnChangeValue. To detach it, the same delegate instance, or one with
        /// the same target and method, must later go to RemoveChangeValueHandler, or the removal
        /// does nothing.
        /// </summary>
        internal static void AddChangeValueHandler(object e, object o)
        {
            ((ECUConfiguratorLib._IResponseParameterEvents_Event)e).OnChangeValue += (ECUConfiguratorLib._IResponseParameterEvents_OnChangeValueEventHandler)o;
        }

        internal static uint GetExchangeUnitCount(object e)
        {
            return ((ECUConfiguratorLib.IExchangeUnit)e).count;
        }

        internal static uint GetUnitsListCount(object e)
        {
            return ((ECUConfiguratorLib.IExchangeUnitsList)e).count;
        }

        /// <summary>
        /// Removing a delegate that was never added is a silent no-op, not an error.
        /// </summary>
        internal static void RemoveChangeValueHandler(object e, object o)
        {
            ((ECUConfiguratorLib._IResponseParameterEvents_Event)e).OnChangeValue -= (ECUConfiguratorLib._IResponseParameterEvents_OnChangeValueEventHandler)o;
        }

        internal static void RemoveResponseListener(object e, object o)
        {
            ((ECUConfiguratorLib.IResponseParameter)e).RemoveListener(o);
        }

        internal static void AddResponseListener(object e, object o)
        {
            ((ECUConfiguratorLib.IResponseParameter)e).AddListener(o);
        }

        internal static bool IsResponseListened(object e)
        {
            return ((ECUConfiguratorLib.IResponseParameter)e).Listened;
        }

        /// <summary>
        /// IndexOf(string) compares with the current culture and returns -1 when the text is absent
        /// and 0 for an empty search string.
        /// </summary>
        internal static int FindSubstringIndex(object e, object o)
        {
            return ((string)e).IndexOf((string)o);
        }

        /// <summary>
        /// The start index must be between 0 and the string length, so a -1 from FindSubstringIndex
        /// has to be checked before it reaches this call.
        /// </summary>
        internal static object GetSubstringFrom(object e, int o)
        {
            return ((string)e).Substring(o);
        }

        /// <summary>
        /// The base must be 2, 8, 10 or 16, otherwise ArgumentException is thrown. For example,
        /// "1A" with base 16 gives 26, and a digit that is invalid for the base throws
        /// FormatException.
        /// </summary>
        internal static int ParseIntWithBase(object e, int o)
        {
            return Convert.ToInt32((string)e, o);
        }

        /// <summary>
        /// Null elements in the array are treated as empty strings, so { "a", null, 5 } gives "a5".
        /// </summary>
        internal static object ConcatObjects(object e)
        {
            return string.Concat((object[])e);
        }

        internal static object GetAbbreviation(object e)
        {
            return ((ECUConfiguratorLib.IResponseParameter)e).Abbreviation;
        }

        internal static object ConcatStringArray(object e)
        {
            return string.Concat((string[])e);
        }

        /// <summary>
        /// Queues the delegate to run on the control's UI thread and returns the IAsyncResult at
        /// once without waiting. The control's handle must already exist.
        /// </summary>
        internal static object BeginInvokeDelegate(object e, object o)
        {
            return ((Control)e).BeginInvoke((Delegate)o);
        }

        internal static ProtocolType GetProtocolType(object e)
        {
            return ((IConnectionControl)e).ProtocolType;
        }

        /// <summary>
        /// Subscribes to the connection control's state change event. The add and remove helpers
        /// for connection state and sequence events must be given matching delegate instances for a
        /// later unsubscribe to take effect.
        /// </summary>
        internal static void AddConnectionStateHandler(object e, object o)
        {
            ((_IConnectionControlEvents_Event)e).OnChangeConnectionState += (_IConnectionControlEvents_OnChangeConnectionStateEventHandler)o;
        }

        internal static void AddSequenceStepHandler(object e, object o)
        {
            ((_ISequenceExecutorEvents_Event)e).OnSequenceStep += (_ISequenceExecutorEvents_OnSequenceStepEventHandler)o;
        }

        internal static void AddSequenceCompleteHandler(object e, object o)
        {
            ((_ISequenceExecutorEvents_Event)e).OnSequenceComplete += (_ISequenceExecutorEvents_OnSequenceCompleteEventHandler)o;
        }

        internal static void RemoveConnectionStateHandler(object e, object o)
        {
            ((_IConnectionControlEvents_Event)e).OnChangeConnectionState -= (_IConnectionControlEvents_OnChangeConnectionStateEventHandler)o;
        }

        internal static void RemoveSequenceStepHandler(object e, object o)
        {
            ((_ISequenceExecutorEvents_Event)e).OnSequenceStep -= (_ISequenceExecutorEvents_OnSequenceStepEventHandler)o;
        }

        internal static void RemoveSequenceCompleteHandler(object e, object o)
        {
            ((_ISequenceExecutorEvents_Event)e).OnSequenceComplete -= (_ISequenceExecutorEvents_OnSequenceCompleteEventHandler)o;
        }

        internal static void SetControlEnabled(object e, bool o)
        {
            ((Control)e).Enabled = o;
        }

        /// <summary>
        /// Null counts as empty, so both null and "" return true.
        /// </summary>
        internal static bool IsEmptyString(object e)
        {
            return string.IsNullOrEmpty((string)e);
        }

        /// <summary>
        /// The value must lie between the bar's Minimum and Maximum, otherwise ProgressBar throws
        /// ArgumentOutOfRangeException.
        /// </summary>
        internal static void SetProgressValue(object e, int o)
        {
            ((ProgressBar)e).Value = o;
        }

        internal static int GetExchangeStorageCount(object e)
        {
            return ((List<CarExchangeStorageLib.IExchangeStorage>)e).Count;
        }

        internal static uint GetExchangeStorageItemCount(object e)
        {
            return ((CarExchangeStorageLib.IExchangeStorage)e).count;
        }

        /// <summary>
        /// Reset stops the stopwatch and zeroes its elapsed time, so calling Reset and then
        /// StartStopwatch times a fresh interval from zero.
        /// </summary>
        internal static void ResetStopwatch(object e)
        {
            ((System.Diagnostics.Stopwatch)e).Reset();
        }

        internal static void StartStopwatch(object e)
        {
            ((System.Diagnostics.Stopwatch)e).Start();
        }

        /// <summary>
        /// Setting Enabled to true starts the timer's Tick events, and false stops them. The ticks
        /// run on the UI thread.
        /// </summary>
        internal static void SetTimerEnabled(object e, bool o)
        {
            ((System.Windows.Forms.Timer)e).Enabled = o;
        }

        internal static object GetExchangeStorageItem(object e, uint o)
        {
            return ((CarExchangeStorageLib.IExchangeStorage)e).get_Items(o);
        }

        internal static CarExchangeStorageLib.Packet_PacketType GetPacketType(object e)
        {
            return ((CarExchangeStorageLib.IExchangeData)e).Type;
        }

        internal static object GetExchangeData(object e)
        {
            return ((CarExchangeStorageLib.IScriptableExchangeData)e).exchangeData;
        }

        internal static object CheckCarPowerSupply(object e)
        {
            return ((CarAPIUtilities.CarAPIUtilities)e).CheckPowerSupply();
        }

        /// <summary>
        /// The string == operator compares by ordinal value and accepts nulls, so two nulls are
        /// equal and null differs from "".
        /// </summary>
        internal static bool AreStringsEqual(object e, object o)
        {
            return ((string)e) == ((string)o);
        }

        /// <summary>
        /// Unlike ConcatThreeStrings, this takes any objects and formats each with ToString, and
        /// nulls are treated as empty.
        /// </summary>
        internal static object ConcatThreeObjects(object e, object o, object @as)
        {
            return string.Concat(e, o, @as);
        }

        /// <summary>
        /// KWP2000 identifiers are single bytes, while the ISO 15765 ones read further down are
        /// ushort. Each pair must go to the matching ProcessKwpSequence or ProcessIsotpSequence
        /// overload.
        /// </summary>
        internal static byte GetKwpEcuId(object e)
        {
            return ((CarAPILib.IKWP2000)e).ecuID;
        }

        internal static byte GetKwpTesterId(object e)
        {
            return ((CarAPILib.IKWP2000)e).TesterID;
        }

        /// <summary>
        /// The storage argument is cast to CarAPILib.IExchangeStorage, which is a different
        /// interface from the CarExchangeStorageLib.IExchangeStorage used by the storage helpers
        /// above. The last two byte arguments are passed on unchanged.
        /// </summary>
        internal static bool ProcessKwpSequence(object e, object o, object @as, bool aw, byte ax, byte ay)
        {
            return ((CarAPILib.IKWP2000Exchange)e).ProcessSequence((CarAPILib.IExchangeStorage)o, @as, aw, ax, ay);
        }

        internal static ushort GetIso15765EcuId(object e)
        {
            return ((CarAPILib.IISO15765)e).ecuID;
        }

        internal static ushort GetIso15765TesterId(object e)
        {
            return ((CarAPILib.IISO15765)e).TesterID;
        }

        /// <summary>
        /// Uses the same storage cast as the KWP helper but takes ushort identifiers, which suits
        /// the wider addresses read by GetIso15765EcuId and GetIso15765TesterId.
        /// </summary>
        internal static bool ProcessIsotpSequence(object e, object o, object @as, bool aw, ushort ax, ushort ay)
        {
            return ((CarAPILib.IISOTP)e).ProcessSequence((CarAPILib.IExchangeStorage)o, @as, aw, ax, ay);
        }

        internal static bool ProcessScriptSequence(object e, object o, object @as, bool aw)
        {
            return ((CarAPILib.IScriptExchange)e).ProcessSequence((CarAPILib.IExchangeStorage)o, @as, aw);
        }

        internal static bool AreStringsDifferent(object e, object o)
        {
            return ((string)e) != ((string)o);
        }

        internal static DialogResult ShowMessageWithButtons(object e, object o, MessageBoxButtons @as)
        {
            return MessageBox.Show((string)e, (string)o, @as);
        }

        internal static DialogResult ShowFormDialog(object e)
        {
            return ((Form)e).ShowDialog();
        }

        internal static void StopStopwatch(object e)
        {
            ((System.Diagnostics.Stopwatch)e).Stop();
        }

        internal static DialogResult ShowMessageWithTitle(object e, object o)
        {
            return MessageBox.Show((string)e, (string)o);
        }

        internal static object GetControlText(object e)
        {
            return ((Control)e).Text;
        }

        /// <summary>
        /// Returns local time, not UTC, so the values shift with the machine's time zone and
        /// daylight saving.
        /// </summary>
        internal static DateTime GetCurrentTime()
        {
            return DateTime.Now;
        }

        internal static object ConcatThreeStrings(object e, object o, object @as)
        {
            return ((string)e) + ((string)o) + ((string)@as);
        }

        internal static void SetFileDialogName(object e, object o)
        {
            ((FileDialog)e).FileName = (string)o;
        }

        /// <summary>
        /// Shows any common dialog modally. The result is DialogResult.OK when the user confirms
        /// and Cancel when the dialog is dismissed, so check it before reading a file name.
        /// </summary>
        internal static DialogResult ShowCommonDialog(object e)
        {
            return ((CommonDialog)e).ShowDialog();
        }

    }
}
