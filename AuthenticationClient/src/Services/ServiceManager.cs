using Common.Services;

namespace AuthenticationClient.Services
{
    /// <summary>
    /// The program's REST services, each at the URL that the local settings name at the time of the
    /// call (a change of configuration applies to the next call).
    /// </summary>
    public static class ServiceManager
    {
        public static IAuthenticationService AuthenticationService => new AuthenticationService(ApplicationManager.LocalSettings.AuthenticationServiceUrl);

        public static CardMgmtService CardMgmtService => new CardMgmtService(ApplicationManager.LocalSettings.CardMgmtServiceUrl);
    }
}
