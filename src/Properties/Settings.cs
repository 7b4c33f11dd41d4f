/*
 * Holds the shop URL, login email and password as user-scoped application settings. Each is read
 * and written through the settings indexer under its property name and defaults to an empty
 * string. The whole process shares one synchronized instance, which callers fill before creating
 * an Interface.
 */
namespace Web_Printer.Properties
{
    public sealed partial class Settings : global::System.Configuration.ApplicationSettingsBase
    {
        /// <summary>
        /// Synchronized wraps the instance so that reads and writes from different threads are
        /// serialized.
        /// </summary>
        private static Settings defaultInstance = ((Settings)(global::System.Configuration.ApplicationSettingsBase.Synchronized(new Settings())));

        public static Settings Default
        {
            get { return defaultInstance; }
        }

        [global::System.Configuration.UserScopedSettingAttribute()]
        [global::System.Configuration.DefaultSettingValueAttribute("")]
        public string Email
        {
            get { return ((string)(this["Email"])); }
            set { this["Email"] = value; }
        }

        [global::System.Configuration.UserScopedSettingAttribute()]
        [global::System.Configuration.DefaultSettingValueAttribute("")]
        public string Password
        {
            get { return ((string)(this["Password"])); }
            set { this["Password"] = value; }
        }

        [global::System.Configuration.UserScopedSettingAttribute()]
        [global::System.Configuration.DefaultSettingValueAttribute("")]
        public string URL
        {
            get { return ((string)(this["URL"])); }
            set { this["URL"] = value; }
        }
    }
}
