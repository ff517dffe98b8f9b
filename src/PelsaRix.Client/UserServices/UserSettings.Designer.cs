namespace PelsaRix.Client.UserServices
{
    [global::System.Runtime.CompilerServices.CompilerGeneratedAttribute()]
    [global::System.CodeDom.Compiler.GeneratedCodeAttribute("Microsoft.VisualStudio.Editors.SettingsDesigner.SettingsSingleFileGenerator", "17.14.0.0")]
    internal sealed partial class UserSettings : global::System.Configuration.ApplicationSettingsBase
    {
        private static UserSettings defaultInstance = ((UserSettings)(global::System.Configuration.ApplicationSettingsBase.Synchronized(new UserSettings())));

        public static UserSettings Default
        {
            get
            {
                return defaultInstance;
            }
        }

        [global::System.Configuration.UserScopedSettingAttribute()]
        [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
        [global::System.Configuration.DefaultSettingValueAttribute("")]
        public string EncryptedUsername
        {
            get
            {
                return ((string)(this["EncryptedUsername"]));
            }
            set
            {
                this["EncryptedUsername"] = value;
            }
        }

        [global::System.Configuration.UserScopedSettingAttribute()]
        [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
        [global::System.Configuration.DefaultSettingValueAttribute("")]
        public string EncryptedEmail
        {
            get
            {
                return ((string)(this["EncryptedEmail"]));
            }
            set
            {
                this["EncryptedEmail"] = value;
            }
        }

        [global::System.Configuration.UserScopedSettingAttribute()]
        [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
        [global::System.Configuration.DefaultSettingValueAttribute("")]
        public string EncryptedPhoneNumber
        {
            get
            {
                return ((string)(this["EncryptedPhoneNumber"]));
            }
            set
            {
                this["EncryptedPhoneNumber"] = value;
            }
        }

        [global::System.Configuration.UserScopedSettingAttribute()]
        [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
        [global::System.Configuration.DefaultSettingValueAttribute("")]
        public string EncryptedPassword
        {
            get
            {
                return ((string)(this["EncryptedPassword"]));
            }
            set
            {
                this["EncryptedPassword"] = value;
            }
        }

        [global::System.Configuration.UserScopedSettingAttribute()]
        [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
        [global::System.Configuration.DefaultSettingValueAttribute("")]
        public string xEncryptedKey
        {
            get
            {
                return ((string)(this["xEncryptedKey"]));
            }
            set
            {
                this["xEncryptedKey"] = value;
            }
        }

        [global::System.Configuration.UserScopedSettingAttribute()]
        [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
        [global::System.Configuration.DefaultSettingValueAttribute("")]
        public string DumpFolderStrSearchPage
        {
            get
            {
                return ((string)(this["DumpFolderStrSearchPage"]));
            }
            set
            {
                this["DumpFolderStrSearchPage"] = value;
            }
        }

        [global::System.Configuration.UserScopedSettingAttribute()]
        [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
        [global::System.Configuration.DefaultSettingValueAttribute("en")]
        public string UiLanguage
        {
            get
            {
                return ((string)(this["UiLanguage"]));
            }
            set
            {
                this["UiLanguage"] = value;
            }
        }
    }
}
