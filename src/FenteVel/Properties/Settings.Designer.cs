namespace FenteVel.Properties
{
    /// <summary>
    /// Typed access to Settings.settings, in the form the Visual Studio generator writes.
    /// </summary>
    [global::System.Runtime.CompilerServices.CompilerGeneratedAttribute()]
    internal sealed partial class Settings : global::System.Configuration.ApplicationSettingsBase
    {
        private static Settings defaultInstance = ((Settings)(global::System.Configuration.ApplicationSettingsBase.Synchronized(new Settings())));

        public static Settings Default
        {
            get { return defaultInstance; }
        }

        [global::System.Configuration.ApplicationScopedSettingAttribute()]
        [global::System.Configuration.DefaultSettingValueAttribute("standard")]
        public string FwUpdaterVariant
        {
            get { return ((string)(this["FwUpdaterVariant"])); }
        }

        [global::System.Configuration.UserScopedSettingAttribute()]
        [global::System.Configuration.DefaultSettingValueAttribute("")]
        public string RecoveryFirmwareFilename
        {
            get { return ((string)(this["RecoveryFirmwareFilename"])); }
            set { this["RecoveryFirmwareFilename"] = value; }
        }

        [global::System.Configuration.UserScopedSettingAttribute()]
        [global::System.Configuration.DefaultSettingValueAttribute("0")]
        public int RecoveryProductId
        {
            get { return ((int)(this["RecoveryProductId"])); }
            set { this["RecoveryProductId"] = value; }
        }
    }
}
