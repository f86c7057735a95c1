/*
 * Four event kinds: player joined, player left, loading, game started.
 */
namespace LantaDor.Games.DawnOfWarSoulstorm.ConsoleReader
{
	public enum ConsoleReaderEvent
	{
		PlayerJoined,
		PlayerLeft,
		GameStartLoading,
		GameStarted
	}
}
