/*
 * Registers the certificates waiting on a token after the user enters PIN1. The authentication
 * command is enabled only when no registration is running and the entered PIN reaches the
 * configured minimum length. Running it logs in to the token, then registers each unregistered
 * certificate of each pending registration with its authentication service on a worker thread. The
 * caller's three callbacks report progress, completion and failure, and the token is logged out of
 * PIN1 afterwards whatever the outcome. A volatile flag that is set for the whole run keeps the
 * command from starting twice.
 */
using AuthenticationClient.Utils;
using AuthenticationClient.ViewModels.Commands;
using Common.Models;
using NLog;
using System;
using System.Collections.Generic;
using System.Security;
using System.Security.Cryptography.X509Certificates;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using Tokens.Implementations;
using Tokens.Models;

namespace AuthenticationClient.ViewModels
{
    public class RegistrationViewModel : AuthenticationBaseViewModel 
    {
        private static readonly Logger Log = LogManager.GetCurrentClassLogger();

        public MainViewModel MainViewModel { get; private set; }
        private readonly Action registrationInProgress;
        private readonly Action registrationComplete;
        private readonly Action registrationFailed;

        public TokenInfo UnregisteredToken { get; set; }

        private string errorMessage;
        private string userName;
        public ICommand AuthenticationCommand { get; private set; }
        public ICommand ClearErrorsCommand { get; set; }

        public string ErrorMessage { get => errorMessage; set { errorMessage = value; NotifyPropertyChanged("ErrorMessage"); } }
        public string UserName { get => userName; set { userName = value; NotifyPropertyChanged("UserName"); } }
        public bool ShowCancelButton { get => false; }

        /// <summary>
        /// Set for the whole run of ExecuteAuthenticationCommand, including the awaited worker
        /// task, and checked by CanExecuteAuthenticationCommand so the command stays disabled
        /// meanwhile.
        /// </summary>
        private volatile bool isExecutingRegistration;
        // Constructor
        public RegistrationViewModel(MainViewModel mainViewModel, Action registrationInProgress, Action registrationComplete, Action registrationFailed)
        {
            MainViewModel = mainViewModel;
            this.registrationInProgress = registrationInProgress;
            this.registrationComplete = registrationComplete;
            this.registrationFailed = registrationFailed;
            // Because of the async lambda, Execute returns at the first await while the
            // registration continues; both delegates receive the PasswordBox as their parameter.
            AuthenticationCommand = new RelayCommand<object>(async o => await ExecuteAuthenticationCommand(o), o => CanExecuteAuthenticationCommand(o));
            ClearErrorsCommand = new RelayCommand<object>(o => ExecuteClearErrorsCommand(), o => true);
        }

        public void ExecuteClearErrorsCommand()
        {
             // Assigns an empty string only when the message is null or not yet empty, so clearing
             // an already empty message raises no notification.
             if (ErrorMessage == null || ErrorMessage.Length > 0)
                ErrorMessage = "";
        }

        private bool CanExecuteAuthenticationCommand(object parameter)
        {
            if (isExecutingRegistration)
            {
                Log.Debug("Registration is already executing");
                return false;
            }
            // The parameter must be the PasswordBox itself, and only the length of its
            // SecurePassword is checked: with a minimum of 4, three entered characters keep the
            // command disabled and four enable it.
            var pin = (parameter as PasswordBox).SecurePassword;
            return pin.Length >= MainViewModel.ClientConfiguration.MinLengthPin;
        }

        private async Task ExecuteAuthenticationCommand(object parameter)
        {
            try
            {
                isExecutingRegistration = true;
                Log.Debug("Executing registration");
                var token = UnregisteredToken?.Token;
                var pendingRegistrations = MainViewModel.GetPendingRegistrations();
                if (pendingRegistrations == null || pendingRegistrations.Count == 0)
                {
                    // Only happens if registration is done from multiple instances at the same time, 
                    // since no registration is possible from the menu.
                    Log.Debug("No pending registrations available");
                    registrationComplete();
                    return;
                }
                try
                {

                    // A null result counts as success; any other text is kept as the error the
                    // view shows.
                    ErrorMessage = Login(token, PinType.PIN1, (parameter as PasswordBox).SecurePassword);
                    if (ErrorMessage != null)
                    {
                        // A wrong PIN only shows the message so the user can try again; failure is
                        // reported only once PIN1 has become blocked.
                        if (token.IsPinBlocked(PinType.PIN1))
                            registrationFailed();
                    }
                    else
                    {
                        // Registration runs on a worker thread, so the callbacks and MainViewModel
                        // calls inside it are made from that thread.
                        await Task.Run(() =>
                        {
                            // Holds the result of each successful registration; only the count is
                            // used, to tell whether at least one certificate was registered.
                            List<byte[]> registeredCertificates = new List<byte[]>();
                            registrationInProgress();
                            foreach (AuthenticationServiceRegistrationInfo registration in pendingRegistrations)
                            {
                                if (registration.UnregisteredCertificates != null)
                                {
                                    foreach (X509Certificate2 certificate in registration.UnregisteredCertificates)
                                    {
                                        // A null result means this certificate was not registered,
                                        // so it is not counted, and the loop carries on with the
                                        // rest.
                                        byte[] registeredCertificate = RegistrationUtils.RegisterCertificate(certificate, token, registration.AuthenticationService);
                                        if (registeredCertificate != null)
                                            registeredCertificates.Add(registeredCertificate);
                                    }
                                }
                            }
                            // Zero registered certificates, including the case where no
                            // registration had any unregistered certificates, counts as failure
                            // and shows a critical error instead of completing.
                            if (registeredCertificates.Count == 0)
                            {
                                Log.Error("Registration failed. Token does not contain any valid credentials. Enable debug log for more information.");
                                MainViewModel.DisplayCriticalError(AuthenticationClient.Properties.Resources.Error_RegistrationFailedTitle, AuthenticationClient.Properties.Resources.Error_RegistrationFailed, true, true);
                                registrationFailed();
                                return;
                            }

                            registrationComplete();
                        });
                    }
                }
                catch (Exception e)
                {
                    // Also catches exceptions from the worker task, which the await rethrows here.
                    Log.Error("Error while performing registration: {0}", e.Message, e);
                    registrationFailed();
                    MainViewModel.DisplayNotification(AuthenticationClient.Properties.Resources.Error_RegistrationFailedTitle, AuthenticationClient.Properties.Resources.Error_RegistrationFailedUnexpectedly, NotificationType.Error);
                }
                finally
                {
                    // Clear default token if any
                    try
                    {
                        Log.Debug("Logging out from token");
                        // Runs after success, a wrong PIN and exceptions alike, so the PIN1
                        // session is not left open; the not-logged-in return code, as after a
                        // failed login, is only logged at debug level.
                        token.Logout(PinType.PIN1);
                    }
                    catch (Net.Pkcs11Interop.Common.Pkcs11Exception e)
                    {
                        if (e.RV == Net.Pkcs11Interop.Common.CKR.CKR_USER_NOT_LOGGED_IN)
                            Log.Debug("Logout not needed as user is not loggedin");
                        else
                            Log.Error("Unexpected error while performing logout: {0}", e.Message, e);
                    }
                }
            }
            finally
            {
                // Reset in the outer finally so the command becomes available again, even after
                // the early return for no pending registrations.
                isExecutingRegistration = false;
            }
        }
    }
}
