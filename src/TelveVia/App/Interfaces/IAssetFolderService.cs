/*
 * Reads bundled asset files by name; SettingService reads settings.json through it.
 */
namespace TelveVia.App.Interfaces
{
    public interface IAssetFolderService
    {
        string GetBaseUrl();

        string ReadFileContent(string fileName);
    }
}
