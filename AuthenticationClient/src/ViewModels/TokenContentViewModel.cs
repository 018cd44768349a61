/*
 * Presents what the active token holds: its credentials, serial number and user name, plus the
 * list of tokens to switch to. Three commands act on this content. One switches the active token
 * by the selected key, one opens a credential's certificate from a temporary .cer file, and one
 * deletes a certificate. Deleting first asks for PIN1 through a TokenLoginViewModel set as
 * MainViewModel's current view. After a successful login it shows the loading view, deletes the
 * certificate on a worker thread, and returns to the token content view in every outcome.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Diagnostics;
using System.Threading.Tasks;
using System.Windows.Documents;
using System.Windows.Input;
using AuthenticationClient.Models;
using AuthenticationClient.Utils;
using AuthenticationClient.ViewModels.Commands;
using AuthenticationClient.Views;
using Common.Models.Messages.Internal;

using Common.Utils;
using CommunityToolkit.Mvvm.Messaging;
using Tokens.Models;
using Tokens.Models.Messages.Internal;

namespace AuthenticationClient.ViewModels
{
    public class TokenContentViewModel : BaseViewModel
    {

        // The MainViewModel which is used to present a JALVETOR token error in GUI
        public MainViewModel MainViewModel { get; private set; }
        // Commands
        public ICommand ChangeTokenCommand { get; private set; }
        public ICommand ViewCertificateCommand { get; private set; }
        public ICommand DeleteCertificateCommand { get; private set; }
        //Dynamic token content

        private string userName;
        private string tokenSerialNumber;
        private List<CredentialInfo> tokenContent;
        public List<CredentialInfo> TokenContent { get => tokenContent; set { tokenContent = value; NotifyPropertyChanged("TokenContent"); } }
        public string UserName { get => userName; set { userName = value; NotifyPropertyChanged("UserName"); } }
        public string TokenSerialNumber { get => tokenSerialNumber; set { tokenSerialNumber = value; NotifyPropertyChanged("TokenSerialNumber"); } }
        private bool showChangeToken;
        public bool ShowChangeToken { get => showChangeToken; set { showChangeToken = value; NotifyPropertyChanged("ShowChangeToken"); } }
        /// <summary>
        /// Only the Key of SelectedToken is used here, as the argument that
        /// ExecuteChangeTokenCommand passes to ChangeActiveToken.
        /// </summary>
        private ObservableCollection<KeyValuePair<string, string>> availableTokens;
        public ObservableCollection<KeyValuePair<String, String>> AvailableTokens { get => availableTokens; set { availableTokens = value; NotifyPropertyChanged("AvailableTokens"); } }
        KeyValuePair<string, string> selectedToken;
        public KeyValuePair<string, string> SelectedToken { get => selectedToken; set { selectedToken = value; NotifyPropertyChanged("SelectedToken"); } }

        public TokenContentViewModel(MainViewModel mainViewModel)
        {
            this.MainViewModel = mainViewModel;

            ChangeTokenCommand = new RelayCommand<object>(o => ExecuteChangeTokenCommand(), o => true);
            // Disabled while viewingCertificate is set, so a second viewer cannot be started while
            // the first one is opening.
            ViewCertificateCommand = new RelayCommand<CredentialInfo>(o => ExecuteViewCertificateCommand(o), o => !viewingCertificate);
            DeleteCertificateCommand = new RelayCommand<CredentialInfo>(o => ExecuteDeleteCertificateCommand(o), o => true);
        }

        private void ExecuteChangeTokenCommand()
        {
            // With nothing selected, SelectedToken is the default pair, so a null key is passed.
            MainViewModel.ChangeActiveToken(SelectedToken.Key);
        }

        /// <summary>
        /// Set only during ExecuteViewCertificateCommand and cleared in its finally, so a failed
        /// launch does not leave the view command disabled.
        /// </summary>
        private bool viewingCertificate = false;
        private void ExecuteViewCertificateCommand(CredentialInfo credential)
        {
            try
            {
                viewingCertificate = true;
                if (credential.Certificate != null)
                {
                    // Writes the certificate's raw bytes to a temporary file with a .cer extension
                    // so that Process.Start can open it by its file type.
                    var tempFile = TemporaryFile.CreateTemporaryFile(credential.Certificate.RawData, ".cer");
                    // Nothing is opened when no file or path was produced; otherwise the call
                    // blocks until the started viewer is idle, and viewingCertificate stays set
                    // during that time.
                    if (tempFile?.Path != null)
                        Process.Start(tempFile.Path).WaitForInputIdle();
                }
            }
            finally
            {
                viewingCertificate = false;
            }
        }

        private void ExecuteDeleteCertificateCommand(CredentialInfo credential)
        {
            // Credentials without a certificate are ignored.
            if (credential.Certificate != null)
            {
                // Asks the messenger for the active token; the PIN prompt and the deletion both
                // use this token.
                TokenInfo activeToken = WeakReferenceMessenger.Default.Send<GetActiveTokenRequest>();
                // Replaces the current view with a PIN1 prompt whose text puts the certificate's
                // subject and issuer on their own lines below the confirmation text; the three
                // lambdas handle success, cancel and failure.
                MainViewModel.CurrentViewModel = new TokenLoginViewModel(activeToken, PinType.PIN1,
                    string.Format("{0}\n\n{1}: {2}\n{3}: {4}",
                       AuthenticationClient.Properties.Resources.TokenContent_VerifyDeleteCertificate,
                        AuthenticationClient.Properties.Resources.General_Name, credential.SubjectName,
                        AuthenticationClient.Properties.Resources.General_Issuer, credential.IssuerName),
                    () =>
                    {
                        // Success
                        /// Show the loading screen because its not possible to delete the certificate
                        /// while database file is opened.

                        MainViewModel.CurrentViewModel = new LoadingViewModel(MainViewModel);
                        // Deletion, token refresh and the return to the content view run on a
                        // worker thread after the loading view has been set.
                        Task.Run(() =>
                        {
                            try
                            {
                                activeToken.Token.DeleteCertificate(credential.Certificate);
                                // Tokens are refreshed before going back to the content view, so
                                // the deleted certificate no longer appears there.
                                MainViewModel.RefreshTokens();
                                MainViewModel.TokenContentViewCommand.Execute(null);
                                MainViewModel.DisplayNotification(AuthenticationClient.Properties.Resources.TokenContent_DeleteSuccessfulTitle, AuthenticationClient.Properties.Resources.TokenContent_DeleteSuccessful, Common.Models.NotificationType.Success);
                            }
                            catch
                            {
                                MainViewModel.TokenContentViewCommand.Execute(null);
                                MainViewModel.DisplayNotification(AuthenticationClient.Properties.Resources.TokenContent_DeleteFailedTitle, AuthenticationClient.Properties.Resources.TokenContent_DeleteFailed, Common.Models.NotificationType.Error);
                                // Rethrows after returning to the content view and notifying the
                                // user; the task is not awaited here.
                                throw;
                            }
                        });
                    },
                    () =>
                    {
                        // Canceled
                        MainViewModel.TokenContentViewCommand.Execute(null);
                    },
                    (errorMessage) =>
                    {
                        //Failed
                        MainViewModel.TokenContentViewCommand.Execute(null);
                        // The failure callback receives the login's error text, which becomes the
                        // body of the notification.
                        MainViewModel.DisplayNotification(AuthenticationClient.Properties.Resources.TokenContent_DeleteFailedTitle, errorMessage, Common.Models.NotificationType.Error);
                    }
                );
            }
        }
    }
}
