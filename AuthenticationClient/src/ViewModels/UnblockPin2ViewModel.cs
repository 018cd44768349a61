/*
 * Lets the user unblock PIN2 of the active token with the PUK while choosing a new PIN2. The
 * command parameter is an array of three PasswordBoxes: the PUK, the new PIN2 and its
 * confirmation. The can-execute check validates the new PIN's length and digits and whether the
 * confirmation matches. It also sets good and bad indicator flags for the view along the way. The
 * command calls the token's unblock and maps PKCS#11 return codes to messages; success shows a
 * notification and calls the completion callback, and Cancel calls the cancel callback. A volatile
 * flag keeps the command from running twice at once.
 */
using System;
using System.Security;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using AuthenticationClient.Utils;
using AuthenticationClient.ViewModels.Commands;
using Common.Models;
using Common.Models.Messages.Internal;
using Common.Utils;

using Net.Pkcs11Interop.Common;
using NLog;
using Tokens.Implementations;
using Tokens.Models;
using Tokens.Models.Messages.Internal;

namespace AuthenticationClient.ViewModels
{
    public class UnblockPin2ViewModel : AuthenticationBaseViewModel
    {
        private static readonly Logger Log = LogManager.GetCurrentClassLogger();
        private string errorMessage;
        private string newPinErrorMessage;
        /// <summary>
        /// ErrorMessage takes PUK-related errors and GeneralErrorMessage the case where neither
        /// code is valid; ExecuteClearErrorsCommand empties all three.
        /// </summary>
        private string generalErrorMessage;

        private string unblockReadmeUrl;
        private string unblockReadmeDisplayText;

        private readonly Action unblockPinComplete;
        private readonly Action unblockPinCanceled;

        public MainViewModel MainViewModel { get; private set; }
        public ICommand UnblockPin2Command { get; set; }
        public ICommand ClearErrorsCommand { get; set; }
        public ICommand CancelCommand { get; set; }


        private bool showNewPinGood;
        private bool showNewPinBad;
        private bool showConfirmPinGood;
        private bool showConfirmPinBad;

        /// <summary>
        /// Set during ExecuteUnblockPin2Command and checked first in CanExecuteUnblockPin2Command.
        /// </summary>
        private volatile bool isUnblockPin2Executing;


        // Constructor
        public UnblockPin2ViewModel(MainViewModel mainViewModel, Action unblockPinComplete, Action unblockPinCanceled)
        {
            MainViewModel = mainViewModel;
            UnblockPin2Command = new RelayCommand<object>(o => ExecuteUnblockPin2Command(o), o => CanExecuteUnblockPin2Command(o));
            ClearErrorsCommand = new RelayCommand<object>(o => ExecuteClearErrorsCommand(), o => true);
            CancelCommand = new RelayCommand<object>(o => ExecuteCancelCommand(), o => true);
            this.unblockPinComplete = unblockPinComplete;
            this.unblockPinCanceled = unblockPinCanceled;
        }

        public string ErrorMessage { get => errorMessage; set { errorMessage = value; NotifyPropertyChanged("ErrorMessage"); } }
        public string GeneralErrorMessage { get => generalErrorMessage; set { generalErrorMessage = value; NotifyPropertyChanged("GeneralErrorMessage"); } }
        public string NewPinErrorMessage { get => newPinErrorMessage; set { newPinErrorMessage = value; NotifyPropertyChanged("NewPinErrorMessage"); } }

        public string UnblockReadmeUrl { get => unblockReadmeUrl; set { unblockReadmeUrl = value; NotifyPropertyChanged("UnblockReadmeUrl"); } }
        public string UnblockReadmeDisplayText { get => unblockReadmeDisplayText; set { unblockReadmeDisplayText = value; NotifyPropertyChanged("UnblockReadmeDisplayText"); } }

        public bool ShowNewPinGood { get => showNewPinGood; set { showNewPinGood = value; NotifyPropertyChanged("ShowNewPinGood"); } }
        public bool ShowNewPinBad { get => showNewPinBad; set { showNewPinBad = value; NotifyPropertyChanged("ShowNewPinBad"); } }
        public bool ShowConfirmPinGood { get => showConfirmPinGood; set { showConfirmPinGood = value; NotifyPropertyChanged("ShowConfirmPinGood"); } }
        public bool ShowConfirmPinBad { get => showConfirmPinBad; set { showConfirmPinBad = value; NotifyPropertyChanged("ShowConfirmPinBad"); } }

        private void ExecuteCancelCommand()
        {
            Log.Debug("Unblock PIN2 canceled by user");
            unblockPinCanceled();
        }

        private void ExecuteClearErrorsCommand()
        {
            // Assigns all three fields unconditionally, so each one raises a change notification.
            ErrorMessage = "";
            NewPinErrorMessage = "";
            GeneralErrorMessage = "";
        }

        private bool CanExecuteUnblockPin2Command(object parameter)
        {
            if (isUnblockPin2Executing)
            {
                Log.Debug("Unblock PIN2 already executing");
                return false;
            }
            // Expects exactly this order, PUK, new PIN2 and confirmation, and each entry must be a
            // PasswordBox.
            object[] pins = (object[])parameter;
            SecureString pukPassword = ((PasswordBox)pins[0]).SecurePassword;
            SecureString newPassword = ((PasswordBox)pins[1]).SecurePassword;
            // The new PIN2 is good when its length lies within the configured minimum and maximum
            // and it contains only numerical characters: with a range of 4 to 8, 1234 is good,
            // while 123 and 12a4 are bad.
            SecureString confirmPassword = ((PasswordBox)pins[2]).SecurePassword;


            // Validate new pin
            ShowNewPinGood = newPassword.Length >= MainViewModel.ClientConfiguration.MinLengthPin && newPassword.Length <= MainViewModel.ClientConfiguration.MaxLengthPin && StringUtils.SecureStringContainsOnly(newPassword, StringUtils.NumericalCharacters);

            // Each indicator has a good and a bad flag so the view can show either mark; the two
            // are always opposites.
            ShowNewPinBad = !ShowNewPinGood;

            // Validate confirm pin
            ShowConfirmPinGood = ShowNewPinGood && StringUtils.IsSecureStringEqual(newPassword, confirmPassword);

            // The confirmation is good only if the new PIN is good and matches it, so a
            // confirmation that matches an invalid PIN still shows as bad.
            ShowConfirmPinBad = !showConfirmPinGood;

            // Any non-empty PUK passes here, since only the token can tell whether it is correct;
            // the indicator flags are updated as a side effect each time this check runs.
            return showNewPinGood && showConfirmPinGood && pukPassword.Length > 0;
        }

        private void ExecuteUnblockPin2Command(object parameter)
        {
            try
            {
                isUnblockPin2Executing = true;
                Log.Debug("Executing unblock PIN2");
                object[] pins = (object[])parameter;
                SecureString pukPassword = ((PasswordBox)pins[0]).SecurePassword;
                // The new PIN2 from the second box is the value sent to the token; the
                // confirmation is not read again, because the can-execute check already compared
                // it.
                SecureString pin2Password = ((PasswordBox)pins[1]).SecurePassword;
                // With no active token, or an active token without a Token, nothing happens apart
                // from resetting the flag.
                var activeToken = MainViewModel.GetActiveToken(false);
                if (activeToken != null)
                {
                    var token = activeToken.Token;
                    if (token != null)
                    {
                        try
                        {
                            // A single call passes both the new PIN2 and the PUK; on failure, the
                            // Pkcs11Exception carries the return code handled below.
                            token.UnblockPIN(PinType.PIN2, pin2Password, pukPassword);
                            MainViewModel.DisplayNotification(AuthenticationClient.Properties.Resources.UnblockPin2_UnblockedTitle, AuthenticationClient.Properties.Resources.UnblockPin2_Pin2Unblocked, Common.Models.NotificationType.Success);
                            unblockPinComplete();

                        }
                        catch (Pkcs11Exception e)
                        {
                            // Only Pkcs11Exception is caught; other exceptions propagate once both
                            // finally blocks have run.
                            Log.Error("Error while unblocking PIN: {0}", e.Message, e);
                            if (e.RV == CKR.CKR_PIN_INCORRECT)
                                // The PUK code is wrong
                                ErrorMessage = AuthenticationClient.Properties.Resources.Unblock_WrongPuk;
                            else if (e.RV == CKR.CKR_PIN_INVALID)
                                // Neither PUK nor PIN2 are correct
                                GeneralErrorMessage = AuthenticationClient.Properties.Resources.Unblock_InvalidPukOrPin2;
                            else if (e.RV == CKR.CKR_PIN_LOCKED)
                            {
                                // PUK is blocked. Inform user.
                                ExecuteClearErrorsCommand();
                                // All field errors are cleared first so that the notification is
                                // the only report of the locked PUK.
                                MainViewModel.DisplayNotification(AuthenticationClient.Properties.Resources.Unblock_PukLocked_Title, AuthenticationClient.Properties.Resources.Unblock_PukLocked_Message, Common.Models.NotificationType.Information);
                            }
                            else if (e.RV == CKR.CKR_PIN_LEN_RANGE)
                                // The provided PUK or PIN codes are of incorrect size
                                ErrorMessage = AuthenticationClient.Properties.Resources.Unblock_PukBadLength;
                            else
                                ErrorMessage = AuthenticationClient.Properties.Resources.General_UnexpectedCardError;
                        }
                        finally
                        {
                            // Both SecureStrings are disposed whether or not the unblock
                            // succeeded.
                            if (pukPassword != null)
                                pukPassword.Dispose();
                            if (pin2Password != null)
                                pin2Password.Dispose();
                        }
                    }
                }
            }
            finally
            {
                // Reset in the outer finally, including when no active token was found or an
                // exception propagated.
                isUnblockPin2Executing = false;
            }
        }
    }
}
