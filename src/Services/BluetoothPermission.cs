/*
 * Tells the permissions library which Android permissions Bluetooth scanning needs, choosing the
 * set by the running API level.
 */
using System;
using System.Collections.Generic;
using Xamarin.Essentials;

namespace TelveVia.App.Droid.Services
{
    public class BluetoothPermission : Xamarin.Essentials.Permissions.BasePlatformPermission, TelveVia.App.Interfaces.IBluetoothPermission
    {
        /// <summary>
        /// The list is rebuilt on each read, and every entry is marked as a runtime permission.
        /// </summary>
        public override (string androidPermission, bool isRuntime)[] RequiredPermissions => this.RequiredBTPermissions().ToArray();

        public List<ValueTuple<string, bool>> RequiredBTPermissions()
        {
            // API 31 == Android 12
            if (Android.OS.Build.VERSION.SdkInt >= Android.OS.BuildVersionCodes.S)
            {
                // From API 31, scanning and connecting have their own permissions, so four
                // Bluetooth permissions are requested there alongside both location ones; below
                // it, only the two older Bluetooth permissions are requested with location.
                var list = new List<ValueTuple<string, bool>>();
                list.Add(("android.permission.BLUETOOTH", true));
                list.Add(("android.permission.BLUETOOTH_ADMIN", true));
                list.Add(("android.permission.BLUETOOTH_SCAN", true));
                list.Add(("android.permission.BLUETOOTH_CONNECT", true));
                list.Add(("android.permission.ACCESS_FINE_LOCATION", true));
                list.Add(("android.permission.ACCESS_COARSE_LOCATION", true));
                return list;
            }
            else
            {
                var list = new List<ValueTuple<string, bool>>();
                list.Add(("android.permission.ACCESS_FINE_LOCATION", true));
                list.Add(("android.permission.ACCESS_COARSE_LOCATION", true));
                list.Add(("android.permission.BLUETOOTH", true));
                list.Add(("android.permission.BLUETOOTH_ADMIN", true));
                return list;
            }
        }

        /// <summary>
        /// Adds nothing to the base behaviour.
        /// </summary>
        public override bool ShouldShowRationale()
        {
            return base.ShouldShowRationale();
        }
    }
}
