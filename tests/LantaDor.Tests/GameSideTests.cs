/*
 * Drives the client's game-side services through files a running game would write in
 * TestClient.GameFolder, then checks what they do. Lines appended to warnings.log must reach only
 * subscribed console-reader observers, as events. A testStats.Lua must parse into nicknames, teams
 * and a winning team. A fresh result with its replay must be uploaded once to TestClient.StandIn's
 * lobby, while an old one is not uploaded. The Engine.ucs locale patch must be reversible. The
 * reader and the uploader act on their own, so each test writes a file and then polls with
 * TestClient.WaitFor, or waits a fixed time, before asserting.
 */
extern alias standin;
using System;
using System.Collections.Concurrent;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading.Tasks;
using DowOnline.HookContent.Games.DawnOfWarSoulstorm.Services;
using LantaDor.Games.DawnOfWarSoulstorm;
using LantaDor.Games.DawnOfWarSoulstorm.ConsoleReader;
using Xunit;

namespace LantaDor.Tests
{
    public class GameSideTests : ClientTest
    {
        /// <summary>
        /// Keeps each event in a concurrent queue, because the test reads Events while the reader
        /// may still be adding to it.
        /// </summary>
        private class Recorder : ConsoleReaderObserver
        {
            public readonly ConcurrentQueue<ConsoleReaderEvent> Events = new ConcurrentQueue<ConsoleReaderEvent>();

            public override void Update(ConsoleReaderEvent consoleReaderEvent) => Events.Enqueue(consoleReaderEvent);
        }

        [Fact]
        public async Task GameLogLinesReachSubscribedObserversUntilTheyLeave()
        {
            var log = TestClient.GameFolder + @"\warnings.log";
            var recorder = new Recorder();
            // Passing true subscribes the recorder to the shared reader instance; passing false,
            // further on, takes it off again.
            recorder.ChangeState(SoulstormConsoleReaderService.Instance, true);

            // The first line is expected to give GameStarted and the second PlayerLeft, in that
            // order, while the third matches nothing, so the wait is for two events.
            File.AppendAllText(log, "12:00 GAME -- Starting mission\n12:01 Lobby -- Remote player disconnected\n12:02 nothing here\n");
            Assert.True(await TestClient.WaitFor(() => recorder.Events.Count >= 2));

            recorder.ChangeState(SoulstormConsoleReaderService.Instance, false);
            // This line is appended after unsubscribing, so whatever it gives must not reach the
            // recorder; nothing signals that, so the test waits a fixed 2.5 s before checking.
            File.AppendAllText(log, "12:03 APP -- Game Start\n");
            await Task.Delay(2500);
            Assert.Equal(new[] { ConsoleReaderEvent.GameStarted, ConsoleReaderEvent.PlayerLeft }, recorder.Events);

            // Observers coming and going on another thread while lines are handed out don't stop the reader.
            var listener = new Recorder();
            listener.ChangeState(SoulstormConsoleReaderService.Instance, true);
            var other = new Recorder();
            var churning = Task.Run(() =>
            {
                for (var watch = System.Diagnostics.Stopwatch.StartNew(); watch.ElapsedMilliseconds < 4000;)
                {
                    other.ChangeState(SoulstormConsoleReaderService.Instance, true);
                    other.ChangeState(SoulstormConsoleReaderService.Instance, false);
                }
            });
            File.AppendAllText(log, string.Concat(Enumerable.Repeat("12:04 Lobby -- Remote player disconnected\n", 20000)));
            await churning;
            // This line is written only after the churn ends, so a GameStarted reaching the
            // listener shows the reader kept handing out lines through it.
            File.AppendAllText(log, "12:05 GAME -- Starting mission\n");
            Assert.True(await TestClient.WaitFor(() => listener.Events.Contains(ConsoleReaderEvent.GameStarted)));
            // Taken off so the observer does not stay on the shared reader after the test.
            listener.ChangeState(SoulstormConsoleReaderService.Instance, false);
        }

        /// <summary>
        /// Builds a testStats.Lua as lines: the winner and "&lt;winner&gt; Ally" on team 1 with
        /// PFnlState 5, and the loser on team 0 with PFnlState 1, as player_0, player_1 and
        /// player_2.
        /// </summary>
        private static string[] TestStats(string winner, string loser) => new[]
        {
            "GSGameStats = ",
            "{",
            "\tWinBy = \"ANNIHILATE\",",
            "\tPlayers = 4,",
            "\tplayer_0 = ",
            "\t{",
            $"\t\tPName = \"{winner}\",",
            "\t\tPRace = \"space_marine_race\",",
            "\t\tPTeam = 1,",
            "\t\tPFnlState = 5,",
            "\t},",
            "\tplayer_1 = ",
            "\t{",
            $"\t\tPName = \"{loser}\",",
            "\t\tPRace = \"ork_race\",",
            "\t\tPTeam = 0,",
            "\t\tPFnlState = 1,",
            "\t},",
            "\tplayer_2 = ",
            "\t{",
            $"\t\tPName = \"{winner} Ally\",",
            "\t\tPRace = \"eldar_race\",",
            "\t\tPTeam = 1,",
            "\t\tPFnlState = 5,",
            "\t},",
            "}",
        };

        [Fact]
        public void TheTestStatsFileGivesNicknamesTeamsAndTheWinningTeam()
        {
            var stats = new TestStartLuaParserService().ParseTestStatsLua(TestStats("Gabriel", "Gorgutz"));

            Assert.Equal(new[] { "Gabriel", "Gorgutz", "Gabriel Ally" }, stats.playersRaces.Select(p => p.Nick));
            Assert.Equal(new[] { 1, 0, 1 }, stats.playersRaces.Select(p => p.Team));
            // Winner is 1, the team of Gabriel and his ally, not Gabriel's player index 0, so it
            // names a team.
            Assert.Equal(1, stats.Winner);
            // A stats table without players gives -1.
            Assert.Equal(-1, new TestStartLuaParserService().ParseTestStatsLua(new[] { "GSGameStats = {", "}" }).Winner);
        }

        [Fact]
        public async Task AFreshResultIsUploadedOnceAndAnOlderOneNot()
        {
            // The client joins these paths Windows-style: both names are written, one file on Windows.
            var profile = Directory.CreateDirectory(Path.Combine(TestClient.GameFolder + @"\Profiles\", "player1")).FullName;
            // Writes both spellings of the path and sets their write time. The time is what tells
            // the fresh case from the stale one, since the lines differ only in names.
            void WriteStats(string[] lines, DateTime time)
            {
                foreach (var file in new[] { Path.Combine(profile, "testStats.Lua"), profile + @"\testStats.Lua" })
                {
                    File.WriteAllLines(file, lines);
                    File.SetLastWriteTime(file, time);
                }
            }
            var replay = Directory.CreateDirectory(Path.Combine(TestClient.GameFolder, "Playback")).FullName;
            // A four-byte replay the upload must carry unchanged, as the Replay check below shows.
            File.WriteAllBytes(Path.Combine(replay, "temp.rec"), new byte[] { 1, 2, 3, 4 });
            // Copies the lobby's Results while holding a lock on the Lobby object, then keeps the
            // uploads that list the named player.
            standin::Communication.PostStatsRequest[] Uploads(string name)
            {
                lock (TestClient.StandIn.Lobby)
                    return TestClient.StandIn.Lobby.Results.ToArray().Where(r => r.Players.Any(p => p.Name == name)).ToArray();
            }

            WriteStats(TestStats("Fresh", "Loser"), DateTime.Now);
            Assert.True(await TestClient.WaitFor(() => Uploads("Fresh").Length > 0, 25));
            var upload = Uploads("Fresh").Single();
            Assert.True(upload.Players.Single(p => p.Name == "Fresh").Won);
            Assert.False(upload.Players.Single(p => p.Name == "Loser").Won);
            Assert.Equal(new byte[] { 1, 2, 3, 4 }, upload.Replay);

            // A result dated ten minutes back must be passed over; nothing signals that, so the
            // test waits a fixed 21 s.
            WriteStats(TestStats("Stale", "Loser"), DateTime.Now.AddMinutes(-10));
            await Task.Delay(21000);
            Assert.Empty(Uploads("Stale"));
            // Still one Fresh upload after that wait, so the fresh result was not sent again.
            Assert.Single(Uploads("Fresh"));
        }

        [Fact]
        public void TheLocalePatchIsAppliedAndUndone()
        {
            var ucs = Path.Combine(TestClient.GameFolder, "Engine", "Locale", "English", "Engine.ucs");
            Directory.CreateDirectory(Path.GetDirectoryName(ucs));
            var original = new[] { "10000\tRLink connection state.", "10014\tRLink Login/Logout", "20000\tOther text" };
            // Written as UTF-16 (Encoding.Unicode), with two numbered lines the patch rewrites and
            // a third, 20000, that it must leave as it is.
            File.WriteAllLines(ucs, original, Encoding.Unicode);

            SoulstormLocalePatcher.PatchLocale(true);
            Assert.Equal(new[] { "10000\tJoin to a player by IP.", "10014\tDowOnline", "20000\tOther text" }, File.ReadAllLines(ucs, Encoding.Unicode));

            SoulstormLocalePatcher.PatchLocale(false);
            // Undoing must restore the file line for line.
            Assert.Equal(original, File.ReadAllLines(ucs, Encoding.Unicode));
        }
    }
}
