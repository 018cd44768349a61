/*
 * Base for PIN-entry views: provides bindable label and placeholder texts that default to PIN1
 * resources, and a Login helper that turns PKCS#11 login failures into localized messages. Login
 * returns null on success, which callers such as activation use as their success signal.
 */
using AuthenticationClient.Views;
using NLog;
using System.Security;
using Tokens.Implementations;
using Tokens.Models;

using Net.Pkcs11Interop.Common;
using System.Diagnostics;
using AuthenticationClient.Properties;
using AuthenticationClient.Utils;

namespace AuthenticationClient.ViewModels
{
    public abstract class AuthenticationBaseViewModel : BaseViewModel
    {
        private static readonly Logger Log = LogManager.GetCurrentClassLogger();

        private string enterPinLabel = Resources.Authentication_EnterPin1;

        private string pinPlaceHolder = Resources.Authentication_Pin1Placeholder;

        protected AuthenticationBaseViewModel() : base()
        {

        }

        /// <summary>
        /// Virtual so subclasses can replace the default PIN1 text.
        /// </summary>
        public virtual string EnterPinLabel
        {
            get { return this.enterPinLabel; }
            set { this.enterPinLabel = value; NotifyPropertyChanged(nameof(this.EnterPinLabel)); }
        }

        public virtual string PinPlaceHolder
        {
            get { return this.pinPlaceHolder; }
            set { this.pinPlaceHolder = value; NotifyPropertyChanged(nameof(this.PinPlaceHolder)); }
        }

        /// <summary>
        /// Read-only; subclasses override it to change the submit button text.
        /// </summary>
        public virtual string SubmitPinLabel
        {
            get { return Resources.General_PerformAuthentication; }
        }

        /// <summary>
        /// This method tries to login to the smart card with the specified PIN.
        /// </summary>
        /// <param name="pin"></param>
        /// <returns></returns>
        public string Login(IToken token, PinType type, SecureString pin)
        {
            string message = null;

            try
            {
                // Try to login with given PIN
                Log.Debug("Trying to login to token");
                token.Login(type, pin);
                Log.Debug("Token login successful");
            }
            catch (Pkcs11Exception e)
            {
                Log.Error("Token login failed: {0}", e.Message, e);

                switch (e.RV)
                {
                    case CKR.CKR_PIN_INCORRECT:
                        // Checked after the failed attempt so the message can warn that the next
                        // try is the last.
                        if (token.IsPinFinalTry(type))
                        {
                            message = Resources.Authentication_WrongPinFinalTry;
                        }
                        else
                        {
                            message = Resources.Authentication_WrongPin;
                        }
                        break;
                    case CKR.CKR_PIN_LOCKED:
                        message = Resources.Authentication_PinLocked;
                        break;
                    case CKR.CKR_PIN_INVALID:
                        message = Resources.Authentication_PinInvalidCharacters;
                        break;
                    // Logs out of the same PIN type and retries, returning the retry's result
                    // directly.
                    case CKR.CKR_USER_ALREADY_LOGGED_IN:
                        Log.Debug("User already logged in to token. Logging out and trying again.");

                        try
                        {
                            Log.Debug("Logging out from token");
                            token.Logout(type);
                            Log.Debug("Retrying to login to token");
                            return Login(token, type, pin);
                        }
                        catch (Pkcs11Exception e2)
                        {
                            Log.Error("Unexpected error while performing logout: {0}", e2.Message, e2);
                            // A failed logout is reported with the generic card error rather than
                            // the original cause.
                            message = Resources.General_UnexpectedCardError;
                        }
                        break;
                    default:
                        // Any other return code gets the generic card error text.
                        message = Resources.General_UnexpectedCardError;
                        break;
                }
            }

            return message;
        }

    }
}
