namespace Communication
{
    /// <summary>
    /// A step whose progress a progress window shows. Progress runs from 0 to 1.
    /// </summary>
    public interface IProgressTask
    {
        float Progress { get; }
        string Operation { get; }
        string Name { get; }
        bool Done { get; }
    }
}
