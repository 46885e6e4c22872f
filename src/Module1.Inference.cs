/*
 * Estimates a failure probability by subset simulation and supplies the likelihood,
 * probability-transform and random-number helpers it needs. Sample rows of standard normal values
 * are mapped column by column through utoz into physical values. likelihood then turns each mapped
 * row into a Gaussian log-likelihood in the shared pdf array and sets c. Pfun, Pfun_inner and
 * Pfun_failure convert pdf into limit-state values, with Pfun and Pfun_failure writing them to the
 * shared g. prob_fun and generate_failure_samples run component-wise Metropolis chains scored by
 * these functions, and COV_lower estimates the coefficient of variation of a level from the chain
 * values. Each scoring call overwrites pdf, c, dat2 and g, so read them right after the call that
 * fills them.
 */
using Accord;
using MathNet.Numerics;
using Microsoft.VisualBasic;
using Microsoft.VisualBasic.CompilerServices;
using System;
using System.Collections.Generic;
using System.Linq;

namespace BUS
{
    internal static partial class Module1
    {
        /// <summary>
        /// Scores each row of u into the shared g as log Φ(u[k, varLen]) − pdf[k] − c1, where pdf
        /// comes from likelihood on the transformed row. It also overwrites pdf, c and c1.
        /// </summary>
        public static void Pfun(double[,] u)
        {
            // U2 has one column fewer than u, so the final column of u is not transformed; it is
            // read later through varLen.
            double[,] U2 = new double[u.GetLength(0) - 1 + 1, u.GetLength(1) - 2 + 1];
            int endi = u.GetLength(0) - 1;
            for (int i = 0; i <= endi; i = checked(i + 1))
            {
                int endj = u.GetLength(1) - 2;
                for (int j = 0; j <= endj; j = checked(j + 1))
                    U2[i, j] = utoz(u[i, j], mu[j], sigma[j], distri[j]);
            }

            likelihood(U2);
            // c_index picks the constant subtracted from every g. A value of 0 rounds the c that
            // likelihood just set (1 over the largest log-likelihood), and 1 rounds c_final. A
            // value of 2 leaves c1 as an earlier call set it. Rounding to int means, for example,
            // that a largest log-likelihood of 250 gives c = 0.004 and c1 = 0.
            if (Module1.c_index == 0)
                Module1.c1 = checked((int)Math.Round(Module1.c));
            else
            {
                if (Module1.c_index == 1)
                    Module1.c1 = checked((int)Math.Round(Module1.c_final));
                else
                {
                    if (Module1.c_index == 2)
                    {
                    }
                }
            }
            // likelihood sized pdf to the rows of U2, so g has one entry per row of u.
            Module1.g = new double[checked(Information.UBound(Module1.pdf, 1) + 1)];
            int endk = Information.UBound(Module1.pdf, 1);
            // NormSDist is the standard normal CDF. A value of −3 in column varLen gives about ln
            // 0.00135 ≈ −6.6 before pdf and c1 are subtracted.
            for (int k = 0; k <= endk; k = checked(k + 1))
                Module1.g[k] = Math.Log(ExcelFunctions.NormSDist(u[k, Module1.varLen])) - Module1.pdf[k] - Module1.c1;
        }

        /// <summary>
        /// For each row of X, builds model inputs in the shared dat2 and a copy of dat1 in coef,
        /// then runs simplified_b to get predicted values. It scores those values against mea_sett
        /// under an independent Gaussian error model, writing one log-likelihood per row to pdf.
        /// n_likelihood counts the rows evaluated across calls. dat2 needs at least nine rows
        /// because rows 0–8 are written, and X needs at least s2 + 6 columns.
        /// </summary>
        public static void likelihood(double[,] X)
        {
            var b = new double[checked(Information.UBound(X, 1) + 1)];
            Module1.pdf = new double[checked(Information.UBound(X, 1) + 1)];
            double[,] X2 = new double[checked(Information.UBound(X, 1) + 1), X.GetLength(1) - 1 + 1];
            // s2, the row count of dat2, is also the offset from the first group of inputs in a
            // row of X to the second group, which is read into dat2 column 2.
            var s2 = Module1.dat2.GetLength(0);
            double a;
            double a2;
            double a3;

            double[] predicted = null;
            double[] predicted2 = null;

            int end = checked(X.GetLength(0) - 1);
            for (int i = 0; i <= end; i = checked(i + 1))
            {
                // coef is rebuilt for every row so the in-place scaling by a3 below never
                // accumulates across rows. It has s2 + 2 rows and 7 columns, and dat1 must fit
                // inside it.
                var coef = new double[checked(s2 + 1) + 1, 6 + 1];

                int endi = checked(Module1.dat1.GetLength(0) - 1);
                for (int i1 = 0; i1 <= endi; i1 = checked(i1 + 1))
                {
                    int endj = checked(Module1.dat1.GetLength(1) - 1);
                    for (int j = 0; j <= endj; j = checked(j + 1))
                        coef[i1, j] = Module1.dat1[i1, j];
                }
                int end2 = checked(X.GetLength(1) - 1);
                for (int j = 0; j <= end2; j = checked(j + 1))
                    X2[i, j] = X[i, j];

                // The last three entries of the row are multipliers. a scales dat2 column 1, a2
                // further scales column 4, and a3 scales column 4 of coef rows 1 to s2.
                a = X2[i, checked(X2.GetLength(1) - 3)];
                a2 = X2[i, checked(X2.GetLength(1) - 2)];
                a3 = X2[i, checked(X2.GetLength(1) - 1)];

                // In rows 0–3 of dat2, column 0 takes X entries 0–3 and column 2 takes entries s2
                // to s2 + 3. Column 1 is column 0 times a, column 4 is column 0 times a·a2, and
                // column 3 repeats column 2.
                for (int i2 = 0; i2 <= 3; i2 = checked(i2 + 1))
                {
                    Module1.dat2[i2, 0] = X2[i, i2];
                    Module1.dat2[i2, 1] = Module1.dat2[i2, 0] * a;
                    Module1.dat2[i2, 2] = X2[i, checked(i2 + s2)];
                    Module1.dat2[i2, 3] = Module1.dat2[i2, 2] * 1d;
                    Module1.dat2[i2, 4] = Module1.dat2[i2, 1] * a2;
                }

                // This loop runs exactly once and makes row 4 a copy of row 3.
                int row_a = 4;
                do
                {
                    Module1.dat2[row_a, 0] = Module1.dat2[row_a - 1, 0];
                    Module1.dat2[row_a, 1] = Module1.dat2[row_a - 1, 1];
                    Module1.dat2[row_a, 2] = Module1.dat2[row_a - 1, 2];
                    Module1.dat2[row_a, 3] = Module1.dat2[row_a - 1, 3];
                    Module1.dat2[row_a, 4] = Module1.dat2[row_a - 1, 4];
                    row_a = checked(row_a + 1);
                }
                while (row_a <= 4);

                // Rows 5 and 6 take X entries 4, 5 and s2 + 4, s2 + 5 the same way rows 0–3 do, so
                // the copied row 4 consumes no entry of X.
                int row_b = 5;
                do
                {
                    Module1.dat2[row_b, 0] = X2[i, checked(row_b - 1)];
                    Module1.dat2[row_b, 1] = Module1.dat2[row_b, 0] * a;
                    Module1.dat2[row_b, 2] = X2[i, checked(row_b + s2 - 1)];
                    Module1.dat2[row_b, 3] = Module1.dat2[row_b, 2] * 1d;
                    Module1.dat2[row_b, 4] = Module1.dat2[row_b, 1] * a2;
                    row_b = checked(row_b + 1);
                }
                while (row_b <= 6);

                // Rows 7 and 8 copy forward, so both end up equal to row 6.
                int row_c = 7;
                do
                {
                    Module1.dat2[row_c, 0] = Module1.dat2[row_c - 1, 0];
                    Module1.dat2[row_c, 1] = Module1.dat2[row_c - 1, 1];
                    Module1.dat2[row_c, 2] = Module1.dat2[row_c - 1, 2];
                    Module1.dat2[row_c, 3] = Module1.dat2[row_c - 1, 3];
                    Module1.dat2[row_c, 4] = Module1.dat2[row_c - 1, 4];
                    row_c = checked(row_c + 1);
                }
                while (row_c <= 8);

                // Scales column 4 of coef rows 1 to s2 by a3. Row 0 and row s2 + 1 keep the values
                // copied from dat1.
                int end_2 = checked(s2 - 1);
                for (int i1 = 0; i1 <= end_2; i1 = checked(i1 + 1))
                    checked
                    {
                        coef[checked(i1 + 1), 3 + 1] = coef[checked(i1 + 1), 3 + 1] * a3;
                    }

                // simplified_b receives coef and the shared dat2, dat3 and dat4, and returns
                // predicted through its ref argument. Only predicted is used below.
                simplified_b(coef, dat2, dat3, dat4, ref predicted, ref predicted2);

                double[] sigmaErr = (new double[1]);
                sigmaErr[0] = 0.02;
                // SubtractArrays pairs entries only up to the shorter array, so nRes is the
                // smaller of the two lengths.
                double[] residual = SubtractArrays(predicted, Module1.mea_sett);
                int nRes = residual.Length;

                // Gaussian log-likelihood with a fixed error standard deviation of 0.02: −(n/2)·ln
                // 2π − n·ln σ − Σr²/(2σ²). For n = 10 and Σr² = 0.004 this is about −9.19 + 39.12
                // − 5 = 24.93.
                b[i] = -(nRes / 2d) * Math.Log(2 * Math.PI) - nRes * Math.Log(sigmaErr[0]) - 0.5 * Math.Pow(sigmaErr[0], -2)
                    * SumOfSquares(residual);
                Module1.pdf[i] = b[i];
            }
            // c is the reciprocal of the largest log-likelihood in this batch. It is negative when
            // every row scored below zero.
            Module1.c = 1d / FindLargest(pdf);
            Module1.n_likelihood = checked(Module1.n_likelihood + X.GetLength(0));
        }
        /// <summary>
        /// Finds the maximum by linear scan. An empty array throws at arr[0], and NaN entries after
        /// the first never replace the running value because comparisons with NaN are false.
        /// </summary>
        public static double FindLargest(double[] arr)
        {
            double largest = arr[0];
            for (int i = 0; i < arr.Length; i = checked(i + 1))
            {
                if (arr[i] > largest)
                {
                    largest = arr[i];
                }
            }
            return largest;
        }
        /// <summary>
        /// Subset simulation for the probability that exp(pdf − my_limit) − 1 is positive, that is,
        /// that the log-likelihood exceeds my_limit. Each level keeps the top fraction psub of 500
        /// samples as seeds and grows them by component-wise Metropolis back to 500 samples. Every
        /// new sample is conditioned to lie above the level threshold. The result is the product of
        /// the conditional level probabilities.
        /// </summary>
        public static double prob_fun(double my_limit)
        {
            // Randomize without an argument reseeds Rnd from the system timer, so separate runs
            // differ.
            VBMath.Randomize();
            int Sample_ns = 500;
            int ind_resume = 1;

            int endi = checked(Sample_ns - 1);
            // Each sample row holds varLen + 1 independent standard normal entries.
            double[,] Seed_0 = new double[endi + 1, varLen + 1];
            for (int i = 0; i <= endi; i = checked(i + 1))
            {
                int endj = varLen;
                for (int j = 0; j <= endj; j = checked(j + 1))
                    Seed_0[i, j] = GaussianRandom();
            }
            double[] gSeed_0;
            double[,] Seed_1 = new double[checked(Sample_ns - 1 + 1), varLen + 1];
            int end = checked(Sample_ns - 1);
            for (int i = 0; i <= end; i = checked(i + 1))
            {
                int end2 = varLen;
                for (int j = 0; j <= end2; j = checked(j + 1))
                    Seed_1[i, j] = Seed_0[i, j];
            }
            // Pfun_inner also overwrites pdf and c. gSeed_0 holds one value per sample, positive
            // where pdf exceeds my_limit.
            gSeed_0 = Module1.Pfun_inner(Seed_1, my_limit);

            double p_F_total = 1;
            int Terminate = 0;
            double[,] Samples = new double[1, checked(varLen + 1)];
            double p_level;
            double level_g;
            int block;

            while (Terminate == 0)
            {
                // index_sorted lists sample indices from the largest g to the smallest, matching
                // g_sortedsamples position by position.
                var g_sortedsamples = gSeed_0.OrderByDescending(x => x).ToArray();
                var index_sorted = gSeed_0.Select((x, idx) => idx).OrderByDescending(idx => gSeed_0[idx]).ToArray();

                // With psub = 0.1, block is 50 and level_g is the 51st largest g. The top 50
                // samples, all at or above that value, become the seeds.
                level_g = g_sortedsamples[(int)Math.Round(Sample_ns * psub)];
                block = (int)Math.Round(Sample_ns * psub);

                // A non-negative threshold means at least block + 1 samples already have g ≥ 0, so
                // this is the last level. Its probability is the share of samples with g strictly
                // above zero.
                if (level_g >= 0.0)
                {
                    Terminate = 1;
                    p_level = (double)Accord.Math.Matrix.Count(gSeed_0, x => x > 0) / (double)Sample_ns;
                    Console.WriteLine(p_level);
                    Console.WriteLine(Accord.Math.Matrix.Count(gSeed_0, x => x > 0));
                }
                else
                {
                    // The seeds are the block highest-g indices in random order, so chain order
                    // does not follow rank.
                    int[] node_failed = index_sorted.Take(block).OrderBy(x => Guid.NewGuid()).ToArray();
                    double[,] Seed = new double[checked(block - 1 + 1), varLen + 1];
                    double[] gSeed = new double[checked(block - 1 + 1)];
                    int end2 = checked(block - 1);
                    for (int j = 0; j <= end2; j = checked(j + 1))
                    {
                        int end3 = varLen;
                        for (int k = 0; k <= end3; k = checked(k + 1))
                        {
                            Seed[j, k] = Seed_0[node_failed[j], k];
                        }
                        gSeed[j] = gSeed_0[node_failed[j]];
                    }
                    // An intermediate level contributes psub, as rounded through block, as its
                    // conditional probability.
                    p_level = (double)block / (double)Sample_ns;
                    Console.WriteLine(p_level);
                    ind_resume = checked(ind_resume + 1);
                    Console.WriteLine("------------------inner level-" + Conversions.ToString(ind_resume) + "--------------------");

                    var expanded_samples = new List<double[]>();
                    var expanded_g = new List<double>();
                    int stop_inner = 0;

                    // Each pass appends the current chain states and then, unless the count has
                    // reached Sample_ns, moves every chain one step. With block = 50 each pass
                    // adds 50 states, so the loop stops at the tenth append with 500 samples after
                    // nine steps per chain.
                    while (stop_inner == 0)
                    { //metropolis loop
                        int tempOrder51 = checked(Seed.GetLength(0) - 1);
                        for (int mmm2 = 0; mmm2 <= tempOrder51; mmm2 = checked(mmm2 + 1))
                        {
                            // Rows are copied into fresh arrays so later in-place updates of Seed
                            // do not change samples already appended.
                            double[] SeedA = new double[checked(varLen + 1)];
                            int kmax = varLen;
                            for (int k = 0; k <= kmax; k = checked(k + 1))
                                SeedA[k] = Seed[mmm2, k];
                            expanded_samples.Add(SeedA);
                        }
                        expanded_g.AddRange(gSeed);

                        // chain is reset every pass and advances together with mmm2. Each chain's
                        // new state therefore overwrites its own row of Seed.
                        int chain = 0;

                        if (!(expanded_samples.Count < Sample_ns))
                        {
                            Array.Clear(Seed, chain, Seed.Length);
                            Array.Clear(gSeed, chain, gSeed.Length);
                            stop_inner = 1;
                            break;
                        }

                        int tempOrder2 = checked(block - 1);
                        for (int mmm2 = 0; mmm2 <= tempOrder2; mmm2 = checked(mmm2 + 1))
                        {
                            double[] u = new double[checked(varLen + 1)];
                            int kmax2 = varLen;
                            for (int k = 0; k <= kmax2; k = checked(k + 1))
                                u[k] = Seed[mmm2, k];
                            double v = gSeed[mmm2];

                            kmax2 = varLen;
                            for (int k = 0; k <= kmax2; k = checked(k + 1))
                            {
                                // Component-wise proposal: a uniform step in [−1, 1) around the
                                // current value, accepted with probability min(1,
                                // φ(candidate)/φ(current)), where φ is the unnormalised standard
                                // normal density. On rejection that component stays. For example,
                                // current 0 and candidate 1 give a ratio of e^−0.5 ≈ 0.61.
                                Samples[0, k] = u[k] - 1.0 + 2 * Conversions.ToDouble(VBMath.Rnd());
                                double a = Math.Exp(-0.5 * Math.Pow(Samples[0, k], 2));
                                double a2 = Math.Exp(-0.5 * Math.Pow(u[k], 2.0));
                                double a3 = Math.Min(1.0, a / a2);//ar
                                double num2 = Conversions.ToDouble(VBMath.Rnd());

                                if (num2 >= a3)
                                {
                                    Samples[0, k] = u[k];
                                }
                            }

                            // Samples has one row, so g_new[0] is the candidate's score. The move
                            // is kept only if the score is strictly above level_g; otherwise the
                            // chain repeats its current state and value.
                            double[] g_new = Module1.Pfun_inner(Samples, my_limit);
                            double num = g_new[0] - level_g;
                            if (num > 0.0)
                            {
                                int kmax3 = varLen;
                                for (int k = 0; k <= kmax3; k = checked(k + 1))
                                    Seed[chain, k] = Samples[0, k];
                                gSeed[chain] = num + level_g;
                            }
                            else
                            {
                                int kmax3 = varLen;
                                for (int k = 0; k <= kmax3; k = checked(k + 1))
                                    Seed[chain, k] = u[k];
                                gSeed[chain] = v;
                            }

                            chain = checked(chain + 1);
                        }
                    }

                    // The next level starts from the grown set: the seeds first, then each pass's
                    // chain states in order.
                    Seed_0 = Module1.ListTo2DArray(expanded_samples);
                    gSeed_0 = expanded_g.ToArray();
                }
                // Running product of level probabilities. Once it falls below 1e-8 the estimate is
                // reported as 0 and the loop stops. For example, psub = 0.1 with three
                // intermediate levels and a final share of 0.2 gives 0.1³·0.2 = 2e-4.
                p_F_total = p_F_total * p_level;
                if (p_F_total < 1E-08)
                {
                    p_F_total = 0;
                    break;
                }
            }
            return p_F_total;

        }


        /// <summary>
        /// Uses the same transform and likelihood as Pfun, but returns exp(pdf − my_limit) − 1 per
        /// row instead of filling g. A log-likelihood equal to my_limit scores 0, higher ones score
        /// positive, and every score is above −1. The last column of u is neither transformed nor
        /// used.
        /// </summary>
        public static double[] Pfun_inner(double[,] u, double my_limit)
        {
            double[,] U2 = new double[checked(u.GetLength(0) - 1 + 1), checked(u.GetLength(1) - 2 + 1)];
            double[] result;
            int endi = checked(u.GetLength(0) - 1);
            for (int i = 0; i <= endi; i = checked(i + 1))
            {
                int endj = checked(u.GetLength(1) - 2);
                for (int j = 0; j <= endj; j = checked(j + 1))
                    U2[i, j] = Module1.utoz(u[i, j], Module1.mu[j], Module1.sigma[j], Module1.distri[j]);
            }

            likelihood(U2);
            result = new double[checked(U2.GetLength(0) - 1 + 1)];
            int end = checked(U2.GetLength(0) - 1);
            for (int i = 0; i <= end; i = checked(i + 1))
                result[i] = Math.Exp(-my_limit + Module1.pdf[i]) - 1.0;
            return result;
        }



        /// <summary>
        /// Grows the given seeds into at least n_l samples with the same component-wise Metropolis
        /// moves as prob_fun, but conditioned on Pfun's g staying strictly below gt. It returns the
        /// samples as rows, seeds first, and leaves their scores in the shared g. It also sets
        /// c_index to 1, so Pfun subtracts round(c_final).
        /// </summary>
        public static double[,] generate_failure_samples(double[,] Seed_0, double[] gSeed_0)
        {
            double[,] Failureset;
            // endi is the number of seeds and therefore the number of chains; gSeed_0 must have at
            // least that many entries.
            int endi = Seed_0.GetLength(0);
            var Seed_1 = new double[endi, varLen + 1];


            var gSeed_1 = new double[endi];
            int end = checked(endi - 1);
            for (int i = 0; i <= end; i = checked(i + 1))
            {
                int endj = varLen;
                for (int j = 0; j <= endj; j = checked(j + 1))
                    Seed_1[i, j] = Seed_0[i, j];
                gSeed_1[i] = gSeed_0[i];
            }

            var expanded_samples = new List<double[]>();//r
            var expanded_g = new List<double>();//r

            var Terminate = 0;

            double[] SeedA = new double[checked(varLen + 1)];
            double[,] ustar = new double[1, checked(varLen + 1)];
            double gSeedA;

            // Randomize with an argument reseeds Rnd from that number before the chains run.
            Microsoft.VisualBasic.VBMath.Randomize(1d);
            while (Terminate == 0)
            {
                int tempOrder = checked(Seed_1.GetLength(0) - 1);
                for (int mmm2 = 0; mmm2 <= tempOrder; mmm2 = checked(mmm2 + 1))
                {
                    var SeedRow = new double[checked(varLen + 1)];
                    var kmax = varLen;
                    for (int kk = 0; kk <= kmax; kk = checked(kk + 1))
                        SeedRow[kk] = Seed_1[mmm2, kk];
                    expanded_samples.Add(SeedRow);
                }
                expanded_g.AddRange(gSeed_1);

                var block = 0;

                // This n_l is the Module1 field. All chain states are appended before the check,
                // so with 50 seeds and n_l = 500 the tenth append ends the loop after nine steps
                // per chain.
                if (!(expanded_samples.Count < n_l))
                {
                    Array.Clear(Seed_1, block, (Seed_1.Length));
                    Array.Clear(gSeed_1, block, (gSeed_1.Length));
                    Terminate = 1;
                }
                else
                {
                    int tempOrder2 = checked(endi - 1);
                    for (int mmm2 = 0; mmm2 <= tempOrder2; mmm2 = checked(mmm2 + 1))
                    {
                        int kmax2 = varLen;
                        for (int k = 0; k <= kmax2; k = checked(k + 1))
                            SeedA[k] = Seed_1[mmm2, k];
                        gSeedA = gSeed_1[mmm2];

                        int kmax3 = varLen;
                        for (int k = 0; k <= kmax3; k = checked(k + 1))
                        {
                            // Proposal and acceptance work as in prob_fun. ustar and SeedA are
                            // single-row buffers reused for every chain, so their values are
                            // copied into Seed_1 rather than kept.
                            ustar[0, k] = SeedA[k] - 1.0 + 2d * VBMath.Rnd();
                            double a = Math.Exp(-0.5 * Math.Pow(ustar[0, k], 2d));
                            double a2 = Math.Exp(-0.5 * Math.Pow(SeedA[k], 2d));
                            double a3 = Math.Min(1.0, a / a2);//ar
                            double num2 = VBMath.Rnd();

                            if (num2 >= a3)
                            {
                                ustar[0, k] = SeedA[k];
                            }
                        }

                        // Pfun writes g, and g[0] is the candidate's score because ustar has one
                        // row.
                        c_index = 1;
                        Pfun(ustar);
                        double num = Module1.g[0] - gt;

                        // A move is accepted only when the score is strictly below gt; gSeed_1
                        // then holds num + gt, which is the candidate's g.
                        if (num < 0.0)
                        {
                            int kmax4 = varLen;
                            for (int ci = 0; ci <= kmax4; ci = checked(ci + 1))
                                Seed_1[block, ci] = ustar[0, ci];
                            gSeed_1[block] = num + gt;
                        }
                        else
                        {
                            int kmax4 = varLen;
                            for (int ck = 0; ck <= kmax4; ck = checked(ck + 1))
                                Seed_1[block, ck] = SeedA[ck];
                            gSeed_1[block] = gSeedA;
                        }
                        block = checked(block + 1);
                    }
                }
            }

            // g is replaced with the scores of all returned samples, row for row, overwriting the
            // single value Pfun left.
            Failureset = Module1.ListTo2DArray(expanded_samples);
            g = expanded_g.ToArray();
            return Failureset;
        }

        /// <summary>
        /// Estimates the coefficient of variation of a subset-simulation level probability from the
        /// level's values g. The threshold sits midway between the round(n_l·psub)-th and the next
        /// smallest value. The first level uses the independent-sample formula, and later levels
        /// add a correlation factor gamma computed along the chains.
        /// </summary>
        public static void COV_lower(int ite, int n_l, double psub, double[] g, double pf0, ref double gamma, ref double COV)
        {
            int chainCount = checked((int)Math.Round(n_l * psub));
            int chainLength = checked((int)Math.Round(1d / psub));
            // A sorted copy is used because the correlation loop needs g in its original chain
            // order.
            double[] g_sorted = (double[])g.Clone();
            Array.Sort(g_sorted);
            double threshold = (g_sorted[checked((int)Math.Round(n_l * psub))] + g_sorted[checked((int)Math.Round(n_l * psub - 1d))]) / 2d;
            if (ite == 1)
            {
                // For example, psub = 0.1 and n_l = 500 give √(0.9/50) ≈ 0.134.
                COV = Math.Sqrt((1d - psub) / (psub * n_l));
                gamma = 0d;
            }
            else
            {
                // g is read as round(n_l·psub) chains of length round(1/psub) stored one after
                // another. Element k of chain j sits at j·chainLength + k − 1.
                var correlation = new System.Collections.Generic.List<double>();
                var lagLast = checked((int)Math.Round(1d / psub - 1d));
                // Lags run from 0 to round(1/psub) − 1. Lag 0 is computed but left out of gamma.
                for (int i = 0; i <= lagLast; i = checked(i + 1))
                {
                    int hits = 0;
                    double covariance;
                    int chainLast = checked(chainCount - 1);
                    for (int j = 0; j <= chainLast; j = checked(j + 1))
                    {
                        // At lag i each chain supplies round(1/psub) − i pairs of samples i steps
                        // apart. The product of the two Heaviside factors for each pair is added
                        // to hits.
                        var stepLast = checked((int)Math.Round(1d / psub - i));
                        for (int k = 1; k <= stepLast; k = checked(k + 1))
                            hits = checked(hits + Module1.Heaviside(threshold - g[j * chainLength + k - 1]) * Module1.Heaviside(threshold - g[j * chainLength + k + i - 1]));
                    }
                    // The divisor matches the pair count at this lag when n_l =
                    // chainCount·chainLength. With n_l = 500 and psub = 0.1, lag 2 has 50·8 = 400
                    // pairs, and 500 − 2·50 = 400. Subtracting pf0² gives a covariance, and
                    // dividing by pf0(1 − pf0) turns it into a correlation weighted by 1 − i·psub.
                    covariance = 1d / checked(n_l - i * chainCount) * hits - Math.Pow(pf0, 2d);
                    correlation.Add((1d - i * psub) * covariance / (pf0 * (1d - pf0)));
                }
                gamma = 2d * correlation.Skip(1).Sum();
                // For example, pf0 = 0.1, n_l = 500 and gamma = 2 give √(0.9·3/50) ≈ 0.232.
                COV = Math.Sqrt((1d - pf0) * (1d + gamma) / (pf0 * n_l));
            }
        }

        /// <summary>
        /// Maps a standard normal value u to a variable of type distri with mean mu and standard
        /// deviation sigma, mostly through that type's inverse CDF applied to Φ(u). Code 5 reads mu
        /// and sigma as bounds, and code 9 uses mu alone. Codes outside 1–11 return 0.
        /// </summary>
        public static double utoz(double u, double mu, double sigma, double distri)
        {
            double utoz = default(double);
            double w = default(double);
            double k = default(double);
            if (distri == 1d)
            {
                utoz = mu + sigma * u;
            }
            else
            if (distri == 2d)
            {
                // Lognormal parameters come from the mean and coefficient of variation. For mu = 1
                // and sigma = 0.1, zeta = √ln 1.01 ≈ 0.0998 and lambda ≈ −0.0050.
                double lambda = Math.Log(mu) - 0.5 * Math.Log(1.0 + Math.Pow(sigma / mu, 2.0));
                double zeta = Math.Sqrt(Math.Log(Math.Pow(sigma / mu, 2d) + 1.0));
                utoz = Math.Exp(u * zeta + lambda);
            }
            else
            if (distri == 3d)
            {
                // Gumbel for largest values: alfa is the inverse scale that gives standard
                // deviation sigma, and the mode sits Euler's constant over alfa below the mean.
                // Solving Φ(u) = exp(−exp(−alfa(x − mode))) for x gives the next formula.
                double alfa = Math.PI / (Math.Sqrt(6.0) * sigma);
                double mode = mu - 0.5772156649 / alfa;
                utoz = mode - Math.Log(-Math.Log(ExcelFunctions.NormSDist(u))) / alfa;
            }
            else
            if (distri == 4.0)
            {
                // Gumbel for smallest values mirrors code 3, with the mode above the mean and the
                // upper tail 1 − Φ(u) inside the double log.
                double alfa = Math.PI / (Math.Sqrt(6.0) * sigma);
                double mode = mu + 0.5772156649 / alfa;
                utoz = mode + Math.Log(-Math.Log(1.0 - ExcelFunctions.NormSDist(u))) / alfa;
            }
            else
            if (distri == 5d)
            {
                // Uniform between mu and sigma, so u = 0 maps to the midpoint.
                utoz = ExcelFunctions.NormSDist(u) * (sigma - mu) + mu;
            }
            else
            if (distri == 6d)
            {
                // Shifted exponential with mean mu and standard deviation sigma. The shift is mu −
                // sigma, so u = 0 gives shift + sigma·ln 2.
                double rate = 1.0 / sigma;
                double shift = mu - 1.0 / rate;
                utoz = shift - Math.Log(1.0 - ExcelFunctions.NormSDist(u)) / rate;
            }
            else
            if (distri == 7d)
            {
                // Gamma with shape k and scale w, so the mean k·w equals mu, evaluated in a
                // cube-root approximation. For example, mu = 4 and sigma = 2 give k = 4 and w = 1.
                k = Math.Pow(mu / sigma, 2.0);
                w = Math.Pow(sigma, 2.0) / mu;
                utoz = k * w * Math.Pow(u * Math.Pow(0.1111111111111111 / k, 0.5) + 1.0 - 0.1111111111111111 / k, 3.0);
            }
            else
            if (distri == 8d)
            {
                double scale = sigma / 0.6551363775620336;
                double shift = mu - sigma * 1.9130583802711008;
                // r is −2·ln of the upper tail 1 − Φ(u), and the result is shift + scale·√r, with
                // scale and shift set from sigma and mu.
                double r = -2.0 * Math.Log(1.0 - ExcelFunctions.NormSDist(u));
                utoz = shift + scale * Math.Pow(r, 0.5);
            }
            else
            if (distri == 9d)
            {
                // Only mu enters this code; sigma is not used.
                utoz = mu * Math.Pow(u * Math.Pow(0.2222222222222222 / mu, 0.5) + 1.0 - 0.2222222222222222 / mu, 3.0);
            }
            else
            if (distri == 10d)
            {
                // Frechet solves for shape k and scale w. Inverting Φ(u) = exp(−(w/x)^k) gives x =
                // w/(−ln Φ(u))^(1/k).
                Module1.Frechet(mu, sigma, ref k, ref w);
                utoz = w / Math.Pow(-Math.Log(ExcelFunctions.NormSDist(u)), 1.0 / k);
            }
            else
            if (distri == 11d)
            {
                // Weibull solves for shape k and scale w. With the lower bound fixed at 0, the
                // result is w·(−ln(1 − Φ(u)))^(1/k).
                Module1.Weibull(mu, sigma, ref k, ref w);
                double lowerBound = 0.0;
                double z = Math.Pow(-Math.Log(1.0 - ExcelFunctions.NormSDist(u)), 1.0 / k);
                utoz = lowerBound + (w - lowerBound) * z;
            }
            return utoz;
        }

        /// <summary>
        /// Finds the shape k by bisection of Ffun on [−10, 60], then the scale u = mu/Γ(1 − 1/k).
        /// If Ffun has the same sign at both ends, it prints a message and returns with k and u
        /// unchanged. The width-70 bracket is halved until it is at most 1e-5, about 23 halvings,
        /// or until the midpoint value is exactly zero.
        /// </summary>
        public static void Frechet(double mu, double sigma, ref double k, ref double u)
        {
            double a = -10.0;
            double b = 60.0;
            double mid = default(double);
            if (Module1.Ffun(a, mu, sigma) * Module1.Ffun(b, mu, sigma) < 0)
            {
                while (System.Math.Abs(b - a) > 1E-05)
                {
                    mid = (a + b) / 2.0;
                    double fMid = Module1.Ffun(mid, mu, sigma);
                    if (fMid == 0)
                    {
                        break;
                    }
                    // The sign at a decides which half keeps the root. Ffun(a) is recomputed each
                    // step because a moves.
                    if (Module1.Ffun(a, mu, sigma) * fMid < 0)
                    {
                        b = mid;
                    }
                    if (Module1.Ffun(a, mu, sigma) * fMid > 0)
                    {
                        a = mid;
                    }
                }
            }
            else
            {
                System.Console.WriteLine("please reset the initial bounds for solving the nonlinear equation");
                return;
            }
            k = mid;
            u = mu / Gamma(1.0 - 1.0 / k);
        }

        /// <summary>
        /// Fréchet squared coefficient of variation for shape k, Γ(1 − 2/k)/Γ(1 − 1/k)² − 1, minus
        /// the target (sigma/mu)². Its root in k matches the requested spread.
        /// </summary>
        public static double Ffun(double k, double mu, double sigma)
        {
            return Gamma(1.0 - 2.0 / k) / System.Math.Pow(Gamma(1.0 - 1.0 / k), 2.0) - 1.0 - System.Math.Pow(sigma / mu, 2.0);
        }
        /// <summary>
        /// Uses the same bisection as Frechet, with Wfun on [1, 60], and the scale u = mu/Γ(1 +
        /// 1/k). Because Wfun(1) = Γ(3)/Γ(2)² − 1 − (sigma/mu)² = 1 − (sigma/mu)², a sign change at
        /// the lower end needs sigma/mu below 1.
        /// </summary>
        public static void Weibull(double mu, double sigma, ref double k, ref double u)
        {
            double a = 1.0;
            double b = 60.0;
            double mid = default(double);
            if (Module1.Wfun(a, mu, sigma) * Module1.Wfun(b, mu, sigma) < 0)
            {
                while (System.Math.Abs(b - a) > 1E-05)
                {
                    mid = (a + b) / 2.0;
                    double fMid = Module1.Wfun(mid, mu, sigma);
                    if (fMid == 0)
                    {
                        break;
                    }
                    if (Module1.Wfun(a, mu, sigma) * fMid < 0)
                    {
                        b = mid;
                    }
                    if (Module1.Wfun(a, mu, sigma) * fMid > 0)
                    {
                        a = mid;
                    }
                }
            }
            else
            {
                System.Console.WriteLine("please reset the initial bounds for solving the nonlinear equation");
                return;
            }
            k = mid;
            u = mu / Gamma(1.0 + 1.0 / k);
        }

        /// <summary>
        /// Weibull squared coefficient of variation for shape k, minus (sigma/mu)².
        /// </summary>
        public static double Wfun(double k, double mu, double sigma)
        {
            return Gamma(1.0 + 2.0 / k) / System.Math.Pow(Gamma(1.0 + 1.0 / k), 2.0) - 1.0 - System.Math.Pow(sigma / mu, 2.0);
        }

        /// <summary>
        /// Works like Pfun, but transforms as many columns as mu has entries and reads the next
        /// column through NormSDist. It sets g[i] = pdf[i] − ln Φ(u[i, m]) − level, where m is the
        /// length of mu. The signs are reversed relative to Pfun, and level takes the place of c1.
        /// </summary>
        public static void Pfun_failure(double level, double[,] u)
        {
            double[,] U2 = new double[checked(Information.UBound(u, 1) + 1), checked(Information.UBound(Module1.mu, 1) + 1)];
            int endi = Information.UBound(u, 1);
            for (int i = 0; i <= endi; i = checked(i + 1))
            {
                int endj = Information.UBound(Module1.mu, 1);
                for (int j = 0; j <= endj; j = checked(j + 1))
                    U2[i, j] = Module1.utoz(u[i, j], Module1.mu[j], Module1.sigma[j], Module1.distri[j]);
            }
            Module1.likelihood(U2);

            Module1.g = new double[checked(Information.UBound(Module1.pdf, 1) + 1)];
            int endk = Information.UBound(Module1.pdf, 1);
            for (int i = 0; i <= endk; i = checked(i + 1))
                Module1.g[i] = Module1.pdf[i] - Math.Log(ExcelFunctions.NormSDist(u[i, checked(Information.UBound(Module1.mu, 1) + 1)])) - level;
        }

        /// <summary>
        /// Running totals: [1, 2, 3] gives [1, 3, 6]. An empty input returns an empty array.
        /// </summary>
        public static double[] CumulativeSum(double[] inputArray)
        {
            var result = new double[checked(inputArray.Length - 1 + 1)];
            if (inputArray.Length == 0)
            {
                return result;
            }
            result[0] = inputArray[0];
            var endi = checked(inputArray.Length - 1);
            for (var i = 1; i <= endi; i = checked(i + 1))
                result[i] = result[checked(i - 1)] + inputArray[i];

            return result;
        }

        /// <summary>
        /// Copies a list of rows into a rectangular array as wide as the first row. Later rows must
        /// be at least that long, and any extra entries are dropped. An empty list gives a 0×0
        /// array.
        /// </summary>
        public static double[,] ListTo2DArray(List<double[]> list)
        {
            if (list.Count == 0)
                return new double[0, 0];

            var rowsCount = list.Count;
            var colsCount = list[0].Length;
            var result = new double[checked(rowsCount - 1 + 1), checked(colsCount - 1 + 1)];

            var endi = checked(rowsCount - 1);
            for (var rowIndex = 0; rowIndex <= endi; rowIndex = checked(rowIndex + 1))
            {
                var endj = checked(colsCount - 1);
                for (var colIndex = 0; colIndex <= endj; colIndex = checked(colIndex + 1))
                    result[rowIndex, colIndex] = list[rowIndex][colIndex];
            }

            return result;
        }

        /// <summary>
        /// Box–Muller sine branch on VB's Rnd. Because 1 − Rnd lies in (0, 1], the logarithm is
        /// never taken of zero.
        /// </summary>
        public static double GaussianRandom()
        {
            var p = 1.0 - VBMath.Rnd();
            var p2 = 1.0 - VBMath.Rnd();
            return Math.Sqrt(-2*Math.Log(p)) * Math.Sin(2*Math.PI*p2);
        }

        /// <summary>
        /// Marsaglia polar method: draws points in the square until one lies strictly inside the
        /// unit circle and off the origin, then returns one normal value. The paired value v·s is
        /// not used.
        /// </summary>
        public static double RandomNormal(Random rand)
        {
            double u, v, s;
            do
            {
                u = 2.0 * rand.NextDouble() - 1.0;
                v = 2.0 * rand.NextDouble() - 1.0;
                s = u * u + v * v;
            }
            while (s >= 1.0 | s == 0.0);
            s = Math.Sqrt(-2.0 * Math.Log(s) / s);
            return u * s;
        }

        /// <summary>
        /// Returns an ascending sorted copy plus the original index of each sorted entry, leaving
        /// itemsList as it was. Array.Sort is not stable, so the indices of equal values may come
        /// out in either order.
        /// </summary>
        public static void sort(double[] itemsList, ref double[] itemsArray, ref int[] index)
        {
            // Create copy
            itemsArray = (double[])itemsList.Clone();

            // Create and init array of corresponding indexes
            index = Enumerable.Range(0, itemsArray.Length).ToArray();

            // Sort
            System.Array.Sort(itemsArray, index);
        }




        /// <summary>
        /// Adds only the negative entries: [−1, 2, −3] gives −4, and an empty array gives 0.
        /// </summary>
        public static double summ(double[] g)
        {
            double c = default(double);
            int end = Information.UBound(g, 1);
            for (int i = 0; i <= end; i = checked(i + 1))
                if (g[i] < 0.0d) c += g[i];

            return c;
        }

        /// <summary>
        /// Random permutation of 0 to n_final − 1, made by ordering on fresh random keys.
        /// </summary>
        public static int[] permu(int n_final)
        {
            var rand = new Random();
            var numArray = Enumerable.Range(0, n_final).OrderBy(x => rand.NextDouble()).ToArray();
            return numArray;
        }


        //# random number generator
        public static double NextGaussian(Random rand)
        {
            // Box–Muller sine branch, with both uniforms drawn from rand.
            var u1 = rand.NextDouble();
            var u2 = rand.NextDouble();
            var randStdNormal = Math.Sqrt(-2 * Math.Log(u1)) * Math.Sin(2 * Math.PI * u2);
            return randStdNormal;
        }

        //Assigns pseudorandom numbers within a range
        //This routine produces a two-dimensional array of pseudorandom
        //numbers.  The values are assigned based upon a range, which is
        //provided via min (lowest value) and max (highest value).
        public static double[,] generatenumbers(int min, int max, int ubound, int Lbound, bool unique = true)
        //min is the minimum result allowed by the dedicated array
        //max is the maximum result allowed by the dedicated array
        //ubound is how many rows you want
        //lbound is how many columns you want
        {
            // integerGenerator is created on first use and shared by later calls.
            if (integerGenerator == null)
                integerGenerator = new Random();
            double res;
            double[,] return_arr = new double[checked(ubound - 1 + 1), checked(Lbound - 1 + 1)];
            int end = checked(ubound - 1);
            for (int j = 0; j <= end; j = checked(j + 1))
            {
                int end2 = checked(Lbound - 1);
                for (int i = 0; i <= end2; i = checked(i + 1))
                {
                    // Next excludes its upper bound, hence max + 1; the checked addition throws
                    // OverflowException when max is int.MaxValue. Each cell is an integer in [min,
                    // max] stored as a double.
                    res = integerGenerator.Next(min, checked(max + 1));
                    return_arr[j, i] = res;
                }
            }
            return return_arr;
        }

        private static Random integerGenerator;

        /// <summary>
        /// Element-wise a − b.
        /// </summary>
        public static double[] SubtractArrays(double[] a, double[] b)
        {
            // Zip stops at the shorter array, so the result has the smaller of the two lengths.
            return a.Zip(b, (x, y) => x - y).ToArray();
        }

        /// <summary>
        /// The sum of the squares of the entries.
        /// </summary>
        public static double SumOfSquares(double[] x)
        {
            // An empty array gives 0.
            return x.Sum(v => v * v);
        }
    }

}
