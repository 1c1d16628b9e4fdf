/*
 * Supplies application and device information asynchronously as the Lannoto model objects.
 */
using System.Threading.Tasks;
using Lannoto.ObjectModel.Models;

namespace TelveVia.App.Interfaces
{
    public interface IApplicationInfoService
    {
        Task<ApplicationInfo> GetApplicationInfo();

        Task<DeviceInfo> GetDeviceInfo();
    }
}
