using System;

using Android.App;
using Android.Content;
using Android.OS;

using TelveVia.App.Interfaces;

using Microsoft.Extensions.DependencyInjection;

namespace TelveVia.App.Droid.Services
{
    public class BtReceiver : BroadcastReceiver
    {
        /// <summary>
        /// Each broadcast starts a new HandlerThread, which quits once its scan has ended.
        /// </summary>
        public override void OnReceive(Context context, Intent intent)
        {
            var settingService = Startup.ServiceProvider.GetService<ISettingService>();
            // scanFrequency is read but not used in this method.
            var scanFrequency = settingService.GetSetting<int>("UserSetting-IntervalBetweenScans");

            HandlerThread handlerThread = new HandlerThread("com.lannototracking.collect.backgroundscanningthread", (int)ThreadPriority.Background);
            handlerThread.Start();
            Looper? looper = handlerThread.Looper;
            Handler? handler = new Handler(looper);
            // The lambda is async, so the Handler returns at the first await and the rest of the
            // scan runs on its continuation rather than on the handler thread. A failed scan must
            // not escape the async lambda, where it would end the process.
            handler.Post(async () =>
            {
                try
                {
                    await Startup.ServiceProvider.GetRequiredService<IBluetoothScannerService>().Scan();
                }
                catch (Exception)
                {
                }
                handlerThread.QuitSafely();
            });
        }
    }
}
