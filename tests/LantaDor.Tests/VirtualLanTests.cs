using System;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading.Tasks;
using DowOnline.Api.VLANServer;
using LantaDor.Games.DawnOfWarSoulstorm;
using LantaDor.Models;
using LantaDor.Network.UDP;
using Xunit;

namespace LantaDor.Tests
{
    /// <summary>
    /// A UDP socket at 127.0.0.1:6112 stands in for the game, and a second relay client for a
    /// player on another machine.
    /// </summary>
    public class VirtualLanTests : ClientTest
    {
        /// <summary>
        /// The port the local game socket binds, also used as source and destination port in relay
        /// packets.
        /// </summary>
        private const int GamePort = 6112;

        private static async Task<(VLANServerUDPConnection, VLANServerUDPClient, uint)> Peer()
        {
            // The client must have its own virtual address before a peer can send to it.
            Assert.True(await TestClient.WaitFor(() => Server.VirtualIp != uint.MaxValue));
            var connection = new VLANServerUDPConnection(new IPEndPoint(IPAddress.Loopback, TestClient.StandIn.RelayPort));
            var peer = new VLANServerUDPClient(connection);
            peer.SendPing();
            // The peer's virtual IP is read from the destination field of the ping that comes back
            // from the relay.
            var ip = (await Receive(peer, p => p.Kind == VLANPacketKind.Ping)).DestIp;
            return (connection, peer, ip);
        }

        private static async Task<UDPPacketFromServ> Receive(VLANServerUDPClient peer, Func<UDPPacketFromServ, bool> wanted)
        {
            // ReceivePacket is called on a worker thread in a loop that drops unwanted packets;
            // the loop ends only when a matching packet arrives.
            var receiving = Task.Run(() =>
            {
                while (true)
                {
                    var packet = peer.ReceivePacket().UDPPacketFromServ;
                    if (wanted(packet))
                        return packet;
                }
            });
            // Fails the test if no matching packet arrives within 15 seconds.
            Assert.Same(receiving, await Task.WhenAny(receiving, Task.Delay(15000)));
            return await receiving;
        }

        /// <summary>Receives at the game until a datagram passes; each second, poke may send again.</summary>
        private static async Task<UdpReceiveResult> ReceiveAtGame(UdpClient game, Func<UdpReceiveResult, bool> wanted, Action poke = null)
        {
            // One receive stays pending across rounds, so a datagram that arrives between pokes is
            // not lost.
            var receiving = game.ReceiveAsync();
            // Each round pokes once, then takes datagrams until one second passes with none; after
            // 15 quiet rounds the wait throws TimeoutException.
            for (int attempt = 0; attempt < 15; attempt++)
            {
                poke?.Invoke();
                while (await Task.WhenAny(receiving, Task.Delay(1000)) == receiving)
                {
                    if (wanted(await receiving))
                        return await receiving;
                    // An unwanted datagram is dropped and a new receive is started.
                    receiving = game.ReceiveAsync();
                }
            }
            throw new TimeoutException("The game got nothing it waited for");
        }

        [Fact]
        public async Task GameTrafficPassesBothWaysAndTheStandInForgetsAPeerThatLeaves()
        {
            using var game = new UdpClient(new IPEndPoint(IPAddress.Loopback, GamePort));
            var (connection, peer, peerIp) = await Peer();
            using var _ = connection;
            var toGame = Encoding.ASCII.GetBytes("to the game");

            // The first packet opens a fake socket for the peer; the ones after it reach the game.
            var atGame = await ReceiveAtGame(game, r => r.Buffer.SequenceEqual(toGame),
                () => peer.SendPacketToServ(Server.VirtualIp, GamePort, GamePort, toGame, toGame.Length));
            // The game sees the peer at its virtual IP on the game port, not at the relay's real
            // address.
            Assert.Equal(new IPEndPoint(new IPAddress(peerIp), GamePort), atGame.RemoteEndPoint);
            // The connection worker's LastReceived must have moved within the last two seconds.
            Assert.True((DateTime.UtcNow - TestClient.Get<UDPConnectionServiceWorker>().LastReceived).TotalSeconds < 2);

            var toPeer = Encoding.ASCII.GetBytes("to the peer");
            // Replies to the address the game saw, which the client must map back to the peer.
            game.Send(toPeer, toPeer.Length, atGame.RemoteEndPoint);
            var atPeer = await Receive(peer, p => p.Data != null && p.Data.SequenceEqual(toPeer));
            // The peer sees the reply coming from this client's virtual IP and the game port.
            Assert.Equal(Server.VirtualIp, atPeer.SrcIp);
            Assert.Equal(GamePort, atPeer.SrcPort);

            peer.SendDisconnectMessage();
            Assert.True(await TestClient.WaitFor(() => !TestClient.StandIn.Relay.VirtualIps.Contains(peerIp)));
        }

        /// <summary>A host announcement as the game sends it, with its LAN address at the IP field.</summary>
        private static byte[] HostAnnouncement(string host, string map)
        {
            // For host Tester and map Tiny Lake this gives 69 + 6*2 + 9*2 = 99, and the array is
            // 107 bytes, leaving eight bytes from the IP field.
            var ipPos = 69 + host.Length * 2 + map.Length * 2;
            var data = new byte[ipPos + 8];
            // Lengths are stored as character counts, while the names are written as UTF-16 at two
            // bytes per character.
            data[44] = (byte)host.Length;
            Encoding.Unicode.GetBytes(host).CopyTo(data, 48);
            data[48 + host.Length * 2] = (byte)map.Length;
            Encoding.Unicode.GetBytes(map).CopyTo(data, 52 + host.Length * 2);
            // Six bytes are placed at ipPos, the LAN address from the summary followed by two more
            // bytes, and the last two bytes stay zero.
            new byte[] { 192, 168, 0, 5, 224, 23 }.CopyTo(data, ipPos);
            return data;
        }

        [Fact]
        public async Task AHostAnnouncementReachesThePeerWithThisClientsIpAndListsTheGame()
        {
            using var game = new UdpClient(new IPEndPoint(IPAddress.Loopback, GamePort));
            var (connection, peer, _) = await Peer();
            using var __ = connection;

            // The host poller asks the game from a local port; the game answers it.
            var probe = await ReceiveAtGame(game, r => r.Buffer.SequenceEqual(new byte[] { 7, 1 }) && r.RemoteEndPoint.Address.Equals(IPAddress.Loopback));
            var announcement = HostAnnouncement("Tester", "Tiny Lake");
            // The answer goes back to the poller's own port.
            game.Send(announcement, announcement.Length, probe.RemoteEndPoint);

            // The forwarded announcement is picked out by its length, because its IP field is
            // expected to differ from what the game sent.
            var atPeer = await Receive(peer, p => p.Data != null && p.Data.Length == announcement.Length);
            // Same offset that HostAnnouncement computes for six and nine characters, which is 99.
            var ipPos = 69 + 6 * 2 + 9 * 2;
            // The four address bytes at that offset must now read as this client's virtual IP.
            Assert.Equal(Server.VirtualIp, BitConverter.ToUInt32(atPeer.Data, ipPos));
            var state = await Server.GetOnlineState();
            // The announcement must also appear as an open game in the server's online state.
            Assert.Contains(state.openGames, g => g.gameName == "Tester" && g.map == "Tiny Lake");
            peer.SendDisconnectMessage();
        }

        private static byte[] NicknamePacket(string nickname)
        {
            var name = Encoding.Unicode.GetBytes(nickname);
            // A fixed header, the ASCII marker, the name length in characters as four bytes, then
            // the name in UTF-16.
            return new byte[] { 254, 254, 3, 0, 1, 0, 9, 9 }.Concat(Encoding.ASCII.GetBytes("K04W"))
                .Concat(new byte[] { (byte)nickname.Length, 0, 0, 0 }).Concat(name).ToArray();
        }

        [Fact]
        public void TheInterceptorReadsNicknamesAndKeepsTheProbeBroadcastLocal()
        {
            var interceptor = TestClient.Get<SoulstormPacketInterceptor>();
            var broadcast = new VirtualIPEndPointModel(uint.MaxValue, GamePort);
            var ipStorage = TestClient.Get<IPStorage>();
            // Seeds an account bound to the address the incoming packet below comes from, so the
            // interceptor has an entry to rename.
            ipStorage.Set(new AccountIpModel { AccountId = 42, VirtualIp = 0x0500007F, Nickname = "Before" });

            // An outgoing nickname packet sets this player's name, and an incoming one from a
            // known address renames that account.
            interceptor.OutAfterSend(NicknamePacket("Gabriel"), broadcast);
            interceptor.InBeforeSend(NicknamePacket("Tarkus"), new VirtualIPEndPointModel(0x0500007F, GamePort));
            // A packet cut off before the name must leave the stored player name as Gabriel.
            interceptor.OutAfterSend(new byte[] { 254, 254, 3, 0, 1, 0 }, broadcast);

            Assert.Equal("Gabriel", TestClient.Get<SoulstormNicknameProvider>().LatestPlayerName);
            Assert.Equal("Tarkus", ipStorage.IpBinds[0x0500007F].Nickname);
            // The two-byte probe to the broadcast address is held back; sent to a single address,
            // or with an extra byte, it passes.
            Assert.False(interceptor.OutBeforeSend(new byte[] { 7, 1 }, broadcast));
            Assert.True(interceptor.OutBeforeSend(new byte[] { 7, 1 }, new VirtualIPEndPointModel(0x0500007F, GamePort)));
            Assert.True(interceptor.OutBeforeSend(new byte[] { 7, 1, 0 }, broadcast));
        }

        [Fact]
        public void IpStorageRebindsAnAccountsNameAndAddress()
        {
            // A fresh IPStorage, separate from the client's, so the checks see only the bindings
            // made here.
            var storage = new IPStorage();
            storage.Set(new AccountIpModel { AccountId = 7, Nickname = "Old", VirtualIp = 10 });
            // Setting the same account again drops its old nickname and address keys.
            storage.Set(new AccountIpModel { AccountId = 7, Nickname = "New", VirtualIp = 11 });

            Assert.False(storage.NicknameBinds.ContainsKey("Old"));
            Assert.False(storage.IpBinds.ContainsKey(10));

            // Renaming by address moves the nickname key to the same account object.
            storage.TrySetNickname(11, "Renamed");
            Assert.False(storage.NicknameBinds.ContainsKey("New"));
            Assert.Same(storage.AccountIdBinds[7], storage.NicknameBinds["Renamed"]);

            // Keys that another account has taken over stay with it.
            storage.Set(new AccountIpModel { AccountId = 8, Nickname = "Renamed", VirtualIp = 11 });
            // Account 7 moves on, and the keys now held by account 8 must not be removed with it.
            storage.Set(new AccountIpModel { AccountId = 7, Nickname = "Again", VirtualIp = 12 });
            Assert.Same(storage.AccountIdBinds[8], storage.NicknameBinds["Renamed"]);
            Assert.Same(storage.AccountIdBinds[8], storage.IpBinds[11]);
            // Account 9 takes the name Again from account 7, so renaming account 7 through address
            // 12 must leave Again bound to account 9.
            storage.Set(new AccountIpModel { AccountId = 9, Nickname = "Again" });
            storage.TrySetNickname(12, "Once more");
            Assert.Same(storage.AccountIdBinds[9], storage.NicknameBinds["Again"]);
            // Account id 0 is rejected with ArgumentException.
            Assert.Throws<ArgumentException>(() => storage.Set(new AccountIpModel { AccountId = 0 }));
        }
    }
}
