/*
 * Caches Process.GetProcessesByName results per process name, so frequent callers query the system
 * at most once per interval they pass. Cache entries are created on first use and shared by all
 * callers of the single instance.
 */
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;

namespace LantaDor
{
    internal class ProcessNameCacheModel
    {
        public Process[] ResultCache { get; set; }
        public long LastQueryTime { get; set; }
        public object Locker { get; set; }
    }

    /// <summary>
    /// Get .NET Process objects through cache to reduce the number of queries
    /// </summary>
    public class ProcessQueryCacheService
    {
        public static readonly ProcessQueryCacheService Instance = new ProcessQueryCacheService();

        private readonly ConcurrentDictionary<string, ProcessNameCacheModel> _cache = new ConcurrentDictionary<string, ProcessNameCacheModel>();

        private ProcessQueryCacheService()
        {

        }

        public IEnumerable<Process> GetProcesses(string name, int maxQueryIntervalMs)
        {
            // The far-past start time makes the first call for any name query the system.
            ProcessNameCacheModel cache = _cache.GetOrAdd(name, _ => new ProcessNameCacheModel { Locker = new object(), LastQueryTime = -999999999L });

            long currentTime = Program.Timer.ElapsedMilliseconds;

            // Within the interval the cached array is returned as it is, exited processes
            // included. For example, with an interval of 1000, a last query at 5000 and a current
            // time of 5800, 800 <= 1000 is a cache hit.
            if (currentTime - cache.LastQueryTime <= maxQueryIntervalMs)
            {
                foreach (Process p in cache.ResultCache)
                    yield return p;
            }
            else
            {
                // Still-running old processes are yielded first. New ones from the refresh are
                // yielded afterwards, skipping Ids already seen, so none appears twice.
                IEnumerable<Process> cachedProcesses = cache.ResultCache ?? Enumerable.Empty<Process>();

                foreach (Process p in cachedProcesses)
                {
                    if (!p.HasExited)
                        yield return p;
                }

                // The recheck lets only one concurrent caller requery. The lock stays held while
                // the caller handles each yielded process.
                lock (cache.Locker)
                {
                    if (currentTime - cache.LastQueryTime > maxQueryIntervalMs)
                    {
                        cache.ResultCache = Process.GetProcessesByName(name);
                        cache.LastQueryTime = currentTime;
                    }
                    foreach (Process proc in cache.ResultCache)
                    {
                        if (cachedProcesses.All((p => p.Id != proc.Id)))
                            yield return proc;
                    }
                }
            }
        }
    }
}
