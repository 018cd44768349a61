/*
 * Code-behind for NoTokenView that only loads its XAML layout, with no logic of its own.
 */
using System.Windows;
using System.Windows.Controls;

namespace AuthenticationClient.Views
{
    /// <summary>
    /// Interaction logic for NoTokenView.xaml
    /// </summary>
    public partial class NoTokenView : UserControl
    {
        public NoTokenView()
        {
            InitializeComponent();
        }
    }
}
