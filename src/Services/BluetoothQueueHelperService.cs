/*
 * Starts and stops the background work that keeps BluetoothForegroundService running, using
 * WorkManager periodic work found by one shared tag.
 */
using TelveVia.App.Interfaces;
using System;
using AndroidX.Work;
using Java.Util.Concurrent;
using Android.App;
using Android.Content;

namespace TelveVia.App.Droid.Services
{
    public class BluetoothQueueHelperService : IBluetoothQueueHelperService
    {
        private static Android.Content.Context context = Application.Context;

        public void StartService()
        {
            try
            {
                // Fifteen minutes is the shortest period WorkManager allows. Enqueue is not
                // unique, so each call adds another request under the tag.
                var request = new PeriodicWorkRequest.Builder(typeof(BluetoothQueueWorker), 15, TimeUnit.Minutes)
                     .AddTag("io.lannoto.install.workerqueue")
                     .Build();
                WorkManager.GetInstance(context).Enqueue(request);
            }
            catch (Exception ex)
            {

            }
        }

        public void StopService()
        {
            try
            {
                // Cancelling by tag removes every request enqueued by StartService before the
                // service itself is stopped.
                WorkManager.GetInstance(context).CancelAllWorkByTag("io.lannoto.install.workerqueue");
                var intent = new Intent(context, typeof(BluetoothForegroundService));
                context.StopService(intent);
            }
            catch (Exception ex)
            {
            }
        }
    }
}
