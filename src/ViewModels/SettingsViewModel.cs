/*
 * Bindable booleans that read and write the Options fields directly, so the view keeps no copy of
 * its own. Four of them only store the value. Lobby sound alert and expanding the game on load
 * also pass the new value and the console reader singleton to ChangeState on their own singleton
 * service. The two in-game display settings ask the injected HookService to TryUpdateSettings.
 */
using LantaDor.Games.DawnOfWarSoulstorm;
using LantaDor.Games.DawnOfWarSoulstorm.ConsoleReader;
using LantaDor.Services;

namespace LantaDor.ViewModels
{
    /// <summary>
    /// The user settings of Options; each change is saved at once.
    /// </summary>
    public class SettingsViewModel
    {
        private readonly HookService _hookService;

        public SettingsViewModel(HookService hookService)
        {
            _hookService = hookService;
        }

        public bool ChatSound { get => Options.ChatSound; set => Options.ChatSound = value; }

        public bool ChatFlash { get => Options.ChatFlash; set => Options.ChatFlash = value; }

        public bool DisableFog { get => Options.DisableFog; set => Options.DisableFog = value; }

        public bool LowPerformance { get => Options.LowPerformance; set => Options.LowPerformance = value; }

        public bool LobbySoundAlert
        {
            get => Options.LobbySoundAlert;
            set
            {
                Options.LobbySoundAlert = value;
                SoulstormSoundNotificationsService.Instance.ChangeState(SoulstormConsoleReaderService.Instance, value);
            }
        }

        public bool ExpandGameOnLoad
        {
            get => Options.ExpandGameOnLoad;
            set
            {
                Options.ExpandGameOnLoad = value;
                SoulstormGameExpander.Instance.ChangeState(SoulstormConsoleReaderService.Instance, value);
            }
        }

        public bool ShowMmrInGame
        {
            get => Options.ShowMmrInGame;
            set
            {
                // The new value is stored before TryUpdateSettings runs, so anything that call
                // reads from Options already holds it; TryUpdateSettings takes no argument of its
                // own.
                Options.ShowMmrInGame = value;
                _hookService.TryUpdateSettings();
            }
        }

        public bool DisplayRandomRaceInGame
        {
            get => Options.DisplayRandomRaceInGame;
            set
            {
                Options.DisplayRandomRaceInGame = value;
                _hookService.TryUpdateSettings();
            }
        }
    }
}
