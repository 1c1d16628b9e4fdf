/*
 * Builds the app's single service provider. The platform callback registers its services first,
 * then the shared setting and scanner services are added. ServiceProvider stays null until Init
 * has run.
 */
using System;
using Microsoft.Extensions.DependencyInjection;
using TelveVia.App.Interfaces;
using TelveVia.App.Interfaces.Bluetooth;
using TelveVia.App.Services;

namespace TelveVia.App
{
    public static class Startup
    {
        public static IServiceProvider ServiceProvider { get; private set; }

        /// <summary>
        /// Builds the provider from the platform's services and the shared ones.
        /// </summary>
        public static void Init(Action<IServiceCollection> addPlatformServices)
        {
            var services = new ServiceCollection();
            addPlatformServices(services);

            services.AddSingleton<ISettingService, SettingService>();
            services.AddSingleton<BluetoothScannerService>();
            // Both interfaces resolve through the concrete registration, so they share one scanner
            // instance.
            services.AddSingleton<IBluetoothScannerService>(provider => provider.GetRequiredService<BluetoothScannerService>());
            services.AddSingleton<IBluetoothOrchestratorService>(provider => provider.GetRequiredService<BluetoothScannerService>());

            ServiceProvider = services.BuildServiceProvider();
        }
    }
}
