/*
 * Base for listeners of game console events; ChangeState adds this observer to the given reader
 * service or removes it, and the service calls Update for each matched event.
 */
namespace LantaDor.Games.DawnOfWarSoulstorm.ConsoleReader
{
	public abstract class ConsoleReaderObserver
	{
		public abstract void Update(ConsoleReaderEvent consoleReaderEvent);

		public void ChangeState(SoulstormConsoleReaderService consoleReaderService, bool enable)
		{
			if (enable)
			{
				consoleReaderService.Subscribe(this);
			}
			else
			{
				consoleReaderService.UnSubscribe(this);
			}
		}
	}
}
