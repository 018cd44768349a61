/*
 * Code-behind for the notification control, which only loads the control's XAML layout.
 */
using System.Windows;
using System.Windows.Controls;

namespace AuthenticationClient.Views
{
    /// <summary>
    /// Visninslogik för NotificationControl.xaml
    /// </summary>
    public partial class NotificationControl : UserControl
    {
        public NotificationControl()
        {
            InitializeComponent();
        }
    }
}
