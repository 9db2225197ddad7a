
/*
 * Declares one method that receives and processes a Notification.
 */
namespace SeldaVio.Renvetec
{
    public interface INotificationHandler
    {
        void ProcessNotification(Notification notify);
    }
}
