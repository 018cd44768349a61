using System.Windows.Controls;

namespace AuthenticationClient.Views
{
    /// <summary>
    /// The scroll viewer that holds the message to sign.
    /// </summary>
    public class FadingScrollViewerControl : ScrollViewer
    {
    }
}
