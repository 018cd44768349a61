/*
 * Turns a RevocationStatus into the localized text shown in the views, in one direction only.
 * Accepted, rejected, invalid and not-executed results each map to their own resource string, and
 * rejections are split further by reason.
 */
using System;
using System.Globalization;
using System.Windows;
using System.Windows.Data;

using Common.Models;

using AuthenticationClient.Properties;

namespace AuthenticationClient.Views
{
    public class RevocationStatusConverter : IValueConverter
    {
        public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        {
            if (value is RevocationStatus revocationStatus)
            {
                switch (revocationStatus.Status)
                {
                    case CredentialStatus.Accepted:
                        // The grace-period subtype gets a separate accepted text; any other
                        // accepted status gets the plain one.
                        if (revocationStatus is GracePeriodRevocationStatus)
                            return Resources.RevocationStatus_AcceptedNew;
                        else
                            return Resources.RevocationStatus_Accepted;
                    case CredentialStatus.Rejected:
                        switch (revocationStatus.Reason)
                        {
                            case RevocationReason.EXPIRED:
                                return Resources.RevocationStatus_Expired;
                            // A changed key and a name missing from the allowed list both show as
                            // not trusted.
                            case RevocationReason.DIDENTITY_KEY_CHANGED:
                            case RevocationReason.NOT_IN_ALLOWED_LIST:
                                return Resources.RevocationStatus_NotTrusted;
                            // Every other rejection reason, including any not listed here, shows
                            // as revoked.
                            default:
                                return Resources.RevocationStatus_Revoked;
                        }
                    case CredentialStatus.Invalid:
                        return Resources.RevocationStatus_Invalid;
                    case CredentialStatus.NotExecuted:
                        return Resources.RevocationStatus_NotExecuted;
                    default:
                        return Resources.RevocationStatus_Unknown;
                }
            }
            // Null, or any value that is not a RevocationStatus, shows as not executed rather than
            // unknown.
            return Resources.RevocationStatus_NotExecuted;
        }

        public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
        {
            // Binding back from text to the model is not supported.
            throw new NotSupportedException();
        }
    }
}
