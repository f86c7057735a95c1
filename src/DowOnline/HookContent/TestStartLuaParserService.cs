using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;

namespace DowOnline.HookContent.Games.DawnOfWarSoulstorm.Services
{
    /// <summary>
    /// Reads the game's testStats.lua: a GSGameStats table with one player_N table per player,
    /// holding its name (PName), team (PTeam), race (PRace) and final state (PFnlState, 5 for a
    /// player who won, 1 for one who lost).
    /// </summary>
    public class TestStartLuaParserService
    {
        private const int WonState = 5;

        private static readonly Regex s_playerStart = new Regex(@"^\s*player_\d+\s*=");
        private static readonly Regex s_field = new Regex(@"^\s*(\w+)\s*=\s*(.*?)\s*,?\s*$");

        public TestStatsModel ParseTestStatsLua(IEnumerable<string> lines)
        {
            var result = new TestStatsModel();
            TestStatsPlayer player = null;
            foreach (var line in lines)
            {
                if (s_playerStart.IsMatch(line))
                {
                    player = new TestStatsPlayer();
                    result.playersRaces.Add(player);
                    continue;
                }
                if (line.Trim().StartsWith("}"))
                {
                    player = null;
                    continue;
                }
                var field = s_field.Match(line);
                if (player == null || !field.Success)
                    continue;

                var value = field.Groups[2].Value.Trim('"');
                switch (field.Groups[1].Value)
                {
                    case "PName":
                        player.Nick = value;
                        break;
                    case "PRace":
                        player.Race = value;
                        break;
                    case "PTeam":
                        player.Team = int.Parse(value);
                        break;
                    case "PFnlState":
                        player.FinalState = int.Parse(value);
                        break;
                }
            }

            result.Winner = result.playersRaces.FirstOrDefault(p => p.FinalState == WonState)?.Team ?? -1;
            return result;
        }
    }

    public class TestStatsModel
    {
        public List<TestStatsPlayer> playersRaces = new List<TestStatsPlayer>();
        /// <summary>The team whose players won; -1 when nobody did.</summary>
        public int Winner;
    }

    public class TestStatsPlayer
    {
        public string Nick;
        public int Team;
        public string Race;
        /// <summary>-1 until the file gives it.</summary>
        public int FinalState = -1;
    }
}
