namespace AuthenticationClient.ViewModels
{
    public class LoadingViewModel : BaseViewModel
    {

        // The MainViewModel which is used to present a JALVETOR token error in GUI
        public MainViewModel MainViewModel { get; private set; }
        private string status;

        public LoadingViewModel(MainViewModel mainViewModel)
        {
            this.MainViewModel = mainViewModel;
        }

        public string Status { get => status; set { if (status == value) return; status = value; NotifyPropertyChanged("Status"); } }
    }
}
