/*
 * Adapts a ModDescription for display. Name, description, authors and site read through to it on
 * each access, and the sizes are formatted as text by BytesLengthToString. The two button captions
 * and whether uninstall is active are fixed when the model is built.
 */
using Communication;

namespace LantaDor.Models
{
    public class ModModel
    {
        public ModDescription ModDescription { get; }
        public string InstallButtonName { get; }
        public string UninstallButtonName { get; }
        public bool UninstallActive { get; }

        public string Name => ModDescription.ModName;
        public string Desc => ModDescription.Description;
        public string Authors => ModDescription.Authors;
        public string Site => ModDescription.WebPage;
        public string PackedSize => ModDescription.PackedSize.BytesLengthToString();
        public string UnpackedSize => ModDescription.UnpackedSize.BytesLengthToString();

        public ModModel(ModDescription modDescription, string installButtonName, string uninstallButtonName, bool uninstallActive)
        {
            ModDescription = modDescription;
            InstallButtonName = installButtonName;
            UninstallButtonName = uninstallButtonName;
            UninstallActive = uninstallActive;
        }
    }
}
