/*
 * Gives shared code platform facts and actions: screen scale, DPI, app version, time zone,
 * keyboard, broadcasts, and main-thread dispatch and detection.
 */
using System;
using System.Threading.Tasks;

namespace TelveVia.App.Interfaces
{
    public interface IPlatformService
    {
        double GetScreenScaleRatio();

        int GetDpi();

        Task CloseApp();

        string GetAppVersionName();

        void SendBroadcast(string identifier, string command, string parameter);

        void HideKeyboard();

        string GetTimeZoneName();

        T RunOnMainThread<T>(Func<T> action);

        Task<T> RunOnMainThreadAsync<T>(Func<T> action);

        void InitializeMainThread();

        int MainThreadId { get; }

        bool IsOnMainThread { get; }
    }
}
