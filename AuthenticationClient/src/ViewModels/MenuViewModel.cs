/*
 * Holds the values the menu view binds to: the signed-in user's name, the running assembly's
 * version, three link URLs with their display texts, and a flag for a blocked PIN2. Each property
 * setter raises a change notification through the base class. Most setters skip the notification
 * when the new value equals the old one, while UserName and ApplicationVersion raise it on every
 * assignment. The version is read once in the constructor, and the other values are assigned from
 * outside after construction.
 */
using System.Reflection;

namespace AuthenticationClient.ViewModels
{
    public class MenuViewModel : BaseViewModel
    {
        public MainViewModel MainViewModel { get; private set; }
        private string userName;
        private string applicationVersion;

        // Custom siths url, used when verifying setup
        private string jalvetorTestUrl;
        private string jalvetorTestDisplayText;

        // Link to the portal
        private string jalvetorPortalUrl;
        private string jalvetorPortalDisplayText;

        // Link to the personal site
        private string jalvetorMySiteUrl;
        private string jalvetorMySiteDisplayText;

        private bool isPin2Blocked;
         
        public MenuViewModel(MainViewModel mainViewModel)
        {
            MainViewModel = mainViewModel;
            ApplicationVersion = Assembly.GetExecutingAssembly().GetName().Version.ToString();
        }

        public string UserName
        {
            get => userName;
            // Notifies on every assignment, even when the value is unchanged.
            set { userName = value; NotifyPropertyChanged("UserName"); }
        }


        public string ApplicationVersion
        {
            get => applicationVersion;
            set { applicationVersion = value; NotifyPropertyChanged("ApplicationVersion"); }
        }

        public string JalvetorTestUrl
        {
            get => jalvetorTestUrl;
            // Returns before notifying when the value is unchanged, so bindings are not refreshed
            // for nothing; the link and flag setters below use the same guard.
            set { if (jalvetorTestUrl == value) return; jalvetorTestUrl = value; NotifyPropertyChanged("JalvetorTestUrl"); }
        }
        public string JalvetorTestDisplayText
        {
            get => jalvetorTestDisplayText;
            set { if (jalvetorTestDisplayText == value) return; jalvetorTestDisplayText = value; NotifyPropertyChanged("JalvetorTestDisplayText"); }
        }
        public string JalvetorPortalUrl
        {
            get => jalvetorPortalUrl;
            set { if (jalvetorPortalUrl == value) return; jalvetorPortalUrl = value; NotifyPropertyChanged("JalvetorPortalUrl"); }
        }
        public string JalvetorPortalDisplayText
        {
            get => jalvetorPortalDisplayText;
            set { if (jalvetorPortalDisplayText == value) return; jalvetorPortalDisplayText = value; NotifyPropertyChanged("JalvetorPortalDisplayText"); }
        }
        public string JalvetorMySiteUrl
        {
            get => jalvetorMySiteUrl;
            set { if (jalvetorMySiteUrl == value) return; jalvetorMySiteUrl = value; NotifyPropertyChanged("JalvetorMySiteUrl"); }
        }
        public string JalvetorMySiteDisplayText
        {
            get => jalvetorMySiteDisplayText;
            set { if (jalvetorMySiteDisplayText == value) return; jalvetorMySiteDisplayText = value; NotifyPropertyChanged("JalvetorMySiteDisplayText"); }
        }
        public bool IsPin2Blocked { get => isPin2Blocked; set { if (isPin2Blocked == value) return; isPin2Blocked = value; NotifyPropertyChanged("IsPin2Blocked"); } }
    } 
}
