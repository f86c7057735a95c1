using DowOnline.Api.VLANServer;
using LantaDor.Games.DawnOfWarSoulstorm;
using LantaDor.Network.UDP;
using LantaDor.Services;
using LantaDor.Sniffing.RawSockets;
using Microsoft.Extensions.DependencyInjection;

namespace LantaDor
{
    public class Startup
    {
        /// <summary>
        /// Everything the program resolves or injects. The relay client is transient: the
        /// singletons that take one are resolved from the root provider. App creates the main
        /// window's view model from these, so that no WPF type is named here.
        /// </summary>
        public void ConfigureServices(IServiceCollection services)
        {
            services.AddSingleton(_ => new VLANServerUDPConnection(Server.VlanServerAddress));
            services.AddTransient<VLANServerUDPClient>();
            services.AddSingleton<UDPConnectionServiceWorker>();
            services.AddSingleton<SoulstormHostInfoPoller>();
            services.AddSingleton<SoulstormHostPacketService>();
            services.AddSingleton<SoulstormPacketInterceptor>();
            services.AddSingleton<PacketsHandler>();
            services.AddSingleton<FakeSocketManagerService>();
            services.AddSingleton<IPStorage>();
            services.AddSingleton<SoulstormNicknameProvider>();
            services.AddSingleton(provider => new SoulstormLobbyInfoUpdater(
                Server.hc,
                Server.chatHc,
                provider.GetRequiredService<VLANServerUDPConnection>(),
                provider.GetRequiredService<AuthorizationService>(),
                provider.GetRequiredService<SoulstormNicknameProvider>()));
            services.AddSingleton<HookService>();
            services.AddSingleton<AuthorizationService>();
            services.AddSingleton<StatisticsService>();
        }
    }
}
