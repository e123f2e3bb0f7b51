// Stand-in for ScriptAPILib, the script utilities of the adapter's software. A small working
// replacement of its checklist dialog: one checkbox row per item, preset from the states, with
// OK and Cancel. OK answers the checked items joined by '|', Cancel answers "".
using System;
using System.Drawing;
using System.Linq;
using System.Windows.Forms;

namespace ScriptAPILib
{
    public interface IScriptHost
    {
        object Evaluate(string expression, double value);
    }

    public interface IScriptUtilities
    {
        object ShowCheckList(string title, string prompt, object columnWidths, object items, object states, bool modal, string separator);
    }

    public interface CoScriptUtilities : IScriptUtilities { }

    public class CoScriptUtilitiesClass : CoScriptUtilities
    {
        /// <summary>
        /// For tests only: when set, ShowCheckList answers this instead of opening the dialog, and
        /// keeps the items it was given in LastItems.
        /// </summary>
        public static string TestAnswer;

        public static string[] LastItems;

        public object ShowCheckList(string title, string prompt, object columnWidths, object items, object states, bool modal, string separator)
        {
            string[] names = (string[])items ?? new string[0];
            uint[] checkedStates = (uint[])states;
            if (TestAnswer != null)
            {
                LastItems = names;
                return TestAnswer;
            }

            using (Form form = new Form { Text = title, FormBorderStyle = FormBorderStyle.FixedDialog, MinimizeBox = false, MaximizeBox = false, StartPosition = FormStartPosition.CenterScreen, ClientSize = new Size(360, 300) })
            {
                Label label = new Label { Text = prompt, Dock = DockStyle.Top, Height = 30 };
                CheckedListBox list = new CheckedListBox { Dock = DockStyle.Fill, CheckOnClick = true };
                uint[] widths = (uint[])columnWidths;
                // More than one width lays the rows out in columns, the first width in percent of the list.
                if (widths != null && widths.Length > 1)
                {
                    list.MultiColumn = true;
                    list.ColumnWidth = (int)(form.ClientSize.Width * widths[0] / 100);
                }
                for (int i = 0; i < names.Length; i++)
                    list.Items.Add(names[i], checkedStates != null && i < checkedStates.Length && checkedStates[i] != 0);
                Button ok = new Button { Text = "OK", DialogResult = DialogResult.OK, Dock = DockStyle.Right };
                Button cancel = new Button { Text = "Cancel", DialogResult = DialogResult.Cancel, Dock = DockStyle.Right };
                Panel buttons = new Panel { Dock = DockStyle.Bottom, Height = 30 };
                buttons.Controls.Add(ok);
                buttons.Controls.Add(cancel);
                form.Controls.Add(list);
                form.Controls.Add(label);
                form.Controls.Add(buttons);
                form.AcceptButton = ok;
                form.CancelButton = cancel;
                if (form.ShowDialog() != DialogResult.OK)
                    return "";
                return string.Join("|", list.CheckedItems.Cast<object>().Select(item => item.ToString()));
            }
        }
    }
}
