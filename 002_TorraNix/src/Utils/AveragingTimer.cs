using System.Collections.Generic;
using System.Diagnostics;

namespace TorraNix.Utils
{
    /// <summary>
    /// Times the gaps between calls to Sample, keeping the last given number of them.
    /// </summary>
    public class AveragingTimer
    {
        private readonly int samples;
        private readonly Queue<double> intervals = new Queue<double>();
        private readonly Stopwatch watch = new Stopwatch();

        public AveragingTimer(int samples)
        {
            this.samples = samples;
        }

        public void Sample()
        {
            if (watch.IsRunning)
            {
                intervals.Enqueue(watch.Elapsed.TotalMilliseconds);
                if (intervals.Count > samples)
                {
                    intervals.Dequeue();
                }
            }
            watch.Restart();
        }
    }
}
