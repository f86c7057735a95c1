using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using Communication;
using Serilog;

namespace LantaDor.Mods
{
    /// <summary>
    /// One pipeline stage. Items arrive through Add, and each worker pulls them from inputData and
    /// passes results to output.
    /// </summary>
    internal abstract class PipelineProcessor<In, Out> : IProgressTask, IOutput<In>
    {
        protected int curCount;
        protected int totalCount;
        protected IOutput<Out> output;

        protected BlockingCollection<In> inputData = new BlockingCollection<In>();
        protected List<Task> tasks = new List<Task>();

        /// <summary>
        /// Before anything is counted, totalCount is 0 and this float division yields NaN.
        /// </summary>
        public float Progress => (float)curCount / totalCount;

        public bool Done { get; protected set; }

        public string Operation { get; protected set; } = "";

        public string Name { get; protected set; } = "";

        protected abstract void RunInternal();

        public Task Run(int threadsCount)
        {
            return Task.Factory.StartNew(() =>
            {
                try
                {
                    // Runs threadsCount workers in parallel. FinishRunST runs once, only after all
                    // of them return without error.
                    Parallel.For(0, threadsCount, _ => RunInternal());
                    FinishRunST();
                }
                catch (Exception e)
                {
                    Log.Error(e, "Error while processing pipeline");
                    throw;
                }
                finally
                {
                    // The output is completed even on failure, so the next stage's input stops
                    // accepting items and its consumers are released.
                    Done = true;
                    output?.CompleteAdding();
                }
            }, TaskCreationOptions.LongRunning);
        }

        public virtual void Add(In value)
        {
            // Uses Interlocked because Add may be called from several producer threads at once.
            Interlocked.Increment(ref totalCount);
            inputData.Add(value);
        }

        public void CompleteAdding()
        {
            inputData.CompleteAdding();
        }

        protected virtual void FinishRunST()
        {
        }
    }
}
