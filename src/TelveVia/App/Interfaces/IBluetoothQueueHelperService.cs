/*
 * Starts and stops the Bluetooth queue service; MainActivity starts it after permission.
 */
namespace TelveVia.App.Interfaces
{
    public interface IBluetoothQueueHelperService
    {
        void StartService();

        void StopService();
    }
}
