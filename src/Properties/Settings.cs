using System.Configuration;

namespace MapRouter.Properties
{
    /// <summary>
    /// The program's settings, with their defaults in App.config.
    /// </summary>
    internal sealed class Settings : ApplicationSettingsBase
    {
        private static Settings defaultInstance = (Settings)Synchronized(new Settings());

        public static Settings Default
        {
            get { return defaultInstance; }
        }

        /// <summary>
        /// The map file loaded or saved last.
        /// </summary>
        [UserScopedSetting]
        [DefaultSettingValue("")]
        public string MapFilePath
        {
            get { return (string)this["MapFilePath"]; }
            set { this["MapFilePath"] = value; }
        }

        /// <summary>
        /// Shows the network devices found on-line while no port is selected.
        /// </summary>
        [ApplicationScopedSetting]
        [DefaultSettingValue("True")]
        public bool PreviewNetworkDevices
        {
            get { return (bool)this["PreviewNetworkDevices"]; }
        }
    }
}
