using System;
using Communication.OnlineState;

namespace LantaDor
{
    /// <summary>
    /// The lobby as the server sees it.
    /// </summary>
    public class OnlineState
    {
        public Client[] onlinePlayers = Array.Empty<Client>();
        public OpenGame[] openGames = Array.Empty<OpenGame>();
        public GameInProgress[] gamesInProcess = Array.Empty<GameInProgress>();
        /// <summary>The client version the server expects; another one makes the client update.</summary>
        public int version;
        public long LastMapsUpdateTime;
    }
}
