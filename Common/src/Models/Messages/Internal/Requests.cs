using CommunityToolkit.Mvvm.Messaging.Messages;

namespace Common.Models.Messages.Internal
{
    /// <summary>Asks the UI for the PIN rules in force.</summary>
    public class GetClientConfigurationRequest : RequestMessage<ClientConfiguration> { }

    /// <summary>Asks the signature screen whether the whole message to sign has been shown.</summary>
    public class GetSignMessageShownRequest : RequestMessage<bool> { }

    /// <summary>Asks the UI to show a notification.</summary>
    public class DisplayNotificationRequest
    {
        public NotificationMessage Message { get; set; }
    }
}
