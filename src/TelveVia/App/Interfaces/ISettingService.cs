/*
 * Reads one typed setting by key; SettingService takes it from settings.json.
 */
namespace TelveVia.App.Interfaces
{
    public interface ISettingService
    {
        T GetSetting<T>(string key);
    }
}
