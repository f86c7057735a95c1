/*
 * Presents an open game by its name and map, and treats two models as equal when both strings
 * match, whatever OpenGame objects they wrap.
 */
using Communication.OnlineState;
using System;
using System.Collections.Generic;

namespace LantaDor.Models
{
    public class OpenGameModel : IEquatable<OpenGameModel>
    {
        private OpenGame openGame;

        public string Name => openGame.gameName;
        public string Map => openGame.map;

        public OpenGameModel(OpenGame openGame)
        {
            this.openGame = openGame;
        }

        public override bool Equals(object obj)
        {
            return Equals(obj as OpenGameModel);
        }

        public bool Equals(OpenGameModel other)
        {
            return other != null &&
                   Name == other.Name &&
                   Map == other.Map;
        }

        public static bool operator ==(OpenGameModel left, OpenGameModel right)
        {
            // With the default comparer, two nulls are equal and one null is not; otherwise
            // Equals(OpenGameModel) compares name and map.
            return EqualityComparer<OpenGameModel>.Default.Equals(left, right);
        }

        public static bool operator !=(OpenGameModel left, OpenGameModel right)
        {
            return !(left == right);
        }
    }
}
