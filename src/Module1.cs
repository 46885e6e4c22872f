/*
 * Reads numeric tables from the working directory, builds one prior entry per random variable (mu,
 * sigma, distri) from bus.txt, and then runs a level-by-level sampling loop. At each level, rows
 * of standard-normal values are scored through Pfun into g. The rows below a threshold seed chains
 * that a componentwise Metropolis step grows back to n_l rows, until the threshold reaches zero or
 * below. The final rows are mapped through utoz and written to XX10.res. State is shared through
 * static fields: Main must fill varLen, n_l, psub, mu, sigma and distri before BUS runs, because
 * BUS sizes its arrays from them and hands them to the helpers it calls.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using Microsoft.VisualBasic;
using Microsoft.VisualBasic.CompilerServices;

namespace BUS
{
    [Microsoft.VisualBasic.CompilerServices.StandardModule]
    static partial class Module1
    {
        /// <summary>
        /// Number of variables that utoz converts; sample rows in BUS carry varLen + 1 columns, and
        /// the last column is dropped before conversion.
        /// </summary>
        public static int varLen;
        /// <summary>
        /// Rows per level in BUS; it is also the target count that the chain loop must reach before
        /// a level ends.
        /// </summary>
        public static int n_l;
        /// <summary>
        /// Distribution code per variable, read from bus.txt; the three single-line entries of
        /// bus.txt always get code 5.
        /// </summary>
        public static int[] distri;
        /// <summary>
        /// Fraction of the n_l rows kept as seeds at each level; with n_l = 1000 and psub = 0.1,
        /// 100 rows are kept.
        /// </summary>
        public static double psub;
        /// <summary>
        /// Filled at offsets i + basic_col * n_v for the four per-layer blocks of bus.txt, then at
        /// the running count ne1 for the single-line entries.
        /// </summary>
        public static double[] mu;
        /// <summary>
        /// For the per-layer blocks this is delta times zeta from bus.txt; for the single-line
        /// entries it is delta as read.
        /// </summary>
        public static double[] sigma;
        /// <summary>
        /// Whole-file copies of dat1.txt to dat4.txt as parsed by LoadData, header lines included.
        /// </summary>
        public static double[,] dat1, dat2, dat3, dat4;
        /// <summary>
        /// Flattened column by column, so entry (r, col) of an R-row file sits at r + col * R.
        /// </summary>
        public static double[] mea_sett, mea_epp;
        static double[] Zs = new double[21], kvs = new double[21], mvs = new double[21], ets = new double[21];
        /// <summary>
        /// Scores indexed like the rows of pp; after the chain loop it is rebuilt from quas4, so it
        /// again has one entry per row of the new pp.
        /// </summary>
        public static double[] g;
        public static double[] pdf;

        /// <summary>
        /// Set to 0 before Pfun scores the whole level and to 2 before Pfun scores a single
        /// candidate row.
        /// </summary>
        public static int c_index;
        /// <summary>
        /// Receives the previous c1 at the end of each level in BUS.
        /// </summary>
        public static double c_final;
        public static double c;
        /// <summary>
        /// Threshold of the current level: the entry at index Int(n_l * psub) of sortOut, against
        /// which candidates are compared.
        /// </summary>
        public static double gt;
        public static int n_likelihood;

        private static double tiny;
        private static double MCM_;
        private static double PivotMax;
        private static int N;
        private static int rows_max;
        private static int r1;
        private static int col_max;
        /// <summary>
        /// Reset to zero in Main before BUS; at the end of each level it takes Min(c1, c) stored as
        /// an integer.
        /// </summary>
        private static int c1;
        /// <summary>
        /// Static field used as the component loop counter in the chain step of BUS.
        /// </summary>
        private static int k;
        private static object nm = null;
        private static int nlay;
        private static int nlayzero;
        private static double dTv, dTh, dT;
        private static int drn;
        private static double tc;
        private static int eigs;
        private static double[] m = null;
        private static double[,] mp = null;
        private static double[,] mm = null;
        private static double[] vals = null;

        [STAThread]
        public static void Main()
        {
            // Start timing
            Stopwatch stopwatch = Stopwatch.StartNew();

            // Load Data
            string currentDirectory = Directory.GetCurrentDirectory();
            // These readers walk the same files line by line for the parameter headers,
            // independently of the whole-file LoadData parses below.
            StreamReader dat1File = new StreamReader(Path.Combine(currentDirectory, "dat1.txt"));
            StreamReader dat2File = new StreamReader(Path.Combine(currentDirectory, "dat2.txt"));
            StreamReader dat3File = new StreamReader(Path.Combine(currentDirectory, "dat3.txt"));
            StreamReader dat4File = new StreamReader(Path.Combine(currentDirectory, "dat4.txt"));
            StreamReader busFile = new StreamReader(Path.Combine(currentDirectory, "bus.txt"));
            // The result file is overwritten on each run (append is false) and written as ASCII.
            StreamWriter outputFile = new StreamWriter(Path.Combine(currentDirectory, "XX10.res"), false, Encoding.ASCII);

            // Load Data
            double[][] rows1 = LoadData("dat1.txt");
            // Every line of dat1.txt must parse as numbers and hold at least as many values as the
            // first line, or the copy throws; the same holds for the other three files.
            dat1 = new double[rows1.Length, rows1[0].Length];
            for (int r = 0; r < rows1.Length; r++)
                for (int col = 0; col < rows1[0].Length; col++)
                    dat1[r, col] = rows1[r][col];

            double[][] rows2 = LoadData("dat2.txt");
            dat2 = new double[rows2.Length, rows2[0].Length];
            for (int r = 0; r < rows2.Length; r++)
                for (int col = 0; col < rows2[0].Length; col++)
                    dat2[r, col] = rows2[r][col];

            double[][] rows3 = LoadData("dat3.txt");
            dat3 = new double[rows3.Length, rows3[0].Length];
            for (int r = 0; r < rows3.Length; r++)
                for (int col = 0; col < rows3[0].Length; col++)
                    dat3[r, col] = rows3[r][col];

            double[][] rows4 = LoadData("dat4.txt");
            dat4 = new double[rows4.Length, rows4[0].Length];
            for (int r = 0; r < rows4.Length; r++)
                for (int col = 0; col < rows4[0].Length; col++)
                    dat4[r, col] = rows4[r][col];

            // Measured values are stored column by column
            double[][] settRows = LoadData("sett.txt");
            // Example: a 3 × 2 file places row 1, column 1 at index 1 + 1 * 3 = 4.
            mea_sett = new double[settRows.Length * settRows[0].Length];
            for (int col = 0; col < settRows[0].Length; col++)
                for (int r = 0; r < settRows.Length; r++)
                    mea_sett[r + col * settRows.Length] = settRows[r][col];

            double[][] eppRows = LoadData("epp.txt");
            mea_epp = new double[eppRows.Length * eppRows[0].Length];
            for (int col = 0; col < eppRows[0].Length; col++)
                for (int r = 0; r < eppRows.Length; r++)
                    mea_epp[r + col * eppRows.Length] = eppRows[r][col];

            currentDirectory = Directory.GetCurrentDirectory();

            int n_v;                                                           // Number of layers, and of lines in each block of bus.txt
            double weightFactor;
            double weightExponent;

            // The first line of dat1.txt holds n_v, then two weight values; the next n_v lines
            // hold seven values per layer.
            string strTemp = dat1File.ReadLine();
            string[] Tmp2 = Regex.Split(strTemp.Trim(), @"\s+");
            n_v = Convert.ToInt32(Tmp2[0]);
            weightFactor = Convert.ToDouble(Tmp2[1]);
            weightExponent = Convert.ToDouble(Tmp2[2]);

            // The n_v + 1 lengths leave one unused slot past the last layer.
            double[] mu_h = new double[n_v]; // Define the arrays
            double[] f0 = new double[n_v + 1];
            double[] fc = new double[n_v + 1];
            double[] a = new double[n_v + 1];
            double[] b = new double[n_v + 1];
            double[] ks = new double[n_v + 1];
            double[] nn = new double[n_v + 1];
            double[] nf = new double[n_v + 1];
            double[] movg = new double[n_v + 1];

            double[] t_f0 = new double[n_v + 1];
            double[] t_fc = new double[n_v + 1];
            double[] t_a = new double[n_v + 1];
            double[] t_b = new double[n_v + 1];
            double[] t_ks = new double[n_v + 1];
            double[] t_nn = new double[n_v + 1];
            int[] t_nf = new int[n_v + 1];
            double[] t_movg = new double[n_v + 1];
            int[] t_h = new int[n_v + 1];

            double[] rt_a = new double[n_v + 1];
            int[] used = new int[n_v + 1];
            double t_mu_h = 0;
            int t_drn = 0;

            for (int i = 0, loopTo = n_v - 1; i <= loopTo; i++)
            {
                strTemp = dat1File.ReadLine();
                Tmp2 = Regex.Split(strTemp.Trim(), @"\s+");
                mu_h[i] = Convert.ToDouble(Tmp2[0]);
                // Convert.ToInt64 on a string accepts only integer text, so a value such as 2.5 in
                // this column throws FormatException.
                f0[i] = Convert.ToInt64(Tmp2[1]);
                fc[i] = Convert.ToDouble(Tmp2[2]);
                a[i] = Convert.ToDouble(Tmp2[3]);
                b[i] = Convert.ToDouble(Tmp2[4]);
                ks[i] = Convert.ToDouble(Tmp2[5]);
                nn[i] = Convert.ToDouble(Tmp2[6]);
                t_mu_h += mu_h[i];
                // Running sum of the f0 column, rounded back to int at each step.
                t_drn = (int)Math.Round(t_drn + f0[i]);
            }

            for (int i = 0, loopTo1 = n_v - 1; i <= loopTo1; i++)
            {
                // dat2.txt holds one line of five values per layer, in the same layer order as
                // dat1.txt.
                strTemp = dat2File.ReadLine();
                Tmp2 = Regex.Split(strTemp.Trim(), @"\s+");
                nf[i] = Convert.ToDouble(Tmp2[0]);
                movg[i] = Convert.ToDouble(Tmp2[1]);
                t_f0[i] = Convert.ToDouble(Tmp2[2]);
                t_fc[i] = Convert.ToDouble(Tmp2[3]);
                t_a[i] = Convert.ToDouble(Tmp2[4]);
            }

            // dat3.txt layout: a count nR1, nR1 lines of five values, one line of three values,
            // then n_v lines of seven values.
            strTemp = dat3File.ReadLine();
            Tmp2 = Regex.Split(strTemp.Trim(), @"\s+");
            int nR1 = (int)Convert.ToInt64(Tmp2[0]);
            double[] rf0 = new double[nR1 + 1];
            double[] rfc = new double[nR1 + 1];
            double[] ra = new double[nR1 + 1];
            double[] rb = new double[nR1 + 1];
            double[] rks = new double[nR1 + 1];
            for (int i = 0, loopTo2 = nR1 - 1; i <= loopTo2; i++)
            {
                strTemp = dat3File.ReadLine();
                Tmp2 = Regex.Split(strTemp.Trim(), @"\s+");
                rf0[i] = Convert.ToDouble(Tmp2[0]);
                rfc[i] = Convert.ToDouble(Tmp2[1]);
                ra[i] = Convert.ToDouble(Tmp2[2]);
                rb[i] = Convert.ToDouble(Tmp2[3]);
                rks[i] = Convert.ToDouble(Tmp2[4]);
            }

            strTemp = dat3File.ReadLine();
            Tmp2 = Regex.Split(strTemp.Trim(), @"\s+");
            // The first field is parsed as a double and rounded, so 3.0 is accepted here.
            int termCount = (int)Math.Round(Convert.ToDouble(Tmp2[0]));
            int drainageType = (int)Convert.ToInt64(Tmp2[1]);
            double waterWeight = Convert.ToDouble(Tmp2[2]);

            for (int i = 0, loopTo3 = n_v - 1; i <= loopTo3; i++)
            {
                strTemp = dat3File.ReadLine();
                Tmp2 = Regex.Split(strTemp.Trim(), @"\s+");
                rt_a[i] = Convert.ToDouble(Tmp2[0]);
                t_b[i] = Convert.ToDouble(Tmp2[1]);
                t_ks[i] = Convert.ToDouble(Tmp2[2]);
                t_nn[i] = Convert.ToDouble(Tmp2[3]);
                // The fourth and sixth fields are rounded to the nearest integer; Math.Round sends
                // 2.5 to 2 under its default rounding.
                t_nf[i] = (int)Math.Round(Convert.ToDouble(Tmp2[4]));
                t_movg[i] = Convert.ToDouble(Tmp2[5]);
                t_h[i] = (int)Math.Round(Convert.ToDouble(Tmp2[6]));
            }

            // dat4.txt layout: a count, a line with that many values, a second count with its
            // values line, then mea_N, then one line of 2 * (mea_N + 1) values.
            strTemp = dat4File.ReadLine();
            Tmp2 = Regex.Split(strTemp.Trim(), @"\s+");
            int NP = (int)Convert.ToInt64(Tmp2[0]);
            double[] mea_ks = new double[NP];
            strTemp = dat4File.ReadLine();
            Tmp2 = Regex.Split(strTemp.Trim(), @"\s+");
            // Only the first NP fields of the line are read; a line holding fewer fields throws
            // IndexOutOfRangeException.
            for (int i = 0, loopTo4 = NP - 1; i <= loopTo4; i++)
                mea_ks[i] = Convert.ToDouble(Tmp2[i]);

            strTemp = dat4File.ReadLine();
            Tmp2 = Regex.Split(strTemp.Trim(), @"\s+");
            int ND = (int)Convert.ToInt64(Tmp2[0]);
            double[] mea_nn = new double[ND];
            strTemp = dat4File.ReadLine();
            Tmp2 = Regex.Split(strTemp.Trim(), @"\s+");
            for (int i = 0, loopTo5 = ND - 1; i <= loopTo5; i++)
                mea_nn[i] = Convert.ToDouble(Tmp2[i]);

            strTemp = dat4File.ReadLine();
            Tmp2 = Regex.Split(strTemp.Trim(), @"\s+");
            int mea_N = (int)Convert.ToInt64(Tmp2[0]);
            // Example: mea_N = 3 gives 8 slots, indices 0 to 7, all filled from one line.
            double[] mea_t = new double[2 * (mea_N + 1)];
            int[] ndat = new int[mea_N + 1];

            // With mea_N = 0 no line is read, and mea_t keeps its two zero entries.
            if(mea_N != 0)
            {
                strTemp = dat4File.ReadLine();
                Tmp2 = Regex.Split(strTemp.Trim(), @"\s+");
                int upper_limit = Convert.ToInt32(2 * (mea_N + 1) - 1);

                for (int i = 0; i <= upper_limit; i++)
                {
                    mea_t[i] = Convert.ToDouble(Tmp2[i]);
                }
            }

            // bus.txt layout: a line with n_l and psub, a line with varLen and Ndat, four blocks
            // of n_v lines (flag, distribution code, zeta, delta), then three single lines for the
            // extra entries.
            strTemp = busFile.ReadLine();
            Tmp2 = Regex.Split(strTemp.Trim(), @"\s+");
            n_l = (int)Convert.ToInt64(Tmp2[0]);
            psub = Convert.ToDouble(Tmp2[1]);
            strTemp = busFile.ReadLine();
            Tmp2 = Regex.Split(strTemp.Trim(), @"\s+");
            varLen = (int)Convert.ToInt64(Tmp2[0]);

            int Ndat = (int)Convert.ToInt64(Tmp2[1]);
            int basic_col = 0;
            int ne1 = 0;

            // The parameter arrays are sized by varLen, so all later mu/sigma/distri indices must
            // stay below it.
            mu = new double[varLen]; // Define the arrays here before using it.
            sigma = new double[varLen];
            distri = new int[varLen];

            for (int i = 0, loopTo6 = n_v - 1; i <= loopTo6; i++)
            {
                // Every block line is read whether or not its flag is 1, so each block must have
                // exactly n_v lines to keep the next block aligned.
                strTemp = busFile.ReadLine();
                Tmp2 = Regex.Split(strTemp.Trim(), @"\s+");
                used[i] = (int)Convert.ToInt64(Tmp2[0]);
                if (used[i] == 1)
                {
                    int distri_mu_h = (int)Convert.ToInt64(Tmp2[1]);
                    double zeta_mu_h = Convert.ToDouble(Tmp2[2]);
                    double delta_mu_h = Convert.ToDouble(Tmp2[3]);
                    double zeta_sigma_h = delta_mu_h * zeta_mu_h;
                    // Example with n_v = 3 and every layer used: this block fills indices 0 to 2,
                    // the next fills 3 to 5, and ne1 ends at 12 after four blocks.
                    mu[i + basic_col * n_v] = zeta_mu_h;
                    sigma[i + basic_col * n_v] = zeta_sigma_h;
                    distri[i + basic_col * n_v] = distri_mu_h;
                    // The offset advances only when the last layer's line is flagged 1; otherwise
                    // the next block writes at the same offsets.
                    if (i == n_v - 1)
                        basic_col += 1;
                    ne1 += 1;
                }
            }

            for (int i = 0, loopTo7 = n_v - 1; i <= loopTo7; i++)
            {
                strTemp = busFile.ReadLine();
                Tmp2 = Regex.Split(strTemp.Trim(), @"\s+");
                used[i] = (int)Convert.ToInt64(Tmp2[0]);
                if (used[i] == 1)
                {
                    int distri_f0 = (int)Convert.ToInt64(Tmp2[1]);
                    double zeta_f0 = Convert.ToDouble(Tmp2[2]);
                    double delta_f0 = Convert.ToDouble(Tmp2[3]);
                    double zeta_sigma_f0 = delta_f0 * zeta_f0;
                    mu[i + basic_col * n_v] = zeta_f0;
                    sigma[i + basic_col * n_v] = zeta_sigma_f0;
                    distri[i + basic_col * n_v] = distri_f0;
                    if (i == n_v - 1)
                        basic_col += 1;
                    ne1 += 1;
                }
            }

            for (int i = 0, loopTo8 = n_v - 1; i <= loopTo8; i++)
            {
                strTemp = busFile.ReadLine();
                Tmp2 = Regex.Split(strTemp.Trim(), @"\s+");
                used[i] = (int)Convert.ToInt64(Tmp2[0]);
                if (used[i] == 1)
                {
                    int distri_fc = (int)Convert.ToInt64(Tmp2[1]);
                    double zeta_fc = Convert.ToDouble(Tmp2[2]);
                    double delta_fc = Convert.ToDouble(Tmp2[3]);
                    double zeta_sigma_fc = delta_fc * zeta_fc;
                    mu[i + basic_col * n_v] = zeta_fc;
                    sigma[i + basic_col * n_v] = zeta_sigma_fc;
                    distri[i + basic_col * n_v] = distri_fc;
                    if (i == n_v - 1)
                        basic_col += 1;
                    ne1 += 1;
                }
            }

            for (int i = 0, loopTo9 = n_v - 1; i <= loopTo9; i++)
            {
                strTemp = busFile.ReadLine();
                Tmp2 = Regex.Split(strTemp.Trim(), @"\s+");
                used[i] = (int)Convert.ToInt64(Tmp2[0]);
                if (used[i] == 1)
                {
                    int distri_ks = (int)Convert.ToInt64(Tmp2[1]);
                    double zeta_ks = Convert.ToDouble(Tmp2[2]);
                    double delta_ks = Convert.ToDouble(Tmp2[3]);
                    double zeta_sigma_ks = delta_ks * zeta_ks;
                    mu[i + basic_col * n_v] = zeta_ks;
                    sigma[i + basic_col * n_v] = zeta_sigma_ks;
                    distri[i + basic_col * n_v] = distri_ks;
                    if (i == n_v - 1)
                        basic_col += 1;
                    ne1 += 1;
                }
            }

            // Each of these three lines starts with a flag; a flagged line places zeta and delta
            // at index ne1 with distribution code 5.
            strTemp = busFile.ReadLine();
            Tmp2 = Regex.Split(strTemp.Trim(), @"\s+");
            int rf_ = (int)Convert.ToInt64(Tmp2[0]);
            if (rf_ == 1)
            {
                double zeta_epp_tita = Convert.ToDouble(Tmp2[1]);
                double delta_epp_tita = Convert.ToDouble(Tmp2[2]);
                mu[ne1] = zeta_epp_tita;
                sigma[ne1] = delta_epp_tita;
                distri[ne1] = 5;
                ne1 += 1;
            }

            strTemp = busFile.ReadLine();
            Tmp2 = Regex.Split(strTemp.Trim(), @"\s+");
            int sett_ = (int)Convert.ToInt64(Tmp2[0]);
            if (sett_ == 1)
            {
                double zeta_Sett_0 = Convert.ToDouble(Tmp2[1]);
                double delta_Sett_0 = Convert.ToDouble(Tmp2[2]);
                mu[ne1] = zeta_Sett_0;
                sigma[ne1] = delta_Sett_0;
                distri[ne1] = 5;
                ne1 += 1;
            }

            strTemp = busFile.ReadLine();
            Tmp2 = Regex.Split(strTemp.Trim(), @"\s+");
            int hmax_ = (int)Convert.ToInt64(Tmp2[0]);
            // This is the last entry filled, so ne1 is not advanced after it.
            if (hmax_ == 1)
            {
                double zeta_hmax_ = Convert.ToDouble(Tmp2[1]);
                double delta_hmax_ = Convert.ToDouble(Tmp2[2]);
                mu[ne1] = zeta_hmax_;
                sigma[ne1] = delta_hmax_;
                distri[ne1] = 5;
            }

            // Both values must be reset before BUS, which reads c1 through Min at the end of each
            // level.
            c_final = 0;
            c1 = 0;

            int i1 = 0;
            double[,] A;

            // Execution of the BUS algorithm
            do
            {
                // The loop body runs once, with Nsim 1, so BUS seeds its generators with 1.
                A = BUS(i1 + 1);
                i1 += 1;
            } while (i1 <= 0);

            // Save results to XX10.res
            printfmatrix(outputFile, A);

            // Close all files
            dat1File.Close();
            dat2File.Close();
            dat3File.Close();
            dat4File.Close();
            busFile.Close();
            outputFile.Close();

            // Stop timing
            stopwatch.Stop();

            // Save the running time in a txt file
            string outFileName = "running time.txt";
            // The elapsed time is printed to the console, then Console output is pointed at the
            // file for the second copy.
            var originalOutput = Console.Out;
            Console.WriteLine($"Elapsed Time: {stopwatch.Elapsed:hh\\:mm\\:ss\\.fff}");
            Console.WriteLine($"Elapsed Time: {stopwatch.Elapsed.TotalSeconds} s");

            using (StreamWriter writer = new StreamWriter(outFileName))
            {
                Console.SetOut(writer);
                Console.WriteLine($"Elapsed Time: {stopwatch.Elapsed:hh\\:mm\\:ss\\.fff}");
                Console.WriteLine($"Elapsed Time: {stopwatch.Elapsed.TotalSeconds} s");
            }

            // Restores the console writer after the using block has disposed the file writer.
            Console.SetOut(originalOutput);
            Console.WriteLine("Output has been saved to output.txt.");
        }

        /// <summary>
        /// Writes A row by row, with each value right-aligned in 14 characters in .NET "e7" format
        /// followed by three spaces. Example: 1234.5 is written as 1.2345000e+003, since this
        /// format always uses a sign and at least three exponent digits. Rows end with CRLF
        /// whatever the platform.
        /// </summary>
        public static void printfmatrix(StreamWriter outFile, double[,] A)
        {
            int numRows = A.GetLength(0);
            int i, j;

            for (i = 0; i < numRows; i++)
            {
                for (j = 0; j < A.GetLength(1); j++)
                {
                    outFile.Write("{0,14:e7}" + Strings.Space(3), A[i, j]);
                }

                outFile.Write("\r\n");
            }
        }

        public static double[][] LoadData(string fileName)
        {
            // The name is resolved against the current directory, and fields split on spaces or
            // tabs with empty entries removed. double.Parse uses the current culture, so a comma
            // decimal separator changes what parses. A blank line gives a zero-length row.
            string[] lines = File.ReadAllLines(fileName);
            return lines.Select(line => line.Split(new[] { " ", "\t" }, StringSplitOptions.RemoveEmptyEntries)
                                            .Select(val => double.Parse(val)).ToArray())
                        .ToArray();
        }

        /// <summary>
        /// Column statistics over every row of A: mean[j] is the column sum over the row count, and
        /// std[j] divides the squared deviations by the row count minus one. Example: a column of
        /// 1, 2, 3 gives mean 2, squared sum 2, divisor 2, std 1. Columns 0 to varLen are read, so
        /// A, mean and std need varLen + 1 columns or entries.
        /// </summary>
        public static void GET_MEAN(double[,] A, double[] mean, double[] std)
        {
            double[] XX = new double[Information.UBound(A, 1) + 1];
            double YY = 0, S1 = 0;
            for (int j = 0, loopTo = varLen; j <= loopTo; j += 1) // Columns
            {
                YY = 0;
                S1 = 0;
                for (int i = 0, loopTo1 = Information.UBound(A, 1); i <= loopTo1; i += 1) // Rows
                {
                    XX[i] = A[i, j];
                    YY += XX[i];
                }

                mean[j] = YY / (Information.UBound(A, 1) + 1);
                for (int i = 0, loopTo2 = Information.UBound(A, 1); i <= loopTo2; i += 1)
                    S1 += Math.Pow(A[i, j] - mean[j], 2d);
                std[j] = Math.Sqrt(S1 / Information.UBound(A, 1));
            }
        }

        /// <summary>
        /// Runs levels until the threshold gt is zero or below, then returns the converted failure
        /// rows. Each level sorts g, keeps the best s = n_l * psub rows, and grows them with chains
        /// back to n_l rows. BUS leaves the loop only through the gt &lt;= 0 branch, so cx is
        /// always set when it is returned.
        /// </summary>
        public static double[,] BUS(int Nsim)
        {
            int seed;
            double q;
            int numFailed = 0;
            double[,] pp, ppp, sett_vec = new double[2, varLen + 1];
            // With n_l = 1000 and psub = 0.1, quas and gend get 100 rows; bus and picked get 101
            // slots.
            double[,] quas = new double[(int)Math.Round(n_l * psub - 1d) + 1, varLen + 1], un_un = new double[1, varLen + 1];
            double[,] cx = null;
            double v, g_x, q_y, alpha, u;
            double[] gend = new double[(int)Math.Round(n_l * psub - 1d) + 1];
            int[] bus = new int[(int)Math.Round(n_l * psub) + 1];
            int[] picked = new int[(int)Math.Round(n_l * psub) + 1];
            double[] sortOut = null;
            int[] bj = null;

            seed = Nsim;
            // This generator is replaced before it is used; the first level's matrix comes from
            // the seeded Mersenne Twister below.
            var random = new Random(seed); // Seed

            pp = new double[n_l, varLen + 1];

            // Start a new round of random selections
            int i = 1;
            Console.WriteLine($"{new string('-', 18)}level-{i}{new string('-', 20)}");

            MersenneTwister SeededRNG = new MersenneTwister((uint)seed);

            // Same seed, same n_l × (varLen + 1) matrix, so the first level is repeatable.
            pp = GenerateRandomMatrix(SeededRNG, n_l, varLen + 1);

            int flg = 0;
            int j = 0;
            c_index = 0;
            // c_index 0 marks the whole-matrix call; g is read afterward with one entry per row of
            // pp.
            Pfun(pp);

            while (flg == 0)
            {
                // bj holds the original row indices of sortOut, and entries of bj are used below
                // to index rows of pp and g.
                sort(g, ref sortOut, ref bj);
                // Example: n_l = 1000 and psub = 0.1 read index 100, the entry just after the s
                // kept ones.
                gt = sortOut[(int)Conversion.Int(n_l * psub)];
                int s = (int)Math.Round(n_l * psub);

                if (gt <= 0)
                {
                    // Counts every row of the current level whose score is at or below zero; q is
                    // their share of n_l.
                    for (j = 0; j <= g.GetLength(0) - 1; j++)
                    {
                        if (g[j] <= 0)
                            numFailed += 1;
                    }

                    flg = 1;
                    q = (double)numFailed / n_l;
                    Console.WriteLine(q);
                    Console.WriteLine(numFailed);

                    // The unseeded Random makes this shuffle independent of the seed passed to
                    // BUS.
                    random = new Random();

                    // Take(s) of a shuffled range of length s keeps all s positions, only
                    // reordered.
                    var objIndex = Enumerable.Range(0, s)
                                .OrderBy(x => random.Next())
                                .Take(s)
                                .ToArray();
                    // Maps shuffled sort positions back to original row indices, so the s rows at
                    // the front of the sort are picked.
                    int[] sampleIndex = objIndex.Select(x => bj[x]).ToArray();

                    double[,] objTemp = new double[s, varLen + 1];
                    double[] objG = new double[s];

                    for (int i1 = 0; i1 < s; i1++)
                    {
                        for (j = 0; j <= varLen; j++)
                        {
                            objTemp[i1, j] = pp[sampleIndex[i1], j];
                        }
                        objG[i1] = g[sampleIndex[i1]];
                    }

                    // Calls a function that generates local samples of fails
                    pp = generate_failure_samples(objTemp, objG);

                    // Convert pp(j, k) To u
                    cx = new double[pp.GetLength(0), varLen];
                    // Only the first varLen columns are converted; any further column of pp is
                    // left out of cx.
                    for (int j1 = 0, loopTo = Information.UBound(pp, 1); j1 <= loopTo; j1++)
                    {
                        for (j = 0; j <= varLen - 1; j++)
                            cx[j1, j] = utoz(pp[j1, j], mu[j], sigma[j], distri[j]);
                    }
                }
                else
                {
                    // The permuted positions 0 to s - 1 index into bj, so the seeds are the s rows
                    // at the front of the sort, in shuffled order.
                    bus = permu(s);
                    for (int i1 = 0, loopTo2 = s - 1; i1 <= loopTo2; i1++)
                    {
                        picked[i1] = bj[bus[i1]];
                        for (int x = 0, loopTo4 = varLen; x <= loopTo4; x++)
                            quas[i1, x] = pp[picked[i1], x];
                        gend[i1] = g[picked[i1]];
                    }

                    // In this branch the level keeps exactly s of n_l rows, so q equals psub up to
                    // rounding.
                    q = (double)s / n_l;
                    Console.WriteLine(q);
                    i += 1;
                    Console.WriteLine($"{new string('-', 18)}level-{i}{new string('-', 20)}");
                    var quas1 = new List<double[]>();
                    var quas4 = new List<double>();
                    int f_end = 0;

                    while (f_end == 0)
                    {

                        // Each pass appends all current chain states, seeds included on the first
                        // pass. Example: with 100 chains and n_l = 1000, ten passes reach 1000
                        // rows, which means nine chain steps.
                        for (int row = 0; row < quas.GetLength(0); row++)
                        {
                            double[] quasTemp = new double[varLen + 1];

                            for (int col = 0; col <= varLen; col++)
                            {
                                quasTemp[col] = quas[row, col];
                            }
                            quas1.Add(quasTemp);
                        }

                        quas4.AddRange(gend);

                        j = 0;

                        if (quas1.Count >= n_l)
                        {
                            // Fresh zeroed buffers for the next level, which refills them from
                            // picked.
                            quas = new double[(int)Math.Round(psub * n_l - 1d) + 1, varLen + 1];
                            gend = new double[(int)Math.Round(psub * n_l - 1d) + 1];
                            f_end = 1;
                        }
                        else
                        {
                            // Loop through each sample
                            for (int i2 = 0; i2 <= s - 1; i2++)
                            {
                                // Extract the current sample
                                var sample = new double[varLen + 1];
                                // A copy of the current state, so rejected components can fall
                                // back to it while quas is overwritten in place.
                                for (int j2 = 0; j2 <= varLen; j2++)
                                    sample[j2] = quas[i2, j2];
                                var gVal = gend[i2];

                                // Propose a new sample component by component
                                for (k = 0; k <= varLen; k++)
                                {
                                    // When generator_uni(0, 1) returns a value in [0, 1], the
                                    // candidate lies within one unit of the current component.
                                    un_un[0, k] = sample[k] - 1d + 2d * generator_uni(0d, 1d);
                                    v = Math.Exp(-0.5 * Math.Pow(un_un[0, k], 2d));
                                    g_x = Math.Exp(-0.5 * Math.Pow(sample[k], 2d));
                                    // The ratio of standard-normal densities at candidate and
                                    // current value: from x = 0 to 0.5 it is exp(-0.125), about
                                    // 0.88, and moves toward zero are always kept.
                                    alpha = Min(1, v / g_x);
                                    u = generator_uni(0d, 1d);
                                    if (!(u < alpha))
                                        un_un[0, k] = sample[k];
                                }

                                c_index = 2;
                                // This overwrites g with the score of the single candidate row, so
                                // g must be rebuilt from quas4 before the next sort.
                                Pfun(un_un);
                                // q_y below zero means the candidate scores under the level
                                // threshold.
                                q_y = g[0] - gt;

                                // Check if the evaluation of the target density is below the threshold
                                if (q_y < 0)
                                {
                                    // Update quas and gend
                                    for (k = 0; k <= varLen; k++)
                                        quas[j, k] = un_un[0, k];
                                    // Stores the candidate's raw score, since q_y had gt
                                    // subtracted.
                                    gend[j] = q_y + gt;
                                }
                                else
                                {
                                    for (k = 0; k <= varLen; k++)
                                        quas[j, k] = sample[k];
                                    gend[j] = gVal;
                                }
                                // Chain i2 always writes back to row j, and j restarts at 0 on
                                // each pass, so chain order is kept.
                                j = j + 1;
                            }
                        }
                    }

                    // The collected rows become the next level's samples, and g is restored to one
                    // score per row.
                    pp = ListTo2DArray(quas1);
                    g = quas4.ToArray();

                    // Create a new array to hold the transformed values
                    ppp = new double[pp.GetLength(0), pp.GetLength(1) - 1];

                    // Transform values in 'pp' array
                    for (int j5 = 0, loopTo6 = pp.GetLength(0) - 1; j5 <= loopTo6; j5++)
                    {
                        // The last column of pp is dropped, and the first varLen columns are
                        // mapped through utoz with their own mu, sigma and distri.
                        for (j = 0; j <= pp.GetLength(1) - 2; j++)
                            ppp[j5, j] = utoz(pp[j5, j], mu[j], sigma[j], distri[j]);
                    }

                    // Likelihood Norm
                    likelihood(ppp);
                    c_final = c1;
                    c1 = Conversions.ToInteger(Min(c1, c)); // the most likelihood of single samples
                }
            }

            Console.WriteLine(n_likelihood);
            return cx;
        }

        /// <summary>
        /// rows × cols independent standard-normal draws from rng.
        /// </summary>
        public static double[,] GenerateRandomMatrix(MersenneTwister rng, int rows, int cols)
        {
            // Draws fill row 0 first, then row 1, so changing rows or cols shifts every later
            // value of a seeded sequence.
            double[,] result = new double[rows, cols];
            for (int i = 0; i < rows; i++)
                for (int j = 0; j < cols; j++)
                    result[i, j] = NextGaussian(rng);
            return result;
        }
    }

    /// <summary>
    /// The Mersenne Twister of MathNet.Numerics, seeded with the unsigned seed that BUS passes.
    /// </summary>
    public class MersenneTwister : MathNet.Numerics.Random.MersenneTwister
    {
        /// <summary>
        /// The unsigned seed is cast to int, so in an unchecked context values above int.MaxValue
        /// wrap to negative seeds; BUS passes 1.
        /// </summary>
        public MersenneTwister(uint seed) : base((int)seed)
        {
        }
    }
}
