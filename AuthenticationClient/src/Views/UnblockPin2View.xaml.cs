/*
 * Code-behind that puts keyboard focus on the puk field once the view loads and opens clicked
 * hyperlinks with the system's default handler. Missing or relative URIs, and any exception from
 * starting the process, are logged instead of thrown.
 */
using NLog;
using System.Diagnostics;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Threading;

namespace AuthenticationClient.Views {
    /// <summary>
    /// Interaction logic for UnblockPin2View.xaml
    /// </summary>
    public partial class UnblockPin2View : UserControl {
        private static readonly Logger Log = LogManager.GetCurrentClassLogger();

        public UnblockPin2View() {
            InitializeComponent();
        }

        private void UnblockPin2View_Loaded(object sender, RoutedEventArgs e) {
            // Deferred to ContextIdle so the focus call runs after layout and rendering work
            // queued at higher priority.
            this.Dispatcher.BeginInvoke(DispatcherPriority.ContextIdle, new System.Action(() => puk.Focus()));
        }

        private void Hyperlink_RequestNavigate(object sender, System.Windows.Navigation.RequestNavigateEventArgs e) {
            try {
                // Open in default browser. Verify that we got a valid URL first.
                if (e?.Uri != null && e.Uri.IsAbsoluteUri) {
                    Process.Start(e.Uri.AbsoluteUri);
                }
                else {
                    Log.Error("Cannot open invalid URL: {0}", e?.Uri?.OriginalString);
                }
            }
            catch (System.Exception ex) {
                // Catching every exception keeps a failed launch from escaping the event handler.
                Log.Error("Failed to open URL ({0}): {1}", e?.Uri?.AbsoluteUri, ex.Message);
            }
        }
    }
}
