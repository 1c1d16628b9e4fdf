// Stand-in of Mono.Android's Android.Content (with .PM, .Res, Android.Util and Android.Provider): one device state
// (StandIn.Phone) behind every Context; broadcasts and lifecycles run on the stand-in's main looper.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Android.App;
using Android.Bluetooth;
using Android.Content.PM;
using Android.Content.Res;
using Android.OS;
using Android.Util;
using Android.Views.InputMethods;
using StandIn;

namespace Android.Content
{
    public class Context
    {
        public const string ActivityService = "activity";
        public const string AlarmService = "alarm";
        public const string BluetoothService = "bluetooth";
        public const string InputMethodService = "input_method";
        public const string NotificationService = "notification";

        public Context ApplicationContext => Application.Context;
        public string PackageName => Phone.PackageName;
        public PackageManager PackageManager { get; } = new PackageManager();
        public ApplicationInfo ApplicationInfo { get; } = new ApplicationInfo();
        public AssetManager Assets { get; } = new AssetManager();
        public Resources Resources => Resources.System;
        public ContentResolver ContentResolver { get; } = new ContentResolver();

        public object GetSystemService(string name) => name switch
        {
            ActivityService => new ActivityManager(),
            AlarmService => new AlarmManager(),
            BluetoothService => new BluetoothManager(),
            InputMethodService => new InputMethodManager(),
            NotificationService => new NotificationManager(),
            _ => null
        };

        public Intent RegisterReceiver(BroadcastReceiver receiver, IntentFilter filter)
        {
            lock (Phone.Receivers)
                Phone.Receivers.Add((receiver, filter, this));
            return null;
        }

        public void UnregisterReceiver(BroadcastReceiver receiver)
        {
            lock (Phone.Receivers)
                if (Phone.Receivers.RemoveAll(r => r.Receiver == receiver) == 0)
                    throw new ArgumentException("Receiver not registered: " + receiver);
        }

        public void SendBroadcast(Intent intent) => Phone.MainLooper.Post(() =>
        {
            List<(BroadcastReceiver Receiver, IntentFilter Filter, Context Context)> matching;
            lock (Phone.Receivers)
                matching = Phone.Receivers.Where(r => r.Filter.Actions.Contains(intent.Action)).ToList();
            foreach (var (receiver, _, context) in matching)
                receiver.OnReceive(context, intent);
        });

        public void StartActivity(Type type) => Phone.MainLooper.Post(() => ((Activity)Activator.CreateInstance(type)).PerformCreate(null));

        /// <summary>One instance a service type: OnCreate once, OnStartCommand each start.</summary>
        public ComponentName StartService(Intent service)
        {
            Phone.MainLooper.Post(() =>
            {
                if (!Phone.Services.TryGetValue(service.Type, out var running))
                {
                    Phone.Services[service.Type] = running = (Service)Activator.CreateInstance(service.Type);
                    running.OnCreate();
                }
                running.OnStartCommand(service, 0, ++Phone.StartId);
            });
            return service.Component;
        }

        public ComponentName StartForegroundService(Intent service) => StartService(service);

        public bool StopService(Intent service)
        {
            Phone.MainLooper.Post(() => Phone.Stop(service.Type));
            return Phone.Services.ContainsKey(service.Type);
        }
    }

    public abstract class BroadcastReceiver
    {
        public abstract void OnReceive(Context context, Intent intent);
    }

    public class IntentFilter
    {
        internal readonly string[] Actions;

        public IntentFilter(string action) { Actions = new[] { action }; }
    }

    public class Intent
    {
        public const string ActionView = "android.intent.action.VIEW";
        public const string CategoryBrowsable = "android.intent.category.BROWSABLE";
        public const string CategoryDefault = "android.intent.category.DEFAULT";

        readonly Dictionary<string, object> extras = new Dictionary<string, object>();

        public Intent(string action) { Action = action; }

        public Intent(Context packageContext, Type type)
        {
            Type = type;
            Component = new ComponentName(packageContext.PackageName, Phone.JavaName(type));
        }

        public string Action { get; }
        public ComponentName Component { get; }
        internal Type Type { get; }

        public Intent PutExtra(string name, string value) { extras[name] = value; return this; }
        public Intent PutExtra(string name, int value) { extras[name] = value; return this; }
        public string GetStringExtra(string name) => extras.GetValueOrDefault(name) as string;
        public int GetIntExtra(string name, int defaultValue) => extras.GetValueOrDefault(name) is int value ? value : defaultValue;
    }

    public class ComponentName
    {
        /// <summary>
        /// The package argument is dropped here, where Android's ComponentName keeps it as
        /// PackageName.
        /// </summary>
        public ComponentName(string pkg, string cls) { ClassName = cls; }

        public string ClassName { get; }
    }

    public class ContentResolver { }
}

namespace Android.Content.PM
{
    public enum LaunchMode { SingleTop = 1 }
    public enum ScreenOrientation { Portrait = 1 }
    public enum PackageInfoFlags { }

    public class PackageManager
    {
        public const string FeatureBluetoothLe = "android.hardware.bluetooth_le";

        /// <summary>
        /// Only the Bluetooth LE feature counts as present in this stub; Android answers from the
        /// device's own feature list.
        /// </summary>
        public bool HasSystemFeature(string name) => name == FeatureBluetoothLe;

        /// <summary>
        /// An unknown package throws ArgumentException here, where Android throws
        /// PackageManager.NameNotFoundException.
        /// </summary>
        public PackageInfo GetPackageInfo(string packageName, PackageInfoFlags flags) =>
            packageName == Phone.PackageName ? new PackageInfo { VersionName = Phone.VersionName } : throw new ArgumentException("Package not found: " + packageName);
    }

    public class PackageInfo
    {
        public string VersionName { get; set; }
    }

    public class ApplicationInfo
    {
        public string LoadLabel(PackageManager pm) => Phone.Label;
    }
}

namespace Android.Content.Res
{
    public class Resources
    {
        /// <summary>The stand-in phone's screen: 1080 x 2400 at 440 dpi.</summary>
        public static Resources System { get; } = new Resources();

        public DisplayMetrics DisplayMetrics { get; } = new DisplayMetrics { WidthPixels = 1080, HeightPixels = 2400, Density = 2.75f, Ydpi = 403.411f };
    }

    public class AssetManager
    {
        public Stream Open(string fileName) => File.OpenRead(Path.Combine(Phone.AppFolder, "Assets", fileName));
    }
}

namespace Android.Util
{
    public class DisplayMetrics
    {
        public float Density { get; set; }
        public int HeightPixels { get; set; }
        public int WidthPixels { get; set; }
        public float Ydpi { get; set; }
    }
}

namespace Android.Provider
{
    public static class Settings
    {
        public static class Secure
        {
            public const string AndroidId = "android_id";

            public static string GetString(Android.Content.ContentResolver resolver, string name) => name == AndroidId ? Phone.AndroidId : null;
        }
    }
}
