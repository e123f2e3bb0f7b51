using System.Linq;
using System.Windows.Forms;
using Xunit;
using ECUType = ML2Mini.ECUHelper.ECUType;
using Item = ML2Mini.ML2Mini.ComboBoxItem;

namespace ML2Mini.Tests
{
    /// <summary>
    /// Tests of the main form as its constructor builds it: the ECU list, the button states, the
    /// window options and the restored selection.
    /// </summary>
    public class StartTests
    {
        [Fact]
        public void StartBuildsTheGroupedListAndTheLicenceKeepsEveryRowDisabled()
        {
            using (ML2Mini form = new ML2Mini())
            {
                Item[] items = Harness.Get<ComboBox>(form, "ecuComboBox").Items.Cast<Item>().ToArray();

                Assert.Equal("#10916", form.Text);
                // 35 rows in all: 7 group headers with no parent, two ungrouped ECUs (M7_9_7 then
                // EMS3132), and 26 rows that each sit under a header.
                Assert.Equal(35, items.Length);
                Assert.Equal(7, items.Count(i => i.GroupItem));
                Assert.All(items.Where(i => i.GroupItem), i => Assert.Null(i.Parent));
                Assert.Equal(new[] { ECUType.M7_9_7, ECUType.EMS3132 }, items.Where(i => !i.GroupItem && i.Parent == null).Select(i => (ECUType)i.Value).ToArray());
                Assert.All(items.Where(i => !i.GroupItem && i.Parent != null), i => Assert.True(i.Parent.GroupItem));
                // No row is available or selectable right after start, so every button state below
                // comes from the test marking a row available.
                Assert.All(items, i => Assert.False(i.Available));
                Assert.All(items, i => Assert.False(i.Selectable));
            }
        }

        [Fact]
        public void ChoosingARowEnablesTheButtonsOfItsHelpersFunctions()
        {
            using (ML2Mini form = new ML2Mini())
            {
                ComboBox combo = Harness.Get<ComboBox>(form, "ecuComboBox");
                string Buttons()
                {
                    // One letter per enabled button: R for save, W for flash, U for cancel. An
                    // empty string means none is enabled.
                    return (Harness.Get<Button>(form, "saveButton").Enabled ? "R" : "") + (Harness.Get<Button>(form, "flashButton").Enabled ? "W" : "") + (Harness.Get<Button>(form, "cancelButton").Enabled ? "U" : "");
                }
                string Choose(Item item)
                {
                    item.Available = true;
                    combo.SelectedItem = item;
                    // The handler is called directly with the combo as sender, so each result
                    // reflects exactly this selection.
                    Harness.Call(form, "UpdateButtonStates", combo, System.EventArgs.Empty);
                    Assert.True(Harness.Get<Button>(form, "B_SaveFile").Enabled);
                    return Buttons();
                }

                Item[] rows = combo.Items.Cast<Item>().Where(i => !i.GroupItem).ToArray();
                string[] chosen = rows.Select(Choose).ToArray();

                // Indexes count only non-group rows. Every ECU can flash, and only the
                // combinations W, RW and RWU ever occur.
                Assert.Equal("W", chosen[0]);
                Assert.Equal("RW", chosen[4]);
                Assert.Equal("RWU", chosen[5]);
                Assert.All(chosen, buttons => Assert.Contains("W", buttons));
                Assert.Equal(new[] { "W", "RW", "RWU" }, chosen.Distinct().OrderBy(b => b.Length).ToArray());

                // Choosing a group header disables every button, B_SaveFile included.
                combo.SelectedItem = combo.Items.Cast<Item>().First(i => i.GroupItem);
                Harness.Call(form, "UpdateButtonStates", combo, System.EventArgs.Empty);
                Assert.Equal("", Buttons());
                Assert.False(Harness.Get<Button>(form, "B_SaveFile").Enabled);
            }
        }

        [Fact]
        public void TheOnTopBoxAndThePanelLinkChangeTheWindow()
        {
            using (ML2Mini form = new ML2Mini())
            {
                CheckBox onTop = Harness.Get<CheckBox>(form, "optionCheckBox");
                LinkLabel panel = Harness.Get<LinkLabel>(form, "downloadLink");
                // No row is chosen while the window is shown.
                Harness.Get<ComboBox>(form, "ecuComboBox").SelectedIndex = -1;
                form.Show();

                onTop.Checked = true;
                Assert.True(form.TopMost);
                // Each click switches between a 700-wide window and the 300 x 165 one, and swaps
                // the link text.
                Harness.Call(form, "ToggleLinkClicked", null, null);
                Assert.Equal(700, form.Width);
                Assert.Equal("#15480", panel.Text);
                Harness.Call(form, "ToggleLinkClicked", null, null);
                Assert.Equal(new System.Drawing.Size(300, 165), form.Size);
                Assert.Equal("#15518", panel.Text);
                onTop.Checked = false;
                Assert.False(form.TopMost);
            }
        }

        [Fact]
        public void TheSavedRowComesBackAtTheNextStart()
        {
            Item saved;
            // Last takes the final row of that type, so a correct restore proves the lookup goes
            // by ID, checked through the row text, and not by ECU type.
            using (ML2Mini form = new ML2Mini())
                saved = Harness.Get<ComboBox>(form, "ecuComboBox").Items.Cast<Item>().Last(i => (ECUType)i.Value == ECUType.M7_9_8_Repair);
            // Saved to user settings, which the next constructor reads to preselect a row.
            Properties.Settings.Default.SelectedEcu = saved.ID;
            Properties.Settings.Default.Save();

            using (ML2Mini form = new ML2Mini())
            {
                Item selected = (Item)Harness.Get<ComboBox>(form, "ecuComboBox").SelectedItem;
                Assert.Equal(saved.Text, selected.Text);
                Assert.Equal(ECUType.M7_9_8_Repair, (ECUType)selected.Value);
            }
        }
    }
}
