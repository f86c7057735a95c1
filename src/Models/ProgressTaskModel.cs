/*
 * Mutable IProgressTask holding a progress value, an operation text, a name and a done flag.
 */
using Communication;
using System;

namespace LantaDor.Models
{
    public class ProgressTaskModel : IProgressTask
    {
        public float Progress { get; set; }

        public string Operation { get; set; }

        public string Name { get; set; }

        public bool Done { get; set; }

        /// <summary>
        /// Leaves Progress at 0, both strings null and Done false until they are set.
        /// </summary>
        public ProgressTaskModel() {}
        public ProgressTaskModel(float progress, string operation, string name, bool done = false)
        {
            Progress = progress;
            Operation = operation;
            Name = name;
            Done = done;
        }
    }
}
