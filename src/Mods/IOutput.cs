namespace LantaDor.Mods
{
    /// <summary>
    /// The next stage of a pipeline: takes items until CompleteAdding.
    /// </summary>
    interface IOutput<T>
    {
        void Add(T value);
        void CompleteAdding();
    }
}
