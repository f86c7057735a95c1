using System.Threading.Tasks;

namespace LantaDor.Mods
{
    /// <summary>
    /// Installs, removes and checks one mod in one folder.
    /// </summary>
    public interface IModInstaller
    {
        Task Install();
        Task Uninstall();
        /// <summary>True when every described file exists.</summary>
        Task<bool> VerifyFast();
        /// <summary>True when every described file exists with the described hash.</summary>
        Task<bool> VerifySlow();
        Task<int> VerifyFastCount();
        Task<int> VerifySlowCount();
    }
}
