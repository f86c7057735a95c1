/*
 * Runs a background loop that reports the local player's state to the server every SendDelay
 * milliseconds and keeps the returned OnlineState for other components. Each pass builds a
 * PlayerInfo from the cached nickname, whether Soulstorm is running, the auth token and the
 * virtual IP. In-game players are attached only after recent VLAN traffic from the game and when
 * at least two non-bot players are present. GetNewLobbyInfoAsync hands out tasks that the next
 * pass completes with its result or its exception. The same response can force a client update on
 * a version mismatch, or a reinstall of the default maps while no game runs.
 */
using System;
using System.Collections.Concurrent;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using Communication;
using Communication.DowPackets;
using Communication.Enums;
using Communication.RESTAPI;
using DowOnline.Api.Server;
using DowOnline.Api.VLANServer;
using LantaDor.Games.DawnOfWarSoulstorm;
using LantaDor.Mods;
using Serilog;

namespace LantaDor.Games.DawnOfWarSoulstorm
{
    public class SoulstormLobbyInfoUpdater : BasicLobby<OnlineState>, IDisposable
    {
        private readonly SoulstormNicknameProvider _soulstormNicknameProvider;
        private readonly AuthorizationService _authorizationService;
        private readonly VLANServerUDPConnection _vlanServerUDPConnection;
        private readonly SoulstormProcessCacheStorageService _soulstormProcessCacheStorageService = SoulstormProcessCacheStorageService.Instance;
        private readonly ProcessQueryCacheService _processQueryCacheService = ProcessQueryCacheService.Instance;
        private const int SendDelay = 3000;
        /// <summary>
        /// Counts consecutive passes in which the executable path could not be read. It is reset on
        /// success and triggers a single warning during a long streak.
        /// </summary>
        private int _failedAttemptsToGetSsFileFromProcessInARow;
        /// <summary>
        /// Waiters can be added from any thread and are drained by the loop. A request added after
        /// a drain waits for the following pass.
        /// </summary>
        private ConcurrentBag<TaskCompletionSource<OnlineState>> requests = new();
        private bool disposed;
        public override OnlineState LatestLobbyInfo { get; protected set; }
        private Task runner;

        protected override ServerHttpClient hc { get; set; }
        protected override ServerHttpClient chatHc { get; set; }

        public SoulstormLobbyInfoUpdater(
            ServerHttpClient hc,
            ServerHttpClient chatHc,
            VLANServerUDPConnection vlanServerUdpConnection,
            AuthorizationService authorizationService,
            SoulstormNicknameProvider soulstormNicknameProvider)
        {
            this.hc = hc;
            this.chatHc = chatHc;
            _vlanServerUDPConnection = vlanServerUdpConnection;
            _authorizationService = authorizationService;
            _soulstormNicknameProvider = soulstormNicknameProvider;
            // The loop starts right away on a thread-pool thread and runs until Dispose sets
            // disposed.
            runner = Task.Run(UpdateLobbyInfoLoop);
        }

        private async Task UpdateLobbyInfoLoop()
        {
            // Waiters are moved here out of the bag before they are completed. The stack is
            // emptied on both the success path and the error path, so it can be reused on every
            // pass.
            var requestsLocal = new System.Collections.Generic.Stack<TaskCompletionSource<OnlineState>>();
            while (!disposed)
            {
                try
                {
                    var process = _processQueryCacheService.GetProcesses("Soulstorm", SendDelay).FirstOrDefault();
                    var playerInfo = new PlayerInfo(
                        _soulstormNicknameProvider.LatestPlayerName,
                        process != null,
                        _authorizationService.Token,
                        Server.VirtualIp
                    );
                    if (process != null)
                    {
                        SetGameLocationFromProcess(process);
                        if((DateTime.UtcNow-_vlanServerUDPConnection.LastSentToServerFromGame).TotalSeconds<5) //еще был ли отправлен пакет с канала в игре в последние 5 секунд
                            playerInfo.inGameInfo = SoulstormInfoParser.TryParsePlayersInfo(process);
                    }

                    // Drops the in-game info when fewer than two human players are present. For
                    // example, one human plus three bots counts as 1, so nothing is reported.
                    if(playerInfo.inGameInfo != null)
                        if (playerInfo.inGameInfo.players.Count(x => !x.bot) < 2)
                            playerInfo.inGameInfo = null;

                    // Replaces the shared LatestLobbyInfo that SoulstormPacketInterceptor reads. A
                    // failed request throws into the catch and leaves the previous value in place.
                    LatestLobbyInfo = await hc.UpdateOnlineState(playerInfo);
                    // A server version that differs from the client's leads into
                    // ForceDelayedUpdate. That method never returns, because its finally calls
                    // Environment.Exit.
                    if (LatestLobbyInfo.version != Version.IntVersion)
                        ForceDelayedUpdate();

                    // Waiters are completed only after LatestLobbyInfo is assigned, so the result
                    // they receive matches the property.
                    while (requests.TryTake(out var r))
                        requestsLocal.Push(r);

                    while (requestsLocal.Count > 0)
                        requestsLocal.Pop().SetResult(LatestLobbyInfo);

                    // Maps are refreshed only while Soulstorm is not running, and only when the
                    // server's maps timestamp differs from the one saved after the last install.
                    if (process is null && Options.GameInstallationOptions.LastInstalledMapsUpdateTime != LatestLobbyInfo.LastMapsUpdateTime)
                        await UpdateDefaultMaps();
                }
                catch (Exception e)
                {
                    Log.Error(e, "Error in update lobby loop");
                    // Any failure in the pass, including one rethrown by UpdateDefaultMaps, faults
                    // every pending waiter with the same exception. The loop then continues after
                    // the usual delay.
                    while (requests.TryTake(out var r))
                        requestsLocal.Push(r);

                    while (requestsLocal.Count > 0)
                        requestsLocal.Pop().SetException(e);
                }

                await Task.Delay(SendDelay);
            }
        }

        public override Task<OnlineState> GetNewLobbyInfoAsync()
        {
            var request = new TaskCompletionSource<OnlineState>();
            requests.Add(request);
            return request.Task;
        }

        public void Dispose()
        {
            // Only signals the loop, which notices the flag at its next check, up to SendDelay
            // later. Waiters still in the bag are not completed.
            disposed = true;
            LatestLobbyInfo = null;
            runner = null;
        }

        /// <summary>
        /// Derives the install folder from the cached executable path and registers it when it is a
        /// game folder not yet in Options.InstalledGames. For example, c:\games\dow\soulstorm.exe
        /// gives c:\games\dow. The folder is marked as Steam when its path contains the steamapps
        /// soulstorm folder.
        /// </summary>
        private void SetGameLocationFromProcess(System.Diagnostics.Process process)
        {
            _soulstormProcessCacheStorageService.EnsureProcessCache(process);

            if (_soulstormProcessCacheStorageService.MainModuleFileName is null)
            {
                // Because of the post-increment, the warning fires on the eleventh consecutive
                // failure, when the old value is 10. Later failures in the same streak don't
                // repeat it.
                if (_failedAttemptsToGetSsFileFromProcessInARow++ == 10)
                    Log.Warning("Failed to acquire ss path from process 10 times in a row");

                return;
            }

            _failedAttemptsToGetSsFileFromProcessInARow = 0;
            // Lower-casing makes the Steam substring check case-insensitive, and the folder is
            // also registered in lower case.
            var ssLoc = _soulstormProcessCacheStorageService.MainModuleFileName.ToLower();
            var pos = ssLoc.LastIndexOf("\\", StringComparison.InvariantCulture);
            ssLoc = ssLoc.Substring(0, pos);
            if (Options.InstalledGames.Any(x => x.Key == ssLoc))
                return;
            if (!GameSearcher.IsGameLocation(ssLoc))
                return;

            Log.Information("Unexpected soulstorm location:" + ssLoc);
            Options.SetInstallLocation(ssLoc, ssLoc.Contains(@"steamapps\common\dawn of war soulstorm"));
        }

        private void ForceDelayedUpdate()
        {
            try
            {
                // Blocks this background thread until the user closes the message. Each '|' in the
                // resource text becomes a line break.
                MessageBox.Show(ResourceService.GetString("UpdateIncoming").Replace("|", "\n"));
                if (!System.IO.Directory.Exists(Config.dowOnlineFolder))
                    System.IO.Directory.CreateDirectory(Config.dowOnlineFolder);
                if (System.IO.File.Exists(Config.dowOnlineFolder + "DowOnlineUpdateInstaller.exe"))
                    System.IO.File.Delete(Config.dowOnlineFolder + "DowOnlineUpdateInstaller.exe");
                var client = new System.Net.WebClient();
                client.DownloadFile(Server.SiteAddr + "clientBin/DowOnlineUpdateInstaller.exe",
                    Config.dowOnlineFolder + "DowOnlineUpdateInstaller.exe");
                System.Diagnostics.Process.Start(Config.dowOnlineFolder + "DowOnlineUpdateInstaller.exe");
            }
            catch (Exception e)
            {
                Log.Error(e, "Error in ForceDelayedUpdate");
            }
            finally
            {
                // Exit runs whether the download succeeded or not, so a version mismatch always
                // ends the client.
                Environment.Exit(0);
            }
        }

        /// <summary>
        /// Installs every server mod tagged default-map into the maps folder under
        /// Options.DefaultSS, one after another, and stops at the first mod that lacks disk space.
        /// </summary>
        private async Task UpdateDefaultMaps()
        {
            Log.Information("starting default maps update");

            try
            {
                var mods = await Server.GetMods(new ModListRequest { ModType = ModType.Map, Tags = "default-map" });
                var installPath = $"{Options.DefaultSS.TrimEnd('\\')}\\{Constants.MapPath}";
                foreach (var mod in mods)
                {
                    var content = await ModInstaller.ReadContentFromModId(mod.Id, Options.ModStorage);
                    var installer = new ModInstaller(installPath, content, Options.ModStorage);
                    // A non-null result means there isn't enough space. The return still runs the
                    // finally block, so the timestamp is saved and the install isn't retried until
                    // the server's timestamp changes.
                    if (installer.CheckFreeSpace(mod.PackedSize, mod.UnpackedSize) != null)
                    {
                        Log.Error("Not enough free space to install default maps");
                        return;
                    }

                    await installer.Install();
                }
            }
            catch (Exception e)
            {
                Log.Error(e, "Error while installing map");
                throw;
            }
            finally
            {
                // Runs after success, after a space shortfall and after an exception alike, so a
                // failed install is not retried on every pass.
                Options.GameInstallationOptions.LastInstalledMapsUpdateTime = LatestLobbyInfo.LastMapsUpdateTime;
                Options.TrySaveGameInstallationSettings();
                Log.Information("finished default maps update");
            }
        }
    }
}
