/*
 * Keeps the launcher's user settings in static fields, reads them from a key=value text file in
 * the program folder the first time the class is used, and rewrites the whole file after each
 * change. Load runs every line through the settings table of per-key parsers. Those parsers set
 * the backing fields directly, so nothing saves partway through the read. Load then migrates older
 * files, picks a default game folder and passes two flags to console-reader services. A separate
 * JSON file of installation options lives inside the chosen default game folder and is reloaded
 * whenever that folder changes.
 */
using System;
using System.Collections.Generic;
using System.Collections.Concurrent;
using System.IO;
using System.Linq;
using Communication;
using Serilog;

namespace LantaDor
{
    static class Options
    {
        /// <summary>
        /// Plain-text file with one key=value per line, in the format Save writes and the settings
        /// table reads.
        /// </summary>
        static readonly string s_file = Config.garnoTecFolder + "options.txt";
        /// <summary>
        /// Set only by the version handler during Load. Together with s_readVersion it decides
        /// whether TryMigrate runs, and from which version.
        /// </summary>
        static bool s_versionConfigExists = false;
        static System.Version s_readVersion = null;

        /// <summary>
        /// Kept inside the default game folder, not in the program folder.
        /// </summary>
        private const string GameInstallationSettingsFileName = "garnotecSettings.json";

        /// <summary>
        /// Maps a game folder path to its patch flag. Keys added through SetInstallLocation are
        /// lower-cased, and Save writes each entry as an ssloc line.
        /// </summary>
        public static readonly ConcurrentDictionary<string, bool> installLocations = new ConcurrentDictionary<string, bool>();
        /// <summary>
        /// Maps a mod id to its content hash, written as modcontent=id|hash lines.
        /// </summary>
        public static readonly ConcurrentDictionary<int, Id32> modContents = new ConcurrentDictionary<int, Id32>();

        public static Models.GameInstallationOptions GameInstallationOptions
        {
            get;
            private set;
        }

        /// <summary>
        /// Returns a snapshot array, so callers can enumerate it while other threads change
        /// installLocations.
        /// </summary>
        public static KeyValuePair<string, bool>[] InstalledGames
        {
            get { return installLocations.ToArray(); }
        }

        /// <summary>
        /// Lower-cases the path first, so the same folder typed in different case maps to one key.
        /// Paths that GameSearcher rejects are ignored. The first accepted folder becomes DefaultSS
        /// when none is set, and that setter also loads the folder's installation options.
        /// </summary>
        public static void SetInstallLocation(string loc, bool patch)
        {
            loc = loc.ToLower();
            if (GameSearcher.IsGameLocation(loc))
            {
                installLocations[loc] = patch;

                if (string.IsNullOrWhiteSpace(defaultSS))
                    DefaultSS = loc;

                Save();
            }
        }

        /// <summary>
        /// Saves only when the mod is new or its hash changed, so repeating the same hash writes
        /// nothing. A null hash that reaches the assignment throws before anything is stored or
        /// saved.
        /// </summary>
        public static void AddModContent(int modId, Id32 modContentHash)
        {
            if (!modContents.TryGetValue(modId, out Id32 v) || v != modContentHash)
            {
                modContents[modId] = modContentHash ?? throw new ArgumentNullException();
                Save();
            }
        }

        /// <summary>
        /// Load and the defssloc handler write this field directly, which skips the setter's side
        /// effects.
        /// </summary>
        private static string defaultSS = null;
        public static string DefaultSS
        {
            get { return defaultSS; }
            // Setting it swaps GameInstallationOptions for those of the new folder, or for fresh
            // defaults, and then rewrites the options file.
            set
            {
                defaultSS = value;
                TryLoadGameInstallationSettings();
                Save();
            }
        }

        private static string modStorage = null;
        /// <summary>
        /// This setter and the ones below store the value and rewrite the whole file before
        /// returning. If the write fails, the error is only logged.
        /// </summary>
        public static string ModStorage { get { return modStorage; } set { modStorage = value; Save(); } }

        private static string lang = null;
        public static string Lang { get { return lang; } set { lang = value; Save(); } }

        private static bool chatSound = true;
        public static bool ChatSound { get { return chatSound; } set { chatSound = value; Save(); } }

        private static bool chatFlash = true;
        public static bool ChatFlash { get { return chatFlash; } set { chatFlash = value; Save(); } }

        static bool disableFog = true;
        public static bool DisableFog { get { return disableFog; } set { disableFog = value; Save(); } }
        
        static bool s_displayRandomRaceInGame = false;
        public static bool DisplayRandomRaceInGame { get { return s_displayRandomRaceInGame; } set { s_displayRandomRaceInGame = value; Save(); } }

        static bool s_lobbySoundAlert = true;
        public static bool LobbySoundAlert { get { return s_lobbySoundAlert; } set { s_lobbySoundAlert = value; Save(); } }

        static bool s_expandGameOnLoad = true;
        public static bool ExpandGameOnLoad { get { return s_expandGameOnLoad; } set { s_expandGameOnLoad = value; Save(); } }

        static bool s_removedLegacyInstallation = false;
        public static bool RemovedLegacyInstallation { get { return s_removedLegacyInstallation; } set { s_removedLegacyInstallation = value; Save(); } }

        /// <summary>
        /// Defaults to true with fewer than 4 logical processors or on a 32-bit OS. For example, 2
        /// processors on a 64-bit OS give true, and 8 give false. A lowperformance line in the file
        /// overrides it.
        /// </summary>
        static bool lowPerformance = (Environment.ProcessorCount < 4) || !Environment.Is64BitOperatingSystem;
        public static bool LowPerformance { get { return lowPerformance; } set { lowPerformance = value; Save(); } }

        /// <summary>
        /// Default host:port, kept until a vlanserveripep line replaces it. It is stored as a
        /// string and not parsed here.
        /// </summary>
        static string vlanServerIPEP = "203.0.113.10:11168";
        public static string VlanServerIPEP { get { return vlanServerIPEP; } set { vlanServerIPEP = value; Save(); } }

        static Enums.SniffingType sniffing = Enums.SniffingType.RawSockets;
        public static Enums.SniffingType Sniffing { get { return sniffing; } set { sniffing = value; Save(); } }

        static bool s_showMmrInGame = true;
        public static bool ShowMmrInGame { get { return s_showMmrInGame; } set { s_showMmrInGame = value; Save(); } }

        /// <summary>
        /// Maps each lower-cased key to a parser that writes the backing field, never the property,
        /// so reading the file does not call Save once per line. When a parser throws, Load logs
        /// that line and keeps reading the rest.
        /// </summary>
        static readonly Dictionary<string, Action<string>> settings = new Dictionary<string, Action<string>>
        {
            ["lang"] = val =>
            {
                // Only these three exact names are accepted. Anything else leaves lang unchanged
                // (null by default), including the empty value Save writes for a null lang.
                if (val == "Russian")
                    lang = "Russian";
                if (val == "Spanish")
                    lang = "Spanish";
                if (val == "English")
                    lang = "English";
            },
            ["ssloc"] = val =>
            {
                // The first character is the patch flag and the rest is the path, matching Save's
                // format. For example, ssloc=1c:\games\x gives patch true for c:\games\x. An empty
                // value throws on val[0] and is logged as a broken line.
                bool patch = val[0] == '1';
                val = val.Substring(1);
                if (GameSearcher.IsGameLocation(val))
                    installLocations[val] = patch;
            },
            ["defssloc"] = val =>
            {
                // Taken without checks. Load later replaces it if it is not among the install
                // locations.
                defaultSS = val;
            },
            ["modstorage"] = val =>
            {
                // A folder that no longer exists is dropped and modStorage stays null, so Save
                // leaves the line out next time.
                if (Directory.Exists(val))
                    modStorage = val;
            },
            ["modcontent"] = val =>
            {
                // Splits at '|', so modcontent=12|<hash> stores the hash under mod 12. A
                // non-numeric id or a missing hash part throws, and the line is skipped.
                string[] split = val.Split('|');
                modContents[int.Parse(split[0])] = Id32.FromString(split[1]);
            },
            ["chatsound"] = val =>
            {
                // bool.Parse accepts True or False in any case, which covers what Save writes. Any
                // other text throws, and the field keeps its default.
                chatSound = bool.Parse(val);
            },
            ["chatflash"] = val =>
            {
                chatFlash = bool.Parse(val);
            },

            ["displayrandomraceingame"] = val =>
            {
                s_displayRandomRaceInGame = bool.Parse(val);
            },
            ["removedlegacyinstallation"] = val =>
            {
                s_removedLegacyInstallation = bool.Parse(val);
            },
            ["disablefog"] = val =>
            {
                disableFog = bool.Parse(val);
            },
            ["lobbysoundalert"] = val =>
            {
                s_lobbySoundAlert = bool.Parse(val);
            },
            ["expandgameonload"] = val =>
            {
                s_expandGameOnLoad = bool.Parse(val);
            },
            ["showmmringame"] = val =>
            {
                s_showMmrInGame = bool.Parse(val);
            },
            ["sniffing"] = val =>
            {
                // On an unknown name, TryParse returns false and sets sniffing to the enum's zero
                // value.
                Enum.TryParse(val, out sniffing);
            },
            ["lowperformance"] = val =>
            {
                lowPerformance = bool.Parse(val);
            },
            ["vlanserveripep"] = val =>
            {
                vlanServerIPEP = val;
            },
            ["version"] = val =>
            {
                s_versionConfigExists = true;
                // A missing or unparsable version string gives a null s_readVersion. Load still
                // passes it to TryMigrate, once every line is read, so that its save keeps them.
                System.Version.TryParse(val, out s_readVersion);
            }
        };

        /// <summary>
        /// The file is read on the first use of any Options member, before any getter returns.
        /// </summary>
        static Options()
        {
            Load();
        }

        /// <summary>
        /// Rebuilds the full file from the current fields and overwrites it. Because the version
        /// line always carries the running version, TryMigrate does not run again on the next
        /// start. A null defaultSS or modStorage is left out rather than written empty. Any
        /// exception is logged and swallowed.
        /// </summary>
        public static void Save()
        {
            try
            {
                System.Text.StringBuilder content = new System.Text.StringBuilder();

                content.AppendLine("lang=" + lang);
                content.AppendLine($"chatsound={chatSound}");
                content.AppendLine($"chatflash={chatFlash}");
                content.AppendLine($"removedlegacyinstallation={s_removedLegacyInstallation}");
                content.AppendLine($"disablefog={disableFog}");
                content.AppendLine($"lobbysoundalert={s_lobbySoundAlert}");
                content.AppendLine($"expandgameonload={s_expandGameOnLoad}");
                content.AppendLine($"lowperformance={lowPerformance}");
                content.AppendLine("vlanserveripep=" + vlanServerIPEP);
                content.AppendLine($"sniffing={sniffing}");
                content.AppendLine($"showmmringame={s_showMmrInGame}");
                content.AppendLine($"displayrandomraceingame={s_displayRandomRaceInGame}");

                content.AppendLine($"version={LantaDor.Version.StructuredVersion}");

                foreach (KeyValuePair<string, bool> kp in installLocations.ToArray())
                    content.AppendLine($"ssloc={(kp.Value ? 1 : 0)}{kp.Key}");
                if (defaultSS != null) content.AppendLine("defssloc=" + defaultSS);

                if (modStorage != null) content.AppendLine("modstorage=" + modStorage);

                foreach (KeyValuePair<int, Id32> kp in modContents)
                    content.AppendLine($"modcontent={kp.Key}|{kp.Value}");

                File.WriteAllText(s_file, content.ToString());
            }
            catch (Exception e)
            {
                Log.Error(e, "Error while saving options");
            }
        }

        public static void Load()
        {
            try
            {
                // A missing file, as on the first start, reads as an empty one.
                foreach (string line in File.Exists(s_file) ? File.ReadAllLines(s_file) : new string[0])
                {
                    try
                    {
                        // The key is the text before the first '='; the value is everything after
                        // it, so a=b=c gives key a and value b=c. A line without '=' (including an
                        // empty line) makes Substring throw, and an unknown key throws
                        // KeyNotFoundException. Both are logged for that line only.
                        string[] split = line.Split('=');
                        string val = line.Substring(split[0].Length + 1).Trim();
                        settings[split[0].Trim().ToLower()](val);
                    }
                    catch (Exception e)
                    {
                        Log.Error(e, "Error while loading options. Broken settings line:{line}", line);
                    }
                }

                // A file with no version line is treated as version 0.0.0, so every migration step
                // applies. A file whose version differs from the running one migrates from that
                // version.
                if (!s_versionConfigExists)
                {
                    TryMigrate(new System.Version(0, 0, 0));
                }
                else if (s_readVersion != Version.StructuredVersion)
                {
                    TryMigrate(s_readVersion);
                }

                // Falls back to the first key the dictionary yields, or null when there are no
                // install locations. Going through the property also loads that folder's
                // installation options and saves.
                if (string.IsNullOrWhiteSpace(DefaultSS) || !installLocations.ContainsKey(defaultSS))
                    DefaultSS = installLocations.Keys.FirstOrDefault();

                // The lobby alert and expand-on-load flags are handed to their services here, once
                // the whole file has been read.
                LantaDor.Games.DawnOfWarSoulstorm.SoulstormSoundNotificationsService.Instance.ChangeState(
                    LantaDor.Games.DawnOfWarSoulstorm.ConsoleReader.SoulstormConsoleReaderService.Instance, s_lobbySoundAlert);
                LantaDor.Games.DawnOfWarSoulstorm.SoulstormGameExpander.Instance.ChangeState(
                    LantaDor.Games.DawnOfWarSoulstorm.ConsoleReader.SoulstormConsoleReaderService.Instance, s_expandGameOnLoad);

                // Still needed when the default folder was kept, because the DefaultSS setter
                // above did not run in that case.
                TryLoadGameInstallationSettings();
            }
            catch (Exception e)
            {
                Log.Error(e, "Error while applying options");
            }
        }

        /// <summary>
        /// Does nothing without a default folder, and write errors are only logged.
        /// </summary>
        public static void TrySaveGameInstallationSettings()
        {
            try
            {
                if (string.IsNullOrWhiteSpace(DefaultSS))
                    return;

                File.WriteAllText($@"{DefaultSS}\{GameInstallationSettingsFileName}",
                    JsonConvert.SerializeObject(GameInstallationOptions));
            }
            catch (Exception ex)
            {
                Log.Error(ex, $"error occured during {nameof(TrySaveGameInstallationSettings)}");
            }
        }

        /// <summary>
        /// Falls back to a new default GameInstallationOptions, and writes it out, when there is no
        /// default folder, the file is missing or unreadable, or it deserializes to null.
        /// </summary>
        private static void TryLoadGameInstallationSettings()
        {
            if (!string.IsNullOrWhiteSpace(DefaultSS))
            {
                try
                {
                    var loaded = JsonConvert.DeserializeObject<Models.GameInstallationOptions>(File.ReadAllText($@"{DefaultSS}\{GameInstallationSettingsFileName}"));
                    if (loaded != null)
                    {
                        GameInstallationOptions = loaded;
                        return;
                    }
                }
                catch (Exception ex)
                {
                    Log.Error(ex, "Error while loading game installation options");
                }
            }

            GameInstallationOptions = new Models.GameInstallationOptions();
            TrySaveGameInstallationSettings();
        }

        /// <summary>
        /// Each step checks the version that wrote the file. From 2.8.0 or older, showmmringame is
        /// forced on, so a file with version=2.7.5 or with no version line turns it on. The final
        /// Save records the current version.
        /// </summary>
        private static void TryMigrate(System.Version oldVersion)
        {
            try
            {
                if (oldVersion <= new System.Version(2, 8, 0))
                {
                    s_showMmrInGame = true;
                }

                Save();
            }
            catch (Exception ex)
            {
                Log.Error(ex, $"Error while migrating from {oldVersion} to {Version.StructuredVersion}");
            }
        }
    }
}
