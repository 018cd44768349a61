/*
 * Prompts for a PIN of a given type on a given token and reports the result through three
 * callbacks from the caller: success, cancel, and failure with a message. The authentication
 * command is enabled only while no login runs, a client configuration exists and the entered PIN
 * reaches the minimum length. Running it logs in through the base class and then chooses which
 * callback to call. For PIN2 the label and placeholder are replaced with their PIN2 texts. Other
 * view models build it with their own callbacks, as the certificate deletion flow does.
 */
using System;
using System.Security;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Input;
using AuthenticationClient.ViewModels.Commands;
using Common.Models;
using NLog;
using Tokens.Implementations;
using Tokens.Models;

namespace AuthenticationClient.ViewModels
{
    public class TokenLoginViewModel : AuthenticationBaseViewModel
    {
        protected static readonly Logger Log = LogManager.GetCurrentClassLogger();
        protected Action success;
        protected Action canceled;
        protected Action<string> failed;
        protected TokenInfo tokenInfo;
        protected PinType type;
        
        protected string userName;
        protected string message;
        protected string errorMessage;
        protected string automationHelpText;
        protected ILocalConfiguration configuration;
        /// <summary>
        /// Blocks a second login while one runs; unlike registration, the login runs synchronously
        /// on the calling thread.
        /// </summary>
        protected volatile bool isTokenLoginExecuting;

        public TokenLoginViewModel(TokenInfo tokenInfo, PinType type, string message, Action success, Action canceled, Action<string> failed)
        {
            this.tokenInfo = tokenInfo;
            this.type = type;
            this.success = success;
            this.canceled = canceled;
            this.failed = failed;
            this.message = message;
            configuration = ApplicationManager.LocalSettings;

            // tokenInfo must be non-null, because its display name is read here.
            UserName = tokenInfo.PersonDisplayName;
            AuthenticationCommand = new RelayCommand<object>(o => ExecuteAuthenticationCommand(o), o => CanExecuteAuthenticationCommand(o));
            ClearErrorsCommand = new RelayCommand<object>(o => ExecuteClearErrorsCommand(), o => true);
            CancelCommand = new RelayCommand<object>(o => ExecuteCancelCommand(), o => true);
            // Only PIN2 changes the label and placeholder; the other types keep whatever the base
            // class set.
            if (type == PinType.PIN2)
            {
                EnterPinLabel = AuthenticationClient.Properties.Resources.Authentication_EnterPin2;
                PinPlaceHolder = AuthenticationClient.Properties.Resources.Authentication_Pin2Placeholder;
            }
            // The prompt message also serves as the accessibility help text.
            AutomationHelpText = message;
        }

        public bool ShowCancelButton { get => true; }

        public string Message { get => message; private set { message = value; NotifyPropertyChanged("Message"); } }
        public string UserName { get => userName; set { userName = value; NotifyPropertyChanged("UserName"); } }
        public string ErrorMessage { get => errorMessage; set { errorMessage = value; NotifyPropertyChanged("ErrorMessage"); } }
        public string AutomationHelpText { get => automationHelpText; set { automationHelpText = value; NotifyPropertyChanged("AutomationHelpText"); } }
        public ICommand AuthenticationCommand { get; set; }
        public ICommand CancelCommand { get; set; }
        public ICommand ClearErrorsCommand { get; set; }
        public bool CanExecuteAuthenticationCommand(object parameter)
        {
            if (isTokenLoginExecuting)
            {
                Log.Debug("Token login is already executing");
                return false;
            }
            // Reads the configuration from ApplicationManager, since this class holds no
            // MainViewModel.
            if (ApplicationManager.ClientConfiguration == null)
            {
                Log.Error("No client configuration has been set.");
                return false;
            }
            // The parameter must be the PasswordBox: with a minimum of 4, four entered characters
            // enable the command.
            var pin = (parameter as PasswordBox).SecurePassword;
            return pin.Length >= ApplicationManager.ClientConfiguration.MinLengthPin;
        }

        public void ExecuteClearErrorsCommand()
        {
            // Clears only a null or non-empty message, so an empty one raises no notification.
            if (ErrorMessage == null || ErrorMessage.Length > 0)
                ErrorMessage = "";
        }

        public void ExecuteCancelCommand()
        {
            // With no cancel callback, Cancel does nothing.
            if (canceled != null)
                canceled.Invoke();
        }

        public void ExecuteAuthenticationCommand(object parameter)
        {
            try
            {
                isTokenLoginExecuting = true;
                Log.Debug("Executing token login");
                try
                {
                    // The PIN comes from the PasswordBox passed as the parameter; a non-null
                    // result is the error to display.
                    ErrorMessage = Login(tokenInfo.Token, type, (parameter as PasswordBox).SecurePassword);
                    if (ErrorMessage != null)
                    {
                        // While the PIN is not blocked, the user may retry with the error shown;
                        // failed is called only once the PIN is blocked.
                        if (tokenInfo.Token.IsPinBlocked(type))
                            failed(ErrorMessage);
                    }
                    else
                    {
                        success();
                    }
                }
                catch (Exception e)
                {
                    Log.Error("Error while performing token login: {0}", e.Message, e);
                    // Unexpected exceptions go to failed with the exception message and are not
                    // put in ErrorMessage.
                    failed(e.Message);
                }
            }
            finally
            {
                isTokenLoginExecuting = false;
            }
        }
    }
}
