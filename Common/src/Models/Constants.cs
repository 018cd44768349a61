namespace Common.Models
{
    public static class Constants
    {
        /// <summary>Interval of the card management keep-alive heartbeat, in milliseconds.</summary>
        public const int CardMgmtKeepAliveInterval = 20000;

        public const int DefaultMinLengthPin = 6;

        public const int DefaultMaxLengthPin = 8;

        /// <summary>Endpoint of the single-instance service of the desktop program.</summary>
        public const string RunServiceBaseEndpoint = "net.pipe://localhost/AuthenticationClient";

        /// <summary>Start flag that leaves the window hidden with the tray icon.</summary>
        public const string StartFlagHide = "/hide";

        public const string LocalConfigurationSubKey = @"SOFTWARE\Security\AuthenticationClient";

        public const string AllowConfigurationChangeRegistryValue = "AllowConfigurationChange";

        public static readonly string AppDataFolder = System.IO.Path.Combine(System.Environment.GetFolderPath(System.Environment.SpecialFolder.LocalApplicationData), "Security", "AuthenticationClient");
    }
}
