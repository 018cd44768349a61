/*
 * Backs a screen that unblocks PIN1 on a token: it checks a PUK and a new PIN (typed twice) from
 * three password boxes, then asks the active token to unblock PIN1 with them.
 * CanExecuteUnblockPinCommand decides whether the command is allowed, and it also sets the four
 * good/bad indicator properties as a side effect each time it is queried. ExecuteUnblockPinCommand
 * turns PKCS#11 return values into field messages or a notification, and it calls the completion
 * callback only on success. The isUnblockPinExecuting flag ties the two together by refusing the
 * command while an unblock call is running.
 */
using System;
using System.Security;
using System.Security.Policy;
using System.Windows.Controls;
using System.Windows.Input;
using AuthenticationClient.ViewModels.Commands;
using Common.Models;
using Common.Utils;
using NLog;
using Net.Pkcs11Interop.Common;
namespace AuthenticationClient.ViewModels
{
    public class UnblockPinViewModel : AuthenticationBaseViewModel
    {
        private string errorMessage;
        private string newPinErrorMessage;
        private string generalErrorMessage;
        private string unblockReadmeDisplayText;
        private string unblockReadmeUrl;
        /// <summary>
        /// Invoked only after UnblockPIN returns without throwing; no error path calls it.
        /// </summary>
        private readonly Action unblockPinComplete;
        private static readonly Logger Log = LogManager.GetCurrentClassLogger();
        public MainViewModel MainViewModel { get; private set; }
        private bool showNewPinGood;
        private bool showNewPinBad;
        private bool showConfirmPinGood;
        private bool showConfirmPinBad;
        /// <summary>
        /// True for the whole run of ExecuteUnblockPinCommand and read by
        /// CanExecuteUnblockPinCommand; volatile so a read sees the latest write from any thread.
        /// </summary>
        private volatile bool isUnblockPinExecuting;

        public ICommand UnblockPinCommand { get; set; }
        public ICommand ClearErrorsCommand { get; set; }
        public UnblockPinViewModel(MainViewModel mainViewModel, Action unblockPinComplete)
        {
            MainViewModel = mainViewModel;
            // The command parameter must be an object array whose first three items are
            // PasswordBox controls in the order PUK, new PIN, confirm PIN; both delegates cast it
            // that way.
            UnblockPinCommand = new RelayCommand<object>((o) => { ExecuteUnblockPinCommand(o); }, (o) => CanExecuteUnblockPinCommand(o));
            // Always executable, so messages can be cleared at any time.
            ClearErrorsCommand = new RelayCommand<object>((o) => { ExecuteClearErrorsCommand(); }, (o) => true);
            this.unblockPinComplete = unblockPinComplete;
        }
        public string ErrorMessage
        {
            get { return this.errorMessage; }
            set { this.errorMessage = value; NotifyPropertyChanged("ErrorMessage"); }
        }
        public string GeneralErrorMessage
        {
            get { return this.generalErrorMessage; }
            set { this.generalErrorMessage = value; NotifyPropertyChanged("GeneralErrorMessage"); }
        }
        public string NewPinErrorMessage
        {
            get { return this.newPinErrorMessage; }
            set { this.newPinErrorMessage = value; NotifyPropertyChanged("NewPinErrorMessage"); }
        }
        public string UnblockReadmeUrl
        {
            get { return this.unblockReadmeUrl; }
            set { this.unblockReadmeUrl = value; NotifyPropertyChanged("UnblockReadmeUrl"); }
        }
        public string UnblockReadmeDisplayText
        {
            get { return this.unblockReadmeDisplayText; }
            set { this.unblockReadmeDisplayText = value; NotifyPropertyChanged("UnblockReadmeDisplayText"); }
        }
        public bool ShowNewPinGood
        {
            get { return this.showNewPinGood; }
            set { this.showNewPinGood = value; NotifyPropertyChanged("ShowNewPinGood"); }
        }
        public bool ShowNewPinBad
        {
            get { return this.showNewPinBad; }
            set { this.showNewPinBad = value; NotifyPropertyChanged("ShowNewPinBad"); }
        }
        public bool ShowConfirmPinGood
        {
            get { return this.showConfirmPinGood; }
            set { this.showConfirmPinGood = value; NotifyPropertyChanged("ShowConfirmPinGood"); }
        }
        public bool ShowConfirmPinBad
        {
            get { return this.showConfirmPinBad; }
            set { this.showConfirmPinBad = value; NotifyPropertyChanged("ShowConfirmPinBad"); }
        }
        /// <summary>
        /// Also called when the PUK is locked, so old field messages are not left showing next to
        /// that notification.
        /// </summary>
        private void ExecuteClearErrorsCommand()
        {
            ErrorMessage = "";
            NewPinErrorMessage = "";
            GeneralErrorMessage = "";
        }
        /// <summary>
        /// Example: if the configured range is 4 to 8 and the new PIN is "12a4", the digits-only
        /// check fails. ShowNewPinBad becomes true, and ShowConfirmPinBad also becomes true even
        /// when the confirmation matches, because a good confirmation needs a good new PIN.
        /// </summary>
        private bool CanExecuteUnblockPinCommand(object parameter)
        {
            // Returns early without touching the indicators, so they keep their last values while
            // an unblock runs.
            if (isUnblockPinExecuting)
            {
                Log.Debug("Unblock PIN already executing");
                return false;
            }

            // A parameter that is not an array of at least three PasswordBox items makes these
            // casts or indexes throw.
            var pwBoxes = (object[])parameter;
            var pukSecurePassword = ((PasswordBox)pwBoxes[0]).SecurePassword;
            var newPinSecurePassword = ((PasswordBox)pwBoxes[1]).SecurePassword;
            var confirmNewPinSecurePassword = ((PasswordBox)pwBoxes[2]).SecurePassword;
            // Both length bounds are inclusive and count the characters of the SecureString.
            ShowNewPinGood = newPinSecurePassword.Length >= MainViewModel.ClientConfiguration.MinLengthPin &&
                                 newPinSecurePassword.Length <= MainViewModel.ClientConfiguration.MaxLengthPin &&
                                 StringUtils.SecureStringContainsOnly(newPinSecurePassword, StringUtils.NumericalCharacters);
            ShowNewPinBad = !ShowNewPinGood;
            ShowConfirmPinGood = ShowNewPinGood && StringUtils.IsSecureStringEqual(newPinSecurePassword, confirmNewPinSecurePassword);
            ShowConfirmPinBad = !ShowConfirmPinGood;
            // The PUK is checked only for being non-empty; its length and contents are left for
            // the token to reject.
            if (ShowNewPinGood && ShowConfirmPinGood && pukSecurePassword.Length > 0)
            {
                return true;
            }
            return false;
        }

        private void ExecuteUnblockPinCommand(object parameter)
        {
            try
            {
                isUnblockPinExecuting = true;
                Log.Debug("Executing unblock PIN");
                var pwBoxes = (object[])parameter;
                var pukSecurePassword = ((PasswordBox)pwBoxes[0]).SecurePassword;
                var newPinSecurePassword = ((PasswordBox)pwBoxes[1]).SecurePassword;
                // With no active token, nothing else happens: no message, no callback, only the
                // flag reset in the outer finally.
                var token = MainViewModel.GetActiveToken(false)?.Token;
                {
                    if (token != null)
                    {
                        try
                        {
                            // The new PIN is passed before the PUK.
                            token.UnblockPIN(Tokens.Models.PinType.PIN1, newPinSecurePassword, pukSecurePassword);
                            MainViewModel.DisplayNotification(Properties.Resources.UnblockPin_UnblockedTitle, Properties.Resources.UnblockPin_Pin1Unblocked, NotificationType.Information, false);
                            unblockPinComplete.Invoke();
                            // Returning here still runs both finally blocks, so the secure strings
                            // are disposed and the flag is cleared.
                            return;
                        }
                        catch (Net.Pkcs11Interop.Common.Pkcs11Exception exception)
                        {
                            Log.Error("Error while unblocking PIN: {0}", exception.Message, exception);
                            switch (exception.RV)
                            {
                                case Net.Pkcs11Interop.Common.CKR.CKR_PIN_INCORRECT:
                                    {
                                        // Uses the token's SO-PIN final-try flag to choose the
                                        // wording, so the user is told when only one PUK attempt
                                        // remains.
                                        if (token.GetTokenFlags(Tokens.Models.PinType.PIN1).SoPinFinalTry)
                                        {
                                            ErrorMessage = Properties.Resources.Unblock_WrongPukFinalTry;
                                        }
                                        else
                                        {
                                            ErrorMessage = Properties.Resources.Unblock_WrongPuk;
                                        }
                                        break;
                                    }

                                case Net.Pkcs11Interop.Common.CKR.CKR_PIN_INVALID:
                                    {
                                        // The card did not say which value was malformed, so the
                                        // message goes to the general slot rather than a field.
                                        GeneralErrorMessage = Properties.Resources.Unblock_InvalidPukOrPin1;
                                        break;
                                    }
                                case Net.Pkcs11Interop.Common.CKR.CKR_PIN_LOCKED:
                                    {
                                        // The PUK can no longer be used, so field messages are
                                        // cleared and a notification is shown instead.
                                        ExecuteClearErrorsCommand();
                                        MainViewModel.DisplayNotification(Properties.Resources.Unblock_PukLocked_Title, Properties.Resources.Unblock_PukLocked_Message, NotificationType.Information, false);
                                        break;
                                    }
                                case Net.Pkcs11Interop.Common.CKR.CKR_PIN_LEN_RANGE:
                                    {
                                        ErrorMessage = Properties.Resources.Unblock_PukBadLength;
                                        break;
                                    }
                                // Any other return value gets a generic card error in the PUK
                                // field.
                                default:
                                    {
                                        ErrorMessage = Properties.Resources.General_UnexpectedCardError;
                                        break;
                                    }
                            }
                            // Errors leave the dialog open and do not call the completion
                            // callback.
                            return;
                        }
                        finally
                        {
                            // Runs on success and on the handled error paths, so the PUK and
                            // new-PIN secure strings are released once a token call has been
                            // tried.
                            if (pukSecurePassword != null)
                                pukSecurePassword.Dispose();
                            if (newPinSecurePassword != null)
                                newPinSecurePassword.Dispose();
                        }
                    }
                }
            }
            finally
            {
                // In the outer finally so the command becomes available again even if an exception
                // other than Pkcs11Exception escapes.
                isUnblockPinExecuting = false;
            }
        }
    }
}
