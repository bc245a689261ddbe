// Written by hand from Settings.settings: the SDK build does not run the settings generator.
// Keep the defaults in step with App.config.
using System.Configuration;

namespace ConfiguratorBKU3200D.Properties
{
    internal sealed partial class Settings : ApplicationSettingsBase
    {
        private static readonly Settings defaultInstance = (Settings)Synchronized(new Settings());

        public static Settings Default => defaultInstance;

        [UserScopedSetting]
        [DefaultSettingValue("32")]
        public double ConfigurationImageSize
        {
            get => (double)this[nameof(ConfigurationImageSize)];
            set => this[nameof(ConfigurationImageSize)] = value;
        }

        [ApplicationScopedSetting]
        [DefaultSettingValue("Configurator BKU-3200D")]
        public string ProgramName => (string)this[nameof(ProgramName)];

        [ApplicationScopedSetting]
        [DefaultSettingValue("ConfigurationSettings.xml")]
        public string ConfigurationSettingFilePath => (string)this[nameof(ConfigurationSettingFilePath)];

        [ApplicationScopedSetting]
        [DefaultSettingValue("EventDescriptions.txt")]
        public string EventDescriptionFilePath => (string)this[nameof(EventDescriptionFilePath)];

        [ApplicationScopedSetting]
        [DefaultSettingValue("Help.html")]
        public string HelpFilePath => (string)this[nameof(HelpFilePath)];

        [ApplicationScopedSetting]
        [DefaultSettingValue("ManualOlimp.html")]
        public string ManualOlimpPath => (string)this[nameof(ManualOlimpPath)];

        [ApplicationScopedSetting]
        [DefaultSettingValue("ManualEasyStart.html")]
        public string ManualEasyStart => (string)this[nameof(ManualEasyStart)];
    }
}
