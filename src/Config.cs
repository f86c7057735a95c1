using System;
using System.IO;

namespace LantaDor
{
    public static class Config
    {
        /// <summary>The client's data folder (options.txt, GarnoTec.log); ends in a separator.</summary>
        public static readonly string garnoTecFolder = Folder(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "GarnoTec");

        /// <summary>Where the former client was installed; ends in a separator.</summary>
        public static readonly string dowOnlineFolder = Folder(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "DowOnline");

        /// <summary>The game copy that runs with patch 1.2; ends in a separator.</summary>
        public static readonly string patch12Folder = Folder(garnoTecFolder, "Patch12");

        /// <summary>The game's own settings file, relative to the game folder.</summary>
        public const string localFile = @"\Local.ini";

        private static string Folder(string parent, string name) => Path.Combine(parent, name) + Path.DirectorySeparatorChar;
    }

    public static class Enums
    {
        /// <summary>How game traffic is taken from the game.</summary>
        public enum SniffingType
        {
            None,
            RawSockets
        }
    }
}
