/*
 * Lists the Android Bluetooth permissions, each with a runtime flag, and checks or requests them;
 * MainActivity acts only on a Granted request.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using Xamarin.Essentials;

namespace TelveVia.App.Interfaces
{
    public interface IBluetoothPermission
    {
        (string androidPermission, bool isRuntime)[] RequiredPermissions { get; }

        List<ValueTuple<string, bool>> RequiredBTPermissions();

        bool ShouldShowRationale();

        Task<PermissionStatus> CheckStatusAsync();

        Task<PermissionStatus> RequestAsync();
    }
}
