using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;
using System.Linq;
using System.Windows.Forms;
using CarAPILib;
using CarExchangeStorageLib;
using IExchangeStorage = CarExchangeStorageLib.IExchangeStorage;
using Xunit;
using ECUType = ML2Mini.ECUHelper.ECUType;

namespace ML2Mini.Tests
{
    /// <summary>Connect, run queued sequences and disconnect, from behind the licence check.</summary>
    public class ConnectionTests
    {
        private static CarAPIUtilities.CarAPIUtilities Adapter(ML2Mini form)
        {
            return Harness.Get<CarAPIUtilities.CarAPIUtilities>(form, "carApi");
        }

        private static string Status(ML2Mini form)
        {
            return Harness.Get<Label>(form, "statusLabel2").Text;
        }

        /// <summary>
        /// A form connected as InitializeEcu connects it once the licence is granted, and the helper
        /// that answers its message boxes. Disposing disconnects, runs the callbacks of the adapter's
        /// threads until those threads have ended, then closes the form and only then the helper.
        /// </summary>
        internal sealed class Connection : IDisposable
        {
            public readonly MessageBoxes Boxes;
            public readonly ML2Mini Form = new ML2Mini();

            /// <summary>
            /// The helper is stored on the form before it connects, and the executor's events are
            /// subscribed before control.Connect, so every state change of the connection reaches
            /// the status label.
            /// </summary>
            public Connection(ECUType type, DialogResult answer = DialogResult.OK)
            {
                Boxes = new MessageBoxes(answer);
                Form.Show();
                ECUHelper helper = (ECUHelper)Harness.Call(Form, "CreateEcuHelper", type);
                Harness.Set(Form, "ecuHelper", helper);
                CarAPIUtilities.CarAPIUtilities adapter = Adapter(Form);
                Assert.True(adapter.OpenDevice(DeviceType.Adapter, "#13682", "#13696"));
                Assert.True(helper.Connect(adapter));
                IConnectionControl control = (IConnectionControl)adapter.protocolManager.ActiveProtocol.ConnectionControl;
                Harness.Set(Form, "connectionControl", control);
                Harness.Set(Form, "sequenceExecutor", (CoSequenceExecutor)control.Protocol.SequenceExecutor);
                Harness.Call(Form, "SubscribeExecutorEvents");
                Harness.Call(Form, "ConfigureConnection");
                Assert.True(control.Connect());
                // The connection completes on the adapter's threads, and their results reach the
                // form as posted callbacks; pumping lets them run until the status shows "#14672".
                Harness.PumpUntil(() => Status(Form) == "#14672");
            }

            public void Dispose()
            {
                // Some tests end with the adapter already disconnected, so the reset runs only
                // while a connection is still available.
                if (Adapter(Form).ConnectionAvailable)
                    Harness.Call(Form, "ResetConnection");
                // The wait comes before the form is disposed, so no late callback from an adapter
                // thread lands on a disposed form.
                Harness.PumpUntil(() => CoConnectionControlClass.Running == 0);
                Form.Dispose();
                Boxes.Dispose();
            }
        }

        /// <summary>
        /// Counters are reset before the list is stored, so a run that picks up the list starts
        /// from attempt zero and not-running.
        /// </summary>
        internal static void Queue(ML2Mini form, List<IExchangeStorage> sequence)
        {
            Harness.Set(form, "attemptCount", 0);
            Harness.Set(form, "isRunning", false);
            Harness.Set(form, "exchangeStorages", sequence);
        }

        /// <summary>
        /// The write sequence is built from a zero image of 0x100000 bytes and no file path.
        /// </summary>
        internal static List<IExchangeStorage> Uaz()
        {
            List<IExchangeStorage> sequence = Ecu.NewSequence();
            Ecu.Create(ECUType.ME17_9_7_UAZ_M_ME_E4).GenerateWriteSequence(ref sequence, new byte[0x100000], null);
            return sequence;
        }

        [Fact]
        public void ConnectingHidesTheListAndTheButtonAndEscapeDisconnect()
        {
            using (Connection connection = new Connection(ECUType.ME17_9_71))
            {
                ML2Mini form = connection.Form;
                Assert.Equal("#14696", Harness.Get<Button>(form, "B_SaveFile").Text);
                Assert.False(Harness.Get<ComboBox>(form, "ecuComboBox").Visible);
                Assert.Equal(100, Harness.Get<ProgressBar>(form, "progressBar").Value);
                Assert.True(Adapter(form).ConnectionAvailable);

                // The button needs a chosen row, whatever row the last run saved.
                Harness.Get<ComboBox>(form, "ecuComboBox").SelectedIndex = 1;
                // Loading the form again while connected disconnects it. The status falls back to
                // "#14824", the button text changes, the list shows again and the device closes.
                Harness.Call(form, "OnFormLoad", null, EventArgs.Empty);

                Assert.Equal("#14824", Status(form));
                Assert.Equal("#14846", Harness.Get<Button>(form, "B_SaveFile").Text);
                Assert.True(Harness.Get<ComboBox>(form, "ecuComboBox").Visible);
                Assert.False(Adapter(form).DeviceOpened());
            }

            using (Connection connection = new Connection(ECUType.M7_9_8))
            {
                ML2Mini form = connection.Form;
                Harness.Get<ComboBox>(form, "ecuComboBox").SelectedIndex = 1;
                // Character 27 is Escape.
                Harness.Call(form, "HandleKeyPress", null, new KeyPressEventArgs((char)27));

                // Escape disconnects; the click that follows asks for the licence again, which
                // refuses, so the adapter stays closed.
                Assert.Equal("#14824", Status(form));
                Assert.False(Adapter(form).DeviceOpened());
            }
        }

        [Fact]
        public void AQueuedSequenceRunsStepByStepToTheClosingMessage()
        {
            using (Connection connection = new Connection(ECUType.ME17_9_7_UAZ_M_ME_E4))
            {
                ML2Mini form = connection.Form;
                List<IExchangeStorage> sequence = Uaz();
                List<string> steps = new List<string>();
                Label detail = Harness.Get<Label>(form, "detailLabel");
                // Every text the detail label takes is recorded, so the order of the steps and the
                // final clearing to "" can be checked.
                detail.TextChanged += (sender, e) => steps.Add(detail.Text);
                // The link's keep-alive may report CONNECTED again once the last step has shown.
                Label status = Harness.Get<Label>(form, "statusLabel2");
                List<string> statuses = new List<string>();
                status.TextChanged += (sender, e) => statuses.Add(status.Text);

                Queue(form, sequence);
                // The closing message box marks the end of the run.
                Harness.PumpUntil(() => connection.Boxes.Texts.Count > 0);

                Assert.Equal(new[] { "#15096" }, connection.Boxes.Texts);
                Assert.Equal(new[] { "1#149504", "2#149504", "3#149504", "4#149504", "" }, steps);
                Assert.Null(Harness.Get<object>(form, "exchangeStorages"));
                Assert.Equal(100, Harness.Get<ProgressBar>(form, "progressBar").Value);
                // The progress text is percent, steps done and steps total. With done equal to
                // total (sequence[3].count twice) it reads 100.
                Assert.Contains("100#14970" + sequence[3].count + "#14950" + sequence[3].count + "#14554", statuses);
                Assert.Equal("#15686", Harness.Get<Label>(form, "statusLabel").Text);
            }
        }

        [Fact]
        public void AFailedStepShowsTheErrorAndDropsTheRestOfTheSequence()
        {
            using (Connection connection = new Connection(ECUType.ME17_9_7_UAZ_M_ME_E4, DialogResult.No))
            {
                ML2Mini form = connection.Form;
                List<IExchangeStorage> sequence = Uaz();
                // The first step is made to fail. The No answer lets the error box close without
                // the export the next test takes.
                CoSequenceExecutorClass.FailNextSequence();
                Queue(form, sequence);
                Harness.PumpUntil(() => connection.Boxes.Texts.Count > 0);

                Assert.Equal(new[] { "#148701#149284#14940#14980" }, connection.Boxes.Texts);
                Assert.Null(Harness.Get<object>(form, "exchangeStorages"));
                Assert.Equal("", Harness.Get<Label>(form, "detailLabel").Text);
                // The error names step 1 and the step count of the first storage.
                Assert.Equal("step 1 of " + sequence[0].count + " failed", Adapter(form).LastError);
            }
        }

        [Fact]
        public void YesAfterAFailedStepExportsTheServiceLogWithTheConnectionsStorage()
        {
            // The trailing separator matters because the log is read back as folder +
            // "ServiceLog.xml".
            string folder = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N")) + Path.DirectorySeparatorChar;
            Directory.CreateDirectory(folder);
            Environment.SetEnvironmentVariable("MLBEVO_CALIBRATIONDATABASE_EXPORT", folder);
            using (Connection connection = new Connection(ECUType.ME17_9_71, DialogResult.Yes))
            {
                // A step's result arrives while that step runs.
                Queue(connection.Form, Uaz());
                Harness.Set(connection.Form, "isRunning", true);

                // Opening the file with the desktop's program fails under Mono here, after the export.
                Assert.Throws<Win32Exception>(() => Harness.Call(connection.Form, "ResetSession", false));

                Assert.Equal(new[] { "#148701#149284#14980" }, connection.Boxes.Texts);
                Assert.Contains("<Data name=\"Head\">", File.ReadAllText(folder + "ServiceLog.xml"));
            }
        }

        [Fact]
        public void TheReportGroupsParametersBecomeDataPointsUntilTheConnectionEnds()
        {
            using (ML2Mini form = new ML2Mini())
            {
                form.Show();
                CarAPIUtilities.CarAPIUtilities adapter = Adapter(form);
                Assert.True(adapter.OpenDevice(DeviceType.Adapter, "#13682", "#13696"));
                // One group holding one unit with two parameters, so two data points are expected.
                Assert.True(adapter.protocolManager.LoadProtocol("<Protocol><Group name=\"#14440\"><Unit><Parameter abbreviation=\"RPM\"/><Parameter abbreviation=\"VIN\"/></Unit></Group></Protocol>"));
                IConnectionControl control = (IConnectionControl)adapter.protocolManager.ActiveProtocol.ConnectionControl;
                Harness.Set(form, "connectionControl", control);
                Harness.Set(form, "sequenceExecutor", (CoSequenceExecutor)control.Protocol.SequenceExecutor);

                Harness.Call(form, "ConfigureConnection");

                ECUConfiguratorLib.CoResponseParameterClass vin = ((ECUConfiguratorLib.CoProtocolClass)adapter.protocolManager.Protocol).Groups[0].Units[0].Parameters[1];
                System.Collections.IDictionary points = Harness.Get<System.Collections.IDictionary>(form, "dataPoints");
                Assert.Equal(2, points.Count);
                // tag is the parameter's index in its unit (VIN is second, so 1), and Tag is its
                // abbreviation.
                Assert.Equal(1, vin.tag);
                Assert.Equal("VIN", vin.Tag);
                Assert.True(vin.Listened);
                object value = "WVW";
                vin.ChangeValue(value, 0.0);
                // The payload is the very object handed to ChangeValue, so Same and not Equal.
                Assert.Same(value, Harness.Get<object>(points[1], "payload"));

                // Unsubscribing empties the points and stops the parameter listening, as the end
                // of a connection does.
                Harness.Call(form, "UnsubscribeExecutorEvents");
                Assert.Empty(points);
                Assert.False(vin.Listened);
                // No Connection wraps this form, so the device is closed here.
                adapter.CloseDevice();
            }
        }

        [Fact]
        public void EachConnectionStateHasItsStatusText()
        {
            using (ML2Mini form = new ML2Mini())
            {
                string[] texts = new[] { ConnectionState.STATE_CONNECTING, ConnectionState.STATE_INITIALIZING, ConnectionState.STATE_IDENTIFYING, ConnectionState.STATE_READING_DESCRIPTION, ConnectionState.STATE_READY }
                    .Select(state => { Harness.Call(form, "ML2Mini_ConnectionStateChanged", state, 40.0); return Status(form); }).ToArray();

                Assert.Equal(new[] { "#14646", "#14718", "#14738", "#14766", "#14790" }, texts);
                Assert.Equal(40, Harness.Get<ProgressBar>(form, "progressBar").Value);
                // 3 of 12 gives 25 percent. The status text is "25", the marker, "3", the marker,
                // "12", then the closing marker.
                Harness.Call(form, "UpdateProgressPercent", 3u, 12u);
                Assert.Equal(25, Harness.Get<ProgressBar>(form, "progressBar").Value);
                Assert.Equal("25#149703#1495012#14554", Status(form));
            }
        }

        [Fact]
        public void TheAdapterOpensByTypeAndPortAndReadsThePowerSupply()
        {
            CarAPIUtilities.CarAPIUtilities adapter = new CarAPIUtilities.CarAPIUtilities();
            // Before any device is opened, the power check returns an empty string.
            Assert.Equal("", adapter.CheckPowerSupply());
            // A serial port name does not open the Adapter device type.
            Assert.False(adapter.OpenDevice(DeviceType.Adapter, "COM1", ""));
            Assert.False(adapter.DeviceOpened());

            Assert.True(adapter.OpenDevice(DeviceType.dtCAN, "#13682", ""));
            DiagnosticsDeviceBase device = (DiagnosticsDeviceBase)adapter.diagDevice;
            CoSecurityManagerClass security = (CoSecurityManagerClass)adapter.protocolManager.SecurityManager;
            Assert.Same(adapter.diagDevice, security.Device);
            // The three voltages give three different messages. 11.9 and 12.0 differ in prefix, so
            // a limit lies between them.
            string[] readings = new[] { 11.9, 14.1, 12.0 }.Select(volts => { CoPowerManagmentClass.Voltage = volts; return adapter.CheckPowerSupply(); }).ToArray();
            Assert.StartsWith("#23620", readings[0]);
            Assert.StartsWith("#23696", readings[1]);
            Assert.StartsWith("#23778", readings[2]);

            // The CAN adapter is also the security device; closing detaches it once.
            adapter.CloseDevice();
            Assert.False(device.Attached);
            Assert.Null(security.Device);
            Assert.Null(adapter.powerManager);
            Assert.False(adapter.DeviceOpened());
        }
    }
}
