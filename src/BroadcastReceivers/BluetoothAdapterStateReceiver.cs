/*
 * Forwards each adapter state-change broadcast to the callback given at construction, as the State
 * read from the intent.
 */
using System;
using Android.Bluetooth;
using Android.Content;

namespace TelveVia.App.Droid.BroadcastReceivers
{
    /// <summary>
    /// Hands each new adapter state from BluetoothAdapter.ActionStateChanged to the callback.
    /// </summary>
    public class BluetoothAdapterStateReceiver : BroadcastReceiver
    {
        private readonly Action<State> _stateChanged;

        public BluetoothAdapterStateReceiver(Action<State> stateChanged)
        {
            _stateChanged = stateChanged;
        }

        public override void OnReceive(Context context, Intent intent)
        {
            // A missing state extra gives -1, which is no named State value.
            _stateChanged((State)intent.GetIntExtra(BluetoothAdapter.ExtraState, -1));
        }
    }
}
