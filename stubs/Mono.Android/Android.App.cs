// Stand-in of Mono.Android's Android.App: activities, services, notifications, alarms and the activity manager,
// run by the stand-in's main looper (StandIn.Phone).
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using Android.Bluetooth;
using Android.Content;
using Android.OS;
using Android.Views;
using StandIn;

namespace Android.App
{
    public enum Result { Canceled = 0, Ok = -1 }
    public enum StartCommandResult { Sticky = 1, NotSticky = 2 }
    public enum StartCommandFlags { }
    public enum NotificationImportance { Low = 2 }
    public enum NotificationPriority { Low = -1 }
    public enum AlarmType { RtcWakeup = 0 }
    [Flags] public enum PendingIntentFlags { Immutable = 67108864 }

    [AttributeUsage(AttributeTargets.Class)]
    public sealed class ActivityAttribute : Attribute
    {
        public bool Exported { get; set; }
        public Android.Content.PM.LaunchMode LaunchMode { get; set; }
        public bool MainLauncher { get; set; }
        public bool NoHistory { get; set; }
        public Android.Content.PM.ScreenOrientation ScreenOrientation { get; set; }
        public string Theme { get; set; }
    }

    [AttributeUsage(AttributeTargets.Class)]
    public sealed class ServiceAttribute : Attribute
    {
        public bool Exported { get; set; }
        public string Name { get; set; }
    }

    [AttributeUsage(AttributeTargets.Class, AllowMultiple = true)]
    public sealed class IntentFilterAttribute : Attribute
    {
        /// <summary>
        /// The actions are discarded here, whereas Mono.Android's attribute keeps them for the
        /// generated manifest.
        /// </summary>
        public IntentFilterAttribute(string[] actions) { }
        public string[] Categories { get; set; }
        public string DataScheme { get; set; }
    }

    public class Application : Context
    {
        public static Context Context { get; internal set; }
    }

    public class Activity : Context
    {
        public Window Window { get; } = new Window();
        public View CurrentFocus => Window.DecorView.HasFocus ? Window.DecorView : null;

        protected virtual void OnCreate(Bundle savedInstanceState) { }
        public virtual void OnWindowFocusChanged(bool hasFocus) { }
        public virtual void OnBackPressed() { }
        protected virtual void OnActivityResult(int requestCode, Result resultCode, Intent data) { }

        internal void PerformCreate(Bundle savedInstanceState) => OnCreate(savedInstanceState);

        /// <summary>Only the enable-Bluetooth request is known: the user answers, and the answer comes back.</summary>
        public void StartActivityForResult(Intent intent, int requestCode) => Phone.MainLooper.Post(() =>
        {
            if (intent.Action != BluetoothAdapter.ActionRequestEnable)
                return;
            var accepted = Phone.Ask($"{Phone.Label} wants to turn on Bluetooth.");
            if (accepted)
                Phone.Adapter.Enable();
            OnActivityResult(requestCode, accepted ? Result.Ok : Result.Canceled, null);
        });
    }

    public abstract class Service : Context
    {
        public abstract IBinder OnBind(Intent intent);
        public virtual void OnCreate() { }
        public virtual StartCommandResult OnStartCommand(Intent intent, StartCommandFlags flags, int startId) => StartCommandResult.Sticky;
        public virtual void OnDestroy() { }

        /// <summary>
        /// This stub only prints the notification's title and text; Android shows the notification
        /// and promotes the service to the foreground.
        /// </summary>
        public void StartForeground(int id, Notification notification) =>
            Console.WriteLine($"[notification {id}] {notification.Title}: {notification.Text}");

        public void StopSelf() => Phone.MainLooper.Post(() => Phone.Stop(GetType()));
    }

    public class Notification
    {
        internal string Title, Text;
    }

    public class NotificationChannel
    {
        public NotificationChannel(string id, string name, NotificationImportance importance) { }
    }

    public class NotificationManager
    {
        /// <summary>Channels only group notifications; the stand-in shows every notification the same way.</summary>
        public void CreateNotificationChannel(NotificationChannel channel) { }
    }

    public class PendingIntent
    {
        Context context;
        Intent intent;
        internal (int, string) Key;

        /// <summary>
        /// The flags are ignored here, and the key is only request code plus action, while Android
        /// also compares data, type, component and categories when matching pending intents.
        /// </summary>
        public static PendingIntent GetBroadcast(Context context, int requestCode, Intent intent, PendingIntentFlags flags) =>
            new PendingIntent { context = context, intent = intent, Key = (requestCode, intent.Action) };

        internal void Send() => context.SendBroadcast(intent);
    }

    /// <summary>Alarms keyed by their PendingIntent: a new alarm replaces the old one; a past trigger fires at once.</summary>
    public class AlarmManager
    {
        static readonly Dictionary<(int, string), Timer> alarms = new Dictionary<(int, string), Timer>();

        public void SetAndAllowWhileIdle(AlarmType type, long triggerAtMillis, PendingIntent operation) =>
            Set(triggerAtMillis, Timeout.Infinite, operation);

        public void SetRepeating(AlarmType type, long triggerAtMillis, long intervalMillis, PendingIntent operation) =>
            Set(triggerAtMillis, intervalMillis, operation);

        static void Set(long triggerAtMillis, long intervalMillis, PendingIntent operation)
        {
            Timer alarm = null;
            alarm = new Timer(_ => Phone.MainLooper.Post(() =>
            {
                lock (alarms)
                    if (alarms.GetValueOrDefault(operation.Key) != alarm)
                        return;
                operation.Send();
            }));
            lock (alarms)
            {
                if (alarms.Remove(operation.Key, out var old))
                    old.Dispose();
                alarms[operation.Key] = alarm;
            }
            alarm.Change(Math.Max(0, triggerAtMillis - DateTimeOffset.UtcNow.ToUnixTimeMilliseconds()), intervalMillis);
        }
    }

    public class ActivityManager
    {
        /// <summary>Each running service, named by its Java class name as Android reports it.</summary>
        public IList<RunningServiceInfo> GetRunningServices(int maxNum) =>
            Phone.Services.Keys.Take(maxNum).Select(t => new RunningServiceInfo { Service = new ComponentName(Phone.PackageName, Phone.JavaName(t)) }).ToList();

        /// <summary>
        /// Reports the .NET runtime's available memory from GC.GetGCMemoryInfo, while Android fills
        /// TotalMem with the device's total RAM.
        /// </summary>
        public void GetMemoryInfo(MemoryInfo outInfo) => outInfo.TotalMem = GC.GetGCMemoryInfo().TotalAvailableMemoryBytes;

        public class RunningServiceInfo
        {
            public ComponentName Service { get; set; }
        }

        public class MemoryInfo
        {
            public long TotalMem { get; set; }
        }
    }
}
