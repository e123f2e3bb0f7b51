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
        }
        #endregion
    }
}
