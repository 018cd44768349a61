/*
 * Code-behind for the main window: it centres the window on start, turns closing into hiding when
 * the local settings ask for it, and keeps the toggle button and its configuration popup in step.
 */
using AuthenticationClient.Views;
using System;
using System.ComponentModel;
using System.Windows;
using System.Windows.Input;

namespace AuthenticationClient
{
    /// <summary>
    /// Interaction logic for MainWindow.xaml
    /// </summary>
    public partial class MainWindow : Window
    {
        /// <summary>
        /// Construct a main window and set its position in the middle of the screen.
        /// </summary>
        public MainWindow()
        {
            InitializeComponent();
            // Centres the window within the work area using its own size; a 1920 wide work area
            // and a 400 wide window give Left = 960 - 200 = 760.
            Left = SystemParameters.WorkArea.Width / 2 - Width / 2;
            Top = SystemParameters.WorkArea.Height / 2 - Height / 2;
        }

        /// <summary>
        /// Handles closing the main window by either minimizing or closing it.
        /// </summary>
        /// <param name="sender">The source of the event.</param>
        /// <param name="e">The event arguments.</param>
        private void MainWindow_Closing(object sender, CancelEventArgs e)
        {
            if (ApplicationManager.LocalSettings.MinimizeOnClose)
            {
                // Cancelling the close keeps the window and the process alive but hidden, and the
                // notification icon is not disposed on this path.
                Hide();
                e.Cancel = true;
                return;
            }
            NotificationIcon.Instance.Dispose();
        }

        private void ChangeConfigPopup_OnClosed(object sender, EventArgs e)
        {
            // When the popup closes because the toggle button itself was clicked, that click
            // toggles the button, so unchecking it here as well is skipped.
            if (changeConfigButton != Mouse.DirectlyOver)
            {
                changeConfigButton.IsChecked = false;
            }
        }
        private void ChangeConfigButton_OnChecked(object sender, RoutedEventArgs e)
        {
            ChangeConfigPopup.IsOpen = true;
        }
        private void ChangeConfigButton_OnUnchecked(object sender, RoutedEventArgs e)
        {
            ChangeConfigPopup.IsOpen = false;
        }
    }
}
