/*
 * Feeds readings and plain floats into Statistics and checks the totals, extremes, averages and
 * the Iron/Non-Iron split. Millimetre values are converted to micrometres before anything is
 * summed.
 */
using System.Collections.Generic;
using df5000Analyze;
using DF_5000Meter;
using Xunit;

namespace Tests
{
    public class StatisticsTests
    {
        private static MeterReading Reading(string value, string unit, string mode)
        {
            return new MeterReading { dataStr = value, Unit = unit, MeasurementMode = mode };
        }

        [Fact]
        public void ReadingsAreSummedInMicrometresWithoutNullsAndDashes()
        {
            List<MeterReading> readings = new List<MeterReading>
            {
                Reading("30.0", "um", "Iron"), Reading("1.21", "mm", "Iron"), null, Reading("----", "mm", "Non-Iron"), Reading("203", "um", "Non-Iron"),
            };
            // 1.21 mm becomes 1210 µm, so the sum is 30 + 1210 + 203 = 1443. AllCount still counts
            // the null and the "----" entries.
            StatisticsObj stats = new Statistics().inputarrdata(readings);
            Assert.Equal(5, stats.AllCount);
            Assert.Equal(1443, stats.AllSum, 6);
            // Indexes are 1-based: 1210 is the second entry and 30 the first.
            Assert.Equal(new[] { 1210.0, 2, 30.0, 1 }, new[] { stats.AllMaxNum, stats.AllMaxNumIndex, stats.AllMinNum, stats.AllMinNumIndex });
            // The average is over the three readings summed, not the five entries.
            Assert.Equal(481, stats.AllAvg);
            // The Iron average is (30 + 1210) / 2 = 620. The dashed Non-Iron entry is left out,
            // which leaves only 203 on that side.
            Assert.Equal(new[] { 2.0, 620, 1210, 30 }, new[] { stats.IronCount, stats.IronAvg, stats.IronMaxNum, stats.IronMinNum });
            Assert.Equal(new[] { 1.0, 203, 203, 203 }, new[] { stats.NoIronCount, stats.NoIronAvg, stats.NoIronMaxNum, stats.NoIronMinNum });
        }

        [Fact]
        public void FloatValuesKeepNoFerrousSplit()
        {
            // Max 3.5 is at index 2 and min 1.5 at index 1. The average 7 / 3 is rounded to 2.33.
            StatisticsObj stats = new Statistics().inputarrdata(new List<float> { 1.5f, 3.5f, 2.0f });
            Assert.Equal(new[] { 3, 3.5, 2, 1.5, 1, 2.33 }, new[] { stats.AllCount, stats.AllMaxNum, stats.AllMaxNumIndex, stats.AllMinNum, stats.AllMinNumIndex, stats.AllAvg });
            // Plain floats carry no mode, so neither the Iron nor the Non-Iron count grows.
            Assert.Equal(0, stats.IronCount + stats.NoIronCount);
        }
    }
}
