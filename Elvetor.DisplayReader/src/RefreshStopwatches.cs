/*
 * Holds a fixed set of stopwatches, created at construction, that can be started, paused,
 * restarted and read all together or one at a time by index.
 */
using log4net;
using System;
using System.Collections.Generic;
using System.Diagnostics;

namespace Elvetor.DisplayReader
{
    class RefreshStopwatches
    {
        /// <summary>
        /// Reports only the first stopwatch, so it can disagree with the others after Start, Pause
        /// or Restart on a single index.
        /// </summary>
        public bool IsRunning { get => stopwatches[0].IsRunning; }

        List<Stopwatch> stopwatches = new List<Stopwatch>();


        /// <summary>
        /// At least one stopwatch is required, which keeps IsRunning's access to index 0 valid.
        /// </summary>
        public RefreshStopwatches(int count)
        {
            if (count < 1)
                throw new Exception("Refresh stopwatch count cannot be lower than 1");

            for (int i = 0; i < count; i++)
            {
                stopwatches.Add(new Stopwatch());
            }
        }

        void CheckIndex(int index)
        {
            // Valid indexes run from 0 to Count-1; with three stopwatches, index 3 or -1 throws.
            if (index> (stopwatches.Count-1) || index < 0)
                throw new Exception($"Invalid index for stopwatch list [Index:{index}][Count:{stopwatches.Count}]");
        }


        public TimeSpan GetElapsed(int index)
        {
            CheckIndex(index);

            return stopwatches[index].Elapsed;
        }

        public void StartAll()
        {
            foreach (var stopwatch in stopwatches)
                stopwatch.Start();
        }

        /// <summary>
        /// Stop keeps the elapsed time, so StartAll resumes each stopwatch from where it was
        /// paused.
        /// </summary>
        public void PauseAll()
        {
            foreach (var stopwatch in stopwatches)
                stopwatch.Stop();
        }

        public void Start(int index)
        {
            CheckIndex(index);

            stopwatches[index].Start();
        }

        public void Pause(int index)
        {
            CheckIndex(index);

            stopwatches[index].Stop();
        }

        public void Restart(int index)
        {
            CheckIndex(index);

            // Restart resets the elapsed time to zero and starts counting again.
            stopwatches[index].Restart();
        }
    }
}
