/*
 * Launcher activity that installs a process-wide unhandled exception handler and hands off to
 * MainActivity.
 */
using Android.App;
using Android.Content.PM;
using Android.OS;
using Android.Views;

using System;
using System.Diagnostics;
using Android.Content;
using Activity = Android.App.Activity;

namespace TelveVia.App.Droid
{
    /// <summary>
    /// NoHistory drops this activity from the back stack once MainActivity takes over.
    /// </summary>
    [Activity(Theme = "@style/Theme.Splash", MainLauncher = true, ScreenOrientation = ScreenOrientation.Portrait, NoHistory = true)]
    public class SplashActivity : Activity
    {
        protected override void OnCreate(Bundle bundle)
        {
            base.OnCreate(bundle);
            var domain = AppDomain.CurrentDomain;
            // Removing the handler before adding it keeps repeated OnCreate calls from attaching
            // it more than once.
            domain.UnhandledException -= HandleExceptions;
            domain.UnhandledException += HandleExceptions;

            Window.AddFlags(WindowManagerFlags.DismissKeyguard);
            StartActivity(typeof(MainActivity));
        }
        public override void OnWindowFocusChanged(bool hasFocus)
        {
            base.OnWindowFocusChanged(hasFocus);

            if (hasFocus)
            {
                // MainActivity is started again each time the splash window gains focus, as well
                // as in OnCreate.
                StartActivity(typeof(MainActivity));
            }
        }

        private static void HandleExceptions(object sender, UnhandledExceptionEventArgs e)
        {
            Console.WriteLine(e.ExceptionObject);
            Debugger.Break();
        }

        /// <summary>
        /// An empty override ignores the back button while the splash is shown.
        /// </summary>
        public override void OnBackPressed()
        {
        }
    }
}
