using System;
using System.IO;
using System.Linq;
using System.Text;
using System.Windows.Forms;
using System.Xml.Linq;
using CarAPILib;
using ScriptAPILib;
using Xunit;
using ECUType = ML2Mini.ECUHelper.ECUType;

namespace ML2Mini.Tests
{
    /// <summary>The Service dialog: the dongle's licence state and the service log.</summary>
    public class ServiceTests : IDisposable
    {
        public void Dispose()
        {
            // The answer is static, so it is cleared after each test.
            CoScriptUtilitiesClass.TestAnswer = null;
        }

        private static string NewPath()
        {
            // A fresh name each time, so no export meets an earlier file.
            return Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N") + ".xml");
        }

        private static XElement Export(Service service, MessageBoxes boxes)
        {
            string path = NewPath();
            // The save dialog is answered with the new path before the click.
            boxes.Choose(Harness.Get<SaveFileDialog>(service, "saveFileDialog1"), path);
            Harness.Call(service, "ExportServiceLog_LinkClicked", null, new LinkLabelLinkClickedEventArgs(null, MouseButtons.Left));
            // The handler reports the written path in a message box.
            Assert.Equal("ExportDatabaseToFile: " + path, boxes.Texts.Last());
            return XElement.Load(path);
        }

        [Fact]
        public void WithNoDongleTheDeviceTabSaysSoAndEveryLicenceStepRefuses()
        {
            using (MessageBoxes boxes = new MessageBoxes())
            using (Service service = new Service(false, null))
            {
                service.Show();
                // With no dongle, showing the dialog raises this one message and opens on the
                // device tab.
                Assert.Equal(new[] { "#17642#13682#17706" }, boxes.Texts);
                Assert.Equal("deviceTab", Harness.Get<TabControl>(service, "OptionsControl").SelectedTab.Name);
                Assert.Equal("DongleConnectionStatus", Harness.Get<Label>(service, "LabelDongleConnectionStatusA").Text);
                Assert.Equal("DongleConnectionStatus", Harness.Get<Label>(service, "LabelDongleConnectionStatusB").Text);

                Harness.Call(service, "CopySerial_LinkClicked", null, null);
                Assert.Equal("#18074", boxes.Texts.Last());

                string update = NewPath();
                File.WriteAllText(update, "<License/>");
                boxes.Choose(Harness.Get<OpenFileDialog>(service, "openFileDialog1"), update);
                Harness.Call(service, "UpdateDongleLabel_LinkClicked", null, null);
                // Updating from a file refuses with the same message as showing did.
                Assert.Equal(new[] { "#17642#13682#17706", "#18074", "#17642#13682#17706" }, boxes.Texts);
            }
            Assert.False(new ServiceAPILib.CoSenselockUtilityClass().Open(new byte[16]));
        }

        [Fact]
        public void TheServiceLogHoldsWhatTheProgramLogged()
        {
            using (MessageBoxes boxes = new MessageBoxes())
            using (ML2Mini form = new ML2Mini())
            {
                ComboBox combo = Harness.Get<ComboBox>(form, "ecuComboBox");
                combo.SelectedIndex = 6;
                Harness.Set(form, "ecuHelper", Ecu.Connected(ECUType.ME17_9_71));
                // The empty answer chooses no utility.
                CoScriptUtilitiesClass.TestAnswer = "";
                Harness.Call(form, "RunUtilities", null, EventArgs.Empty);
                boxes.Choose(Harness.Get<SaveFileDialog>(form, "saveFileDialog"), Path.Combine(Path.GetTempPath(), "read.bin"));
                Harness.Call(form, "ReadEcuData", null, EventArgs.Empty);
                string shortImage = Harness.TempFile(new byte[100]);
                combo.SelectedIndex = 7;
                Harness.Set(form, "ecuHelper", Ecu.Create(ECUType.M7_9_7));
                boxes.Choose(Harness.Get<OpenFileDialog>(form, "openFileDialog"), shortImage);
                // Cleared first, so the null checked below comes from this write.
                Harness.Set(form, "exchangeStorages", null);
                Harness.Call(form, "WriteEcuData", null, EventArgs.Empty);
                // A write whose sequence could not be built queues nothing.
                Assert.Null(Harness.Get<object>(form, "exchangeStorages"));

                Service service = new Service(false, null);
                XElement log = Export(service, boxes);

                // Each entry becomes "type value" for matching.
                string[] entries = log.Elements("Entry").Select(e => (string)e.Attribute("type") + " " + e.Value).ToArray();
                Assert.Contains("lstInfo #10916", entries);
                Assert.Contains("lstEvent #11652, Action = Utilities", entries);
                Assert.Contains("lstEvent #11652, Action = ReadHEX, FileName = " + Path.Combine(Path.GetTempPath(), "read.bin"), entries);
                Assert.Contains("lstEvent #11732, Action = WriteHEX, FileName = " + shortImage, entries);
                Assert.Contains(entries, e => e.StartsWith("lstError Failed to execute the check sum sequence with error: "));
                XElement data = log.Elements("Data").Last(e => (string)e.Attribute("name") == shortImage);
                // The written image is logged as base64 under its path: 100 zero bytes round-trip.
                Assert.Equal(new byte[100], Convert.FromBase64String(data.Value));
                // Without a connection an export adds no storage.
                Assert.Equal(log.Elements("Data").Count(e => (string)e.Attribute("name") == "Head"), Export(service, boxes).Elements("Data").Count(e => (string)e.Attribute("name") == "Head"));
            }
        }

        [Fact]
        public void WithAConnectionTheLogCarriesItsStorageUnderHead()
        {
            using (ConnectionTests.Connection connection = new ConnectionTests.Connection(ECUType.ME17_9_7_UAZ_M_ME_E4))
            {
                ConnectionTests.Queue(connection.Form, ConnectionTests.Uaz());
                // Waiting for the closing message lets the storage hold the finished run.
                Harness.PumpUntil(() => connection.Boxes.Texts.Contains("#15096"));
                IConnectionControl control = Harness.Get<IConnectionControl>(connection.Form, "connectionControl");

                using (Service service = new Service(true, control))
                {
                    service.Show();
                    // Given a connection, the dialog opens on the parameter tab.
                    Assert.Equal("paramTab", Harness.Get<TabControl>(service, "OptionsControl").SelectedTab.Name);
                    XElement log = Export(service, connection.Boxes);

                    // Head holds base64 of UTF-8 XML with the connection's storage.
                    string head = Encoding.UTF8.GetString(Convert.FromBase64String(log.Elements("Data").Last(e => (string)e.Attribute("name") == "Head").Value));
                    XElement storage = XElement.Parse(head).Element("Storage");
                    // 0x20000 / 240 = 546 full requests (546 × 240 = 131040), plus 1 for the
                    // remaining 32 bytes.
                    Assert.Equal(0x20000 / 240 + 1, storage.Descendants("Request").Count(r => (string)r.Attribute("sid") == "36"));
                    Assert.Equal("0202000003FFFF", (string)storage.Descendants("Request").First().Attribute("data"));
                }
            }
        }
    }
}
