/*
 * Holds the user-guide and license link URLs and their display texts for the about dialog, and
 * keeps the parent MainViewModel given to the constructor. Each setter stores a new value and then
 * raises a property-changed notification through the base class. No code here assigns the four
 * strings, so they stay null until a caller sets them.
 */
namespace AuthenticationClient.ViewModels {
    /// <summary>
    /// The AboutViewModel handles basic presentation of the about dialog and links.
    /// </summary>
    public class AboutViewModel : BaseViewModel {
        /// <summary>
        /// The parent MainViewModel.
        /// </summary>
        public MainViewModel MainViewModel { get; private set; }

        /// <summary>
        /// Backing fields for the four notifying properties below; each starts as null.
        /// </summary>
        private string jalvetorUserGuideUrl;
        private string jalvetorUserGuideDisplayText;
        private string jalvetorLicenseUrl;
        private string jalvetorLicenseDisplayText;
        
        /// <summary>
        /// URL to user guide.
        /// </summary>
        public string JalvetorUserGuideUrl {
            get {
                return this.jalvetorUserGuideUrl;
            }
            set {
                // Returns early when the value is unchanged, so assigning the same string twice
                // raises only one notification; string equality here compares contents, not
                // references.
                if (this.jalvetorUserGuideUrl == value) { return; }
                this.jalvetorUserGuideUrl = value;
                // The name passed is the property's own name, so the notification refers to this
                // property.
                this.NotifyPropertyChanged("JalvetorUserGuideUrl");
            }
        }

        /// <summary>
        /// Display text for user guide.
        /// </summary>
        public string JalvetorUserGuideDisplayText {
            get {
                return this.jalvetorUserGuideDisplayText;
            }
            set {
                if (this.jalvetorUserGuideDisplayText == value) { return; }
                this.jalvetorUserGuideDisplayText = value;
                this.NotifyPropertyChanged("JalvetorUserGuideDisplayText");
            }
        }

        /// <summary>
        /// URL to license/copyright/notes.
        /// </summary>
        public string JalvetorLicenseUrl {
            get {
                return this.jalvetorLicenseUrl;
            }
            set {
                // Same guard as the other setters: an equal URL, including null over null, raises
                // nothing.
                if (this.jalvetorLicenseUrl == value) { return; }
                this.jalvetorLicenseUrl = value;
                this.NotifyPropertyChanged("JalvetorLicenseUrl");
            }
        }

        /// <summary>
        /// Display text for license/copyright/notes.
        /// </summary>
        public string JalvetorLicenseDisplayText {
            get {
                return this.jalvetorLicenseDisplayText;
            }
            set {
                if (this.jalvetorLicenseDisplayText == value) { return; }
                this.jalvetorLicenseDisplayText = value;
                this.NotifyPropertyChanged("JalvetorLicenseDisplayText");
            }
        }

        /// <summary>
        /// Stores the parent without a null check; the private setter means only this class can
        /// replace it afterwards.
        /// </summary>
        public AboutViewModel(MainViewModel mainViewModel) {
            this.MainViewModel = mainViewModel;
        }
    }
}
