// Stand-in for the Serilog.Sinks.Udp package, which no package registry serves here: sends each
// formatted log event as one UDP datagram.
using System;
using System.IO;
using System.Net.Sockets;
using System.Text;
using Serilog.Configuration;
using Serilog.Core;
using Serilog.Events;
using Serilog.Formatting;

namespace Serilog
{
    public static class UdpSinkExtensions
    {
        public static LoggerConfiguration Udp(this LoggerSinkConfiguration sinkConfiguration, string remoteAddress, int remotePort,
            AddressFamily family, ITextFormatter formatter, LogEventLevel restrictedToMinimumLevel = LogEventLevel.Verbose)
            => sinkConfiguration.Sink(new UdpSink(remoteAddress, remotePort, family, formatter), restrictedToMinimumLevel);
    }

    class UdpSink : ILogEventSink, IDisposable
    {
        private readonly string _remoteAddress;
        private readonly int _remotePort;
        private readonly ITextFormatter _formatter;
        private readonly UdpClient _client;

        public UdpSink(string remoteAddress, int remotePort, AddressFamily family, ITextFormatter formatter)
        {
            _remoteAddress = remoteAddress;
            _remotePort = remotePort;
            _formatter = formatter;
            _client = new UdpClient(family);
        }

        public void Emit(LogEvent logEvent)
        {
            var text = new StringWriter();
            _formatter.Format(logEvent, text);
            var datagram = Encoding.UTF8.GetBytes(text.ToString());
            lock (_client)
                _client.Send(datagram, datagram.Length, _remoteAddress, _remotePort);
        }

        public void Dispose() => _client.Dispose();
    }
}
