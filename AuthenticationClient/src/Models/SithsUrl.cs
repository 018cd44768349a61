/*
 * A launch URL of the program: siths://<action>?<query>, for instance
 * siths://cardmgmt?url=<ws url>&challenge=<text>, siths://authenticate, siths://sign?message=<text>
 * and siths://unblock?token=<unblock token>. The action is the URL's host; the query's values are
 * percent-decoded.
 */
using System;
using System.Collections.Generic;

namespace AuthenticationClient.Models
{
    public class SithsUrl
    {
        public const string SithsScheme = "siths";

        public const string CardMgmtAction = "cardmgmt";
        public const string AuthenticateAction = "authenticate";
        public const string SignAction = "sign";
        public const string UnblockAction = "unblock";

        /// <summary>
        /// Parses a launch URL; a text that is not a siths URL with an action throws a FormatException.
        /// </summary>
        public SithsUrl(string url)
        {
            if (!Uri.TryCreate(url, UriKind.Absolute, out Uri uri) || uri.Scheme != SithsScheme || string.IsNullOrEmpty(uri.Host))
            {
                throw new FormatException($"Not a {SithsScheme} launch URL: {url}");
            }

            Action = uri.Host;
            foreach (string pair in uri.Query.TrimStart('?').Split(new[] { '&' }, StringSplitOptions.RemoveEmptyEntries))
            {
                int separator = pair.IndexOf('=');
                string name = Uri.UnescapeDataString(separator < 0 ? pair : pair.Substring(0, separator));
                Parameters[name] = separator < 0 ? "" : Uri.UnescapeDataString(pair.Substring(separator + 1));
            }
        }

        public string Action { get; }

        public Dictionary<string, string> Parameters { get; } = new Dictionary<string, string>();

        /// <summary>
        /// The value of the named query parameter, or null when the URL has none.
        /// </summary>
        public string GetParameter(string name)
        {
            return Parameters.TryGetValue(name, out string value) ? value : null;
        }
    }
}
