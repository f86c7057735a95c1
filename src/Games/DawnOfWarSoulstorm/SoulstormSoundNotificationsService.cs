/*
 * Plays a spoken notice when a player joins or leaves or a game starts, choosing Russian or
 * English clips from Options.Lang. PlaySound decodes the Ogg resource through a Vorbis stream. It
 * plays the sound only when a Soulstorm process exists and its main window is minimized or its
 * title lacks "soulstorm".
 */
using System;
using System.Linq;
using System.Media;
using LantaDor.Games.DawnOfWarSoulstorm.ConsoleReader;
using LantaDor.WinApi;
using Communication;
using CsVorbis;

namespace LantaDor.Games.DawnOfWarSoulstorm
{
    public class SoulstormSoundNotificationsService : ConsoleReaderObserver
    {
        public static readonly SoulstormSoundNotificationsService Instance = new SoulstormSoundNotificationsService();

        private readonly ProcessQueryCacheService _processQueryCacheService = ProcessQueryCacheService.Instance;

        private void PlaySound(System.IO.Stream oggStream)
        {
            var process = _processQueryCacheService.GetProcesses("Soulstorm", 15000).FirstOrDefault();
            if (process is null)
                return;

            // For example, a minimized game window plays the sound, while a visible window whose
            // title contains "soulstorm" in any case stays silent.
            if (!Externs.IsIconic(process.MainWindowHandle) && process.MainWindowTitle.ToLower().Contains("soulstorm"))
                return;

            using var player = new SoundPlayer(new OggDecodeStream(oggStream));
            // SoundPlayer.Play starts playback on a separate thread and returns right away.
            player.Play();
        }

        public override void Update(ConsoleReaderEvent consoleReaderEvent)
        {
            switch (consoleReaderEvent)
            {
                case ConsoleReaderEvent.PlayerLeft:
                    // Any language other than Russian gets the English clip, and events other than
                    // these three are ignored.
                    PlaySound(Options.Lang == "Russian" ? Properties.Resources.PlayerLeftRu : Properties.Resources.PlayerLeftEn);
                    break;
                case ConsoleReaderEvent.GameStarted:
                    PlaySound(Options.Lang == "Russian" ? Properties.Resources.GameStartedRu : Properties.Resources.GameStartedEn);
                    break;
                case ConsoleReaderEvent.PlayerJoined:
                    PlaySound(Options.Lang == "Russian" ? Properties.Resources.PlayerJoinedRu : Properties.Resources.PlayerJoinedEn);
                    break;
            }
        }
    }
}
