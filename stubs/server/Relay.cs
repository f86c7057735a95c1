// Stand-in for the game's server: the virtual LAN relay, over UDP on 127.0.0.1.
using System;
using System.Buffers.Binary;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading.Tasks;
using Communication.OnlineState;
using DowOnline.Api.VLANServer;
using LantaDor.Sniffing.RawSockets;

namespace StandInServer
{
    /// <summary>
    /// Gives each client endpoint a virtual IP in 127.0.0.0/8, so that a peer's fake socket can
    /// bind it on any machine, and passes packets between clients by virtual IP.
    /// </summary>
    public class Relay : IDisposable
    {
        public static readonly TimeSpan ClientTimeout = TimeSpan.FromSeconds(30);
        /// <summary>An open game is listed this long after its last host announcement.</summary>
        public static readonly TimeSpan AnnouncementLifetime = TimeSpan.FromSeconds(10);

        private class ClientEntry
        {
            public IPEndPoint EndPoint;
            public uint VirtualIp;
            public DateTime LastSeen;
            public OpenGame Game;
            public DateTime LastAnnouncement;
        }

        private readonly UdpClient _socket;
        private readonly object _locker = new object();
        private readonly Dictionary<IPEndPoint, ClientEntry> _clients = new Dictionary<IPEndPoint, ClientEntry>();
        private int _nextHost = 2;

        public Relay(int port)
        {
            _socket = new UdpClient(new IPEndPoint(IPAddress.Loopback, port));
            Port = ((IPEndPoint)_socket.Client.LocalEndPoint).Port;
            Task.Run(ReceiveLoop);
        }

        public int Port { get; }

        public uint[] VirtualIps
        {
            get
            {
                lock (_locker)
                    return _clients.Values.Select(c => c.VirtualIp).ToArray();
            }
        }

        public OpenGame[] OpenGames
        {
            get
            {
                lock (_locker)
                    return _clients.Values.Where(c => c.Game != null && DateTime.UtcNow - c.LastAnnouncement < AnnouncementLifetime)
                        .Select(c => c.Game).ToArray();
            }
        }

        private async Task ReceiveLoop()
        {
            while (true)
            {
                UdpReceiveResult received;
                try
                {
                    received = await _socket.ReceiveAsync();
                }
                catch (ObjectDisposedException)
                {
                    return;
                }
                catch (SocketException)
                {
                    continue;
                }

                try
                {
                    Handle(UDPPacketFromServ.Parse(received.Buffer), received.RemoteEndPoint);
                }
                catch (Exception e)
                {
                    Console.WriteLine("Relay: bad packet from " + received.RemoteEndPoint + ": " + e.Message);
                }
            }
        }

        private void Handle(UDPPacketFromServ packet, IPEndPoint from)
        {
            var outgoing = new List<(IPEndPoint, byte[])>();
            lock (_locker)
            {
                foreach (var silent in _clients.Values.Where(c => DateTime.UtcNow - c.LastSeen > ClientTimeout).ToList())
                    _clients.Remove(silent.EndPoint);

                if (packet.Kind == VLANPacketKind.Disconnect)
                {
                    _clients.Remove(from);
                    return;
                }

                if (!_clients.TryGetValue(from, out var sender))
                    _clients[from] = sender = new ClientEntry { EndPoint = from, VirtualIp = NewVirtualIp() };
                sender.LastSeen = DateTime.UtcNow;

                switch (packet.Kind)
                {
                    case VLANPacketKind.Ping:
                        outgoing.Add((from, new UDPPacketFromServ { Kind = VLANPacketKind.Ping, DestIp = sender.VirtualIp }.ToBytes()));
                        break;
                    case VLANPacketKind.AntiBlock:
                    case VLANPacketKind.Data:
                        if (packet.Kind == VLANPacketKind.Data && TryReadHostAnnouncement(packet.Data, out var game))
                        {
                            sender.Game = game;
                            sender.LastAnnouncement = DateTime.UtcNow;
                        }
                        var broadcast = packet.DestIp == uint.MaxValue;
                        foreach (var receiver in _clients.Values.Where(c => c != sender && (broadcast || c.VirtualIp == packet.DestIp)))
                        {
                            outgoing.Add((receiver.EndPoint, new UDPPacketFromServ
                            {
                                Kind = packet.Kind,
                                SrcIp = sender.VirtualIp,
                                SrcPort = packet.SrcPort,
                                DestIp = receiver.VirtualIp,
                                DestPort = packet.DestPort,
                                Data = packet.Kind == VLANPacketKind.Data ? packet.Data : null,
                            }.ToBytes()));
                        }
                        break;
                }
            }

            foreach (var (to, datagram) in outgoing)
                _socket.Send(datagram, datagram.Length, to);
        }

        /// <summary>127.0.0.2, 127.0.0.3, ... in IPAddress.Address order.</summary>
        private uint NewVirtualIp()
        {
            var host = _nextHost++;
            return BinaryPrimitives.ReadUInt32LittleEndian(new byte[] { 127, (byte)(host >> 16), (byte)(host >> 8), (byte)host });
        }

        private static readonly SoulstormHostPacketService s_hostPackets = new SoulstormHostPacketService();

        /// <summary>
        /// A game's host announcement, as the client tells it: the host name's length at byte 44
        /// and its UTF-16 text from byte 48, then the map name's length and text.
        /// </summary>
        private static bool TryReadHostAnnouncement(byte[] data, out OpenGame game)
        {
            game = null;
            if (data == null || !s_hostPackets.IsHostPacket(data))
                return false;
            var nameLength = data[44] * 2;
            game = new OpenGame
            {
                gameName = Encoding.Unicode.GetString(data, 48, nameLength),
                map = Encoding.Unicode.GetString(data, 52 + nameLength, data[48 + nameLength] * 2),
            };
            return true;
        }

        public void Dispose() => _socket.Dispose();
    }
}
