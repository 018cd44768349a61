/*
 * Gives the no-token view access to the shared MainViewModel and holds no other state.
 */
namespace AuthenticationClient.ViewModels
{
    public class NoTokenViewModel : BaseViewModel
    {
        public MainViewModel MainViewModel { get; private set; }
        
        public NoTokenViewModel(MainViewModel mainViewModel)
        {
            MainViewModel = mainViewModel;
        }
    }
}
