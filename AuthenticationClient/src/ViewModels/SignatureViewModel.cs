/*
 * Adapts the shared PIN entry flow for signing: it labels the submit button with the
 * perform-signature text and holds the message to show. Its can-execute check adds a second rule
 * to the PIN-length rule: the sign message must have been shown, which it learns by sending a
 * request through the default weak-reference messenger.
 */
using AuthenticationClient.Utils;
using AuthenticationClient.ViewModels.Commands;
using Common.Models;
using Common.Models.Messages.Internal;
using Common.Utils;
using CommunityToolkit.Mvvm.Messaging;
using Newtonsoft.Json;
using NLog;
using System;
using System.Security;
using System.Windows.Controls;
using Tokens.Implementations;
using Tokens.Models;

namespace AuthenticationClient.ViewModels
{
    public class SignatureViewModel : AuthenticationViewModel
    {
        public override string SubmitPinLabel
        {
            get
            {
                return AuthenticationClient.Properties.Resources.General_PerformSignature;
            }
        }

        /// <summary>
        /// The message of the sign launch URL, shown in SignatureView.
        /// </summary>
        public string Message { get; set; }

        public SignatureViewModel(Action signingInProgress, Action signingComplete, Action<NotificationMessage> signingFailed)
            : base(signingInProgress, signingComplete, signingFailed)
        {
        }

        public override bool CanExecuteAuthenticationCommand(object parameter)
        {
            if (isAuthenticationExecuting)
            {
                Log.Debug("Authentication is already executing");
                return false;
            }

            // The reply to the request, converted to bool, tells whether the sign message has been
            // shown to the user.
            bool signMessageShown = WeakReferenceMessenger.Default.Send<GetSignMessageShownRequest>();
            if (ClientConfiguration == null)
            {
                Log.Error("No client configuration has been set.");
                return false;
            }
            var pin = (parameter as PasswordBox).SecurePassword;
            // Both conditions must hold: with a minimum of 6, a six-digit PIN still leaves the
            // command disabled while the message has not been shown.
            if (signMessageShown && pin.Length >= ClientConfiguration.MinLengthPin)
                return true;
            return false;
        }
    }
}
