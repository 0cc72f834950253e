/*
 * Treats a sequence of Sample values as a step signal, where each Value holds from its Time until
 * the next sample. Several helpers assume ascending time order.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using ObnoTec.Models;

namespace ObnoTec
{
    public static class SampleExtensions
    {
        /// <summary>
        /// Weights each value by the gap to the next sample and the last value by the gap to time,
        /// then divides by time. For example, samples (0,2) and (1,4) with time 4 give (2*1 +
        /// 4*3)/4 = 3.5. A time of 0 yields a non-finite double.
        /// </summary>
        public static double GetAverageThreshold(this IEnumerable<Sample> samples, double time)
        {
            if (samples.Count() == 0) return 0;
            var averageThreshold = 0.0;
            var currentThreshold = -1.0;
            var lastTimestamp = 0.0;
            foreach (var sample in samples)
            {
                if (currentThreshold == -1)
                {
                    currentThreshold = sample.Value;
                    lastTimestamp = sample.Time;
                }
                else
                {
                    averageThreshold += currentThreshold * (sample.Time - lastTimestamp);
                    currentThreshold = sample.Value;
                    lastTimestamp = sample.Time;
                }
            }
            averageThreshold += currentThreshold * (time - lastTimestamp);
            return averageThreshold / time;
        }

        /// <summary>
        /// Returns the last value at or before time, but the first sample's value is kept even when
        /// its Time is later. For example, with samples at 1 and 3, time 0.5 returns the first
        /// value.
        /// </summary>
        public static double GetThresholdAt(this IEnumerable<Sample> samples, double time)
        {
            if (samples.Count() == 0) return 0;
            var currentThreshold = -1.0;
            foreach (var sample in samples)
            {
                if (currentThreshold == -1)
                    currentThreshold = sample.Value;
                else if (sample.Time > time)
                    break;
                else
                    currentThreshold = sample.Value;
            }
            return currentThreshold;
        }

        public static double GetMaxTime(this IEnumerable<Sample> samples)
        {
            if (samples == null || samples.Count() == 0) return 0;
            return samples.Last().Time;
        }

        public static double GetMaxValue(this IEnumerable<Sample> samples)
        {
            if (samples == null || samples.Count() == 0) return 0;
            return samples.Max(s => s.Value);
        }

        /// <summary>
        /// Appends only when the value differs from the last one, so repeated calls keep just the
        /// step changes.
        /// </summary>
        public static void AddStim(this ICollection<Sample> samples, double time, double value)
        {
            if (samples.Count == 0 || samples.Last().Value != value)                
                samples.Add(new Sample(time, value, SampleType.GeneratedSignal));
        }

        public static Sample[] Rescale(this IEnumerable<Sample> samples, double time, double value)
        {
            return samples.Select(s => new Sample(s.Time * time, s.Value * value, s.Type)).ToArray();
        }

        public static bool IsNullOrZero(this IEnumerable<Sample> samples)
        {
            // All is true for an empty sequence, so an empty sequence also counts as zero.
            return samples == null || samples.All(s => s.Value == 0.0);
        }
    }
}
