/*
 * WPF application class whose hooks refresh token validity whenever the application is activated,
 * and tell the card management service that the client closed when it exits.
 */
using AuthenticationClient.ViewModels;
using CardMgmt;
using CardMgmt.Models;
using NLog;
using System;
using System.Diagnostics;
using System.Windows;

namespace AuthenticationClient
{
    /// <summary>
    /// Interaction logic for App.xaml
    /// </summary>
    public partial class App
    {
        private static readonly Logger Log = LogManager.GetCurrentClassLogger();

        /// <summary>
        /// Hook into the application startup.
        /// </summary>
        /// <param name="e"></param>
        protected override void OnStartup(StartupEventArgs e)
        {
            Log.Debug("Running applicationOnStartup");
            // The start-hidden flag makes the main window without showing it, leaving the tray icon.
            if (ApplicationManager.InitialArguments != null && Array.IndexOf(ApplicationManager.InitialArguments, Common.Models.Constants.StartFlagHide) >= 0)
            {
                StartupUri = null;
                MainWindow = new MainWindow();
            }

            base.OnStartup(e);
        }

        /// <summary>
        /// Hook into activation event (when application is activated from another application, example web browser)
        /// </summary>
        /// <param name="e"></param>
        protected override void OnActivated(EventArgs e)
        {
            // The pattern match skips the call when the main window's DataContext is not a
            // MainViewModel, so activation then does nothing beyond the base handling.
            if (Current.MainWindow.DataContext is MainViewModel mainViewModel)
            {
                mainViewModel.ProcessTokenValidityExtension();
            }
            base.OnActivated(e);
        }

        #region Application lifetime based events

        /// <summary>
        /// Performs clean up when the application closes.
        /// </summary>
        private void OnApplicationExit(object sender, ExitEventArgs args)
        {
            try
            {
                // The && short-circuits, so IsConnected is not called at all when card management
                // is disabled in the local settings.
                if (ApplicationManager.LocalSettings.EnableCardMgmt && CardMgmtManager.Instance.IsConnected())
                {
                    Log.Debug("Sending client closed event to card management service");
                    CardMgmtManager.Instance.SendEvent(MessageNameType.ClientClosedEvent, null);
                }
            }
            catch (Exception exception)
            {
                // Failures are logged and swallowed so that application exit still finishes when
                // the service cannot be reached.
                Log.Debug("Could not send close event to card management service: {0}", exception.Message);
            }
        }

        #endregion Application lifetime based events
    }
}
