/*
 * Exposes the app's bundled Android assets, both as a file URL base and by reading a named asset
 * fully into a string.
 */
using Android.Content;
using Android.OS;
using TelveVia.App.Interfaces;
using System;
using System.IO;

namespace TelveVia.App.Droid.Services
{
    public class AssetFolderService : IAssetFolderService
    {
        public string GetBaseUrl()
        {
            return "file:///android_asset/";
        }

        public string ReadFileContent(string fileName)
        {
            try
            {
                var stream = MainActivity.AppContext.Assets.Open(fileName);
                using (var sr = new StreamReader(stream))
                    return sr.ReadToEnd();
            }
            catch (Exception)
            {
                // A missing asset and any read error both give an empty string, as does an empty
                // file.
                return string.Empty;
            }
        }
    }
}
