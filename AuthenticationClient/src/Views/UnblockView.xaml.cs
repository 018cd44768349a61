/*
 * After loading, moves keyboard focus to the new PIN field of whichever unblock panel is visible.
 */
using NLog;
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Threading;

namespace AuthenticationClient.Views {
    /// <summary>
    /// Interaction logic for UnblockView.xaml
    /// </summary>
    public partial class UnblockView : UserControl {
        public UnblockView() {
            InitializeComponent();
        }

        private void UnblockView_Loaded(object sender, RoutedEventArgs e) {
            // Visibility is read at ContextIdle, after layout; the first panel wins if both are
            // visible, and focus stays unchanged if neither is.
            this.Dispatcher.BeginInvoke(DispatcherPriority.ContextIdle, new Action(() => {
                if (pin1UnblockPanel.IsVisible) {
                    newPin1.Focus();
                }
                else if (pin2UnblockPanel.IsVisible) {
                    newPin2.Focus();
                }
            }));
        }
    }
}
