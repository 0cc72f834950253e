/*
 * Tests the Sample list extensions on one fixed series: averages and lookups, appending stimuli,
 * rescaling and the null-or-zero check.
 */
using ObnoTec.Models;
using System.Collections.Generic;
using Xunit;

namespace ObnoTec.Tests
{
    public class SampleExtensionsTests
    {
        /// <summary>
        /// Points at times 0, 1 and 3 with values 2, 4 and 1; each test builds a new list because
        /// AddStim changes it.
        /// </summary>
        private static List<Sample> Series() => new List<Sample>
        {
            new Sample(0, 2, SampleType.GeneratedSignal),
            new Sample(1, 4, SampleType.GeneratedSignal),
            new Sample(3, 1, SampleType.GeneratedSignal),
        };

        [Fact]
        public void FiguresOfASeries()
        {
            var samples = Series();

            // 2 for one second, 4 for two, 1 for one: 11 over 4 seconds.
            Assert.Equal(11.0 / 4, samples.GetAverageThreshold(4));
            Assert.Equal(4, samples.GetThresholdAt(2));
            // Time 0.5 lies between the first two points and expects the earlier value, 2.
            Assert.Equal(2, samples.GetThresholdAt(0.5));
            Assert.Equal(3, samples.GetMaxTime());
            Assert.Equal(4, samples.GetMaxValue());
            // An empty list expects an average of 0.
            Assert.Equal(0, new List<Sample>().GetAverageThreshold(4));
        }

        [Fact]
        public void AddStimSkipsRepeatedValue()
        {
            var samples = Series();

            // (4, 1) repeats the last value, 1, and is skipped; (5, 3) is then appended as the
            // fourth sample.
            samples.AddStim(4, 1);
            samples.AddStim(5, 3);

            Assert.Equal(4, samples.Count);
            Assert.Equal(5, samples[3].Time);
        }

        [Fact]
        public void RescaleAndIsNullOrZero()
        {
            // Times are expected to be multiplied by 2 and values by 10: time 3 becomes 6 and
            // value 4 becomes 40.
            var scaled = Series().Rescale(2, 10);

            Assert.Equal(6, scaled[2].Time);
            Assert.Equal(40, scaled[1].Value);
            Assert.False(scaled.IsNullOrZero());
            // A value factor of 0 makes every value zero, which counts as null-or-zero, as does a
            // null list.
            Assert.True(Series().Rescale(1, 0).IsNullOrZero());
            Assert.True(((List<Sample>)null).IsNullOrZero());
        }
    }
}
