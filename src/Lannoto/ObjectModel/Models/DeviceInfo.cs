/*
 * Carries a snapshot of the device's hardware, operating system and screen size as plain settable
 * properties that nothing here validates or fills.
 */
using System;

namespace Lannoto.ObjectModel.Models
{
    public class DeviceInfo
    {
        public string DeviceMake { get; set; }
        public string DeviceModel { get; set; }
        public string DeviceUniqueIdentifier { get; set; }
        /// <summary>
        /// Total memory in MB.
        /// </summary>
        public long DeviceMemory { get; set; }
        public string OperatingSystemType { get; set; }
        public Version OperatingSystemVersion { get; set; }
        public int ResolutionWidth { get; set; }
        public int ResolutionHeight { get; set; }
    }
}
