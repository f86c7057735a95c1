/*
 * Pairs a local UDP client with the virtual endpoint it stands in for.
 */
using LantaDor.Models;
using System.Net.Sockets;

namespace LantaDor.Sniffing.RawSockets;

public class FakeSocketModel
{
    public UdpClient UdpClient { get; set; } = null!;
    public VirtualIPEndPointModel Ipep { get; set; }
}
