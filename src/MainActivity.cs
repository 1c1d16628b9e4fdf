/*
 * Boots the Android app. The activity stores itself as the shared context, initializes
 * Xamarin.Forms and registers the platform services through Startup. It then requests Bluetooth
 * permission and starts the queue service only on Granted. Activity results go out to Forms code
 * through MessagingCenter.
 */
using Android.App;
using Android.Content;
using Android.OS;
using Microsoft.Extensions.DependencyInjection;
using TelveVia.App.Droid.Services;
using TelveVia.App.Interfaces;
using TelveVia.App.Services;
using Xamarin.Essentials;
using Xamarin.Forms;

namespace TelveVia.App.Droid
{
    [Activity]
    public class MainActivity : Activity
    {
        /// <summary>
        /// The running activity, for the services that need a context or an activity.
        /// </summary>
        public static Context AppContext { get; private set; }

        protected override async void OnCreate(Bundle bundle)
        {
            base.OnCreate(bundle);
            // Set before any service is resolved, so services built later can read it.
            AppContext = this;
            Forms.Init(this, bundle);

            // Platform registrations run first; Startup adds the shared services after them.
            Startup.Init(services =>
            {
                services.AddSingleton<IApplicationInfoService, ApplicationInfoService>();
                services.AddSingleton<IAssetFolderService, AssetFolderService>();
                services.AddSingleton<IBluetoothQueueHelperService, BluetoothQueueHelperService>();
                services.AddSingleton<IBluetoothPermission, BluetoothPermission>();
                services.AddSingleton<IBluetoothSmartService, BluetoothSmartService>();
                services.AddSingleton<IPlatformService, PlatformService>();
            });
            Startup.ServiceProvider.GetRequiredService<IPlatformService>().InitializeMainThread();

            // OnCreate returns to Android at this await; the rest runs once the permission answer
            // arrives.
            var status = await Startup.ServiceProvider.GetRequiredService<IBluetoothPermission>().RequestAsync();
            if (status == PermissionStatus.Granted)
            {
                Startup.ServiceProvider.GetRequiredService<IBluetoothQueueHelperService>().StartService();
            }
        }

        protected override void OnActivityResult(int requestCode, Result resultCode, Intent data)
        {
            base.OnActivityResult(requestCode, resultCode, data);
            // Subscribers must use this exact message name and the ActivityResult type to receive
            // it.
            MessagingCenter.Send(new ActivityResult { RequestCode = requestCode, ResultCode = resultCode, Data = data }, "ON_ACTIVITY_RESULT");
        }
    }
}
