/*
 * Code-behind for the about screen: when one of its hyperlinks requests navigation, an absolute
 * URI is handed to Process.Start to open it. Relative or missing URIs and any failure to open are
 * logged instead of thrown.
 */
using System;
using System.Diagnostics;
using System.Windows.Controls;
using System.Windows.Navigation;
using NLog;

namespace AuthenticationClient.Views
{
    /// <summary>
    /// Interaction logic for AboutView.xaml: its links open in the default browser.
    /// </summary>
    public partial class AboutView : UserControl
    {
        private static readonly Logger Log = LogManager.GetCurrentClassLogger();

        public AboutView()
        {
            InitializeComponent();
        }

        private void Hyperlink_RequestNavigate(object sender, RequestNavigateEventArgs e)
        {
            try
            {
                // Relative URIs are rejected here because reading AbsoluteUri on them throws
                // InvalidOperationException.
                if (e?.Uri != null && e.Uri.IsAbsoluteUri)
                {
                    Process.Start(e.Uri.AbsoluteUri);
                }
                else
                {
                    Log.Error("Cannot open invalid URL: {0}", e?.Uri?.OriginalString);
                }
            }
            catch (Exception exception)
            {
                Log.Error("Failed to open URL ({0}): {1}", e?.Uri?.AbsoluteUri, exception.Message);
            }
        }
    }
}
