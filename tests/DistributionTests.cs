using System;
using System.IO;
using MathNet.Numerics;
using Xunit;

namespace BUS.Tests
{
    public class DistributionTests
    {
        // Mean and standard deviation of utoz(u) for a standard-normal u.
        private static (double mean, double sd) Moments(double mu, double sigma, double code)
        {
            Func<double, double> density = u => Math.Exp(-u * u / 2) / Math.Sqrt(2 * Math.PI);
            double mean = Integrate.GaussLegendre(u => Module1.utoz(u, mu, sigma, code) * density(u), -7, 7, 256);
            double square = Integrate.GaussLegendre(u => Math.Pow(Module1.utoz(u, mu, sigma, code), 2) * density(u), -7, 7, 256);
            return (mean, Math.Sqrt(square - mean * mean));
        }

        [Fact]
        public void UtozMapsEachDistributionToItsMeanAndDeviation()
        {
            // Normal, lognormal, Gumbel of largest and of smallest values, Fréchet and Weibull.
            foreach (double code in new[] { 1d, 2d, 3d, 4d, 10d, 11d })
            {
                var (mean, sd) = Moments(10, 1, code);
                Assert.Equal(10, mean, 2);
                Assert.Equal(1, sd, 2);
            }
            // Uniform between mu and sigma.
            Assert.Equal(5, Module1.utoz(-9, 5, 15, 5), 9);
            Assert.Equal(10, Module1.utoz(0, 5, 15, 5), 9);
            Assert.Equal(15, Module1.utoz(9, 5, 15, 5), 9);
            Assert.Equal(0d, Module1.utoz(1, 5, 15, 12));
        }

        [Fact]
        public void FrechetAndWeibullReportAMissingBracket()
        {
            var previous = Console.Out;
            var output = new StringWriter();
            Console.SetOut(output);
            double k = 3, w = 7;
            try
            {
                // A COV of 0.0005 lies below what shapes up to 60 reach.
                Module1.Frechet(10, 0.005, ref k, ref w);
                Module1.Weibull(10, 0.005, ref k, ref w);
            }
            finally
            {
                Console.SetOut(previous);
            }
            Assert.Equal(3d, k);
            Assert.Equal(7d, w);
            Assert.Equal(2, output.ToString().Split("please reset the initial bounds").Length - 1);
        }

        [Fact]
        public void GammaAndTheNormalDistribution()
        {
            Assert.Equal(24d, Module1.Gamma(5));
            Assert.Equal(1d, Module1.Gamma(1));
            // Half-integers below and above 3, to the truncated product's 1e-4.
            Assert.InRange(Module1.Gamma(1.5) / (Math.Sqrt(Math.PI) / 2), 0.9995, 1.0005);
            Assert.InRange(Module1.Gamma(4.5) / (3.5 * 2.5 * 1.5 * Math.Sqrt(Math.PI) / 2), 0.9995, 1.0005);

            // Lower tail, central part and upper tail of NormSInv.
            foreach (double p in new[] { 0.001, 0.01, 0.3, 0.5, 0.8, 0.99, 0.999 })
                Assert.Equal(p, Module1.NORMSDIST(Module1.NormSInv(p)), 6);
            Assert.Equal(-1.959964, Module1.NormSInv(0.025), 5);
            Assert.Equal(0d, Module1.NormSInv(1.5));
        }
    }
}
