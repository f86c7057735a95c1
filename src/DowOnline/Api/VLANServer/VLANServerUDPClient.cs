using System;

namespace DowOnline.Api.VLANServer
{
    /// <summary>
    /// Sends and receives virtual LAN packets over the shared connection. The relay fills in the
    /// sender's virtual IP, so outgoing packets leave the source IP at 0.
    /// </summary>
    public class VLANServerUDPClient
    {
        private readonly VLANServerUDPConnection _connection;

        public VLANServerUDPClient(VLANServerUDPConnection connection)
        {
            _connection = connection;
        }

        /// <summary>The relay answers with this client's virtual IP as destination.</summary>
        public void SendPing() => Send(new UDPPacketFromServ { Kind = VLANPacketKind.Ping });

        /// <summary>Keeps the route to every other client open; carries no payload.</summary>
        public void SendAntiBlockBroadcast() => Send(new UDPPacketFromServ { Kind = VLANPacketKind.AntiBlock, DestIp = uint.MaxValue });

        public void SendDisconnectMessage() => Send(new UDPPacketFromServ { Kind = VLANPacketKind.Disconnect });

        /// <summary>uint.MaxValue as destination sends to every other client.</summary>
        public void SendPacketToServ(uint destVirtualIp, ushort destPort, ushort srcPort, byte[] data, int length)
        {
            Send(new UDPPacketFromServ
            {
                Kind = VLANPacketKind.Data,
                SrcPort = srcPort,
                DestIp = destVirtualIp,
                DestPort = destPort,
                Data = data.AsSpan(0, length).ToArray(),
            });
            _connection.LastSentToServerFromGame = DateTime.UtcNow;
        }

        public UDPReceivedData ReceivePacket()
            => new UDPReceivedData { UDPPacketFromServ = UDPPacketFromServ.Parse(_connection.Receive()) };

        private void Send(UDPPacketFromServ packet) => _connection.Send(packet.ToBytes());
    }
}
