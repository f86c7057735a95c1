/*
 * Holds the last installed maps update time, zero until one is recorded.
 */
namespace LantaDor.Models
{
    public class GameInstallationOptions
    {
        public long LastInstalledMapsUpdateTime { get; set; } = 0;
    }
}
