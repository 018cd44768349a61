/*
 * Code-behind for ReadyView; the constructor loads the XAML layout and nothing else.
 */
using System.Windows;
using System.Windows.Controls;

namespace AuthenticationClient.Views
{
    /// <summary>
    /// Interaction logic for ReadyView.xaml
    /// </summary>
    public partial class ReadyView : UserControl
    {
        public ReadyView()
        {
            InitializeComponent();
        }
    }
}
