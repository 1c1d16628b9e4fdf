// Stand-in of Mono.Android's Android.Bluetooth and Android.Bluetooth.LE: the stand-in phone's adapter, its scanner
// over the nearby advertisers that StandIn.Phone places, and GATT with them; callbacks come on a background looper.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Android.Bluetooth.LE;
using Android.Content;
using StandIn;

namespace Android.Bluetooth
{
    public enum State { Off = 10, On = 12 }
    public enum ProfileState { Disconnected = 0, Connecting = 1, Connected = 2, Disconnecting = 3 }
    public enum ProfileType { Gatt = 7 }
    public enum GattStatus { Success = 0 }
    public enum GattWriteType { NoResponse = 1, Default = 2 }
    public enum GattServiceType { Primary = 0 }
    [Flags] public enum GattProperty { Write = 8, Notify = 16 }
    [Flags] public enum GattPermission { Write = 16 }
    [Flags] public enum GattDescriptorPermission { Write = 16 }

    public class BluetoothManager
    {
        public BluetoothAdapter Adapter => Phone.Adapter;

        public ProfileState GetConnectionState(BluetoothDevice device, ProfileType profile)
        {
            // The profile argument is ignored, and any open GATT object on the peripheral counts
            // as Connected; Android reports the profile's own state, including connecting and
            // disconnecting.
            lock (device.Peripheral.Connections)
                return device.Peripheral.Connections.Count > 0 ? ProfileState.Connected : ProfileState.Disconnected;
        }
    }

    public class BluetoothAdapter
    {
        public const string ActionRequestEnable = "android.bluetooth.adapter.action.REQUEST_ENABLE";
        public const string ActionStateChanged = "android.bluetooth.adapter.action.STATE_CHANGED";
        public const string ExtraState = "android.bluetooth.adapter.extra.STATE";

        internal readonly BluetoothLeScanner Scanner = new BluetoothLeScanner();

        public State State { get; internal set; }
        public bool IsEnabled => State == State.On;
        public BluetoothLeScanner BluetoothLeScanner => IsEnabled ? Scanner : null;

        /// <summary>
        /// The state changes at once with one broadcast, while Android turns on asynchronously and
        /// broadcasts the turning-on state (11) before On.
        /// </summary>
        public bool Enable() => SetState(State.On);
        public bool Disable() => SetState(State.Off);

        bool SetState(State state)
        {
            if (State == state)
                return true;
            State = state;
            if (state == State.Off)
                Scanner.StopAll();
            Android.App.Application.Context.SendBroadcast(new Intent(ActionStateChanged).PutExtra(ExtraState, (int)state));
            return true;
        }
    }

    public class BluetoothDevice
    {
        internal readonly Phone.Peripheral Peripheral;

        internal BluetoothDevice(Phone.Peripheral peripheral, string name, string address)
        {
            Peripheral = peripheral;
            Name = name;
            Address = address;
        }

        public string Name { get; }
        public string Address { get; }

        /// <summary>
        /// autoConnect is ignored and the connection always succeeds on the Bluetooth looper; on
        /// Android it can fail or never complete.
        /// </summary>
        public BluetoothGatt ConnectGatt(Context context, bool autoConnect, BluetoothGattCallback callback)
        {
            var gatt = new BluetoothGatt(this, callback);
            Phone.BluetoothLooper.Post(() =>
            {
                lock (Peripheral.Connections)
                    Peripheral.Connections.Add(gatt);
                callback.OnConnectionStateChange(gatt, GattStatus.Success, ProfileState.Connected);
            });
            return gatt;
        }
    }

    public class BluetoothGatt
    {
        /// <summary>The time a peripheral takes to acknowledge a write.</summary>
        const int ConnectionInterval = 50;

        internal readonly BluetoothGattCallback Callback;
        /// <summary>Notifying: the app asked for the characteristic's notifications; Subscribed: the peripheral sends them.</summary>
        internal readonly HashSet<BluetoothGattCharacteristic> Notifying = new HashSet<BluetoothGattCharacteristic>(), Subscribed = new HashSet<BluetoothGattCharacteristic>();
        bool writing;

        internal BluetoothGatt(BluetoothDevice device, BluetoothGattCallback callback)
        {
            Device = device;
            Callback = callback;
        }

        public BluetoothDevice Device { get; }
        /// <summary>
        /// Returns the peripheral's services even before DiscoverServices, while Android gives an
        /// empty list until discovery has completed.
        /// </summary>
        public IList<BluetoothGattService> Services => Device.Peripheral.Services;

        public bool DiscoverServices()
        {
            Phone.BluetoothLooper.Post(() => Callback.OnServicesDiscovered(this, GattStatus.Success));
            return true;
        }

        /// <summary>
        /// The peripheral receives the characteristic's value as one packet and acknowledges it a connection interval
        /// later; until then a further write is refused.
        /// </summary>
        public bool WriteCharacteristic(BluetoothGattCharacteristic characteristic)
        {
            lock (Device.Peripheral.Received)
            {
                if (writing)
                    return false;
                writing = true;
                Device.Peripheral.Received.Add(characteristic.GetValue().ToArray());
            }
            Task.Delay(ConnectionInterval).ContinueWith(_ => Phone.BluetoothLooper.Post(() =>
            {
                lock (Device.Peripheral.Received)
                    writing = false;
                Callback.OnCharacteristicWrite(this, characteristic, GattStatus.Success);
            }));
            return true;
        }

        /// <summary>Writing a characteristic's client configuration turns the peripheral's notifications on or off.</summary>
        public bool WriteDescriptor(BluetoothGattDescriptor descriptor)
        {
            // Takes effect at once and no descriptor-write callback follows, while Android reports
            // the result through the callback's onDescriptorWrite.
            lock (Device.Peripheral.Connections)
                _ = descriptor.Value[0] == 1 ? Subscribed.Add(descriptor.Characteristic) : Subscribed.Remove(descriptor.Characteristic);
            return true;
        }

        /// <summary>The characteristic is the peripheral's own, so it already holds the peripheral's value.</summary>
        public bool ReadCharacteristic(BluetoothGattCharacteristic characteristic) => true;

        public bool SetCharacteristicNotification(BluetoothGattCharacteristic characteristic, bool enable)
        {
            lock (Device.Peripheral.Connections)
                _ = enable ? Notifying.Add(characteristic) : Notifying.Remove(characteristic);
            return true;
        }

        public void Disconnect()
        {
            lock (Device.Peripheral.Connections)
                if (!Device.Peripheral.Connections.Remove(this))
                    return;
            Phone.BluetoothLooper.Post(() => Callback.OnConnectionStateChange(this, GattStatus.Success, ProfileState.Disconnected));
        }

        public void Close()
        {
            lock (Device.Peripheral.Connections)
                Device.Peripheral.Connections.Remove(this);
        }
    }

    public abstract class BluetoothGattCallback
    {
        public virtual void OnConnectionStateChange(BluetoothGatt gatt, GattStatus status, ProfileState newState) { }
        public virtual void OnServicesDiscovered(BluetoothGatt gatt, GattStatus status) { }
        public virtual void OnCharacteristicChanged(BluetoothGatt gatt, BluetoothGattCharacteristic characteristic) { }
        public virtual void OnCharacteristicWrite(BluetoothGatt gatt, BluetoothGattCharacteristic characteristic, GattStatus status) { }
    }

    public class BluetoothGattService
    {
        public BluetoothGattService(Java.Util.UUID uuid, GattServiceType serviceType) { Uuid = uuid; }

        public Java.Util.UUID Uuid { get; }
        public IList<BluetoothGattCharacteristic> Characteristics { get; } = new List<BluetoothGattCharacteristic>();

        public bool AddCharacteristic(BluetoothGattCharacteristic characteristic)
        {
            characteristic.Service = this;
            Characteristics.Add(characteristic);
            return true;
        }
    }

    public class BluetoothGattCharacteristic
    {
        byte[] value;
        readonly List<BluetoothGattDescriptor> descriptors = new List<BluetoothGattDescriptor>();

        /// <summary>
        /// Properties and permissions are discarded here, while Android keeps them for later
        /// queries.
        /// </summary>
        public BluetoothGattCharacteristic(Java.Util.UUID uuid, GattProperty properties, GattPermission permissions) { Uuid = uuid; }

        public Java.Util.UUID Uuid { get; }
        public BluetoothGattService Service { get; internal set; }
        public GattWriteType WriteType { get; set; }

        public bool SetValue(byte[] value)
        {
            this.value = value;
            return true;
        }

        public byte[] GetValue() => value;

        public bool AddDescriptor(BluetoothGattDescriptor descriptor)
        {
            descriptor.Characteristic = this;
            descriptors.Add(descriptor);
            return true;
        }

        public BluetoothGattDescriptor GetDescriptor(Java.Util.UUID uuid) => descriptors.FirstOrDefault(d => d.Uuid.Equals(uuid));
    }

    public class BluetoothGattDescriptor
    {
        public static IList<byte> EnableNotificationValue { get; } = new byte[] { 1, 0 };
        public static IList<byte> DisableNotificationValue { get; } = new byte[] { 0, 0 };

        internal byte[] Value;

        public BluetoothGattDescriptor(Java.Util.UUID uuid, GattDescriptorPermission permissions) { Uuid = uuid; }

        public Java.Util.UUID Uuid { get; }
        internal BluetoothGattCharacteristic Characteristic { get; set; }

        public bool SetValue(byte[] value)
        {
            Value = value;
            return true;
        }
    }
}

namespace Android.Bluetooth.LE
{
    public enum ScanMode { LowLatency = 2 }
    public enum ScanCallbackType { AllMatches = 1 }
    public enum ScanFailure { AlreadyStarted = 1 }

    public abstract class ScanCallback
    {
        public virtual void OnScanResult(ScanCallbackType callbackType, ScanResult result) { }
        public virtual void OnBatchScanResults(IList<ScanResult> results) { }
        public virtual void OnScanFailed([Android.Runtime.GeneratedEnum] ScanFailure errorCode) { }
    }

    /// <summary>Reports each nearby advertiser that a filter lets through, also those that appear during the scan.</summary>
    public class BluetoothLeScanner
    {
        readonly Dictionary<ScanCallback, IList<ScanFilter>> scans = new Dictionary<ScanCallback, IList<ScanFilter>>();

        /// <summary>
        /// The settings are ignored, and a callback already scanning just gets new filters and a
        /// fresh report; Android rejects a second start with the same callback through OnScanFailed
        /// with AlreadyStarted.
        /// </summary>
        public void StartScan(IList<ScanFilter> filters, ScanSettings settings, ScanCallback callback)
        {
            lock (scans)
                scans[callback] = filters;
            lock (Phone.Nearby)
                foreach (var peripheral in Phone.Nearby)
                    Report(callback, peripheral.Device);
        }

        public void StopScan(ScanCallback callback)
        {
            lock (scans)
                scans.Remove(callback);
        }

        internal void StopAll()
        {
            lock (scans)
                scans.Clear();
        }

        internal void Advertise(BluetoothDevice device)
        {
            lock (scans)
                foreach (var callback in scans.Keys)
                    Report(callback, device);
        }

        void Report(ScanCallback callback, BluetoothDevice device) => Phone.BluetoothLooper.Post(() =>
        {
            lock (scans)
                if (!scans.TryGetValue(callback, out var filters) || filters.Count > 0 && !filters.Any(f => f.Matches(device)))
                    return;
            callback.OnScanResult(ScanCallbackType.AllMatches, new ScanResult(device));
        });
    }

    public class ScanFilter
    {
        string name, address;

        internal bool Matches(BluetoothDevice device) => (name == null || name == device.Name) && (address == null || address == device.Address);

        public class Builder
        {
            readonly ScanFilter filter = new ScanFilter();

            public Builder SetDeviceName(string deviceName) { filter.name = deviceName; return this; }
            public Builder SetDeviceAddress(string deviceAddress) { filter.address = deviceAddress; return this; }
            public ScanFilter Build() => filter;
        }
    }

    public class ScanSettings
    {
        public class Builder
        {
            public Builder SetScanMode(ScanMode scanMode) => this;
            public ScanSettings Build() => new ScanSettings();
        }
    }

    public class ScanResult
    {
        internal ScanResult(BluetoothDevice device)
        {
            Device = device;
            // The RSSI is the fixed value the peripheral was placed with, unlike a radio reading
            // that varies from result to result.
            Rssi = device.Peripheral.Rssi;
            ScanRecord = new ScanRecord(device.Peripheral.Record);
        }

        public BluetoothDevice Device { get; }
        public int Rssi { get; }
        public ScanRecord ScanRecord { get; }
    }

    public class ScanRecord
    {
        readonly byte[] bytes;

        internal ScanRecord(byte[] bytes) { this.bytes = bytes; }

        public byte[] GetBytes() => bytes;
    }
}
