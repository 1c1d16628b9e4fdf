/*
 * Scans for Bluetooth Low Energy peripherals on Android and keeps a table of the ones it has seen.
 * It also drives GATT connections, service discovery, reads, chunked writes and notification
 * subscriptions for them. Scan results arrive through the ScanCallback overrides and update
 * VisibleClients. ConnectToClient stops the scan and opens a GATT connection whose callbacks
 * return through BhBluetoothGattCallback into HandleGattConnectedEvent and
 * HandleGattDisconnectedEvent. VisibleClients, _gattClients and IsScanning are shared between
 * caller threads and Android callback threads and are guarded by _syncObj. Changes reach the rest
 * of the app as Xamarin.Forms MessagingCenter messages, and a disconnect restarts scanning after a
 * pause.
 */
#pragma warning disable CS0618
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Diagnostics;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Android.App;
using Android.Bluetooth;
using Android.Bluetooth.LE;
using Android.Content;
using Android.Content.PM;
using Android.OS;
using Android.Runtime;
using TelveVia.App.Droid.BroadcastReceivers;
using TelveVia.App.Interfaces;
using TelveVia.App.Models;
using Xamarin.Forms;

namespace TelveVia.App.Droid.Services
{
    /// <summary>
    /// The service is its own scan callback: this instance is passed to StartScan and StopScan, so
    /// scan results and failures land in the overrides below.
    /// </summary>
    public class BluetoothSmartService : ScanCallback, IBluetoothSmartService
    {
        #region Types

        public class DeviceDiscoveredEventArgs : EventArgs
        {
            public BluetoothDevice Device;
            public int Rssi;
            public byte[] ScanRecord;
        }

        public class DeviceConnectionEventArgs : EventArgs
        {
            public BluetoothDevice Device;
        }

        public class ServiceDiscoveredEventArgs : EventArgs
        {
            public BluetoothGatt Gatt;
        }

        #endregion

        #region Protected Members, Internal

        /// <summary>
        /// Guards VisibleClients, _gattClients and IsScanning. Monitor locks are reentrant, so code
        /// holding this lock can still call StopScanning or StartScanningInternal, which take it
        /// again on the same thread.
        /// </summary>
        private object _syncObj = new object();

        /// <summary>
        /// Empty means multi-device mode, where scans match a fixed device name. A non-empty value
        /// is a device address that replaces the name filter when the next scan starts.
        /// </summary>
        private string _macFilter = "";
        /// <summary>
        /// Open GATT handles keyed by device address, added when a connection reports connected.
        /// Reads, writes and subscriptions all require an entry here.
        /// </summary>
        private readonly Dictionary<string, BluetoothGatt> _gattClients;

        protected const int _scanTimeout = 10000;
        private Timer _monitor;

        protected BluetoothManager _manager = null;
        protected BluetoothAdapter _adapter = null;
        protected BluetoothLeScanner _scanner = null;
        protected BhBluetoothGattCallback _gattCallback = null;
        protected State _lastAdapterState;

        private BluetoothAdapterStateReceiver _stateReceiver = null;

        /// <summary>
        /// Request code that OnActivityResult matches to recognise the result of the
        /// enable-Bluetooth prompt.
        /// </summary>
        static readonly int REQUEST_ENABLE_BT = 1;
        private bool IsWaitingForResult;
        /// <summary>
        /// RequestBtEnable awaits this while the system prompt is open, and OnActivityResult
        /// completes it.
        /// </summary>
        private TaskCompletionSource<bool> _enableAdapterTaskCompletionSource;
        /// <summary>
        /// Only one write can be awaited at a time. Each chunk of WriteValue replaces this source,
        /// and the write and disconnect callbacks complete whichever one is current.
        /// </summary>
        private TaskCompletionSource<bool> _writeTaskCompletionSource;

        /// <summary>
        /// Keyed by device address. Entries come from scan results and are removed by the 22-second
        /// trim, by disconnects and by StopScanning.
        /// </summary>
        public Dictionary<string, BluetoothClientModel> VisibleClients { get; }

        protected Dictionary<Android.Bluetooth.BluetoothDevice, IList<Android.Bluetooth.BluetoothGattService>> _services = new Dictionary<Android.Bluetooth.BluetoothDevice, IList<Android.Bluetooth.BluetoothGattService>>();
        public Dictionary<Android.Bluetooth.BluetoothDevice, IList<Android.Bluetooth.BluetoothGattService>> Services
        {
            get
            {
                return _services;
            }
        }

        protected bool _isScanning = false;
        public bool IsScanning { get { return _isScanning; } set { _isScanning = value; } }

        #endregion

        #region Events

        #pragma warning disable CS0067
        public event EventHandler ScanTimeoutElapsed = delegate { };
        public event EventHandler<DeviceDiscoveredEventArgs> DeviceDiscovered = delegate { };
        public event EventHandler<DeviceConnectionEventArgs> DeviceConnected = delegate { };
        public event EventHandler<DeviceConnectionEventArgs> DeviceDisconnected = delegate { };
        public event EventHandler<ServiceDiscoveredEventArgs> ServiceDiscovered = delegate { };
        #pragma warning restore CS0067

        #endregion

        #region Construction

        /// <summary>
        /// Without the low-energy feature the constructor returns at once, leaving the adapter,
        /// both dictionaries and the GATT callback null, so IsCapable reports false. Otherwise it
        /// registers a receiver that feeds adapter state changes to StateUpdated. It also
        /// subscribes to activity results that arrive as ON_ACTIVITY_RESULT messages.
        /// </summary>
        public BluetoothSmartService()
        {
            if (!Android.App.Application.Context.PackageManager.HasSystemFeature(PackageManager.FeatureBluetoothLe))
            {
                return;
            }
            
            _manager = (BluetoothManager) Android.App.Application.Context.GetSystemService(Context.BluetoothService);
            _adapter = _manager.Adapter;
            _scanner = _manager.Adapter.BluetoothLeScanner;
            _stateReceiver = new BluetoothAdapterStateReceiver(StateUpdated);

            MainActivity.AppContext.RegisterReceiver(_stateReceiver, new IntentFilter(BluetoothAdapter.ActionStateChanged));
            _lastAdapterState = _manager.Adapter.State;
            VisibleClients = new Dictionary<string, BluetoothClientModel>();
            _gattClients = new Dictionary<string, BluetoothGatt>();
            _gattCallback = new BhBluetoothGattCallback(this);
            
            MessagingCenter.Subscribe<ActivityResult>(this, "ON_ACTIVITY_RESULT", OnActivityResult, null);
        }

        /// <summary>
        /// Only acts while RequestBtEnable is waiting and the result carries request code 1.
        /// Completing the source ends that wait, and RequestBtEnable then reads the adapter itself
        /// for its answer.
        /// </summary>
        private void OnActivityResult(ActivityResult activityResult)
        {
            if (IsWaitingForResult && activityResult.RequestCode == REQUEST_ENABLE_BT)
            {
                // User chose to enable Bluetooth.
                _enableAdapterTaskCompletionSource?.SetResult(true);
                _enableAdapterTaskCompletionSource = null;
                return;
            }
        }

        #endregion

        #region Backend communication

        /// <summary>
        /// Requires Android 5.0 (Lollipop) or later, the low-energy feature and an adapter. Any
        /// exception during the check counts as not capable.
        /// </summary>
        private bool CheckBluetoothCapable()
        {
            try
            {
                return Build.VERSION.SdkInt >= BuildVersionCodes.Lollipop && Android.App.Application.Context.PackageManager.HasSystemFeature(PackageManager.FeatureBluetoothLe) && _adapter != null;
            }
            catch (Exception)
            {
                return false;
            }
        }

        public bool IsCapable
        {
            get { return CheckBluetoothCapable(); }
        }
        /// <summary>
        /// The short-circuit keeps _adapter from being read when the service is not capable, for
        /// example after the constructor returned early.
        /// </summary>
        public bool IsPoweredOn
        {
            get { return IsCapable && _adapter.IsEnabled; }
        }

        public string UnsupportedMessage
        {
            get
            {
                if (!IsCapable)
                {
                    return "Your device does not support Bluetooth Smart, You need at least Android version 5.0 and a compatible device to use Bluetooth Smart";
                }

                return "";
            }
        }


        /// <summary>
        /// Called by the state receiver. Any state other than On, such as TurningOff, stops a
        /// running scan, and stopping also forgets every visible client.
        /// </summary>
        public void StateUpdated(State newState)
        {
            _lastAdapterState = newState;
            if (IsScanning)
            {
                if (newState != State.On)
                {
                    StopScanning();
                }
            }
        }

        /// <summary>
        /// With force, Enable is called directly and its return value is passed back. Otherwise the
        /// system enable prompt opens and the call waits for OnActivityResult. A second caller
        /// while the prompt is open does not wait. Apart from the forced case, the answer is the
        /// adapter's IsEnabled value read at the end.
        /// </summary>
        public async Task<bool> RequestBtEnable(bool force = false)
        {
            if (!_adapter.IsEnabled)
            {
                if (force)
                    return _adapter.Enable();

                if (!IsWaitingForResult)
                {
                    IsWaitingForResult = true;
                    _enableAdapterTaskCompletionSource = new TaskCompletionSource<bool>();

                    Intent enableBtIntent = new Intent(BluetoothAdapter.ActionRequestEnable);
                    ((Android.App.Activity)MainActivity.AppContext).StartActivityForResult(enableBtIntent, REQUEST_ENABLE_BT);
                    await _enableAdapterTaskCompletionSource.Task;
                    IsWaitingForResult = false;
                }
            }
            
            return _adapter.IsEnabled;
        }

        /// <summary>
        /// Only a forced change touches the adapter. If the adapter is already in the requested
        /// state it returns true; otherwise it returns the result of Enable or Disable. Without
        /// force it returns false and changes nothing.
        /// </summary>
        public async Task<bool> SetAdapterState(bool enabled, bool force = false)
        {
            if (force)
            {
                if (enabled == _adapter.IsEnabled)
                    return true;

                if (enabled)
                {
                    return _adapter.Enable();
                }
                else
                {
                    return _adapter.Disable();
                }
            }

            return await Task.FromResult(false);
        }

        /// <summary>
        /// Marks the matching visible client connected under the lock. A repeated connected
        /// callback for an already connected client returns early, so discovery and the message
        /// happen once per connection. Discovery starts outside the lock and its result returns in
        /// OnServicesDiscovered. A connection from an address missing from VisibleClients is
        /// neither recorded nor announced.
        /// </summary>
        public void HandleGattConnectedEvent(BluetoothGatt gatt)
        {
            BluetoothClientModel clientModel = null;
            lock (_syncObj)
            {
                if (VisibleClients.ContainsKey(gatt.Device.Address))
                {
                    clientModel = VisibleClients[gatt.Device.Address];
                    if (clientModel.IsConnected)
                        return;
                    clientModel.IsConnecting = false;
                    clientModel.IsConnected = true;
                }
            }

            if (clientModel != null)
            {
                gatt.DiscoverServices();
                lock (_syncObj)
                {
                    if (!_gattClients.ContainsKey(gatt.Device.Address))
                        _gattClients.Add(gatt.Device.Address, gatt);
                }

                // The message is posted from a pool thread, so subscribers do not run on the GATT
                // callback thread.
                ThreadPool.QueueUserWorkItem(o =>
                {
                    MessagingCenter.Send(clientModel, "DEVICE_CONNECTED");
                });
            }
            else
            {
                Debugger.Break();
            }
        }

        /// <summary>
        /// Runs after the callback has already closed the handle. For an address unknown to
        /// VisibleClients it only closes the handle. Otherwise DisconnectFromClient resets the
        /// client, notifies subscribers and restarts scanning. As an async void method, the
        /// callback does not wait for it.
        /// </summary>
        public async void HandleGattDisconnectedEvent(BluetoothGatt gatt)
        {
            string identifier = gatt.Device.Address;
            BluetoothClientModel clientModel = null;
            lock (_syncObj)
            {
                if (!VisibleClients.ContainsKey(identifier))
                {
                    gatt.Close();
                    return;
                }
                clientModel = VisibleClients[identifier];
            }
            await DisconnectFromClient(clientModel);
        }

        /// <summary>
        /// The order matters. A running scan returns true before capability is checked, and a
        /// powered-off adapter first goes through RequestBtEnable with force passed along.
        /// StartScanningInternal re-checks the adapter under the lock, because its state can change
        /// during the await.
        /// </summary>
        public async Task<bool> StartScanning(bool force = false)
        {
            lock (_syncObj)
            {
                if (IsScanning)
                    return true;
            }
            if (!IsCapable)
                return false;

            if (!_adapter.IsEnabled)
            {
                bool poweredOn = await RequestBtEnable(force);
                if (!poweredOn)
                    return false;
            }

            return StartScanningInternal();
        }
        /// <summary>
        /// Assumes capability was already checked. IsScanning is set before the scan starts, so
        /// concurrent callers see it as running. It then trims stale clients and starts a
        /// low-latency scan filtered by _macFilter or, when that is empty, by a fixed device name.
        /// </summary>
        private bool StartScanningInternal()
        {
            lock (_syncObj)
            {
                if (!_adapter.IsEnabled)
                    return false;
                if (IsScanning)
                    return true;
                IsScanning = true;

                // Trim down visible clients list.
                var clientsToDelete = VisibleClients.ToList().Where(c => (c.Value.State is BluetoothDevice && (DateTime.Now - c.Value.LastSeen).TotalSeconds > 22.0 && !c.Value.IsConnected)).ToList();
                foreach (var client in clientsToDelete)
                    VisibleClients.Remove(client.Key);

                ScanSettings settings = new ScanSettings.Builder()
                          .SetScanMode(Android.Bluetooth.LE.ScanMode.LowLatency)
                          .Build();
                // An address filter restricts the scan to the single device chosen by
                // SetSingleDeviceMode.
                if (!string.IsNullOrEmpty(_macFilter))
                {
                    List<ScanFilter> filters = new List<ScanFilter>();
                    filters.Add(new ScanFilter.Builder().SetDeviceAddress(_macFilter).Build());
                    _adapter.BluetoothLeScanner.StartScan(filters, settings, this);
                }
                else
                {
                    List<ScanFilter> filters = new List<ScanFilter>();
                    filters.Add(new ScanFilter.Builder().SetDeviceName("G5").Build());
                    _adapter.BluetoothLeScanner.StartScan(filters, settings, this);
                }
                return true;
            }
        }

        /// <summary>
        /// Results the scanner delivers in batches are fed one at a time through OnScanResult, so
        /// both paths update the table the same way.
        /// </summary>
        public override void OnBatchScanResults(IList<ScanResult> results)
        {
            base.OnBatchScanResults(results);
            foreach (var result in results)
            {
                OnScanResult(ScanCallbackType.AllMatches, result);
            }
        }

        /// <summary>
        /// Keeps only results that carry manufacturer-specific data and one of two fixed device
        /// names. Any exception while reading the result, such as a missing scan record, drops that
        /// result silently.
        /// </summary>
        public override void OnScanResult(ScanCallbackType callbackType, ScanResult result)
        {
            base.OnScanResult(callbackType, result);

            // Several broadcasters can have the same device name. Need to be more specific by using 
            // the device address reported in the ScanResult.
            BluetoothDevice device = result.Device;

            int rssi = result.Rssi;
            byte[] bytes = result.ScanRecord.GetBytes();

            try
            {
                // LegacyScanRecord extracts the manufacturer-specific data from the raw
                // advertisement bytes; null means none was found.
                byte[] manufacturerBytes = LegacyScanRecord.ParseFromBytes(bytes).GetManufacturerSpecificData();

                if (manufacturerBytes != null && ((device.Name == "BHT@G") || device.Name == "G5"))
                {
                    BluetoothClientModel client = new BluetoothClientModel
                    {
                        Name = device.Name,
                        Identifier = device.Address,
                        MacAddress = device.Address,
                        SignalStrength = rssi,
                        LastSeen = DateTime.Now,
                        State = device,
                        IsConnected = false,
                        LastConnectionAttempt = DateTime.MinValue,
                        ManufacturerSpecificBytes = manufacturerBytes,
                        Services = new ObservableCollection<BluetoothServiceModel>()
                    };

                    // A known address is updated in place rather than replaced, so the instance
                    // already sent to subscribers stays the one in the table.
                    lock (_syncObj)
                    {
                        if (VisibleClients.ContainsKey(client.Identifier))
                        {
                            BluetoothClientModel existing = VisibleClients[client.Identifier];
                            existing.Name = client.Name;
                            existing.MacAddress = client.MacAddress;
                            existing.SignalStrength = client.SignalStrength;
                            existing.LastSeen = client.LastSeen;
                            existing.ManufacturerSpecificBytes = client.ManufacturerSpecificBytes;

                            if (existing.State != client.State)
                            {
                                existing.State = client.State;
                            }

                            existing.IsConnected = client.IsConnected;
                            existing.IsConnecting = client.IsConnecting;
                            // When cache is set to 1ms, response running through previous connection logic is still considered valid and causes crash.
                            existing.LastConnectionAttempt = DateTime.MinValue; // Cached value is no longer valid.
                            client = existing;
                        }
                        else
                            VisibleClients.Add(client.Identifier, client);
                    }

                    // Send notification of visible client.
                    ThreadPool.QueueUserWorkItem(o =>
                    {
                        MessagingCenter.Send(client, "DEVICE_DISCOVERED");
                    });
                }
                else
                {
                    // In single-device mode, a result from the chosen address that lacks the data
                    // or the name is reported as an error. That message is sent directly on the
                    // scan callback thread, not from the pool.
                    if (!string.IsNullOrEmpty(_macFilter) && device.Address == _macFilter)
                    {
                        MessagingCenter.Send<BluetoothErrorMessage>(new BluetoothErrorMessage() { Message = "DEVICE_DISCOVERED_NO_MANUFACTURER_DATA" }, "DEVICE_DISCOVERED_NO_MANUFACTURER_DATA");
                    }
                }

            }
            catch (Exception)
            {
            }
        }

        /// <summary>
        /// AlreadyStarted is ignored because a scan is already running. Other failures wait 100 ms
        /// and restart through ResetScanning, which does nothing unless IsScanning is set and the
        /// adapter is on.
        /// </summary>
        public override async void OnScanFailed([GeneratedEnum] ScanFailure errorCode)
        {
            base.OnScanFailed(errorCode);
            if (errorCode == ScanFailure.AlreadyStarted)
                return;
            await Task.Delay(100);
            ResetScanning();
        }

        /// <summary>
        /// Does nothing unless IsScanning is set. ConnectToClient calls it while holding the lock
        /// and afterwards re-adds its client, because of the clearing below.
        /// </summary>
        public void StopScanning()
        {
            lock (_syncObj)
            {
                if (IsScanning)
                {
                    if (_adapter.IsEnabled)
                        _adapter.BluetoothLeScanner?.StopScan(this);
                    IsScanning = false;
                    // Stopping forgets every visible client and every GATT handle, so clients
                    // connected before this call are disconnected first; the disconnect callback
                    // closes their handles.
                    foreach (BluetoothGatt gatt in _gattClients.Values)
                        gatt.Disconnect();
                    VisibleClients.Clear();
                    _gattClients.Clear();
                }
            }
        }

        /// <summary>
        /// Restarts a running scan so a changed _macFilter or a failed scan takes effect. Unlike
        /// StopScanning it keeps clients and handles. It returns false when no scan was running or
        /// the adapter is off.
        /// </summary>
        private bool ResetScanning()
        {
            lock (_syncObj)
            {
                if (IsScanning && _adapter.IsEnabled)
                {
                    if (_adapter.IsEnabled)
                        _adapter.BluetoothLeScanner?.StopScan(this);
                    IsScanning = false;
                    return StartScanningInternal();
                }
            }
            return false;
        }

        /// <summary>
        /// Takes the native device from the model or, if the model's State holds none, from the
        /// stored entry with the same address; with no device anywhere the entry is dropped and
        /// false returned. A connected client returns false. A client still connecting returns true
        /// while its attempt is under 20 seconds old. Otherwise scanning stops and a connection
        /// starts with autoConnect false.
        /// </summary>
        public async Task<bool> ConnectToClient(BluetoothClientModel client)
        {
            lock (_syncObj)
            {
                if (client == null)
                    return false;

                try
                {
                    // Get a valid BluetoothDevice to work with.
                    BluetoothDevice device = client.State as BluetoothDevice;
                    if (device == null)
                    {
                        // Look up stored copy with valid state if available.
                        if (VisibleClients.ContainsKey(client.Identifier))
                        {
                            BluetoothClientModel storedClient = VisibleClients[client.Identifier];
                            device = storedClient.State as BluetoothDevice;
                            if (device == null)
                            {
                                // BluetoothGatt will not connect from Id alone. Must have client with valid rssi value and target manufacturer data.
                                VisibleClients.Remove(client.Identifier);
                                return false;
                            }
                        }
                        else
                        {
                            // BluetoothGatt will not connect from Id alone. Must have client with valid rssi value and target manufacturer data.
                            VisibleClients.Remove(client.Identifier);
                            return false;
                        }
                    }

                    if (!VisibleClients.ContainsKey(client.Identifier))
                        return false;

                    // From here on the table's instance is used, so the flags set below are the
                    // ones the GATT callbacks read.
                    client = VisibleClients[client.Identifier];


                    // Check whether already connected
                    if (client.IsConnected)
                    {
                        return false;
                    }

                    // Check whether attempting to connect.
                    if (!client.IsConnecting)
                    {
                        // Stop scans for other peripherals
                        StopScanning();

                        // StopScanning has just cleared VisibleClients, so the client is added
                        // back; without it, HandleGattConnectedEvent would not find the address.
                        if (!VisibleClients.ContainsKey(client.Identifier))
                            VisibleClients.Add(client.Identifier, client);
                        // The outcome arrives later in OnConnectionStateChange; returning true
                        // only means the attempt started.
                        device.ConnectGatt(Android.App.Application.Context, false, _gattCallback);
                        client.IsConnecting = true;
                        client.LastConnectionAttempt = DateTime.Now;

                        return true;
                    }
                    else
                    {
                        // Already attempting to connect a connection, as long as it has been through the CONNECT_DEVICE_TIMEOUT process, let it finish before continuing.
                        if (client.LastConnectionAttempt != DateTime.MinValue && (DateTime.Now - client.LastConnectionAttempt).TotalSeconds < 20.0)
                        {
                            // For example, an attempt started 5 seconds ago returns true here. One
                            // started 25 seconds ago, or one whose time a scan result reset to
                            // MinValue, falls through to DisconnectFromClient below.
                            return true;
                        }
                    }
                }
                catch (Exception)
                {
                }
            }
            // Reached after an exception or a stale connecting attempt. The await sits outside the
            // lock because C# does not allow await inside a lock statement.
            await DisconnectFromClient(client);
            return false;
        }

        /// <summary>
        /// Resets the model, removes it from both tables and announces DEVICE_DISCONNECTED, then
        /// clears its service and characteristic models. It disconnects the handle if the system
        /// still reports the device connected, waits three seconds and restarts scanning. Without a
        /// device or a recorded handle it only clears the two flags and returns false. Exceptions
        /// in the final step are ignored.
        /// </summary>
        public async Task<bool> DisconnectFromClient(BluetoothClientModel client)
        {
            BluetoothDevice device = client.State as BluetoothDevice;

            BluetoothGatt gattClient;
            lock (_syncObj)
            {
                // Remove damaged state/client, so discovery process can clean up and establish a clean new slate.
                if (device == null || !_gattClients.ContainsKey(client.Identifier))
                {
                    client.IsConnecting = false;
                    client.IsConnected = false;
                    return false;
                }

                gattClient = _gattClients[client.Identifier];

                client.IsConnecting = false;
                client.IsConnected = false;
                client.LastConnectionAttempt = DateTime.MinValue;
                client.LastSeen = DateTime.Now;
                VisibleClients.Remove(client.Identifier);
                client.State = null;
                if (_gattClients.ContainsKey(client.Identifier))
                    _gattClients.Remove(client.Identifier);
                // Send notification of lost connection.
                ThreadPool.QueueUserWorkItem(o =>
                {
                    MessagingCenter.Send(client, "DEVICE_DISCONNECTED");
                });
            }

            // Unsubscribe from all characteristics before disconnecting.
            foreach (BluetoothServiceModel service in client.Services)
            {
                foreach (BluetoothCharacteristicModel characteristic in service.Characteristics)
                {
                    // There is no native way to specifically obtain and unsubscribe from all characteristics. This will effectively unsubscribe from any characteristic.
                    if (characteristic.NotificationSubscribed)
                    {
                        await SubscribeNotification(client, service, characteristic, false);
                    }
                    characteristic.State = null;
                }
                service.Characteristics.Clear();
            }
            client.Services.Clear();

            try
            {
                // Dispose of GattClient!
                if (_manager.GetConnectionState(device, Android.Bluetooth.ProfileType.Gatt) == ProfileState.Connected)
                {
                    gattClient?.Disconnect();
                }
                // The three-second pause comes before scanning restarts. Because force is false, a
                // powered-off adapter leads to the enable prompt rather than a direct enable.
                await Task.Delay(3000);
                await StartScanning(force: false); // reboot scanner
            }
            catch (Exception)
            {
            }

            return true;
        }

        /// <summary>
        /// Fails at once when any model lacks its native object or the client has no handle. A
        /// 45-byte value gives 45 / 20 = 2 with remainder 5, so 3 chunks of 20, 20 and 5 bytes. An
        /// empty value gives 0 chunks and returns true without writing. Two writes must not
        /// overlap, since they share _writeTaskCompletionSource.
        /// </summary>
        public async Task<bool> WriteValue(BluetoothClientModel clientModel, BluetoothServiceModel serviceModel, BluetoothCharacteristicModel characteristicModel, byte[] value, bool withResponse = false)
        {
            BluetoothDevice peripheral = clientModel.State as BluetoothDevice;
            BluetoothGattService service = serviceModel.State as BluetoothGattService;
            BluetoothGattCharacteristic characteristic = characteristicModel.State as BluetoothGattCharacteristic;

            if (peripheral == null || service == null || characteristic == null || !_gattClients.ContainsKey(clientModel.Identifier))
                return false;

            characteristic.WriteType = withResponse ? GattWriteType.Default : GattWriteType.NoResponse;

            int packets = value.Length / 20;
            if (value.Length % 20 != 0)
                packets++;

            // Break up value into packets of 20 bytes.
            for (int counter = 0; counter < packets; counter++)
            {
                if (counter > 0)
                    await Task.Delay(20);
                // Skip/Take yields the chunk at offset counter*20; the last chunk may be shorter
                // than 20 bytes. Each chunk waits for the previous write to complete, and a chunk
                // that is refused or fails ends the write with false.
                var packet = value.Skip(counter * 20).Take(20).ToArray();
                characteristic.SetValue(packet);
                // RunContinuationsAsynchronously keeps the rest of the loop off the callback
                // thread that completes this source.
                _writeTaskCompletionSource = new TaskCompletionSource<bool>(TaskCreationOptions.RunContinuationsAsynchronously);
                if (!_gattClients[clientModel.Identifier].WriteCharacteristic(characteristic) || !await _writeTaskCompletionSource.Task)
                    return false;
            }

            return true;
        }

        /// <summary>
        /// Needs the native objects stored by scanning and OnServicesDiscovered, plus a recorded
        /// handle; without them it returns false.
        /// </summary>
        public Task<bool> ReadValue(BluetoothClientModel clientModel, BluetoothServiceModel serviceModel, BluetoothCharacteristicModel characteristicModel)
        {
            BluetoothDevice peripheral = clientModel.State as BluetoothDevice;
            BluetoothGattService service = serviceModel.State as BluetoothGattService;
            BluetoothGattCharacteristic characteristic = characteristicModel.State as BluetoothGattCharacteristic;

            if (peripheral == null || service == null || characteristic == null || !_gattClients.ContainsKey(clientModel.Identifier))
                return Task.FromResult(false);

            // The read is asynchronous; true only means the request was issued.
            _gattClients[clientModel.Identifier].ReadCharacteristic(characteristic);
            return Task.FromResult(true);
        }

        /// <summary>
        /// Needs the same native objects and handle as ReadValue. DisconnectFromClient calls it
        /// with subscribe false to turn off active notifications.
        /// </summary>
        public Task<bool> SubscribeNotification(BluetoothClientModel clientModel, BluetoothServiceModel serviceModel, BluetoothCharacteristicModel characteristicModel, bool subscribe)
        {
            BluetoothDevice peripheral = clientModel.State as BluetoothDevice;
            BluetoothGattService service = serviceModel.State as BluetoothGattService;
            BluetoothGattCharacteristic characteristic = characteristicModel.State as BluetoothGattCharacteristic;

            if (peripheral == null || service == null || characteristic == null || !_gattClients.ContainsKey(clientModel.Identifier))
                return Task.FromResult(false);

            // The local notification flag is set and the client configuration descriptor is
            // written, so the remote device sends or stops its notifications; the model flag is
            // updated whatever the result.
            bool result = _gattClients[clientModel.Identifier].SetCharacteristicNotification(characteristic, subscribe);
            BluetoothGattDescriptor descriptor = characteristic.GetDescriptor(Java.Util.UUID.FromString("00002902-0000-1000-8000-00805f9b34fb"));
            result = result && descriptor != null && descriptor.SetValue((subscribe ? BluetoothGattDescriptor.EnableNotificationValue : BluetoothGattDescriptor.DisableNotificationValue).ToArray())
                && _gattClients[clientModel.Identifier].WriteDescriptor(descriptor);
            characteristicModel.NotificationSubscribed = subscribe;

            return Task.FromResult(result);
        }

        /// <summary>
        /// A new address restarts a running scan at once; when no scan is running, the filter
        /// applies at the next start. Passing the current address again does nothing.
        /// </summary>
        public Task<bool> SetSingleDeviceMode(BluetoothClientModel clientModel)
        {
            if (_macFilter != clientModel.Identifier)
            {
                _macFilter = clientModel.Identifier;
                ResetScanning();
            }
            return Task.FromResult(true);
        }

        /// <summary>
        /// Clearing the filter returns scans to the fixed device-name filter, again restarting only
        /// a running scan.
        /// </summary>
        public Task<bool> SetMultiDeviceMode()
        {
            if (_macFilter != "")
            {
                _macFilter = "";
                ResetScanning();
            }
            return Task.FromResult(true);
        }

        /// <summary>
        /// Routes GATT callbacks from the system back into the owning service, which shares its
        /// tables and lock with this class.
        /// </summary>
        protected class BhBluetoothGattCallback : BluetoothGattCallback
        {
            protected BluetoothSmartService _parent;
            
            public BhBluetoothGattCallback(BluetoothSmartService parent)
            {
                _parent = parent;
            }

            /// <summary>
            /// Only Connected and Disconnected lead to work; the two intermediate states are
            /// ignored.
            /// </summary>
            public override void OnConnectionStateChange(BluetoothGatt gatt, GattStatus status, ProfileState newState)
            {
                base.OnConnectionStateChange(gatt, status, newState);
                switch (newState)
                {
                        case ProfileState.Connected:
                        {
                            _parent.HandleGattConnectedEvent(gatt);
                            break;
                        }
                        case ProfileState.Connecting:
                        {
                            break;
                        }
                        case ProfileState.Disconnected:
                        {
                            // The handle is closed before the parent handles the disconnect, so
                            // the parent must not use it for GATT operations. A write waiting for
                            // its completion fails.
                            gatt.Close();
                            _parent._writeTaskCompletionSource?.TrySetResult(false);
                            _parent.HandleGattDisconnectedEvent(gatt);
                            break;
                        }
                        case ProfileState.Disconnecting:
                        {
                            break;
                        }
                }
            }

            public override void OnCharacteristicWrite(BluetoothGatt gatt, BluetoothGattCharacteristic characteristic, GattStatus status)
            {
                base.OnCharacteristicWrite(gatt, characteristic, status);
                _parent._writeTaskCompletionSource?.TrySetResult(status == GattStatus.Success);
            }

            /// <summary>
            /// Finds the service and characteristic models by the 16-bit strings from
            /// Get16bitUuidStr, the same keys OnServicesDiscovered stored, and queues the new
            /// value. The message carries only the client, so receivers must check the
            /// characteristics' queues for new data.
            /// </summary>
            public override void OnCharacteristicChanged(BluetoothGatt gatt, BluetoothGattCharacteristic characteristic)
            {
                base.OnCharacteristicChanged(gatt, characteristic);

                BluetoothDevice peripheral = gatt.Device;
                string peripheralAddress = gatt.Device.Address;

                byte[] data = characteristic.GetValue();

                if (peripheral != null && data != null)
                {
                    BluetoothClientModel clientModel = null;

                    lock (_parent._syncObj)
                    {
                        if (!_parent.VisibleClients.ContainsKey(peripheralAddress))
                            return;

                        clientModel = _parent.VisibleClients[peripheralAddress];
                        BluetoothServiceModel serviceModel = clientModel.Services.First(x => x.Uuid == Get16bitUuidStr(characteristic.Service.Uuid));
                        BluetoothCharacteristicModel characteristicModel = serviceModel.Characteristics.First(x => x.Uuid == Get16bitUuidStr(characteristic.Uuid));
                        characteristicModel.ValuesQueue.Enqueue(data);
                    }

                    ThreadPool.QueueUserWorkItem(o =>
                    {
                        MessagingCenter.Send(clientModel, "CHARACTERISTIC_UPDATED");
                    });
                }
            }

            /// <summary>
            /// Builds service and characteristic models that hold the native objects needed by
            /// reads, writes and subscriptions, appends them to the client's Services collection,
            /// and then announces them.
            /// </summary>
            public override void OnServicesDiscovered(BluetoothGatt gatt, GattStatus status)
            {
                base.OnServicesDiscovered(gatt, status);

                string peripheralIdentifier = gatt.Device.Address;

                BluetoothClientModel clientModel = null;

                lock (_parent._syncObj)
                {
                    // The client may have been removed, for instance by a scan stop, before
                    // discovery finished.
                    if (!_parent.VisibleClients.ContainsKey(peripheralIdentifier))
                        return;
                    clientModel = _parent.VisibleClients[peripheralIdentifier];

                    foreach (var service in gatt.Services)
                    {
                        BluetoothServiceModel serviceModel = new BluetoothServiceModel
                        {
                            Uuid = Get16bitUuidStr(service.Uuid),
                            Characteristics = new ObservableCollection<BluetoothCharacteristicModel>(),
                            State = service
                        };


                        clientModel.Services.Add(serviceModel);

                        foreach (BluetoothGattCharacteristic characteristic in service.Characteristics)
                        {
                            try
                            {
                                serviceModel.Characteristics.Add(new BluetoothCharacteristicModel
                                {
                                    Uuid = Get16bitUuidStr(characteristic.Uuid),
                                    NotificationSubscribed = false,
                                    ValuesQueue = new Queue<byte[]>(),
                                    State = characteristic
                                });
                            }
                            catch
                            {

                            }
                        }
                    }
                }

                // The two messages go out 200 ms apart on a pool thread, services first and
                // characteristics second.
                ThreadPool.QueueUserWorkItem(o =>
                {
                    Thread.Sleep(200);

                    MessagingCenter.Send(clientModel, "DEVICE_SERVICE_DISCOVERED");

                    Thread.Sleep(200);

                    MessagingCenter.Send(clientModel, "DEVICE_CHARACTERISTIC_DISCOVERED");
                });
            }
        }

        #endregion


        /// <summary>
        /// Keeps the lower 16 bits of the UUID's first 32-bit group and formats them as uppercase
        /// hex without leading zeros. For example, 0000180d-0000-1000-8000-00805f9b34fb has high
        /// bits 0x0000180d00001000; shifting by 32 leaves 0x180d, giving 180D, while 0x002a gives
        /// 2A. Full custom UUIDs that share those 16 bits map to the same string.
        /// </summary>
        private static string Get16bitUuidStr(Java.Util.UUID uuid)
        {
            long highBits = uuid.MostSignificantBits >> 32;
            ushort shortUuid = (ushort)highBits;
            return shortUuid.ToString("X");
        }




    }
}
