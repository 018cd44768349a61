/*
 * Tracks whether the sign message needed scrolling and whether the user reached its bottom, and
 * answers GetSignMessageShownRequest messages from that state. The static constructor registers
 * one handler on the default weak-reference messenger, keyed by a static recipient. All instances
 * therefore share the two static flags. Each new view resets them to false, and the scroll handler
 * only ever sets them to true.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Threading;
using Common.Models.Messages.Internal;
using CommunityToolkit.Mvvm.Messaging;
using NLog;

namespace AuthenticationClient.Views {
    /// <summary>
    /// Interaction logic for SignatureView.xaml
    /// </summary>
    public partial class SignatureView : UserControl {
        protected static readonly Logger Log = LogManager.GetCurrentClassLogger();
        /// <summary>
        /// Static and never released, so the weakly held registration keeps a live recipient for
        /// the type's lifetime.
        /// </summary>
        private static readonly object recipient = new object();

        private static bool scrollNeeded;
        private static bool scrolledToBottom;

        public SignatureView() {
            InitializeComponent();
            // Resets the shared flags so a new view does not inherit a previous message's scroll
            // state.
            scrollNeeded = false;
            scrolledToBottom = false;
        }

        static SignatureView() {
            Log.Debug("Registering GetSignMessageShownRequest listener");
            WeakReferenceMessenger.Default.Register<GetSignMessageShownRequest>(recipient, (recipient, message) => {
                Log.Debug("Received GetSignMessageShownRequest");
                // Reply with true if the user has scrolled to the bottom.
                // Also reply with true if there is no need to scroll.
                message.Reply(scrolledToBottom || (scrollNeeded == false));
            });
        }

        private void SignMessage_ScrollChanged(object sender, ScrollChangedEventArgs args) {
            // Scrolling counts only when content is taller than the viewport; for example, extent
            // 800 and viewport 500 give a scrollable height of 300, and the bottom is reached at
            // vertical offset 300.
            if (signMessageScrollView.ExtentHeight > signMessageScrollView.ViewportHeight) {
                scrollNeeded = true;

                if (signMessageScrollView.VerticalOffset == signMessageScrollView.ScrollableHeight) {
                    scrolledToBottom = true;
                }
            }
        }
    }
}
