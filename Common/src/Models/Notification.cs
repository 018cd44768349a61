/*
 * A notification's title, text and severity, carried to the UI by DisplayNotificationRequest.
 */
namespace Common.Models
{
    public enum NotificationType
    {
        Information,
        Success,
        Warning,
        Error
    }

    public class NotificationMessage
    {
        public string Title { get; set; }

        public string Message { get; set; }

        public NotificationType Type { get; set; }
    }
}
