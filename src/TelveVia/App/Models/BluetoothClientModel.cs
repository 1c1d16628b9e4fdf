/*
 * Describes one discovered Bluetooth device for shared code: identity, address, last signal
 * strength and sighting, connection flags, advertised manufacturer bytes and GATT services, with
 * the platform device object in State.
 */
using System;
using System.Collections.ObjectModel;

namespace TelveVia.App.Models
{
    public class BluetoothClientModel
    {
        public string Name { get; set; }
        public string Identifier { get; set; }
        public string MacAddress { get; set; }
        public int SignalStrength { get; set; }
        public DateTime LastSeen { get; set; }
        /// <summary>
        /// The platform's device object for this client.
        /// </summary>
        public object State { get; set; }
        public bool IsConnected { get; set; }
        public bool IsConnecting { get; set; }
        public DateTime LastConnectionAttempt { get; set; }
        public byte[] ManufacturerSpecificBytes { get; set; }
        public ObservableCollection<BluetoothServiceModel> Services { get; set; }
    }
}
