/*
 * Declares byte-sized action code and notification enums and an int enum of Firebase template ids.
 */
namespace Common.Definitions
{
    public enum ActionCodeEnum : byte { approved = 0, systemError = 96 }

    public enum NotificationEnum : byte { ReceivedPayment = 1 }

    public enum FirebaseTemplateIds { Transaction = 1 }
}
