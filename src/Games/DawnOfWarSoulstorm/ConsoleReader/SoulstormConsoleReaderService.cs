/*
 * Follows the game's warnings log like a tail and turns known lines into events for subscribed
 * observers. The single Instance starts the polling loop on a thread-pool task when it is created.
 * Once a second the loop reads only text appended since its last read and hands each matched event
 * to a snapshot of the observers. Subscribe and UnSubscribe share the list under a lock.
 */
using Serilog;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;

namespace LantaDor.Games.DawnOfWarSoulstorm.ConsoleReader
{
	public class SoulstormConsoleReaderService
	{
		public static readonly SoulstormConsoleReaderService Instance = new SoulstormConsoleReaderService();

		/// <summary>
		/// Lines are matched by substring: the first entry found whose key the line contains
		/// decides the event, and a line matching no key is skipped.
		/// </summary>
		private readonly Dictionary<string, ConsoleReaderEvent> _consoleReaderEvents = new Dictionary<string, ConsoleReaderEvent>
		{
			{
				"accepting the connection with",
				ConsoleReaderEvent.PlayerJoined
			},
			{
				"Lobby -- Welcoming remote player",
				ConsoleReaderEvent.PlayerJoined
			},
			{
				"lost connection to",
				ConsoleReaderEvent.PlayerLeft
			},
			{
				"Lobby -- Remote player disconnected",
				ConsoleReaderEvent.PlayerLeft
			},
			{
				"APP -- Game Start",
				ConsoleReaderEvent.GameStartLoading
			},
			{
				"GAME -- Starting mission",
				ConsoleReaderEvent.GameStarted
			}
		};

		private readonly List<ConsoleReaderObserver> _observers = new List<ConsoleReaderObserver>();

		private SoulstormConsoleReaderService()
		{
			Task.Run(ReadGameConsole);
		}

		private async Task ReadGameConsole()
		{
			try
			{
				// If no log path is found, the loop ends here and no events are ever raised.
				string warningsLog = GameSearcher.GetWarningsLog(10000);
				if (string.IsNullOrWhiteSpace(warningsLog))
				{
					return;
				}
				// FileShare.ReadWrite lets the file be read while the game keeps writing to it.
				using (StreamReader sr = new StreamReader(new FileInfo(warningsLog).Open(FileMode.Open, FileAccess.Read, FileShare.ReadWrite)))
				{
					// Starting at the current length skips everything logged before the reader
					// began.
					long startPosition = sr.BaseStream.Length;
					while (true)
					{
						await Task.Delay(1000);
						// While nobody listens the position isn't advanced, so lines written in
						// the meantime are delivered once an observer subscribes.
						if (_observers.Count == 0)
						{
							continue;
						}
						// A file shorter than the saved position was truncated or rewritten, so
						// reading starts over from 0.
						if (sr.BaseStream.Length < startPosition)
						{
							startPosition = 0L;
						}
						if (sr.BaseStream.Length == startPosition)
						{
							continue;
						}
						sr.BaseStream.Seek(startPosition, SeekOrigin.Begin);
						string line;
						while ((line = await sr.ReadLineAsync()) != null)
						{
							KeyValuePair<string, ConsoleReaderEvent> keyValuePair = _consoleReaderEvents.FirstOrDefault((KeyValuePair<string, ConsoleReaderEvent> x) => line.Contains(x.Key));
							if (keyValuePair.Key != null)
							{
								// Observers are called on a thread-pool thread, not the UI thread, from a
								// copy taken under the lock that Subscribe and UnSubscribe hold.
								ConsoleReaderObserver[] observers;
								lock (_observers)
								{
									observers = _observers.ToArray();
								}
								foreach (ConsoleReaderObserver observer in observers)
								{
									observer.Update(keyValuePair.Value);
								}
							}
						}
						// After reading to the end, the stream position becomes the start for the
						// next poll.
						startPosition = sr.BaseStream.Position;
					}
				}
			}
			catch (Exception e)
			{
				// Any exception ends the loop for good; it is only logged.
				Log.Error(e, "Error occured while reading soulstorm console");
			}
		}

		public void Subscribe(ConsoleReaderObserver observer)
		{
			lock (_observers)
			{
				// Subscribing the same observer twice has no effect.
				if (!_observers.Contains(observer))
				{
					_observers.Add(observer);
				}
			}
		}

		public void UnSubscribe(ConsoleReaderObserver observer)
		{
			lock (_observers)
			{
				// Removing an observer that isn't in the list does nothing.
				if (_observers.Contains(observer))
				{
					_observers.Remove(observer);
				}
			}
		}
	}
}
