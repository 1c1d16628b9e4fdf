/*
 * Describes one GATT service for shared code: its UUID, its characteristic models, and the
 * platform service object in State.
 */
using System.Collections.ObjectModel;

namespace TelveVia.App.Models
{
    public class BluetoothServiceModel
    {
        public string Uuid { get; set; }
        public ObservableCollection<BluetoothCharacteristicModel> Characteristics { get; set; }
        /// <summary>
        /// The platform's service object.
        /// </summary>
        public object State { get; set; }
    }
}
