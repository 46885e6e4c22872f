/*
 * Checks Module1's inference routines against closed-form values: the Gaussian log-likelihood of
 * settlement residuals, the failure probability from prob_fun against a direct count, and
 * COV_lower for independent and frozen chains. Inputs and outputs pass through Module1's static
 * fields (dat1–dat4, mea_sett, pdf, g), so each step sets them before calling.
 */
using System;
using System.IO;
using System.Linq;
using Xunit;

namespace BUS.Tests
{
    public class InferenceTests
    {
        private static readonly double[] TrueValues =
        {
            0.05, 0.06, 0.06, 0.07, 0.06, 0.05, 0.05, 0.05, 0.05,
            0.001, 0.0008, 0.0008, 0.0006, 0.0008, 0.001, 0.001, 0.001, 0.001,
            10, 0.04, 1.0,
        };

        [Fact]
        public void LikelihoodIsGaussianInTheSettlementResiduals()
        {
            string folder = Path.Combine(AppContext.BaseDirectory, "example");
            Module1.dat1 = Example.Load(folder, "dat1.txt");
            Module1.dat2 = Example.Load(folder, "dat2.txt");
            Module1.dat3 = Example.Load(folder, "dat3.txt");
            Module1.dat4 = Example.Load(folder, "dat4.txt");
            double[] predicted = null, pressure = null;
            Module1.simplified_b(Module1.dat1, Module1.dat2, Module1.dat3, Module1.dat4, ref predicted, ref pressure);
            Module1.mea_sett = predicted;
            double[,] truth = new double[1, TrueValues.Length];
            for (int j = 0; j < TrueValues.Length; j++)
                truth[0, j] = TrueValues[j];

            // dat2.txt holds the layers that the true values map to, so the fit is perfect.
            int n = predicted.Length;
            // With zero residuals only the normalising term of a Gaussian with standard deviation
            // 0.02 remains.
            double perfect = -(n / 2d) * Math.Log(2 * Math.PI) - n * Math.Log(0.02);
            Module1.likelihood(truth);
            Assert.Equal(perfect, Module1.pdf[0], 6);

            // Cloning keeps predicted intact while one measurement shifts; index 100 needs n above
            // 100.
            Module1.mea_sett = (double[])predicted.Clone();
            Module1.mea_sett[100] += 0.01;
            Module1.likelihood(truth);
            // A residual of 0.01 is half a standard deviation, so the log-likelihood drops by 0.5
            // · 0.5² = 0.125.
            Assert.Equal(perfect - 0.5 * Math.Pow(0.01 / 0.02, 2), Module1.pdf[0], 6);
        }

        [Fact]
        public void ProbFunAgreesWithADirectCount()
        {
            // Example.Run(50) is called before varLen is read for the matrix width.
            Example.Run(50);
            const double limit = 400;
            double[,] u = Module1.GenerateRandomMatrix(new MersenneTwister(1), 2000, Module1.varLen + 1);
            double direct = Module1.Pfun_inner(u, limit).Count(g => g > 0) / (double)u.GetLength(0);
            // This is the share of the 2000 rows with g > 0, so the range means 10 to 40 rows.
            Assert.InRange(direct, 0.005, 0.02);

            // Subset simulation over two or three levels; seeds from outside a level give ~1e-4.
            // It is not seeded: over 100 runs it gave 0.54 to 2.7 times the direct count.
            Assert.InRange(Module1.prob_fun(limit), direct / 5, direct * 5);

            // Pfun_failure scores each row by its own log-likelihood and its auxiliary last column.
            double[,] rows = Module1.GenerateRandomMatrix(new MersenneTwister(2), 3, Module1.varLen + 1);
            Module1.Pfun_failure(limit, rows);
            // NormSDist is the standard normal CDF, so g is pdf minus ln Φ of the last column,
            // minus the limit.
            Assert.All(Enumerable.Range(0, 3), i => Assert.Equal(
                Module1.pdf[i] - Math.Log(MathNet.Numerics.ExcelFunctions.NormSDist(rows[i, Module1.varLen])) - limit, Module1.g[i], 9));
        }

        [Fact]
        public void CovLowerInflatesForCorrelatedChainsOnly()
        {
            double gamma = -1, cov = -1;
            double[] independent = new double[1000];
            var random = new Random(5);
            for (int i = 0; i < independent.Length; i++)
                independent[i] = random.NextDouble();

            // With first argument 1, γ is 0, so cov = √((1 − p)/(p·N)) with p = 0.1 and N = 1000.
            Module1.COV_lower(1, 1000, 0.1, independent, 0.1, ref gamma, ref cov);
            Assert.Equal(0d, gamma);
            Assert.Equal(Math.Sqrt(0.9 / 100), cov, 12);

            Module1.COV_lower(2, 1000, 0.1, independent, 0.1, ref gamma, ref cov);
            Assert.InRange(gamma, -0.5, 0.5);
            // This is the same formula scaled by 1 + γ; for independent uniform draws γ stays near
            // zero.
            Assert.Equal(Math.Sqrt(0.9 * (1 + gamma) / 100), cov, 12);

            // 100 chains of 10 that never move: correlation 1 at every lag, γ = 2·Σ(1 − 0.1·i) = 9.
            double[] frozen = new double[1000];
            // The integer division i / 10 makes each block of ten entries equal.
            for (int i = 0; i < frozen.Length; i++)
                frozen[i] = i / 10;
            Module1.COV_lower(2, 1000, 0.1, frozen, 0.1, ref gamma, ref cov);
            Assert.Equal(9d, gamma, 9);
        }
    }
}
