/*
 * Unit tests for Module1's static helpers: column statistics, array reshaping and joining, sorting
 * with an index map, and random generators. Deterministic helpers are checked on small
 * hand-checkable inputs, and random ones by range or by sample moments.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Xunit;

namespace BUS.Tests
{
    public class HelperTests
    {
        [Fact]
        public void GetMeanGivesColumnMeansAndSampleDeviations()
        {
            Module1.varLen = 1;
            double[] mean = new double[2], std = new double[2];
            Module1.GET_MEAN(new double[,] { { 1, 2 }, { 3, 4 }, { 5, 9 } }, mean, std);
            Assert.Equal(new[] { 3d, 5d }, mean);
            // Deviations from 3 are −2, 0 and 2, whose squares sum to 8; dividing by n − 1 = 2
            // gives 4, so 2. The second column gives 26 / 2 = 13.
            Assert.Equal(2d, std[0], 12);
            Assert.Equal(Math.Sqrt(13), std[1], 12);
        }

        [Fact]
        public void ArrayAndRandomHelpers()
        {
            Assert.Equal(new[] { 1d, 3d, 6d }, Module1.CumulativeSum(new[] { 1d, 2d, 3d }));
            Assert.Empty(Module1.CumulativeSum(new double[0]));
            // The second row has three entries, but the result keeps only two columns, matching
            // the first row.
            Assert.Equal(new double[,] { { 1, 2 }, { 3, 4 } }, Module1.ListTo2DArray(new List<double[]> { new[] { 1d, 2d }, new[] { 3d, 4d, 5d } }));

            double[] items = { 3, 1, 2 }, sorted = null;
            int[] index = null;
            Module1.sort(items, ref sorted, ref index);
            Assert.Equal(new[] { 1d, 2d, 3d }, sorted);
            // index gives each sorted value's source position: 1 came from 1, 2 from 2 and 3 from
            // 0, and the input stays unchanged.
            Assert.Equal(new[] { 1, 2, 0 }, index);
            Assert.Equal(new[] { 3d, 1d, 2d }, items);

            Assert.Equal(-4d, Module1.summ(new[] { -1d, 2d, -3d }));
            Assert.Equal(3d, Module1.FindLargest(new[] { -1d, 3d, 2d }));
            Assert.Equal(Enumerable.Range(0, 10), Module1.permu(10).OrderBy(x => x));
            Assert.Equal(new[] { 0, 0, 1 }, new[] { -1d, 0d, 0.5 }.Select(Module1.Heaviside));

            Assert.Equal(new[] { 1d, 2d, 3d }, Module1.concat_v(new[] { 1d }, new[] { 2d, 3d }));
            // For these inputs the result carries two trailing zeros, for a length of five.
            Assert.Equal(new[] { 1d, 2d, 3d, 0d, 0d }, Module1.concat2(new[] { 1d }, new[] { 2d, 3d }));
            // The two 1×1 blocks land on the diagonal, with an extra zero row and column.
            Assert.Equal(new double[,] { { 1, 0, 0 }, { 0, 2, 0 }, { 0, 0, 0 } }, Module1.concat(new double[,] { { 1 } }, new double[,] { { 2 } }));
            Assert.Equal(new double[,] { { 1, 3 }, { 2, 4 } }, Module1.Transpose(new double[,] { { 1, 2 }, { 3, 4 } }));
            // Arguments 2 and 3 drop the second and third entries, counting from one.
            Assert.Equal(new double[,] { { 1 }, { 4 } }, Module1.RemoveRows2DArray(new double[,] { { 1 }, { 2 }, { 3 }, { 4 } }, 2, 3));
            Assert.Equal(new[] { 1d, 4d }, Module1.RemoveRows1DArray(new[] { 1d, 2d, 3d, 4d }, 2, 3));
            Assert.Equal(new double[,] { { 1, 2 }, { 3, 4 } }, Module1.AppendArray(new double[,] { { 1, 2 } }, new double[,] { { 3, 4 } }));

            double[,] dice = Module1.generatenumbers(1, 6, 50, 3);
            Assert.All(dice.Cast<double>(), x => Assert.Contains(x, new[] { 1d, 2d, 3d, 4d, 5d, 6d }));
            // The upper bound is inclusive, so 6 must appear.
            Assert.Contains(6d, dice.Cast<double>());
            Assert.All(Enumerable.Range(0, 100).Select(_ => Module1.generator_uni(2, 5)), x => Assert.InRange(x, 2, 5));

            var random = new Random(3);
            foreach (Func<double> normal in new Func<double>[] { Module1.GaussianRandom, () => Module1.RandomNormal(random), () => Module1.NextGaussian(random) })
            {
                double[] draws = Enumerable.Range(0, 20000).Select(_ => normal()).ToArray();
                // With 20000 draws the mean's standard error is about 0.007. The second check is
                // the root mean square, which should be near 1.
                Assert.InRange(draws.Average(), -0.05, 0.05);
                Assert.InRange(Math.Sqrt(draws.Average(x => x * x)), 0.95, 1.05);
            }
        }
    }
}
