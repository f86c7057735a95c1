using System;
using System.Net;
using System.Net.Sockets;

namespace DowOnline.Api.VLANServer
{
    /// <summary>
    /// The one UDP socket this client talks to the relay server through.
    /// </summary>
    public class VLANServerUDPConnection : IDisposable
    {
        private readonly UdpClient _udpClient = new UdpClient(new IPEndPoint(IPAddress.Any, 0));
        private volatile IPEndPoint _servAddr;

        public VLANServerUDPConnection(IPEndPoint servAddr)
        {
            _servAddr = servAddr;
        }

        /// <summary>Replacing it sends every later datagram to the new server.</summary>
        public IPEndPoint ServAddr
        {
            get => _servAddr;
            set => _servAddr = value;
        }

        /// <summary>UTC time the game last sent a packet through the relay.</summary>
        public DateTime LastSentToServerFromGame { get; set; } = DateTime.MinValue;

        public void Send(byte[] datagram) => _udpClient.Send(datagram, datagram.Length, _servAddr);

        /// <summary>Blocks until a datagram arrives.</summary>
        public byte[] Receive()
        {
            var remote = new IPEndPoint(IPAddress.Any, 0);
            return _udpClient.Receive(ref remote);
        }

        public void Dispose() => _udpClient.Dispose();
    }
}
