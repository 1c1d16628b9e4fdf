using System;
using System.IO;
using System.Linq;
using System.Threading;
using Android.App;
using Android.Bluetooth;
using Android.Content;
using Java.Util;
using Microsoft.Extensions.DependencyInjection;
using StandIn;
using TelveVia.App.Droid;
using TelveVia.App.Interfaces;
using Xunit;

namespace TelveVia.App.Droid.Tests
{
    /// <summary>
    /// Boots the app once on the stand-in, as the start does, with a scan window of 1 s every 3 s.
    /// </summary>
    public class AppFixture
    {
        public const string BeaconAddress = "C4:7C:8D:6A:11:01";
        public static readonly UUID HeartRate = UUID.FromString("0000180d-0000-1000-8000-00805f9b34fb");

        readonly StringWriter output = new StringWriter();
        readonly TextWriter console;

        public AppFixture()
        {
            var folder = Directory.CreateTempSubdirectory().FullName;
            File.Copy(Path.Combine(AppContext.BaseDirectory, "AndroidManifest.xml"), Path.Combine(folder, "AndroidManifest.xml"));
            Directory.CreateDirectory(Path.Combine(folder, "Assets"));
            // These two settings give the scan timing named in the class summary: a 1 s window
            // followed by a 2 s gap, which makes a 3 s cycle.
            File.WriteAllText(Path.Combine(folder, "Assets", "settings.json"), "{ \"UserSetting-ScanInterval\": 1, \"UserSetting-IntervalBetweenScans\": 2 }");
            // Looper threads write to the console at the same time as tests read it, so every
            // write goes through one synchronized writer.
            console = TextWriter.Synchronized(output);
            Console.SetOut(console);

            // The advertisers are placed before Boot, so they are already nearby when the app's
            // first scan starts; only this one has GATT services and a characteristic that tests
            // can notify.
            Beacon = Phone.Place("G5", BeaconAddress, -61, Convert.FromHexString("0201060309473505FF4C000215"));
            var service = new BluetoothGattService(HeartRate, GattServiceType.Primary);
            Characteristic = new BluetoothGattCharacteristic(UUID.FromString("00002a37-0000-1000-8000-00805f9b34fb"), GattProperty.Write | GattProperty.Notify, GattPermission.Write);
            Characteristic.AddDescriptor(new BluetoothGattDescriptor(UUID.FromString("00002902-0000-1000-8000-00805f9b34fb"), GattDescriptorPermission.Write));
            service.AddCharacteristic(Characteristic);
            Beacon.Services.Add(service);
            // The second advertiser shares the first one's name but has a different address and a
            // weaker signal.
            Phone.Place("G5", "C4:7C:8D:6A:11:02", -70, Convert.FromHexString("02010603094735"));
            Phone.Place("BHT@G", "C4:7C:8D:6A:11:03", -55, Convert.FromHexString("0201060609424854404705FF4C000215"));

            Phone.Boot(folder, typeof(MainActivity).Assembly);
            // Boot only posts the launch to the main looper and returns, so the constructor polls
            // the output for this line before it takes the BootOutput snapshot.
            WaitUntil(() => Output.Contains("[notification 1337]"));
            BootOutput = Output;
        }

        public Phone.Peripheral Beacon { get; }
        public BluetoothGattCharacteristic Characteristic { get; }
        public string BootOutput { get; }

        public string Output
        {
            // The synchronized writer locks on itself, so locking console here keeps out any write
            // that is still in progress.
            get { lock (console) return output.ToString(); }
        }

        public static T Get<T>() => Startup.ServiceProvider.GetRequiredService<T>();

        public static bool TrackingRuns => ((ActivityManager)MainActivity.AppContext.GetSystemService(Context.ActivityService)).GetRunningServices(int.MaxValue).Count > 0;

        public static int ScanReceivers
        {
            // This counts the registered receivers whose filter takes the "PeriodicScanning"
            // action.
            get { lock (Phone.Receivers) return Phone.Receivers.Count(r => r.Filter.Actions.Contains("PeriodicScanning")); }
        }

        /// <summary>
        /// The condition is polled every 20 ms and the test fails once the deadline passes; with
        /// the default of 10 s, a condition that never holds fails after about 500 polls.
        /// </summary>
        public static void WaitUntil(Func<bool> condition, int seconds = 10)
        {
            var deadline = DateTime.UtcNow.AddSeconds(seconds);
            while (!condition())
            {
                Assert.True(DateTime.UtcNow < deadline, "timed out");
                Thread.Sleep(20);
            }
        }

        public void StartTracking()
        {
            // The service is started only when it is not already running, and then the code waits
            // for both the service and its scan receiver, since the start is posted to the main
            // looper.
            if (!TrackingRuns)
                Get<IBluetoothQueueHelperService>().StartService();
            WaitUntil(() => TrackingRuns && ScanReceivers > 0);
        }

        /// <summary>
        /// Stops tracking and lets the scan window under way end, so a test has the scanner to itself.
        /// </summary>
        public void Quiet()
        {
            // The service is stopped first and then the code waits for it to end, so that no new
            // scan window can begin.
            Get<IBluetoothQueueHelperService>().StopService();
            WaitUntil(() => !TrackingRuns);
            // The 1.5 s sleep is longer than the 1 s scan window, so any window already under way
            // ends before StopScanning is called.
            Thread.Sleep(1500);
            Get<IBluetoothSmartService>().StopScanning();
        }
    }

    /// <summary>
    /// xUnit builds AppFixture once and shares it with every test class marked with this
    /// collection, so those classes run one after another on the same booted app.
    /// </summary>
    [CollectionDefinition("app")]
    public class AppCollection : ICollectionFixture<AppFixture> { }
}
