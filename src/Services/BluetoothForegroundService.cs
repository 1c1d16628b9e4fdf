/*
 * Runs a foreground service that keeps periodic Bluetooth beacon scanning going. OnCreate promotes
 * the service to the foreground with an ongoing notification. Each start command reads two
 * interval settings, registers one BtReceiver for the "PeriodicScanning" broadcast, and schedules
 * alarms that send that broadcast, so each broadcast triggers a scan. StopBluetoothScanner and
 * OnDestroy stop scanning and unregister the receiver, sharing the btReceiver field so it is
 * unregistered only once. BluetoothQueueWorker starts this service when it finds it not running.
 */
using System;

using Android.App;
using Android.Content;
using Android.OS;

using AndroidX.Core.App;
using TelveVia.App.Interfaces;
using TelveVia.App.Interfaces.Bluetooth;
using Microsoft.Extensions.DependencyInjection;

namespace TelveVia.App.Droid.Services
{
    /// <summary>
    /// The Name fixes the Java class name; BluetoothQueueWorker finds the running service by that
    /// name, as Android reports it.
    /// </summary>
    [Service(Exported = false, Name = "com.link.lannototracking.BluetoothForegroundService")]

    public class BluetoothForegroundService : Android.App.Service
    {
        /// <summary>
        /// Holds the receiver registered by the first start command; null means none is registered.
        /// </summary>
        Android.Content.BroadcastReceiver btReceiver;

        /// <summary>
        /// Returning null means the service cannot be bound; it is only started.
        /// </summary>
        public override IBinder OnBind(Intent intent)
        {
            return null;
        }

        public override void OnCreate()
        {
            base.OnCreate();
            try
            {
                // Notification channels exist only from API 26, so only that branch creates one;
                // below it, the builder's channel id has no effect.
                if (Build.VERSION.SdkInt >= BuildVersionCodes.O)
                {
                    NotificationChannel notificationChannel = new NotificationChannel("CYVINIA-General", "CYVINIA-Channel", NotificationImportance.Low);
                    NotificationManager? notificationManager = (NotificationManager)GetSystemService(Context.NotificationService);

                    notificationManager.CreateNotificationChannel(notificationChannel);
                    var notification = new NotificationCompat.Builder(this, "CYVINIA-General").
                        SetSmallIcon(Resource.Drawable.logo).
                        SetPriority((int)NotificationPriority.Low).
                        SetContentTitle("Collect").
                        SetContentText("Application is utilising location services for tracking nearby bluetooth beacons.").
                        SetStyle(new NotificationCompat.BigTextStyle().BigText("Application is utilising location services for tracking nearby bluetooth beacons.")).
                        SetVibrate(null).
                        SetSound(null).
                        SetAutoCancel(true).
                        SetOngoing(true).
                        Build();
                    // The foreground call must follow soon after StartForegroundService, which
                    // BluetoothQueueWorker uses on API 26 and later; both branches use the same
                    // notification id.
                    StartForeground(1337, notification);
                }
                else
                {
                    var notification = new NotificationCompat.Builder(this, "CYVINIA-General").
                        SetSmallIcon(Resource.Drawable.logo).
                        SetPriority((int)NotificationPriority.Low).
                        SetContentTitle("Collect").
                        SetContentText("Application is utilising location services for tracking nearby bluetooth beacons.").
                        SetStyle(new NotificationCompat.BigTextStyle().BigText("Application is utilising location services for tracking nearby bluetooth beacons.")).
                        SetAutoCancel(true).
                        SetOngoing(true).
                        Build();
                    StartForeground(1337, notification);
                }
            }
            catch (Exception ex)
            {

            }
        }

        /// <summary>
        /// Only the first start command registers the receiver; later ones reschedule the alarms.
        /// </summary>
        public override StartCommandResult OnStartCommand(Intent intent, StartCommandFlags flags, int startId)
        {
            try
            {
                var settingService = Startup.ServiceProvider.GetService<ISettingService>();
                // The two settings are added and the sum is used as seconds: 10 and 20 give an
                // alarm period of 30 * 1000 = 30000 ms.
                var scanInterval = settingService.GetSetting<int>("UserSetting-ScanInterval") +
                    settingService.GetSetting<int>("UserSetting-IntervalBetweenScans");

                if (btReceiver == null)
                {
                    btReceiver = new BtReceiver();
                    RegisterReceiver(btReceiver, new IntentFilter("PeriodicScanning"));
                }

                // Request code 0 with the same action gives a matching pending intent on every
                // start command, so the alarms below target the one registered receiver.
                PendingIntent pendingIntent = PendingIntent.GetBroadcast(this, 0,
                    new Intent("PeriodicScanning"), PendingIntentFlags.Immutable);
                AlarmManager? alarmManager = GetSystemService(Context.AlarmService) as AlarmManager;
                alarmManager.SetAndAllowWhileIdle(AlarmType.RtcWakeup, Java.Lang.JavaSystem.CurrentTimeMillis() + scanInterval * 1000, pendingIntent);
                // The repeating alarm fires first at the current time and then every scanInterval
                // seconds, and each firing broadcasts "PeriodicScanning" to BtReceiver.
                alarmManager.SetRepeating(AlarmType.RtcWakeup, Java.Lang.JavaSystem.CurrentTimeMillis(), scanInterval * 1000, pendingIntent);
            }
            catch (Exception ex)
            {
            }

            // NotSticky keeps Android from recreating the service after it is killed; the periodic
            // worker starts it again when it finds it not running.
            return StartCommandResult.NotSticky;
        }

        public void StopBluetoothScanner()
        {
            try
            {
                var bluetoothScannerService = Startup.ServiceProvider.GetRequiredService<IBluetoothOrchestratorService>();
                bluetoothScannerService.StopBeaconScanning();
                UnregisterReceiver(btReceiver);
                // Clearing the field makes OnDestroy skip a second unregister.
                btReceiver = null;
                this.StopSelf();
            }
            catch (Exception)
            {
            }
        }

        public override void OnDestroy()
        {
            var bluetoothScannerService = Startup.ServiceProvider.GetRequiredService<IBluetoothOrchestratorService>();
            bluetoothScannerService.StopBeaconScanning();
            // btReceiver is null when no start command registered it or StopBluetoothScanner
            // already unregistered it.
            if (btReceiver != null)
                UnregisterReceiver(btReceiver);
            this.StopSelf();
            base.OnDestroy();

        }
    }
}
