// Stand-in for the game's server: its REST API over HTTP, and the log collector, on 127.0.0.1.
using System;
using System.Collections.Concurrent;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Communication;
using Communication.DowPackets;
using Communication.RESTAPI;

namespace StandInServer
{
    public class Server : IDisposable
    {
        private readonly HttpListener _listener = new HttpListener();
        private readonly UdpClient _logSocket;
        private readonly string _clientBin;
        private readonly int _version;

        public ModStore Mods { get; }
        public Lobby Lobby { get; } = new Lobby();
        public Relay Relay { get; }
        /// <summary>Every log line received from clients.</summary>
        public ConcurrentQueue<string> ClientLog { get; } = new ConcurrentQueue<string>();

        /// <summary>How many files GetStorageFiles has sent.</summary>
        public int StorageFilesServed => _storageFilesServed;
        private int _storageFilesServed;

        /// <summary>Set by a test: so many next GetStorageFiles requests fail, then so many end one byte short.</summary>
        public int StorageErrors, StorageCuts;

        public string SiteAddress { get; }
        public int RelayPort => Relay.Port;
        public int LogPort { get; }

        private Server(string dataFolder, int version, int httpPort, int relayPort, int logPort)
        {
            _version = version;
            _clientBin = Path.Combine(dataFolder, "clientBin");
            Mods = new ModStore(Path.Combine(dataFolder, "mods"));
            Relay = new Relay(relayPort);
            _logSocket = new UdpClient(new IPEndPoint(IPAddress.Loopback, logPort));
            LogPort = ((IPEndPoint)_logSocket.Client.LocalEndPoint).Port;
            SiteAddress = $"http://127.0.0.1:{httpPort}/";
            _listener.Prefixes.Add(SiteAddress);
        }

        /// <summary>The ports default to the ones the client's Constants and options name.</summary>
        public static Server Start(string dataFolder, int version, int httpPort = 11180, int relayPort = 11168, int logPort = 11201)
        {
            var server = new Server(dataFolder, version, httpPort, relayPort, logPort);
            server._listener.Start();
            Task.Run(server.AcceptLoop);
            Task.Run(server.LogLoop);
            return server;
        }

        private async Task AcceptLoop()
        {
            while (_listener.IsListening)
            {
                HttpListenerContext context;
                try
                {
                    context = await _listener.GetContextAsync();
                }
                catch (Exception)
                {
                    return;
                }
                _ = Task.Run(() => Answer(context));
            }
        }

        private async Task LogLoop()
        {
            while (true)
            {
                try
                {
                    var line = Encoding.UTF8.GetString((await _logSocket.ReceiveAsync()).Buffer);
                    ClientLog.Enqueue(line);
                    Console.WriteLine("Client log: " + line);
                }
                catch (ObjectDisposedException)
                {
                    return;
                }
                catch (SocketException)
                {
                }
            }
        }

        private void Answer(HttpListenerContext context)
        {
            var request = context.Request;
            var response = context.Response;
            try
            {
                var path = request.Url.AbsolutePath.TrimStart('/');
                var received = new MemoryStream();
                request.InputStream.CopyTo(received);
                var body = Encoding.UTF8.GetString(received.ToArray());
                object answer = (request.HttpMethod, path) switch
                {
                    ("GET", "api/OnlineState") => State(),
                    ("POST", "api/UpdateOnlineState") => Update(JsonConvert.DeserializeObject<PlayerInfo>(body)),
                    ("GET", "api/UdpServerAddress") => "127.0.0.1:" + Relay.Port,
                    ("POST", "api/ModDescription") => Mods.ById(JsonConvert.DeserializeObject<GetModDescriptionRequest>(body).id),
                    ("GET", "api/ModDescription") => Mods.ByIdentifier(request.QueryString["identifier"]),
                    ("POST", "api/Mods") => List(JsonConvert.DeserializeObject<ModListRequest>(body)),
                    ("GET", "api/Chat") => Lobby.ChatAfter(long.Parse(request.QueryString["after"] ?? "0")),
                    ("POST", "api/Chat") => Done(() => Lobby.Say(JsonConvert.DeserializeObject<ClientChatMessage>(body))),
                    ("POST", "api/LoginByHwid") => Lobby.Login(JsonConvert.DeserializeObject<HWID>(body)),
                    ("POST", "api/EnsureLoginToken") => Renew(JsonConvert.DeserializeObject<EnsureLoginTokenRequest>(body)),
                    ("POST", "api/Stats") => Done(() => Lobby.Submit(JsonConvert.DeserializeObject<PostStatsRequest>(body))),
                    ("GET", _) when path.StartsWith("api/Storage/") => Raw(Mods.Stored(path.Substring("api/Storage/".Length))),
                    ("GET", _) when path.StartsWith("api/Files/") => Raw(Mods.File(path.Substring("api/Files/".Length))),
                    ("GET", _) when path.StartsWith("clientBin/") => Raw(ClientBinFile(path.Substring("clientBin/".Length))),
                    ("POST", "api/GetStorageFiles") => Raw(StorageFiles(new MemoryStream(received.ToArray()))),
                    _ => null,
                };

                if (answer == null)
                    response.StatusCode = 404;
                else
                    response.OutputStream.Write(answer is RawBytes raw ? raw.Bytes : Encoding.UTF8.GetBytes(JsonConvert.SerializeObject(answer)));
            }
            catch (Exception e)
            {
                Console.WriteLine($"{request.HttpMethod} {request.Url}: {e.Message}");
                response.StatusCode = 400;
            }
            finally
            {
                response.Close();
            }
        }

        private LantaDor.OnlineState State() => Lobby.State(Relay.OpenGames, _version, Mods.LastMapsUpdateTime);

        private LantaDor.OnlineState Update(PlayerInfo info)
        {
            Lobby.Report(info);
            return State();
        }

        private ModDescription[] List(ModListRequest request) => Mods.List(request.ModType, request.Tags);

        private byte[] Renew(EnsureLoginTokenRequest request) => Lobby.Renew(request.Token, request.Hwid);

        /// <summary>An answer sent as it is rather than as JSON.</summary>
        private record RawBytes(byte[] Bytes);

        private static RawBytes Raw(byte[] bytes) => bytes == null ? null : new RawBytes(bytes);

        private static object Done(Action action)
        {
            action();
            return new object();
        }

        private byte[] ClientBinFile(string name)
        {
            var file = Path.Combine(_clientBin, Path.GetFileName(name));
            return File.Exists(file) ? File.ReadAllBytes(file) : null;
        }

        /// <summary>
        /// Body: Int32 count, then each file's Id32. Answer: for each file, Int64 length and its
        /// gzipped bytes, in the order asked.
        /// </summary>
        private byte[] StorageFiles(Stream input)
        {
            if (StorageErrors > 0)
            {
                StorageErrors--;
                throw new IOException("A failure the test asked for");
            }
            var reader = new Deserializer(input);
            var hashes = Enumerable.Range(0, reader.ReadInt32()).Select(_ => reader.ReadId32().ToHEXString()).ToList();
            Interlocked.Add(ref _storageFilesServed, hashes.Count);
            var output = new MemoryStream();
            using (var writer = new Serializer(output))
            {
                foreach (var hash in hashes)
                {
                    var stored = Mods.Stored(hash) ?? throw new FileNotFoundException("No stored file " + hash);
                    writer.Write((long)stored.Length);
                    writer.Write(stored);
                }
            }
            if (StorageCuts == 0)
                return output.ToArray();
            StorageCuts--;
            return output.ToArray()[..^1];
        }

        public void Dispose()
        {
            _listener.Close();
            _logSocket.Dispose();
            Relay.Dispose();
        }
    }
}
