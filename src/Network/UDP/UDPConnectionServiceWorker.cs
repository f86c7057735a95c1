/*
 * Keeps the link to the VLAN server alive and passes game traffic from it to the local game. The
 * constructor sends one ping, then starts three endless loops: a ping every second, a broadcast
 * every twenty seconds and a blocking receive loop. Each received packet updates LastReceived and
 * the shared Server.VirtualIp, and packets for port 6112 pass through the interceptor before
 * reaching PacketsHandler. Every loop logs its errors and carries on.
 */
using System;
using System.Threading.Tasks;
using DowOnline.Api.VLANServer;
using LantaDor.Games.DawnOfWarSoulstorm;
using LantaDor.Models;
using LantaDor.Sniffing.RawSockets;
using Serilog;

namespace LantaDor.Network.UDP
{
    public class UDPConnectionServiceWorker
    {
        /// <summary>
        /// Starts at construction time, so it reads as fresh before the first packet arrives.
        /// </summary>
        public DateTime LastReceived { get; private set; } = DateTime.UtcNow;

        private readonly VLANServerUDPClient _vlanServerUDPClient;
        private readonly SoulstormPacketInterceptor _soulstormPacketInterceptor;
        private readonly PacketsHandler _packetsHandler;

        public UDPConnectionServiceWorker(VLANServerUDPClient vlanServerUDPClient, SoulstormPacketInterceptor soulstormPacketInterceptor, PacketsHandler packetsHandler)
        {
            _vlanServerUDPClient = vlanServerUDPClient;
            _soulstormPacketInterceptor = soulstormPacketInterceptor;
            _packetsHandler = packetsHandler;

            try
            {
                _vlanServerUDPClient.SendPing();
            }
            catch (Exception e)
            {
                Log.Error(e, "Error while sending first UDP ping");
            }

            // The returned tasks are discarded, and each loop catches its own errors, so none of
            // them ever ends.
            _ = Task.Factory.StartNew(PingLoop);
            // LongRunning gives this loop a dedicated thread, and because the loop never awaits,
            // it stays on that thread.
            _ = Task.Factory.StartNew(ServerReceiveLoop, TaskCreationOptions.LongRunning);
            _ = Task.Factory.StartNew(SendAntiBlockBroadcast);
        }

        private async Task PingLoop()
        {
            while (true)
            {
                try
                {
                    _vlanServerUDPClient.SendPing();
                }
                catch (Exception e)
                {
                    Log.Error(e, "Error in ping loop");
                }

                await Task.Delay(1000);
            }
        }

        private async Task SendAntiBlockBroadcast()
        {
            while (true)
            {
                try
                {
                    _vlanServerUDPClient.SendAntiBlockBroadcast();
                }
                catch (Exception e)
                {
                    Log.Error(e, "Error in Send antiblock broadcast loop");
                }

                await Task.Delay(20_000);
            }
        }

        private async Task ServerReceiveLoop()
        {
            // Raises the priority of that dedicated thread only.
            System.Threading.Thread.CurrentThread.Priority = System.Threading.ThreadPriority.Highest;
            while (true)
            {
                try
                {
                    UDPReceivedData res = _vlanServerUDPClient.ReceivePacket();
                    var packet = res.UDPPacketFromServ;
                    LastReceived = DateTime.UtcNow;
                    // Each packet's destination is taken as this client's virtual IP; fake sockets
                    // read it to rewrite host packets.
                    Server.VirtualIp = packet.DestIp;
                    if (packet.Data != null && packet.DestPort == 6112)
                    {
                        var vIpModel = new VirtualIPEndPointModel { VirtualIp = packet.SrcIp, Port = packet.SrcPort };
                        // InBeforeSend decides whether the handler gets the packet, and
                        // InAfterSend runs either way.
                        if (_soulstormPacketInterceptor.InBeforeSend(packet.Data, vIpModel))
                            _packetsHandler.OnNewGamePacket(packet.SrcIp, packet.SrcPort, packet.Data);
                        _soulstormPacketInterceptor.InAfterSend(packet.Data, vIpModel);
                    }
                }
                catch (Exception e)
                {
                    Log.Error(e, "Error in UDP Server receive loop");
                }
            }
        }
    }
}
