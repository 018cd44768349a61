using System.Windows.Controls;

namespace AuthenticationClient.Views
{
    /// <summary>
    /// Interaction logic for TokenContentView.xaml
    /// </summary>
    public partial class TokenContentView : UserControl
    {
        public TokenContentView()
        {
            InitializeComponent();
        }
    }
}
