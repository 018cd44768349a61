/*
 * A view model that unblocks the PIN1 and/or PIN2 of a token using PUK values from a card
 * management system (CMS), in one of two modes. In admin mode it gets the blocked token through
 * the messenger and decrypts an encrypted PUK payload with the active token. In self-service mode
 * the active token is itself the blocked token, and PUKs are fetched from the CMS service with an
 * unblock token. The constructor runs VerifyPinStatus, which decides which PINs need new values.
 * CanExecuteUnblockCommand validates the entered PINs and sets the indicator flags.
 * ExecuteUnblockCommand fetches PUKs, unblocks on a background task and reports the result through
 * notifications and CMS events.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Security;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Input;
using AuthenticationClient.Properties;
using AuthenticationClient.Services;
using AuthenticationClient.ViewModels.Commands;
using CardMgmt;
using CardMgmt.Models;
using CardMgmt.Models.Exceptions;
using CardMgmt.Models.Messages.Internal;
using CardMgmt.Processors;
using Common.Models;
using Common.Models.Messages.Internal;
using Common.Services;
using Common.Utils;
using CommunityToolkit.Mvvm.Messaging;
using Net.Pkcs11Interop.HighLevelAPI;
using Net.Pkcs11Interop.Common;
using NLog;
using Tokens;
using Tokens.Implementations;
using Tokens.Models;
using Tokens.Models.Messages.Internal;

namespace AuthenticationClient.ViewModels
{
    public class UnblockViewModel : AuthenticationBaseViewModel
    {
        private static readonly Logger Log = LogManager.GetCurrentClassLogger();

        private string newPin1ErrorMessage = null;
        private string newPin2ErrorMessage = null;
        private string generalErrorMessage = null;
        
        /// <summary>
        /// Good/Bad indicator flags for each PIN entry box, recomputed by every
        /// CanExecuteUnblockCommand call and shown by the view.
        /// </summary>
        private bool showNewPin1Good = false;
        private bool showNewPin1Bad = false;
        private bool showConfirmPin1Good = false;
        private bool showConfirmPin1Bad = false;
        private bool showNewPin2Good = false;
        private bool showNewPin2Bad = false;
        private bool showConfirmPin2Good = false;
        private bool showConfirmPin2Bad = false;
        /// <summary>
        /// Set once by VerifyPinStatus from the token's blocked state. They decide which PINs must
        /// be entered, which PUKs are requested and which success message is shown.
        /// </summary>
        private bool showUnblockPin1 = false;
        private bool showUnblockPin2 = false;

        /// <summary>
        /// Lazily filled by GetClientConfiguration; supplies the PIN length limits.
        /// </summary>
        private ClientConfiguration clientConfiguration = null;
        /// <summary>
        /// Exactly one of these two is set, depending on the constructor. FetchPuk picks the
        /// self-service path when unblockToken is non-null and the admin path when unblockRequest
        /// is non-null.
        /// </summary>
        private readonly PerformUnblockRequest unblockRequest = null;
        private readonly string unblockToken = null;
        /// <summary>
        /// Written on the background task and read by CanExecuteUnblockCommand on the calling
        /// thread; volatile keeps those reads current. While true, the command cannot execute.
        /// </summary>
        private volatile bool isUnblockExecuting = false;

        // Delegate methods
        protected readonly Action unblockStart;
        protected readonly Action unblockComplete;

        // Contains the active token (used for CMS communication)
        protected readonly IToken activeToken = null;

        // Contains the token that is about to be unblocked
        protected readonly IToken blockedToken = null;
        /// <summary>
        /// Only the admin constructor sets this; the success log falls back to an empty serial when
        /// it is null.
        /// </summary>
        protected Tokens.Models.TokenInfo blockedTokenInfo = null;

        public ICommand UnblockCommand { get; set; }
        public ICommand ClearErrorsCommand { get; set; }
        public ICommand ShowChangePinHelpCommand { get; set; }
        public ICommand ShowChangePin2HelpCommand { get; set; }
        
        /// <summary>
        /// Admin-mode constructor: the blocked token is looked up by the request's TokenId and may
        /// differ from the active token, which is used for decrypting the CMS payload.
        /// </summary>
        public UnblockViewModel(IToken activeToken, PerformUnblockRequest unblockRequest, Action unblockStart, Action unblockComplete)
        {
            UnblockCommand = new RelayCommand<object>((o) => { ExecuteUnblockCommand(o); }, (o) => CanExecuteUnblockCommand(o));
            ClearErrorsCommand = new RelayCommand<object>((o) => { ExecuteClearErrorsCommand(); }, (o) => { return true; });
            ShowChangePinHelpCommand = new RelayCommand<object>((o) => { ExecuteShowChangePinHelpCommand(); }, (o) => { return true; });
            ShowChangePin2HelpCommand = new RelayCommand<object>((o) => { ExecuteShowChangePin2HelpCommand(); }, (o) => { return true; });

            this.activeToken = activeToken;
            this.unblockRequest = unblockRequest;
            this.unblockStart = unblockStart;
            this.unblockComplete = unblockComplete;
            
            // Request information about the token to unblock
            blockedTokenInfo = WeakReferenceMessenger.Default.Send<GetTokenRequest>(new GetTokenRequest() { TokenId = unblockRequest.TokenId });
            // A null reply leaves blockedToken null, skips VerifyPinStatus and neither sends a CMS
            // event nor calls unblockComplete; only an error notification is shown.
            if (blockedTokenInfo != null)
            {
                Log.Debug("Received information about token to unblock ({0})", blockedTokenInfo.TokenSerialNumber);
                blockedToken = blockedTokenInfo.Token;

                VerifyPinStatus();
            }
            else
            {
                Log.Error("Invalid token ID in unblock request. Does not match an connected token");
                WeakReferenceMessenger.Default.Send(new DisplayNotificationRequest()
                {
                    Message = new NotificationMessage() { Title = Resources.General_ErrorOccurred, Message = Resources.Unblock_Error, Type = Common.Models.NotificationType.Error }
                });
            }
        }

        /// <summary>
        /// Self-service constructor: no unblock request is kept, so FetchPuk uses unblockToken to
        /// ask the CMS service for the PUKs.
        /// </summary>
        public UnblockViewModel(IToken activeToken, string unblockToken, Action unblockStart, Action unblockComplete)
        {
            UnblockCommand = new RelayCommand<object>((o) => { ExecuteUnblockCommand(o); }, (o) => CanExecuteUnblockCommand(o));
            ClearErrorsCommand = new RelayCommand<object>((o) => { ExecuteClearErrorsCommand(); }, (o) => { return true; });
            ShowChangePinHelpCommand = new RelayCommand<object>((o) => { ExecuteShowChangePinHelpCommand(); }, (o) => { return true; });
            ShowChangePin2HelpCommand = new RelayCommand<object>((o) => { ExecuteShowChangePin2HelpCommand(); }, (o) => { return true; });

            this.unblockToken = unblockToken;
            this.activeToken = activeToken;
            this.unblockStart = unblockStart;
            this.unblockComplete = unblockComplete;
            // In self-service mode the token being unblocked and the token used for CMS
            // communication are the same object.
            blockedToken = activeToken;

            VerifyPinStatus();
        }
        
        /// <summary>
        /// Caches the messenger's reply; a null reply is not cached, so the next call asks again.
        /// </summary>
        private ClientConfiguration GetClientConfiguration()
        {
            // Note, the getter requests the client configuration only once
            if (clientConfiguration == null)
            {
                clientConfiguration = WeakReferenceMessenger.Default.Send(new GetClientConfigurationRequest());
            }
            return clientConfiguration;
        }

        public string GeneralErrorMessage
        {
            get { return generalErrorMessage; }
            set { generalErrorMessage = value; NotifyPropertyChanged("GeneralErrorMessage"); }
        }

        public bool ShowUnblockPin1
        {
            get { return showUnblockPin1; }
            set { showUnblockPin1 = value; NotifyPropertyChanged("ShowUnblockPin1"); }
        }

        public string NewPin1ErrorMessage
        {
            get { return newPin1ErrorMessage; }
            set { newPin1ErrorMessage = value; NotifyPropertyChanged("NewPin1ErrorMessage"); }
        }

        public bool ShowNewPin1Good
        {
            get { return showNewPin1Good; }
            set { showNewPin1Good = value; NotifyPropertyChanged("ShowNewPin1Good"); }
        }

        public bool ShowNewPin1Bad
        {
            get { return showNewPin1Bad; }
            set { showNewPin1Bad = value; NotifyPropertyChanged("ShowNewPin1Bad"); }
        }

        public bool ShowConfirmPin1Good
        {
            get { return showConfirmPin1Good; }
            set { showConfirmPin1Good = value; NotifyPropertyChanged("ShowConfirmPin1Good"); }
        }

        public bool ShowConfirmPin1Bad
        {
            get { return showConfirmPin1Bad; }
            set { showConfirmPin1Bad = value; NotifyPropertyChanged("ShowConfirmPin1Bad"); }
        }

        public bool ShowUnblockPin2
        {
            get { return showUnblockPin2; }
            set { showUnblockPin2 = value; NotifyPropertyChanged("ShowUnblockPin2"); }
        }

        public string NewPin2ErrorMessage
        {
            get { return newPin2ErrorMessage; }
            set { newPin2ErrorMessage = value; NotifyPropertyChanged("NewPin2ErrorMessage"); }
        }

        public bool ShowNewPin2Good
        {
            get { return showNewPin2Good; }
            set { showNewPin2Good = value; NotifyPropertyChanged("ShowNewPin2Good"); }
        }

        public bool ShowNewPin2Bad
        {
            get { return showNewPin2Bad; }
            set { showNewPin2Bad = value; NotifyPropertyChanged("ShowNewPin2Bad"); }
        }

        public bool ShowConfirmPin2Good
        {
            get { return showConfirmPin2Good; }
            set { showConfirmPin2Good = value; NotifyPropertyChanged("ShowConfirmPin2Good"); }
        }

        public bool ShowConfirmPin2Bad
        {
            get { return showConfirmPin2Bad; }
            set { showConfirmPin2Bad = value; NotifyPropertyChanged("ShowConfirmPin2Bad"); }
        }

        /// <summary>
        /// Called from both constructors, so unblockStart/unblockComplete callbacks may run before
        /// the constructor returns. It sets ShowUnblockPin1/ShowUnblockPin2, or ends the operation
        /// right away when nothing needs unblocking or there is no token.
        /// </summary>
        private void VerifyPinStatus()
        {
            Log.Debug("Verifying PIN status prior to unblock operation");
            if (blockedToken != null)
            {
                // Get active PIN for the blocked card
                ShowUnblockPin1 = blockedToken.IsPinBlocked(PinType.PIN1);
                if (ShowUnblockPin1)
                {
                    Log.Debug("PIN1 flagged for unblock.");
                }
                ShowUnblockPin2 = blockedToken.IsPinBlocked(PinType.PIN2);
                if (ShowUnblockPin2)
                {
                    Log.Debug("PIN2 flagged for unblock.");
                }

                // Nothing is blocked: the operation counts as a success, the CMS is sent
                // CardUnblockedEvent with the current token info, and the caller is told the
                // operation is finished.
                if (!ShowUnblockPin1 && !ShowUnblockPin2)
                {
                    Log.Debug("Unblock not needed since no PIN is blocked.");

                    WeakReferenceMessenger.Default.Send(new DisplayNotificationRequest()
                    {
                        Message = new NotificationMessage() { Title = Resources.Unblock_UnblockedTitle, Message = Resources.Unblock_AlreadyUnblocked, Type = Common.Models.NotificationType.Information }
                    });
                    var tokenInfo = MessageProcessor.GetTokenInfo(blockedToken);
                    CardMgmtManager.Instance.SendEvent(CardMgmt.Models.MessageNameType.CardUnblockedEvent, tokenInfo);
                    unblockComplete();
                }
            }
            else
            {
                // Reached when blockedToken is null, for example when the token info returned in
                // admin mode carries no token. The result is reported to the CMS as
                // CardUnblockFailedEvent.
                Log.Error("Unable to get active token prior to unblock operation");
                WeakReferenceMessenger.Default.Send(new DisplayNotificationRequest()
                {
                    Message = new NotificationMessage() { Title = Resources.General_ErrorOccurred, Message = Resources.Unblock_Error, Type = Common.Models.NotificationType.Error }
                });
                CardMgmtManager.Instance.SendEvent(CardMgmt.Models.MessageNameType.CardUnblockFailedEvent, new ErrorInfo() { Name = ErrorNameType.CardUnblockFailed, Message = "Unable to get active token prior to unblock operation" });
                unblockComplete();
            }
        }

        /// <summary>
        /// Resets the three error texts to empty strings, not null.
        /// </summary>
        private void ExecuteClearErrorsCommand()
        {
            NewPin1ErrorMessage = "";
            NewPin2ErrorMessage = "";
            GeneralErrorMessage = "";
        }

        /// <summary>
        /// Chooses the help text by the configured limits: with minimum and maximum both 6, the
        /// single-length text is formatted with 6; with 4 and 8, the range text is formatted with 4
        /// and 8.
        /// </summary>
        private void ExecuteShowChangePinHelpCommand()
        {
            if (GetClientConfiguration().MinLengthPin == GetClientConfiguration().MaxLengthPin)
            {
                WeakReferenceMessenger.Default.Send(new DisplayNotificationRequest()
                {
                    Message = new NotificationMessage() { Title = Resources.General_Pin1, Message = String.Format(Resources.ChangePin_HelpMinLength, GetClientConfiguration().MinLengthPin), Type = Common.Models.NotificationType.Information }
                });
            }
            else
            {
                WeakReferenceMessenger.Default.Send(new DisplayNotificationRequest()
                {
                    Message = new NotificationMessage() { Title = Resources.General_Pin1, Message = String.Format(Resources.ChangePin_HelpMinAndMaxLength, GetClientConfiguration().MinLengthPin, GetClientConfiguration().MaxLengthPin), Type = Common.Models.NotificationType.Information }
                });
            }
        }

        /// <summary>
        /// Same as the PIN1 help but with PIN2 texts; both PINs share the MinLengthPin/MaxLengthPin
        /// limits.
        /// </summary>
        private void ExecuteShowChangePin2HelpCommand()
        {
            if (GetClientConfiguration().MinLengthPin == GetClientConfiguration().MaxLengthPin)
            {
                WeakReferenceMessenger.Default.Send(new DisplayNotificationRequest()
                {
                    Message = new NotificationMessage() { Title = Resources.General_Pin2, Message = String.Format(Resources.ChangePin2_HelpMinLength, GetClientConfiguration().MinLengthPin), Type = Common.Models.NotificationType.Information }
                });
            }
            else
            {
                WeakReferenceMessenger.Default.Send(new DisplayNotificationRequest()
                {
                    Message = new NotificationMessage() { Title = Resources.General_Pin2, Message = String.Format(Resources.ChangePin2_HelpMinAndMaxLength, GetClientConfiguration().MinLengthPin, GetClientConfiguration().MaxLengthPin), Type = Common.Models.NotificationType.Information }
                });
            }
        }

        /// <summary>
        /// Acts as both the enable check and the live validator. Each call recomputes all eight
        /// Good/Bad flags from the four password boxes, so the indicators update whenever the
        /// command manager re-queries.
        /// </summary>
        protected bool CanExecuteUnblockCommand(object parameter)
        {
            if (isUnblockExecuting)
            {
                Log.Debug("Unblock already executing");
                return false;
            }

            // The parameter must be an object array of four PasswordBoxes in the order new PIN1,
            // confirm PIN1, new PIN2, confirm PIN2; any other shape throws on the cast.
            object[] param = (object[])parameter;
            SecureString newPin1 = ((PasswordBox)param[0]).SecurePassword;
            SecureString confirmPin1 = ((PasswordBox)param[1]).SecurePassword;
            SecureString newPin2 = ((PasswordBox)param[2]).SecurePassword;
            SecureString confirmPin2 = ((PasswordBox)param[3]).SecurePassword;

            // A new PIN is good when its length is within the configured limits and it contains
            // only the characters in NumericalCharacters. For example, with limits 6 and 8,
            // "12345" fails on length and "1234a6" fails on the character check.
            ShowNewPin1Good = (newPin1.Length >= GetClientConfiguration().MinLengthPin) &&
                (newPin1.Length <= GetClientConfiguration().MaxLengthPin) &&
                StringUtils.SecureStringContainsOnly(newPin1, StringUtils.NumericalCharacters);

            ShowNewPin1Bad = !ShowNewPin1Good;
            // A confirmation is only good when the new PIN itself is good and both secure strings
            // are equal. A matching confirmation of an invalid PIN still shows as bad.
            ShowConfirmPin1Good = ShowNewPin1Good && StringUtils.IsSecureStringEqual(newPin1, confirmPin1);
            ShowConfirmPin1Bad = !showConfirmPin1Good;

            ShowNewPin2Good = (newPin2.Length >= GetClientConfiguration().MinLengthPin) &&
                (newPin2.Length <= GetClientConfiguration().MaxLengthPin) &&
                StringUtils.SecureStringContainsOnly(newPin2, StringUtils.NumericalCharacters);
            ShowNewPin2Bad = !ShowNewPin2Good;
            ShowConfirmPin2Good = ShowNewPin2Good && StringUtils.IsSecureStringEqual(newPin2, confirmPin2);
            ShowConfirmPin2Bad = !showConfirmPin2Good;

            // Only the PINs flagged for unblock must be valid. When only PIN2 is blocked, invalid
            // PIN1 boxes are marked bad but do not block the command.
            if (showUnblockPin1 && showUnblockPin2)
            {
                return showNewPin1Good && showConfirmPin1Good && showNewPin2Good && showConfirmPin2Good;
            }
            else if (showUnblockPin1)
            {
                return showNewPin1Good && showConfirmPin1Good;
            }
            else if (showUnblockPin2)
            {
                return showNewPin2Good && showConfirmPin2Good;
            }

            // With neither PIN flagged the command stays disabled; VerifyPinStatus has already
            // completed the operation in that case.
            return false;
        }

        /// <summary>
        /// Takes the same four-PasswordBox parameter as CanExecuteUnblockCommand. Sets the busy
        /// flag, calls unblockStart, then does all token and CMS work on a thread-pool task, so
        /// unblockComplete is called from that task rather than the caller's thread.
        /// </summary>
        private void ExecuteUnblockCommand(object parameter)
        {
            try
            {
                isUnblockExecuting = true;
                Log.Debug("Executing unblock");
                if (unblockStart != null)
                {
                    unblockStart();
                }

                // All failures inside the task are caught there and reported as notifications plus
                // CardUnblockFailedEvent. The finally block clears the busy flag and calls
                // unblockComplete on every path out of the task.
                System.Threading.Tasks.Task.Run(() =>
                {
                    Dictionary<PinType, SecureString> pinValues = new Dictionary<PinType, SecureString>();
                    object[] param = (object[])parameter;

                    try
                    {
                        // Both new PIN values are taken even if only one PIN is blocked. Index 0
                        // and 2 are the new-PIN boxes; the confirmation boxes were only checked in
                        // CanExecuteUnblockCommand.
                        pinValues[PinType.PIN1] = ((PasswordBox)param[0]).SecurePassword;
                        pinValues[PinType.PIN2] = ((PasswordBox)param[2]).SecurePassword;

                        // With no blocked token, nothing is fetched and neither a notification nor
                        // a CMS event is sent, but the finally block still ends the operation.
                        if (blockedToken != null)
                        {
                            // One PUK entry is requested per flagged PIN, so the request has one
                            // or two entries.
                            List<FetchPukEntry> pukEntries = new List<FetchPukEntry>();
                            if (ShowUnblockPin1)
                            {
                                pukEntries.Add(new FetchPukEntry() { PinType = PinType.PIN1, Type = UnblockType.Puk });
                            }

                            if (ShowUnblockPin2)
                            {
                                pukEntries.Add(new FetchPukEntry() { PinType = PinType.PIN2, Type = UnblockType.Puk });
                            }

                            // Fetch the PUK values for the blocked token
                            PukInfo pukInfo = FetchPuk(new FetchPukInfo()
                            {
                                TokenId = blockedToken.GetSerialNumber(),
                                FetchPukEntries = pukEntries
                            });

                            if (pukInfo != null)
                            {
                                // The serial check runs before any UnblockPIN call, so a
                                // mismatched reply changes no PIN on the card.
                                if (pukInfo.TokenId != blockedToken.GetSerialNumber())
                                {
                                    throw new CardMgmtServiceException(String.Format("Token ID received from card management system ({0}) does not match expected token ID ({1})", pukInfo.TokenId, blockedToken.GetSerialNumber()));
                                }

                                // Perform unblock
                                foreach (PukEntry entry in pukInfo.PukEntries)
                                {
                                    // Entries are processed in the order the CMS returns them. If
                                    // a later entry fails, PINs unblocked by earlier entries stay
                                    // unblocked while the whole operation is reported as failed.
                                    if (entry.Type != UnblockType.Puk)
                                    {
                                        throw new CardMgmtServiceException(String.Format("Unsupported unblock type ({0}) received from card management system. Only PUK is supported", entry.Type));
                                    }

                                    Log.Debug("Unblocking PIN: {0}", entry.PinType);
                                    // The new PIN is looked up by the entry's PinType. Only PIN1
                                    // and PIN2 keys exist, so any other type throws and ends in
                                    // the failure path. The PUK arrives as plain text and is
                                    // converted to a SecureString for the call.
                                    blockedToken.UnblockPIN(entry.PinType, pinValues[entry.PinType], StringUtils.ToSecureString(entry.Value));
                                }

                                // The success message follows the flags set by VerifyPinStatus,
                                // not the entries actually returned by the CMS.
                                if (showUnblockPin1 && showUnblockPin2)
                                {
                                    WeakReferenceMessenger.Default.Send(new DisplayNotificationRequest()
                                    {
                                        Message = new NotificationMessage() { Title = Resources.Unblock_UnblockedTitle, Message = Resources.Unblock_Pin1AndPin2Unblocked, Type = Common.Models.NotificationType.Information }
                                    });
                                }
                                else if (showUnblockPin1)
                                {
                                    WeakReferenceMessenger.Default.Send(new DisplayNotificationRequest()
                                    {
                                        Message = new NotificationMessage() { Title = Resources.Unblock_UnblockedTitle, Message = Resources.UnblockPin_Pin1Unblocked, Type = Common.Models.NotificationType.Information }
                                    });
                                }
                                else if (showUnblockPin2)
                                {
                                    WeakReferenceMessenger.Default.Send(new DisplayNotificationRequest()
                                    {
                                        Message = new NotificationMessage() { Title = Resources.Unblock_UnblockedTitle, Message = Resources.UnblockPin2_Pin2Unblocked, Type = Common.Models.NotificationType.Information }
                                    });
                                }

                                // The CMS is sent freshly read token info after the unblock, so it
                                // reflects the token's new state.
                                Log.Info("Card unblocked successfully: " + (blockedTokenInfo != null ? blockedTokenInfo.TokenSerialNumber : String.Empty));
                                var tokenInfo = MessageProcessor.GetTokenInfo(blockedToken);
                                CardMgmtManager.Instance.SendEvent(CardMgmt.Models.MessageNameType.CardUnblockedEvent, tokenInfo);
                            }
                            else
                            {
                                throw new CardMgmtServiceException("Failed to decrypt PUK from CMS service. Unblock not possible.");
                            }
                        }
                    }
                    catch (Exception ex)
                    {
                        // Every exception from PUK fetching, decryption, the serial or type
                        // checks, or the token calls ends here with one generic user message. The
                        // exception text goes only into the event's DetailedMessage.
                        Log.Error("Error while unblocking card: {0}", ex.Message, ex);
                        WeakReferenceMessenger.Default.Send(new DisplayNotificationRequest()
                        {
                            Message = new NotificationMessage() { Title = Resources.General_ErrorOccurred, Message = Resources.Unblock_Error, Type = Common.Models.NotificationType.Error }
                        });

                        CardMgmtManager.Instance.SendEvent(CardMgmt.Models.MessageNameType.CardUnblockFailedEvent, new ErrorInfo() { Name = ErrorNameType.CardUnblockFailed, Message = "Error occurred while unblocking card", DetailedMessage = ex.Message});
                    }
                    finally
                    {
                        // The new-PIN secure strings are disposed whether the unblock succeeded or
                        // failed; the ContainsKey checks cover an exception thrown before both
                        // were stored.
                        if (pinValues.ContainsKey(PinType.PIN1))
                        {
                            pinValues[PinType.PIN1].Dispose();
                        }

                        if (pinValues.ContainsKey(PinType.PIN2))
                        {
                            pinValues[PinType.PIN2].Dispose();
                        }

                        // The flag is cleared before unblockComplete is called, so a re-query
                        // triggered by that callback can enable the command again.
                        isUnblockExecuting = false;
                        unblockComplete();
                    }
                });
            }
            catch
            {
                // Only covers failures before the task is scheduled, such as an exception from
                // unblockStart. The flag is reset so the command is not left disabled, and the
                // exception is rethrown.
                isUnblockExecuting = false;
                throw;
            }
        }

        /// <summary>
        /// Returns the PUK values for the requested entries. In self-service mode a null reply
        /// throws here. In admin mode it returns null when the CMS payload cannot be prepared for
        /// decryption, and the caller turns that into a failure.
        /// </summary>
        private PukInfo FetchPuk(FetchPukInfo pukRequest)
        {
            PukInfo pukInfo = null;
            // Self-service: the unblock token authorises the request at the CMS service in place
            // of an admin connection.
            if (unblockToken != null)
            {
                Log.Debug("Performing self-service PUK unblock using unblock token");

                // Fetch PUK for token at CMS
                pukInfo = ServiceManager.CardMgmtService.Unblock(pukRequest, unblockToken);

                if (pukInfo == null)
                {
                    throw new CardMgmtServiceException("Could not fetch PUK from card management service");
                }
            }
            else if (unblockRequest != null)
            {
                // Admin mode: the PUKs come with the unblock request as CMS enveloped data
                // addressed to the active token's key, not from a new service call.
                Log.Debug("Performing admin-mode PUK unblock through CMS connection");

                // Get the certificate of the CMS connection, used to decrypt with the active token
                X509Certificate2 cmsCertificate = CardMgmtManager.Instance.GetConnectionInfo().Certificate;
                
                // The encrypted payload is split into encrypted content, the encrypted
                // content-encryption key and the content encryption parameters. Only the key needs
                // the token, and the content is decrypted afterwards in software.
                Log.Debug("Decrypting PUK info CMS: {0}", Base64Utils.Base64Encode(unblockRequest.EncryptedPukInfoCms));

                // Decrypt PUKInfo 
                if (CmsUtils.PrepareDelayDecryptCmsData(unblockRequest.EncryptedPukInfoCms, out byte[] encryptedData, out byte[] encryptedContentEncryptionKey, out byte[] encryptionParameters))
                {
                    // The mechanism is created from the PIN1 slot's factories and disposed after
                    // use. CKM_RSA_PKCS is RSA with PKCS#1 v1.5 padding, as used for the key
                    // transport in the CMS data.
                    using (IMechanism mechanism = activeToken.GetTokenSlots()[PinType.PIN1].Factories.MechanismFactory.Create(CKM.CKM_RSA_PKCS))
                    {
                        // The active token decrypts with its PIN1 key, so the active token, not
                        // the blocked one, must be able to use that key here.
                        byte[] decryptedContentEncryptionKey = activeToken.Decrypt(PinType.PIN1, cmsCertificate, encryptedContentEncryptionKey, mechanism);

                        // The decrypted content is parsed as UTF-8 JSON into a CMS message whose
                        // body is the PukInfo, carrying the token ID and one entry per PIN.
                        byte[] decryptedMessage = CmsUtils.GetCmsDataContent(
                            CmsUtils.PerformDelayDecryptCmsData(encryptedData, decryptedContentEncryptionKey, encryptionParameters)
                        );

                        // Decode PUKInfo
                        pukInfo = Newtonsoft.Json.JsonConvert.DeserializeObject<CardMgmt.Models.Message>(Encoding.UTF8.GetString(decryptedMessage)).GetBody<PukInfo>();
                    }
                }
            }

            // May be null only on the admin path; the self-service path either returns a value or
            // throws.
            return pukInfo;
        }
    }
}
