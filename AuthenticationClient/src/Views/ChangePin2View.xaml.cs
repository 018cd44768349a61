/*
 * Code-behind for a PIN change view that, once loaded, puts keyboard focus in the currentPin
 * field.
 */
using System;
using System.Windows;
using System.Windows.Controls;

namespace AuthenticationClient.Views
{
    /// <summary>
    /// Visninslogik för ChangePin2View.xaml
    /// </summary>
    public partial class ChangePin2View : UserControl
    {
        public ChangePin2View()
        {
            InitializeComponent();
        }

        private void ChangePin2View_Loaded(object sender, RoutedEventArgs e)
        {
            // Posting at ContextIdle priority runs the focus call after layout and rendering
            // settle, so the focus is not lost.
            Dispatcher.BeginInvoke(System.Windows.Threading.DispatcherPriority.ContextIdle, new Action(delegate()
            {
                currentPin.Focus();
            }));
        }
    }
}
