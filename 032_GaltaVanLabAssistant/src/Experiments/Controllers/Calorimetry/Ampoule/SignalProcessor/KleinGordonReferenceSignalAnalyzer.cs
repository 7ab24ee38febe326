/*
 * Stores calorimeter samples (time, differential and reference values) and groups them by section
 * and by contiguous segment, then derives per-section reference corrections from them. Solve
 * searches for a smoothing time constant with a Newton-Raphson solver over a tension cost. For
 * each trial constant, GuessEvaluator smooths both channels and fits a scale and offset per
 * section. It then takes a further offset from ComboTensionOptimizer and sums time-weighted
 * squared slope residuals. GuessEvaluator reads the owner's m_measuredData and m_sections
 * directly, and segment index ranges address every table by the same point index. The finished
 * Solution is cached in m_activeSolution.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using GaltaVan.Util.StdMath;
using GaltaVan.Util;
using GaltaVan.LabAssistant.Util;
using GaltaVan.LabAssistant.Util.Filter;

namespace GaltaVan.LabAssistant.Experiments.Controllers.Calorimetry.Ampoule.SignalProcessor 
{
    /// <summary>
    /// Samples are stored once, in m_measuredData. Sections hold only index ranges into that list,
    /// so every table built from it lines up point for point.
    /// </summary>
    public class KleinGordonReferenceSignalAnalyzer : ReferenceSignalAnalyzer
    {
        #region Filtered Data
        /// <summary>
        /// Set to true only after the tau optimization in PerformFinalSolve returns a valid value.
        /// </summary>
        private bool m_useKleinGordonFilter = false;
        /// <summary>
        /// Cached result of Solve. Null means the next Solve call optimizes again and rebuilds it.
        /// </summary>
        private Solution m_activeSolution = null;
        #endregion
        #region Structs
        /// <summary>
        /// A run of consecutive point indices from IndexStart up to, but not including, IndexStart
        /// + Count.
        /// </summary>
        private struct IndexRange
        {
            internal readonly int IndexStart;
            internal readonly int Count;
            internal IndexRange(int indexStart, int count)
            {
                IndexStart = indexStart;
                Count = count;
            }
        }
        /// <summary>
        /// One sample. Time holds the AbsTime converted to a double.
        /// </summary>
        private struct TimedCalorimeterData
        {
            public readonly double Time;
            public readonly double Differential;
            public readonly double Reference;
            internal TimedCalorimeterData(double time, double differential, double reference)
            {
                Time = time;
                Differential = differential;
                Reference = reference;
            }
        }
        /// <summary>
        /// Describes what Subtract removes from the reference at each point: DstOffset + SrcScale ×
        /// smoothed differential.
        /// </summary>
        private class CurveSubtraction
        {
            internal readonly double DstOffset;
            internal readonly double SrcScale;
            internal CurveSubtraction(double dstOffset, double srcScale)
            {
                DstOffset = dstOffset;
                SrcScale = srcScale;
            }
        }
        #endregion
        #region Input and record control
        #region Sections
        /// <summary>
        /// Entry i lines up with entry i of every per-section result array (CurveSubtraction[],
        /// ReferenceCorrection[]) built by GuessEvaluator.
        /// </summary>
        List<Section> m_sections = new List<Section>();
        /// <summary>
        /// Uses the current SectionCount as the new section's index. This method does not add the
        /// section to m_sections.
        /// </summary>
        protected override SectionBase CreateSection(bool active)
        {
            return new Section(SectionCount, active);
        }
        private class Section : SectionBase
        {
            internal ReferenceCorrection m_referenceCorrection;
            /// <summary>
            /// Ranges are in the order the points arrived. Consecutive points of a section share a
            /// range until a new segment starts.
            /// </summary>
            internal List<IndexRange> m_segmentIndexRanges = new List<IndexRange>();

            internal Section(int index, bool active)
                : base(index, active)
            {
            }

            /// <summary>
            /// Either opens a range of length 1 at indexPoint or grows the last range by one.
            /// Growing assumes indexPoint is the next index after that range, e.g. range (10, 3)
            /// covers 10–12, and appending 13 gives (10, 4).
            /// </summary>
            public void Append(int indexPoint, bool newSegment)
            {
                if (newSegment)
                {
                    m_segmentIndexRanges.Add(new IndexRange(indexPoint, 1));
                }
                else
                {
                    // Needs at least one existing range, so the first Append of a section must
                    // pass newSegment = true.
                    IndexRange range = m_segmentIndexRanges[m_segmentIndexRanges.Count - 1];
                    IndexRange replaceRange = new IndexRange(range.IndexStart, range.Count + 1);
                    m_segmentIndexRanges[m_segmentIndexRanges.Count - 1] = replaceRange;
                }
            }
        }
        #endregion
        #region state fields
        /// <summary>
        /// Every sample in arrival order. A point's position here is the index stored in section
        /// ranges.
        /// </summary>
        List<TimedCalorimeterData> m_measuredData = new List<TimedCalorimeterData>();
        /// <summary>
        /// Starting tau of 300. If optimization fails, Solve keeps using this value.
        /// </summary>
        double m_smearTimeConstant = 300;
        Section m_lastSection = new Section(-1, false);
        #endregion
        public override void Input(HandleSection hSection, AbsTime time, double pDifferential, double pReference)
        {
            Section section = (Section)hSection;
            // Asked before the point is recorded, so the section's state still reflects the
            // previous input.
            bool newSegment = IsNewSection(section);
            // Read before Add, so pointIndex is exactly the index the new sample gets.
            int pointIndex = m_measuredData.Count;
            m_measuredData.Add(new TimedCalorimeterData(time.ToDouble(), pDifferential, pReference));
            section.Append(pointIndex, newSegment);
        }
        #endregion
        #region Evaluators
        /// <summary>
        /// Builds tables from the recorded data and, for a given tau, computes corrections and the
        /// tension cost. It serves as a scalar function and as a residual vector for the
        /// multi-parameter solver.
        /// </summary>
        class GuessEvaluator : SingleParameterFunction, MultiParameterFunction
        {
            private const double DiffCeilMargin = 2;
            private readonly KleinGordonReferenceSignalAnalyzer m_owner;
            private readonly TableRawData m_diffSource;
            private readonly TableRawData m_refSource;
            private readonly double m_typicalRefDiff;

            /// <summary>
            /// Field initializers run before constructor bodies, so the filter exists when the
            /// constructors call CalculateTypicalRefDiff.
            /// </summary>
            KleinGordonFilter filter = new KleinGordonFilter();
            /// <summary>
            /// Copies the owner's samples into parallel arrays. Both tables share one time array
            /// and one connection array.
            /// </summary>
            internal GuessEvaluator(KleinGordonReferenceSignalAnalyzer owner)
            {
                m_owner = owner;
                int size = owner.m_measuredData.Count;
                double[] timeArray = new double[size];
                double[] diffArray = new double[size];
                double[] referArray = new double[size];
                bool[] connectionArray = new bool[size];
                for (int index = 0; index < size; index ++)
                {
                    timeArray[index] = owner.m_measuredData[index].Time;
                    diffArray[index] = owner.m_measuredData[index].Differential;
                    referArray[index] = owner.m_measuredData[index].Reference;
                    // Every point is marked connected; segment breaks come only from section index
                    // ranges.
                    connectionArray[index] = true;
                }
                m_diffSource = new TableRawData(timeArray, new double[][] { diffArray }, connectionArray);
                m_refSource = new TableRawData(timeArray, new double[][] { referArray }, connectionArray);
                // The slope scale is fixed at tau 300, not at the tau under evaluation, so the
                // diff ceiling stays the same across solver iterations.
                m_typicalRefDiff = CalculateTypicalRefDiff(300);
            }
            /// <summary>
            /// Uses caller-supplied tables instead of the recorded data. Section index ranges are
            /// still applied to them, so they must share the recorded point layout.
            /// </summary>
            internal GuessEvaluator(KleinGordonReferenceSignalAnalyzer owner, TableRawData differentialSource, TableRawData referenceSource)
            {
                m_owner = owner;
                m_diffSource = differentialSource;
                m_refSource = referenceSource;
                m_typicalRefDiff = CalculateTypicalRefDiff(300);
            }
            #region Solution Processors

            #region Smearing and Scaling Fit
            /// <summary>
            /// Runs two filter passes of half the constant each, e.g. tau 300 gives two passes at
            /// 150. The second pass filters the output of the first, despite the local names.
            /// </summary>
            private TableRawData Filter(TableRawData source, double timeConstant)
            {
                TableRawData smearedDiff = filter.Filter(source, timeConstant/2);
                TableRawData smearedRef = filter.Filter(smearedDiff, timeConstant/2);
                return smearedRef;
            }
            #endregion
            #region Input Sanity Checks
            /// <summary>
            /// Root mean square of the point-to-point slope inside each segment. E.g. points (0,0),
            /// (10,5), (20,5) give slopes 0.5 and 0, so the result is sqrt(0.25 / 2) ≈ 0.354.
            /// </summary>
            private double CalculateTypicalDiff(TableRawData source, bool includePassive)
            {

                double[] time = source.TimeData;
                double[] diff = source.YDatas[0];

                double maxAbsDDiffDt = 0;
                double sumSqrDDiffDt = 0;
                int countDDiffDt = 0;
                for (int indexSection = 0; indexSection < m_owner.m_sections.Count; indexSection++)
                {
                    Section section = m_owner.m_sections[indexSection];
                    // With includePassive false, as passed by CalculateTypicalRefDiff, no section
                    // is skipped.
                    if (!section.Active && includePassive)
                    {
                        continue;
                    }
                    for (int indexSegment = 0; indexSegment < section.m_segmentIndexRanges.Count; indexSegment++)
                    {
                        IndexRange segment = section.m_segmentIndexRanges[indexSegment];
                        // Starting at the second point means slopes are never taken across a
                        // segment boundary.
                        for (int indexSegmentPoint = 1; indexSegmentPoint < segment.Count; indexSegmentPoint++)
                        {
                            int index = segment.IndexStart + indexSegmentPoint;
                            double deltaT = time[index] - time[index - 1];
                            // Samples with equal timestamps are dropped instead of dividing by
                            // zero.
                            if (deltaT == 0)
                            {
                                continue;
                            }
                            double deltaDiff = diff[index] - diff[index - 1];
                            double dDiffDt = deltaDiff / deltaT;
                            double currAbsDDiffDt = Math.Abs(dDiffDt);
                            if (currAbsDDiffDt > maxAbsDDiffDt)
                            {
                                maxAbsDDiffDt = currAbsDDiffDt;
                            }
                            sumSqrDDiffDt += dDiffDt * dDiffDt;
                            countDDiffDt ++;
                        }
                    }
                }
                // If no slope was counted, this is 0/0 and yields NaN.
                double rms = Math.Sqrt(sumSqrDDiffDt / countDDiffDt);
                return rms;
            }
            /// <summary>
            /// Typical reference slope after smoothing with tau, taken over all sections.
            /// </summary>
            private double CalculateTypicalRefDiff(double tau)
            {
                TableRawData smearedRef = Filter(m_refSource, tau);
                return CalculateTypicalDiff(smearedRef, false);
            }
            #endregion
            #region Reference Subtraction
            /// <summary>
            /// Feeds each in-segment point after the first, with its time step, into a
            /// CurveScaleFitter and returns its Solve result, which may be null.
            /// </summary>
            private CurveScaleFitter.Fit CalculateFit(Section section, TableRawData smearedDiff, TableRawData smearedRef)
            {
                double[] time = smearedDiff.TimeData;
                double[] diff = smearedDiff.YDatas[0];
                double[] refer = smearedRef.YDatas[0];
                CurveScaleFitter fitter = new CurveScaleFitter();
                for (int indexSegment = 0; indexSegment < section.m_segmentIndexRanges.Count; indexSegment++)
                {
                    IndexRange segment = section.m_segmentIndexRanges[indexSegment];
                    int count = segment.Count;
                    for (int indexSegmentPoint = 1; indexSegmentPoint < count; indexSegmentPoint++)
                    {
                        int index = segment.IndexStart + indexSegmentPoint;
                        double deltaT = time[index] - time[index - 1];
                        fitter.Input(diff[index], refer[index], deltaT);
                    }
                }
                CurveScaleFitter.Fit fit = fitter.Solve();
                return fit;
            }
            /// <summary>
            /// Keeps the fitted scale within ±m_maxOverhear and multiplies the fitted offset by
            /// that clamped scale. E.g. SrcScale 1.5, m_maxOverhear 1 and SrcOffset 0.2 give scale
            /// 1 and DstOffset 0.2.
            /// </summary>
            private CurveSubtraction CalculateFlatteningFit(Section section, TableRawData smearedDiff, TableRawData smearedRef)
            {
                CurveScaleFitter.Fit fit = CalculateFit(section, smearedDiff, smearedRef);
                if (fit == null)
                {
                    return null;
                }
                double clampedScale = fit.SrcScale;
                clampedScale = DoubleUtilities.clamp(clampedScale, -m_owner.m_maxOverhear, m_owner.m_maxOverhear);
                CurveSubtraction subtraction = new CurveSubtraction(fit.SrcOffset * clampedScale, clampedScale);
                return subtraction;
            }
            /// <summary>
            /// Fits the reference against itself and keeps only the offset. Scale 0 makes Subtract
            /// remove a constant.
            /// </summary>
            private CurveSubtraction CalculateZeroingShift(Section section, TableRawData smearedRef)
            {
                CurveScaleFitter.Fit fit = CalculateFit(section, smearedRef, smearedRef);
                if (fit == null)
                {
                    return null;
                }
                CurveSubtraction subtraction = new CurveSubtraction(fit.SrcOffset, 0);
                return subtraction;
            }
            /// <summary>
            /// Active sections get a scale-and-offset fit against the differential; passive
            /// sections get only a constant shift.
            /// </summary>
            private CurveSubtraction CalculateDiffFromRefSubtraction(Section section, TableRawData smearedDiff, TableRawData smearedRef)
            {
                if (section.Active)
                {
                    return CalculateFlatteningFit(section, smearedDiff, smearedRef);
                }
                else
                {
                    return CalculateZeroingShift(section, smearedRef);
                }
            }
            /// <summary>
            /// One entry per section in m_sections order. An entry is null where the fitter gave no
            /// solution.
            /// </summary>
            private CurveSubtraction[] CalculateDiffFromRefSubtraction(TableRawData smearedDiff, TableRawData smearedRef)
            {
                CurveSubtraction[] result = new CurveSubtraction[m_owner.m_sections.Count];
                for (int indexSection = 0; indexSection < m_owner.m_sections.Count; indexSection++)
                {
                    Section section = m_owner.m_sections[indexSection];
                    CurveSubtraction diffFromRefSubtraction = CalculateDiffFromRefSubtraction(section, smearedDiff, smearedRef);
                    result[indexSection] = diffFromRefSubtraction;
                }
                return result;
            }

            /// <summary>
            /// Subtraction Flattening
            /// </summary>
            private void Subtract(CurveSubtraction subtraction, Section section, TableRawData smearedDiff, double[] workData)
            {
                // The scaled series is the smoothed differential passed in as smearedDiff, despite
                // the local name.
                double dstOffset = subtraction.DstOffset;
                double srcScale = subtraction.SrcScale;
                double[] smearRefData = smearedDiff.YDatas[0];
                for (int indexSegment = 0; indexSegment < section.m_segmentIndexRanges.Count; indexSegment++)
                {
                    IndexRange segment = section.m_segmentIndexRanges[indexSegment];
                    for (int indexSegmentPoint = 0; indexSegmentPoint < segment.Count; indexSegmentPoint++)
                    {
                        int index = segment.IndexStart + indexSegmentPoint;
                        // E.g. reference 5, DstOffset 0.2, differential 2 and scale 1 leave 5 −
                        // (0.2 + 2) = 2.8. Every point of the section is changed, including each
                        // segment's first point.
                        workData[index] -= dstOffset + smearRefData[index] * srcScale;
                    }
                }
            }
            private TableRawData FlattenReference(CurveSubtraction[] diffFromRefSubtractions, TableRawData smearedDiff, TableRawData smearedRef)
            {
                // Works on a copy so the smoothed reference table is not changed. Points outside
                // any section keep their smoothed values.
                double[] result = (double[])smearedRef.YDatas[0].Clone();
                for (int indexSection = 0; indexSection < m_owner.m_sections.Count; indexSection++)
                {
                    Section section = m_owner.m_sections[indexSection];
                    CurveSubtraction subtraction = diffFromRefSubtractions[indexSection];
                    // Sections without a fit are left as smoothed.
                    if (subtraction != null)
                    {
                        Subtract(subtraction, section, smearedDiff, result);
                    }
                }
                TableRawData sourceTable = new TableRawData(smearedRef.TimeData, new double[][] { result }, smearedRef.ConnectData);
                return sourceTable;
            }
            #endregion
            #region Noise Cancellation
            /// <summary>
            /// Runs ComboTensionOptimizer over one section, pairing the raw, unsmoothed
            /// differential with the flattened reference. Returns the optimizer's Solve result,
            /// which may be null.
            /// </summary>
            private double? CalculateNoiseCancellation(Section section, TableRawData flattenedRef)
            {
                double[] time = flattenedRef.TimeData;
                double[] diff = m_diffSource.YDatas[0];
                double[] refer = flattenedRef.YDatas[0];
                ComboTensionOptimizer best = new ComboTensionOptimizer();
                // Twice the typical reference slope, the same ceiling used later in
                // CalculateTensionArray.
                best.DiffCeiling = m_typicalRefDiff * 2;
                for (int indexSegment = 0; indexSegment < section.m_segmentIndexRanges.Count; indexSegment++)
                {
                    IndexRange segment = section.m_segmentIndexRanges[indexSegment];
                    int count = segment.Count;
                    // Called before each segment so the optimizer does not join points across
                    // segment gaps.
                    best.Break();
                    for (int indexSegmentPoint = 0; indexSegmentPoint < count; indexSegmentPoint++)
                    {
                        int index = segment.IndexStart + indexSegmentPoint;
                        double currentDiff = diff[index];
                        double currentRef = refer[index];
                        best.Input(AbsTime.FromDouble(time[index]), currentRef, 0, currentDiff);
                    }
                }
                double? offset = best.Solve(0);
                return offset;
            }

            /// <summary>
            /// Gives NoCorrection if the section had no fit or the optimizer found nothing.
            /// Otherwise combines the fit's offset and scale with the optimizer's offset, clamped
            /// to ±m_maxUnbalance when clamp is true.
            /// </summary>
            private ReferenceCorrection CalculateNoiseCancellation(Section section, CurveSubtraction diffFromRefSubtraction, TableRawData flattenedRef, bool clamp)
            {
                if (diffFromRefSubtraction == null)
                {
                    return ReferenceCorrection.NoCorrection;
                }
                double? maxOffset = CalculateNoiseCancellation(section, flattenedRef);
                if (!maxOffset.HasValue)
                {
                    return ReferenceCorrection.NoCorrection;
                }
                double correctionImbalance;
                if (clamp)
                {
                    correctionImbalance = DoubleUtilities.clamp(maxOffset.Value, -m_owner.m_maxUnbalance, m_owner.m_maxUnbalance);
                }
                else
                {
                    correctionImbalance = maxOffset.Value;
                }
                double currentRefBOffset = diffFromRefSubtraction.DstOffset;
                double currentRefScale = diffFromRefSubtraction.SrcScale;
                double refBOffset = diffFromRefSubtraction.DstOffset;
                double refRefOffset = 0;
                double refScale = diffFromRefSubtraction.SrcScale;
                double refDiffOffset = correctionImbalance;
                return new ReferenceCorrection(refBOffset, refRefOffset, refScale, refDiffOffset);
            }
            /// <summary>
            /// One correction per section, paired by index with the subtraction array.
            /// </summary>
            private ReferenceCorrection[] CalculateNoiseCancellation(CurveSubtraction[] diffFromRefSubtractions, TableRawData flattenedRef, bool clamp)
            {
                ReferenceCorrection[] result = new ReferenceCorrection[m_owner.m_sections.Count];
                for (int indexSection = 0; indexSection < m_owner.m_sections.Count; indexSection++)
                {
                    Section section = m_owner.m_sections[indexSection];
                    CurveSubtraction diffFromRefSubtraction = diffFromRefSubtractions[indexSection];
                    ReferenceCorrection offset = CalculateNoiseCancellation(section, diffFromRefSubtraction, flattenedRef, clamp);
                    result[indexSection] = offset;
                }
                return result;
            }

            /// <summary>
            /// Full correction pipeline for already smoothed tables: fit per section, flatten the
            /// reference with those fits, then compute per-section corrections.
            /// </summary>
            private ReferenceCorrection[] CalculateNoiseCancellation(TableRawData smearedDiff, TableRawData smearedRef, bool clamp)
            {
                CurveSubtraction[] diffFromRefSubtractions = CalculateDiffFromRefSubtraction(smearedDiff, smearedRef);
                TableRawData flattenedRef = FlattenReference(diffFromRefSubtractions, smearedDiff, smearedRef);
                ReferenceCorrection[] noiseOff = CalculateNoiseCancellation(diffFromRefSubtractions, flattenedRef, clamp);
                return noiseOff;
            }
            #endregion
            #region CorrectedSource
            /// <summary>
            /// Produces a corrected differential. Points that belong to no section stay 0, because
            /// the array starts zeroed.
            /// </summary>
            private TableRawData Correct(ReferenceCorrection[] refCorrs, TableRawData smearedDiff, TableRawData smearedRef)
            {
                double[] diffData = new double[m_diffSource.Count];
                double[] currDiffData = m_diffSource.YDatas[0];
                double[] smearDiffData = smearedDiff.YDatas[0];
                double[] smearRefData = smearedRef.YDatas[0];
                for (int indexSection = 0; indexSection < refCorrs.Length; indexSection++)
                {
                    Section section = m_owner.m_sections[indexSection];

                    ReferenceCorrection refCorr = refCorrs[indexSection];
                    for (int indexSegment = 0; indexSegment < section.m_segmentIndexRanges.Count; indexSegment++)
                    {
                        IndexRange segment = section.m_segmentIndexRanges[indexSegment];
                        for (int indexSegmentPoint = 0; indexSegmentPoint < segment.Count; indexSegmentPoint++)
                        {
                            int index = segment.IndexStart + indexSegmentPoint;

                            // E.g. smoothed reference 5 with BOffset 1 gives 4. Smoothed
                            // differential 2 with DifferentialOffset 0.5 gives 1.5. With
                            // BOverDifferential 2 the residual is 4 − 3 = 1. Raw differential 10
                            // with DifferentialOverResidual 0.5 gives 9.5.
                            double smearBDiff = smearRefData[index] - refCorr.BOffset;
                            double smearFDiff = smearDiffData[index] - refCorr.DifferentialOffset;
                            double rawBDiff = smearBDiff - smearFDiff * refCorr.BOverDifferential;
                            double rawFCor = currDiffData[index] - rawBDiff * refCorr.DifferentialOverResidual;
                            diffData[index] = rawFCor;
                        }
                    }
                }
                return new TableRawData(m_diffSource.TimeData, new double[][] { diffData }, m_diffSource.ConnectData);
            }
            /// <summary>
            /// Same residual as in Correct, stopped before it is applied to the raw differential.
            /// </summary>
            private TableRawData CalculateFlattenedRef(ReferenceCorrection[] refCorrs, TableRawData smearedDiff, TableRawData smearedRef)
            {
                double[] result = new double[m_diffSource.Count];
                double[] smearDiffData = smearedDiff.YDatas[0];
                double[] smearRefData = smearedRef.YDatas[0];
                for (int indexSection = 0; indexSection < refCorrs.Length; indexSection++)
                {
                    Section section = m_owner.m_sections[indexSection];
                    ReferenceCorrection refCorr = refCorrs[indexSection];

                    for (int indexSegment = 0; indexSegment < section.m_segmentIndexRanges.Count; indexSegment++)
                    {
                        IndexRange segment = section.m_segmentIndexRanges[indexSegment];
                        for (int indexSegmentPoint = 0; indexSegmentPoint < segment.Count; indexSegmentPoint++)
                        {
                            int index = segment.IndexStart + indexSegmentPoint;

                            double smearBDiff = smearRefData[index] - refCorr.BOffset;
                            double smearFDiff = smearDiffData[index] - refCorr.DifferentialOffset;
                            double rawBDiff = smearBDiff - smearFDiff * refCorr.BOverDifferential;
                            result[index] = rawBDiff;
                        }
                    }
                }
                return new TableRawData(m_diffSource.TimeData, new double[][] { result }, m_diffSource.ConnectData);
            }
            /// <summary>
            /// Per-point slope residual: raw differential slope minus corrected reference slope
            /// times DifferentialOverResidual. Each segment's first point has no slope and stays 0.
            /// </summary>
            private TableRawData CalculateTensionSource(ReferenceCorrection[] refCorrs, TableRawData smearedDiff, TableRawData smearedRef, double? activeSectionDiffCeiling)
            {
                TableRawData correctedRef = CalculateFlattenedRef(refCorrs, smearedDiff, smearedRef);
                double[] tensionData = new double[m_diffSource.Count];

                double[] smearDiffTimeData = smearedDiff.TimeData;
                double[] correctedRefData = correctedRef.YDatas[0];
                double[] currDiffData = m_diffSource.YDatas[0];
                for (int indexSection = 0; indexSection < refCorrs.Length; indexSection++)
                {
                    Section section = m_owner.m_sections[indexSection];
                    ReferenceCorrection refCorr = refCorrs[indexSection];
                    // Only active sections get the soft ceiling; passive sections use the raw
                    // slope unchanged.
                    double? diffCeiling = section.Active ? activeSectionDiffCeiling : null;
                    for (int indexSegment = 0; indexSegment < section.m_segmentIndexRanges.Count; indexSegment++)
                    {
                        IndexRange segment = section.m_segmentIndexRanges[indexSegment];
                        for (int indexSegmentPoint = 1; indexSegmentPoint < segment.Count; indexSegmentPoint++)
                        {
                            int index = segment.IndexStart + indexSegmentPoint;
                            double deltaT = smearDiffTimeData[index] - smearDiffTimeData[index - 1];
                            double currDDiff = (currDiffData[index] - currDiffData[index - 1]) / deltaT;
                            double correctedDRef = (correctedRefData[index] - correctedRefData[index - 1]) / deltaT;
                            double rescaledTension;
                            if (diffCeiling.HasValue)
                            {
                                double ratio = currDDiff / diffCeiling.Value;
                                // Soft limit: small slopes pass nearly unchanged and large ones
                                // approach ±ceiling. E.g. ceiling 2 maps slope 2 to 2/√2 ≈ 1.41
                                // and slope 20 to 20/√101 ≈ 1.99.
                                rescaledTension = currDDiff / Math.Sqrt(1 + ratio * ratio);
                            }
                            else
                            {
                                rescaledTension = currDDiff;
                            }
                            double tensionValue = rescaledTension - correctedDRef * refCorr.DifferentialOverResidual;
                            tensionData[index] = tensionValue;
                        }
                    }
                }
                return new TableRawData(m_diffSource.TimeData, new double[][] { tensionData }, m_diffSource.ConnectData);
            }
            /// <summary>
            /// Returns one entry per in-segment point pair, ordered by section, segment, then
            /// point. The array length is the sum of (Count − 1) over all segments.
            /// </summary>
            private double[] CalculateTensionArray(ReferenceCorrection[] refCorrs, TableRawData smearedDiff, TableRawData smearedRef)
            {
                TableRawData tensionSource = CalculateTensionSource(refCorrs, smearedDiff, smearedRef, m_typicalRefDiff * 2);
                List<double> tensionArray = new List<double>();
                double[] smearDiffTimeData = tensionSource.TimeData;
                double[] tensionData = tensionSource.YDatas[0];
                for (int indexSection = 0; indexSection < refCorrs.Length; indexSection++)
                {
                    Section section = m_owner.m_sections[indexSection];
                    ReferenceCorrection refCorr = refCorrs[indexSection];
                    for (int indexSegment = 0; indexSegment < section.m_segmentIndexRanges.Count; indexSegment++)
                    {
                        IndexRange segment = section.m_segmentIndexRanges[indexSegment];
                        for (int indexSegmentPoint = 1; indexSegmentPoint < segment.Count; indexSegmentPoint++)
                        {
                            int index = segment.IndexStart + indexSegmentPoint;
                            double deltaT = smearDiffTimeData[index] - smearDiffTimeData[index - 1];
                            double tension = tensionData[index];
                            // Weighting by √Δt makes the squared entry equal Δt × tension². E.g.
                            // tension 3 and Δt 4 give 6, and 36 = 4 × 9.
                            double dT = Math.Sqrt(deltaT);
                            //going to optimize sqr(dV/dt) to dt * sqr(tension)
                            tensionArray.Add(tension * dT);
                        } 
                    }
                }
                return tensionArray.ToArray();
            }
            /// <summary>
            /// Sum of squares. An empty array gives 0.
            /// </summary>
            private double EvaluateTensionArray(double[] tensionArray)
            {
                double result = 0;
                for(int i = 0; i< tensionArray.Length; i++)
                {
                    double v = tensionArray[i];
                    result += v * v;
                }
                return result;
            }
            /// <summary>
            /// Scalar cost for one set of corrections: the time-weighted sum of squared tension.
            /// </summary>
            private double CalculateTension(ReferenceCorrection[] refCorrs, TableRawData smearedDiff, TableRawData smearedRef)
            {
                double[] tensionArray = CalculateTensionArray(refCorrs, smearedDiff, smearedRef);
                double result = EvaluateTensionArray(tensionArray);
                return result;
            }
            #endregion
            #endregion
            /// <summary>
            /// Builds the final Solution at a fixed tau, using clamped corrections.
            /// </summary>
            internal Solution CalculateNoiseCancellation(double tau)
            {
                TableRawData smearedDiff = Filter(m_diffSource, tau);
                TableRawData smearedRef = Filter(m_refSource, tau);
                ReferenceCorrection[] noiseOff = CalculateNoiseCancellation(smearedDiff, smearedRef, true);
                return new Solution(m_owner, true, tau, noiseOff);
            }
            /// <summary>
            /// Scalar cost for the single-parameter interface. A non-positive tau yields NaN.
            /// </summary>
            public double evaluate(double tau)
            {
                if (tau <= 0)
                {
                    return double.NaN;
                }
                TableRawData smearedDiff = Filter(m_diffSource, tau);
                TableRawData smearedRef = Filter(m_refSource, tau);
                ReferenceCorrection[] noiseOff = CalculateNoiseCancellation(smearedDiff, smearedRef, true);
                double result = CalculateTension(noiseOff, smearedDiff, smearedRef);
                return result;
            }
            #region MultiParameterFunction implement
            /// <summary>
            /// Residual vector for the multi-parameter solver. parameters[0] is tau, and a
            /// non-positive tau gives ErrorVector.Illegal.
            /// </summary>
            public ErrorVector evaluate(double[] parameters)
            {
                double tau = parameters[0];
                if (tau <= 0)
                {
                    return ErrorVector.Illegal;
                }
                TableRawData smearedDiff = Filter(m_diffSource, tau);
                TableRawData smearedRef = Filter(m_refSource, tau);
                ReferenceCorrection[] noiseOff = CalculateNoiseCancellation(smearedDiff, smearedRef, true);
                double[] tensionArray = CalculateTensionArray(noiseOff, smearedDiff, smearedRef);
                if (tensionArray == null)
                {
                    return ErrorVector.Illegal;
                }
                EvaluateTensionArray(tensionArray);
                ReferenceCorrection[] unclampedNoiseOff = CalculateNoiseCancellation(smearedDiff, smearedRef, false);
                CalculateTension(unclampedNoiseOff, smearedDiff, smearedRef);
                // The solver receives the √Δt-weighted tensions from the clamped corrections.
                return new ErrorVector(tensionArray);
            }
            #endregion
            /// <summary>
            /// Smooths with the given constant and applies the corrections. The result has three
            /// columns: corrected differential, raw differential and raw reference.
            /// </summary>
            public TableRawData CalculateCorrected(ReferenceCorrection[] refCorrs, double smearTimeConstant)
            {
                TableRawData smearedDiff = Filter(m_diffSource, smearTimeConstant);
                TableRawData smearedRef = Filter(m_refSource, smearTimeConstant);
                TableRawData correctedDiff = Correct(refCorrs, smearedDiff, smearedRef);
                TableRawData result = new TableRawData(m_diffSource.TimeData, new double[][] { correctedDiff.YDatas[0], m_diffSource.YDatas[0], m_refSource.YDatas[0] }, m_diffSource.ConnectData);
                return result;
            }
        }
        #endregion
        #region Solver
        /// <summary>
        /// Optimizes tau and stores it. Any failure returns early, leaving the previous tau and the
        /// filter flag unchanged.
        /// </summary>
        private void PerformFinalSolve()
        {
            #region Optimize tension target to solve tauSmear--using Newton-Raphson Method
            GuessEvaluator tensionExpr = new GuessEvaluator(this);
            MultiNewtonRaphsonSolver solver = new MultiNewtonRaphsonSolver(5);
            // Starts at the base class's DefaultSmearTimeConstant, with a parameter step of 0.3.
            double[] param = new double[] { DefaultSmearTimeConstant };
            double[] dParam = new double[] { 0.3 };
            double[] resultParam = solver.solve(tensionExpr, param, dParam);
            if(resultParam == null)
            {
                return;
            }
            double newTauSmear = resultParam[0];
            // Rejects a result that DoubleUtilities.IsValid does not accept.
            if (!DoubleUtilities.IsValid(newTauSmear))
            {
                return;
            }
            m_useKleinGordonFilter = true;
            m_smearTimeConstant = newTauSmear;
            // Clears the cache so the next solution is built with the new tau.
            m_activeSolution = null;
            Console.WriteLine("Optimized smear tau: " + newTauSmear);
            #endregion
        }
        /// <summary>
        /// Lazily computes and caches the solution. Later calls return the cached object; within
        /// this class only PerformFinalSolve clears it.
        /// </summary>
        public override Solution Solve()
        {
            if(m_activeSolution == null)
            {
                PerformFinalSolve();
                GuessEvaluator evaluator = new GuessEvaluator(this);
                // Uses the optimized tau, or the previous one (initially 300) if optimization
                // returned early.
                m_activeSolution = evaluator.CalculateNoiseCancellation(m_smearTimeConstant);
            }
            return m_activeSolution;
        }
        #endregion
        #region Debug Methods
        /// <summary>
        /// Applies a solution's corrections to an external two-column table. Column 0 is the
        /// differential and column 1 the reference. Throws ArgumentException unless the solution
        /// reports UseKleinGordonFilter.
        /// </summary>
        public TableRawData DbgCorrect(Solution correctionSolution, TableRawData source)
        {
            if(!correctionSolution.UseKleinGordonFilter)
            {
                throw new ArgumentException("KleinGordonReferenceAnalyzer only supports KleinGordon solutions");
            }
            // Both single-column tables share the source's time and connection data, so the
            // section index ranges address them consistently.
            TableRawData differentialSource = new TableRawData(source.TimeData, new double[][] { source.YDatas[0] }, source.ConnectData);
            TableRawData referenceSource = new TableRawData(source.TimeData, new double[][] { source.YDatas[1] }, source.ConnectData);
            // This constructor still computes the typical reference slope from the supplied
            // reference, using the owner's sections.
            GuessEvaluator evaluator = new GuessEvaluator(this, differentialSource, referenceSource);
            return evaluator.CalculateCorrected(correctionSolution.m_refCorrs, correctionSolution.SmearTimeConstant);
        }
        #endregion
    }
}
