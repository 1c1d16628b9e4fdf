// Stand-in: the host's side of the Android stand-in, what Android itself does for the app (boot it, place nearby
// devices, answer prompts, hold the device's state). The stand-in's own class; not part of Mono.Android.
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Security.Cryptography;
using System.Text;
using System.Xml.Linq;
using Android.App;
using Android.Bluetooth;
using Android.Content;
using Android.OS;

// The tests count the receivers that the app has registered and the running loopers, and post to the Bluetooth looper.
[assembly: System.Runtime.CompilerServices.InternalsVisibleTo("TelveVia.App.Droid.Tests")]

namespace StandIn
{
    public static class Phone
    {
        /// <summary>The device's Android version (Build.VERSION.SdkInt).</summary>
        public static BuildVersionCodes SdkInt = BuildVersionCodes.Tiramisu;

        /// <summary>How the user answers the app's prompts (enable Bluetooth, permissions).</summary>
        public static bool UserAccepts = true;

        internal static string AppFolder, PackageName, VersionName, Label;
        internal static Assembly App;
        internal static Looper MainLooper, BluetoothLooper;
        internal static readonly BluetoothAdapter Adapter = new BluetoothAdapter();
        internal static readonly List<Peripheral> Nearby = new List<Peripheral>();
        internal static readonly List<(BroadcastReceiver Receiver, IntentFilter Filter, Context Context)> Receivers = new List<(BroadcastReceiver, IntentFilter, Context)>();
        internal static readonly ConcurrentDictionary<Type, Service> Services = new ConcurrentDictionary<Type, Service>();
        internal static readonly HashSet<string> Granted = new HashSet<string>(), Refused = new HashSet<string>();
        internal static readonly string AndroidId = Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(Environment.MachineName)), 0, 8).ToLowerInvariant();
        internal static int StartId;

        /// <summary>Boots the app from its build folder (AndroidManifest.xml, Assets/) and launches its MainLauncher activity.</summary>
        public static void Boot(string appFolder, Assembly app, bool bluetoothOn = true)
        {
            XNamespace android = "http://schemas.android.com/apk/res/android";
            var manifest = XDocument.Load(Path.Combine(appFolder, "AndroidManifest.xml")).Root;
            PackageName = (string)manifest.Attribute("package");
            VersionName = (string)manifest.Attribute(android + "versionName");
            Label = (string)manifest.Element("application").Attribute(android + "label");
            AppFolder = appFolder;
            App = app;
            Adapter.State = bluetoothOn ? State.On : State.Off;
            MainLooper = new Looper("main");
            BluetoothLooper = new Looper("bluetooth");
            Application.Context = new Application();
            Application.Context.StartActivity(app.GetTypes().First(t => t.GetCustomAttribute<ActivityAttribute>()?.MainLauncher == true));
        }

        /// <summary>Places a nearby advertiser with its raw advertising record.</summary>
        public static Peripheral Place(string name, string address, int rssi, byte[] record)
        {
            var peripheral = new Peripheral(name, address, rssi, record);
            lock (Nearby)
                Nearby.Add(peripheral);
            Adapter.Scanner.Advertise(peripheral.Device);
            return peripheral;
        }

        /// <summary>A browser redirect: starts the activity whose intent filter takes the URI's scheme.</summary>
        public static Type Browse(string uri)
        {
            var scheme = new Uri(uri).Scheme;
            var type = App.GetTypes().First(t => t.GetCustomAttributes<IntentFilterAttribute>().Any(f => f.DataScheme == scheme));
            Application.Context.StartActivity(type);
            return type;
        }

        internal static bool Ask(string question)
        {
            Console.WriteLine($"[prompt] {question} {(UserAccepts ? "Allow" : "Deny")}");
            return UserAccepts;
        }

        internal static string JavaName(Type type) => type.GetCustomAttribute<ServiceAttribute>()?.Name ?? type.FullName;

        internal static void Stop(Type service)
        {
            if (Services.TryRemove(service, out var running))
                running.OnDestroy();
        }

        /// <summary>A nearby device: what it advertises, its GATT services, the writes it received.</summary>
        public class Peripheral
        {
            internal readonly BluetoothDevice Device;
            internal readonly List<BluetoothGatt> Connections = new List<BluetoothGatt>();

            internal Peripheral(string name, string address, int rssi, byte[] record)
            {
                Rssi = rssi;
                Record = record;
                Device = new BluetoothDevice(this, name, address);
            }

            internal int Rssi { get; }
            internal byte[] Record { get; }
            public List<BluetoothGattService> Services { get; } = new List<BluetoothGattService>();
            public List<byte[]> Received { get; } = new List<byte[]>();

            /// <summary>Sends a notification of the characteristic's new value to each subscribed central.</summary>
            public void Notify(BluetoothGattCharacteristic characteristic, byte[] value)
            {
                characteristic.SetValue(value);
                lock (Connections)
                    foreach (var gatt in Connections.Where(g => g.Notifying.Contains(characteristic) && g.Subscribed.Contains(characteristic)))
                        BluetoothLooper.Post(() => gatt.Callback.OnCharacteristicChanged(gatt, characteristic));
            }
        }
    }
}
