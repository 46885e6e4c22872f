/*
 * Static numeric helpers for the rest of the module: uniform random draws, a gamma function, row
 * removal, appending and concatenation of arrays, transposition, the standard normal distribution
 * and its inverse, a step function, and fixed starting arrays. The only shared state is one random
 * generator, created on the first call to generator_uni and reused after that, so the calls can
 * come in any order. The other methods work only on their arguments or return new arrays, and none
 * of them changes its inputs.
 */
using System;
using Microsoft.VisualBasic;

namespace BUS
{
    internal static partial class Module1
    {
        /// <summary>
        /// Null until generator_uni first runs; every later draw comes from this one instance.
        /// </summary>
        private static Random uniformGenerator;

        public static double generator_uni(double Lbound, double ubound)
        {
            double generator_uniRet;
            if (uniformGenerator == null)
                uniformGenerator = new Random();

            // NextDouble lies in [0, 1), so the result runs from Lbound up to but not including
            // ubound; e.g. bounds 2 and 5 with a draw of 0.5 give 2 + 3 * 0.5 = 3.5.
            generator_uniRet = Lbound + (ubound - Lbound) * uniformGenerator.NextDouble();

            return generator_uniRet;
        }
        public static double Gamma(double Dou1)
        {
            double GammaRet = default;
            double productRet;

            // Gamma Function

            if ((Conversion.Fix(Dou1) == Dou1))
            {
                // For a whole number n, the else branch multiplies 1 through n-1 to give (n-1)!;
                // e.g. 5 gives 1*2*3*4 = 24.
                if ((Dou1 == 0d | Dou1 == 1d))
                {
                    return 1;
                }
                else
                {
                    GammaRet = 1d;
                    int stop_ = (int)Math.Round(Dou1 - 1d);
                    for (int i = 1; i <= stop_; i++)
                        GammaRet = GammaRet * i;

                    return GammaRet;
                }
            }
            else
            {
                // Arguments above 3 are first reduced using Gamma(x) = (x-1) * Gamma(x-1), so the
                // infinite product below works on a small argument.
                if ((Dou1 > 3d))
                {
                    GammaRet = 1d;
                    // Fix(Dou1) - 1 steps leave Dou1 between 1 and 2; e.g. 4.5 collects 3.5 * 2.5
                    // * 1.5 and leaves Dou1 = 1.5.
                    int stop_1 = (int)Math.Round(Conversion.Fix(Dou1) - 1d);
                    for (int i = 1; i <= stop_1; i++)
                    {
                        GammaRet = GammaRet * (Dou1 - 1d);
                        Dou1 = Dou1 - 1d;
                    }

                    // Weierstrass product for Gamma, built on the Euler–Mascheroni constant:
                    // e^(-gamma x)/x times the product over n of e^(x/n)/(1 + x/n), cut off after
                    // 9999 factors.
                    productRet = Math.Exp(-0.57721566d * Dou1) / Dou1;
                    int i2 = 1;
                    do
                    {
                        productRet = productRet * Math.Pow(1d + Dou1 / i2, -1d) * Math.Exp(Dou1 / i2);
                        i2 = i2 + 1;
                    }
                    while (i2 <= 9999);
                    // Multiplies the partial Gamma of the reduced argument back by the factors
                    // collected during the reduction.
                    productRet = GammaRet * productRet;

                    return productRet;
                }

                else
                {
                    // Arguments up to 3 use the product directly, without reduction.
                    GammaRet = Math.Exp(-0.577215664901533 * Dou1) / Dou1;
                    int i3 = 1;
                    do
                    {
                        GammaRet = GammaRet * Math.Pow(1d + Dou1 / i3, -1d) * Math.Exp(Dou1 / i3);
                        i3 = i3 + 1;
                    }
                    while (i3 <= 9999);
                    return GammaRet;
                };
            }
        }
        // Euler Ganna= .57721566
        public static double[,] RemoveRows2DArray(double[,] array, int startRow, int endRow)
        {
            double[,] RemoveRows2DArrayRet = default;
            // startRow and endRow are 1-based and inclusive, while the array is 0-based, hence the
            // -1 in the test below.
            int numRowsToRemove = endRow - startRow + 1;
            int newRows = array.GetLength(0) - numRowsToRemove;
            int numCol = array.GetLength(1);

            RemoveRows2DArrayRet = new double[newRows - 1 + 1, numCol - 1 + 1];

            int oldRowIndex = 0, newRowIndex = 0;
            for (oldRowIndex = 0; oldRowIndex <= array.GetLength(0) - 1; oldRowIndex++)
            {
                // Example: with 5 rows, startRow 2 and endRow 3 drop indices 1 and 2 and keep rows
                // 0, 3 and 4 in order.
                if (oldRowIndex < startRow - 1 | oldRowIndex > endRow - 1)
                {
                    for (int colIndex = 0; colIndex <= numCol - 1; colIndex++)
                        RemoveRows2DArrayRet[newRowIndex, colIndex] = array[oldRowIndex, colIndex];
                    newRowIndex++;
                }
            }
            return RemoveRows2DArrayRet;
        }
        public static double[] RemoveRows1DArray(double[] array, int startRow, int endRow)
        {
            double[] RemoveRows1DArrayRet = default;
            int numRowsToRemove = endRow - startRow + 1;
            int newRows = array.Length - numRowsToRemove;

            RemoveRows1DArrayRet = new double[newRows - 1 + 1];

            int oldRowIndex = 0, newRowIndex = 0;
            for (oldRowIndex = 0; oldRowIndex <= array.Length - 1; oldRowIndex++)
            {
                // Same 1-based inclusive range as RemoveRows2DArray; e.g. length 5 with range 2 to
                // 3 keeps elements 0, 3 and 4.
                if (oldRowIndex < startRow - 1 | oldRowIndex > endRow - 1)
                {
                    RemoveRows1DArrayRet[newRowIndex] = array[oldRowIndex];
                    newRowIndex++;
                }
            }
            return RemoveRows1DArrayRet;
        }
        public static double[,] AppendArray(double[,] original, double[,] added)
        {
            double[,] AppendArrayRet = default;
            int R1 = original.GetLength(0);
            int R2 = added.GetLength(0);
            int R = R1 + R2;
            // The column count comes from original alone, so added must have the same width for
            // its rows to line up.
            int C = original.GetLength(1);
            AppendArrayRet = new double[R - 1 + 1, C - 1 + 1];
            // Array.Copy treats a 2D array as one row-major sequence, so this copy fills the first
            // R1 rows exactly.
            Array.Copy(original, AppendArrayRet, original.Length);
            // The copy starts right after original's last element, which places added's rows below
            // original's.
            Array.Copy(added, 0, AppendArrayRet, original.Length, added.Length);
            return AppendArrayRet;
        }
        public static double[,] InitializeSeed()
        {
            return new double[,] { { 1d, 2d }, { 3d, 4d } };
        }
        public static double[,] InitializeGSeed()
        {
            double[,] InitializeGSeedRet = default;
            InitializeGSeedRet = new double[,] { { 0.5d, 1.5d }, { 2.5d, 3.5d } };

            return InitializeGSeedRet;
        }
        public static double[,] concat(double[,] A, double[,] B)
        {
            // Puts A at the top left and B at the bottom right, starting just past A's last row
            // and column; every other cell stays 0.
            double[,] C = new double[A.GetLength(0) + B.GetLength(0) + 1, A.GetLength(1) + B.GetLength(1) + 1];
            for (var i = 0; i <= A.GetLength(0) - 1; i++)
            {
                for (var j = 0; j <= A.GetLength(1) - 1; j++)
                    C[i, j] = A[i, j];
            }
            for (var i = 0; i <= B.GetLength(0) - 1; i++)
            {
                for (var j = 0; j <= B.GetLength(1) - 1; j++)
                    C[A.GetLength(0) + i, A.GetLength(1) + j] = B[i, j];

            }
            return C;
        }
        public static double[] concat_v(double[] A, double[] B)
        {
            // UBound gives Length - 1, so the size is exactly A.Length + B.Length; e.g. lengths 3
            // and 2 give 5 elements.
            double[] C = new double[Information.UBound(A, 1) + Information.UBound(B, 1) + 1 + 1];
            for (var i = 0; i <= Information.UBound(A, 1); i++)
                C[i] = A[i];
            for (var i = 0; i <= Information.UBound(B, 1); i++)
                C[Information.UBound(A, 1) + 1 + i] = B[i];
            return C;
        }
        public static double[] concat2(double[] A, double[] B)
        {
            // Holds A followed by B, and the last two elements stay 0.
            double[] C = new double[A.Length + B.Length + 1 + 1];
            Array.Copy(A, C, A.Length);
            Array.Copy(B, 0, C, A.Length, B.Length);
            return C;
        }
        public static double[,] Transpose(double[,] matrix)
        {
            // An r-by-c input gives a c-by-r result, with element [i, j] moved to [j, i].
            double[,] Transarr = new double[matrix.GetLength(1) - 1 + 1, matrix.GetLength(0) - 1 + 1];
            for (var i = 0; i <= Information.UBound(matrix, 1); i++)
            {
                for (var j = 0; j <= matrix.GetLength(1) - 1; j++)
                    Transarr[j, i] = matrix[i, j];
            }
            return Transarr;
        }
        public static double NORMSDIST(double z)
        {
            double sign = 1d;
            if (z < 0d)
            {
                sign = -1d;
            }
            // erf works on the absolute value, and the sign flips the result around 0.5; e.g. z =
            // 0 gives erf(0) ≈ 0 and a result of about 0.5.
            return 0.5d * (1d + sign * erf(Math.Abs(z) / Math.Sqrt(2d)));
        }
        static double erf(double x)
        {
            double a1 = 0.254829592d;
            double a2 = -0.284496736d;
            double a3 = 1.421413741d;
            double a4 = -1.453152027d;
            double a5 = 1.061405429d;
            double p = 0.3275911d;
            x = Math.Abs(x);
            // A polynomial in t = 1/(1 + p x), times exp(-x^2), approximates erfc; subtracting it
            // from 1 gives erf. The five coefficients add up to about 1, so at x = 0 the result is
            // close to 0.
            double t = 1d / (1d + p * x);
            return 1d - ((((a5 * t + a4) * t + a3) * t + a2) * t + a1) * t * Math.Exp(-1d * x * x);
        }
        public static double NormSInv(double p)
        {
            double ret = default;
            string strError = "";
            if (p < 0d | p > 1d)
            {
                strError = "NormSInv: Argument out of range.";
            }
            else if (p < 0.02425d)
            {
                double q = Math.Sqrt(-2d * Math.Log(p));
                ret = (((((-0.00778489400243029d * q + -0.322396458041136d) * q + -2.40075827716184d) * q + -2.54973253934373d) * q + 4.37466414146497d) * q + 2.93816398269878d) / ((((0.00778469570904146d * q + 0.32246712907004d) * q + 2.445134137143d) * q + 3.75440866190742d) * q + 1d);
            }
            else if (p <= 0.97575d)
            {
                // Central region: a rational function in r = (p - 0.5)^2 times q; e.g. p = 0.5
                // gives q = 0 and returns 0.
                double q = p - 0.5d, r = q * q;
                ret = (((((-39.6968302866538d * r + 220.946098424521d) * r + -275.928510446969d) * r + 138.357751867269d) * r + -30.6647980661472d) * r + 2.50662827745924d) * q / (((((-54.4760987982241d * r + 161.585836858041d) * r + -155.698979859887d) * r + 66.8013118877197d) * r + -13.2806815528857d) * r + 1d);
            }
            else
            {
                // Upper tail mirrors the lower tail by symmetry, using 1 - p and negating the
                // result.
                double q = Math.Sqrt(-2d * Math.Log(1d - p));
                ret = -(((((-0.00778489400243029d * q + -0.322396458041136d) * q + -2.40075827716184d) * q + -2.54973253934373d) * q + 4.37466414146497d) * q + 2.93816398269878d) / ((((0.00778469570904146d * q + 0.32246712907004d) * q + 2.445134137143d) * q + 3.75440866190742d) * q + 1d);
            }

            return ret;
        }
        public static int Heaviside(double x)
        {
            // Only strictly positive input gives 1; zero and negative values give 0.
            if (x > 0d)
                return 1;
            else
            {
                return 0;
            }
        }
        public static double[] InitializeG()
        {
            // Ten fixed values from 0.5 to 9.5 in steps of 1.
            return new double[] { 0.5d, 1.5d, 2.5d, 3.5d, 4.5d, 5.5d, 6.5d, 7.5d, 8.5d, 9.5d };
        }
    }
}
