/*
 * The hub of the desktop program and MainWindow's DataContext. It holds the screen shown
 * (CurrentViewModel), the cards read from the token layer with the active one, the notification
 * shown over the screen, and the commands that open the screens, each filled from the active card
 * and the local settings. After a refresh it shows Loading while reading, NoToken without a card,
 * Registration while the authentication service does not know the card's certificates, and Ready
 * otherwise. It also hands the tray icon its window, links and configuration switch.
 * At start it initializes the token layer (a change of readers or cards refreshes), card management
 * when the settings enable it, answers the libraries' requests to the UI (those that need no screen
 * through TokenService), and acts on the launch arguments of this start and of later ones.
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
using CardMgmt.Models.Messages.Internal;
using Common.Models;
using Common.Models.Messages.Internal;
using CommunityToolkit.Mvvm.Messaging;
using NLog;
using Tokens;
using Tokens.Models;

namespace AuthenticationClient.ViewModels
{
    public class MainViewModel : BaseViewModel
    {
        private static readonly Logger Log = LogManager.GetCurrentClassLogger();

        private readonly TokenService tokenService = new TokenService();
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

            ApplicationManager.ClientConfiguration = ClientConfiguration;
            RegisterRequests();
            ApplicationManager.AddExecuteHandler(HandleArguments);

            CurrentViewModel = new LoadingViewModel(this);
            Task.Run(() =>
            {
                Initialize();
                RefreshTokens();
                Application.Current?.Dispatcher.Invoke(() => HandleArguments(ApplicationManager.InitialArguments));
            });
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
        public ClientConfiguration ClientConfiguration => tokenService.ClientConfiguration;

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
                : RegistrationUtils.GetPendingRegistrations(activeToken, ServiceManager.AuthenticationService);
            ShowStartView();
        }

        /// <summary>
        /// The active card (the first one read when the chosen one is gone), null without a card.
        /// </summary>
        /// <param name="refresh">True to read the cards from the token layer first.</param>
        public TokenInfo GetActiveToken(bool refresh)
        {
            return tokenService.GetActiveToken(refresh);
        }

        public void ChangeActiveToken(string tokenId)
        {
            Log.Debug("Changing active token to {0}", tokenId);
            tokenService.ActiveTokenId = tokenId;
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

        /// <summary>
        /// Initializes the token layer with the PKCS#11 library of the settings, then card management when
        /// the settings enable it.
        /// </summary>
        private void Initialize()
        {
            ILocalConfiguration settings = ApplicationManager.LocalSettings;
            try
            {
                TokenManager.Instance.Initialize(settings.Pkcs11Library);
                TokenManager.Instance.TokensChanged += (sender, args) => Task.Run(RefreshTokens);
            }
            catch (Exception e)
            {
                DisplayCriticalError(Resources.General_ErrorOccurred, $"{settings.Pkcs11Library}: {e.Message}", true, true);
            }
            if (settings.EnableCardMgmt)
            {
                tokenService.InitializeCardMgmt(settings, error => DisplayNotification(Resources.General_ErrorOccurred, error.Message, NotificationType.Error));
            }
        }

        /// <summary>
        /// Answers the requests that the libraries send to the UI.
        /// </summary>
        private void RegisterRequests()
        {
            tokenService.RegisterRequests(this, () => Task.Run(RefreshTokens));
            var messenger = WeakReferenceMessenger.Default;
            messenger.Register<PerformTokenLoginRequest>(this, (r, m) => ShowTokenLogin(m));
            messenger.Register<PerformUnblockRequest>(this, (r, m) => ShowUntilComplete(complete => new UnblockViewModel(GetActiveToken(false)?.Token, m, ShowLoading, complete),
                () => messenger.Send(new PerformUnblockResponse() { Request = m.Request, TokenId = tokenService.GetUnblockedTokenId(m.TokenId) })));
            messenger.Register<PerformActivateTokenRequest>(this, (r, m) => ShowUntilComplete(complete => new ActivateViewModel(GetActiveToken(false)?.Token, m, ShowLoading, complete),
                () => messenger.Send(new PerformActivateTokenResponse() { Request = m.Request, TokenId = tokenService.GetUnblockedTokenId(m.TokenId) })));
            messenger.Register<DisplayNotificationRequest>(this, (r, m) => DisplayNotification(m.Message.Title, m.Message.Message, m.Message.Type));
        }

        /// <summary>
        /// Acts on launch arguments: a siths launch URL opens its screen or connects to the card management
        /// service (the start-hidden flag is read at start).
        /// </summary>
        private void HandleArguments(string[] args)
        {
            if (args == null || args.Length != 1 || args[0] == Constants.StartFlagHide)
            {
                return;
            }
            Log.Debug("Handling launch argument {0}", args[0]);
            SithsUrl url;
            try
            {
                url = new SithsUrl(args[0]);
            }
            catch (FormatException e)
            {
                Log.Error(e.Message);
                DisplayNotification(Resources.General_ErrorOccurred, string.Format(Resources.General_InvalidLaunchUrl, args[0]), NotificationType.Error);
                return;
            }
            TokenInfo activeToken = GetActiveToken(true);
            if (activeToken == null)
            {
                DisplayNotification(Resources.General_ErrorOccurred, Resources.General_NoToken, NotificationType.Error);
                return;
            }

            Action<NotificationMessage> failed = message =>
            {
                ShowStartView();
                DisplayNotification(message.Title, message.Message, message.Type);
            };
            switch (url.Action)
            {
                case SithsUrl.CardMgmtAction when ApplicationManager.LocalSettings.EnableCardMgmt:
                    tokenService.ConnectCardMgmt(url, error => DisplayNotification(Resources.General_ErrorOccurred, error, NotificationType.Error));
                    break;
                case SithsUrl.AuthenticateAction:
                    CurrentViewModel = new AuthenticationViewModel(ShowLoading, ShowStartView, failed);
                    ShowWindow();
                    break;
                case SithsUrl.SignAction:
                    CurrentViewModel = new SignatureViewModel(ShowLoading, ShowStartView, failed) { Message = url.GetParameter("message") };
                    ShowWindow();
                    break;
                case SithsUrl.UnblockAction:
                    ShowUntilComplete(complete => new UnblockViewModel(activeToken.Token, url.GetParameter("token"), ShowLoading, complete), null);
                    break;
                default:
                    DisplayNotification(Resources.General_ErrorOccurred, string.Format(Resources.General_InvalidLaunchUrl, args[0]), NotificationType.Error);
                    break;
            }
        }

        /// <summary>
        /// The PIN login that a library asks for: success, cancel and failure bring back the screen that was
        /// shown and then call the request's callback.
        /// </summary>
        private void ShowTokenLogin(PerformTokenLoginRequest request)
        {
            BaseViewModel shownViewModel = CurrentViewModel;
            Action<Action> back = callback =>
            {
                CurrentViewModel = shownViewModel;
                Task.Run(() => callback?.Invoke());
            };
            CurrentViewModel = new TokenLoginViewModel(new TokenInfo(request.Token), request.PinType, request.Message,
                () => back(request.SuccessCallback), () => back(request.CancelCallback), error => back(() => request.ErrorCallback?.Invoke(error)));
            Application.Current?.Dispatcher.Invoke(ShowWindow);
        }

        /// <summary>
        /// Shows the screen that create makes until it calls complete, which answers and refreshes the cards; a
        /// screen that completes while it is made (nothing to do) is not shown.
        /// </summary>
        private void ShowUntilComplete(Func<Action, BaseViewModel> create, Action answer)
        {
            bool completed = false;
            BaseViewModel viewModel = create(() =>
            {
                completed = true;
                answer?.Invoke();
                Task.Run(RefreshTokens);
            });
            if (!completed)
            {
                CurrentViewModel = viewModel;
                Application.Current?.Dispatcher.Invoke(ShowWindow);
            }
        }

        private void ShowLoading()
        {
            CurrentViewModel = new LoadingViewModel(this);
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
                ShowActiveTokenShortcut = tokenService.Tokens.Count > 1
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
            var otherTokens = new ObservableCollection<KeyValuePair<string, string>>(tokenService.Tokens.Where(token => token != activeToken)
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
