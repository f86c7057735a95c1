/*
 * Immutable description of a mod file: its file name, display name and whether it is playable;
 * vanillaSoulstorm is one shared playable instance created at type load.
 */
namespace LantaDor.Models
{
    public class ModFileModel
    {
        public static readonly ModFileModel vanillaSoulstorm = new ModFileModel("dxp2", "Dawn of War - Soulstorm", true);

        public string FileName { get; }
        public string UIName { get; }
        public bool Playable { get; }

        public ModFileModel(string fileName, string uiName, bool playable)
        {
            FileName = fileName;
            UIName = uiName;
            Playable = playable;
        }
    }
}
