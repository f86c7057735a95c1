using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Threading.Tasks;
using DowOnline.Api.Server;
using DowOnline.HookContent;
using DowOnline.HookContent.Games.DawnOfWarSoulstorm.Overlay.Models;
using LantaDor.Games.DawnOfWarSoulstorm;
using Serilog;

namespace LantaDor.Services
{
    public class HookService
    {
        private static readonly HashSet<string> s_supportedProcessesList = new HashSet<string>(new[]
        {
            "soulstorm",

            //CNC 3 TW/K
            "cnc3game.dat",
            "cnc3",
            "cnc3ep1.dat",

            //AoW3
            "game.dat",

            //AoF
            "ForgedAlliance",

            //civ4col
            "Civilization4",
            "Civ4BeyondSword",
            "Civ4Warlords",
            "Colonization",

            //civ5
            "CivilizationV_Tablet",
            "CivilizationV_DX11",
            "CivilizationV",


        }.Select(x => x.ToLower()));

        private readonly ProcessQueryCacheService _processQueryCacheService = ProcessQueryCacheService.Instance;
        private readonly SoulstormLobbyInfoUpdater _soulstormLobbyInfoUpdater;
        private readonly SoulstormProcessCacheStorageService _soulstormProcessCacheStorageService = SoulstormProcessCacheStorageService.Instance;
        private CaptureProcess _captureProcess;
        private TimeSpan _lastSentHookPing;

        public HookService(SoulstormLobbyInfoUpdater soulstormLobbyInfoUpdater)
        {
            _soulstormLobbyInfoUpdater = soulstormLobbyInfoUpdater;

            // Starts the detection loop and does not await it. The loop never ends, and each pass
            // catches its own errors.
            _ = Task.Run(DetectLoop);
        }

        public async Task DetectLoop()
        {
            while (true)
            {
                // The delay comes first, so even passes that hit continue wait 3 seconds.
                await Task.Delay(3000);
                try
                {
                    //Soulstorm only yet
                    if (!Options.ShowMmrInGame && !Options.DisplayRandomRaceInGame)
                    {
                        continue;
                    }

                    // Only the first matching Soulstorm process is hooked.
                    var process = _processQueryCacheService.GetProcesses("Soulstorm", 3000).FirstOrDefault();
                    if (process == null)
                    {
                        continue;
                    }

                    _soulstormProcessCacheStorageService.EnsureProcessCache(process);
                    try
                    {
                        _captureProcess = AttachToProcess(process);
                        try
                        {
                            // WaitForExit(0) checks without blocking. While the game runs, the
                            // local player is offered to the hook every 3 seconds.
                            while (!process.WaitForExit(0))
                            {
                                await Task.Delay(3000);
                                TryUpdateLocalPlayer();
                            }

                            // Resets the ping time so the next attached process gets its first
                            // ping without waiting a minute.
                            _lastSentHookPing = TimeSpan.Zero;
                        }
                        finally
                        {
                            _captureProcess?.Dispose();
                        }
                    }
                    finally
                    {
                        // Cleared after disposal, so the TryUpdate methods become no-ops until the
                        // next attach.
                        _captureProcess = null;
                    }
                }
                catch (Exception e)
                {
                    Log.Error(e, "Error in hook target detect loop");
                }
            }
        }

        /// <summary>
        /// Does nothing while no process is attached. Send errors are logged and never thrown.
        /// </summary>
        public void TryUpdatePlayer(PlayerRatingModel player)
        {
            try
            {
                if (_captureProcess == null)
                {
                    return;
                }

                _captureProcess.CaptureInterface.CallUpdatePlayer(player);
            }
            catch (Exception e)
            {
                Log.Error(e, "Error occured while sending TryUpdatePlayer message to hooked process");
            }
        }

        /// <summary>
        /// Pushes the current overlay options to an attached process. With nothing attached it does
        /// nothing.
        /// </summary>
        public void TryUpdateSettings()
        {
            try
            {
                if (_captureProcess == null)
                {
                    return;
                }

                _captureProcess.CaptureInterface.CallUpdateSettings(new CaptureConfig
                {
                    DisplayMmr = Options.ShowMmrInGame,
                    DisplayRandomRace = Options.DisplayRandomRaceInGame,
                });
            }
            catch (Exception e)
            {
                Log.Error(e, "Error occured while sending TryUpdatePlayer message to hooked process");
            }
        }

        private void TryUpdateLocalPlayer()
        {
            try
            {
                var now = Program.Timer.Elapsed;
                // Sends at most once a minute. Zero means nothing has been sent yet, so the first
                // call always sends. Sent at 10.5 elapsed minutes, a call at 11.2 minutes is
                // skipped.
                if ((now - _lastSentHookPing).TotalMinutes < 1 && _lastSentHookPing != TimeSpan.Zero)
                {
                    return;
                }

                _lastSentHookPing = now;

                var user = _soulstormLobbyInfoUpdater.LatestLobbyInfo
                    ?.onlinePlayers
                    ?.FirstOrDefault(x => x.VirtualIp == Server.VirtualIp);

                PlayerRatingModel model;
                // If the local player is not found in the lobby, a placeholder player is still
                // sent so the hook keeps receiving pings.
                if (user == null)
                {
                    model = new PlayerRatingModel
                    {
                        Name = "DummyPlayerForPingsToHook123123123",
                    };
                }
                else
                {
                    model = new PlayerRatingModel
                    {
                        Name = user.name,
                        VirtualIp = user.VirtualIp,
                        Mmr = (int) user.Mmr,
                    };
                }

                TryUpdatePlayer(model);
            }
            catch (Exception e)
            {
                Log.Error(e, "Failed to send local user rating info");
            }
        }

        /// <summary>
        /// The initial config reflects the options at attach time. Later changes reach the hook
        /// only through TryUpdateSettings.
        /// </summary>
        private CaptureProcess AttachToProcess(Process process)
        {
            Log.Information($"hookin: {process.ProcessName} {process.Id}");

            var captureInterface = new CaptureInterface();
            var captureConfig = new CaptureConfig
            {
                DisplayMmr = Options.ShowMmrInGame,
                DisplayRandomRace = Options.DisplayRandomRaceInGame,
            };

            return new CaptureProcess(process, captureConfig, captureInterface);
        }
    }
}
