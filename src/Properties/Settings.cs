using System.Configuration;

namespace AcLayerFilterImport.Properties
{
    /// <summary>
    /// The tool's settings, stored per user. LastFile is the drawing last chosen for the import;
    /// "--" means none.
    /// </summary>
    internal sealed class Settings : ApplicationSettingsBase
    {
        private static Settings _defaultInstance = (Settings)Synchronized(new Settings());

        public static Settings Default
        {
            get { return _defaultInstance; }
        }

        [UserScopedSetting]
        [DefaultSettingValue("--")]
        public string LastFile
        {
            get { return (string)this["LastFile"]; }
            set { this["LastFile"] = value; }
        }
    }
}
