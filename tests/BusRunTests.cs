using System;
using System.IO;
using System.Linq;
using Xunit;

namespace BUS.Tests
{
    public class BusRunTests
    {
        [Fact]
        public void MainWritesPosteriorSamplesFromTheFailureDomain()
        {
            string folder = Example.Run(200);

            double[][] rows = File.ReadAllLines(Path.Combine(folder, "XX10.res"))
                .Select(line => line.Split(' ', StringSplitOptions.RemoveEmptyEntries).Select(double.Parse).ToArray())
                .ToArray();
            Assert.Equal(200, rows.Length);
            Assert.All(rows, row => Assert.Equal(21, row.Length));
            // a, a2 and a3 are uniform between the bounds in bus.txt.
            Assert.All(rows, row => Assert.InRange(row[18], 5d, 15d));
            Assert.All(rows, row => Assert.InRange(row[19], 0.01, 0.07));
            Assert.All(rows, row => Assert.InRange(row[20], 0.6, 1.4));
            // The precon factor a3 behind the example's measurements is 1.0. The run is not seeded:
            // over 200 runs the mean of 200 samples lay at 0.94 ± 0.03, between 0.87 and 1.02.
            Assert.InRange(rows.Average(row => row[20]), 0.8, 1.1);
            Assert.True(File.Exists(Path.Combine(folder, "running time.txt")));

            Module1.likelihood(Module1.ListTo2DArray(rows.ToList()));
            // Every sample comes from the final level's failure domain, g = ln Φ(u) − L ≤ 0, so
            // its log-likelihood L is positive; prior draws and unmoved seeds reach about −800.
            Assert.All(Module1.pdf, logLikelihood => Assert.True(logLikelihood > 0d));
        }
    }
}
