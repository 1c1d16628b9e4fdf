/*
 * Answers setting lookups from the settings.json asset. It parses the whole file again on every
 * call and deserializes only the requested top-level property into T.
 */
using System.Text.Json;
using TelveVia.App.Interfaces;

namespace TelveVia.App.Services
{
    public class SettingService : ISettingService
    {
        private readonly IAssetFolderService _assetFolderService;

        public SettingService(IAssetFolderService assetFolderService)
        {
            _assetFolderService = assetFolderService;
        }

        /// <summary>
        /// Reads the key from settings.json in the assets; a missing key or file gives default(T).
        /// </summary>
        public T GetSetting<T>(string key)
        {
            var content = _assetFolderService.ReadFileContent("settings.json");
            if (string.IsNullOrEmpty(content))
                return default(T);

            // The value is deserialized inside the using because the JsonElement is unusable once
            // the document is disposed.
            using (var document = JsonDocument.Parse(content))
            {
                if (!document.RootElement.TryGetProperty(key, out var value))
                    return default(T);

                return value.Deserialize<T>();
            }
        }
    }
}
