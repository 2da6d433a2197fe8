using System;
using System.Net.Http;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using Resto.Front.Api;
using SyrveSevenRooms.DAL;
using SyrveSevenRooms.Data;
using SyrveSevenRooms.Services;
using SyrveSevenRooms.Services.Cfg;
using SyrveSevenRooms.Services.Outbox;
using SyrveSevenRooms.SevenRoomsApi;

namespace SyrveSevenRooms
{
    /// <summary>
    /// The class the till constructs when it loads the plug-in and disposes when it unloads it.
    /// It joins the services in a host and starts the hosted ones.
    /// </summary>
    public sealed class SevenRoomsPlugin : IFrontPlugin
    {
        private readonly IHost _host;

        public SevenRoomsPlugin()
        {
            PluginDbContext.ConfigureForProduction();

            _host = new HostBuilder()
                .ConfigureServices(services =>
                {
                    services.AddSingleton(PluginContext.Log);
                    services.AddSingleton<ISettingsService, SettingsService>();
                    services.AddSingleton<IRepository, Repository>();
                    services.AddSingleton(sp => new HttpClient
                    {
                        // The client's paths are relative to the versioned base address.
                        BaseAddress = new Uri(sp.GetRequiredService<ISettingsService>().BaseUrl + "/"),
                        Timeout = TimeSpan.FromSeconds(SevenRoomsClient.HttpTimeoutSeconds)
                    });
                    services.AddSingleton<ISevenRoomsClient, SevenRoomsClient>();
                    services.AddSingleton<IMatchingEngine, MatchingEngine>();
                    services.AddSingleton<IBasketUpdateService, BasketUpdateService>();
                    services.AddSingleton<ISyrveOrderCreator, SyrveOrderFactory>();
                    services.AddHostedService<OutboxProcessor>();
                    services.AddHostedService<SyrveIntegrationService>();
                    services.AddHostedService<ReservationSyncService>();
                })
                .Build();

            // Settings are checked before anything starts, so an unfilled config stops the start
            // with the list of empty settings.
            _host.Services.GetRequiredService<ISettingsService>();
            _host.StartAsync().GetAwaiter().GetResult();
        }

        /// <summary>
        /// Stopping the host flushes the pending baskets to the outbox.
        /// </summary>
        public void Dispose()
        {
            _host.StopAsync().GetAwaiter().GetResult();
            _host.Dispose();
        }
    }
}
