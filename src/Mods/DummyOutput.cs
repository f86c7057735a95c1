/*
 * IOutput sink that collects every added value in a concurrent bag and only records that adding
 * was completed.
 */
using System.Collections.Concurrent;

namespace LantaDor.Mods;

class DummyOutput<T> : IOutput<T>
{
    public void Add(T value)
    {
        values.Add(value);
    }

    public void CompleteAdding()
    {
        Done = true;
    }

    public ConcurrentBag<T> values = new ConcurrentBag<T>();
    public bool Done { get; private set; }
}
