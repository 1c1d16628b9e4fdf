/*
 * Periodic WorkManager job that starts BluetoothForegroundService if Android does not list it
 * among running services. It reports success when the service is already running or has just been
 * started, and asks for a retry on a null context or any error.
 */
using System;
using Android.App;
using Android.Content;
using Android.OS;
using AndroidX.Work;

namespace TelveVia.App.Droid.Services
{
    public class BluetoothQueueWorker : Worker
    {
        /// <summary>
        /// DoWork uses this static application context, not the one passed to the constructor.
        /// </summary>
        private static Android.Content.Context context = Application.Context;

        public BluetoothQueueWorker(Context context, WorkerParameters workerParams) : base(context, workerParams) { }

        public override Result DoWork()
        {
            try
            {
                if (context == null)
                    return Result.InvokeRetry();

                var intent = new Intent(context, typeof(BluetoothForegroundService));

                ActivityManager? activityManager = MainActivity.AppContext.GetSystemService(Android.Content.Context.ActivityService) as ActivityManager;
                // int.MaxValue asks for every running service the system will report.
                foreach (var service in activityManager.GetRunningServices(int.MaxValue))
                {
                    // Android reports the Java name declared on the service, which the intent's
                    // component carries.
                    if (service.Service.ClassName.Equals(intent.Component.ClassName))
                    {
                        // service already running
                        return Result.InvokeSuccess();
                    }
                }

                // service is not running
                if (Build.VERSION.SdkInt >= BuildVersionCodes.O)
                {
                    // From API 26, a background start must go through StartForegroundService, and
                    // the service then calls StartForeground in its OnCreate.
                    context.StartForegroundService(intent);
                }
                else
                {
                    context.StartService(intent);
                }

                return Result.InvokeSuccess();
            }
            catch (Exception ex)
            {
                return Result.InvokeRetry();
            }
        }
    }
}
