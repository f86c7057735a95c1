/*
 * Drives the main launcher window: the constructor hands this view model to a SoulstormFinder and
 * starts four endless background loops (directory search, chat polling, lobby polling and fog
 * enforcement). The chat and lobby loops poll about once a second and push results into the bound
 * collections and counters through DispatchService.Invoke. Choosing CurrentPath reloads that
 * path's Force12 flag from Options and rebuilds ModList, which in turn picks CurrentMod.
 * LaunchGame then uses CurrentPath, CurrentMod and Force12 to start the game, either from the
 * chosen folder or from the patch 1.2 folder. The remaining commands open modal or single-instance
 * windows.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Input;
using System.Windows.Media;
using Communication;
using LantaDor.Annotations;
using LantaDor.ErrorFix;
using LantaDor.Games.DawnOfWarSoulstorm;
using LantaDor.Models;
using LantaDor.Mods;
using LantaDor.Network.UDP;
using LantaDor.Services;
using LantaDor.Views;
using Microsoft.Extensions.DependencyInjection;
using Serilog;

namespace LantaDor.ViewModels
{
    public class MainViewModel : INotifyPropertyChanged
    {
        /// <summary>
        /// Used twice by the fog loop: as its delay between passes and as the second argument to
        /// GetProcesses.
        /// </summary>
        private const int UpdateFogSettingsLoopMs = 15000;
        
        public MainViewModel(
            UDPConnectionServiceWorker udpConnectionServiceWorker,
            SoulstormLobbyInfoUpdater soulstormLobbyInfoUpdater,
            SoulstormNicknameProvider soulstormNicknameProvider)
        {
            _udpConnectionServiceWorker = udpConnectionServiceWorker;
            _soulstormLobbyInfoUpdater = soulstormLobbyInfoUpdater;
            _soulstormNicknameProvider = soulstormNicknameProvider;

			// None of the started tasks is awaited or stored, so each loop must catch its own
			// errors. An exception escaping a loop would end that loop silently.
			SoulstormFinder gameDirectoryFinder = new SoulstormFinder(this);
			Task.Factory.StartNew(gameDirectoryFinder.GetSoulstormDirectories);
			Task.Factory.StartNew(ReceiveChatInfoLoop);
			Task.Factory.StartNew(ReceiveGameInfoLoop);
			Task.Factory.StartNew(UpdateFogSettingsLoop);
		}

        private readonly SoulstormNicknameProvider _soulstormNicknameProvider;
        private readonly SoulstormLobbyInfoUpdater _soulstormLobbyInfoUpdater;
        private readonly UDPConnectionServiceWorker _udpConnectionServiceWorker;
        /// <summary>
        /// Both services are process-wide singletons read from Instance rather than injected
        /// through the constructor.
        /// </summary>
        private readonly SoulstormProcessCacheStorageService _soulstormProcessCacheStorageService = SoulstormProcessCacheStorageService.Instance;
        private readonly ProcessQueryCacheService _processQueryCacheService = ProcessQueryCacheService.Instance;
        
        public ObservableCollection<ClientModel> PlayerList { get; set; } = new ObservableCollection<ClientModel>();
        public ObservableCollection<OnlineGameModel> OnlineGamesList { get; set; } = new ObservableCollection<OnlineGameModel>();
        public ObservableCollection<OpenGameModel> OpenGamesList { get; set; } = new ObservableCollection<OpenGameModel>();
        public ObservableCollection<string> SoulstormPathes { get; set; } = new ObservableCollection<string>();
        public ObservableCollection<ModFileModel> ModList { get; set; } = new ObservableCollection<ModFileModel>();
        public ObservableCollection<ChatMessageModel> ChatMessages { get; set; } = new ObservableCollection<ChatMessageModel>();

        private string _currentPath;
        private ModFileModel _currentMod;
        private string _inputText = "";

        public string CurrentPath
        {
            get => _currentPath;
            set
            {
                _currentPath = value;
                // Every path selection restores the patch choice stored for that path before the
                // mod list is rebuilt, so FindMods always runs against the new path.
                Force12 = Options.installLocations[_currentPath];
                FindMods();
                OnPropertyChanged();
            }
        }

        public ModFileModel CurrentMod
        {
            get => _currentMod;
            set
            {
                _currentMod = value;
                OnPropertyChanged();
            }
        }

        public string InputText
        {
            get => _inputText;
            set
            {
                _inputText = value;
                OnPropertyChanged();
            }
        }

        /// <summary>
        /// The initial _serverStateColor uses the same RGB as the offline brush, so the indicator
        /// reads offline until the lobby loop first evaluates Connected.
        /// </summary>
        private readonly Brush serverOnlineColor = new SolidColorBrush(Color.FromRgb(34, 177, 76));
        private readonly Brush serverOfflineColor = new SolidColorBrush(Color.FromRgb(237, 28, 36));

        private Brush _serverStateColor = new SolidColorBrush(Color.FromRgb(237, 28, 36));

        public Brush ServerStateColor
        {
            get => _serverStateColor;
            set
            {
                _serverStateColor = value;
                OnPropertyChanged();
            }
        }

        private int _totalPlayerCount;

        public int TotalPlayerCount
        {
            get => _totalPlayerCount;
            set
            {
                _totalPlayerCount = value;
                OnPropertyChanged();
            }
        }

        private int _openGamesCount;

        public int OpenGamesCount
        {
            get => _openGamesCount;
            set
            {
                _openGamesCount = value;
                OnPropertyChanged();
            }
        }

        private int _onlineGamesCount;

        public int OnlineGamesCount
        {
            get => _onlineGamesCount;
            set
            {
                _onlineGamesCount = value;
                OnPropertyChanged();
            }
        }

        private bool _connected = false;

        public bool Connected
        {
            get => _connected;
            set
            {
                _connected = value;
                // Connected raises no change notification of its own; only ServerStateColor
                // notifies the view.
                ServerStateColor = value ? serverOnlineColor : serverOfflineColor;
            }
        }

        private bool _force12 = false;

        public bool Force12
        {
            get => _force12;
            set
            {
                _force12 = value;
                OnPropertyChanged();
            }
        }

        public event PropertyChangedEventHandler PropertyChanged;

        [NotifyPropertyChangedInvocator]
        private void OnPropertyChanged([CallerMemberName] string propertyName = null)
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        }

        #region ChatStuff

        /// <summary>
        /// Set to Visible by ReceiveChat when messages arrive while the chat is not scrolled to the
        /// bottom. It is cleared again once IsScrollOnBottom becomes true.
        /// </summary>
        private Visibility _isVissible = Visibility.Collapsed;

        public Visibility IsVissible
        {
            get => _isVissible;
            set
            {
                _isVissible = value;
                OnPropertyChanged();
            }
        }


        private bool _isScrollOnBottom = true;

        public bool IsScrollOnBottom
        {
            get => _isScrollOnBottom;

            set
            {
                _isScrollOnBottom = value;
                OnPropertyChanged();
                if (value && IsVissible == Visibility.Visible)
                {
                    IsVissible = Visibility.Collapsed;
                }
            }
        }

        #endregion

        
        /// <summary>
        /// Read from Options only once, when the view model is created.
        /// </summary>
        private bool _useItemScroll = Options.LowPerformance;
        public bool UseItemScroll
        {
            get => _useItemScroll;
            set
            {
                _useItemScroll = value;
                OnPropertyChanged();
            }
        }

        private async Task ReceiveChatInfoLoop()
        {
            while (true)
            {
                // ReceiveChat catches its own errors, so the try around the delay is the only
                // other guard in this loop.
                await ReceiveChat();
                try
                {
                    await Task.Delay(1000);
                }
                catch (Exception exception)
                {
                    Log.Error(exception, "Error in receive chat loop");
                }
            }
        }
        private async Task ReceiveGameInfoLoop()
        {
            while (true)
            {
                // The connection counts as live if the UDP worker received something within the
                // last 2 seconds. This is computed before the lobby fetch, so a failed fetch does
                // not stop the indicator from updating.
                Connected = (DateTime.UtcNow - _udpConnectionServiceWorker.LastReceived).TotalSeconds < 2;
                try
                {
                    await ReceiveLobbyInfo();
                    await Task.Delay(1000);
                }
                catch (Exception exception)
                {
                    Log.Error(exception, "Error in receive game info loop");
                }
            }
        }
      	
        private async Task ReceiveChat()
		{
			try
			{
				// Only the last 100 messages in list order are kept from one batch. For example,
				// 130 new messages lose the first 30.
				List<ServerChatMessage> messages = (await Server.GetNewChatMessages()).ToList();
				if (messages.Count > 0)
				{
					if (messages.Count > 100)
					{
						messages.RemoveRange(0, messages.Count - 100);
					}
						// Collections bound to the view are changed on the dispatcher, because
						// this method runs on a background task.
						DispatchService.Invoke(() =>
						{
							foreach (ServerChatMessage message in messages)
							{
								ChatMessages.Add( new ChatMessageModel (message));
							}
							IsVissible = IsScrollOnBottom ? Visibility.Collapsed : Visibility.Visible;
							if(Options.ChatFlash)
							{
								FlashWindowHelper fl = new FlashWindowHelper(Application.Current);
								fl.FlashApplicationWindow();
							}

							// Console.Beep blocks for its 300 ms duration, so it runs on its own
							// task to avoid stalling the dispatcher.
							if(Options.ChatSound) Task.Factory.StartNew(() => Console.Beep(450, 300));
						});
				}
			}
			catch (Exception exception)
			{
				Log.Error(exception, "error while receiving chat");
				await Task.Delay(1000);
			}
		}

        private async Task ReceiveLobbyInfo()
        {
            OnlineState lobbyInfo = await _soulstormLobbyInfoUpdater.GetNewLobbyInfoAsync();
            
            // OrderByDescending on inGame puts players who are in a game first. Open games are
            // sorted by map name and running games by longest gameTime first.
            List<ClientModel> players = lobbyInfo.onlinePlayers.OrderByDescending(p => p.inGame).Select(x => new ClientModel(x)).ToList();
            List<OpenGameModel> openGames = lobbyInfo.openGames.OrderBy(p => p.map).Select(x => new OpenGameModel(x)).ToList();
            List<OnlineGameModel> onlineGames = lobbyInfo.gamesInProcess.OrderByDescending(p => p.gameTime).Select(x => new OnlineGameModel(x)).ToList();

            DispatchService.Invoke(() =>
            {
                // The counts come from the raw lobby arrays, not from the projected lists.
                TotalPlayerCount = lobbyInfo.onlinePlayers.Length;
                OpenGamesCount = lobbyInfo.openGames.Length;
                OnlineGamesCount = lobbyInfo.gamesInProcess.Length;

                PlayerList.UpdateData(players);
                OpenGamesList.UpdateData(openGames);
                OnlineGamesList.UpdateData(onlineGames);
            });
        }

        /// <summary>
        /// Shared state for the spam check in SendMessage, updated only after a send is started.
        /// </summary>
        private string prevText = "";
        private long prevTime = DateTime.UtcNow.Ticks;

		private void SendMessage()
		{
			try
			{
				if (string.IsNullOrWhiteSpace(InputText)) return;

				// A tick is 100 ns, so 2,000,000 ticks is 0.2 seconds. A message is rejected if it
				// repeats the previous text or comes within 0.2 s of the previous send. Because
				// prevTime starts at construction, a message within 0.2 s of startup is also
				// rejected.
				if (InputText == prevText || (DateTime.UtcNow.Ticks - prevTime) < 2000000)
				{
					MessageBox.Show("Don't spam!");
					return;
				}
				
				string nickname = _soulstormNicknameProvider.LatestPlayerName ?? "Unknown player";
				
				// The text is copied before the task starts because SendMsgBtn clears InputText
				// right after SendMessage returns.
				string outText = InputText;
				// The send runs on its own task, so its failures are not caught by the surrounding
				// try.
				Task.Factory.StartNew(() => Server.SendChatMessage(outText, nickname));

				prevText = outText;
				prevTime = DateTime.UtcNow.Ticks;
			}
			catch (Exception exception)
			{
				Log.Error(exception, "Error while sending chat message");
			}
		}

        /// <summary>
        /// Each read of a command property builds a new CommandButton.
        /// </summary>
        public ICommand SendMsgBtn => new CommandButton(obj =>
        {
            SendMessage();
            // The input is cleared even when SendMessage rejected the message as blank or as spam.
            InputText = "";
        });

        public ICommand LaunchGameBtn => new CommandButton(obj => { LaunchGame(); });
        public ICommand SettingsBtn => new CommandButton(obj =>
        {
            new SettingsWindow
            {
                DataContext = new SettingsViewModel(Program.RootServiceProvider.GetRequiredService<HookService>())
            }.ShowDialog();
        });

        public ICommand RuLangBtn => new CommandButton(obj => { App.SetLanguage("Russian"); });
        public ICommand SpanishLangBtn => new CommandButton(obj => { App.SetLanguage("Spanish"); });
        /// <summary>
        /// An empty language name selects English.
        /// </summary>
        public ICommand EnLangBtn => new CommandButton(obj => { App.SetLanguage(""); });

        public ICommand InstructionBtn => new CommandButton(obj => { RunInstructionWindow(); });

        public ICommand AboutBtn => new CommandButton(obj =>
        {
            new AboutWindow
            {
                DataContext = new AboutViewModel()
            }.ShowDialog();
        });

        public ICommand ExitBtn => new CommandButton(obj => { Application.Current.Shutdown(); });

        /// <summary>
        /// These fields keep the mod manager single-instance. A second click focuses the open
        /// window instead of creating another. Closing it clears both fields and rescans mods so
        /// ModList reflects any installs.
        /// </summary>
        private ModManagerWindow modManagerWindow = null;
        private ModManagerViewModel modManagerViewModel = null;

        public ICommand ModsBtn => new CommandButton(obj =>
        {
            if (modManagerWindow == null)
            {
                modManagerWindow = new ModManagerWindow();
                modManagerWindow.Closed += (_, __) =>
                {
                    FindMods();
                    modManagerWindow = null;
                    modManagerViewModel = null;
                };
                modManagerViewModel = new ModManagerViewModel(CurrentPath);
                modManagerWindow.DataContext = modManagerViewModel;

                modManagerWindow.Show();
            }
            else
            {
                modManagerWindow.Focus();
            }
        }
        );

        public ICommand PatchesBtn => new CommandButton(async obj =>
                  {
                      PatchManagerWindow patchManagerWindow = new PatchManagerWindow();
                      // The view model is awaited before ShowDialog, so the window opens only once
                      // Create has finished.
                      patchManagerWindow.DataContext = await PatchManagerViewModel.Create(CurrentPath);
                      patchManagerWindow.ShowDialog();
                  }
          );

        public ICommand FixErrorsBtn => new CommandButton(obj =>
        {
            ErrorFixWindow errorFixWindow = new ErrorFixWindow();
            ErrorFixViewModel errorFixViewModel = new ErrorFixViewModel();
            // The progress window is shown modally first and tracks the initialisation task. The
            // fix window opens only after the progress window closes.
            ProgressTaskModel progressTask = errorFixViewModel.InitAsync();
            using (ProgressBarWindow progressBarWindow = new ProgressBarWindow(ResourceService.GetString("ErrorsFixing"), new IProgressTask[] { progressTask }))
            {
                progressBarWindow.ShowDialog();
                errorFixWindow.DataContext = errorFixViewModel;
                errorFixWindow.ShowDialog();
            }
        }
        );

        private async void LaunchGame()
        {
            
			// While the open mod manager reports an install in progress, launching requires
			// confirmation; answering No cancels the launch.
			if (modManagerWindow != null && modManagerViewModel.IsInstallingMod == true)
            {
                if (MessageBox.Show(ResourceService.GetString("ModInstallInProgressWarning"), "DowOnline", MessageBoxButton.YesNo) == MessageBoxResult.No)
                    return;
            }

            // The user only ever sees this generic text plus the manual-launch hint. Messages
            // thrown by EnsurePatch12 are only logged.
            var errorText = ResourceService.GetString("LaunchGameUnknownError");

			try
			{
				// Any running SSStats processes are ended before the game starts.
				KillDowStatsCollector();

				// The locale patch is applied with true when Force12 is set and with false
				// otherwise.
				if (Force12)
				{
					SoulstormLocalePatcher.PatchLocale(true);
				}
                else
                {
                    SoulstormLocalePatcher.PatchLocale(false);
                }

                string filename;
				if (Force12)
				{
					filename = await EnsurePatch12();
				}
				else
				{
					filename = CurrentPath + "\\soulstorm.exe";
				}
				// The game is started with -nomovies and the selected mod's FileName. If no mod is
				// selected, CurrentMod is null; the resulting exception is caught below and shown
				// as the launch error.
				ProcessStartInfo startInfo = new ProcessStartInfo(filename, $"-nomovies -modname {CurrentMod.FileName}")
				{
					UseShellExecute = true,
					WorkingDirectory = CurrentPath
				};

				Process.Start(startInfo);
				
				// These settings are saved only after Process.Start succeeds. The Force12 choice
				// is written for this path only when it differs from the stored value.
				Options.DefaultSS = CurrentPath;
				if (Options.installLocations[_currentPath] != _force12)
				{
					Options.SetInstallLocation(_currentPath, _force12);
				}
			}
			catch (Exception e)
			{
				Log.Error(e, "Failed to start the game");
				MessageBox.Show(errorText + "\n" + ResourceService.GetString("LaunchManually"));
			}
        }

        private void KillDowStatsCollector()
        {
            try
            {
                // The first process that fails to be killed ends the loop; the error is logged and
                // the launch continues.
                Process[] processes = Process.GetProcessesByName("SSStats");
                foreach (var proc in processes)
                {
                    proc.Kill();
                }
            }
            catch (Exception e)
            {
                Log.Error(e, "An error occured while killing dowstats collector");
            }
        }

        private async Task<string> EnsurePatch12()
        {
            ErrorFixPatch12 patch12Fix = new ErrorFixPatch12(new GuiModInstaller(Constants.Patch12ModIdentifier, Config.patch12Folder) { showSuccessMsg = false }, false);
            bool isLatest;
            try
            {
                // Update reports whether the installed patch 1.2 is current. Failures are rethrown
                // as new exceptions carrying a localized message chosen by HResult, and the
                // original exception is dropped.
                isLatest = await patch12Fix.Update();
            }
            catch (Exception e)
            {
                switch (e.HResult)
                {
                    case -2146233088:
                        throw new Exception(ResourceService.GetString("Patch12VerifyCantFromHash"));
                    case -2147467261:
                        throw new Exception(ResourceService.GetString("Patch12VerifyServerError"));
                    default:
                        throw new Exception(ResourceService.GetString("Patch12VerifyUnknownError"));
                }

            }

            // The patch is installed or replaced only when Update reported it as out of date.
            if (!isLatest)
            {
                try
                {
                    await patch12Fix.FixError();
                }
                catch (Exception e)
                {
                    if (e.HResult == -2146233088)
                    {
                        throw new Exception(ResourceService.GetString("Patch12CantDownloadNoConn"));
                    }
                    else
                    {
                        throw new Exception( ResourceService.GetString("Patch12UnknownError"));
                    }
                }
            }
            // No separator is inserted, so patch12Folder must already end with one for this to
            // name a file inside that folder.
            return Config.patch12Folder + "Soulstorm.exe";
        }

        private void FindMods()
        {
            try
            {
                DispatchService.Invoke(() =>
                {
                    // The whole rebuild runs inside one dispatcher call. CurrentMod is cleared
                    // first, so the previous selection never survives a path change.
                    ModList.Clear();
                    CurrentMod = null;
                    // Only mods marked Playable are listed.
                    foreach (ModFileModel modFileModel in new ModFinder().FindMods(_currentPath).Where(x => x.Playable))
                    {
                        ModList.Add(modFileModel);
                    }

                    // CurrentMod was cleared just above, so the saved selection is always restored
                    // here.
                    if (CurrentMod == null)
                    {
                        try
                        {
                            // The third line of the local file is expected to hold key=value, and
                            // the text after the first '=' is taken as the mod name. A line
                            // without '=' gives IndexOf -1, so Substring(0) uses the whole line.
                            string modName = File.ReadAllLines(CurrentPath + Config.localFile)[2];
                            string mod = modName.Substring(modName.IndexOf("=") + 1);
                            ModFileModel modFound = ModList.FirstOrDefault(x => x.FileName == mod);
                            if (modFound == null)
                            {
                                // A saved name that is not in ModList falls back to vanilla
                                // Soulstorm. If vanilla is also missing, CurrentMod stays null.
                                modFound = ModList.FirstOrDefault(x => x.FileName == ModFileModel.vanillaSoulstorm.FileName);
                            }
                            CurrentMod = modFound;
                        }
                        catch
                        {
                            // A missing file or one with fewer than three lines throws, which also
                            // falls back to vanilla Soulstorm.
                            CurrentMod = ModList.FirstOrDefault(x => x.FileName == ModFileModel.vanillaSoulstorm.FileName);
                        }
                    }
                });
            }
            catch (Exception exception)
            {
                Log.Error(exception, "error while searching for mods");
            }

        }
        
        private void RunInstructionWindow()
        {
            InstructionWindow window = new InstructionWindow()
            {
                DataContext = new InstructionViewModel()
            };

            window.ShowDialog();
        }

        private async Task UpdateFogSettingsLoop()
        {
			while (true)
			{
				try
				{
                    // Only the first process found is handled when several match.
                    Process soulstormProcess = _processQueryCacheService.GetProcesses("Soulstorm", UpdateFogSettingsLoopMs)
                        .FirstOrDefault();

                    if (soulstormProcess != null)
                    {
                        _soulstormProcessCacheStorageService.EnsureProcessCache(soulstormProcess);
                        
                        // The process cache is ensured first so FogDisabled reflects the current
                        // process. SetFogStatus is called only when that state differs from
                        // Options.DisableFog.
                        if (_soulstormProcessCacheStorageService.FogDisabled != Options.DisableFog)
                        {
                            SoulstormFogRemover.SetFogStatus(soulstormProcess, Options.DisableFog);
                        }
                    }
                }
                catch (Exception exception)
				{
					Log.Error(exception, "Error while setting fog status");
				}
				finally
				{
					// Delaying in finally keeps the 15-second spacing after errors too, so a
					// failing pass cannot spin the loop.
					await Task.Delay(UpdateFogSettingsLoopMs);
				}
			}
		}
    }
}
