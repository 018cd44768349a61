/*
 * The hub of the desktop program and MainWindow's DataContext. It holds the screen shown
 * (CurrentViewModel), the cards read from the token layer with the active one, the notification
 * shown over the screen, and the commands that open the screens, each filled from the active card
 * and the local settings. After a refresh it shows Loading while reading, NoToken without a card,
 * Registration while the authentication service does not know the card's certificates, and Ready
 * otherwise. It also hands the tray icon its window, links and configuration switch.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Security.Cryptography.X509Certificates;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Input;
using AuthenticationClient.Models;
using AuthenticationClient.Properties;
using AuthenticationClient.Services;
using AuthenticationClient.Utils;
using AuthenticationClient.ViewModels.Commands;
using AuthenticationClient.Views;
using Common.Models;
using NLog;
using Tokens;
using Tokens.Models;

namespace AuthenticationClient.ViewModels
{
    public class MainViewModel : BaseViewModel
    {
        private static readonly Logger Log = LogManager.GetCurrentClassLogger();

        private readonly object tokensLock = new object();
        private List<TokenInfo> tokens = new List<TokenInfo>();
        private string activeTokenId;
        private List<AuthenticationServiceRegistrationInfo> pendingRegistrations = new List<AuthenticationServiceRegistrationInfo>();
        private List<CredentialInfo> credentials = new List<CredentialInfo>();
        private BaseViewModel currentViewModel;
        private NotificationMessage notification;

        public MainViewModel()
        {
            MenuViewCommand = new RelayCommand<object>(o => CurrentViewModel = CreateMenuViewModel(), o => true);
            AboutViewCommand = new RelayCommand<object>(o => CurrentViewModel = CreateAboutViewModel(), o => true);
            TokenContentViewCommand = new RelayCommand<object>(o => CurrentViewModel = CreateTokenContentViewModel(), o => true);
            UnblockPinViewCommand = new RelayCommand<object>(o => CurrentViewModel = new UnblockPinViewModel(this, () => Task.Run(RefreshTokens))
            {
                UnblockReadmeUrl = ApplicationManager.LocalSettings.UnblockReadmeUrl,
                UnblockReadmeDisplayText = ApplicationManager.LocalSettings.UnblockReadmeDisplayText
            }, o => true);
            UnblockPin2ViewCommand = new RelayCommand<object>(o => CurrentViewModel = new UnblockPin2ViewModel(this, () => Task.Run(RefreshTokens), ShowStartView)
            {
                UnblockReadmeUrl = ApplicationManager.LocalSettings.UnblockReadmeUrl,
                UnblockReadmeDisplayText = ApplicationManager.LocalSettings.UnblockReadmeDisplayText
            }, o => true);
            ReadyViewCommand = new RelayCommand<object>(o => ShowStartView(), o => true);
            CloseNotificationCommand = new RelayCommand<object>(o => Notification = null, o => true);
            ChangeConfigurationCommand = new RelayCommand<string>(ChangeConfiguration, o => true);

            Configurations = GetConfigurationNames();
            NotificationIcon.Instance.ParentWindow = Application.Current?.MainWindow;
            NotificationIcon.Instance.ChangeConfigurationHandler = ChangeConfiguration;
            SetNotificationIconLinks();
            NotificationIcon.Instance.Icon.Visible = true;

            CurrentViewModel = new LoadingViewModel(this);
            Task.Run(RefreshTokens);
        }

        public ICommand MenuViewCommand { get; }
        public ICommand AboutViewCommand { get; }
        public ICommand TokenContentViewCommand { get; }
        public ICommand UnblockPinViewCommand { get; }
        public ICommand UnblockPin2ViewCommand { get; }
        public ICommand ReadyViewCommand { get; }
        public ICommand CloseNotificationCommand { get; }
        public ICommand ChangeConfigurationCommand { get; }

        /// <summary>
        /// The PIN rules in force.
        /// </summary>
        public ClientConfiguration ClientConfiguration { get; set; } = new ClientConfiguration();

        public BaseViewModel CurrentViewModel
        {
            get => currentViewModel;
            set { currentViewModel = value; NotifyPropertyChanged(nameof(CurrentViewModel)); }
        }

        /// <summary>
        /// The notification shown over the screen, null when none.
        /// </summary>
        public NotificationMessage Notification
        {
            get => notification;
            set { notification = value; NotifyPropertyChanged(nameof(Notification)); }
        }

        /// <summary>
        /// The named configurations that the user may switch to.
        /// </summary>
        public string[] Configurations { get; }

        public bool ShowChangeConfiguration => Configurations.Length > 0;

        /// <summary>
        /// Re-reads the cards and the registrations of the active one, then shows the screen that
        /// fits them.
        /// </summary>
        public void RefreshTokens()
        {
            CurrentViewModel = new LoadingViewModel(this);
            ProcessTokenValidityExtension();
            TokenInfo activeToken = GetActiveToken(false);
            pendingRegistrations = activeToken == null ? new List<AuthenticationServiceRegistrationInfo>()
                : RegistrationUtils.GetPendingRegistrations(activeToken.Token, ServiceManager.AuthenticationService);
            ShowStartView();
        }

        /// <summary>
        /// The active card (the first one read when the chosen one is gone), null without a card.
        /// </summary>
        /// <param name="refresh">True to read the cards from the token layer first.</param>
        public TokenInfo GetActiveToken(bool refresh)
        {
            lock (tokensLock)
            {
                if (refresh)
                {
                    tokens = ReadTokens();
                }
                TokenInfo activeToken = tokens.Find(token => token.TokenSerialNumber == activeTokenId) ?? tokens.FirstOrDefault();
                activeTokenId = activeToken?.TokenSerialNumber;
                return activeToken;
            }
        }

        public void ChangeActiveToken(string tokenId)
        {
            Log.Debug("Changing active token to {0}", tokenId);
            activeTokenId = tokenId;
            Task.Run(RefreshTokens);
        }

        public List<AuthenticationServiceRegistrationInfo> GetPendingRegistrations()
        {
            return pendingRegistrations;
        }

        /// <summary>
        /// Re-reads the active card and sets each credential's status from its certificate's validity.
        /// </summary>
        public void ProcessTokenValidityExtension()
        {
            TokenInfo activeToken = GetActiveToken(true);
            credentials = activeToken == null ? new List<CredentialInfo>()
                : activeToken.CredentialIds.Values.Select(certificate => new CredentialInfo(certificate) { RevocationStatus = GetValidityStatus(certificate) }).ToList();
            if (CurrentViewModel is TokenContentViewModel tokenContentViewModel)
            {
                tokenContentViewModel.TokenContent = credentials;
            }
        }

        /// <param name="showWindow">True to bring the main window forward.</param>
        public void DisplayNotification(string title, string message, NotificationType type, bool showWindow = true)
        {
            Notification = new NotificationMessage() { Title = title, Message = message, Type = type };
            if (showWindow)
            {
                Application.Current?.Dispatcher.Invoke(ShowWindow);
            }
        }

        /// <param name="showWindow">True to bring the main window forward.</param>
        /// <param name="showBalloonTip">True to show the error at the tray icon as well.</param>
        public void DisplayCriticalError(string title, string message, bool showWindow, bool showBalloonTip)
        {
            Log.Error("{0}: {1}", title, message);
            DisplayNotification(title, message, NotificationType.Error, showWindow);
            if (showBalloonTip)
            {
                Application.Current?.Dispatcher.Invoke(() => NotificationIcon.Instance.Icon.ShowBalloonTip(10000, title, message, System.Windows.Forms.ToolTipIcon.Error));
            }
        }

        private void ShowStartView()
        {
            TokenInfo activeToken = GetActiveToken(false);
            if (activeToken == null)
            {
                CurrentViewModel = new NoTokenViewModel(this);
            }
            else if (pendingRegistrations.Count > 0)
            {
                CurrentViewModel = new RegistrationViewModel(this, () => CurrentViewModel = new LoadingViewModel(this), RefreshTokens, () => CurrentViewModel = CreateReadyViewModel(activeToken))
                {
                    UnregisteredToken = activeToken,
                    UserName = activeToken.PersonDisplayName
                };
            }
            else
            {
                CurrentViewModel = CreateReadyViewModel(activeToken);
            }
        }

        private ReadyViewModel CreateReadyViewModel(TokenInfo activeToken)
        {
            return new ReadyViewModel(this)
            {
                ValidToken = pendingRegistrations.Count == 0 && !activeToken.Token.IsPinBlocked(PinType.PIN1),
                ShowActiveTokenShortcut = tokens.Count > 1
            };
        }

        private MenuViewModel CreateMenuViewModel()
        {
            TokenInfo activeToken = GetActiveToken(false);
            ILocalConfiguration settings = ApplicationManager.LocalSettings;
            return new MenuViewModel(this)
            {
                UserName = activeToken?.PersonDisplayName,
                IsPin2Blocked = activeToken != null && activeToken.Token.IsPinBlocked(PinType.PIN2),
                JalvetorTestUrl = settings.TestUrl,
                JalvetorTestDisplayText = settings.TestDisplayText,
                JalvetorPortalUrl = settings.PortalUrl,
                JalvetorPortalDisplayText = settings.PortalDisplayText ?? Resources.Menu_JalvetorPortal,
                JalvetorMySiteUrl = settings.MySiteUrl,
                JalvetorMySiteDisplayText = settings.MySiteDisplayText ?? Resources.Menu_MySite
            };
        }

        private AboutViewModel CreateAboutViewModel()
        {
            ILocalConfiguration settings = ApplicationManager.LocalSettings;
            return new AboutViewModel(this)
            {
                JalvetorUserGuideUrl = settings.UserGuideUrl,
                JalvetorUserGuideDisplayText = settings.UserGuideDisplayText,
                JalvetorLicenseUrl = settings.LicenseUrl,
                JalvetorLicenseDisplayText = settings.LicenseDisplayText
            };
        }

        private TokenContentViewModel CreateTokenContentViewModel()
        {
            TokenInfo activeToken = GetActiveToken(false);
            var otherTokens = new ObservableCollection<KeyValuePair<string, string>>(tokens.Where(token => token != activeToken)
                .Select(token => new KeyValuePair<string, string>(token.TokenSerialNumber, $"{token.PersonDisplayName} ({token.TokenSerialNumber})")));
            return new TokenContentViewModel(this)
            {
                UserName = activeToken?.PersonDisplayName,
                TokenSerialNumber = activeToken?.TokenSerialNumber,
                TokenContent = credentials,
                AvailableTokens = otherTokens,
                ShowChangeToken = otherTokens.Count > 0,
                SelectedToken = otherTokens.FirstOrDefault()
            };
        }

        private void ChangeConfiguration(string configurationName)
        {
            Log.Info("Changing configuration to {0}", configurationName);
            ApplicationManager.LocalSettings.ChangeConfiguration(configurationName);
            NotificationIcon.Instance.Reload();
            SetNotificationIconLinks();
            Task.Run(RefreshTokens);
        }

        private void SetNotificationIconLinks()
        {
            ILocalConfiguration settings = ApplicationManager.LocalSettings;
            NotificationIcon.Instance.SetMySiteLink(settings.MySiteDisplayText ?? Resources.Menu_MySite, settings.MySiteUrl);
            NotificationIcon.Instance.SetJalvetorPortalLink(settings.PortalDisplayText ?? Resources.Menu_JalvetorPortal, settings.PortalUrl);
        }

        private void ShowWindow()
        {
            Window window = NotificationIcon.Instance.ParentWindow;
            if (window != null)
            {
                window.Show();
                if (window.WindowState == WindowState.Minimized)
                    window.WindowState = WindowState.Normal;
                window.Activate();
            }
        }

        /// <summary>
        /// The configurations are offered under the same condition as in the tray icon's menu.
        /// </summary>
        private static string[] GetConfigurationNames()
        {
            if (ApplicationManager.LocalSettings.UseConfigurationFile ||
                !RegistryUtils.GetLocalMachineValueAsBoolean(Constants.LocalConfigurationSubKey, Constants.AllowConfigurationChangeRegistryValue, false))
            {
                return new string[0];
            }
            return RegistryUtils.GetLocalConfigurationNames() ?? new string[0];
        }

        private static List<TokenInfo> ReadTokens()
        {
            try
            {
                if (!TokenManager.Instance.IsInitialized())
                {
                    return new List<TokenInfo>();
                }
                return TokenManager.Instance.GetAvailableTokens().Select(token => new TokenInfo(token)).ToList();
            }
            catch (Exception e)
            {
                Log.Error("Could not read the cards: {0}", e.Message);
                return new List<TokenInfo>();
            }
        }

        /// <summary>
        /// Expired: rejected; not valid yet: invalid; otherwise accepted.
        /// </summary>
        private static RevocationStatus GetValidityStatus(X509Certificate2 certificate)
        {
            if (DateTime.Now > certificate.NotAfter)
                return new RevocationStatus() { Status = CredentialStatus.Rejected, Reason = RevocationReason.EXPIRED };
            if (DateTime.Now < certificate.NotBefore)
                return new RevocationStatus() { Status = CredentialStatus.Invalid };
            return new RevocationStatus() { Status = CredentialStatus.Accepted };
        }
    }
}
