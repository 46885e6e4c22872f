/*
 * Computes time series of settlement and excess pore pressure for a layered soil under staged
 * loads. simplified_b unpacks four input tables and splits each layer into slices of at most 0.5
 * thickness. For every stage it replays each load increment up to its own on that stage's time
 * axis. Each replay gets primary strain from a log-stress model with Cr and Cc, creep strain from
 * a Cα log-time law, and pore pressures from SPECCON, whose radial term uses a drain factor from
 * DrainFactor through MuI, MuC, MuL, muP or muLX. Degrees of consolidation weight the primary and
 * creep parts, strain left by one replay seeds the next, and all replays are summed into res_s and
 * res_p. SPECCON keeps its inputs in module-level fields that each call overwrites.
 */
using System;
using System.Linq;
using MathNet.Numerics;
using MathNet.Numerics.LinearAlgebra;
using Microsoft.VisualBasic;

namespace BUS
{
    internal static partial class Module1
    {
        /// <summary>
        /// Input layout: dat11 row 0 holds layer count, weightFactor and weightExponent, then one
        /// row per layer. dat2 has one row per layer from row 0. dat3 row 0 holds the stage count,
        /// followed by one row per stage, one row of solver settings and one drain row per layer.
        /// dat4 rows 0 to 5 hold counts and values for output depths, subtotal starts and segment
        /// bounds. res_s and res_p are replaced, not added to.
        /// </summary>
        public static void simplified_b(double[,] dat11, double[,] dat2, double[,] dat3, double[,] dat4, ref double[] res_s, ref double[] res_p)
        {
            LayerDepths depths = default;
            Segment segment = default;
            int lastPoint = default;
            // depths starts as null, so the copy constructor leaves top null until it gets a fresh
            // array of layerCount + 1 entries below; this one object is later shared by every
            // Segment.
            depths = new LayerDepths(depths);
            // Conversion.Int rounds toward negative infinity, so a count stored as 3.9 reads as 3.
            int layerCount = (int)Conversion.Int(dat11[0, 0]);
            double weightFactor = dat11[0, 1];
            double weightExponent = dat11[0, 2];
            double totalThickness = 0.0;
            // Arrays sized n - 1 + 1 hold exactly n entries, 0 to n - 1; those sized n + 1 keep
            // one spare slot that the reading loops never fill.
            double[] thickness = new double[layerCount - 1 + 1];
            double[] unitWeight = new double[layerCount + 1];
            double[] precon = new double[layerCount + 1];
            double[] voidTerm = new double[layerCount + 1];
            double[] refTime = new double[layerCount + 1];
            int[] sublayers = new int[layerCount + 1];
            int[] preconType = new int[layerCount + 1];
            int[] hasDrain = new int[layerCount + 1];
            int[] drainFunction = new int[layerCount + 1];
            int[] drainPattern = new int[layerCount + 1];
            double[] crIndex = new double[layerCount - 1 + 1];
            double[] ccIndex = new double[layerCount - 1 + 1];
            double[] cvCoef = new double[layerCount - 1 + 1];
            double[] chCoef = new double[layerCount - 1 + 1];
            double[] calpha = new double[layerCount + 1];
            double[] drainSpacing = new double[layerCount - 1 + 1];
            double[] drainRadius = new double[layerCount - 1 + 1];
            double[] smearRatio = new double[layerCount - 1 + 1];
            double[] permeabilityRatio = new double[layerCount - 1 + 1];
            depths.top = new double[layerCount + 1];
            double[] subPrecon;
            double[] stagePrimaryStrain;
            double[] stageSecondaryStrain;
            double[] settlementSum;
            double[,] stagePressure1;
            int sublayerCount = 0;
            // Layer rows start at dat11 row 1 because row 0 is the header; totalThickness feeds
            // the vertical time factor and sublayerCount sizes every per-slice array.
            for (int layer = 0; layer <= layerCount - 1; layer++)
            {
                thickness[layer] = dat11[layer + 1, 0];
                sublayers[layer] = (int)Conversion.Int(dat11[layer + 1, 1]);
                unitWeight[layer] = dat11[layer + 1, 2];
                // Math.Round uses banker's rounding; 0 makes precon a multiplier of the overburden
                // stress and any other value adds it, as the preconsolidation formula further down
                // shows.
                preconType[layer] = (int)Math.Round(dat11[layer + 1, 3]);
                precon[layer] = dat11[layer + 1, 4];
                voidTerm[layer] = dat11[layer + 1, 5];
                refTime[layer] = dat11[layer + 1, 6];
                totalThickness = totalThickness + thickness[layer];
                sublayerCount = sublayerCount + sublayers[layer];
            }

            // dat2 has no header row, so layer l is row l: Cr, Cc, cv, ch and Cα.
            for (int layer = 0; layer <= layerCount - 1; layer++)
            {
                crIndex[layer] = dat2[layer, 0];
                ccIndex[layer] = dat2[layer, 1];
                cvCoef[layer] = dat2[layer, 2];
                chCoef[layer] = dat2[layer, 3];
                calpha[layer] = dat2[layer, 4];
            }

            // Stage rows also start at row 1; startTime places each increment on a common clock,
            // and loadIncrement is the load ramped in over rampTime.
            int stageCount = (int)Conversion.Int(dat3[0, 0]);
            double[] stageLoad = new double[stageCount + 1];
            double[] rampTime = new double[stageCount + 1];
            double[] endTime = new double[stageCount + 1];
            double[] loadIncrement = new double[stageCount + 1];
            double[] startTime = new double[stageCount + 1];
            for (int stage = 0; stage <= stageCount - 1; stage++)
            {
                stageLoad[stage] = dat3[stage + 1, 0];
                rampTime[stage] = dat3[stage + 1, 1];
                endTime[stage] = dat3[stage + 1, 2];
                loadIncrement[stage] = dat3[stage + 1, 3];
                startTime[stage] = dat3[stage + 1, 4];
            }

            // The row after the last stage holds the number of spectral terms, the drainage code
            // passed to SPECCON (2 drains both ends) and the water unit weight; per-layer drain
            // rows follow from row stageCount + 2.
            int termCount = (int)Conversion.Int(dat3[stageCount + 1, 0]);
            int drainageType = (int)Conversion.Int(dat3[stageCount + 1, 1]);
            double waterWeight = dat3[stageCount + 1, 2];
            for (int layer = 0; layer <= layerCount - 1; layer++)
            {
                drainSpacing[layer] = dat3[stageCount + 2 + layer, 0];
                drainRadius[layer] = dat3[stageCount + 2 + layer, 1];
                smearRatio[layer] = dat3[stageCount + 2 + layer, 2];
                permeabilityRatio[layer] = dat3[stageCount + 2 + layer, 3];
                hasDrain[layer] = (int)Conversion.Int(dat3[stageCount + 2 + layer, 4]);
                drainPattern[layer] = (int)Conversion.Int(dat3[stageCount + 2 + layer, 5]);
                drainFunction[layer] = (int)Conversion.Int(dat3[stageCount + 2 + layer, 6]);
            }

            // dat4 row 1 holds the output depths across its columns and row 3 the subtotal start
            // layers; further down only the first three subtotal starts and the first three
            // output-depth columns are used.
            int outputDepthCount = (int)Conversion.Int(dat4[0, 0]);
            double[] outputDepths = new double[outputDepthCount - 1 + 1];
            for (int k = 0; k <= outputDepthCount - 1; k++)
                outputDepths[k] = dat4[1, k];
            int subtotalCount = (int)Conversion.Int(dat4[2, 0]);
            double[] subtotalStart = new double[subtotalCount - 1 + 1];
            for (int k = 0; k <= subtotalCount - 1; k++)
                subtotalStart[k] = dat4[3, k];
            // Row 5 holds segmentCount + 1 pairs of first and last layer index, one pair per
            // segment; with segmentCount 0 nothing is read and one spectral solve covers all
            // layers.
            int segmentCount = (int)Conversion.Int(dat4[4, 0]);
            int[] segmentBounds = new int[2 * (segmentCount + 1)];
            double[] segmentDrainage = new double[segmentCount + 1];
            if (segmentCount != 0)
            {
                int boundLast = 2 * (segmentCount + 1) - 1;
                for (int k = 0; k <= boundLast; k++)
                    segmentBounds[k] = (int)Math.Round(dat4[5, k]);
            }

            // 39 time steps per replay: steps 0 to 7 split the ramp into 7 equal intervals and
            // steps 7 to 38 split the rest into 31. The literal 39 used for output rows must match
            // lastStep + 1.
            int lastStep = 38;
            double[] times;
            double[] appliedLoad = new double[lastStep + 1 + 1];
            double[] subThickness = new double[sublayerCount + 1];
            double[] subUnitWeight = new double[sublayerCount + 1];
            double[] subWaterWeight = new double[sublayerCount + 1];
            double[] subCr = new double[sublayerCount + 1];
            double[] subCc = new double[sublayerCount + 1];
            double[] subCalpha = new double[sublayerCount + 1];
            double[] subVoidTerm;
            double[] subRefTime = new double[sublayerCount + 1];
            double[,] overburden = new double[lastStep + 1 + 1, sublayerCount + 1];
            double[,] preconStress = new double[lastStep + 1 + 1, sublayerCount + 1];
            double[,] startStress = new double[lastStep + 1 + 1, sublayerCount + 1];
            double[,] yieldStress = new double[lastStep + 1 + 1, sublayerCount + 1];
            double[,] finalStress = new double[lastStep + 1 + 1, sublayerCount + 1];
            double[,] creepYieldStress = new double[lastStep + 1 + 1, sublayerCount + 1];
            double[,] creepOffset = new double[lastStep + 1 + 1, sublayerCount + 1];
            double[,] primaryStrain = new double[lastStep + 1 + 1, sublayerCount + 1];
            double[,] layerSettlement = new double[lastStep + 1 + 1, layerCount + 1];
            double[,] layerCompressibility = new double[lastStep + 1 + 1, layerCount + 1];
            double[,] stageCompressibility = new double[layerCount + 1, stageCount + 1];
            double[] finalCompressibility = new double[layerCount + 1];
            double[] radialRate = new double[layerCount + 1];
            double[,] equivalentTime = new double[lastStep + 1 + 1, sublayerCount + 1];
            double[,] creepTime = new double[lastStep + 1 + 1, sublayerCount + 1];
            double[,] creepStrainTotal = new double[lastStep + 1 + 1, sublayerCount + 1];
            double[,] undrainedCreep = new double[lastStep + 1 + 1, sublayerCount + 1];
            double[] influenceRadius = new double[layerCount - 1 + 1];
            double[] spacingRatio = new double[layerCount - 1 + 1];
            double[] drainFactor = new double[layerCount - 1 + 1];
            double[] cvRatio = new double[layerCount - 1 + 1];
            double[] chRatio = new double[layerCount - 1 + 1];
            double[] mvRatio = new double[layerCount - 1 + 1];
            double[,] porePressure = new double[lastStep + 1 + 1, layerCount + 1];
            double[,] previousPressure = new double[lastStep + 1 + 1, layerCount + 1];
            double[,] lastPressure = new double[lastStep + 1 + 1, layerCount + 1];
            double[,] totalDegree = new double[lastStep + 1 + 1, layerCount + 1];
            double[,] stageDegree = new double[lastStep + 1 + 1, layerCount + 1];
            double[] consolidationTime = new double[layerCount + 1];
            double[] creepStartTime = new double[layerCount + 1];
            double[,] creepElapsed = new double[lastStep + 1 + 1, sublayerCount + 1];
            double[,] creepStrain = new double[lastStep + 1 + 1, sublayerCount + 1];
            double[,] creepSettlementRaw = new double[lastStep + 1 + 1, sublayerCount + 1];
            double[,] creepSettlement = new double[lastStep + 1 + 1, sublayerCount + 1];
            double[,] secondarySettlement = new double[lastStep + 1 + 1, sublayerCount + 1];
            double[,] layerSecondary = new double[lastStep + 1 + 1, layerCount - 1 + 1];
            double[,] secondaryPart = new double[lastStep + 1 + 1, layerCount - 1 + 1];
            double[,] primaryPart = new double[lastStep + 1 + 1, layerCount - 1 + 1];
            double[,] layerTotal = new double[lastStep + 1 + 1, layerCount - 1 + 1];
            // Output rows are stage * 39 + step and columns are the replayed increment, so each
            // stage owns a block of 39 rows.
            double[,] stageSettlement = new double[(lastStep + 1) * stageCount + 1, stageCount + 1];
            double[,] frozenSecondary = new double[stageCount + 1, layerCount + 1];
            double[,] frozenPrimary = new double[stageCount + 1, layerCount + 1];
            double[,] strainAfterPrimary = new double[lastStep + 1 + 1, sublayerCount + 1];
            double[,] strainAfterSecondary = new double[lastStep + 1 + 1, sublayerCount + 1];
            // Column p holds each slice's strain left after replay p - 1 of the current stage;
            // column 0 is never written, since replay 0 starts from zero strain.
            double[,] priorPrimaryStrain = new double[sublayerCount + 1, stageCount + 1 + 1];
            double[,] priorSecondaryStrain = new double[sublayerCount + 1, stageCount + 1 + 1];

            stagePrimaryStrain = new double[sublayerCount + 1];
            stageSecondaryStrain = new double[sublayerCount + 1];
            settlementSum = new double[(lastStep + 1) * stageCount - 1 + 1];
            double[] settlementSum1 = new double[(lastStep + 1) * stageCount - 1 + 1];
            double[] settlementSum2 = new double[(lastStep + 1) * stageCount - 1 + 1];
            double[] settlementSum3 = new double[(lastStep + 1) * stageCount - 1 + 1];
            double[] pressureSum1 = new double[(lastStep + 1) * stageCount - 1 + 1];
            double[] pressureSum2 = new double[(lastStep + 1) * stageCount - 1 + 1];
            double[] pressureSum3 = new double[(lastStep + 1) * stageCount - 1 + 1];
            stagePressure1 = new double[(lastStep + 1) * stageCount - 1 + 1, stageCount - 1 + 1];
            double[,] stagePressure2 = new double[(lastStep + 1) * stageCount - 1 + 1, stageCount - 1 + 1];
            double[,] stagePressure3 = new double[(lastStep + 1) * stageCount - 1 + 1, stageCount - 1 + 1];
            double[,] stageSettlement1 = new double[(lastStep + 1) * stageCount + 1, stageCount + 1];
            double[,] stageSettlement2 = new double[(lastStep + 1) * stageCount + 1, stageCount + 1];
            double[,] stageSettlement3 = new double[(lastStep + 1) * stageCount + 1, stageCount + 1];
            subPrecon = new double[sublayerCount + 1];
            subVoidTerm = new double[sublayerCount + 1];
            // times is reused by every replay; its anchors and steps are rewritten before they are
            // read.
            times = new double[lastStep + 1];

            // Superposition over time: for each stage, every increment from 0 up to the stage
            // itself is recomputed on the stage's time axis, stored in its own column, and summed
            // at the end.
            for (int stage = 0; stage <= stageCount - 1; stage++)
            {
                for (int prior = 0; prior <= stage; prior++)
                {
                    for (int step = 0; step <= lastStep; step++)
                    {
                        if (stage == prior)
                        {
                            // Anchors are rewritten on every step so that intermediate steps can
                            // read times[step - 1]; the 0.001 start keeps the first time strictly
                            // positive.
                            times[0] = 0.001;
                            times[7] = Max(rampTime[stage], times[0]);
                            times[lastStep] = endTime[stage];
                        }
                        else
                        {
                            // For an earlier increment the axis is shifted by the gap between
                            // start times. Example: startTime 100 for the stage and 0 for prior,
                            // rampTime 10 and endTime 200 give anchors 100.001, 110 and 300.
                            times[0] = 0.001 + startTime[stage] - startTime[prior];
                            times[7] = Max(rampTime[stage] + startTime[stage] - startTime[prior], times[0]);
                            times[lastStep] = endTime[stage] + startTime[stage] - startTime[prior];
                        }

                        // Example: anchors 0.001 and 7.001 put steps 1 to 6 at 1.001, 2.001 and so
                        // on, one unit apart; steps 0, 7 and 38 keep their anchor values.
                        if (step < 7 & step > 0)
                            times[step] = times[step - 1] + (times[7] - times[0]) / 7d * 1d;
                        else if (step > 7 & step < lastStep)
                            times[step] = times[step - 1] + (times[lastStep] - times[7]) / 31d * 1d;

                        // Linear ramp measured on this axis: rampTime 10, loadIncrement 50 and
                        // time 5 give 25. With rampTime 0 the test fails for non-negative times,
                        // so the full increment applies without any division.
                        if (times[step] < rampTime[prior])
                            appliedLoad[step] = times[step] / rampTime[prior] * loadIncrement[prior];
                        else
                            appliedLoad[step] = loadIncrement[prior];
                    }

                    // Replay 0 starts from unstrained soil; later replays start from the strain
                    // the previous replay of this stage left in priorPrimaryStrain and
                    // priorSecondaryStrain.
                    if (prior == 0)
                    {
                        for (int k = 0; k <= Information.UBound(stagePrimaryStrain); k++)
                            stagePrimaryStrain[k] = 0d;
                        for (int k = 0; k <= Information.UBound(stageSecondaryStrain); k++)
                            stageSecondaryStrain[k] = 0d;
                    }
                    else
                    {
                        for (int k = 0; k <= Information.UBound(stagePrimaryStrain); k++)
                            stagePrimaryStrain[k] = priorPrimaryStrain[k, prior];
                        for (int k = 0; k <= Information.UBound(stageSecondaryStrain); k++)
                            stageSecondaryStrain[k] = priorSecondaryStrain[k, prior];
                    }

                    // First pass: effective stresses and primary strain for every step and slice,
                    // with slices numbered continuously across layers by sub.
                    for (int step = 0; step <= lastStep; step++)
                    {
                        int sub = 0;
                        {
                            for (int layer = 0; layer <= layerCount - 1; layer++)
                            {
                                double layerSum = 0;
                                {
                                    for (int part = 0; part <= sublayers[layer] - 1; part++)
                                    {
                                        // Slices are 0.5 thick and the last one takes the
                                        // remainder. Example: thickness 1.2 with 3 slices gives
                                        // 0.5, 0.5 and 0.2; a fourth slice would get 0.
                                        if (thickness[layer] - (part + 1) * 0.5 > 0d)
                                            subThickness[sub] = 0.5;
                                        else
                                        {
                                            if (0.5 * part > thickness[layer])
                                                subThickness[sub] = 0d;
                                            else
                                                subThickness[sub] = thickness[layer] - 0.5 * part;
                                        }

                                        subPrecon[sub] = precon[layer];
                                        subUnitWeight[sub] = unitWeight[layer];
                                        subWaterWeight[sub] = waterWeight;
                                        subCr[sub] = crIndex[layer];
                                        subCc[sub] = ccIndex[layer];
                                        subCalpha[sub] = calpha[layer];
                                        subVoidTerm[sub] = voidTerm[layer];
                                        subRefTime[sub] = refTime[layer];
                                        // Mid-slice submerged overburden: half of this slice plus
                                        // half of the slice above, taken as 0.5 thick, plus 0.1
                                        // per slice, which keeps the first value above zero for
                                        // the logarithms. Example: γ − γw of 8 with 0.5 slices
                                        // gives 2.1, then 6.2.
                                        if (sub == 0)
                                            overburden[step, sub] = (subUnitWeight[sub] - subWaterWeight[sub]) * subThickness[sub] / 2d + 0.1;
                                        else
                                            overburden[step, sub] = overburden[step, sub - 1] + (subUnitWeight[sub] - subWaterWeight[sub]) * subThickness[sub] / 2d + (subUnitWeight[sub - 1] - subWaterWeight[sub - 1]) * 0.5 / 2d + 0.1;
                                        // Preconsolidation stress blends the multiplied or added
                                        // precon value with the overburden, using exponents 1 −
                                        // Cr/Cc and Cr/Cc. Example: precon 2 of type 0, overburden
                                        // 10 and Cr/Cc 0.1 give 20^0.9 · 10^0.1 ≈ 18.7.
                                        if (preconType[layer] == 0)
                                            preconStress[step, sub] = Math.Pow(subPrecon[sub] * overburden[step, sub], 1d - subCr[sub] / subCc[sub]) * Math.Pow(overburden[step, sub], subCr[sub] / subCc[sub]);
                                        else
                                            preconStress[step, sub] = Math.Pow(subPrecon[sub] + overburden[step, sub], 1d - subCr[sub] / subCc[sub]) * Math.Pow(overburden[step, sub], subCr[sub] / subCc[sub]);
                                        // Later replays start from the overburden raised by
                                        // stageLoad of the increment before this one.
                                        if (prior == 0)
                                            startStress[step, sub] = overburden[step, sub];
                                        else
                                            startStress[step, sub] = overburden[step, sub] + stageLoad[prior - 1];
                                        // Yield stress is shifted along the log-stress line by the
                                        // strain already gathered. With zero prior strain and
                                        // start stress equal to the preconsolidation stress it
                                        // equals that stress; each unit of prior strain raises its
                                        // log10 by voidTerm / (Cc − Cr).
                                        yieldStress[step, sub] = Math.Pow(10d, (subVoidTerm[sub] * stagePrimaryStrain[sub] - (subCr[sub] * Math.Log10(startStress[step, sub]) - subCc[sub] * Math.Log10(preconStress[step, sub]))) / (subCc[sub] - subCr[sub]));
                                        finalStress[step, sub] = startStress[step, sub] + appliedLoad[step];
                                        // Same construction using the secondary strain. When the
                                        // final stress stays below it, creepOffset is the strain
                                        // gap along the Cc − Cr line; otherwise it is zero.
                                        creepYieldStress[step, sub] = Math.Pow(10d, (subVoidTerm[sub] * stageSecondaryStrain[sub] - (subCr[sub] * Math.Log10(startStress[step, sub]) - subCc[sub] * Math.Log10(preconStress[step, sub]))) / (subCc[sub] - subCr[sub]));
                                        if (finalStress[step, sub] > creepYieldStress[step, sub])
                                            creepOffset[step, sub] = 0d;
                                        else
                                            creepOffset[step, sub] = (subCc[sub] - subCr[sub]) / subVoidTerm[sub] * Math.Log10(creepYieldStress[step, sub] / finalStress[step, sub]);
                                        // Recompression with Cr up to yield, then Cc beyond it.
                                        // Example: Cr 0.05, Cc 0.5, voidTerm 2, start 10, yield 20
                                        // and final 40 give (0.025 + 0.25) · log10 2 ≈ 0.083.
                                        if (finalStress[step, sub] > yieldStress[step, sub])
                                            primaryStrain[step, sub] = subCr[sub] / subVoidTerm[sub] * Math.Log10(yieldStress[step, sub] / startStress[step, sub]) + subCc[sub] / subVoidTerm[sub] * Math.Log10(finalStress[step, sub] / yieldStress[step, sub]);
                                        else
                                            primaryStrain[step, sub] = subCr[sub] / subVoidTerm[sub] * Math.Log10(finalStress[step, sub] / startStress[step, sub]);
                                        // layerSettlement is rewritten after every slice, so it
                                        // holds the full layer sum once the layer's last slice is
                                        // done. The last step's compressibility becomes
                                        // finalCompressibility, the mv used in the spectral solve.
                                        layerSum += primaryStrain[step, sub] * subThickness[sub];
                                        sub = sub + 1;
                                        layerSettlement[step, layer] = layerSum;
                                        // Compressibility is settlement per unit applied load per
                                        // unit layer thickness.
                                        layerCompressibility[step, layer] = layerSettlement[step, layer] / appliedLoad[step] / thickness[layer];
                                        if (step == lastStep)
                                        {
                                            stageCompressibility[layer, prior] = layerCompressibility[lastStep, layer];
                                            finalCompressibility[layer] = stageCompressibility[layer, prior];
                                        }
                                    }
                                }
                            }
                        }
                    }

                    // Second pass: creep per slice. A slice gets NaN times when it has zero
                    // thickness or zero Cα, or when half the elapsed time is still below its
                    // reference time; later steps read NaN as no creep.
                    for (int step = 0; step <= lastStep; step++)
                    {
                        int sub = 0;
                        {
                            for (int layer = 0; layer <= layerCount - 1; layer++)
                            {
                                for (int part = 0; part <= sublayers[layer] - 1; part++)
                                {
                                    if (subThickness[sub] != 0d && subCalpha[sub] != 0d && times[step] / 2d >= subRefTime[sub])
                                    {
                                        // Below yield, equivalentTime is the time that would
                                        // already have produced creepOffset: refTime ·
                                        // 10^(voidTerm · offset / Cα) − refTime. Example: refTime
                                        // 1, voidTerm 2, offset 0.01 and Cα 0.01 give 99.
                                        if (finalStress[step, sub] < yieldStress[step, sub])
                                            equivalentTime[step, sub] = subRefTime[sub] * Math.Pow(10d, subVoidTerm[sub] * creepOffset[step, sub] / subCalpha[sub]) - subRefTime[sub];
                                        else
                                            equivalentTime[step, sub] = 0d;
                                        // Creep clock: half the elapsed time during the ramp, or
                                        // the time less half the ramp after it, both reduced by
                                        // refTime and shifted by equivalentTime.
                                        if (times[step] < rampTime[prior])
                                            creepTime[step, sub] = equivalentTime[step, sub] + times[step] / 2d - subRefTime[sub];
                                        else
                                            creepTime[step, sub] = equivalentTime[step, sub] + times[step] - rampTime[prior] / 2d - subRefTime[sub];
                                    }
                                    else
                                    {
                                        equivalentTime[step, sub] = double.NaN;
                                        creepTime[step, sub] = double.NaN;
                                    }

                                    // A NaN creep time, the marker above, also gives zero.
                                    if (!((subRefTime[sub] + creepTime[step, sub]) / subRefTime[sub] > 0d))
                                        creepStrainTotal[step, sub] = 0d;
                                    else
                                        creepStrainTotal[step, sub] = subCalpha[sub] / subVoidTerm[sub] * Math.Log10((subRefTime[sub] + creepTime[step, sub]) / subRefTime[sub]);
                                    // Undrained creep is kept only for the stage's own increment;
                                    // replays of earlier increments contribute through frozen
                                    // values instead.
                                    if (prior == stage)
                                    {
                                        if (!(subThickness[sub] * creepStrainTotal[step, sub] == 0d))
                                        {
                                            // Offsets above 1E+06 give no creep. The strain is
                                            // scaled by 1 / (1 + strain / 1E+06), which is near 1
                                            // for ordinary strains (0.02 becomes 0.0199999996);
                                            // then the offset is removed and the result is
                                            // multiplied by slice thickness.
                                            if (creepOffset[step, sub] <= 1E+06)
                                            {
                                                if (times[step] / 2d < subRefTime[sub])
                                                    undrainedCreep[step, sub] = 0d;
                                                else
                                                    undrainedCreep[step, sub] = (creepStrainTotal[step, sub] / (1d + creepStrainTotal[step, sub] / 1E+06) - creepOffset[step, sub]) * subThickness[sub];
                                            }
                                            else
                                            {
                                                undrainedCreep[step, sub] = 0d;
                                            }
                                        }
                                        else
                                        {
                                            undrainedCreep[step, sub] = 0d;
                                        }
                                    }
                                    else
                                    {
                                        undrainedCreep[step, sub] = 0d;
                                    }

                                    sub = sub + 1;
                                }
                            }
                        }
                    }

                    // Drain geometry per layer; layers of zero thickness are skipped and keep the
                    // values from the previous replay.
                    for (int layer = 0; layer <= layerCount - 1; layer++)
                    {
                        if (!(thickness[layer] == 0d))
                        {
                            // drainPattern 0 gives an influence radius of 0.525 times the spacing;
                            // any other value gives 0.564 times.
                            if (drainPattern[layer] == 0)
                                influenceRadius[layer] = 0.525 * drainSpacing[layer];
                            else
                                influenceRadius[layer] = 0.564 * drainSpacing[layer];
                            spacingRatio[layer] = influenceRadius[layer] / drainRadius[layer];
                            // drainFunction picks the smear model for the drain factor; a value
                            // outside 0 to 4 leaves drainFactor as it was, which is zero at first.
                            if (drainFunction[layer] == 0)
                                drainFactor[layer] = MuI(spacingRatio[layer], smearRatio[layer], permeabilityRatio[layer]);
                            else if (drainFunction[layer] == 1)
                                drainFactor[layer] = MuC(spacingRatio[layer], smearRatio[layer], permeabilityRatio[layer]);
                            else if (drainFunction[layer] == 2)
                                drainFactor[layer] = MuL(spacingRatio[layer], smearRatio[layer], permeabilityRatio[layer]);
                            else if (drainFunction[layer] == 3)
                                drainFactor[layer] = muP(spacingRatio[layer], smearRatio[layer], permeabilityRatio[layer]);
                            else if (drainFunction[layer] == 4)
                                drainFactor[layer] = muLX(spacingRatio[layer], smearRatio[layer], permeabilityRatio[layer]);
                            // radialRate is ch / re² / μ, and zero for a layer without a drain.
                            // The ratios compare each layer with layer 0, and SPECCON receives
                            // them as kv, kh and mv.
                            if (hasDrain[layer] == 1)
                                radialRate[layer] = chCoef[layer] / Math.Pow(influenceRadius[layer], 2d) / drainFactor[layer];
                            else
                                radialRate[layer] = 0d;
                            cvRatio[layer] = cvCoef[layer] / cvCoef[0];
                            chRatio[layer] = radialRate[layer] / radialRate[0];
                            mvRatio[layer] = finalCompressibility[layer] / finalCompressibility[0];
                        }
                    }

                    // Whole-profile time factors come from layer 0: cv / (H² · mv · γw), and 2 ·
                    // radialRate / (mv · γw) when layer 0 has a drain. SPECCON multiplies them by
                    // each layer's ratios.
                    double verticalFactor = cvCoef[0] / Math.Pow(totalThickness, 2d) / finalCompressibility[0] / waterWeight;
                    double radialFactor;
                    if (hasDrain[0] == 1)
                        radialFactor = 2d * radialRate[0] / finalCompressibility[0] / waterWeight;
                    else
                        radialFactor = 0d;

                    {
                        // Recomputed on every replay, with the same result each time.
                        for (int layer = 0; layer <= layerCount - 1; layer++)
                        {
                            // depths.top holds the depth of the top of each layer, built as a running
                            // sum of thicknesses. Segment depth ranges are matched against it.
                            if (layer == 0)
                                depths.top[layer] = 0d;
                            else
                                depths.top[layer] = depths.top[layer - 1] + thickness[layer - 1];
                        }
                    }

                    // One row per time step plus a spare; columns for each layer's average
                    // pressure, each output depth and one extra.
                    double[,] pressureGrid = new double[times.GetLength(0) + 1, layerCount + outputDepths.GetLength(0) + 1];
                    // A NaN factor is replaced by 0, leaving only the radial term in the solve.
                    if (double.IsNaN(verticalFactor))
                        verticalFactor = 0d;
                    if (segmentCount == 0)
                    {
                        // SPECCON returns pressures for a unit load; scaling by the increment
                        // gives this replay's pressures.
                        var spectral = SPECCON(verticalFactor, radialFactor, drainageType, rampTime[prior], termCount, thickness, cvRatio, chRatio, mvRatio, times, outputDepths);
                        for (int row = 0; row <= spectral.GetLength(0) - 1; row++)
                        {
                            for (int col = 0; col <= spectral.GetLength(1) - 1; col++)
                                spectral[row, col] = spectral[row, col] * loadIncrement[prior];
                        }

                        {
                            // Solver rows start at 1, after its header row, and its layer columns
                            // start at 1, after the time column. Depth columns start at nlay + 2,
                            // past the whole-depth average, so grid column c takes solver column c
                            // + 2 and the last grid column takes the solver's spare column.
                            for (int row = 0; row <= times.GetLength(0) - 1; row++)
                            {
                                {
                                    for (int layer = 0; layer <= layerCount - 1; layer++)
                                        pressureGrid[row, layer] = spectral[row + 1, layer + 1];
                                }

                                {
                                    for (int col = layerCount; col <= pressureGrid.GetLength(1) - 1; col++)
                                        pressureGrid[row, col] = spectral[row + 1, col + 2];
                                }
                            }
                        }
                    }
                    else
                    {
                        // Segment path: each group of layers is solved on its own and writes its
                        // own layer columns and output depths. appendPoints becomes 0 for good
                        // once a later segment matches from depth index 0; pointOffset counts the
                        // depth columns already filled.
                        int appendPoints = 1;
                        int pointOffset = 0;
                        for (int seg = 0; seg <= segmentCount; seg++)
                        {
                            // Each segment is a new object copied from the previous one; it shares
                            // the single depths object and gets its own firstLayer.
                            segment = new Segment(segment);
                            segment.depths = depths;
                            // Interior segments are solved drained at both ends (code 2); the last
                            // one is drained at both ends only when drainageType is 2, otherwise
                            // at the top only.
                            if (seg == segmentCount)
                            {
                                if (drainageType == 2)
                                    segmentDrainage[seg] = 2d;
                                else
                                    segmentDrainage[seg] = 1d;
                            }
                            else
                            {
                                segmentDrainage[seg] = 2d;
                            }

                            segment.firstLayer = segmentBounds[2 * seg];
                            int segEnd = segmentBounds[2 * seg + 1];
                            // Slices of the per-layer arrays from firstLayer to segEnd inclusive;
                            // bounds 2 and 4 give 3 entries each.
                            var segThickness = thickness.Skip(segment.firstLayer).Take(segEnd - segment.firstLayer + 1).ToArray();
                            var segCvRatio = cvRatio.Skip(segment.firstLayer).Take(segEnd - segment.firstLayer + 1).ToArray();
                            var segChRatio = chRatio.Skip(segment.firstLayer).Take(segEnd - segment.firstLayer + 1).ToArray();
                            var segMvRatio = mvRatio.Skip(segment.firstLayer).Take(segEnd - segment.firstLayer + 1).ToArray();
                            int firstPoint = 0;
                            {
                                // firstPoint is the first output depth at or below the segment
                                // top. Example: depths 0, 2 and 5 with the top at 3 give 2; if no
                                // depth qualifies, the loop leaves 1.
                                for (int k = 0; k <= outputDepths.GetLength(0) - 1; k++)
                                {
                                    if (outputDepths[k] >= segment.depths.top[segment.firstLayer])
                                    {
                                        firstPoint = k;
                                        break;
                                    }

                                    firstPoint = 1;
                                }
                            }

                            {
                                if (!(seg == segmentCount))
                                {
                                    // lastPoint is the last output depth above the next segment's
                                    // top, or exactly at it. Example: depths 0, 2, 5 and 8 give 2
                                    // with the next top at 5 and 1 with it at 4; if no depth
                                    // reaches it, the last index is kept.
                                    for (int k = 0; k <= outputDepths.GetLength(0) - 1; k++)
                                    {
                                        if (outputDepths[k] >= segment.depths.top[segEnd + 1])
                                        {
                                            lastPoint = outputDepths[k] == segment.depths.top[segEnd + 1] ? k : k - 1;
                                            break;
                                        }

                                        lastPoint = k;
                                    }
                                }
                                else
                                {
                                    lastPoint = outputDepths.GetLength(0) - 1;
                                }
                            }

                            double[] segPoints;
                            // The first segment passes its depths as given; later segments measure
                            // them from their own top, so depth 6 under a top at 4 becomes 2. When
                            // firstPoint is 0, a zeroed array of the same size is passed and no
                            // depth columns are appended from then on.
                            if (seg == 0)
                                segPoints = outputDepths.Skip(firstPoint).Take(lastPoint - firstPoint + 1).ToArray();
                            else
                            {
                                if (firstPoint == 0)
                                {
                                    segPoints = new double[lastPoint - firstPoint + 1];
                                    appendPoints = 0;
                                }
                                else
                                {
                                    segPoints = outputDepths.Skip(firstPoint).Take(lastPoint - firstPoint + 1).Select(segment.DepthBelowTop).ToArray();
                                }
                            }

                            int segLayerCount = segThickness.Length;
                            // The vertical factor scales with 1/H², so it is rescaled to the
                            // segment's own thickness: a profile of 10 with a segment of 4
                            // multiplies it by 6.25.
                            var spectral = SPECCON(verticalFactor * Math.Pow(totalThickness / segThickness.Sum(), 2d), radialFactor, (int)Math.Round(segmentDrainage[seg]), rampTime[prior], termCount, segThickness, segCvRatio, segChRatio, segMvRatio, times, segPoints);
                            for (int row = 0; row <= spectral.GetLength(0) - 1; row++)
                            {
                                for (int col = 0; col <= spectral.GetLength(1) - 1; col++)
                                    spectral[row, col] = spectral[row, col] * loadIncrement[prior];
                            }

                            {
                                // As in the single-solve path, the solver output is read one row
                                // and one column in. Each segment fills only its own layer columns.
                                for (int row = 0; row <= times.GetLength(0) - 1; row++)
                                {
                                    for (int layer = segment.firstLayer; layer <= segEnd; layer++)
                                        pressureGrid[row, layer] = spectral[row + 1, layer - segment.firstLayer + 1];
                                }
                            }

                            // Depth columns go after all layer columns, at pointOffset; solver
                            // depth columns start at segLayerCount + 2, past the time, layer and
                            // average columns. checked makes an overflow of the offset throw
                            // OverflowException.
                            if (appendPoints == 1)
                            {
                                for (int row = 0; row <= times.GetLength(0) - 1; row++)
                                {
                                    for (int k = 0; k <= Information.UBound(segPoints); k++)
                                    {
                                        pressureGrid[row, layerCount + pointOffset + k] = spectral[row + 1, segLayerCount + k + 2];
                                    }
                                }

                                pointOffset = checked(pointOffset + segPoints.Length);
                            }
                        }
                    }

                    // Only the first three output-depth columns are kept as pressure series, one
                    // column per replayed increment.
                    for (int step = 0; step <= lastStep; step++)
                    {
                        for (int layer = 0; layer <= layerCount - 1; layer++)
                            porePressure[step, layer] = pressureGrid[step, layer];
                        stagePressure1[stage * 39 + step, prior] = pressureGrid[step, layerCount];
                        stagePressure2[stage * 39 + step, prior] = pressureGrid[step, layerCount + 1];
                        stagePressure3[stage * 39 + step, prior] = pressureGrid[step, layerCount + 2];
                    }

                    // previousPressure sums the pressures of the replays already done this stage,
                    // and lastPressure is the one just before. After an increment of 0 or less,
                    // each added pressure is held no lower than that increment: previous 0, last
                    // −30 and increment −20 give −20.
                    for (int step = 0; step <= lastStep; step++)
                    {
                        for (int layer = 0; layer <= layerCount - 1; layer++)
                        {
                            if (prior == 0)
                                previousPressure[step, layer] = 0d;
                            else if (loadIncrement[prior - 1] > 0d)
                                previousPressure[step, layer] = previousPressure[step, layer] + lastPressure[step, layer];
                            else
                                previousPressure[step, layer] = Max(previousPressure[step, layer] + lastPressure[step, layer], previousPressure[step, layer] + loadIncrement[prior - 1]);
                            lastPressure[step, layer] = porePressure[step, layer];
                        }
                    }

                    for (int step = 0; step <= lastStep; step++)
                    {
                        for (int layer = 0; layer <= layerCount - 1; layer++)
                        {
                            // Degrees are clamped to 0 to 1: stageLoad 100, earlier pressure 10
                            // and current 20 give a total degree of 0.7 and a stage degree of 0.8.
                            // A NaN ratio passes through, since Min and Max return their first
                            // argument when the comparison fails.
                            totalDegree[step, layer] = Max(Min(1d - (previousPressure[step, layer] + porePressure[step, layer]) / stageLoad[prior], 1), 0d);
                            stageDegree[step, layer] = Max(Min(1d - porePressure[step, layer] / stageLoad[prior], 1), 0d);
                        }
                    }

                    // Consolidation time is the time one step before the total degree first
                    // exceeds 0.98; it is 0 if that happens at step 0 and the end time if it never
                    // does.
                    for (int layer = 0; layer <= layerCount - 1; layer++)
                    {
                        consolidationTime[layer] = times[lastStep];
                        for (int step = 0; step <= lastStep; step++)
                        {
                            if (totalDegree[step, layer] > 0.98)
                            {
                                if (step == 0)
                                    consolidationTime[layer] = 0d;
                                else
                                    consolidationTime[layer] = times[step - 1];
                                break;
                            }
                        }
                    }

                    // Each layer's creep start is its consolidation time less half this replay's
                    // ramp. It is set when any of the layer's slices, at any step, has an offset
                    // of at most 1E+06; otherwise it keeps the value from an earlier replay, zero
                    // at first.
                    for (int step = 0; step <= lastStep; step++)
                    {
                        int sub = 0;
                        {
                            for (int layer = 0; layer <= layerCount - 1; layer++)
                            {
                                for (int part = 0; part <= sublayers[layer] - 1; part++)
                                {
                                    if (creepOffset[step, sub] <= 1E+06)
                                        creepStartTime[layer] = consolidationTime[layer] - rampTime[prior] / 2d;
                                    sub = sub + 1;
                                }
                            }
                        }
                    }

                    // Third pass: drained creep. Elapsed creep time counts from the creep start,
                    // advanced by equivalentTime scaled by creepStart / refTime; before the start
                    // it is 0.
                    for (int step = 0; step <= lastStep; step++)
                    {
                        int sub = 0;
                        {
                            for (int layer = 0; layer <= layerCount - 1; layer++)
                            {
                                for (int part = 0; part <= sublayers[layer] - 1; part++)
                                {
                                    if (times[step] >= creepStartTime[layer])
                                    {
                                        if (double.IsNaN(equivalentTime[step, sub]))
                                            creepElapsed[step, sub] = double.NaN;
                                        else
                                        {
                                            creepElapsed[step, sub] = equivalentTime[step, sub] * creepStartTime[layer] / subRefTime[sub] + times[step] - rampTime[prior] / 2d - creepStartTime[layer];
                                        }
                                    }
                                    else
                                    {
                                        creepElapsed[step, sub] = 0d;
                                    }

                                    // A non-positive log argument gives 0. A NaN elapsed time
                                    // gives a NaN log, which is then reset to 0.
                                    if (1d + creepElapsed[step, sub] / creepStartTime[layer] <= 0d)
                                        creepStrain[step, sub] = 0d;
                                    else
                                        creepStrain[step, sub] = subCalpha[sub] / subVoidTerm[sub] * Math.Log10(1d + creepElapsed[step, sub] / creepStartTime[layer]);
                                    if (double.IsNaN(creepStrain[step, sub]))
                                        creepStrain[step, sub] = 0d;
                                    // Drained creep counts only for the stage's own increment,
                                    // after the ramp, once the total degree reaches 0.98 and
                                    // creepTime has reached the creep start, and once time has
                                    // passed half the ramp plus refTime. That last test gives NaN
                                    // on failure, which the clamp below turns into 0.
                                    if (prior == stage)
                                    {
                                        if (!(creepStrain[step, sub] * subThickness[sub] == 0d))
                                        {
                                            if (creepOffset[step, sub] <= 1E+06)
                                            {
                                                if (times[step] >= rampTime[prior])
                                                {
                                                    if (totalDegree[step, layer] >= 0.98)
                                                    {
                                                        // A NaN creepTime fails this comparison, so slices
                                                        // without creep get 0.
                                                        if (creepStartTime[layer] <= creepTime[step, sub])
                                                        {
                                                            if (times[step] >= rampTime[prior] / 2d + subRefTime[sub])
                                                                creepSettlementRaw[step, sub] = creepStrain[step, sub] / (1d + creepStrain[step, sub] / 1E+06) * subThickness[sub] - subThickness[sub] * creepOffset[step, sub];
                                                            else
                                                            {
                                                                creepSettlementRaw[step, sub] = double.NaN;
                                                            }
                                                        }
                                                        else
                                                        {
                                                            creepSettlementRaw[step, sub] = 0d;
                                                        }
                                                    }
                                                    else
                                                    {
                                                        creepSettlementRaw[step, sub] = 0d;
                                                    }
                                                }
                                                else
                                                {
                                                    creepSettlementRaw[step, sub] = 0d;
                                                }
                                            }
                                            else
                                            {
                                                creepSettlementRaw[step, sub] = 0d;
                                            }
                                        }
                                        else
                                        {
                                            creepSettlementRaw[step, sub] = 0d;
                                        }
                                    }
                                    else
                                    {
                                        creepSettlementRaw[step, sub] = 0d;
                                    }

                                    // Negative values are clipped to 0, and NaN also becomes 0
                                    // because Max(0, NaN) returns 0.
                                    creepSettlement[step, sub] = Max(0d, creepSettlementRaw[step, sub]);
                                    sub = sub + 1;
                                }
                            }
                        }
                    }

                    for (int step = 0; step <= lastStep; step++)
                    {
                        int sub = 0;
                        {
                            for (int layer = 0; layer <= layerCount - 1; layer++)
                            {
                                var layerCreepSum = 0d;
                                {
                                    for (int part = 0; part <= sublayers[layer] - 1; part++)
                                    {
                                        // Secondary settlement blends undrained and drained creep
                                        // by w·U^p of the total degree. Example: weightFactor 0.5,
                                        // weightExponent 1 and U 0.8 take 0.4 of the undrained
                                        // value and 0.6 of the drained value.
                                        secondarySettlement[step, sub] = weightFactor * Math.Pow(totalDegree[step, layer], weightExponent) * undrainedCreep[step, sub] + (1d - weightFactor * Math.Pow(totalDegree[step, layer], weightExponent)) * creepSettlement[step, sub];
                                        layerCreepSum += secondarySettlement[step, sub];
                                        sub = sub + 1;
                                    }
                                }

                                layerSecondary[step, layer] = layerCreepSum;
                            }
                        }
                    }

                    // Per-step totals. The stage's own increment uses this replay's primary and
                    // secondary values. An earlier increment uses the values frozen at the end of
                    // its own stage, so those stay fixed while stageDegree still scales the
                    // primary part.
                    for (int step = 0; step <= lastStep; step++)
                    {
                        var total = 0d;
                        var subtotal1 = 0d;
                        var subtotal2 = 0d;
                        var subtotal3 = 0d;
                        {
                            for (int layer = 0; layer <= layerCount - 1; layer++)
                            {
                                if (prior == stage)
                                {
                                    secondaryPart[step, layer] = layerSecondary[step, layer];
                                    primaryPart[step, layer] = layerSettlement[step, layer];
                                }
                                else
                                {
                                    secondaryPart[step, layer] = frozenSecondary[prior, layer];
                                    primaryPart[step, layer] = frozenPrimary[prior, layer];
                                }

                                layerTotal[step, layer] = stageDegree[step, layer] * primaryPart[step, layer] + secondaryPart[step, layer];
                                total += layerTotal[step, layer];
                                // A subtotal includes the layers whose index is at least its
                                // start. Example: starts 0, 2 and 3 with 4 layers sum layers 0–3,
                                // 2–3 and 3.
                                if (layer >= subtotalStart[0])
                                    subtotal1 += layerTotal[step, layer];
                                if (layer >= subtotalStart[1])
                                    subtotal2 += layerTotal[step, layer];
                                if (layer >= subtotalStart[2])
                                    subtotal3 += layerTotal[step, layer];
                            }
                        }

                        stageSettlement[stage * 39 + step, prior] = total;
                        stageSettlement1[stage * 39 + step, prior] = subtotal1;
                        stageSettlement2[stage * 39 + step, prior] = subtotal2;
                        stageSettlement3[stage * 39 + step, prior] = subtotal3;
                    }

                    // Frozen at the last step while prior equals stage. Stages run in increasing
                    // order, so a later stage that replays this increment finds these values
                    // already set.
                    if (prior == stage)
                    {
                        for (int layer = 0; layer <= layerCount - 1; layer++)
                        {
                            frozenSecondary[prior, layer] = secondaryPart[lastStep, layer];
                            frozenPrimary[prior, layer] = primaryPart[lastStep, layer];
                        }
                    }

                    // Strain carried forward: primary strain is added to the starting strain, and
                    // secondary settlement is turned back into strain by dividing by slice
                    // thickness.
                    for (int step = 0; step <= lastStep; step++)
                    {
                        int sub = 0;
                        {
                            for (int layer = 0; layer <= layerCount - 1; layer++)
                            {
                                for (int part = 0; part <= sublayers[layer] - 1; part++)
                                {
                                    strainAfterPrimary[step, sub] = stagePrimaryStrain[sub] + primaryStrain[step, sub];
                                    strainAfterSecondary[step, sub] = strainAfterPrimary[step, sub] + secondarySettlement[step, sub] / subThickness[sub];
                                    sub = sub + 1;
                                }
                            }
                        }
                    }

                    // The last step's strains seed the next replay of the same stage through
                    // column prior + 1.
                    int subIndex = 0;
                    {
                        for (int layer = 0; layer <= layerCount - 1; layer++)
                        {
                            for (int part = 0; part <= sublayers[layer] - 1; part++)
                            {
                                priorPrimaryStrain[subIndex, prior + 1] = strainAfterPrimary[lastStep, subIndex];
                                priorSecondaryStrain[subIndex, prior + 1] = strainAfterSecondary[lastStep, subIndex];
                                subIndex = subIndex + 1;
                            }
                        }
                    }
                }
            }

            // Each output row sums the contributions of all increments; columns of increments
            // later than the row's stage were never written and stay 0.
            int rowLast = (lastStep + 1) * stageCount - 1;
            for (int row = 0; row <= rowLast; row++)
            {
                int stageLast = stageCount - 1;
                for (int prior = 0; prior <= stageLast; prior++)
                {
                    settlementSum[row] = settlementSum[row] + stageSettlement[row, prior];
                    settlementSum1[row] = settlementSum1[row] + stageSettlement1[row, prior];
                    settlementSum2[row] = settlementSum2[row] + stageSettlement2[row, prior];
                    settlementSum3[row] = settlementSum3[row] + stageSettlement3[row, prior];
                    pressureSum1[row] = pressureSum1[row] + stagePressure1[row, prior];
                    pressureSum2[row] = pressureSum2[row] + stagePressure2[row, prior];
                    pressureSum3[row] = pressureSum3[row] + stagePressure3[row, prior];
                }
            }

            // res_s is built from the total and the three subtotals, and res_p from the three
            // pressure series, passed to concat_v in that order.
            double[] settlementPart1 = concat_v(settlementSum, settlementSum1);
            double[] settlementPart2 = concat_v(settlementSum2, settlementSum3);
            res_s = concat_v(settlementPart1, settlementPart2);
            double[] pressurePart = concat_v(pressureSum1, pressureSum2);
            res_p = concat_v(pressurePart, pressureSum3);
        }

        /// <summary>
        /// VB-style Min: b only when it is smaller than a, else a.
        /// </summary>
        public static double Min(double a, double b)
        {
            // When a is NaN the test fails and NaN is returned, so Min(NaN, 1) is NaN.
            return b < a ? b : a;
        }

        /// <summary>
        /// VB-style Max: b only when it is greater than a, else a, so Max(0, NaN) is 0.
        /// </summary>
        public static double Max(double a, double b)
        {
            // Max(NaN, 0) is likewise NaN, because the test fails and a is returned.
            return b > a ? b : a;
        }

        /// <summary>
        /// The depth of the top of each layer, shared by the segments of simplified_b.
        /// </summary>
        public sealed class LayerDepths
        {
            /// <summary>
            /// Index l is the depth of the top of layer l; simplified_b sizes it layerCount + 1 and
            /// fills the first layerCount entries.
            /// </summary>
            public double[] top;

            public LayerDepths(LayerDepths other)
            {
                // Copies the reference, so both objects share one top array; with null, top stays
                // null.
                if (other != null)
                    top = other.top;
            }
        }

        /// <summary>
        /// A segment of simplified_b: the layer depths and the segment's first layer.
        /// </summary>
        public sealed class Segment
        {
            public LayerDepths depths;
            public int firstLayer;

            /// <summary>
            /// Copies both fields; the copy points at the same LayerDepths object as its source.
            /// </summary>
            public Segment(Segment other)
            {
                if (other != null)
                {
                    depths = other.depths;
                    firstLayer = other.firstLayer;
                }
            }

            // The depth measured from the top of the segment.
            public double DepthBelowTop(double depth)
            {
                // Example: with the first layer's top at 4, a depth of 6 gives 2.
                return depth - depths.top[firstLayer];
            }
        }

        /// <summary>
        /// Drain factor μ of equal-strain radial consolidation, with n = re/rw and y = r/rw:
        /// 1/(n²(n² − 1)) · ∫ from 1 to n of (kh/k(y)) · (n² − y²)² / y dy. smearRatio(y) gives
        /// kh/k inside the smear zone y &lt; s; beyond it, and beyond the cell's edge n, k is kh.
        /// </summary>
        private static double DrainFactor(double n, double s, Func<double, double> smearRatio)
        {
            // Inside the smear zone the integrand carries kh/k. Cutting at min(s, n) lets a smear
            // zone wider than the cell fill it, and the outer integral is then empty. Each piece
            // uses 128-point Gauss–Legendre.
            double edge = Math.Min(s, n);
            Func<double, double> cell = y => Math.Pow(n * n - y * y, 2d) / y;
            double integral = Integrate.GaussLegendre(y => smearRatio(y) * cell(y), 1d, edge, 128) + Integrate.GaussLegendre(cell, edge, n, 128);
            // With no smear the integral is n⁴ ln n − n²(n² − 1) + (n⁴ − 1)/4, so μ is close to ln
            // n − 3/4 for large n, about 2.25 at n = 20.
            return integral / (n * n * (n * n - 1d));
        }

        // Ideal drain, no smear.
        public static double MuI(double n, double s, double kap)
        {
            // Passing s = 1 makes the smear integral run from 1 to 1, so only the undisturbed part
            // remains; s and kap are ignored.
            return DrainFactor(n, 1d, y => 1d);
        }

        // Constant smear zone: k = kh/kap for y < s.
        public static double MuC(double n, double s, double kap)
        {
            // kap multiplies the integrand throughout the zone: kap 2 doubles its contribution
            // from y = 1 to s.
            return DrainFactor(n, s, y => kap);
        }

        // Linear smear zone: k rises from kh/kap at the drain to kh at y = s.
        public static double MuL(double n, double s, double kap)
        {
            // kh/k runs from kap at y = 1 down to 1 at y = s. Example: kap 3, s 3 and y 2 give 1 /
            // (1/3 + 2/3 · 1/2) = 1.5.
            return DrainFactor(n, s, y => 1d / (1d / kap + (1d - 1d / kap) * (y - 1d) / (s - 1d)));
        }

        // Parabolic smear zone, level with kh at y = s.
        public static double muP(double n, double s, double kap)
        {
            // kh/k is kap at y = 1 and 1 at y = s. Example: kap 2, s 3 and y 2 give 1 / (1 − 0.5 ·
            // 0.25) ≈ 1.14.
            return DrainFactor(n, s, y => 1d / (1d - (1d - 1d / kap) * Math.Pow((s - y) / (s - 1d), 2d)));
        }

        // Linear smear zones that overlap those of the neighbouring drains (s > n): the line of
        // MuL, cut at the cell's edge, so k never gets back to kh.
        public static double muLX(double n, double s, double kap)
        {
            // Example: kap 3, s 30 and n 20 give kh/k at the cell edge of 1 / (1/3 + 2/3 · 19/29)
            // ≈ 1.3, not 1.
            return MuL(n, s, kap);
        }

        /// <summary>
        /// Spectral solution for the excess pore pressure under a unit load in layered soil, with
        /// vertical flow and radial flow to drains. With Z = depth/H, layer l between Zs[l] and
        /// Zs[l + 1] with the ratios kv, kh and mv:
        /// mv·∂u/∂t = dTv·∂/∂Z(kv·∂u/∂Z) − dTh·kh·u + mv·dσ/dt, σ = t/tc up to tc and 1 after (tc = 0:
        /// applied at once). u = Σ A_i(t)·sin(m_i·Z), drained at the top, and at the base too when
        /// drn is 2. Rows: a header row (zeros), then one row per time: the time, the average u of
        /// each layer (u at its depth for a layer of zero thickness), the average u over the whole
        /// depth, u at each depth z, and a spare column.
        /// </summary>
        public static double[,] SPECCON(double dTv, double dTh, int drn, double tc, int neig, double[] h, double[] kv, double[] kh, double[] mv, double[] t, double[] z)
        {
            // Inputs are stored in module-level fields rather than locals, so each call replaces
            // the values left by the previous one; only the returned array belongs to this call.
            Module1.dTv = dTv;
            Module1.dTh = dTh;
            Module1.drn = drn;
            Module1.tc = tc;
            eigs = neig;
            nlay = h.Length;
            double depth = h.Sum();
            // Zs holds layer boundaries as fractions of the total depth, built as a running sum
            // from Zs[0], which this method does not set; thicknesses 2 and 3 give steps of 0.4
            // and 0.6.
            for (int layer = 0; layer <= nlay - 1; layer++)
            {
                Zs[layer + 1] = Zs[layer] + h[layer] / depth;
                kvs[layer] = kv[layer];
                ets[layer] = kh[layer];
                mvs[layer] = mv[layer];
            }

            // Eigenvalues of the uniform case: iπ for drainage at both ends, (2i + 1)π/2 for the
            // top only, so π/2, 3π/2 and 5π/2 for the first three. All are positive, which
            // SinIntegral needs.
            m = new double[eigs];
            for (int i = 0; i <= eigs - 1; i++)
                m[i] = drn == 2 ? (i + 1) * Math.PI : (2 * i + 1) * Math.PI / 2d;

            // mm is Γ, mp is Ψ and theta is θ, each integral taken over every layer in closed form;
            // layerSin keeps each layer's sine integral for the layer averages below.
            mm = new double[eigs, eigs];
            mp = new double[eigs, eigs];
            double[] theta = new double[eigs];
            double[,] layerSin = new double[nlay, eigs];
            for (int layer = 0; layer <= nlay - 1; layer++)
            {
                for (int i = 0; i <= eigs - 1; i++)
                {
                    // layerSin[l, i] is the integral of sin(m_i·Z) over layer l; θ_i sums it
                    // weighted by mv.
                    layerSin[layer, i] = SinIntegral(m[i], Zs[layer], Zs[layer + 1]);
                    theta[i] += mvs[layer] * layerSin[layer, i];
                    for (int j = 0; j <= eigs - 1; j++)
                    {
                        // Products use sin a·sin b = (cos(a − b) − cos(a + b))/2 and cos a·cos b =
                        // (cos(a − b) + cos(a + b))/2. Γ takes the first with mv. Ψ takes the
                        // second with dTv·kv·m_i·m_j from the Z-derivatives, plus the first with
                        // dTh·kh for radial flow.
                        double minus = CosIntegral(m[i] - m[j], Zs[layer], Zs[layer + 1]);
                        double plus = CosIntegral(m[i] + m[j], Zs[layer], Zs[layer + 1]);
                        mm[i, j] += mvs[layer] * (minus - plus) / 2d;
                        mp[i, j] += dTv * kvs[layer] * m[i] * m[j] * (minus + plus) / 2d;
                        if (dTh != 0d)
                            mp[i, j] += dTh * ets[layer] * (minus - plus) / 2d;
                    }
                }
            }

            // Γ·dA/dt + Ψ·A = θ·dσ/dt is decoupled through the eigen decomposition of Γ⁻¹Ψ: with
            // eigenvectors E, A = E·B and each B_i follows its own eigenvalue. start is E⁻¹Γ⁻¹θ,
            // and only the real parts of the eigenvalues are kept.
            var gammaInverse = Matrix<double>.Build.DenseOfArray(mm).Inverse();
            var evd = (gammaInverse * Matrix<double>.Build.DenseOfArray(mp)).Evd();
            vals = evd.EigenValues.Select(e => e.Real).ToArray();
            var start = evd.EigenVectors.Inverse() * gammaInverse * Vector<double>.Build.DenseOfArray(theta);

            double[,] result = new double[t.Length + 1, nlay + z.Length + 3];
            for (int row = 0; row <= t.Length - 1; row++)
            {
                // Response of each mode to the loading: a unit step decays as e^(−λt); a ramp
                // builds up as (1 − e^(−λt))/(λ·tc) and after tc decays as (e^(−λ(t − tc)) −
                // e^(−λt))/(λ·tc). Example: λ 2, tc 1 and t 0.5 give (1 − e^(−1))/2 ≈ 0.316 of
                // start.
                var decay = Vector<double>.Build.Dense(eigs, i =>
                {
                    double lambda = vals[i];
                    if (tc == 0d)
                        return Math.Exp(-lambda * t[row]) * start[i];
                    if (t[row] <= tc)
                        return (1d - Math.Exp(-lambda * t[row])) / (lambda * tc) * start[i];
                    return (Math.Exp(-lambda * (t[row] - tc)) - Math.Exp(-lambda * t[row])) / (lambda * tc) * start[i];
                });
                var A = evd.EigenVectors * decay;

                // Row 0 stays a header of zeros, so time row r goes to result row r + 1.
                result[row + 1, 0] = t[row];
                for (int layer = 0; layer <= nlay - 1; layer++)
                {
                    // A layer average is the sine integral over the layer divided by its thickness
                    // in Z; a layer of zero thickness has no extent, so u at its boundary is used
                    // instead.
                    if (Zs[layer + 1] > Zs[layer])
                        result[row + 1, layer + 1] = Enumerable.Range(0, eigs).Sum(i => A[i] * layerSin[layer, i]) / (Zs[layer + 1] - Zs[layer]);
                    else
                        result[row + 1, layer + 1] = Enumerable.Range(0, eigs).Sum(i => A[i] * Math.Sin(m[i] * Zs[layer]));
                }
                // Whole-depth average: Z runs from 0 to 1, so no division is needed.
                result[row + 1, nlay + 1] = Enumerable.Range(0, eigs).Sum(i => A[i] * SinIntegral(m[i], 0d, 1d));
                // Depths are made dimensionless by the sum of h; simplified_b shifts them to the
                // segment top for every segment after the first. The last column, nlay + z.Length
                // + 2, is never written and stays 0.
                for (int k = 0; k <= z.Length - 1; k++)
                    result[row + 1, nlay + 2 + k] = Enumerable.Range(0, eigs).Sum(i => A[i] * Math.Sin(m[i] * z[k] / depth));
            }
            return result;
        }

        // The integral of cos(c·Z) from z1 to z2.
        private static double CosIntegral(double c, double z1, double z2)
        {
            // c is 0 for the i = j difference term in Γ and Ψ, where the integral is just the
            // interval length.
            return c == 0d ? z2 - z1 : (Math.Sin(c * z2) - Math.Sin(c * z1)) / c;
        }

        // The integral of sin(c·Z) from z1 to z2.
        private static double SinIntegral(double c, double z1, double z2)
        {
            // Called only with the positive m_i, so c is never zero here.
            return (Math.Cos(c * z1) - Math.Cos(c * z2)) / c;
        }
    }
}
