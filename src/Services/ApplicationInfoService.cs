/*
 * Collects application and device facts from Android for the IApplicationInfoService interface.
 * Both methods read the application context and build a fresh model object on each call, keeping
 * no state between calls. Application details come from the package manager; device details come
 * from Build, secure settings, the activity manager and display metrics.
 */
using System.Threading.Tasks;
using TelveVia.App.Interfaces;
using Lannoto.ObjectModel.Models;
using System;
using Android.OS;
using Android.Provider;
using Android.Content;
using Android.Runtime;
using Android.App;
using Xamarin.Essentials;
using DeviceInfo = Lannoto.ObjectModel.Models.DeviceInfo;

namespace TelveVia.App.Droid.Services
{
    public class ApplicationInfoService : IApplicationInfoService
    {
        /// <summary>
        /// Reads the name and version from the package and never awaits, so the task is always
        /// already complete.
        /// </summary>
        public async Task<ApplicationInfo> GetApplicationInfo()
        {
            var context = Application.Context;
            // Version parses VersionName, which must have two to four numeric parts: "2.4.1" gives
            // 2.4.1, while "2" or "2.4-beta" throws. Since the method is async, that exception
            // surfaces in the returned task rather than at the call.
            var result = new ApplicationInfo()
            {
                ApplicationName = context.ApplicationInfo.LoadLabel(context.PackageManager),
                ApplicationVersion = new Version(context.PackageManager.GetPackageInfo(context.PackageName, 0).VersionName)
            };

            return result;
        }

        /// <summary>
        /// Reads make, model, Android id, total memory in MB and resolution from the device; OS type
        /// and version come from the runtime.
        /// </summary>
        public async Task<DeviceInfo> GetDeviceInfo()
        {
            try
            {
                var context = Application.Context;
                var memoryInfo = new ActivityManager.MemoryInfo();
                ((ActivityManager)context.GetSystemService(Context.ActivityService)).GetMemoryInfo(memoryInfo);
                var displayMetrics = context.Resources.DisplayMetrics;
                // TotalMem is in bytes, and dividing by 1024 * 1024 truncates to whole megabytes:
                // 3,221,225,472 bytes gives 3072.
                var result = new DeviceInfo()
                {
                    DeviceMake = Build.Manufacturer,
                    DeviceModel = Build.Model,
                    DeviceUniqueIdentifier = Settings.Secure.GetString(context.ContentResolver, Settings.Secure.AndroidId),
                    DeviceMemory = memoryInfo.TotalMem / (1024 * 1024),
                    OperatingSystemType = System.Environment.OSVersion.Platform.ToString(),
                    OperatingSystemVersion = System.Environment.OSVersion.Version,
                    ResolutionWidth = displayMetrics.WidthPixels,
                    ResolutionHeight = displayMetrics.HeightPixels
                };

                return result;
            }
            catch (System.Exception)
            {
                // Any failure while reading, including a missing system service, yields null
                // instead of a faulted task, so callers must check for null.
                return null;
            }

        }
    }
}
