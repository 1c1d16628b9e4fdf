/*
 * Receives the browser redirect for the bh-app-collect scheme, which lets the Xamarin.Essentials
 * web authenticator base activity complete the pending sign-in.
 */
using Android.App;
using Android.Content;
using Android.Content.PM;
using Android.OS;
using Android.Runtime;
using Xamarin.Essentials;
using Intent = Android.Content.Intent;

namespace TelveVia.App.Droid
{
    /// <summary>
    /// Exported lets the browser start it, NoHistory keeps it off the back stack, and SingleTop
    /// reuses a top instance.
    /// </summary>
    [Activity(NoHistory = true, LaunchMode = LaunchMode.SingleTop, Exported = true)]
    [IntentFilter(new[] { Android.Content.Intent.ActionView },
        Categories = new[] { Android.Content.Intent.CategoryDefault, Android.Content.Intent.CategoryBrowsable },
        DataScheme = "bh-app-collect")]
    public class WebAuthenticationCallbackActivity : WebAuthenticatorCallbackActivity
    {
    }
}
