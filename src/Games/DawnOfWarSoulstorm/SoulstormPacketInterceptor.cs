/*
 * Inspects the game's VLAN traffic around each send. Outgoing broadcasts of one two-byte message
 * are dropped, and packets whose header marks a nickname exchange are parsed for a UTF-16 player
 * name. The player's own outgoing name updates the nickname provider, and incoming names are
 * stored against the sender's virtual IP. A name goes to the overlay hook together with the MMR
 * from the latest lobby info when that player is listed there; for the player's own name this
 * happens only when ShowMmrInGame is set.
 */
using System.Linq;
using System.Text;
using System.Windows;
using Communication;
using DowOnline.HookContent.Games.DawnOfWarSoulstorm.Overlay.Models;
using LantaDor.Models;
using LantaDor.Properties;
using LantaDor.Services;

namespace LantaDor.Games.DawnOfWarSoulstorm
{
    public class SoulstormPacketInterceptor
    {
        /// <summary>
        /// A nickname packet starts with one of these two six-byte headers, which differ only in
        /// their third byte.
        /// </summary>
        private static readonly byte[][] s_nicknamePacketsHeaders = { new byte[] { 254, 254, 3, 0, 1, 0 }, new byte[] { 254, 254, 4, 0, 1, 0 } };
        /// <summary>
        /// The name's length byte sits 4 bytes after this marker, and the text begins 8 bytes after
        /// it.
        /// </summary>
        private static readonly byte[] s_k04w = { 75, 48, 52, 87 }; //K04W

        private readonly SoulstormNicknameProvider _soulstormNicknameProvider;
        private readonly IPStorage _ipStorage;
        private readonly SoulstormLobbyInfoUpdater _soulstormLobbyInfoUpdater;
        private readonly HookService _hookService;

        public SoulstormPacketInterceptor(
            SoulstormNicknameProvider soulstormNicknameProvider,
            IPStorage ipStorage,
            SoulstormLobbyInfoUpdater soulstormLobbyInfoUpdater,
            HookService hookService)
        {
            _soulstormNicknameProvider = soulstormNicknameProvider;
            _ipStorage = ipStorage;
            _soulstormLobbyInfoUpdater = soulstormLobbyInfoUpdater;
            _hookService = hookService;
        }

        public bool OutBeforeSend(byte[] data, uint destVirtualIp, ushort destPort)
        {
            return OutBeforeSend(data, new VirtualIPEndPointModel(destVirtualIp, destPort));
        }

        /// <summary>
        /// Returning false suppresses the send. Only broadcasts are ever filtered.
        /// </summary>
        public bool OutBeforeSend(byte[] data, VirtualIPEndPointModel dest)
        {
            if (dest.IsBroadcast && !ShouldSendBroadcastOut(data))
                return false;
            return true;
        }

        public void OutAfterSend(byte[] data, VirtualIPEndPointModel dest)
        {
            TrySetMyNickname(data);
        }

        public bool InBeforeSend(byte[] data, VirtualIPEndPointModel src)
        {
            TrySetAnotherPlayerNickname(data, src);
            return true;
        }

        public void InAfterSend(byte[] data, VirtualIPEndPointModel src)
        { }

        private bool ShouldSendBroadcastOut(byte[] content)
        {
            // Drops exactly the two-byte payload 07 01. Any other length or content is sent.
            return !(content.Length == 2 && content[0] == 0x07 && content[1] == 0x01);
        }

        private void TrySetAnotherPlayerNickname(byte[] data, VirtualIPEndPointModel src)
        {
            var nickname = TryParseNickname(data);
            if (nickname != null)
            {
                _ipStorage.TrySetNickname(src.VirtualIp, nickname);
                SendPlayerInfoToHook(nickname, src.VirtualIp);
            }
        }

        private void TrySetMyNickname(byte[] data)
        {
            var nickname = TryParseNickname(data);
            if (nickname != null)
            {
                _soulstormNicknameProvider.LatestPlayerName = nickname;
                if(Options.ShowMmrInGame)
                    SendPlayerInfoToHook(nickname, Server.VirtualIp);
            }
        }
        
        private void SendPlayerInfoToHook(string nickname, uint virtualIp)
        {
            // The null-conditional chain gives null when no lobby info has arrived yet or the IP
            // isn't listed, and then nothing is sent to the hook.
            var clientOwn = _soulstormLobbyInfoUpdater.LatestLobbyInfo?.onlinePlayers?.FirstOrDefault(x => x.VirtualIp == virtualIp);
            if (clientOwn is null)
                return;

            var playerInfo = new PlayerRatingModel
            {
                Name = nickname,
                VirtualIp = virtualIp,
                Mmr = (int)clientOwn.Mmr
            };

            _hookService.TryUpdatePlayer(playerInfo);
        }

        /// <summary>
        /// Expects one of the two headers, then the marker somewhere after it. For example, with
        /// the marker at index 20 and a length byte of 5, the name is read from bytes 28 through
        /// 37. Returns null on a wrong header, a missing marker or text that would run past the
        /// end.
        /// </summary>
        private string TryParseNickname(byte[] data)
        {
            if (!StartsWith(data, s_nicknamePacketsHeaders[0]) &&
                !StartsWith(data, s_nicknamePacketsHeaders[1]))
                return null;

            var pos = Find(data, s_k04w);
            if (pos == -1 || data.Length <= pos + 4)
                return null;
            var byteLength = data[pos + 4];
            pos += 8;
            // The length byte counts UTF-16 characters, so the text takes twice as many bytes, and
            // a single byte limits names to 255 characters.
            if (pos + (byteLength * 2) > data.Length)
                return null;
            return Encoding.Unicode.GetString(data, pos, byteLength * 2);
        }

        private bool StartsWith(byte[] sequence, byte[] pattern)
        {
            if (pattern.Length > sequence.Length)
                return false;
            for (var i = 0; i < pattern.Length; i++)
                if (sequence[i] != pattern[i])
                    return false;

            return true;
        }

        /// <summary>
        /// Linear search returning the first match index or -1. A pattern longer than the sequence
        /// makes the loop bound negative, so it returns -1 at once.
        /// </summary>
        private int Find(byte[] sequence, byte[] pattern)
        {
            for (var i = 0; i <= sequence.Length - pattern.Length; i++)
            {
                var j = 0;
                for (; j < pattern.Length; j++)
                    if (sequence[i + j] != pattern[j])
                        break;

                if (j == pattern.Length)
                    return i;
            }

            return -1;
        }
    }
}
