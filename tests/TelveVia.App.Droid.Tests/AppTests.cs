/*
 * Runs end-to-end checks of the Android app against the shared AppFixture: boot and permissions,
 * the tracking foreground service and its alarm-driven scans, BLE scanning and GATT traffic
 * through IBluetoothSmartService, and the platform, asset and settings services. Services come
 * from the fixture's Get, and events are watched either through MessagingCenter subscriptions or
 * by polling the fixture's Output, ScanReceivers and TrackingRuns with WaitUntil. Several tests
 * change shared simulated phone state (adapter power, the user's answer, SDK level, scan mode) and
 * put it back in a finally block, because later tests in the collection start from that state.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using Android.Content;
using Android.OS;
using StandIn;
using TelveVia.App.Droid.Services;
using TelveVia.App.Interfaces;
using TelveVia.App.Models;
using Xamarin.Essentials;
using Xamarin.Forms;
using Xunit;
using static TelveVia.App.Droid.Tests.AppFixture;

namespace TelveVia.App.Droid.Tests
{
    /// <summary>
    /// xUnit runs the tests of one collection one after another, so these tests can change the
    /// shared AppFixture and Phone state without racing each other.
    /// </summary>
    [Collection("app")]
    public class AppTests
    {
        readonly AppFixture app;

        public AppTests(AppFixture app)
        {
            this.app = app;
        }

        /// <summary>
        /// Calls Get again on every access instead of keeping a reference.
        /// </summary>
        static IBluetoothSmartService Smart => Get<IBluetoothSmartService>();

        [Fact]
        public async Task Start_BootsMainActivityGrantsPermissionAndStartsTheForegroundService()
        {
            // The boot checks are on app state: the context is the MainActivity and is also the
            // Forms context, Bluetooth permission is granted, and the boot output shows the
            // foreground service notification.
            Assert.IsType<MainActivity>(MainActivity.AppContext);
            Assert.Same(MainActivity.AppContext, Forms.Context);
            Assert.Equal(PermissionStatus.Granted, await Get<IBluetoothPermission>().CheckStatusAsync());
            Assert.Contains("[notification 1337] Collect: Application is utilising location services", app.BootOutput);
        }

        [Fact]
        public void Tracking_WritesTheBeaconLineOncePerAlarmPeriod()
        {
            app.StartTracking();
            var times = new List<DateTime>();
            // The count starts from the lines already written, so only beacon lines that arrive
            // during the wait add a timestamp.
            var seen = Regex.Matches(app.Output, BeaconAddress).Count;
            WaitUntil(() =>
            {
                var now = Regex.Matches(app.Output, BeaconAddress).Count;
                if (now > seen)
                    times.Add(DateTime.UtcNow);
                seen = now;
                // One timestamp is recorded per poll that sees the count go up, so two lines that
                // arrive between two polls give only one entry.
                return times.Count == 2;
            });

            // The beacon is written with the G5 tag, its address, the RSSI -61 and its
            // manufacturer bytes in hex; the other two addresses must never reach the output.
            Assert.Contains($"G5 {BeaconAddress} -61 4C000215", app.Output);
            Assert.DoesNotContain("C4:7C:8D:6A:11:02", app.Output);
            Assert.DoesNotContain("C4:7C:8D:6A:11:03", app.Output);
            // UserSetting-ScanInterval + UserSetting-IntervalBetweenScans = 1 + 2 s.
            Assert.InRange((times[1] - times[0]).TotalSeconds, 2.4, 3.6);
            // Each alarm's scan thread ends with its scan; the main and Bluetooth loopers stay.
            WaitUntil(() => Looper.Running == 2, 2);
        }

        [Fact]
        public void Worker_FindsTheRunningServiceAndDoesNotStartItAgain()
        {
            app.StartTracking();
            // The worker start runs while tracking is already active, and the pause gives a second
            // receiver time to register if one were created.
            Get<IBluetoothQueueHelperService>().StartService();
            Thread.Sleep(500);
            Assert.Equal(1, ScanReceivers);

            // A further start command keeps the one receiver.
            MainActivity.AppContext.StartForegroundService(new Intent(MainActivity.AppContext, typeof(BluetoothForegroundService)));
            Thread.Sleep(500);
            Assert.Equal(1, ScanReceivers);
        }

        [Fact]
        public void StopTracking_StopsTheServiceWhichStopsScanningAndUnregistersItsReceiver()
        {
            app.StartTracking();
            // Waiting for an active scan first means the stop is tested against a service that is
            // really scanning.
            WaitUntil(() => Smart.IsScanning);
            Get<IBluetoothQueueHelperService>().StopService();

            // Both the tracking state and the receiver count must drop, so a stop that ends
            // tracking but leaves the receiver registered fails here.
            WaitUntil(() => !TrackingRuns && ScanReceivers == 0);
            Assert.False(Smart.IsScanning);

            // The service stopping itself unregisters its receiver once.
            app.StartTracking();
            ((BluetoothForegroundService)Phone.Services[typeof(BluetoothForegroundService)]).StopBluetoothScanner();
            WaitUntil(() => !TrackingRuns && ScanReceivers == 0);
        }

        [Fact]
        public async Task Scanning_CountsNamedAdvertisersWithManufacturerDataThroughTheModeFilters()
        {
            app.Quiet();
            var discovered = new List<string>();
            // The list is locked on every add and on every read, because the MessagingCenter
            // callback and the test thread both use it.
            MessagingCenter.Subscribe<BluetoothClientModel>(this, "DEVICE_DISCOVERED", client => { lock (discovered) discovered.Add(client.Identifier); });
            try
            {
                Assert.True(await Smart.StartScanning());
                WaitUntil(() => { lock (discovered) return discovered.Count > 0; });
                // The pause lets more advertisements arrive, so the key check below tests the
                // filters and not only the first device found.
                Thread.Sleep(300);
                // Multi-device mode: G5 with data only; G5 without data and BHT@G are left out.
                Assert.Equal(new[] { BeaconAddress }, Smart.VisibleClients.Keys);
                // The stored manufacturer bytes must be exactly the four bytes shown in the output
                // line of the tracking test.
                Assert.Equal(new byte[] { 0x4C, 0x00, 0x02, 0x15 }, Smart.VisibleClients[BeaconAddress].ManufacturerSpecificBytes);

                // This address was filtered out in multi-device mode, so its discovery after the
                // switch shows the single-device filter took over.
                await Smart.SetSingleDeviceMode(new BluetoothClientModel { Identifier = "C4:7C:8D:6A:11:03" });
                WaitUntil(() => { lock (discovered) return discovered.Contains("C4:7C:8D:6A:11:03"); });
            }
            finally
            {
                MessagingCenter.Unsubscribe<BluetoothClientModel>(this, "DEVICE_DISCOVERED");
                // Multi-device mode and a stopped scan are restored for later tests even if an
                // assertion above fails.
                await Smart.SetMultiDeviceMode();
                Smart.StopScanning();
            }
            lock (discovered)
                Assert.Equal(new[] { BeaconAddress, "C4:7C:8D:6A:11:03" }, discovered.Distinct());
        }

        [Fact]
        public async Task Scanning_StopsWhenTheAdapterLeavesOn()
        {
            app.Quiet();
            Assert.True(await Smart.StartScanning());
            WaitUntil(() => Smart.VisibleClients.Count > 0);

            // Turning the adapter off under an active scan must end the scan and clear the visible
            // clients.
            await Smart.SetAdapterState(false, force: true);

            WaitUntil(() => !Smart.IsScanning);
            Assert.Empty(Smart.VisibleClients);
            // The adapter is switched back on so later tests can scan.
            await Smart.SetAdapterState(true, force: true);
        }

        [Theory]
        [InlineData(true)]
        [InlineData(false)]
        public async Task EnableBluetooth_TheUsersAnswerDecidesTheAdapterAndTheScan(bool accepts)
        {
            app.Quiet();
            await Smart.SetAdapterState(false, force: true);
            // The simulated user gives this answer when the app asks to turn Bluetooth on.
            Phone.UserAccepts = accepts;
            try
            {
                // StartScanning has to prompt for the adapter and return the user's answer, and
                // the five-second limit makes a prompt that never completes fail instead of
                // hanging.
                Assert.Equal(accepts, await Smart.StartScanning().WaitAsync(TimeSpan.FromSeconds(5)));
                Assert.Equal(accepts, Smart.IsPoweredOn);
            }
            finally
            {
                // Acceptance, a stopped scan and a powered adapter are restored whatever the
                // outcome.
                Phone.UserAccepts = true;
                Smart.StopScanning();
                await Smart.SetAdapterState(true, force: true);
            }
        }

        [Fact]
        public async Task Gatt_ConnectsDiscoversWritesInPacketsReadsNotifiesAndDisconnects()
        {
            app.Quiet();
            var messages = new List<string>();
            // Each foreach pass has its own message variable, so each handler records the name it
            // was subscribed for.
            foreach (var message in new[] { "DEVICE_CONNECTED", "DEVICE_CHARACTERISTIC_DISCOVERED", "CHARACTERISTIC_UPDATED", "DEVICE_DISCONNECTED" })
                MessagingCenter.Subscribe<BluetoothClientModel>(this, message, _ => { lock (messages) messages.Add(message); });
            // Every read of the shared list takes the same lock as the handlers.
            bool Received(string message) { lock (messages) return messages.Contains(message); }
            try
            {
                await Smart.StartScanning();
                WaitUntil(() => Smart.VisibleClients.ContainsKey(BeaconAddress));
                var client = Smart.VisibleClients[BeaconAddress];

                Assert.True(await Smart.ConnectToClient(client));
                // Discovery finishing is awaited first, and the earlier connect message must
                // already be there by then.
                WaitUntil(() => Received("DEVICE_CHARACTERISTIC_DISCOVERED"));
                Assert.True(Received("DEVICE_CONNECTED"));
                var service = Assert.Single(client.Services);
                var characteristic = Assert.Single(service.Characteristics);
                Assert.Equal(("180D", "2A37"), (service.Uuid, characteristic.Uuid));

                Assert.True(await Smart.WriteValue(client, service, characteristic, new byte[45]));
                // A 45-byte write arrives at the beacon as packets of at most 20 bytes: 20 + 20 +
                // 5 = 45.
                Assert.Equal(new[] { 20, 20, 5 }, app.Beacon.Received.Select(p => p.Length));
                Assert.True(await Smart.ReadValue(client, service, characteristic));

                Assert.True(await Smart.SubscribeNotification(client, service, characteristic, true));
                // The value pushed by the beacon must reach the characteristic's ValuesQueue, and
                // the update message is awaited before the dequeue.
                app.Beacon.Notify(app.Characteristic, new byte[] { 1, 2 });
                WaitUntil(() => Received("CHARACTERISTIC_UPDATED"));
                Assert.Equal(new byte[] { 1, 2 }, characteristic.ValuesQueue.Dequeue());

                Assert.True(await Smart.DisconnectFromClient(client));
                WaitUntil(() => Received("DEVICE_DISCONNECTED"));
                // After the disconnect message the client model must no longer report a
                // connection.
                Assert.False(client.IsConnected);
            }
            finally
            {
                MessagingCenter.Unsubscribe<BluetoothClientModel>(this, "DEVICE_CONNECTED");
                MessagingCenter.Unsubscribe<BluetoothClientModel>(this, "DEVICE_CHARACTERISTIC_DISCOVERED");
                MessagingCenter.Unsubscribe<BluetoothClientModel>(this, "CHARACTERISTIC_UPDATED");
                MessagingCenter.Unsubscribe<BluetoothClientModel>(this, "DEVICE_DISCONNECTED");
                Smart.StopScanning();
            }
        }

        [Fact]
        public async Task Gatt_AScanStoppedWhileConnectedDisconnectsAndTheEndingDiscoveryFindsNoClient()
        {
            app.Quiet();
            await Smart.StartScanning();
            WaitUntil(() => Smart.VisibleClients.ContainsKey(BeaconAddress));
            var client = Smart.VisibleClients[BeaconAddress];
            // The done event is posted after the nested work, so when it is set the Bluetooth
            // looper has already run the connect, start and stop.
            var done = new ManualResetEventSlim();

            // Posted to the Bluetooth thread, so the scan starts and stops after the connection and before discovery ends.
            Phone.BluetoothLooper.Post(() =>
            {
                _ = Smart.ConnectToClient(client);
                Phone.BluetoothLooper.Post(() =>
                {
                    _ = Smart.StartScanning();
                    Smart.StopScanning();
                    Phone.BluetoothLooper.Post(done.Set);
                });
            });

            // Five seconds bounds the wait for the looper to run all three posts.
            Assert.True(done.Wait(TimeSpan.FromSeconds(5)));
            // An empty Connections set means the connection opened before the scan stopped did not
            // remain on the beacon.
            lock (app.Beacon.Connections)
                Assert.Empty(app.Beacon.Connections);
        }

        [Theory]
        [InlineData(30, "android.permission.ACCESS_FINE_LOCATION,android.permission.ACCESS_COARSE_LOCATION,android.permission.BLUETOOTH,android.permission.BLUETOOTH_ADMIN")]
        [InlineData(31, "android.permission.BLUETOOTH,android.permission.BLUETOOTH_ADMIN,android.permission.BLUETOOTH_SCAN,android.permission.BLUETOOTH_CONNECT,android.permission.ACCESS_FINE_LOCATION,android.permission.ACCESS_COARSE_LOCATION")]
        public void Permissions_DependOnTheSdkLevel(int sdk, string expected)
        {
            Phone.SdkInt = (BuildVersionCodes)sdk;
            try
            {
                Assert.Equal(expected, string.Join(",", Get<IBluetoothPermission>().RequiredPermissions.Select(p => p.androidPermission)));
            }
            finally
            {
                // The level is set back to Tiramisu for the rest of the collection.
                Phone.SdkInt = BuildVersionCodes.Tiramisu;
            }
        }

        [Fact]
        public async Task AppAndDeviceInfo_ComeFromThePackageAndTheDevice()
        {
            var application = await Get<IApplicationInfoService>().GetApplicationInfo();
            var device = await Get<IApplicationInfoService>().GetDeviceInfo();

            Assert.Equal(("Collect", new Version(1, 0)), (application.ApplicationName, application.ApplicationVersion));
            Assert.Equal((Build.Manufacturer, Build.Model), (device.DeviceMake, device.DeviceModel));
            Assert.Equal(Android.Provider.Settings.Secure.GetString(null, Android.Provider.Settings.Secure.AndroidId), device.DeviceUniqueIdentifier);
            // Memory is reported in whole megabytes: for example 4294967296 available bytes /
            // 1048576 gives 4096.
            Assert.Equal(GC.GetGCMemoryInfo().TotalAvailableMemoryBytes / (1024 * 1024), device.DeviceMemory);
            // Width and height are compared with the resolution of the simulated screen.
            Assert.Equal((1080, 2400), (device.ResolutionWidth, device.ResolutionHeight));
        }

        [Fact]
        public void AssetsAndSettings_ReadTheAssetsFolderWithEmptyAndDefaultForMissing()
        {
            var assets = Get<IAssetFolderService>();
            var settings = Get<ISettingService>();

            Assert.Equal("file:///android_asset/", assets.GetBaseUrl());
            Assert.Contains("\"UserSetting-ScanInterval\": 1", assets.ReadFileContent("settings.json"));
            // A missing asset returns an empty string, not an exception.
            Assert.Equal("", assets.ReadFileContent("missing.json"));
            Assert.Equal(2, settings.GetSetting<int>("UserSetting-IntervalBetweenScans"));
            // A missing setting returns the type's default, 0 for int.
            Assert.Equal(0, settings.GetSetting<int>("UserSetting-Missing"));
        }

        [Fact]
        public async Task Platform_ServesTheScreenPackageBroadcastsKeyboardAndMainThread()
        {
            var platform = Get<IPlatformService>();
            var received = new TaskCompletionSource<Intent>();
            // The receiver is registered before the broadcast is sent, so the broadcast can reach
            // it.
            MainActivity.AppContext.RegisterReceiver(new Receiver(received), new IntentFilter("com.link.lannototracking.TEST"));

            platform.SendBroadcast("com.link.lannototracking.TEST", "scan", "now");
            platform.HideKeyboard();

            Assert.Equal((2.75, 403), (platform.GetScreenScaleRatio(), platform.GetDpi()));
            Assert.Equal("1.0", platform.GetAppVersionName());
            Assert.Equal(TimeZoneInfo.Local.Id, platform.GetTimeZoneName());
            // The broadcast is delivered asynchronously and awaited for up to five seconds, after
            // the other checks have run.
            var intent = await received.Task.WaitAsync(TimeSpan.FromSeconds(5));
            Assert.Equal(("scan", "now"), (intent.GetStringExtra("command"), intent.GetStringExtra("parameter")));
            // No view has focus after HideKeyboard.
            Assert.Null(((Android.App.Activity)MainActivity.AppContext).CurrentFocus);
            // The test body runs off the main thread, so the two calls below must really switch
            // threads for their results to be true.
            Assert.False(platform.IsOnMainThread);
            // RunOnMainThread returns the value produced by the delegate, here the thread check
            // made on the main thread.
            Assert.True(platform.RunOnMainThread(() => platform.IsOnMainThread));
            Assert.True(await platform.RunOnMainThreadAsync(() => platform.IsOnMainThread));
        }

        [Fact]
        public void SignInCallback_TakesTheAppsRedirectScheme()
        {
            // Browse returns the activity type that handles the URI, so the app's redirect scheme
            // must open the web authentication callback activity.
            Assert.Equal(typeof(WebAuthenticationCallbackActivity), Phone.Browse("bh-app-collect://callback?code=1"));
        }

        [Theory]
        [InlineData("0201060309473505FF4C000215", "4C000215")]
        [InlineData("02010603094735", null)]
        [InlineData("0201060AFF4C000215", null)]
        public void LegacyScanRecord_ReturnsTheFirstWholeManufacturerStructure(string record, string expected)
        {
            // Each case gives a record in hex and the expected manufacturer data in hex, or null
            // when the parser returns none.
            var data = LegacyScanRecord.ParseFromBytes(Convert.FromHexString(record)).GetManufacturerSpecificData();

            // ToHexString gives upper-case hex, so the expected strings are written in upper case.
            Assert.Equal(expected, data == null ? null : Convert.ToHexString(data));
        }

        /// <summary>
        /// Hands the first broadcast it receives to the test through a TaskCompletionSource.
        /// </summary>
        class Receiver : BroadcastReceiver
        {
            readonly TaskCompletionSource<Intent> received;

            public Receiver(TaskCompletionSource<Intent> received)
            {
                this.received = received;
            }

            /// <summary>
            /// TrySetResult returns false instead of throwing if the same broadcast is received
            /// again after the source is completed.
            /// </summary>
            public override void OnReceive(Context context, Intent intent) => received.TrySetResult(intent);
        }
    }
}
