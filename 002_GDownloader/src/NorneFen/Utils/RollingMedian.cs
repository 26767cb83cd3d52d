/*
 * Keeps the latest window values in a FIFO queue, dropping the oldest on overflow, and sorts a
 * copy on each Median read; both members lock the queue.
 */
using System.Collections.Generic;
using System.Linq;

namespace NorneFen.Utils
{
    /// <summary>
    /// Median of the last window values added; 0 before the first value.
    /// </summary>
    public class RollingMedian
    {
        private readonly int window;
        private readonly Queue<double> values = new();

        public RollingMedian(int window)
        {
            this.window = window;
        }

        public void Add(double value)
        {
            lock (values)
            {
                values.Enqueue(value);
                if (values.Count > window)
                    values.Dequeue();
            }
        }

        public double Median
        {
            get
            {
                lock (values)
                {
                    if (values.Count == 0)
                        return 0;

                    var sorted = values.OrderBy(v => v).ToList();
                    int middle = sorted.Count / 2;
                    // With an even count the two middle values are averaged: 3, 1, 4, 2 sorts to
                    // 1, 2, 3, 4, giving (2 + 3) / 2 = 2.5.
                    return sorted.Count % 2 == 1 ? sorted[middle] : (sorted[middle - 1] + sorted[middle]) / 2;
                }
            }
        }
    }
}
