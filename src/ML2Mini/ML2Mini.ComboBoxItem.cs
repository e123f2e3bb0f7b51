using System.Windows.Forms;

using MSXML2;
using CarExchangeStorageLib;
using ScriptAPILib;
using CarAPILib;
using ECUConfiguratorLib;
using DiscoAPILib;
using ServiceAPILib;

namespace ML2Mini
{
    public partial class ML2Mini : Form
    {
        #region General Settings
        public partial class ComboBoxItem
        {
            private string textValue;
            private object itemValue;
            private string helpPath;
            private ushort licenseIndex;
            private bool available;
            private bool permanentlyAvailable;
            /// <summary>
            /// The parent is another ComboBoxItem, so items can be nested.
            /// </summary>
            private ComboBoxItem parent;
            private bool groupItem;

            public string Text
            {
                get { return textValue; }
                set { textValue = value; }
            }

            /// <summary>
            /// Value is typed object, so it can hold any payload; callers must cast it back to the
            /// type they stored.
            /// </summary>
            public object Value
            {
                get { return itemValue; }
                set { itemValue = value; }
            }

            /// <summary>An enabled row that is not a group header.</summary>
            public bool Selectable
            {
                get { return Available && !GroupItem; }
            }

            /// <summary>A group header row.</summary>
            public bool PItem
            {
                get { return GroupItem; }
            }

            /// <summary>
            /// What the settings store for the row: its ECU type and text, hashed so the rows that
            /// share a type stay apart. Never negative.
            /// </summary>
            public int ID
            {
                get
                {
                    int id = (int)this;
                    foreach (char c in Text)
                    {
                        id = unchecked(id * 31 + c);
                    }
                    return id & int.MaxValue;
                }
            }

            public static explicit operator int(ComboBoxItem item)
            {
                return (int)(ECUHelper.ECUType)item.Value;
            }
        }
        #endregion
    }
}
