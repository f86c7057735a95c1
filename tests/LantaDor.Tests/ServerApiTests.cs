using System;
using System.Linq;
using System.Net.Http;
using System.Threading.Tasks;
using Communication;
using Communication.Enums;
using Communication.RESTAPI;
using LantaDor.Games.DawnOfWarSoulstorm;
using Xunit;

namespace LantaDor.Tests
{
    public class ServerApiTests : ClientTest
    {
        [Fact]
        public async Task TheLobbyUpdaterAnswerListsThisClient()
        {
            // Waits up to WaitFor's default 20 seconds for VirtualIp to leave uint.MaxValue,
            // because the lobby is then searched for that address.
            Assert.True(await TestClient.WaitFor(() => Server.VirtualIp != uint.MaxValue));
            var lobby = await TestClient.Get<SoulstormLobbyInfoUpdater>().GetNewLobbyInfoAsync();

            Assert.Contains(lobby.onlinePlayers, p => p.VirtualIp == Server.VirtualIp);
            Assert.Equal(Version.IntVersion, lobby.version);
        }

        [Fact]
        public async Task ChatSentIsFetchedOnce()
        {
            // Drains messages left by earlier tests, so the first fetch below holds only what this
            // test sends.
            await Server.GetNewChatMessages();
            await Server.SendChatMessage("gl hf", "Tester");

            var first = await Server.GetNewChatMessages();
            var second = await Server.GetNewChatMessages();

            Assert.Contains(first, m => m.Text == "gl hf" && m.Author == "Tester");
            Assert.DoesNotContain(second, m => m.Text == "gl hf");
        }

        [Fact]
        public async Task ModsAreListedByTypeAndTagAndDescribedByIdAndIdentifier()
        {
            var maps = await Server.GetMods(new ModListRequest { ModType = ModType.Map });
            var defaultMaps = await Server.GetMods(new ModListRequest { ModType = ModType.Map, Tags = "default-map" });
            var byIdentifier = await Server.DownloadModDescription(Constants.RuFontModIdentifier);
            var byId = await Server.DownloadModDescription(byIdentifier.Id);

            // The tag filter narrows the two map mods to a single one.
            Assert.Equal(2, maps.Length);
            Assert.Equal("Tiny Lake (2)", Assert.Single(defaultMaps).ModName);
            Assert.Equal("Russian fonts", byId.ModName);
            // The content hash is checked only for its length of 32 bytes.
            Assert.Equal(32, byId.ModContentHash.Length);
        }

        [Fact]
        public async Task AnUnknownModIsAnHttpError()
        {
            await Assert.ThrowsAsync<HttpRequestException>(() => Server.DownloadModDescription("no-such-mod"));
        }

        [Fact]
        public async Task TheSiteProbeEndsOnAnAddressThatAnswers()
        {
            Assert.Contains(Server.SiteAddr, Constants.SiteAddresses);
            using var client = new HttpClient();
            (await client.GetAsync(Server.SiteAddr + "api/OnlineState")).EnsureSuccessStatusCode();
            Assert.NotNull(await Server.GetOnlineState());
        }
    }
}
