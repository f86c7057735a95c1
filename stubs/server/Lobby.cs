// Stand-in for the game's server: players, games in progress, chat, sign-in and results.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Security.Cryptography;
using Communication;
using Communication.DowPackets;
using Communication.OnlineState;

namespace StandInServer
{
    public class Lobby
    {
        /// <summary>A player not heard from for this long is dropped.</summary>
        public static readonly TimeSpan PlayerTimeout = TimeSpan.FromSeconds(15);
        private const double StartRating = 1500;
        private const double RatingStep = 16;

        private class PlayerEntry
        {
            public PlayerInfo Info;
            public DateTime LastSeen;
        }

        private readonly object _locker = new object();
        private readonly Dictionary<string, PlayerEntry> _players = new Dictionary<string, PlayerEntry>();
        private readonly Dictionary<string, double> _ratings = new Dictionary<string, double>();
        private readonly List<ServerChatMessage> _chat = new List<ServerChatMessage>();
        private readonly Dictionary<string, byte[]> _tokensByHwid = new Dictionary<string, byte[]>();
        private readonly Dictionary<string, DateTime> _tokenRenewals = new Dictionary<string, DateTime>();
        public readonly List<PostStatsRequest> Results = new List<PostStatsRequest>();

        /// <summary>Keeps the player, keyed by its token, else its virtual IP.</summary>
        public void Report(PlayerInfo info)
        {
            var key = info.token != null ? Convert.ToBase64String(info.token) : "ip:" + info.virtualIp;
            lock (_locker)
                _players[key] = new PlayerEntry { Info = info, LastSeen = DateTime.UtcNow };
        }

        public LantaDor.OnlineState State(OpenGame[] openGames, int version, long lastMapsUpdateTime)
        {
            lock (_locker)
            {
                foreach (var gone in _players.Where(p => DateTime.UtcNow - p.Value.LastSeen > PlayerTimeout).Select(p => p.Key).ToList())
                    _players.Remove(gone);

                var players = _players.Values.Select(p => p.Info).ToList();
                return new LantaDor.OnlineState
                {
                    onlinePlayers = players.Select(p => new Client
                    {
                        name = p.name,
                        inGame = p.inGame,
                        VirtualIp = p.virtualIp,
                        Mmr = Rating(p.name),
                    }).ToArray(),
                    openGames = openGames,
                    // Each player in a game reports it: one game per set of human players.
                    gamesInProcess = players.Where(p => p.inGameInfo != null)
                        .GroupBy(p => string.Join("|", p.inGameInfo.players.Where(x => !x.bot).Select(x => x.playerName).OrderBy(n => n)))
                        .Select(g => new GameInProgress
                        {
                            players = g.First().inGameInfo.players.Select(x => new Player { name = x.playerName }).ToArray(),
                            gameTime = g.Max(p => p.inGameInfo.gameTime),
                        }).ToArray(),
                    version = version,
                    LastMapsUpdateTime = lastMapsUpdateTime,
                };
            }
        }

        public void Say(ClientChatMessage message)
        {
            lock (_locker)
                _chat.Add(new ServerChatMessage { Id = _chat.Count + 1, Author = message.Author, Text = message.Text, Time = DateTime.UtcNow });
        }

        public ServerChatMessage[] ChatAfter(long id)
        {
            lock (_locker)
                return _chat.Where(m => m.Id > id).ToArray();
        }

        /// <summary>The same hardware always gets the same token.</summary>
        public byte[] Login(HWID hwid)
        {
            var key = JsonConvert.SerializeObject(hwid);
            lock (_locker)
            {
                if (!_tokensByHwid.TryGetValue(key, out var token))
                    _tokensByHwid[key] = token = RandomNumberGenerator.GetBytes(32);
                _tokenRenewals[Convert.ToBase64String(token)] = DateTime.UtcNow;
                return token;
            }
        }

        /// <summary>
        /// Renews a known token. An unknown or missing one is let through as a new login: this
        /// stand-in signs in, it does not check.
        /// </summary>
        public byte[] Renew(byte[] token, HWID hwid)
        {
            lock (_locker)
            {
                if (token != null && _tokenRenewals.ContainsKey(Convert.ToBase64String(token)))
                {
                    _tokenRenewals[Convert.ToBase64String(token)] = DateTime.UtcNow;
                    return token;
                }
            }
            return Login(hwid);
        }

        /// <summary>Keeps the result; winners gain rating and losers lose it.</summary>
        public void Submit(PostStatsRequest stats)
        {
            lock (_locker)
            {
                Results.Add(stats);
                foreach (var player in stats.Players)
                    _ratings[player.Name] = Rating(player.Name) + (player.Won ? RatingStep : -RatingStep);
            }
            Console.WriteLine($"Result: {string.Join(", ", stats.Players.Select(p => p.Name + (p.Won ? " won" : " lost")))}; replay of {stats.Replay?.Length ?? 0} bytes");
        }

        private double Rating(string name) => name != null && _ratings.TryGetValue(name, out var rating) ? rating : StartRating;
    }
}
