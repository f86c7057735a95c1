using System.Threading.Tasks;

namespace LantaDor.Games
{
    public interface ILobbyInfoUpdater<T>
    {
        T LatestLobbyInfo { get; }
        /// <summary>Completes with the next lobby state the server sends.</summary>
        Task<T> GetNewLobbyInfoAsync();
    }
}
