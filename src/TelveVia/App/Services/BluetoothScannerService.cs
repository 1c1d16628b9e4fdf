/*
 * Runs timed beacon scan windows over IBluetoothSmartService. Scan starts scanning, waits the
 * configured interval, prints each visible client and stops scanning. StopBeaconScanning stops at
 * once. Startup registers one instance for both interfaces, so both sides reach the same Bluetooth
 * service.
 */
using System;
using System.Linq;
using System.Threading.Tasks;
using TelveVia.App.Interfaces;
using TelveVia.App.Interfaces.Bluetooth;

namespace TelveVia.App.Services
{
    public class BluetoothScannerService : IBluetoothScannerService, IBluetoothOrchestratorService
    {
        private readonly IBluetoothSmartService _bluetoothSmartService;
        private readonly ISettingService _settingService;

        public BluetoothScannerService(IBluetoothSmartService bluetoothSmartService, ISettingService settingService)
        {
            _bluetoothSmartService = bluetoothSmartService;
            _settingService = settingService;
        }

        /// <summary>
        /// One scan window: scans for UserSetting-ScanInterval seconds, then writes a line for each visible beacon.
        /// </summary>
        public async Task Scan()
        {
            await _bluetoothSmartService.StartScanning();
            // The setting is in seconds, so 15 gives a 15000 ms window; a missing key reads as 0,
            // so the clients are listed with no wait.
            await Task.Delay(_settingService.GetSetting<int>("UserSetting-ScanInterval") * 1000);

            foreach (var client in _bluetoothSmartService.VisibleClients.Values.ToArray())
            {
                Console.WriteLine($"{client.Name} {client.MacAddress} {client.SignalStrength} {Convert.ToHexString(client.ManufacturerSpecificBytes)}");
            }

            _bluetoothSmartService.StopScanning();
        }

        public void StopBeaconScanning()
        {
            _bluetoothSmartService.StopScanning();
        }
    }
}
