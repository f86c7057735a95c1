/*
 * Checks that the service container TestClient built resolves the hook service, returns a single
 * lobby updater instance, and can create the relay UDP client inside a scope.
 */
using DowOnline.Api.VLANServer;
using LantaDor.Games.DawnOfWarSoulstorm;
using LantaDor.Services;
using Microsoft.Extensions.DependencyInjection;
using Xunit;

namespace LantaDor.Tests
{
    public class StartupTests : ClientTest
    {
        [Fact]
        public void TheProgramStartsItsServicesAndResolvesWhatItsWindowsAsk()
        {
            // TestClient ran SetupServices and RunBackgroundServices with scope validation on.
            Assert.NotNull(TestClient.Get<HookService>());
            Assert.Same(TestClient.Get<SoulstormLobbyInfoUpdater>(), TestClient.Get<SoulstormLobbyInfoUpdater>());
            using var scope = Program.RootServiceProvider.CreateScope();
            Assert.NotNull(scope.ServiceProvider.GetRequiredService<VLANServerUDPClient>());
        }
    }
}
