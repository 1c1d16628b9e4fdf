/*
 * Holds the application's name and version as plain settable properties.
 */
using System;

namespace Lannoto.ObjectModel.Models
{
    public class ApplicationInfo
    {
        public string ApplicationName { get; set; }
        public Version ApplicationVersion { get; set; }
    }
}
