using System.Threading.Tasks;
using DowOnline.Api.Server;
using Communication;

namespace LantaDor.Games
{
    /// <summary>
    /// Basic implementation for lobby things available by LantaDor
    /// </summary>
    public abstract class BasicLobby<T> : ILobbyInfoUpdater<T>
    {
        public abstract T LatestLobbyInfo { get; protected set; }

        public abstract Task<T> GetNewLobbyInfoAsync();

        /// <summary>
        /// Chat messages are fetched through the separate chatHc client, never through hc.
        /// </summary>
        public async Task<ServerChatMessage[]> GetNewChatMessages()
        {
            return await chatHc.GetNewChatMessages();
        }


        protected abstract ServerHttpClient hc { get; set; }
        protected abstract ServerHttpClient chatHc { get; set; }
    }
}
