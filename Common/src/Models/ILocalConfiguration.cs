namespace Common.Models
{
    /// <summary>
    /// The settings of this computer that the libraries read.
    /// </summary>
    public interface ILocalConfiguration
    {
        bool EnableCardMgmt { get; }

        bool MinimizeOnClose { get; }

        /// <summary>True when the settings come from the program's configuration file instead of the registry.</summary>
        bool UseConfigurationFile { get; }

        /// <summary>Page opened for a link that the settings do not name.</summary>
        string ExternalResourceMissingUrl { get; }

        /// <summary>Path of the PKCS#11 library of the cards.</summary>
        string Pkcs11Library { get; }

        string AuthenticationServiceUrl { get; }

        /// <summary>Base URL of the card management service's REST interface (self-service unblock).</summary>
        string CardMgmtServiceUrl { get; }

        string PortalUrl { get; }

        string PortalDisplayText { get; }

        string MySiteUrl { get; }

        string MySiteDisplayText { get; }

        string TestUrl { get; }

        string TestDisplayText { get; }

        string UserGuideUrl { get; }

        string UserGuideDisplayText { get; }

        string LicenseUrl { get; }

        string LicenseDisplayText { get; }

        string UnblockReadmeUrl { get; }

        string UnblockReadmeDisplayText { get; }

        /// <summary>Name of the selected named configuration, or null when none is selected.</summary>
        string GetConfigurationName();

        /// <summary>Selects the named configuration that the settings are read from from now on.</summary>
        void ChangeConfiguration(string configurationName);
    }
}
