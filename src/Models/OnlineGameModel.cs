/*
 * Presents a game in progress as a comma-separated player list and an elapsed-time string, both
 * computed on each read.
 */
using Communication.OnlineState;
using System;

namespace LantaDor.Models
{
    public class OnlineGameModel
    {
        private GameInProgress onlineGame;

        public string Players
        {
            get
            {
                string players = "";
                foreach (Player player in onlineGame.players)
                {
                    // Joins names with ", ": A then B gives "A, B", and no players gives an empty
                    // string.
                    if (players == "")
                        players += player.name;
                    else
                        players += ", " + player.name;
                }

                return players;
            }
        }
        public string GameTime
        {
            get
            {
                if (onlineGame.gameTime == 0)
                    return ResourceService.GetString("Loading");

                // gameTime is divided by 8 to get seconds, so 960 gives 120, shown as 00:02:00;
                // zero shows the loading text instead.
                return TimeSpan.FromSeconds(onlineGame.gameTime / 8).ToString();
            }
        }

        public OnlineGameModel(GameInProgress onlineGame)
        {
            this.onlineGame = onlineGame;
        }
    }
}
