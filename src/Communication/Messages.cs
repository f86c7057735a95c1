/*
 * Field-only message types shared with the server, grouped by namespace: mod and chat records,
 * login and hardware identity, match statistics, client logs, REST requests, the online lobby
 * state, and the status report a client sends about itself. They hold no logic. ServerHttpClient
 * sends several of them as JSON bodies and reads several back from JSON replies.
 */
using System;
using Communication.Enums;

namespace Communication
{
    public class ModDescription
    {
        public int Id;
        public string ModName;
        public string Description;
        public string Authors;
        public string WebPage;
        public long PackedSize;
        public long UnpackedSize;
        public byte[] ModContentHash;
    }

    public class ServerChatMessage
    {
        /// <summary>
        /// ServerHttpClient remembers the largest Id it has fetched and asks only for messages
        /// after it.
        /// </summary>
        public long Id;
        public string Author;
        public string Text;
        /// <summary>
        /// ChatDecorator shows this through ToLocalTime, so a value whose Kind is Unspecified is
        /// treated as UTC.
        /// </summary>
        public DateTime Time;
    }

    public class ClientChatMessage
    {
        public string Text;
        public string Author;
        public byte[] AuthorizationToken;
    }

    /// <summary>
    /// Hardware identity: each part is a hash of what the machine reports for it.
    /// </summary>
    public class HWID
    {
        public Guid Assembler;
        public Guid Bios;
        public Guid Cpu;
        public Guid[] Disk;
    }

    public class EnsureLoginTokenRequest
    {
        /// <summary>
        /// ServerHttpClient.EnsureLoginToken builds this request. AuthorizationService sends its
        /// current token with the same HWID in it to renew the token.
        /// </summary>
        public byte[] Token;
        public HWID Hwid;
    }

    public class PostStatsRequest
    {
        public PostStatsRequestPlayer[] Players;
        public byte[] Replay;
        public byte[] Token;
    }

    public class PostStatsRequestPlayer
    {
        public string Name;
        public bool Won;
    }

    public class ClientLogMessage
    {
        public int LogEventLevel;
        public byte[] LogSourceAccountToken;
        public string Message;
        public string Nickname;
    }
}

namespace Communication.RESTAPI
{
    public class ModListRequest
    {
        public ModType ModType;
        /// <summary>A tag the mods must carry; null or empty lists every mod of the type.</summary>
        public string Tags;
    }

    public class GetModDescriptionRequest
    {
        public int id;
        public int lang;
    }
}

namespace Communication.OnlineState
{
    public class Client
    {
        public string name;
        public bool inGame;
        public uint VirtualIp;
        public double Mmr;
    }

    public class OpenGame
    {
        public string gameName;
        public string map;
    }

    public class GameInProgress
    {
        /// <summary>
        /// Starts empty rather than null, so a game read from JSON without a players field still
        /// enumerates.
        /// </summary>
        public Player[] players = Array.Empty<Player>();
        public int gameTime;
    }

    public class Player
    {
        public string name;
    }
}

namespace Communication.DowPackets
{
    /// <summary>
    /// What a client reports about itself every few seconds.
    /// </summary>
    public class PlayerInfo
    {
        public string name;
        public bool inGame;
        public byte[] token;
        public uint virtualIp;
        public InGameInfo inGameInfo;

        /// <summary>
        /// The empty constructor lets a deserializer create the object and then fill its fields.
        /// </summary>
        public PlayerInfo() { }

        /// <summary>
        /// inGameInfo is not set here and stays null until a caller assigns it.
        /// </summary>
        public PlayerInfo(string name, bool inGame, byte[] token, uint virtualIp)
        {
            this.name = name;
            this.inGame = inGame;
            this.token = token;
            this.virtualIp = virtualIp;
        }
    }

    public class InGameInfo
    {
        /// <summary>
        /// Starts empty rather than null, so in-game info without a players field still enumerates.
        /// </summary>
        public InGamePlayerInfo[] players = Array.Empty<InGamePlayerInfo>();
        /// <summary>Eight units per second.</summary>
        public int gameTime;
    }

    public class InGamePlayerInfo
    {
        public string playerName;
        public int unitsKilled;
        public int buildingsRazed;
        public int unitsLost;
        public int buildingsLost;
        public int armySize;
        public float reqGathered;
        public float pwrGathered;
        public float reqSpent;
        public float pwrSpent;
        public int researchCount;
        public int unitUpgrades;
        public int reinforcedUnits;
        public int relsCaptured;
        public int race;
        public int team;
        public bool bot;
        public bool dead;
    }
}
