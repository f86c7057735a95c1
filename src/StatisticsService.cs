/*
 * Every 20 seconds, a loop started by the constructor finds the newest test-stats Lua file. If it
 * is under five minutes old and newer than the last one sent, the loop parses it and uploads the
 * players, the winners and the replay file with the current authorization token.
 */
using System;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Threading.Tasks;
using Communication;
using DowOnline.Api.Server;
using DowOnline.HookContent.Games.DawnOfWarSoulstorm.Services;

namespace LantaDor
{
    public class StatisticsService
    {
        private readonly AuthorizationService _authorizationService;
        private readonly TestStartLuaParserService _testStartLuaParserService = new();
        
        /// <summary>
        /// Starts five minutes in the past, matching the freshness window, so at startup any fresh
        /// file counts as new.
        /// </summary>
        private DateTime _latestSubmitedDate = DateTime.Now.AddSeconds(-60*5);

        public StatisticsService(AuthorizationService authorizationService)
        {
            _authorizationService = authorizationService;
            Task.Run(StatisticsSenderLoop);
        }

        private async Task StatisticsSenderLoop()
        {
            while (true)
            {
                await Task.Delay(20000);
                try
                {
                    var lastestTestStatsLua = GameSearcher.GetLastestTestStatsLua();
                    // A file written 3 minutes ago and not yet sent passes. The same file is
                    // skipped on the next poll by the date check, and one written 6 minutes ago is
                    // skipped as stale.
                    if ((DateTime.Now - lastestTestStatsLua.OperationDate).TotalSeconds > 60*5 || lastestTestStatsLua.OperationDate <= _latestSubmitedDate)
                        continue;

                    // Recorded before reading and uploading, so a file that fails to parse or
                    // upload is not tried again; the empty catch sends every failure to the next
                    // poll.
                    _latestSubmitedDate = lastestTestStatsLua.OperationDate;
                    
                    string[] lines = File.ReadAllLines(lastestTestStatsLua.Path);
                    var gameData = _testStartLuaParserService.ParseTestStatsLua(lines);

                    var testStatsLuaSplit = lastestTestStatsLua.Path.Split('\\');
                    
                    // Drops the last three path segments and appends Playback\temp.rec; for
                    // A\B\C\D\E.lua this gives A\B\Playback\temp.rec.
                    var replayFullName = Path.Combine(string.Join("\\", testStatsLuaSplit.Take(testStatsLuaSplit.Length - 3)), "Playback", "temp.rec");
                    
                    await Server.SubmitStats(new PostStatsRequest
                    {
                        Players = gameData.playersRaces.Select(p => new PostStatsRequestPlayer
                        {
                            Name = p.Nick,
                            Won = p.Team == gameData.Winner 
                        }).ToArray(),
                        Replay = File.ReadAllBytes(replayFullName),
                        Token = _authorizationService.Token
                    });
                }
                catch
                { }
            }
        }
    }
}
