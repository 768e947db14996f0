/*
 * Holds the app's user-scoped settings, each read and written through the ApplicationSettingsBase
 * indexer under its property name. A single synchronized instance is shared through Default. The
 * default value strings in the attributes are converted to the property types when no stored value
 * exists, for example "1.2" becomes a float. Setters change only the in-memory value until Save is
 * called on the instance.
 */
namespace mapUpdate {
    public class Settings : System.Configuration.ApplicationSettingsBase {
        
        /// <summary>
        /// Synchronized wraps the instance so that property access from several threads is
        /// serialized.
        /// </summary>
        private static Settings defaultInstance = ((Settings)(global::System.Configuration.ApplicationSettingsBase.Synchronized(new Settings())));
        
        public static Settings Default {
            get {
                return defaultInstance;
            }
        }
        [global::System.Configuration.UserScopedSettingAttribute()]
        [global::System.Configuration.DefaultSettingValueAttribute("3")]
        public int RetryCount {
            get {
                // The cast unboxes to int, so the stored value must already be of that type.
                return ((int)(this["RetryCount"]));
            }
            set {
                this["RetryCount"] = value;
            }
        }
        
        [global::System.Configuration.UserScopedSettingAttribute()]
        [global::System.Configuration.DefaultSettingValueAttribute("1.2")]
        public float MultipleRate {
            get {
                return ((float)(this["MultipleRate"]));
            }
            set {
                this["MultipleRate"] = value;
            }
        }
        
        /// <summary>
        /// An empty string by default, so callers must handle an unset folder.
        /// </summary>
        [global::System.Configuration.UserScopedSettingAttribute()]
        [global::System.Configuration.DefaultSettingValueAttribute("")]
        public string TempFolder {
            get {
                return ((string)(this["TempFolder"]));
            }
            set {
                this["TempFolder"] = value;
            }
        }
        
        [global::System.Configuration.UserScopedSettingAttribute()]
        [global::System.Configuration.DefaultSettingValueAttribute("false")]
        public bool IsUpgrade {
            get {
                return ((bool)(this["IsUpgrade"]));
            }
            set {
                this["IsUpgrade"] = value;
            }
        }
        
        [global::System.Configuration.UserScopedSettingAttribute()]
        [global::System.Configuration.DefaultSettingValueAttribute("15")]
        public int RetryInterval {
            get {
                return ((int)(this["RetryInterval"]));
            }
            set {
                this["RetryInterval"] = value;
            }
        }
        
        [global::System.Configuration.UserScopedSettingAttribute()]
        [global::System.Configuration.DefaultSettingValueAttribute("dev")]
        public string CnSv {
            get {
                return ((string)(this["CnSv"]));
            }
            set {
                this["CnSv"] = value;
            }
        }
        
        [global::System.Configuration.UserScopedSettingAttribute()]
        [global::System.Configuration.DefaultSettingValueAttribute("")]
        public string TcnSv {
            get {
                return ((string)(this["TcnSv"]));
            }
            set {
                this["TcnSv"] = value;
            }
        }

        /// <summary>
        /// Needed by the Synchronized wrapper above and by the settings infrastructure, which
        /// create the instance themselves.
        /// </summary>
        public Settings() {
        }
    }
    
}
