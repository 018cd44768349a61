using System.Windows.Controls;

namespace AuthenticationClient.Views
{
    /// <summary>
    /// Interaction logic for ActivateView.xaml
    /// </summary>
    public partial class ActivateView : UserControl
    {
        public ActivateView()
        {
            InitializeComponent();
        }
    }
}
