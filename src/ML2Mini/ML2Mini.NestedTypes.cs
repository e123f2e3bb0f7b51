/*
 * Defines helper types nested in the ML2Mini form. ComboBoxItem describes one combo box entry: its
 * display text, value, license index, help path, availability flags, an optional parent item and a
 * group flag. Three small context classes each hold the form plus the arguments for one form
 * method, and pass them on through a parameterless call that can be made later. ComboBoxSelector
 * does the same for clearing a combo box's text selection. DataPoint pairs a configurator response
 * with an arbitrary payload.
 */
using System;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Windows.Forms;
using ECUConfiguratorLib;
using ServiceAPILib;
using ScriptAPILib;
using CarExchangeStorageLib;
using CarAPILib;
using DiscoAPILib;
using MSXML2;

namespace ML2Mini
{
    public partial class ML2Mini : Form
    {
        public partial class ComboBoxItem
        {
            /// <summary>
            /// The available argument is stored in PermanentlyAvailable, while Available and
            /// GroupItem always start false, so callers must set them afterwards where needed.
            /// </summary>
            public ComboBoxItem(string text, object value, ushort licenseIndex, bool available, string helpPath, ML2Mini.ComboBoxItem parent)
            {
                this.Text = text;
                this.Value = value;
                this.HelpPath = helpPath;
                this.LicenseIndex = licenseIndex;
                this.Available = false;
                this.PermanentlyAvailable = available;
                this.Parent = parent;
                this.GroupItem = false;
            }

            public string HelpPath
            {
                get
                {
                    return this.helpPath;
                }
                set
                {
                    this.helpPath = value;
                }
            }

            public ushort LicenseIndex { get => licenseIndex; set => licenseIndex = value; }


            public bool Available
            {
                get
                {
                    return this.available;
                }
                set
                {
                    this.available = value;
                }
            }
            public bool PermanentlyAvailable
            {
                get
                {
                    return this.permanentlyAvailable;
                }
                set
                {
                    this.permanentlyAvailable = value;
                }
            }


            public ML2Mini.ComboBoxItem Parent
            {
                get
                {
                    return this.parent;
                }
                set
                {
                    this.parent = value;
                }
            }

            public bool GroupItem { get => groupItem; set => groupItem = value; }


            /// <summary>
            /// Returning Text makes the combo box show the item's text, because the control
            /// displays items through ToString.
            /// </summary>
            public override string ToString()
            {
                return this.Text;
            }
        }

        private sealed class ConnectionProgressNotifier
        {
            public void NotifyProgress()
            {
                // Passes on the connection state and progress stored in the fields, so both fields
                // must be filled in before this call.
                form.ML2Mini_ConnectionStateChanged(this.connectionState, this.progress);
            }

            public ML2Mini form;

            public CarAPILib.ConnectionState connectionState;

            public double progress;
        }

        private sealed class StepContext
        {
            public void NotifySequence()
            {
                // Reads the step index and sequence size at the moment this runs, so any change
                // made to them after creation is what the form sees.
                form.UpdateProgressPercent(currentStepIndex, sequenceSize);
            }

            public ML2Mini form;

            public uint currentStepIndex;

            public uint sequenceSize;
        }

        private sealed class ResultContext
        {
            public void NotifyResult()
            {
                form.ResetSession(this.succeeded);
            }

            public ML2Mini form;

            public bool succeeded;
        }


        private sealed class ComboBoxSelector
        {
            public void ResetSelection()
            {
                // Select(0, 0) puts the caret at the start with nothing selected. The sender must
                // be a ComboBox, or the cast throws InvalidCastException.
                SelectRange((System.Windows.Forms.ComboBox)sender, 0, 0);
            }

            internal static void SelectRange(object control, int start, int length)
            {
                ((System.Windows.Forms.ComboBox)control).Select(start, length);
            }

            public object sender;
        }

        private struct DataPoint
        {
            public ECUConfiguratorLib.CoResponseParameter response;

            public object payload;
        }
    }
}
