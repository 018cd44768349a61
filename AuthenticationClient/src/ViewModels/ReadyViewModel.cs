/*
 * Backs the ready view with two change-notifying flags, one for a valid token and one for showing
 * the active-token shortcut, plus the MainViewModel passed in at construction.
 */
namespace AuthenticationClient.ViewModels
{
    public class ReadyViewModel : BaseViewModel
    {
        // The MainViewModel which is used to present a JALVETOR token error in GUI
        public MainViewModel MainViewModel { get; private set; }
        private bool validToken;
        private bool showActiveTokenShortcut;
        /// <summary>
        /// Both setters skip the notification when the value is unchanged.
        /// </summary>
        public bool ValidToken { get => validToken; set { if (validToken == value) return; validToken = value; NotifyPropertyChanged("ValidToken"); } }
        public bool ShowActiveTokenShortcut { get => showActiveTokenShortcut; set { if (showActiveTokenShortcut == value) return; showActiveTokenShortcut = value; NotifyPropertyChanged("ShowActiveTokenShortcut"); } }

        public ReadyViewModel(MainViewModel mainViewModel)
        {
            this.MainViewModel = mainViewModel;
        }
    }
}
