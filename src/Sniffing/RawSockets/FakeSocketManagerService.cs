/*
 * Creates UDP sockets bound to virtual endpoints on demand and relays what the game sends to them
 * on to the VLAN server. TryGetOrQueueRequest returns an existing socket, or queues its endpoint
 * and wakes MaintenanceLoop. MaintenanceLoop then creates and registers each queued socket and
 * starts a receive loop for it. Each receive loop rewrites host packets with Server.VirtualIp,
 * runs the outbound interceptor hooks and forwards the data. It drops its socket from the map once
 * the socket is disposed or reported as not a socket.
 */
using System;
using System.Collections.Concurrent;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Threading.Tasks;
using LantaDor.Games.DawnOfWarSoulstorm;
using LantaDor.Models;
using DowOnline.Api.VLANServer;
using Microsoft.Extensions.DependencyInjection;
using Serilog;

namespace LantaDor.Sniffing.RawSockets
{
    public class FakeSocketManagerService
    {
        private readonly SoulstormHostPacketService _soulstormHostPacketService;
        private readonly SoulstormPacketInterceptor _soulstormPacketInterceptor;
        private readonly IServiceProvider _serviceProvider;

        public FakeSocketManagerService(SoulstormHostPacketService soulstormHostPacketService, SoulstormPacketInterceptor soulstormPacketInterceptor, IServiceProvider serviceProvider)
        {
            _soulstormHostPacketService = soulstormHostPacketService;
            _soulstormPacketInterceptor = soulstormPacketInterceptor;
            _serviceProvider = serviceProvider;
            _ = Task.Run(MaintenanceLoop);
        }

        private readonly ConcurrentDictionary<VirtualIPEndPointModel, FakeSocketModel> _fakeSockets = new ConcurrentDictionary<VirtualIPEndPointModel, FakeSocketModel>();
        /// <summary>
        /// Used as a set of pending endpoints: the int value is never read, and TryAdd collapses
        /// duplicate requests.
        /// </summary>
        private readonly ConcurrentDictionary<VirtualIPEndPointModel, int> _requestedFakeSockets = new ConcurrentDictionary<VirtualIPEndPointModel, int>();
        /// <summary>
        /// Completed to wake MaintenanceLoop, which replaces it on each pass.
        /// </summary>
        private TaskCompletionSource<int> _maintenanceAwaiter = new TaskCompletionSource<int>();
        /// <summary>
        /// Returns false while the socket does not exist yet, so callers must ask again later to
        /// get it.
        /// </summary>
        public bool TryGetOrQueueRequest(VirtualIPEndPointModel virtualIPEP, out FakeSocketModel fakeSocketModel)
        {
            if (_fakeSockets.TryGetValue(virtualIPEP, out fakeSocketModel))
                return true;

            _requestedFakeSockets.TryAdd(virtualIPEP, default);
            // TrySetResult does nothing if the source is already completed, so repeated wakes are
            // no-ops.
            _maintenanceAwaiter.TrySetResult(default);

            return false;
        }

        private async Task MaintenanceLoop()
        {
            while (true)
            {
                try
                {
                    // A fresh source each pass, so the await blocks until the next request; a
                    // request queued before the source was replaced is taken at once.
                    _maintenanceAwaiter = new TaskCompletionSource<int>();
                    if (_requestedFakeSockets.IsEmpty)
                        await _maintenanceAwaiter.Task;

                    // Drains the queue, including endpoints added while the drain runs.
                    while (_requestedFakeSockets.Count > 0)
                    {
                        var vIpEndpoint = _requestedFakeSockets.First().Key;
                        _requestedFakeSockets.TryRemove(vIpEndpoint, out _);

                        // An endpoint that already has a socket is dropped from the queue without
                        // any change.
                        if (!_fakeSockets.ContainsKey(vIpEndpoint))
                        {
                            // Binding throws SocketException unless that address belongs to a
                            // local interface; the catch below logs it, and the endpoint is no
                            // longer queued.
                            var client = new UdpClient(new IPEndPoint(new IPAddress(vIpEndpoint.VirtualIp), vIpEndpoint.Port));
                            var fakeSocket = new FakeSocketModel { UdpClient = client, Ipep = vIpEndpoint };
                            // Sends a two-byte datagram from the new socket to port 6112 on
                            // loopback before the socket is registered.
                            client.Send(new byte[] { 0x07, 0x01 }, 2, new IPEndPoint(IPAddress.Loopback, 6112));
                            _fakeSockets[vIpEndpoint] = fakeSocket;
                            Task.Factory.StartNew(FakeSocketLoop, fakeSocket);
                        }
                    }
                }
                catch (Exception e)
                {
                    Log.Error(e, "error in " + nameof(FakeSocketManagerService) + " " + nameof(MaintenanceLoop));
                }
            }
        }

        private async Task FakeSocketLoop(object curSocketObj)
        {
            var curSocket = (FakeSocketModel)curSocketObj;
            var curSocketClient = curSocket.UdpClient;
            var curLocalEp = (IPEndPoint) curSocketClient.Client.LocalEndPoint;
            var fakeSocketPort = curSocket.Ipep.Port;
            // IPAddress.Address holds the first octet in the low byte, which matches the layout
            // VirtualIPEndPointModel uses.
            var virtualIp = (uint) curLocalEp.Address.Address;

            // The VLAN client comes from a scope that stays open for the whole loop.
            using (var scope = _serviceProvider.CreateScope())
            {
                var vlanServerUDPClient = scope.ServiceProvider.GetRequiredService<VLANServerUDPClient>();

                while (true)
                {
                    try
                    {
                        var res = await curSocketClient.ReceiveAsync();
                        // The sender's port on loopback is forwarded as the destination port.
                        var destPort = (ushort) res.RemoteEndPoint.Port;
                        // Uses the virtual IP last set by the receive loop in
                        // UDPConnectionServiceWorker.
                        var data = _soulstormHostPacketService.TryReplaceIpInHostPacket(res.Buffer, Server.VirtualIp);
                        
                        var vIpModel = new VirtualIPEndPointModel(virtualIp, fakeSocketPort); 
                        var shouldSend = _soulstormPacketInterceptor.OutBeforeSend(data, vIpModel);
                        if (shouldSend)
                        {
                            vlanServerUDPClient.SendPacketToServ(virtualIp, fakeSocketPort, destPort, data, res.Buffer.Length);
                            _soulstormPacketInterceptor.OutAfterSend(data, vIpModel);
                        }
                    }
                    catch (ObjectDisposedException e)
                    {
                        Log.Error(e, "Error in fake socket loop. Socket disposed");
                        // Removing the entry lets a later TryGetOrQueueRequest create the socket
                        // again.
                        _fakeSockets.TryRemove(curSocket.Ipep, out _);
                        return;
                    }
                    catch (SocketException e)
                    {
                        if (e.ErrorCode == 10038)
                        {
                            Log.Error(e, "Fake Socket object was not socket");
                            _fakeSockets.TryRemove(curSocket.Ipep, out _);
                            return;
                        }

                        // Error 10054 is ignored and the loop keeps receiving; any other code is
                        // logged.
                        if (e.ErrorCode != 10054)
                            Log.Error(e, $"Error in fake socket loop, err:{e.ErrorCode}");
                    }
                    catch (Exception e)
                    {
                        Log.Error(e, "Error in fake socket loop");
                    }
                }
            }
        }
    }
}
