/*
 * Relays game packets that arrive for a virtual endpoint to the local game at loopback port 6112.
 * Each packet goes through the local socket that FakeSocketManagerService keeps for its source,
 * and slow handling is logged as a warning.
 */
using Serilog;
using Log = Serilog.Log;
using System;
using System.Net;

namespace LantaDor.Sniffing.RawSockets;

public class PacketsHandler
{
    public PacketsHandler(FakeSocketManagerService localFakes)
    {
        _localFakes = localFakes;
    }

    private readonly FakeSocketManagerService _localFakes;

    private static readonly IPEndPoint s_gameAddr = new IPEndPoint(IPAddress.Loopback, 6112);

    private static int s_maxLoggedFreezeMs = 50;

    public void OnNewGamePacket(uint srcIp, ushort srcPort, byte[] data)
    {
        var timeBegin = Program.Timer.Elapsed;
        var srcIpEp = new Models.VirtualIPEndPointModel
        {
            Port = srcPort,
            VirtualIp = srcIp
        };
        //process new packet in gamePort buffer
        try
        {
            // When no socket is ready for this source, the packet is dropped.
            if (!_localFakes.TryGetOrQueueRequest(srcIpEp, out var fakePortModel))
            {
                return;
            }
            // Sending through this client means the game sees the packet as coming from that
            // client's local port.
            fakePortModel.UdpClient.Send(data, data.Length, s_gameAddr);
        }
        catch (Exception ex)
        {
            Log.Error(ex, $"Exception occured while creating local fake port {srcPort}");
        }

        var timeEnd = Program.Timer.Elapsed;
        var delay = (timeEnd - timeBegin).TotalMilliseconds;
        // The first minute of Program.Timer is ignored. Each warning raises the threshold to the
        // delay it logged, so only new maximums above 50 ms are reported.
        if (timeEnd.TotalMinutes >= 1 && delay > s_maxLoggedFreezeMs)
        {
            s_maxLoggedFreezeMs = (int)delay;
            Log.Warning($"Server receive loop freeze detected. elapsed:{s_maxLoggedFreezeMs}ms. LowPerformance:{Options.LowPerformance}");
        } 
    }
}
