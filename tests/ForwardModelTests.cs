using System;
using System.IO;
using System.Linq;
using Xunit;

namespace BUS.Tests
{
    public class ForwardModelTests
    {
        private static string ExampleFolder => Path.Combine(AppContext.BaseDirectory, "example");

        private static double[] Settlements(double[,] dat4, out double[] pressure, double[,] dat2 = null)
        {
            double[] settlement = null;
            pressure = null;
            Module1.simplified_b(Example.Load(ExampleFolder, "dat1.txt"), dat2 ?? Example.Load(ExampleFolder, "dat2.txt"),
                Example.Load(ExampleFolder, "dat3.txt"), dat4, ref settlement, ref pressure);
            Assert.Equal(3 * 39 * 2, pressure.Length);
            return settlement;
        }

        [Fact]
        public void SimplifiedBGivesGrowingStagedSettlement()
        {
            double[] settlement = Settlements(Example.Load(ExampleFolder, "dat4.txt"), out double[] pressure);

            int series = 39 * 2;
            Assert.Equal(4 * series, settlement.Length);
            for (int row = 0; row < series; row++)
            {
                if (row % 39 != 0)
                    Assert.True(settlement[row] >= settlement[row - 1] - 1e-9);
                for (int part = 1; part <= 3; part++)
                    Assert.True(settlement[row] >= settlement[row + part * series] - 1e-9);
            }
            Assert.InRange(settlement[38], 0.5, 1.2);
            Assert.True(settlement[series - 1] > settlement[38] + 0.3);
            Assert.True(settlement[series + 38] > settlement[3 * series + 38]);

            // The same layers split into two segments, layers 0 to 3 (0 to 5 m) and 4 to 8, as Main
            // reads them; 4.5 m lies in segment 0's last layer. The drained boundary at 5 m speeds
            // up consolidation: the pore pressure at 4.5 m drops well below the single case's, the
            // 10 m series stays close to it, and the settlement never falls behind.
            Example.Run(50, folder => File.WriteAllText(Path.Combine(folder, "dat4.txt"),
                "3 0 0 0\n2.0 4.5 10.0 0\n3 0 0 0\n0 3 6 0\n1 0 0 0\n0 3 4 8\n"));
            double[] split = Settlements(Module1.dat4, out double[] splitPressure);
            Assert.All(Enumerable.Range(0, settlement.Length), i => Assert.True(split[i] - settlement[i] > -0.002));
            Assert.All(Enumerable.Range(series, series), i => Assert.True(splitPressure[i] - pressure[i] < 1d));
            Assert.True(Enumerable.Range(series, series).Min(i => splitPressure[i] - pressure[i]) < -5d);
            Assert.All(Enumerable.Range(2 * series, series), i => Assert.InRange(splitPressure[i] - pressure[i], -1d, 1d));
            Assert.True(splitPressure.Skip(2 * series).Max() > 5d);

            // Layer 0 without creep (Calpha 0) adds none once half the time passes its reference
            // time: every settlement stays finite, and the last one ends below the example's.
            double[,] noCreepDat2 = Example.Load(ExampleFolder, "dat2.txt");
            noCreepDat2[0, 4] = 0;
            double[] noCreep = Settlements(Example.Load(ExampleFolder, "dat4.txt"), out _, noCreepDat2);
            Assert.All(noCreep, value => Assert.True(double.IsFinite(value)));
            Assert.True(noCreep[series - 1] < settlement[series - 1]);

            // Three loads on the first two layers: more stages than layers, each load adding to
            // the last.
            double[,] dat1 = Example.Load(ExampleFolder, "dat1.txt");
            dat1[0, 0] = 2;
            double[] threeStages = null, threeStagePressure = null;
            Module1.simplified_b(dat1, Example.Load(ExampleFolder, "dat2.txt"),
                Rows("3 0 0 0 0 0 0\n40 10 100 40 0 0 0\n80 10 150 40 100 0 0\n120 10 150 40 200 0 0\n10 1 9.81 0 0 0 0\n1.0 0.05 3 3 1 0 0\n1.0 0.05 3 3 1 0 1"),
                Rows("3 0 0\n0.5 1.0 2.0\n3 0 0\n0 1 2\n0 0 0"), ref threeStages, ref threeStagePressure);
            Assert.Equal(3 * 39 * 3, threeStagePressure.Length);
            Assert.All(threeStages, value => Assert.True(double.IsFinite(value)));
            Assert.True(threeStages[38] < threeStages[77] && threeStages[77] < threeStages[116]);
        }

        private static double[,] Rows(string text)
        {
            return Module1.ListTo2DArray(text.Split('\n').Select(line => line.Split(' ').Select(double.Parse).ToArray()).ToList());
        }

        [Fact]
        public void DrainFactorsFollowTheirSmearProfiles()
        {
            Assert.Equal(2.2539, Module1.MuI(20, 3, 5), 4);
            Assert.Equal(2.2539, Module1.MuI(20, 1.5, 2), 4);
            Assert.Equal(Module1.MuI(20, 3, 1), Module1.MuC(20, 3, 1), 9);
            double ideal = Module1.MuI(20, 3, 5), parabolic = Module1.muP(20, 3, 5);
            double linear = Module1.MuL(20, 3, 5), constant = Module1.MuC(20, 3, 5);
            Assert.True(ideal < parabolic && parabolic < linear && linear < constant);
            // Overlapping smear zones (s > n): k stays below kh over the whole cell, so the factor
            // lies between the line that just reaches kh at the edge and a constant smear zone.
            double overlapping = Module1.muLX(10, 15, 5);
            Assert.True(Module1.MuL(10, 10, 5) < overlapping && overlapping < Module1.MuC(10, 10, 5));
        }

        private static double[,] Speccon(double dTv, double dTh, int drn, double tc, double t, double z)
        {
            return Module1.SPECCON(dTv, dTh, drn, tc, 20, new[] { 1d }, new[] { 1d }, new[] { 1d }, new[] { 1d }, new[] { t }, new[] { z });
        }

        [Fact]
        public void SpecconMatchesClassicalSolutions()
        {
            // Terzaghi, one-way drainage, Tv = 0.2: U = 0.504 and u = 0.772 at the base. Columns
            // as simplified_b reads them: time, layer average, whole-depth average, depth.
            double[,] terzaghi = Speccon(1, 0, 1, 0, 0.2, 1);
            Assert.Equal(0.2, terzaghi[1, 0]);
            Assert.Equal(0.496, terzaghi[1, 1], 3);
            Assert.Equal(0.496, terzaghi[1, 2], 3);
            Assert.Equal(0.772, terzaghi[1, 3], 3);

            // Two-way drainage halves the drainage path: Tv = 0.05 over the whole depth is 0.2.
            double[,] twoWay = Speccon(1, 0, 2, 0, 0.05, 0.5);
            Assert.Equal(0.496, twoWay[1, 1], 3);
            Assert.Equal(0.772, twoWay[1, 3], 3);

            // Radial flow alone: the average falls as e^(−dTh·t), less the 20-term series' 1 %.
            Assert.InRange(Speccon(1e-9, 1, 1, 0, 1, 0.5)[1, 1] - Math.Exp(-1), -0.005, 0d);

            // A ramp load to Tv = 0.2: U = 1 − Σ 2(1 − e^(−M²Tc))/(M⁴Tc) = 0.336 at the end of the ramp.
            Assert.Equal(0.664, Speccon(1, 0, 1, 0.2, 0.2, 1)[1, 1], 3);

            // A layer of zero thickness reports u at its depth.
            double[,] layered = Module1.SPECCON(1, 0, 1, 0, 20, new[] { 0.5, 0, 0.5 }, new[] { 1d, 0, 1d },
                new[] { double.NaN, 0, 0 }, new[] { 1d, 0, 1d }, new[] { 0.2 }, new[] { 0.5 });
            Assert.Equal(layered[1, 5], layered[1, 2], 9);
            Assert.Equal(0.496, layered[1, 4], 3);
        }
    }
}
