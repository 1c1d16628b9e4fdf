/*
 * Defines the platform Bluetooth LE contract that the shared code works through. It covers adapter
 * state and enabling, scanning into a table of visible clients, and connecting. It also covers
 * GATT reads, writes and notification subscriptions on client, service and characteristic models.
 * Most operations report success as a Task<bool>, and the force flags are passed through to the
 * implementation.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using TelveVia.App.Models;

namespace TelveVia.App.Interfaces
{
    public interface IBluetoothSmartService
    {
        /// <summary>
        /// BluetoothScannerService reads this after a scan window and copies the values before
        /// iterating.
        /// </summary>
        Dictionary<string, BluetoothClientModel> VisibleClients { get; }

        bool IsScanning { get; set; }

        bool IsCapable { get; }

        bool IsPoweredOn { get; }

        string UnsupportedMessage { get; }

        event EventHandler ScanTimeoutElapsed;

        Task<bool> RequestBtEnable(bool force = false);

        Task<bool> SetAdapterState(bool enabled, bool force = false);

        Task<bool> StartScanning(bool force = false);

        void StopScanning();

        Task<bool> ConnectToClient(BluetoothClientModel client);

        Task<bool> DisconnectFromClient(BluetoothClientModel client);

        Task<bool> WriteValue(BluetoothClientModel clientModel, BluetoothServiceModel serviceModel, BluetoothCharacteristicModel characteristicModel, byte[] value, bool withResponse = false);

        Task<bool> ReadValue(BluetoothClientModel clientModel, BluetoothServiceModel serviceModel, BluetoothCharacteristicModel characteristicModel);

        Task<bool> SubscribeNotification(BluetoothClientModel clientModel, BluetoothServiceModel serviceModel, BluetoothCharacteristicModel characteristicModel, bool subscribe);

        Task<bool> SetSingleDeviceMode(BluetoothClientModel clientModel);

        Task<bool> SetMultiDeviceMode();
    }
}
