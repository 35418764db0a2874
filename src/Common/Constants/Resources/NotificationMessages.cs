using System.Resources;

namespace Common.Constants.Resources
{
    /// <summary>Notification texts by NotificationMessagesEnum name: NotificationMessages.resx (English) and .ar.resx (Arabic).</summary>
    public static class NotificationMessages
    {
        public static ResourceManager ResourceManager { get; } = new ResourceManager(typeof(NotificationMessages));
    }
}
