/*
 * Polls the local game on loopback port 6112 for its host information and passes host packets on
 * to the VLAN server. The constructor starts two endless loops on the thread pool. PollLoop sends
 * a fixed two-byte query every 2.5 s, and ReceiveLoop reads replies on the same UdpClient.
 * _socketInitialized links the two loops, because the client only gets a local port once a send
 * has succeeded. Host replies have their address rewritten to Server.VirtualIp, then go through
 * the packet interceptor as if sent to virtual address uint.MaxValue, port 6112.
 */
using DowOnline.Api.VLANServer;
using LantaDor.Games.DawnOfWarSoulstorm;
using System.Net;
using System.Net.Sockets;
using System.Threading.Tasks;

namespace LantaDor.Sniffing.RawSockets;

public class SoulstormHostInfoPoller
{
    public SoulstormHostInfoPoller(
        VLANServerUDPClient vlanServerUdpClient, 
        SoulstormHostPacketService soulstormHostPacketService,
        SoulstormPacketInterceptor soulstormPacketInterceptor)
    {
        _vlanServerUDPClient = vlanServerUdpClient;
        _soulstormHostPacketService = soulstormHostPacketService;
        _soulstormPacketInterceptor = soulstormPacketInterceptor;
        _udpClient = new UdpClient();
        Task.Run(PollLoop);
        Task.Run(ReceiveLoop);
    }

    private readonly SoulstormPacketInterceptor _soulstormPacketInterceptor;
    private readonly SoulstormHostPacketService _soulstormHostPacketService;
    private readonly VLANServerUDPClient _vlanServerUDPClient;
    private readonly UdpClient _udpClient;
    private bool _socketInitialized;

    private static readonly byte[] s_content = { 0x07, 0x01 };
    private static readonly IPEndPoint s_gameIPEP = new IPEndPoint(IPAddress.Loopback, 6112);

    private async Task PollLoop()
    {
        while(true)
        {
            try
            {
                await _udpClient.SendAsync(s_content, s_content.Length, s_gameIPEP);
                // Set after every successful send; ReceiveLoop only waits for the first one.
                _socketInitialized = true;
            }
            catch
            {
                
            }

            // Failed sends are ignored and retried on the same 2.5 s schedule.
            await Task.Delay(2500);
        }
    }

    private async Task ReceiveLoop()
    {
        while(true)
        {
            // Receiving on a client that has not yet sent has no local port to listen on, so this
            // waits until a send has bound it.
            while(!_socketInitialized)
            {
                await Task.Delay(1000);
            }

            while (true)
            {
                var retryConnection = false;
                try
                {
                    var result = await _udpClient.ReceiveAsync();
                    var data = result.Buffer;

                    // Replies that don't parse as host packets, including ones that are too short,
                    // are skipped without delay.
                    if (!_soulstormHostPacketService.IsHostPacket(data))
                    {
                        continue;
                    }

                    var hostPacket = _soulstormHostPacketService.TryReplaceIpInHostPacket(data, Server.VirtualIp);

                    // We need to poison the known list so that when we send to game host.Ip
                    // those packets go to the LAN server and we can handle them differently.
                    if (_soulstormPacketInterceptor.OutBeforeSend(hostPacket, new Models.VirtualIPEndPointModel { VirtualIp = uint.MaxValue, Port = 6112 }))
                    {
                        // The packet is forwarded to the server only when OutBeforeSend returns
                        // true; OutAfterSend runs either way.
                        _vlanServerUDPClient.SendPacketToServ(uint.MaxValue, 6112, 6112, hostPacket, hostPacket.Length);
                    }
                    _soulstormPacketInterceptor.OutAfterSend(hostPacket, new Models.VirtualIPEndPointModel { VirtualIp = uint.MaxValue, Port = 6112 });
                }
                catch
                {
                    // Any failure, including one from the interceptor or the server client, causes
                    // a 1 s pause and a restart of the receive loop. The flag is already set, so
                    // receiving resumes right away.
                    retryConnection = true;
                }

                if(retryConnection)
                {
                    await Task.Delay(1000);
                    break;
                }
            }
        }
    }
}
