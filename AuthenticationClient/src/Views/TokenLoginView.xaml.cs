using System.Windows.Controls;

namespace AuthenticationClient.Views
{
    /// <summary>
    /// Interaction logic for TokenLoginView.xaml
    /// </summary>
    public partial class TokenLoginView : UserControl
    {
        public TokenLoginView()
        {
            InitializeComponent();
        }
    }
}
