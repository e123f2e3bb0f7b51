using System.Configuration;

namespace ML2Mini.Properties
{
    /// <summary>The user's settings: the ECU row chosen last. The default matches no row.</summary>
    internal sealed class Settings : ApplicationSettingsBase
    {
        public static Settings Default { get; } = (Settings)Synchronized(new Settings());

        [UserScopedSetting]
        [DefaultSettingValue("-1")]
        public int SelectedEcu
        {
            get { return (int)this[nameof(SelectedEcu)]; }
            set { this[nameof(SelectedEcu)] = value; }
        }
    }
}
