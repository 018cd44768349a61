/*
 * Activates a user's token by decrypting an unblock envelope from the card management service with
 * the active token, then using each PUK inside it to unblock the user's token and set the new PIN.
 * The constructor fetches the target token's details through the messenger. The command's
 * can-execute check validates the two PIN boxes and drives the good/bad indicator properties.
 * Execution runs on a background task, and the isActivateExecuting flag blocks re-entry until that
 * task's finally block clears it. After unblocking, a probing Start call on the authentication
 * service finds unregistered credentials, which are registered after logging in with the new PIN.
 * Every outcome is reported both as a user notification and as a card management event.
 */
using AuthenticationClient.Services;
using AuthenticationClient.Utils;
using AuthenticationClient.ViewModels.Commands;
using CardMgmt;
using CardMgmt.Models.Exceptions;
using CardMgmt.Models.Messages.Internal;
using CardMgmt.Processors;
using Common.Models;
using Common.Models.Exceptions;
using Common.Models.Messages.Internal;
using Common.Utils;
using CommunityToolkit.Mvvm.Messaging;
using Net.Pkcs11Interop.Common;
using Net.Pkcs11Interop.HighLevelAPI;
using Newtonsoft.Json;
using NLog;
using System;
using System.Collections.Generic;
using System.Security;
using System.Security.Cryptography.X509Certificates;
using System.Windows.Controls;
using System.Windows.Input;
using System.Text;
using System.Threading.Tasks;
using Tokens.Implementations;
using Tokens.Models;
using Tokens.Models.Messages.Internal;
using CardMgmt.Models;
using Tokens.Models.Exceptions;

namespace AuthenticationClient.ViewModels
{
    /// <summary>
    /// View model for the activation screen; it uses the inherited Login helper to open a token
    /// session before registering certificates.
    /// </summary>
    public class ActivateViewModel : AuthenticationBaseViewModel
    {
        // Log handler
        private static readonly Logger Log = LogManager.GetCurrentClassLogger();

        private string newPin1ErrorMessage;
        private string generalErrorMessage;
        /// <summary>
        /// Paired good/bad flags drive the validation indicators and are always set as opposites by
        /// CanExecuteActivateCommand.
        /// </summary>
        private bool showNewPin1Good;
        private bool showNewPin1Bad;
        private bool showConfirmPin1Good;
        private bool showConfirmPin1Bad;
        private bool showUnblockPin1;
        private string userName;
        /// <summary>
        /// Cached configuration, filled lazily by GetClientConfiguration on first use.
        /// </summary>
        private ClientConfiguration clientConfiguration;

        /// <summary>
        /// Volatile because it is set on the calling thread, cleared from the background task's
        /// finally block, and read by CanExecuteActivateCommand.
        /// </summary>
        private volatile bool isActivateExecuting;

        /// <summary>
        /// Optional callbacks; either may be null. The start callback runs on the calling thread
        /// before the task is queued, and the complete callback runs on the background thread.
        /// </summary>
        protected readonly Action activateStart;
        protected readonly Action activateComplete;
        /// <summary>
        /// Token whose PIN1 slot decrypts the envelope key; it is separate from userToken, which is
        /// the token being unblocked.
        /// </summary>
        protected readonly IToken activeToken;
        protected readonly IToken userToken;
        /// <summary>
        /// Supplies the serial number, display name and a credential ID map keyed by base64url
        /// strings, all used during activation.
        /// </summary>
        protected Tokens.Models.TokenInfo userTokenInfo;

        /// <summary>
        /// Carries the TokenId used for lookup and the encrypted CMS PUK envelope.
        /// </summary>
        private readonly PerformActivateTokenRequest activateRequest;

        public ICommand ShowActivateHelpCommand { get; set; }
        public ICommand ActivateCommand { get; set; }
        public ICommand ClearErrorsCommand { get; set; }

        public ActivateViewModel(IToken activeToken, PerformActivateTokenRequest activateRequest, Action activateStart, Action activateComplete) : base()
        {
            this.ActivateCommand = new RelayCommand<object>((object o) => { ExecuteActivateCommand(o); }, (object o) => { return CanExecuteActivateCommand(o); });
            this.ShowActivateHelpCommand = new RelayCommand<object>((object o) => { this.ExecuteShowActivateHelpCommand(); }, (object o) => { return true; });

            this.activateStart = activateStart;
            this.activateComplete = activateComplete;

            this.activateRequest = activateRequest;
            this.activeToken = activeToken;
            // The reply is dereferenced immediately, so a recipient must answer GetTokenRequest
            // before this view model is constructed.
            userTokenInfo = WeakReferenceMessenger.Default.Send<GetTokenRequest>(new GetTokenRequest() { TokenId = activateRequest.TokenId });
            Log.Debug("Received information about token to activate ({0})", userTokenInfo.TokenSerialNumber);
            userToken = userTokenInfo.Token;
            UserName = userTokenInfo.PersonDisplayName;
        }

        public string GeneralErrorMessage {
            get { return this.generalErrorMessage; }
            set { this.generalErrorMessage = value; this.NotifyPropertyChanged(nameof(GeneralErrorMessage)); }
        }

        public string UserName {
            get { return userName; }
            set { userName = value; this.NotifyPropertyChanged(nameof(this.UserName)); }
        }

        public bool ShowUnblockPin1
        {
            get { return this.showUnblockPin1; }
            set { this.showUnblockPin1 = value; this.NotifyPropertyChanged(nameof(ShowUnblockPin1)); }
        }

        public string NewPin1ErrorMessage {
            get { return this.newPin1ErrorMessage; }
            set { this.newPin1ErrorMessage = value; this.NotifyPropertyChanged(nameof(NewPin1ErrorMessage)); }
        }


        public bool ShowNewPin1Good
        {
            get { return this.showNewPin1Good; }
            set { this.showNewPin1Good = value; this.NotifyPropertyChanged(nameof(ShowNewPin1Good)); }
        }

        public bool ShowNewPin1Bad
        {
            get { return this.showNewPin1Bad; }
            set { this.showNewPin1Bad = value; this.NotifyPropertyChanged(nameof(ShowNewPin1Bad)); }
        }

        public bool ShowConfirmPin1Good
        {
            get { return this.showConfirmPin1Good; }
            set { this.showConfirmPin1Good = value; this.NotifyPropertyChanged(nameof(ShowConfirmPin1Good)); }
        }

        public bool ShowConfirmPin1Bad
        {
            get { return this.showConfirmPin1Bad; }
            set { this.showConfirmPin1Bad = value; this.NotifyPropertyChanged(nameof(ShowConfirmPin1Bad)); }
        }

        private ClientConfiguration GetClientConfiguration()
        {
            // Asks the messenger only while the cache is null, so a null reply causes the request
            // to be sent again on the next call.
            if (this.clientConfiguration == null)
            {
                this.clientConfiguration = WeakReferenceMessenger.Default.Send<GetClientConfigurationRequest>();
            }

            return this.clientConfiguration;
        }

        /// <summary>
        /// The parameter must be an object array holding the new PIN box at index 0 and the
        /// confirmation box at index 1. Returns false while an activation is running, so the button
        /// stays disabled until the task's finally block resets the flag.
        /// </summary>
        protected bool CanExecuteActivateCommand(object parameter)
        {
            if (isActivateExecuting)
            {
                Log.Debug("Activate is already executing");
                return false;
            }

            object[] parameters = (object[]) parameter;
            PasswordBox pin1 = (PasswordBox) parameters[0];
            PasswordBox confirm1 = (PasswordBox) parameters[1];

            // Check if first pin is valid
            this.ShowNewPin1Good = pin1.SecurePassword.Length >= GetClientConfiguration().MinLengthPin && pin1.SecurePassword.Length <= GetClientConfiguration().MaxLengthPin
                && StringUtils.SecureStringContainsOnly(pin1.SecurePassword, StringUtils.NumericalCharacters);
            // The good flag above requires a length between the configured minimum and maximum
            // inclusive, using only characters from NumericalCharacters; for example, with limits
            // 4 and 8, "123" and "12a4" set the bad flag and "1234" sets the good one.
            this.ShowNewPin1Bad = !this.ShowNewPin1Good;

            // Check if confirmation pin is valid
            this.ShowConfirmPin1Good = this.ShowNewPin1Good && StringUtils.IsSecureStringEqual(pin1.SecurePassword, confirm1.SecurePassword);
            // Confirmation counts as good only when the first PIN is good and both match, so an
            // invalid first PIN always marks the confirmation bad as well.
            this.ShowConfirmPin1Bad = !this.showConfirmPin1Good;

            // Enables the command only when both the PIN and its confirmation pass.
            return this.showNewPin1Good && this.showConfirmPin1Good;
        }

        /// <summary>
        /// This method performs activation asynchronously in a separate task.
        /// </summary>
        /// <param name="parameter"></param>
        private void ExecuteActivateCommand(object parameter)
        {
            // This try covers only the setup and scheduling. Once Task.Run returns, the flag is
            // reset by the task's own finally block instead.
            try
            {
                // Set before the start callback runs so that any requery during setup already sees
                // the command as busy.
                this.isActivateExecuting = true;

                Log.Debug("Executing activate");

                // Execute any start steps specified for view
                if (activateStart != null)
                {
                    activateStart();
                }
                
                // Execute activation method
                Task.Run(() =>
                {
                    // Declared outside the inner try so the finally block can dispose it whether
                    // activation succeeds or fails.
                    SecureString newPin1 = null;
                    object[] parameters = (object[])parameter;

                    try
                    {
                        // Parse unblock information from CMS service

                        PukInfo pukInfo = null;
                        // Certificate of the card management connection; it identifies which key
                        // on the active token unwraps the envelope key.
                        X509Certificate2 cmsCertificate = CardMgmtManager.Instance.GetConnectionInfo().Certificate;
                        newPin1 = ((PasswordBox)parameters[0]).SecurePassword;

                        // If the user token is null, the whole body is skipped: no notification or
                        // event is sent, but the finally block still runs.
                        if (userToken != null)
                        {
                            // Decrypt unblock envelope
                            if (CmsUtils.PrepareDelayDecryptCmsData(activateRequest.EncryptedPukInfoCms, out byte[] encryptedData,
                                out byte[] encryptedContentEncryptionKey, out byte[] encryptionParameters))
                            {
                                // Decrypt content encryption key
                                using (IMechanism mechanism = activeToken.GetTokenSlots()[PinType.PIN1].Factories.MechanismFactory.Create(CKM.CKM_RSA_PKCS))
                                {
                                    // RSA PKCS#1 unwrapping of the content key on the active
                                    // token's PIN1 slot, followed by local decryption of the
                                    // content, which is a JSON Message whose body is the PukInfo.
                                    byte[] contentEncryptionKey = activeToken.Decrypt(PinType.PIN1, cmsCertificate, encryptedContentEncryptionKey, mechanism);
                                    byte[] decryptedMessage = CmsUtils.GetCmsDataContent(CmsUtils.PerformDelayDecryptCmsData(encryptedData, contentEncryptionKey, encryptionParameters));
                                    pukInfo = JsonConvert.DeserializeObject<Message>(Encoding.UTF8.GetString(decryptedMessage)).GetBody<PukInfo>();
                                }
                            }

                            if (pukInfo is not null)
                            {
                                Log.Debug("PUK decrypted successfully");

                                // Verify token ID
                                if (pukInfo.TokenId != userToken.GetSerialNumber())
                                {
                                    throw new CardMgmtServiceException(String.Format("Token ID received from card management system ({0}) does not match expected token ID ({1})", pukInfo.TokenId, this.userToken.GetSerialNumber()));
                                }
                                
                                // Tracked only to require that a PIN1 entry exists; its value is
                                // not used afterwards.
                                PukEntry pin1Puk = null;

                                // Perform unblock
                                foreach (PukEntry pukEntry in pukInfo.PukEntries)
                                {
                                    // Entries are applied as the loop runs, so an unsupported
                                    // entry that appears after others leaves those earlier PINs
                                    // already unblocked.
                                    if (pukEntry.Type != CardMgmt.Models.UnblockType.Puk)
                                        throw new CardMgmtServiceException(String.Format("Unsupported unblock type ({0}) received from card management system. Only PUK is supported", pukEntry.Type));

                                    if (pukEntry.PinType == Tokens.Models.PinType.PIN1)
                                    {
                                        pin1Puk = pukEntry;
                                    }

                                    Log.Debug("Unblocking PIN: {0}", pukEntry.PinType);

                                    // Every entry, whatever its PIN type, is unblocked with the
                                    // same new PIN.
                                    userToken.UnblockPIN(pukEntry.PinType, newPin1, pukEntry.Value.ToSecureString());
                                }

                                // Checked after the loop, so other PIN types may already have been
                                // unblocked when this throws.
                                if (pin1Puk == null)
                                {
                                    throw new CardMgmtServiceException(String.Format("Activation failed since no basic PUK was available for token ({0})", pukInfo.TokenId));
                                }

                                Log.Debug("Checking if activated token needs to be registered");
                                
                                // Check if we need to register the certificate so make a dummy call to start to get info about registered certificate
                                StartRequest request = new StartRequest()
                                {
                                    CredentialIds = new List<string>(userTokenInfo.CredentialIds.Keys)
                                };

                                List<X509Certificate2> regCerts = new List<X509Certificate2>();

                                try
                                {
                                    // Start serves as a probe: returning normally means every
                                    // credential is already registered, and NotRegisteredException
                                    // lists the ones that are not.
                                    ServiceManager.AuthenticationService.Start(request);
                                    Log.Debug("Already registered to authentication service: {0}", ServiceManager.AuthenticationService.GetClient().BaseUrl);
                                }
                                catch (NotRegisteredException e)
                                {
                                    foreach (byte[] credentialIdBytes in e.UnregisteredCredentialIds)
                                    {
                                        // Encoded as base64url so it matches the string keys of
                                        // the token's credential map.
                                        string credentialIdInString = Base64Utils.Base64UrlEncode(credentialIdBytes);

                                        X509Certificate2 unregisteredCert = userTokenInfo.CredentialIds[credentialIdInString];
                                        if (unregisteredCert != null)
                                        {
                                            regCerts.Add(unregisteredCert);
                                        }
                                    }
                                }
                                catch(AuthorizationException e)
                                {
                                    // This handler and the two below only log, so regCerts stays
                                    // empty and activation is reported as successful.
                                    Log.Error("User is not authorized ({0}).", e.Message);
                                }
                                catch (RestServiceException e)
                                {
                                    Log.Error("Error while communicating with authentication service ({0}) during registration: {1}", e.RelatedClient?.BaseUrl?.OriginalString, e.Message);
                                }
                                catch (Exception e)
                                {
                                    Log.Error("Unexpected error occurred during registration with authentication service ({0}): {1}", ServiceManager.AuthenticationService.GetClient()?.BaseUrl?.OriginalString, e.Message);
                                }

                                // Registration needs a logged-in session on the user token, opened
                                // with the freshly set PIN.
                                if (regCerts.Count > 0)
                                {
                                    // Need to login to do registration process
                                    string loginError = Login(userToken, PinType.PIN1, newPin1);
                                    // Login returns null on success and a user-facing message
                                    // otherwise.
                                    if (loginError == null)
                                    {
                                        bool regAll = true;
                                        foreach (X509Certificate2 certificate in regCerts)
                                        {
                                            // A null result marks failure, but the loop continues
                                            // so that every certificate is attempted.
                                            if (RegistrationUtils.RegisterCertificate(certificate, userToken, ServiceManager.AuthenticationService) == null)
                                                regAll = false;
                                        }

                                        if (regAll)
                                        {
                                            Log.Info("Card activated successfully: {0}", userTokenInfo.TokenSerialNumber);
                                            CardMgmt.Models.TokenInfo tokenInfo = MessageProcessor.GetTokenInfo(userToken);
                                            WeakReferenceMessenger.Default.Send(new DisplayNotificationRequest() { Message = new NotificationMessage() { Title = Properties.Resources.Activate_ActivatedTitle, Message = Properties.Resources.Activate_CardActivated, Type = NotificationType.Information } });
                                            CardMgmtManager.Instance.SendEvent(MessageNameType.CardActivatedEvent, tokenInfo);
                                        }
                                        else
                                        {
                                            // The card is already unblocked at this point, so a
                                            // registration failure produces a warning and an error
                                            // event rather than an exception.
                                            WeakReferenceMessenger.Default.Send(new DisplayNotificationRequest() { Message = new NotificationMessage() { Title = Properties.Resources.Activate_RegistrationFailedTitle, Message = Properties.Resources.Activate_RegistrationFailed, Type = NotificationType.Warning } });
                                            CardMgmtManager.Instance.SendEvent(MessageNameType.ErrorEvent, new ErrorInfo() { Name = ErrorNameType.CardRegistrationFailed, Message = "Failed to register card during activation" });
                                        }
                                    }
                                    else
                                    {
                                        Log.Error("Error while activating card: {0}", loginError);
                                        // Passed on to the outer catch, which shows the generic
                                        // error notification and sends the activation failure
                                        // event.
                                        throw new CardMgmtServiceException("Unexpected error while performing card login during registration for activated card");
                                    }
                                }
                                else
                                {
                                    // Nothing needed registration, or the probe failed and was
                                    // only logged.
                                    Log.Info("Card activated successfully: {0}", userTokenInfo.TokenSerialNumber);
                                    CardMgmt.Models.TokenInfo tokenInfo = MessageProcessor.GetTokenInfo(userToken);
                                    WeakReferenceMessenger.Default.Send(new DisplayNotificationRequest() { Message = new NotificationMessage() { Title = Properties.Resources.Activate_ActivatedTitle, Message = Properties.Resources.Activate_CardActivated, Type = NotificationType.Information } });
                                    CardMgmtManager.Instance.SendEvent(MessageNameType.CardActivatedEvent, tokenInfo);
                                }
                            }
                            else
                            {
                                throw new CardMgmtServiceException("Failed to retrieve PUK from CMS service. Activation not possible.");
                            }
                        }
                    }
                    catch (Exception e)
                    {
                        // Any failure from decryption, validation, unblocking or login ends here;
                        // the notification reuses the unblock error text.
                        Log.Error("Error while activating card: {0}", e.Message, e);
                        WeakReferenceMessenger.Default.Send(new DisplayNotificationRequest() { Message = new NotificationMessage() { Title = Properties.Resources.General_ErrorOccurred, Message = Properties.Resources.Unblock_Error, Type = NotificationType.Error } });
                        CardMgmtManager.Instance.SendEvent(MessageNameType.ErrorEvent, new ErrorInfo() { Name = ErrorNameType.CardActivationFailed, Message = "Error occurred while activating card", DetailedMessage = e.Message });
                    }
                    finally
                    {
                        if (newPin1 != null)
                        {
                            newPin1.Dispose();
                        }

                        // Cleared before the complete callback so that the view sees the command
                        // as available again.
                        isActivateExecuting = false;

                        // Execute any complete steps specified for view
                        if (activateComplete != null)
                        {
                            activateComplete();
                        }
                    }
                });
            }
            catch
            {
                // Resets the flag only when the start callback or task scheduling throws
                // synchronously, then rethrows to the caller.
                isActivateExecuting = false;
                throw;
            }
        }

        /// <summary>
        /// This method is executed when the show help command is activated. It will display a help modal with descriptions about this view.
        /// </summary>
        private void ExecuteShowActivateHelpCommand()
        {
            // Trigger global help event
            WeakReferenceMessenger.Default.Send(new DisplayNotificationRequest() { Message = new NotificationMessage() { Title = Properties.Resources.Activate_Title, Message = Properties.Resources.Activate_Help, Type = NotificationType.Information } });
        }
    }
}
