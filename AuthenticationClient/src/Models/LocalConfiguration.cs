/*
 * The local settings of the program. They are read from the program's configuration file
 * (appSettings) when that holds any, otherwise from the registry: HKLM\LocalConfigurationSubKey
 * holds the defaults and each of its subkeys a named configuration whose values win over them. The
 * name of the selected configuration is kept per user under HKCU\LocalConfigurationSubKey. Every
 * read goes to the source again, so a change of configuration applies at once.
 */
using System.Configuration;
using AuthenticationClient.Utils;
using Common.Models;

namespace AuthenticationClient.Models
{
    public class LocalConfiguration : ILocalConfiguration
    {
        private const string SelectedConfigurationValue = "Configuration";

        public bool EnableCardMgmt => RegistryUtils.ToBoolean(GetValue("EnableCardMgmt"), true);

        public bool MinimizeOnClose => RegistryUtils.ToBoolean(GetValue("MinimizeOnClose"), true);

        public bool UseConfigurationFile => ConfigurationManager.AppSettings.HasKeys();

        public string ExternalResourceMissingUrl => GetValue("ExternalResourceMissingUrl");

        public string Pkcs11Library => GetValue("Pkcs11Library");

        public string AuthenticationServiceUrl => GetValue("AuthenticationServiceUrl");

        public string CardMgmtServiceUrl => GetValue("CardMgmtServiceUrl");

        public string PortalUrl => GetValue("PortalUrl") ?? ExternalResourceMissingUrl;

        public string PortalDisplayText => GetValue("PortalDisplayText");

        public string MySiteUrl => GetValue("MySiteUrl") ?? ExternalResourceMissingUrl;

        public string MySiteDisplayText => GetValue("MySiteDisplayText");

        public string TestUrl => GetValue("TestUrl") ?? ExternalResourceMissingUrl;

        public string TestDisplayText => GetValue("TestDisplayText");

        public string UserGuideUrl => GetValue("UserGuideUrl") ?? ExternalResourceMissingUrl;

        public string UserGuideDisplayText => GetValue("UserGuideDisplayText");

        public string LicenseUrl => GetValue("LicenseUrl") ?? ExternalResourceMissingUrl;

        public string LicenseDisplayText => GetValue("LicenseDisplayText");

        public string UnblockReadmeUrl => GetValue("UnblockReadmeUrl") ?? ExternalResourceMissingUrl;

        public string UnblockReadmeDisplayText => GetValue("UnblockReadmeDisplayText");

        public string GetConfigurationName()
        {
            return UseConfigurationFile ? null : RegistryUtils.GetCurrentUserValue(Constants.LocalConfigurationSubKey, SelectedConfigurationValue);
        }

        public void ChangeConfiguration(string configurationName)
        {
            RegistryUtils.SetCurrentUserValue(Constants.LocalConfigurationSubKey, SelectedConfigurationValue, configurationName);
        }

        private string GetValue(string name)
        {
            if (UseConfigurationFile)
            {
                return ConfigurationManager.AppSettings[name];
            }

            string configurationName = GetConfigurationName();
            string value = null;
            if (!string.IsNullOrEmpty(configurationName))
            {
                value = RegistryUtils.GetLocalMachineValue($@"{Constants.LocalConfigurationSubKey}\{configurationName}", name);
            }
            return value ?? RegistryUtils.GetLocalMachineValue(Constants.LocalConfigurationSubKey, name);
        }
    }
}
