/*
 * Code-behind for a PIN change view; its Loaded handler moves keyboard focus to the currentPin
 * field.
 */
using System;
using System.Windows;
using System.Windows.Controls;

namespace AuthenticationClient.Views
{
    /// <summary>
    /// Visninslogik för ChangePinView.xaml
    /// </summary>
    public partial class ChangePinView : UserControl
    {
        public ChangePinView()
        {
            InitializeComponent();
        }

        private void ChangePinView_Loaded(object sender, RoutedEventArgs e)
        {
            // Focus is deferred to ContextIdle priority so it runs after the control's layout work
            // has finished.
            Dispatcher.BeginInvoke(System.Windows.Threading.DispatcherPriority.ContextIdle, new Action(delegate()
            {
                currentPin.Focus();
            }));
        }
    }
}
