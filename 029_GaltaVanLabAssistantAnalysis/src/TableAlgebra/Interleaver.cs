/*
 * Merges several ascending coordinate columns into one ascending sequence that visits every source
 * point. It respects segment breaks, which are points whose ConnectWithNext is false, and optional
 * minimum and maximum steps between connected coordinates. Interleaver holds only the shared
 * interval settings and the array pool. Each InterleavedColumn computes its merged points lazily
 * on the first Count or indexer access, stores them, and saves a checkpoint of the per-source
 * indices every ten emitted points. GetSourceIndices replays from the nearest checkpoint to give a
 * fractional row position in each source. When a source runs out, the state before that step is
 * saved so Pad can resume after the sources grow, while Update starts over.
 */
using System;
using System.Collections.Generic;

using GaltaVan.Diagnostics;

namespace GaltaVan.LabAssistant.Analysis.TableAlgebra
{
    public class Interleaver
    {
        private readonly DoubleArrayPool m_arrayPool;
        private readonly Double? m_minInterval;
        private readonly Double? m_maxInterval;

        /// <summary>
        /// Rejects a minInterval larger than maxInterval; either bound may be null to disable it.
        /// </summary>
        public Interleaver(DoubleArrayPool arrayPool, Double? minInterval, Double? maxInterval)
        {            
            m_arrayPool = arrayPool;
            m_minInterval = minInterval;
            m_maxInterval = maxInterval;

            if (m_minInterval.HasValue && m_maxInterval.HasValue && m_minInterval.Value > m_maxInterval.Value)
            {
                throw new ArgumentException();
            }
        }       

        public InterleavedColumn Interleave(IColumn[] coordColumns)
        {
            return new InterleavedColumn(this, coordColumns);
        }
        
        public class InterleavedColumn : IColumn
        {
            /// <summary>
            /// A checkpoint of all source indices is stored for emitted points 0, 10, 20 and so on.
            /// </summary>
            private const Int32 SourceIndexEmitSpacing = 10;

            private readonly Interleaver m_owner;
            private IColumn[] m_sourceColumns;
            private readonly DoubleArrayPool m_arrayPool;

            /// <summary>
            /// Holds, per source, the next row not yet consumed by the merge; the same array is the
            /// lock object for replays.
            /// </summary>
            private readonly Int32[] m_sourceIndices;
            private Boolean m_isUpToDate;
            private R1Eval? m_prevCoord;

            private readonly Int32[] m_tmpSourceIndices;
            private SavedState m_savedState;
            private readonly List<Double> m_emittedCoords = new List<Double>();
            private readonly List<Boolean> m_emittedConnectedWithNexts = new List<Boolean>();
            private readonly List<Int32> m_emittedSourceIndices = new List<Int32>();
            /// <summary>
            /// Index reached by the last replay in ReIterateIndices, or Int32.MinValue when no
            /// replay position is cached.
            /// </summary>
            private Int32 m_reIterIndex = Int32.MinValue;

            internal InterleavedColumn(Interleaver owner, IColumn[] sourceColumns)
            {
                m_owner = owner;
                // The array is cloned, so later changes to the caller's array do not swap the
                // sources used here.
                m_sourceColumns = (IColumn[]) sourceColumns.Clone();
                m_arrayPool = owner.m_arrayPool;

                m_sourceIndices = new Int32[m_sourceColumns.Length];
                m_tmpSourceIndices = new Int32[m_sourceColumns.Length];

                Initialize();
            }

            private void Initialize()
            {
                m_emittedCoords.Clear();
                m_emittedSourceIndices.Clear();
                m_emittedConnectedWithNexts.Clear();


                for (Int32 i = 0; i < m_sourceIndices.Length; i++)
                {
                    m_sourceIndices[i] = 0;
                }
                m_prevCoord = null;
                m_isUpToDate = false;
                m_savedState = null;
                m_reIterIndex = Int32.MinValue;
            }

            /// <summary>
            /// Rolls back to the saved state. Emitted coordinates beyond NumEmittedCoords are
            /// dropped and the checkpoints are trimmed to match, so the next DoInterleave continues
            /// from the saved indices.
            /// </summary>
            private void RestoreState(SavedState savedState)
            {
                while (m_emittedCoords.Count > savedState.NumEmittedCoords)
                {
                    m_emittedCoords.RemoveAt(m_emittedCoords.Count - 1);
                    m_emittedConnectedWithNexts.RemoveAt(m_emittedConnectedWithNexts.Count - 1);
                }

                // Checkpoints exist for ceiling(NumEmittedCoords / 10) points. For example, 23
                // emitted points keep the checkpoints of points 0, 10 and 20, which is 3 times the
                // source count of entries.
                Int32 nSourcIndidesEmitted = (savedState.NumEmittedCoords + SourceIndexEmitSpacing - 1) / SourceIndexEmitSpacing;
                Int32 nSourceEmitted = m_sourceColumns.Length * nSourcIndidesEmitted;
                while (m_emittedSourceIndices.Count > nSourceEmitted)
                {
                    m_emittedSourceIndices.RemoveAt(m_emittedSourceIndices.Count - 1);
                }

                for (Int32 i = 0; i < m_sourceIndices.Length; i++)
                {
                    m_sourceIndices[i] = savedState.SourceIndices[i];
                }
                m_prevCoord = savedState.PrevCoord;
                m_isUpToDate = false;
                m_reIterIndex = Int32.MinValue;
            }

            private void SetNewSource(IColumn[] newSourceColumns)
            {
                if (newSourceColumns.Length != m_sourceColumns.Length)
                {
                    throw new ArgumentException("newSourceColumn");
                }
                m_sourceColumns = (IColumn[]) newSourceColumns.Clone();
            }

            /// <summary>
            /// Used when the sources have grown: resumes from the state saved when a source last
            /// ran out, or restarts if none was saved. The new array must hold the same number of
            /// sources.
            /// </summary>
            public void Pad(IColumn[] newSourceColumns)
            {
                SetNewSource(newSourceColumns);
                if (m_savedState != null)
                {
                    RestoreState(m_savedState);
                }
                else
                {
                    Initialize();
                }
            }

            /// <summary>
            /// Replaces the sources and discards all merged output, so the next access recomputes
            /// from the start.
            /// </summary>
            public void Update(IColumn[] newSourceColumns)
            {
                SetNewSource(newSourceColumns);
                Initialize();
            }

            /// <summary>
            /// Chooses the next merged coordinate, normally the smallest current value among the
            /// sources. Returns positive infinity as soon as any source is exhausted, which ends
            /// the merge at the shortest source. When the previous point connects forward and
            /// minInterval is set, values below prev + minInterval are skipped. The exception is a
            /// value that ends a segment, which is taken instead so a break is not jumped over.
            /// Example with one source: prev 1.0 and minInterval 0.5, with the source at 1.2
            /// (connected) followed by 1.6, give 1.5.
            /// </summary>
            private Double PickNextCoord(R1Eval? prevCoord)
            {
                Double retv = Double.PositiveInfinity;

                // First try to remain on segment
                Double minRemainValue = Double.NegativeInfinity;
                if (prevCoord != null && prevCoord.Value.ConnectWithNext)
                {
                    if (m_owner.m_minInterval != null)
                    {
                        minRemainValue = prevCoord.Value.Value + m_owner.m_minInterval.Value;
                    }
                }

                for (Int32 i = 0; i < m_sourceColumns.Length; i++)
                {
                    Int32 curSourceIndex = m_sourceIndices[i];
                    IColumn curSource = m_sourceColumns[i];
                    if (curSourceIndex >= curSource.Count)
                    {
                        return Double.PositiveInfinity;
                    }
                    R1Eval curSourceValue = curSource[curSourceIndex];
                    if (curSourceValue.Value < retv)
                    {
                        if (curSourceValue.Value < minRemainValue)
                        {
                            Int32 tryIndex = curSourceIndex;
                            Boolean useMinRemainValue = true;
                            while (tryIndex < curSource.Count)
                            {
                                R1Eval tryCoordValue = curSource[tryIndex];
                                if (tryCoordValue.Value >= minRemainValue || tryCoordValue.Value >= retv)
                                {
                                    break;
                                }
                                if (!tryCoordValue.ConnectWithNext)
                                {
                                    retv = tryCoordValue.Value;
                                    useMinRemainValue = false;
                                    break;
                                }
                                tryIndex++;
                            }

                            if (useMinRemainValue && minRemainValue < retv)
                            {
                                retv = minRemainValue;
                            }
                        }
                        else
                        {
                            retv = curSourceValue.Value;
                        }
                    }
                }

                // Finally check maxInterval rule:
                if (prevCoord != null && prevCoord.Value.ConnectWithNext && m_owner.m_maxInterval != null)
                {
                    Double maxCompansatedValue = prevCoord.Value.Value + m_owner.m_maxInterval.Value;
                    if (retv > maxCompansatedValue)
                    {
                        retv = maxCompansatedValue;
                    }
                }
                return retv;
            }

            /// <summary>
            /// Advances each source past every row at or below coord, but stops right after a row
            /// that ends a segment, so one step never crosses a break. Afterwards index - 1 is the
            /// last consumed row.
            /// </summary>
            private void IterateIndices(Double coord)
            {
                for (Int32 i = 0; i < m_sourceColumns.Length; i++)
                {
                    IColumn curSource = m_sourceColumns[i];
                    Int32 index = m_sourceIndices[i];
                    for (; index < curSource.Count; index++)
                    {
                        R1Eval sourceValue = curSource[index];
                        if (sourceValue.Value > coord)
                        {
                            break;
                        }
                        if (!sourceValue.ConnectWithNext)
                        {
                            index++;
                            break;
                        }
                    }
                    m_sourceIndices[i] = index;
                }
            }

            /// <summary>
            /// Emits only when every source has consumed at least one row and still has a row left,
            /// and coord lies in no source's gap after a segment end. The row-left condition
            /// guarantees that GetSourceIndices can read both rows index - 1 and index.
            /// </summary>
            private Boolean ShouldEmit(Double coord)
            {
                for (Int32 i = 0; i < m_sourceColumns.Length; i++)
                {
                    IColumn curSource = m_sourceColumns[i];
                    Int32 index = m_sourceIndices[i];
                    if (index == 0)
                    {
                        return false;
                    }
                    if (index >= curSource.Count)
                    {
                        return false;
                    }
                    // The check below is sufficient because every row is monotone by requirement.
                    // (i.e. base with a higher index must be greater than or equal to base with a lower index.)
                    // If the base with lowest index still has not surpassed the segment,
                    // others base must be in that segment too.
                    R1Eval sourceValueBefore = curSource[index - 1];
                    if (coord > sourceValueBefore.Value)
                    {
                        if (!sourceValueBefore.ConnectWithNext)
                        {
                            return false;
                        }
                    }
                }
                return true;
            }


            /// <summary>
            /// True when any source index has reached the end of its column.
            /// </summary>
            private Boolean IsOutOfSource
            {
                get
                {
                    for (Int32 i = 0; i < m_sourceColumns.Length; i++)
                    {
                        IColumn curSource = m_sourceColumns[i];
                        Int32 index = m_sourceIndices[i];
                        if (index >= curSource.Count)
                        {
                            return true;
                        }
                    }
                    return false;
                }
            }

            /// <summary>
            /// The merged point connects forward only if the last consumed row of every source
            /// does; a source with nothing consumed yet makes it false.
            /// </summary>
            private Boolean CalculateConnectWithNext()
            {
                for (Int32 i = 0; i < m_sourceColumns.Length; i++)
                {
                    IColumn curSource = m_sourceColumns[i];
                    Int32 index = m_sourceIndices[i];
                    if (index == 0)
                    {
                        return false;
                    }
                    R1Eval sourceValueBefore = curSource[index - 1];
                    if (!sourceValueBefore.ConnectWithNext)
                    {
                        return false;
                    }
                }
                return true;
            }

            /// <summary>
            /// srcIndices are the indices after IterateIndices for this point. They are copied into
            /// the checkpoint list only when the point's position is a multiple of
            /// SourceIndexEmitSpacing.
            /// </summary>
            private void EmitPoint(Double coord, Boolean connectWithNext, Int32[] srcIndices)
            {
                Int32 nEmittedCoordsBefore = m_emittedCoords.Count;
                m_emittedCoords.Add(coord);
                m_emittedConnectedWithNexts.Add(connectWithNext);
                if (nEmittedCoordsBefore % SourceIndexEmitSpacing == 0)
                {
                    for (Int32 i = 0; i < m_sourceColumns.Length; i++)
                    {
                        m_emittedSourceIndices.Add(srcIndices[i]);
                    }
                }
            }

            private void SaveResumeState(Int32[] sourceIndices)
            {
                m_savedState = new SavedState(sourceIndices, m_emittedCoords.Count, m_prevCoord);
            }

            /// <summary>
            /// Runs the merge until PickNextCoord returns positive infinity, then marks the column
            /// as up to date.
            /// </summary>
            private void DoInterleave()
            {
                if (m_isUpToDate)
                {
                    return;
                }

                Double coord;                
                while ((coord = PickNextCoord(m_prevCoord)) != Double.PositiveInfinity)
                {
                    // The indices are copied before advancing so that, if this step exhausts a
                    // source, the saved state points back to before the step and Pad can redo it
                    // with the grown source.
                    Array.Copy(m_sourceIndices, m_tmpSourceIndices, m_sourceIndices.Length);
                    IterateIndices(coord);
                    if (IsOutOfSource)
                    {
                        SaveResumeState(m_tmpSourceIndices);
                    }
                    Boolean segmentBelow = CalculateConnectWithNext();
                    if (ShouldEmit(coord))
                    {
                        EmitPoint(coord, segmentBelow, m_sourceIndices);
                    }
                    // prevCoord is updated even for points that are not emitted, so the interval
                    // rules measure from the last picked coordinate.
                    m_prevCoord = new R1Eval(coord, segmentBelow);
                }
                m_isUpToDate = true;
            }

            /// <summary>
            /// Both Count and the indexer run the lazy merge on first use after construction, Pad
            /// or Update.
            /// </summary>
            public Int32 Count
            {
                get
                {
                    if (!m_isUpToDate)
                    {
                        DoInterleave();
                    }
                    return m_emittedCoords.Count;
                }
            }

            public R1Eval this[Int32 index]
            {
                get
                {
                    if (!m_isUpToDate)
                    {
                        DoInterleave();
                    }
                    Boolean connectWithNext = m_emittedConnectedWithNexts[index];

                    return new R1Eval(m_emittedCoords[index], connectWithNext);
                }
            }

            /// <summary>
            /// Rebuilds m_sourceIndices and m_prevCoord for emitted point index by loading the
            /// checkpoint of its block and replaying the merge, counting only emitted points.
            /// Example: index 23 loads the checkpoint stored with point 20 and replays until three
            /// more points have been emitted. The Monitor lock is reentrant, so taking it again
            /// from GetSourceIndices does not block.
            /// </summary>
            private void ReIterateIndices(Int32 index)
            {
                lock (m_sourceIndices)
                {
                    Int32 blockNumber = index / SourceIndexEmitSpacing;
                    // Skips replay when the current position is already the requested index.
                    if (index == m_reIterIndex)
                    {
                        // The requested index has already been indexed previously=>Nothing to do.
                        return;
                    }

                    // Load previous progress:
                    Int32 indexCorrection = blockNumber * m_sourceColumns.Length;
                    for (Int32 i = 0; i < m_sourceIndices.Length; i++)
                    {
                        m_sourceIndices[i] = m_emittedSourceIndices[indexCorrection + i];
                    }
                    m_reIterIndex = blockNumber * SourceIndexEmitSpacing;
                    m_prevCoord = new R1Eval(m_emittedCoords[m_reIterIndex], m_emittedConnectedWithNexts[m_reIterIndex]);

                    // Reiterate untill we have reached the requested point:
                    while (index > m_reIterIndex)
                    {
                        Double coord = PickNextCoord(m_prevCoord);
                        if (coord == Double.PositiveInfinity)
                        {
                            break;
                        }
                        IterateIndices(coord);
                        Boolean segmentBelow = CalculateConnectWithNext();
                        if (ShouldEmit(coord))
                        {
                            m_reIterIndex++;
                            Diagnostic.Assert(coord == m_emittedCoords[m_reIterIndex], "Interleaver coord must be same at second iteration", "ColumnCalculator.InterleaveCoordColumn");
                        }
                        m_prevCoord = new R1Eval(coord, segmentBelow);
                    }
                }
            }
            
            /// <summary>
            /// Returns, for merged point index, a fractional row position in each source, in an
            /// array taken from the pool and handed to the RNEval.
            /// </summary>
            public RNEval GetSourceIndices(Int32 index)
            {
                if (!m_isUpToDate)
                {
                    DoInterleave();
                }

                lock (m_sourceIndices)
                {
                    ReIterateIndices(index);

                    Double coord = m_emittedCoords[index];
                    Double[] indices = m_arrayPool.AllocateArray(m_sourceIndices.Length);
                    for (Int32 src = 0; src < m_sourceIndices.Length; src++)
                    {
                        IColumn sourceCol = m_sourceColumns[src];

                        Int32 indexNow = m_sourceIndices[src];
                        Double coordNow = sourceCol[indexNow].Value;
                        if (coord < coordNow)
                        {
                            // Example: rows 4 and 5 at coordinates 2.0 and 3.0 with coord 2.25
                            // give 0.25 + 4 = 4.25.
                            Double coordPrev = sourceCol[indexNow-1].Value;
                            // We know that coordPrev  < coord < coordNow
                            Double tmp = (coord - coordPrev) / (coordNow - coordPrev) + (indexNow - 1);
                            indices[src] = tmp;
                        }
                        else
                        {
                            // We know that coord == coordNow
                            indices[src] = indexNow;
                        }
                    }

                    Boolean connectWithNext = m_emittedConnectedWithNexts[index];
                    return new RNEval(m_arrayPool, indices, coord, connectWithNext);
                }
            }
        }

        /// <summary>
        /// Snapshot taken for Pad when a source runs out. It holds the source indices, cloned so
        /// later advances do not change them, the number of emitted points and the previous
        /// coordinate.
        /// </summary>
        private class SavedState
        {
            internal SavedState(Int32[] sourceIndices, Int32 numEmittedCoords, R1Eval? prevCoord)
            {
                SourceIndices = (Int32[]) sourceIndices.Clone();
                NumEmittedCoords = numEmittedCoords;
                PrevCoord = prevCoord;
            }

            internal readonly Int32[] SourceIndices;
            internal Int32 NumEmittedCoords;
            internal R1Eval? PrevCoord;
        }
    }
}
