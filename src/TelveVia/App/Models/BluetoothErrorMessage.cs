/*
 * Wraps one Bluetooth error message string in a class.
 */
namespace TelveVia.App.Models
{
    public class BluetoothErrorMessage
    {
        public string Message { get; set; }
    }
}
