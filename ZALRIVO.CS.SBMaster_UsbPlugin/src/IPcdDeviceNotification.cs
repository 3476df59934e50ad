/*
 * Contract for starting and stopping device attach notifications, delivered through Notification
 * with DevNotificationArgs.
 */
namespace ZALRIVO.CS.SBMaster_UsbPlugin
{
    public delegate void DevNotificationHandler(object sender, DevNotificationArgs args);

    public interface IPcdDeviceNotification
    {
        event DevNotificationHandler Notification;

        bool IsListening { get;}

        void StartListening();

        void StopListening();
    }
}
