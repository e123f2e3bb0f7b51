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
        [MethodImpl(MethodImplOptions.NoInlining)]
        private void RunReport()
        {
            BuildReport();
        }

        /// <summary>
        /// Runs once per process, before the first use of any static member. The fields below are
        /// therefore shared by every instance of this form.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        static ML2Mini()
        {
            isInitialized = false;
            // A single CarAPIUtilities instance backs all device open, close and power checks.
            carApi = new CarAPIUtilities.CarAPIUtilities();
            // Both stay null until assigned, so a read before a connection sees null.
            connectionControl = null;
            sequenceExecutor = null;
        }

        /// <summary>
        /// NoInlining keeps this and every wrapper below a real call. An exception from a cast or a
        /// member therefore appears one stack frame below the caller. Passing the wrong type throws
        /// InvalidCastException. A null reference passes the cast and then throws
        /// NullReferenceException when a member is used.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        internal static object GetFolderPath(Environment.SpecialFolder e)
        {
            return Environment.GetFolderPath(e);
        }

        /// <summary>
        /// No separator is inserted, so "C:\A" + "b.xml" gives "C:\Ab.xml". A null operand is
        /// treated as an empty string.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        internal static object ConcatStrings(object e, object o)
        {
            return ((string)e) + ((string)o);
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        internal static void LoadXmlDocument(object e, object o)
        {
            ((XmlDocument)e).Load((string)o);
        }

        /// <summary>
        /// SelectSingleNode returns null when nothing matches, so its result must be tested before
        /// it is passed to GetXmlNodeValue. A malformed XPath string throws XPathException.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        internal static object SelectXmlNode(object e, object o)
        {
            return ((XmlNode)e).SelectSingleNode((string)o);
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        internal static object GetXmlNodeValue(object e)
        {
            // For an element node, XmlNode.Value is null because the text lives in a child text
            // node. Only attribute, text and similar nodes return their content here.
            return ((XmlNode)e).Value;
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        internal static void PostLogString(object e, LogStringType o, object @as)
        {
            ((ILogHelper)e).PostString(o, (string)@as);
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        internal static void SetControlText(object e, object o)
        {
            ((Control)e).Text = (string)o;
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        internal static object GetComboItems(object e)
        {
            return ((ComboBox)e).Items;
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        internal static void ClearComboItems(object e)
        {
            ((ComboBox.ObjectCollection)e).Clear();
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        internal static void SetGroupItem(object e, bool value)
        {
            ((ComboBoxItem)e).GroupItem = value;
        }

        /// <summary>
        /// Add returns the position of the new item. In a sorted ComboBox that position need not be
        /// the last index.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        internal static int AddComboItem(object e, object o)
        {
            return ((ComboBox.ObjectCollection)e).Add(o);
        }

        /// <summary>
        /// An index outside 0..Count-1 throws ArgumentOutOfRangeException.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        internal static object GetComboItemAt(object e, int o)
        {
            return ((ComboBox.ObjectCollection)e)[o];
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        internal static void SetItemAvailable(object e, bool value)
        {
            ((ComboBoxItem)e).Available = value;
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        internal static int GetComboItemCount(object e)
        {
            return ((ComboBox.ObjectCollection)e).Count;
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        internal static object GetDeviceGuid(object e)
        {
            return ((DiscoAPILib.IDevice)e).GUID;
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        internal static void UninitDevice(object e)
        {
            ((DiscoAPILib.IDevice)e).Uninit();
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        internal static bool OpenSenselock(object e, object o)
        {
            return ((CoSenselockUtilityClass)e).Open(o);
        }

        /// <summary>
        /// MessageBox.Show is modal and blocks until the user closes it.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        internal static DialogResult ShowMessage(object e)
        {
            return MessageBox.Show((string)e);
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        internal static bool IsPermanentlyAvailable(object e)
        {
            return ((ComboBoxItem)e).PermanentlyAvailable;
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        internal static bool IsGroupItem(object e)
        {
            return ((ComboBoxItem)e).GroupItem;
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        internal static ushort GetLicenseIndex(object e)
        {
            return ((ComboBoxItem)e).LicenseIndex;
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        internal static bool CheckSenselockLicense(object e, object o)
        {
            return ((CoSenselockUtilityClass)e).CheckLicense(o);
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        internal static void CloseSenselock(object e)
        {
            ((CoSenselockUtilityClass)e).Close();
        }

        /// <summary>
        /// SelectedItem is null when nothing is selected.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        internal static object GetSelectedComboItem(object e)
        {
            return ((ComboBox)e).SelectedItem;
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        internal static bool IsDeviceOpened(object e)
        {
            return ((CarAPIUtilities.CarAPIUtilities)e).DeviceOpened();
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        internal static object GetItemValue(object e)
        {
            return ((ComboBoxItem)e).Value;
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        internal static bool OpenCarDevice(object e, DeviceType deviceType, object o, object @as)
        {
            return ((CarAPIUtilities.CarAPIUtilities)e).OpenDevice(deviceType, (string)o, (string)@as);
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        internal static bool LoadEcuProtocol(object e, object o)
        {
            return ((ECUHelper)e).Connect((CarAPIUtilities.CarAPIUtilities)o);
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        internal static void CloseCarDevice(object e)
        {
            ((CarAPIUtilities.CarAPIUtilities)e).CloseDevice();
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        internal static object GetPrioritySender(object e)
        {
            return ((IProtocolManager)e).PrioritySender;
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        internal static object GetConnectionControl(object e)
        {
            return ((IPrioritySender)e).ConnectionControl;
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        internal static object GetExchange(object e)
        {
            return ((IConnectionControl)e).Exchange;
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        internal static object GetSequenceExecutor(object e)
        {
            return ((IExchange)e).SequenceExecutor;
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        internal static bool ConnectDevice(object e)
        {
            return ((IConnectionControl)e).Connect();
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        internal static bool DisconnectDevice(object e)
        {
            return ((IConnectionControl)e).Disconnect();
        }

        /// <summary>
        /// Thread.Sleep blocks the calling thread. On the UI thread the form stops repainting and
        /// Timer ticks wait. A value of -1 sleeps forever, and other negatives throw.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        internal static void SleepMilliseconds(int e)
        {
            Thread.Sleep(e);
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        internal static ConnectionState GetConnectionState(object e)
        {
            return ((IConnectionControl)e).ConnectionState;
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        internal static object GetProtocol(object e)
        {
            return ((IProtocolManager)e).Protocol;
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        internal static object GetProtocolParameters(object e)
        {
            return ((ECUConfiguratorLib.IProtocol)e).Parameters;
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        internal static object GetParameterGroups(object e)
        {
            return ((ECUConfiguratorLib.IParameters)e).GroupsList;
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        internal static object GetGroupByName(object e, object o)
        {
            return ((ECUConfiguratorLib.IExchangeGroupsList)e).GetGroupByName((string)o);
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        internal static object GetUnitsList(object e)
        {
            return ((ECUConfiguratorLib.IExchangeGroup)e).UnitsList;
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        internal static object GetUnitByIndex(object e, uint o)
        {
            return ((ECUConfiguratorLib.IExchangeUnitsList)e).get_Items(o);
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        internal static object GetExchangeUnitItem(object e, uint o)
        {
            return ((ECUConfiguratorLib.IExchangeUnit)e).get_Items(o);
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        internal static int GetEntryCount(object e)
        {
            return ((Dictionary<int, DataPoint>)e).Count;
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        internal static void SetResponseTag(object e, int o)
        {
            ((ECUConfiguratorLib.IResponseParameter)e).tag = o;
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        internal static int GetResponseTag(object e)
        {
            return ((ECUConfiguratorLib.IResponseParameter)e).tag;
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        internal static void AddChangeValueHandler(object e, object o)
        {
            ((ECUConfiguratorLib._IResponseParameterEvents_Event)e).OnChangeValue += (ECUConfiguratorLib._IResponseParameterEvents_OnChangeValueEventHandler)o;
        }

        /// <summary>
        /// The counts are unsigned. A loop bound written as count - 1 wraps to 4294967295 when
        /// count is 0 instead of ending the loop.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        internal static uint GetExchangeUnitCount(object e)
        {
            return ((ECUConfiguratorLib.IExchangeUnit)e).count;
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        internal static uint GetUnitsListCount(object e)
        {
            return ((ECUConfiguratorLib.IExchangeUnitsList)e).count;
        }

        /// <summary>
        /// Removal only takes effect with a delegate equal to the one added. A new delegate for a
        /// different target leaves the handler attached and still firing.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        internal static void RemoveChangeValueHandler(object e, object o)
        {
            ((ECUConfiguratorLib._IResponseParameterEvents_Event)e).OnChangeValue -= (ECUConfiguratorLib._IResponseParameterEvents_OnChangeValueEventHandler)o;
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        internal static void RemoveResponseListener(object e, object o)
        {
            ((ECUConfiguratorLib.IResponseParameter)e).RemoveListener(o);
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        internal static void AddResponseListener(object e, object o)
        {
            ((ECUConfiguratorLib.IResponseParameter)e).AddListener(o);
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        internal static bool IsResponseListened(object e)
        {
            return ((ECUConfiguratorLib.IResponseParameter)e).Listened;
        }

        /// <summary>
        /// IndexOf(string) compares using the current culture. It returns -1 when the text is
        /// absent and 0 for an empty search string.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        internal static int FindSubstringIndex(object e, object o)
        {
            return ((string)e).IndexOf((string)o);
        }

        /// <summary>
        /// Substring throws ArgumentOutOfRangeException for a negative start, so a -1 from
        /// FindSubstringIndex must be caught before it reaches here. A start equal to the length
        /// gives an empty string.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        internal static object GetSubstringFrom(object e, int o)
        {
            return ((string)e).Substring(o);
        }

        /// <summary>
        /// Convert.ToInt32 accepts only bases 2, 8, 10 and 16, and any other base throws
        /// ArgumentException. For example, "1F" with base 16 gives 31, while "1F" with base 10
        /// throws FormatException. A null string returns 0 rather than throwing.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        internal static int ParseIntWithBase(object e, int o)
        {
            return Convert.ToInt32((string)e, o);
        }

        /// <summary>
        /// Null array elements are treated as empty strings, but a null array throws
        /// ArgumentNullException.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        internal static object ConcatObjects(object e)
        {
            return string.Concat((object[])e);
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        internal static object GetAbbreviation(object e)
        {
            return ((ECUConfiguratorLib.IResponseParameter)e).Abbreviation;
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        internal static object ConcatStringArray(object e)
        {
            return string.Concat((string[])e);
        }

        /// <summary>
        /// BeginInvoke queues the delegate onto the UI thread and returns at once. The delegate is
        /// called with no arguments, so it must take none. It throws InvalidOperationException if
        /// the control's handle has not been created yet.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        internal static object BeginInvokeDelegate(object e, object o)
        {
            return ((Control)e).BeginInvoke((Delegate)o);
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        internal static ProtocolType GetProtocolType(object e)
        {
            return ((IConnectionControl)e).ProtocolType;
        }

        /// <summary>
        /// These add handlers to COM event sources. Each += must be paired with the matching -=
        /// below before the source is dropped, or callbacks keep arriving.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        internal static void AddConnectionStateHandler(object e, object o)
        {
            ((_IConnectionControlEvents_Event)e).OnChangeConnectionState += (_IConnectionControlEvents_OnChangeConnectionStateEventHandler)o;
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        internal static void AddSequenceStepHandler(object e, object o)
        {
            ((_ISequenceExecutorEvents_Event)e).OnSequenceStep += (_ISequenceExecutorEvents_OnSequenceStepEventHandler)o;
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        internal static void AddSequenceCompleteHandler(object e, object o)
        {
            ((_ISequenceExecutorEvents_Event)e).OnSequenceComplete += (_ISequenceExecutorEvents_OnSequenceCompleteEventHandler)o;
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        internal static void RemoveConnectionStateHandler(object e, object o)
        {
            ((_IConnectionControlEvents_Event)e).OnChangeConnectionState -= (_IConnectionControlEvents_OnChangeConnectionStateEventHandler)o;
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        internal static void RemoveSequenceStepHandler(object e, object o)
        {
            ((_ISequenceExecutorEvents_Event)e).OnSequenceStep -= (_ISequenceExecutorEvents_OnSequenceStepEventHandler)o;
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        internal static void RemoveSequenceCompleteHandler(object e, object o)
        {
            ((_ISequenceExecutorEvents_Event)e).OnSequenceComplete -= (_ISequenceExecutorEvents_OnSequenceCompleteEventHandler)o;
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        internal static void SetControlEnabled(object e, bool o)
        {
            ((Control)e).Enabled = o;
        }

        /// <summary>
        /// A string of spaces is not empty here.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        internal static bool IsEmptyString(object e)
        {
            return string.IsNullOrEmpty((string)e);
        }

        /// <summary>
        /// ProgressBar.Value throws ArgumentOutOfRangeException outside Minimum..Maximum. With the
        /// default 0..100, a computed 101 must be clamped first.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        internal static void SetProgressValue(object e, int o)
        {
            ((ProgressBar)e).Value = o;
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        internal static int GetExchangeStorageCount(object e)
        {
            return ((List<CarExchangeStorageLib.IExchangeStorage>)e).Count;
        }

        /// <summary>
        /// This count is uint while the list count above is int. Index arithmetic mixing the two
        /// must convert explicitly.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        internal static uint GetExchangeStorageItemCount(object e)
        {
            return ((CarExchangeStorageLib.IExchangeStorage)e).count;
        }

        /// <summary>
        /// Reset both stops the stopwatch and zeroes it. Start must follow Reset to time a fresh
        /// interval.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        internal static void ResetStopwatch(object e)
        {
            ((System.Diagnostics.Stopwatch)e).Reset();
        }

        /// <summary>
        /// Start resumes from the current elapsed time without zeroing.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        internal static void StartStopwatch(object e)
        {
            ((System.Diagnostics.Stopwatch)e).Start();
        }

        /// <summary>
        /// The Tick event is raised through the UI message loop. A busy or sleeping UI thread
        /// delays ticks.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        internal static void SetTimerEnabled(object e, bool o)
        {
            ((System.Windows.Forms.Timer)e).Enabled = o;
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        internal static object GetExchangeStorageItem(object e, uint o)
        {
            return ((CarExchangeStorageLib.IExchangeStorage)e).get_Items(o);
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        internal static CarExchangeStorageLib.Packet_PacketType GetPacketType(object e)
        {
            return ((CarExchangeStorageLib.IExchangeData)e).Type;
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        internal static object GetExchangeData(object e)
        {
            return ((CarExchangeStorageLib.IScriptableExchangeData)e).exchangeData;
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        internal static object CheckCarPowerSupply(object e)
        {
            return ((CarAPIUtilities.CarAPIUtilities)e).CheckPowerSupply();
        }

        /// <summary>
        /// String == is an ordinal, case-sensitive comparison. Two nulls are equal, and null never
        /// equals an empty string.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        internal static bool AreStringsEqual(object e, object o)
        {
            return ((string)e) == ((string)o);
        }

        /// <summary>
        /// Null arguments become empty strings, and other values are converted with ToString.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        internal static object ConcatThreeObjects(object e, object o, object @as)
        {
            return string.Concat(e, o, @as);
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        internal static byte GetKwpEcuId(object e)
        {
            return ((CarAPILib.IKWP2000)e).ecuID;
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        internal static byte GetKwpTesterId(object e)
        {
            return ((CarAPILib.IKWP2000)e).TesterID;
        }

        /// <summary>
        /// KWP2000 uses one-byte ECU and tester identifiers and the ISO-TP path uses two-byte ones.
        /// The getters above return exactly these widths, so no narrowing is needed between them.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        internal static bool ProcessKwpSequence(object e, object o, object @as, bool aw, byte ax, byte ay)
        {
            return ((CarAPILib.IKWP2000Exchange)e).ProcessSequence((CarAPILib.IExchangeStorage)o, @as, aw, ax, ay);
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        internal static ushort GetIso15765EcuId(object e)
        {
            return ((CarAPILib.IISO15765)e).ecuID;
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        internal static ushort GetIso15765TesterId(object e)
        {
            return ((CarAPILib.IISO15765)e).TesterID;
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        internal static bool ProcessIsotpSequence(object e, object o, object @as, bool aw, ushort ax, ushort ay)
        {
            return ((CarAPILib.IISOTP)e).ProcessSequence((CarAPILib.IExchangeStorage)o, @as, aw, ax, ay);
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        internal static bool ProcessScriptSequence(object e, object o, object @as, bool aw)
        {
            return ((CarAPILib.IScriptExchange)e).ProcessSequence((CarAPILib.IExchangeStorage)o, @as, aw);
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        internal static bool AreStringsDifferent(object e, object o)
        {
            return ((string)e) != ((string)o);
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        internal static DialogResult ShowMessageWithButtons(object e, object o, MessageBoxButtons @as)
        {
            return MessageBox.Show((string)e, (string)o, @as);
        }

        /// <summary>
        /// ShowDialog does not dispose the form when it closes. The caller owns the form and must
        /// dispose it.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        internal static DialogResult ShowFormDialog(object e)
        {
            return ((Form)e).ShowDialog();
        }

        /// <summary>
        /// Stop keeps the elapsed time, so it can still be read afterwards.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        internal static void StopStopwatch(object e)
        {
            ((System.Diagnostics.Stopwatch)e).Stop();
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        internal static DialogResult ShowMessageWithTitle(object e, object o)
        {
            return MessageBox.Show((string)e, (string)o);
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        internal static object GetControlText(object e)
        {
            return ((Control)e).Text;
        }

        /// <summary>
        /// Local time can jump at daylight-saving changes. Durations are measured with the
        /// Stopwatch instead.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        internal static DateTime GetCurrentTime()
        {
            return DateTime.Now;
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        internal static object ConcatThreeStrings(object e, object o, object @as)
        {
            return ((string)e) + ((string)o) + ((string)@as);
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        internal static void SetFileDialogName(object e, object o)
        {
            ((FileDialog)e).FileName = (string)o;
        }

        /// <summary>
        /// CommonDialog.ShowDialog returns OK or Cancel.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        internal static DialogResult ShowCommonDialog(object e)
        {
            return ((CommonDialog)e).ShowDialog();
        }

    }
}
