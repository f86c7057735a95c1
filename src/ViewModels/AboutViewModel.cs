/*
 * Read-only texts to bind: a fixed name, the program version as 2.9.0, and localized instructions.
 */
namespace LantaDor.ViewModels
{
    public class AboutViewModel
    {
        public string Name => "GarnoTec";

        public string Version => LantaDor.Version.StructuredVersion.ToString();
    }

    public class InstructionViewModel
    {
        public string Text => ResourceService.GetString("InstructionText");
    }
}
