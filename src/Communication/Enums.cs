namespace Communication.Enums
{
    public enum FolderType
    {
        /// <summary>A folder of the game itself: only the mod's own files in it are touched.</summary>
        GAME_FOLDER,
        /// <summary>A folder that belongs to the mod: extra files in it are deleted, and it is removed on uninstall.</summary>
        INSTALLABLE_MOD,
    }

    public enum ModType
    {
        Map,
        Mod,
        Patch,
    }
}
