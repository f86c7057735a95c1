/*
 * Wraps an HttpClient as typed calls on the server's REST API. Each public method maps to one
 * relative path, which resolves against the HttpClient's BaseAddress. Three private helpers do the
 * work: Get and Post send their requests and parse the JSON reply through Read, and GetBytes
 * returns the raw body. The only other state is the id of the newest chat message fetched, which
 * keeps chat polling incremental.
 */
using System;
using System.Linq;
using System.Net.Http;
using System.Text;
using System.Threading.Tasks;
using Communication;
using Communication.DowPackets;
using Communication.RESTAPI;
using LantaDor;

namespace DowOnline.Api.Server
{
    /// <summary>
    /// The server's REST API: JSON bodies, and raw bytes for files. A call fails with the HTTP
    /// error when the server answers with a bad status.
    /// </summary>
    public class ServerHttpClient
    {
        /// <summary>
        /// The field is volatile so that a client swapped by SetHttpClient on another thread is
        /// seen by the next call. Each call reads the field once, when it starts.
        /// </summary>
        private volatile HttpClient _httpClient;
        /// <summary>Id of the newest chat message this client has fetched.</summary>
        private long _lastChatMessageId;

        public ServerHttpClient(HttpClient httpClient)
        {
            _httpClient = httpClient;
        }

        /// <summary>
        /// Calls already running finish on the client they started with.
        /// </summary>
        public void SetHttpClient(HttpClient httpClient)
        {
            _httpClient = httpClient;
        }

        public Task<string> DownloadUdpServerAddress() => Get<string>("api/UdpServerAddress");

        public Task<byte[]> DownloadFileByHash(Id32 fileHash) => GetBytes("api/Files/" + fileHash.ToHEXString());

        public Task<byte[]> DownloadBytesFromStorage(Id32 hash) => GetBytes("api/Storage/" + hash.ToHEXString());

        public Task<OnlineState> GetOnlineState() => Get<OnlineState>("api/OnlineState");

        public Task<OnlineState> UpdateOnlineState(PlayerInfo playerInfo) => Post<OnlineState>("api/UpdateOnlineState", playerInfo);

        public Task<ModDescription> DownloadModDescription(GetModDescriptionRequest request) => Post<ModDescription>("api/ModDescription", request);

        /// <summary>
        /// The identifier is escaped, so a space in it is sent as %20.
        /// </summary>
        public Task<ModDescription> DownloadModDescription(string identifier)
            => Get<ModDescription>("api/ModDescription?identifier=" + Uri.EscapeDataString(identifier));

        public Task<ModDescription[]> GetMods(ModListRequest request) => Post<ModDescription[]>("api/Mods", request);

        public async Task<ServerChatMessage[]> GetNewChatMessages()
        {
            // The mark starts at 0, so the first poll sends after=0.
            var messages = await Get<ServerChatMessage[]>("api/Chat?after=" + _lastChatMessageId);
            // An empty reply leaves the mark unchanged. Math.Max keeps it from moving back if
            // older ids come back: with the mark at 40 and ids 41 to 45 returned, the mark becomes
            // 45 and the next call asks for after=45.
            if (messages.Length > 0)
                _lastChatMessageId = Math.Max(_lastChatMessageId, messages.Max(m => m.Id));
            return messages;
        }

        /// <summary>
        /// The reply is parsed as object and dropped; only a failure status matters.
        /// </summary>
        public Task SendChatMessage(ClientChatMessage message) => Post<object>("api/Chat", message);

        public Task<byte[]> LoginByHwid(HWID hwid) => Post<byte[]>("api/LoginByHwid", hwid);

        public Task<byte[]> EnsureLoginToken(byte[] loginToken, HWID hwid)
            => Post<byte[]>("api/EnsureLoginToken", new EnsureLoginTokenRequest { Token = loginToken, Hwid = hwid });

        public Task SubmitStats(PostStatsRequest stats) => Post<object>("api/Stats", stats);

        private async Task<T> Get<T>(string uri)
        {
            using var response = await _httpClient.GetAsync(uri);
            return await Read<T>(response);
        }

        private async Task<byte[]> GetBytes(string uri)
        {
            using var response = await _httpClient.GetAsync(uri);
            // The status is checked before reading, so an error body is never returned as file
            // bytes.
            response.EnsureSuccessStatusCode();
            return await response.Content.ReadAsByteArrayAsync();
        }

        private async Task<T> Post<T>(string uri, object body)
        {
            // Newtonsoft writes byte[] fields such as tokens as base64 strings. Login replies
            // typed byte[] are read back from such a string.
            using var content = new StringContent(JsonConvert.SerializeObject(body), Encoding.UTF8, "application/json");
            using var response = await _httpClient.PostAsync(uri, content);
            return await Read<T>(response);
        }

        private static async Task<T> Read<T>(HttpResponseMessage response)
        {
            response.EnsureSuccessStatusCode();
            // A JSON body of null yields default(T), which is null for every reference type used
            // here.
            return JsonConvert.DeserializeObject<T>(await response.Content.ReadAsStringAsync());
        }
    }
}
