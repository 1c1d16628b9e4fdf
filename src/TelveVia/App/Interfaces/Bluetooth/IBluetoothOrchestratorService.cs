/*
 * Lets callers stop beacon scanning; BluetoothScannerService implements it.
 */
namespace TelveVia.App.Interfaces.Bluetooth
{
    public interface IBluetoothOrchestratorService
    {
        void StopBeaconScanning();
    }
}
