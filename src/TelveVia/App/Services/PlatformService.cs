/*
 * Gives shared code Android-specific services: screen density and dpi, app version, time zone,
 * broadcasts, keyboard hiding, process exit, and running work on the UI thread.
 * InitializeMainThread must run on the UI thread before the main-thread helpers, because
 * IsOnMainThread compares against the thread id it stores. RunOnMainThread runs the delegate
 * directly when already on that thread. Otherwise it posts the delegate with
 * Device.BeginInvokeOnMainThread and blocks on an AutoResetEvent until the delegate finishes.
 * GetScreenScaleRatio reads the display density through that helper.
 */
using System;
using Android.App;
using Android.Content;
using Android.Content.Res;
using Android.OS;
using Android.Views.InputMethods;
using TelveVia.App.Droid;
using TelveVia.App.Interfaces;
using Xamarin.Forms;
using TelveVia.App.Services;
using System.Threading.Tasks;
using System.Threading;
using Path = System.IO.Path;

namespace TelveVia.App.Services
{
    public class PlatformService : IPlatformService
    {
        public double GetScreenScaleRatio()
        {
            return RunOnMainThread(() =>
            {
                // Density is the scale factor from dp to pixels; for example, 2.0 means one dp is
                // two pixels.
                return Resources.System.DisplayMetrics.Density;
            });
        }

        /// <summary>
        /// Dpi for drawing purposes
        /// </summary>
        public int GetDpi()
        {
            // Uses the vertical dpi, and the int cast truncates it, so 420.9 becomes 420.
            return (int)Resources.System.DisplayMetrics.Ydpi;
        }

        public async Task CloseApp()
        {
            try
            {
                // Kills this app's own process by its pid, so code after this call is not expected
                // to run.
                Android.OS.Process.KillProcess(Android.OS.Process.MyPid());
            }
            catch (Exception)
            {
                throw;
            }
        }

        public string GetAppVersionName()
        {
            var context = Android.App.Application.Context.ApplicationContext;
            // Flags 0 requests only basic package info; VersionName is the user-facing version
            // string, not the numeric version code.
            return context.PackageManager.GetPackageInfo(context.PackageName, 0).VersionName;
        }

        public void SendBroadcast(string identifier, string command, string parameter)
        {
            // The identifier becomes the intent action, so only receivers registered for that
            // exact action get the broadcast.
            var intent = new Intent(identifier);
            // Receivers read the values under the keys "command" and "parameter".
            intent.PutExtra("command", command);
            intent.PutExtra("parameter", parameter);

            Forms.Context.SendBroadcast(intent);
        }

        public void HideKeyboard()
        {
            // This is posted without waiting, so the method returns before the keyboard is hidden.
            Device.BeginInvokeOnMainThread(() =>
            {
                try
                {
                    var context = Forms.Context;
                    var inputMethodManager = context.GetSystemService(Context.InputMethodService) as InputMethodManager;

                    // Hiding needs a window token, so this only acts when the Forms context is an
                    // Activity.
                    if (inputMethodManager != null && context is Activity activity)
                    {
                        // The token is null when no view has focus.
                        var token = activity.CurrentFocus?.WindowToken;
                        inputMethodManager.HideSoftInputFromWindow(token, HideSoftInputFlags.None);
                        // Clearing focus stops a focused input from reopening the keyboard.
                        activity.Window.DecorView.ClearFocus();
                    }
                }
                catch (Exception) { }
            });
        }

        public string GetTimeZoneName()
        {
            // Looks the local zone up by its own id, so the result equals TimeZoneInfo.Local.Id; a
            // lookup failure would throw.
            var timeZone = TimeZoneInfo.FindSystemTimeZoneById(TimeZoneInfo.Local.Id);
            return timeZone.Id;
        }

        /// <summary>
        /// https://blog.xamarin.com/easy-solution-cross-threading-error-xamarin-ios/
        /// </summary>
        public T RunOnMainThread<T>(Func<T> action)
        {
            //If we are on the UI Thread execute immediately
            if (IsOnMainThread)
            {
                return action();
            }
            else
            {
                // The calling thread waits on this event until the posted delegate signals that it
                // has finished.
                var autoEvent = new AutoResetEvent(false);
                Exception errInternal = null;
                T result = default(T);

                Device.BeginInvokeOnMainThread(() =>
                {
                    try
                    {
                        result = action();
                    }
                    catch (Exception ex)
                    {
                        // The exception is captured here and rethrown on the waiting thread with
                        // the original as its inner exception.
                        errInternal = new Exception("Error in RunOnMainThreadAsync", ex);
                    }
                    finally
                    {
                        // Setting the event in finally releases the waiter even when the action
                        // throws.
                        autoEvent.Set();
                    }
                });

                autoEvent.WaitOne();
                if (errInternal != null)
                {
                    throw errInternal;
                }

                return result;
            }
        }

        /// <summary>
        /// Execute and return an object from the executed action. https://blog.xamarin.com/easy-solution-cross-threading-error-xamarin-ios/
        /// </summary>
        public async Task<T> RunOnMainThreadAsync<T>(Func<T> action)
        {
            // The check and the blocking wait run on a thread-pool thread, so the caller awaits
            // instead of blocking.
            return await Task.Run(() =>
            {
                //If we are on the UI Thread execute immediately
                if (IsOnMainThread)
                {
                    return action();
                }
                else
                {
                    var autoEvent = new AutoResetEvent(false);
                    Exception errInternal = null;
                    var result = default(T);

                    Device.BeginInvokeOnMainThread(() =>
                    {
                        try
                        {
                            result = action();
                        }
                        catch (Exception ex)
                        {
                            errInternal = new Exception("Error in RunOnMainThreadAsync", ex);
                        }
                        finally
                        {
                            autoEvent.Set();
                        }
                    });

                    autoEvent.WaitOne();
                    if (errInternal != null)
                    {
                        throw errInternal;
                    }

                    return result;
                }
            }).ConfigureAwait(true);
        }

        /// <summary>
        /// Captures the current main thread id so we can use it for IsOnMainThread.
        /// </summary>
        public void InitializeMainThread()
        {
            MainThreadId = System.Environment.CurrentManagedThreadId;
        }

        /// <summary>
        /// Stays 0 until InitializeMainThread is called.
        /// </summary>
        public int MainThreadId { get; private set; }

        public bool IsOnMainThread => System.Environment.CurrentManagedThreadId == MainThreadId;
    }
}
