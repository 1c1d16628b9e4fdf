// Stand-in of the Android parts of Xamarin.Essentials (permissions, the WebAuthenticator callback activity) and of
// Xamarin.Forms (Forms.Init); MessagingCenter and Device are the real Xamarin.Forms package's.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading;
using System.Threading.Tasks;
using Android.App;
using Android.Content;
using Android.OS;
using StandIn;
using Xamarin.Forms.Internals;

namespace Xamarin.Essentials
{
    public enum PermissionStatus { Unknown, Denied, Disabled, Granted, Restricted }

    public static class Permissions
    {
        /// <summary>Checks and requests RequiredPermissions; the user answers the permission dialog.</summary>
        public class BasePlatformPermission
        {
            public virtual (string androidPermission, bool isRuntime)[] RequiredPermissions => new (string, bool)[0];

            /// <summary>
            /// Manifest declarations are not checked here, and non-runtime permissions always count
            /// as granted; Xamarin.Essentials throws PermissionException for a permission missing
            /// from AndroidManifest.xml.
            /// </summary>
            public virtual Task<PermissionStatus> CheckStatusAsync()
            {
                lock (Phone.Granted)
                    return Task.FromResult(RequiredPermissions.All(p => !p.isRuntime || Phone.Granted.Contains(p.androidPermission)) ? PermissionStatus.Granted : PermissionStatus.Denied);
            }

            public virtual Task<PermissionStatus> RequestAsync()
            {
                lock (Phone.Granted)
                {
                    var missing = RequiredPermissions.Where(p => p.isRuntime && !Phone.Granted.Contains(p.androidPermission)).Select(p => p.androidPermission).ToList();
                    if (missing.Count > 0)
                        (Phone.Ask($"Allow {Phone.Label} to use {string.Join(", ", missing)}?") ? Phone.Granted : Phone.Refused).UnionWith(missing);
                }
                return CheckStatusAsync();
            }

            public virtual bool ShouldShowRationale()
            {
                lock (Phone.Granted)
                    return RequiredPermissions.Any(p => Phone.Refused.Contains(p.androidPermission) && !Phone.Granted.Contains(p.androidPermission));
            }
        }
    }

    /// <summary>Plain stand-in: nothing here starts a sign-in, so a redirect has no sign-in to complete.</summary>
    public class WebAuthenticatorCallbackActivity : Activity { }
}

namespace Xamarin.Forms
{
    public static class Forms
    {
        public static Context Context { get; private set; }

        public static void Init(Context activity, Bundle bundle)
        {
            Context = activity;
            Device.PlatformServices = new PlatformServices();
        }

        /// <summary>Only BeginInvokeOnMainThread is served: it posts to the main looper.</summary>
        class PlatformServices : IPlatformServices
        {
            public void BeginInvokeOnMainThread(Action action) => Phone.MainLooper.Post(action);

            /// <summary>
            /// This member and those below it throw here, where Xamarin.Forms on Android serves
            /// them; any app code that reads Device.IsInvokeRequired or starts a Device timer fails
            /// under this stub.
            /// </summary>
            public bool IsInvokeRequired => throw new NotSupportedException();
            public OSAppTheme RequestedTheme => throw new NotSupportedException();
            public string RuntimePlatform => throw new NotSupportedException();
            public Ticker CreateTicker() => throw new NotSupportedException();
            public Assembly[] GetAssemblies() => throw new NotSupportedException();
            public string GetHash(string input) => throw new NotSupportedException();
            public string GetMD5Hash(string input) => throw new NotSupportedException();
            public double GetNamedSize(NamedSize size, Type targetElementType, bool useOldSizes) => throw new NotSupportedException();
            public Color GetNamedColor(string name) => throw new NotSupportedException();
            public Task<Stream> GetStreamAsync(Uri uri, CancellationToken cancellationToken) => throw new NotSupportedException();
            public IIsolatedStorageFile GetUserStoreForApplication() => throw new NotSupportedException();
            public void OpenUriAction(Uri uri) => throw new NotSupportedException();
            public void StartTimer(TimeSpan interval, Func<bool> callback) => throw new NotSupportedException();
            public void QuitApplication() => throw new NotSupportedException();
            public SizeRequest GetNativeSize(VisualElement view, double widthConstraint, double heightConstraint) => throw new NotSupportedException();
        }
    }
}
