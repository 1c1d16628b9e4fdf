/*
 * Describes one GATT characteristic for shared code: its UUID, subscription flag, a queue of
 * byte-array values and the platform object.
 */
using System.Collections.Generic;

namespace TelveVia.App.Models
{
    public class BluetoothCharacteristicModel
    {
        public string Uuid { get; set; }
        public bool NotificationSubscribed { get; set; }
        public Queue<byte[]> ValuesQueue { get; set; }
        /// <summary>
        /// The platform's characteristic object.
        /// </summary>
        public object State { get; set; }
    }
}
