/*
 * The authentication screen: the user enters PIN1, and the card authenticates against the
 * authentication service (start, sign the challenge, finish) with the active token. The actions
 * passed in tell when it is in progress, complete or failed (with the notification to show).
 */
using System;
using System.Threading.Tasks;
using System.Windows.Controls;
using System.Windows.Input;
using AuthenticationClient.Properties;
using AuthenticationClient.Services;
using AuthenticationClient.Utils;
using AuthenticationClient.ViewModels.Commands;
using Common.Models;
using CommunityToolkit.Mvvm.Messaging;
using NLog;
using Tokens.Models;
using Tokens.Models.Messages.Internal;

namespace AuthenticationClient.ViewModels
{
    /// <summary>
    /// Runs the card authentication on a background task and reports its outcome only through the
    /// three callbacks passed in, so the caller decides which screen follows.
    /// </summary>
    public class AuthenticationViewModel : AuthenticationBaseViewModel
    {
        protected static Logger Log = LogManager.GetCurrentClassLogger();

        /// <summary>
        /// Set on the UI thread when a run starts and cleared in the background task's finally;
        /// while it is set, CanExecuteAuthenticationCommand returns false, so a second click cannot
        /// start a run in parallel.
        /// </summary>
        protected volatile bool isAuthenticationExecuting;

        /// <summary>
        /// Any of the three callbacks may be null and is then skipped; complete and failed are
        /// invoked from the background task's thread, not the UI thread.
        /// </summary>
        private readonly Action inProgress;
        private readonly Action complete;
        private readonly Action<NotificationMessage> failed;

        public AuthenticationViewModel(Action inProgress, Action complete, Action<NotificationMessage> failed)
        {
            this.inProgress = inProgress;
            this.complete = complete;
            this.failed = failed;
            // The command parameter is expected to be the PasswordBox holding the PIN; both
            // delegates cast it.
            AuthenticationCommand = new RelayCommand<object>(o => ExecuteAuthenticationCommand(o), o => CanExecuteAuthenticationCommand(o));
        }

        public ICommand AuthenticationCommand { get; }

        public ClientConfiguration ClientConfiguration => ApplicationManager.ClientConfiguration;

        public virtual bool CanExecuteAuthenticationCommand(object parameter)
        {
            if (isAuthenticationExecuting)
            {
                Log.Debug("Authentication is already executing");
                return false;
            }
            if (ClientConfiguration == null)
            {
                Log.Error("No client configuration has been set.");
                return false;
            }
            // Example: with MinLengthPin 6, a five-character PIN keeps the command disabled and
            // the sixth character enables it.
            return (parameter as PasswordBox).SecurePassword.Length >= ClientConfiguration.MinLengthPin;
        }

        private void ExecuteAuthenticationCommand(object parameter)
        {
            isAuthenticationExecuting = true;
            // The SecurePassword is read here, before Task.Run, because WPF controls may only be
            // touched on their own thread; the finally disposes it.
            var pin = (parameter as PasswordBox).SecurePassword;
            inProgress?.Invoke();
            Task.Run(() =>
            {
                TokenInfo tokenInfo = null;
                try
                {
                    Log.Debug("Executing authentication");
                    tokenInfo = WeakReferenceMessenger.Default.Send<GetActiveTokenRequest>();
                    // Login returns null on success and an error text otherwise; the early return
                    // still runs the finally, so the PIN is disposed and PIN1 logged out.
                    string loginError = Login(tokenInfo.Token, PinType.PIN1, pin);
                    if (loginError != null)
                    {
                        failed?.Invoke(new NotificationMessage() { Title = Resources.General_ErrorOccurred, Message = loginError, Type = NotificationType.Error });
                        return;
                    }
                    // Failures here surface as exceptions and are reported through failed by the
                    // catch below.
                    AuthenticationUtils.Authenticate(tokenInfo.Token, ServiceManager.AuthenticationService);
                    Log.Info("Authentication successful: {0}", tokenInfo.TokenSerialNumber);
                    complete?.Invoke();
                }
                catch (Exception e)
                {
                    Log.Error("Error while performing authentication: {0}", e.Message, e);
                    failed?.Invoke(new NotificationMessage() { Title = Resources.General_ErrorOccurred, Message = e.Message, Type = NotificationType.Error });
                }
                finally
                {
                    // Runs on success, on login error and on exception alike.
                    pin.Dispose();
                    try
                    {
                        // A Pkcs11Exception from logout is only logged, so cleanup still reaches
                        // the reset of the flag.
                        tokenInfo?.Token.Logout(PinType.PIN1);
                    }
                    catch (Net.Pkcs11Interop.Common.Pkcs11Exception e)
                    {
                        Log.Debug("Logout after authentication: {0}", e.Message);
                    }
                    isAuthenticationExecuting = false;
                }
            });
        }
    }
}
