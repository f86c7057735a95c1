// Stand-in for the in-game overlay (DowOnline.HookContent), a renderer injected into the game that
// cannot be had: it keeps and logs the settings and player ratings the overlay would show, and
// injects nothing.
using System;
using System.Collections.Concurrent;
using System.Diagnostics;
using DowOnline.HookContent.Games.DawnOfWarSoulstorm.Overlay.Models;
using Serilog;

namespace DowOnline.HookContent
{
    public class CaptureProcess : IDisposable
    {
        public CaptureInterface CaptureInterface { get; }

        public CaptureProcess(Process process, CaptureConfig config, CaptureInterface captureInterface)
        {
            CaptureInterface = captureInterface;
            Log.Information($"Overlay stand-in attached to {process.ProcessName} {process.Id}");
            captureInterface.CallUpdateSettings(config);
        }

        public void Dispose() => Log.Information("Overlay stand-in detached");
    }

    public class CaptureInterface
    {
        private readonly ConcurrentDictionary<uint, PlayerRatingModel> _players = new();
        private CaptureConfig _settings;

        public void CallUpdatePlayer(PlayerRatingModel player)
        {
            _players[player.VirtualIp] = player;
            Log.Information($"Overlay stand-in shows {player.Name} ({player.VirtualIp}) with rating {player.Mmr}");
        }

        public void CallUpdateSettings(CaptureConfig config)
        {
            _settings = config;
            Log.Information($"Overlay stand-in settings: rating {_settings.DisplayMmr}, random race {_settings.DisplayRandomRace}");
        }
    }

    public class CaptureConfig
    {
        public bool DisplayMmr { get; set; }
        public bool DisplayRandomRace { get; set; }
    }
}

namespace DowOnline.HookContent.Games.DawnOfWarSoulstorm.Overlay.Models
{
    public class PlayerRatingModel
    {
        public string Name { get; set; }
        public uint VirtualIp { get; set; }
        public int Mmr { get; set; }
    }
}
