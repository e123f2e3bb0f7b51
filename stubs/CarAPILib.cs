// Stand-in for CarAPILib, the diagnostic adapter's API (a device and the ECU behind it). A plain
// stand-in: devices attach (and refuse a detach while not attached), the power reading is a set
// value, the connection walks through its states on a worker thread, and a sequence "runs" by
// stepping through the storage's items without talking to any hardware. Only a test's call
// (FailNextSequence) makes a sequence fail.
using System;
using System.Threading;

namespace CarAPILib
{
    public enum DeviceType { dtUSB, dtCOM, dtSerial, dtCAN, Adapter }

    public enum DeviceFunctionality { dfDiagnostics, dfOBD, dfPower }

    public enum ConnectionState
    {
        Disconnected, STATE_CONNECTING, STATE_INITIALIZING, STATE_IDENTIFYING,
        STATE_READING_DESCRIPTION, STATE_READY, STATE_CONNECTED, STATE_CONNECTION_BROKEN
    }

    public enum ProtocolType { PROTOCOLTYPE_KWP2000, PROTOCOLTYPE_BMWFAST, PROTOCOLTYPE_ISO15765, PROTOCOLTYPE_SCRIPT }

    /// <summary>The storage of CarExchangeStorageLib, as the adapter's API takes it.</summary>
    public interface IExchangeStorage : CarExchangeStorageLib.IExchangeStorage { }

    public interface IDiagnosticsDevice
    {
        bool AttachDevice(DeviceType type, string port, string settings);
        void DetachDevice();
        bool IsDeviceFunctionalityAvailableForOpening(DeviceFunctionality functionality);
        void OpenDeviceFunctionality(DeviceFunctionality functionality);
        object CatchInternalDevicePointer(DeviceFunctionality functionality);
        void ReleaseInternalDevicePointer(DeviceFunctionality functionality, object pointer);
    }

    public interface IPowerManagment
    {
        object GetADCValue(string channel);
    }

    /// <summary>The power input of the adapter; its reading is Voltage.</summary>
    public class CoPowerManagmentClass : IPowerManagment
    {
        public static double Voltage = 12.6;

        public object GetADCValue(string channel) { return Voltage; }
    }

    /// <summary>A device that attaches to any port and offers the functionalities it is made with.</summary>
    public abstract class DiagnosticsDeviceBase : IDiagnosticsDevice
    {
        private readonly DeviceFunctionality[] functionalities;

        protected DiagnosticsDeviceBase(params DeviceFunctionality[] functionalities) { this.functionalities = functionalities; }

        public bool Attached { get; private set; }

        public bool AttachDevice(DeviceType type, string port, string settings) { Attached = true; return true; }
        public void DetachDevice()
        {
            if (!Attached)
                throw new InvalidOperationException("The device is not attached.");
            Attached = false;
        }
        public bool IsDeviceFunctionalityAvailableForOpening(DeviceFunctionality functionality) { return Attached && Array.IndexOf(functionalities, functionality) >= 0; }
        public void OpenDeviceFunctionality(DeviceFunctionality functionality) { }

        public object CatchInternalDevicePointer(DeviceFunctionality functionality)
        {
            return functionality == DeviceFunctionality.dfPower && IsDeviceFunctionalityAvailableForOpening(functionality) ? new CoPowerManagmentClass() : null;
        }

        public void ReleaseInternalDevicePointer(DeviceFunctionality functionality, object pointer) { }
    }

    public class CoDiagnosticsDevice_SMClass : DiagnosticsDeviceBase
    {
        public CoDiagnosticsDevice_SMClass() : base(DeviceFunctionality.dfDiagnostics) { }
    }

    public class CoDiagnosticsDevice_COMClass : DiagnosticsDeviceBase
    {
        public CoDiagnosticsDevice_COMClass() : base(DeviceFunctionality.dfDiagnostics) { }
    }

    public class CoDiagnosticsDevice_ELM327Class : DiagnosticsDeviceBase
    {
        public CoDiagnosticsDevice_ELM327Class() : base(DeviceFunctionality.dfOBD) { }
    }

    public class CoDiagnosticsDevice_ScanMasterCANClass : DiagnosticsDeviceBase
    {
        public CoDiagnosticsDevice_ScanMasterCANClass() : base(DeviceFunctionality.dfDiagnostics, DeviceFunctionality.dfPower) { }
    }

    public interface ISecurityManager
    {
        bool AttachDiagnostics(IDiagnosticsDevice device);
        void DetachDiagnostics();
    }

    public class CoSecurityManagerClass : ISecurityManager
    {
        public IDiagnosticsDevice Device { get; private set; }
        public bool AttachDiagnostics(IDiagnosticsDevice device) { Device = device; return device != null; }
        public void DetachDiagnostics() { Device = null; }
    }

    public interface IPrioritySender
    {
        object ConnectionControl { get; }
    }

    public interface IActiveProtocol : IPrioritySender
    {
        object SequenceExecutor { get; }
    }

    public interface IProtocolManager
    {
        ISecurityManager SecurityManager { get; }
        bool AttachDiagnostics(IDiagnosticsDevice device);
        void DetachDiagnostics();
        bool LoadProtocol(string protocolData);
        string LastError { get; }
        object Protocol { get; }
        IActiveProtocol ActiveProtocol { get; }
        IPrioritySender PrioritySender { get; }
    }

    public interface CoProtocolManager : IProtocolManager { }

    /// <summary>Takes a protocol description and makes the active protocol with its connection.</summary>
    public class CoProtocolManagerClass : CoProtocolManager
    {
        private readonly CoSecurityManagerClass securityManager = new CoSecurityManagerClass();
        private IDiagnosticsDevice device;
        private CoConnectionControlClass connectionControl;

        public ISecurityManager SecurityManager => securityManager;
        public bool AttachDiagnostics(IDiagnosticsDevice device) { this.device = device; return device != null; }
        public void DetachDiagnostics() { device = null; }
        public object Protocol { get; private set; }
        public string LastError => connectionControl?.LastError ?? "";
        public IActiveProtocol ActiveProtocol => connectionControl;
        public IPrioritySender PrioritySender => connectionControl;

        /// <summary>Refused while no diagnostics device is attached.</summary>
        public bool LoadProtocol(string protocolData)
        {
            if (device == null || protocolData == null)
                return false;
            Protocol = new ECUConfiguratorLib.CoProtocolClass(protocolData);
            connectionControl = new CoConnectionControlClass();
            return true;
        }
    }

    public delegate void _IConnectionControlEvents_OnChangeConnectionStateEventHandler(ConnectionState state, double progress);

    public interface _IConnectionControlEvents_Event
    {
        event _IConnectionControlEvents_OnChangeConnectionStateEventHandler OnChangeConnectionState;
    }

    public interface IExchange
    {
        object SequenceExecutor { get; }
        object exchangeStorage { get; }
    }

    public interface IConnectionControl
    {
        bool Connect();
        bool Disconnect();
        ConnectionState State { get; }
        ConnectionState ConnectionState { get; }
        ProtocolType ProtocolType { get; }
        IActiveProtocol Protocol { get; }
        IExchange Exchange { get; }
        object ExchangeInterface { get; }
    }

    public interface IKWP2000
    {
        byte SelectorAddress { get; }
        byte SelectedAddress { get; }
        byte ecuID { get; }
        byte TesterID { get; }
    }

    public interface IISO15765
    {
        ushort SendId { get; }
        ushort ReceiverId { get; }
        ushort ecuID { get; }
        ushort TesterID { get; }
    }

    public interface IScript { }

    /// <summary>
    /// The link to the ECU. Connect walks through the connection states on a worker thread and,
    /// while connected, reports CONNECTED at 100 again every 200 ms. KWP2000 by default.
    /// </summary>
    public class CoConnectionControlClass : IConnectionControl, IActiveProtocol, IExchange, IKWP2000, IISO15765, IScript, _IConnectionControlEvents_Event
    {
        private static int running;
        private readonly object sync = new object();
        private readonly CoSequenceExecutorClass executor;
        private volatile ConnectionState state = ConnectionState.Disconnected;

        /// <summary>For tests: how many of the adapter's threads (links and sequences) have not ended yet.</summary>
        public static int Running => running;

        internal static void StartThread(ThreadStart body)
        {
            Interlocked.Increment(ref running);
            new Thread(() => { try { body(); } finally { Interlocked.Decrement(ref running); } }) { IsBackground = true }.Start();
        }

        /// <summary>Moves to the given state unless the link was disconnected meanwhile.</summary>
        private bool Enter(ConnectionState next)
        {
            lock (sync)
            {
                if (state == ConnectionState.Disconnected)
                    return false;
                state = next;
                return true;
            }
        }

        public CoConnectionControlClass() { executor = new CoSequenceExecutorClass(this); }

        public event _IConnectionControlEvents_OnChangeConnectionStateEventHandler OnChangeConnectionState;

        public ConnectionState State => state;
        public ConnectionState ConnectionState => state;
        public ProtocolType ProtocolType { get; set; } = ProtocolType.PROTOCOLTYPE_KWP2000;
        public IActiveProtocol Protocol => this;
        public IExchange Exchange => this;
        public object ExchangeInterface => executor;
        public object ConnectionControl => this;
        public object SequenceExecutor => executor;
        public object exchangeStorage => executor.Storage;
        public string LastError => executor.LastError;

        public byte SelectorAddress => 0xF1;
        public byte SelectedAddress => 0x10;
        byte IKWP2000.ecuID => SelectedAddress;
        byte IKWP2000.TesterID => SelectorAddress;
        public ushort SendId => 0x7E0;
        public ushort ReceiverId => 0x7E8;
        ushort IISO15765.ecuID => ReceiverId;
        ushort IISO15765.TesterID => SendId;

        public bool Connect()
        {
            lock (sync)
            {
                if (state != ConnectionState.Disconnected)
                    return false;
                state = ConnectionState.STATE_CONNECTING;
            }
            StartThread(Run);
            return true;
        }

        private void Run()
        {
            ConnectionState[] steps = { ConnectionState.STATE_CONNECTING, ConnectionState.STATE_INITIALIZING, ConnectionState.STATE_IDENTIFYING, ConnectionState.STATE_READING_DESCRIPTION, ConnectionState.STATE_READY };
            for (int i = 0; i < steps.Length && Enter(steps[i]); i++)
            {
                Report(steps[i], i * 20.0);
                Thread.Sleep(50);
            }
            while (Enter(ConnectionState.STATE_CONNECTED))
            {
                Report(ConnectionState.STATE_CONNECTED, 100.0);
                Thread.Sleep(200);
            }
        }

        private void Report(ConnectionState reported, double progress)
        {
            if (state != ConnectionState.Disconnected)
                OnChangeConnectionState?.Invoke(reported, progress);
        }

        /// <summary>Ends the link at once and reports the broken connection on the caller's thread.</summary>
        public bool Disconnect()
        {
            lock (sync)
                state = ConnectionState.Disconnected;
            OnChangeConnectionState?.Invoke(ConnectionState.STATE_CONNECTION_BROKEN, 0.0);
            return true;
        }
    }

    public delegate void _ISequenceExecutorEvents_OnSequenceStepEventHandler(IExchangeStorage storage, object tag, uint done, uint total);

    public delegate void _ISequenceExecutorEvents_OnSequenceCompleteEventHandler(IExchangeStorage storage, object tag, bool succeeded);

    public interface _ISequenceExecutorEvents_Event
    {
        event _ISequenceExecutorEvents_OnSequenceStepEventHandler OnSequenceStep;
        event _ISequenceExecutorEvents_OnSequenceCompleteEventHandler OnSequenceComplete;
    }

    public interface IKWP2000Exchange
    {
        bool ExchangeData(IExchangeStorage storage, object tag, bool wait, byte tester, byte ecu);
        bool ProcessSequence(IExchangeStorage storage, object tag, bool wait, byte tester, byte ecu);
    }

    public interface IISOTP
    {
        bool ExchangeData(IExchangeStorage storage, object tag, bool wait, ushort sender, ushort receiver);
        bool ProcessSequence(IExchangeStorage storage, object tag, bool wait, ushort sender, ushort receiver);
    }

    public interface IScriptExchange
    {
        bool ExchangeData(IExchangeStorage storage, object tag, bool wait);
        bool ProcessSequence(IExchangeStorage storage, object tag, bool wait);
    }

    public interface CoSequenceExecutor : _ISequenceExecutorEvents_Event { }

    /// <summary>
    /// Runs a storage item by item on a worker thread, reporting each step and then the outcome.
    /// Refused while the link is not connected.
    /// </summary>
    public class CoSequenceExecutorClass : CoSequenceExecutor, IKWP2000Exchange, IISOTP, IScriptExchange
    {
        private static volatile bool failNext;
        private readonly IConnectionControl connection;

        public CoSequenceExecutorClass(IConnectionControl connection) { this.connection = connection; }

        public event _ISequenceExecutorEvents_OnSequenceStepEventHandler OnSequenceStep;
        public event _ISequenceExecutorEvents_OnSequenceCompleteEventHandler OnSequenceComplete;

        public IExchangeStorage Storage { get; private set; } = new CarExchangeStorageLib.CoExchangeStorageClass();

        /// <summary>Why the last sequence was refused or failed; empty after one that ran.</summary>
        public string LastError { get; private set; } = "";

        /// <summary>For tests: the next sequence that runs reports failure after its first step.</summary>
        public static void FailNextSequence() { failNext = true; }

        public bool ExchangeData(IExchangeStorage storage, object tag, bool wait, byte tester, byte ecu) { return Start(storage, tag); }
        public bool ProcessSequence(IExchangeStorage storage, object tag, bool wait, byte tester, byte ecu) { return Start(storage, tag); }
        public bool ExchangeData(IExchangeStorage storage, object tag, bool wait, ushort sender, ushort receiver) { return Start(storage, tag); }
        public bool ProcessSequence(IExchangeStorage storage, object tag, bool wait, ushort sender, ushort receiver) { return Start(storage, tag); }
        public bool ExchangeData(IExchangeStorage storage, object tag, bool wait) { return Start(storage, tag); }
        public bool ProcessSequence(IExchangeStorage storage, object tag, bool wait) { return Start(storage, tag); }

        private bool Start(IExchangeStorage storage, object tag)
        {
            if (storage == null || connection.State != ConnectionState.STATE_CONNECTED)
            {
                LastError = "not connected";
                return false;
            }
            Storage = storage;
            LastError = "";
            bool fail = failNext;
            failNext = false;
            CoConnectionControlClass.StartThread(() =>
            {
                uint total = storage.count;
                bool succeeded = true;
                for (uint done = 1; done <= total; done++)
                {
                    OnSequenceStep?.Invoke(storage, tag, done, total);
                    if (fail || connection.State == ConnectionState.Disconnected)
                    {
                        LastError = "step " + done + " of " + total + " failed";
                        succeeded = false;
                        break;
                    }
                }
                OnSequenceComplete?.Invoke(storage, tag, succeeded);
            });
            return true;
        }
    }
}
