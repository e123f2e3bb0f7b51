using System.Linq;
using System.Windows.Forms;
using Xunit;
using ECUType = ML2Mini.ECUHelper.ECUType;
using Item = ML2Mini.ML2Mini.ComboBoxItem;

namespace ML2Mini.Tests
{
    public class StartTests
    {
        [Fact]
        public void StartBuildsTheGroupedListAndTheLicenceKeepsEveryRowDisabled()
        {
            using (ML2Mini form = new ML2Mini())
            {
                Item[] items = Harness.Get<ComboBox>(form, "ecuComboBox").Items.Cast<Item>().ToArray();

                Assert.Equal("#10916", form.Text);
                Assert.Equal(35, items.Length);
                Assert.Equal(7, items.Count(i => i.GroupItem));
                Assert.All(items.Where(i => i.GroupItem), i => Assert.Null(i.Parent));
                Assert.Equal(new[] { ECUType.M7_9_7, ECUType.EMS3132 }, items.Where(i => !i.GroupItem && i.Parent == null).Select(i => (ECUType)i.Value).ToArray());
                Assert.All(items.Where(i => !i.GroupItem && i.Parent != null), i => Assert.True(i.Parent.GroupItem));
                Assert.All(items, i => Assert.False(i.Available));
                Assert.All(items, i => Assert.False(i.Selectable));
            }
        }

        [Fact]
        public void AGroupRowIsNeverSelectable()
        {
            Item group = new Item("#1", ECUType.GROUP_M75, 65535, false, "#2", null) { GroupItem = true, Available = true };
            Item member = new Item("#3", ECUType.M75, 6, false, "#2", group) { Available = true };

            Assert.False(group.Selectable);
            Assert.True(group.PItem);
            Assert.True(member.Selectable);
            Assert.Equal((int)ECUType.M75, (int)member);
        }

        [Fact]
        public void TheSavedRowComesBackAtTheNextStart()
        {
            Item saved;
            using (ML2Mini form = new ML2Mini())
                saved = Harness.Get<ComboBox>(form, "ecuComboBox").Items.Cast<Item>().Last(i => (ECUType)i.Value == ECUType.M7_9_8_Repair);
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
