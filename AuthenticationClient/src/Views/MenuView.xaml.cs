/*
 * Code-behind for the menu view, which opens hyperlinks from its markup in the default browser and
 * logs any link it cannot open.
 */
using AuthenticationClient.Utils;
using NLog;
using System;
using System.Diagnostics;
using System.Windows.Controls;
using System.Windows.Navigation;

namespace AuthenticationClient.Views
{
    /// <summary>
    /// Interaction logic for MenuView.xaml
    /// </summary>
    public partial class MenuView : UserControl
    {
        private static readonly Logger Log = LogManager.GetCurrentClassLogger();

        public MenuView()
        {
            this.InitializeComponent();
        }

        private void Hyperlink_RequestNavigate(object sender, RequestNavigateEventArgs e)
        {
            try
            {
                // Only absolute URIs are handed to the shell; a missing or relative URI is logged
                // and ignored.
                if (e?.Uri != null && e.Uri.IsAbsoluteUri)
                {
                    // Open the URL in the default web browser
                    Process.Start(e.Uri.AbsoluteUri);
                }
                else
                {
                    Log.Error("Cannot open invalid URL: {0}", e?.Uri?.OriginalString);
                }
            }
            catch (Exception exception)
            {
                // Launch errors, such as no program registered for the scheme, are logged instead
                // of reaching the UI thread.
                Log.Error("Failed to open URL ({0}): {1}", e?.Uri?.AbsoluteUri, exception.Message);
            }
        }
    }
}
