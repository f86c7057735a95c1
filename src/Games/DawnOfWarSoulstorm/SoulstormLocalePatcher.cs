/*
 * Switches six menu strings in the game's engine UCS file between their original and replacement
 * texts. PatchLocale reads every line, finds the patch entry whose key the line starts with, and
 * replaces the line only when it exactly equals that entry's original or patched text. It then
 * saves the file as UTF-16 without a trailing line break.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using Serilog;

namespace LantaDor.Games.DawnOfWarSoulstorm
{
    public static class SoulstormLocalePatcher
    {
        /// <summary>
        /// Entries are matched by Key as a line prefix. The full OriginalText or PatchedText must
        /// equal the whole line for a replacement to happen.
        /// </summary>
        private static readonly List<LocalePatch> s_patches = new()
        {
            new LocalePatch("10014", "RLink Login/Logout", "DowOnline"),
            new LocalePatch("10003", "Log in or log out RLink.", "Play online using DowOnline."),
            new LocalePatch("10012", "Steam", "IP: Host"),
            new LocalePatch("10001", "Steam connection state.", "Host a game by IP."),
            new LocalePatch("10011", "RLink", "IP: Join"),
            new LocalePatch("10000", "RLink connection state.", "Join to a player by IP.")
        };

        public static void PatchLocale(bool isPatch)
        {
            var engineUcsPath = GameSearcher.GetEngineUcs(10000);
            if (engineUcsPath is null)
            {
                Log.Warning("Could not find engineUcs file for game!");
                return;
            }

            var isPatched = false;
            var allLines = File.ReadAllLines(engineUcsPath);
            for (var i = 0; i < allLines.Length; ++i)
            {
                // This is a prefix match, so a line starting with 100140 would also match key
                // 10014. Only the exact-equality check below decides whether the line changes.
                var patch = s_patches.FirstOrDefault(x => allLines[i].StartsWith(x.Key));
                if (patch != null)
                {
                    if (isPatch)
                    {
                        if (allLines[i] == patch.OriginalText)
                            allLines[i] = patch.PatchedText;
                        // Set on any key match even if no line changed, so the file is rewritten
                        // whenever a known key is present.
                        isPatched = true;
                    }
                    else
                    {
                        if (allLines[i] == patch.PatchedText)
                            allLines[i] = patch.OriginalText;
                        isPatched = true;
                    }
                }
            }
            if (isPatched)
                WriteAllLinesPretty(engineUcsPath, allLines, Encoding.Unicode);
        }

        /// <summary>
        /// Writes a line break after every line except the last. A file read by ReadAllLines
        /// therefore gains no trailing break when written back. The StreamWriter emits the
        /// encoding's byte-order mark.
        /// </summary>
        private static void WriteAllLinesPretty(string path, IReadOnlyList<string> lines, Encoding encoding)
        {
            if (path is null) throw new ArgumentNullException("path");
            if (lines is null) throw new ArgumentNullException("lines");

            using var fileStream = File.OpenWrite(path);
            // File.OpenWrite does not truncate, so without this a shorter output would leave the
            // old bytes at the end of the file.
            fileStream.SetLength(0);
            using var writer = new StreamWriter(fileStream, encoding);
            if (lines.Count > 0)
            {
                for (var index = 0; index < lines.Count - 1; ++index)
                    writer.WriteLine(lines[index]);
                writer.Write(lines[lines.Count - 1]);
            }
        }
    }
}
