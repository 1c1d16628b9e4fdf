using Android.Net.Wifi;
using System.Threading.Tasks;
using TelveVia.App.Interfaces;
using Lannoto.ObjectModel.Models;
using System;
using Android.OS;
using Android.Provider;
using Android.Content;
using Android.Runtime;
using Java.Lang;
using Android.App;
using Xamarin.Essentials;

namespace TelveVia.App.Droid.Services
{
    public class ApplicationInfoService : IApplicationInfoService
    {
        /// <summary>
        /// Returns fixed values and never awaits, so the task is always already complete.
        /// </summary>
        public async Task<ApplicationInfo> GetApplicationInfo()
        {
            var result = new ApplicationInfo()
            {
                ApplicationName = "test",
                ApplicationVersion = new Version(1, 1, 1, 1)
            };

            return result;
        }

        /// <summary>
        /// Only the OS type and version are read from the device; make, model, memory and
        /// resolution are constants.
        /// </summary>
        public async Task<DeviceInfo> GetDeviceInfo()
        {
            try
            {
                var result = new DeviceInfo()
                {
                    DeviceMake = "make",
                    DeviceModel = "model",
                    DeviceUniqueIdentifier = "",
                    DeviceMemory = 95,
                    OperatingSystemType = Environment.OSVersion.Platform.ToString(),
                    OperatingSystemVersion = Environment.OSVersion.Version,
                    ResolutionWidth = 1412,
                    ResolutionHeight = 125141
                };

                return result;
            }
            catch (System.Exception)
            {
                // Callers must handle a null result when building the info throws.
                return null;
            }

        }
    }
}
