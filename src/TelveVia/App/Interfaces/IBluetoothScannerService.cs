/*
 * Runs one asynchronous Bluetooth scan; BluetoothScannerService implements it.
 */
using System.Threading.Tasks;

namespace TelveVia.App.Interfaces
{
    public interface IBluetoothScannerService
    {
        Task Scan();
    }
}
