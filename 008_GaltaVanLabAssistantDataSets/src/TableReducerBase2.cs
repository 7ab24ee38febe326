/*
 * Reduces a table held as an x column, y columns and a connection column by turning it into a
 * doubly linked polyline of points and lines stored in parallel arrays, which derived classes then
 * shrink step by step. BeginReduce copies every row into a point record and a flat value array,
 * and links point k to point k + 1 through line k. Derived classes then move through the chain
 * with HandlePoint and HandleLine values and call ReduceLine, RemovePoint, RemoveLine or
 * GracefullyRemove, which relink neighbours and push freed slots onto free lists. The chosen
 * ReductionMethod decides which merges are allowed and how new y values are computed: by
 * interpolation, by keeping the step area, or by keeping the trapezoid area. EndReduce walks the
 * chain from the first point, writes the survivors back into the vectors it was given and drops
 * the link arrays, so it must follow BeginReduce.
 */
using System;
using System.Collections.Generic;

using GaltaVan.DataSets;
using GaltaVan.Util;

namespace GaltaVan.LabAssistant.DataSets
{
    public abstract class TableReducerBase2 : ITableReducer
    {
        /// <summary>
        /// Specifies how a table should be reduced
        /// </summary>
        protected enum ReductionMethod
        {
            /// <summary>
            /// Sampling, mostly used for time bases where linear interpolation always will work
            /// also for step lines
            /// </summary>
            Sample,
            /// <summary>
            /// Keep the step response, use step average formula
            /// Rectanglular average, mostly used for step lines
            /// Will often not work for time bases
            /// </summary>
            StepAverage,
            /// <summary>
            /// Trapezoidal average, this is the default for most use cases
            /// </summary>
            TrapezAverage
        }

        // data for each point
        private struct PointData
        {
            /// <summary>
            /// Index into m_lineData of the line ending at this point, or -1 for the first point;
            /// m_indexNextLine likewise holds the line starting here, or -1 at the last point.
            /// </summary>
            internal int m_indexPrevLine;
            internal int m_indexNextLine;
        }
        // data for every line (between two points)
        private struct LineData
        {
            // determines whether two point are conected or not, as indicated by ConnectionData
            // in the source table
            internal bool m_connected;
            /// <summary>
            /// Indices into m_pointData of the line's two end points in chain order:
            /// m_indexPrevPoint comes before m_indexNextPoint when walking from m_indexFirstPoint.
            /// </summary>
            internal int m_indexPrevPoint;
            internal int m_indexNextPoint;
        }

        /// <summary>
        /// Fixed at construction; CanBeReduced, CalculateReducedYValue, CanBeGracefullyRemoved and
        /// GracefullyRemove all branch on it.
        /// </summary>
        private readonly ReductionMethod m_reductionMethod;

        // point data
        private PointData[] m_pointData; // length = number of points
        /// <summary>
        /// The row for point index p starts at p * m_stride and holds x followed by one value per y
        /// column. With two y columns, point 2's x sits at position 6 and its second y value at
        /// position 8.
        /// </summary>
        private double[] m_pointStreamedValues; // length = number of points * m_indexStride
        private int m_stride; // = 1 + number of Y-columns
        /// <summary>
        /// Used as a stack: AllocatePoint pops the entry at m_numFreePoints - 1 and DeallocatePoint
        /// pushes there, so the array can be longer than the number of free entries.
        /// </summary>
        private int[] m_indexFreePoints; // length = m_numFreePoints, indicates free point data entries
        private int m_numFreePoints;

        /// <summary>
        /// Index of the first point. I.e. m_pointData[m_indexFirstPoint] is the PointData for
        /// the first point in the polyline
        /// </summary>
        private int m_indexFirstPoint;

        /// <summary>
        /// Index of the last point. I.e. m_pointData[m_indexlastPoint] is the PointData for
        /// the last point in the polyline
        /// </summary>
        private int m_indexLastPoint;

        // line data
        private LineData[] m_lineData; // numLines = m_numPoints - 1
        /// <summary>
        /// Entries are only pushed, by DeallocateLine; the first push grows the initially empty
        /// array to 5 slots.
        /// </summary>
        private int[] m_indexFreeLines; // indices of line data which are invalid/free for reuse
        private int m_numFreeLines;

        // other
        private IDoubleVector m_xVec;
        /// <summary>
        /// A shallow clone of the array handed to BeginReduce: the vectors inside are the caller's
        /// own, and EndReduce rewrites them in place.
        /// </summary>
        private IDoubleVector[] m_yVecs;
        private IBoolVector m_connectVec;
        /// <summary>
        /// Scratch row filled by ReduceLine(HandleLine, double) with one reduced value per y column
        /// and then copied into the point array, so its contents only matter during that call.
        /// </summary>
        private double[] m_tmpYRow;

        /// <summary>
        /// Index -1 matches the value stored in PointData and LineData for a missing neighbour, so
        /// handles built from those fields are invalid exactly when the neighbour is absent.
        /// </summary>
        protected static readonly HandlePoint InvalidPoint = new HandlePoint(-1);
        protected static readonly HandleLine InvalidLine = new HandleLine(-1);

        /// <summary>
        /// Wraps an index into m_pointData. IsValid only tests the sign, so a handle to a slot that
        /// has since been freed still reports valid; VerifyPoint walks the chain to check
        /// membership.
        /// </summary>
        protected struct HandlePoint
        {
            internal readonly int Index;

            internal HandlePoint(int index)
            {
                Index = index;
            }

            public bool IsValid
            {
                get { return Index >= 0; }
            }
        }

        /// <summary>
        /// Wraps an index into m_lineData, with the same sign-only validity test as HandlePoint.
        /// </summary>
        protected struct HandleLine
        {
            internal readonly int Index;

            internal HandleLine(int index)
            {
                Index = index;
            }

            public bool IsValid
            {
                get { return Index >= 0; }
            }
        }

        protected TableReducerBase2(ReductionMethod reductionMethod)
        {
            m_reductionMethod = reductionMethod;
        }

        /// <summary>
        /// Trapezoidal averaging is the default method.
        /// </summary>
        protected TableReducerBase2()
            : this(ReductionMethod.TrapezAverage)
        {
        }

        #region Internal handle maintenance ----------------------------

        /// <summary>
        /// Every slot in m_pointData is either linked into the chain or on the free list, so the
        /// difference is the live point count. Right after BeginReduce with n rows this is (n + 1)
        /// - 1 = n.
        /// </summary>
        protected int NumPoints
        {
            get { return m_pointData.Length - m_numFreePoints; }
        }

        /// <summary>
        /// Steps NumPoints - 1 links from the first point. If a link met on the way is -1, indexing
        /// m_lineData with it throws, which is how a chain shorter than NumPoints shows up.
        /// </summary>
        protected void VerifyLinkedList()
        {
            int numPoints = NumPoints;
            int indexPoint = m_indexFirstPoint;

            int handlespassed = 0;
            for (int k = 0; k < numPoints - 1; k++)
            {
                handlespassed++;

                int indexLine = m_pointData[indexPoint].m_indexNextLine;
                int indexNextPoint = m_lineData[indexLine].m_indexNextPoint;
                indexPoint = indexNextPoint;
            }
            handlespassed++;
        }

        /// <summary>
        /// Walks the chain from m_indexFirstPoint along each point's next line and returns the
        /// zero-based position where the handle's index is met, for example 2 for the third point.
        /// Reaching a point with no next line first gives null. The cost grows linearly with the
        /// position.
        /// </summary>
        protected int? IndexOfPoint(HandlePoint hPoint)
        {
            if (!hPoint.IsValid)
                return null;
            int indexHandlePoint = hPoint.Index;
            int indexPoint = m_indexFirstPoint;

            int j = 0;
            while (true)
            {
                if (indexPoint == indexHandlePoint)
                    return j;
                int indexLine = m_pointData[indexPoint].m_indexNextLine;
                if (indexLine < 0)
                    break;
                indexPoint = m_lineData[indexLine].m_indexNextPoint;
                j++;
            }
            return null;
        }

        /// <summary>
        /// True only for a non-negative handle whose index is still reached by walking the chain,
        /// so slots unlinked by RemovePoint or ReduceLine fail until AllocatePoint reuses them.
        /// </summary>
        protected bool VerifyPoint(HandlePoint hPoint)
        {
            if (!hPoint.IsValid)
                return false;

            bool verified = IndexOfPoint(hPoint).HasValue;

            return verified;
        }

        #endregion

        /// <summary>
        /// Must run before any handle operation. Row i becomes point i, and line i joins point i to
        /// point i + 1 with the connection flag of row i, so the flag of the last row is not read.
        /// One spare point slot is reserved at index n, so the first ReduceLine can allocate before
        /// it frees anything.
        /// </summary>
        protected void BeginReduce(IDoubleVector xVec, IDoubleVector[] yVecs, IBoolVector connectVec)
        {
            int numPoints = xVec.Count;
            if (connectVec.Count != numPoints)
            {
                throw new ArgumentException("Count mismatch");
            }
            for (int k = 0; k < yVecs.Length; k++)
            {
                if (yVecs[k].Count != numPoints)
                {
                    throw new ArgumentException("Count mismatch");
                }
            }

            m_xVec = xVec;
            m_yVecs = (IDoubleVector[])yVecs.Clone();
            m_connectVec = connectVec;

            m_stride = 1 + m_yVecs.Length;

            // There are n + 1 slots and only slot n is free; for 3 rows and 2 y columns the value
            // array holds 4 * 3 = 12 doubles.
            m_pointData = new PointData[numPoints + 1];
            m_pointStreamedValues = new double[(numPoints + 1) * m_stride];
            m_indexFreePoints = new int[] { numPoints };
            m_numFreePoints = 1;

            // Exactly n - 1 lines are created, one per adjacent pair, and none of them is free.
            m_lineData = new LineData[numPoints - 1];
            m_indexFreeLines = new int[0];
            m_numFreeLines = 0;


            int iLine = 0;


            m_tmpYRow = new double[m_yVecs.Length];

            int i1 = 0;

            int indexPrevPoint = -1;
            for (int i = 0; i < numPoints; i++)
            {
                // The next line is set to -1 here and patched when the following point is linked,
                // so the last point, and a single point, keeps -1.
                m_pointData[i].m_indexPrevLine = -1;
                m_pointData[i].m_indexNextLine = -1;
                if (indexPrevPoint >= 0)
                {
                    int iLine1 = iLine++;

                    // The flag stored with the earlier row of each pair describes the line leaving
                    // that row.
                    m_lineData[iLine1].m_connected = connectVec[i - 1];
                    m_lineData[iLine1].m_indexPrevPoint = indexPrevPoint;
                    m_lineData[iLine1].m_indexNextPoint = i;

                    m_pointData[i].m_indexPrevLine = iLine1;
                    m_pointData[indexPrevPoint].m_indexNextLine = iLine1;
                }

                // i1 advances continuously, so row i lands at i * m_stride, where GetXCoord and
                // GetYValue expect it.
                m_pointStreamedValues[i1++] = m_xVec[i];
                for (int j = 0; j < m_yVecs.Length; j++)
                {
                    m_pointStreamedValues[i1++] = m_yVecs[j][i];
                }
                indexPrevPoint = i;
            }

            m_indexFirstPoint = 0;
            m_indexLastPoint = numPoints - 1;
        }

        #region Main handle manipulation -------------------------------

        private int AllocatePoint()
        {
            if (m_numFreePoints == 0)
            {
                PointData[] newPointData = new PointData[m_pointData.Length * 3 / 2 + 5];
                Array.Copy(m_pointData, newPointData, m_pointData.Length);

                int numNewEntries = newPointData.Length - m_pointData.Length;
                // The free list is replaced rather than copied, because it holds no entries at
                // this point.
                if (numNewEntries > m_indexFreePoints.Length)
                {
                    m_indexFreePoints = new int[numNewEntries];
                }

                int indexFirstFreePoint = m_pointData.Length;
                // The new indices are listed in ascending order and popped from the end, so the
                // highest one is handed out first. For example, growing from length 4 gives 4 * 3
                // / 2 + 5 = 11, which adds 7 slots.
                for (int k = 0; k < numNewEntries; k++)
                {
                    m_indexFreePoints[k] = indexFirstFreePoint + k;
                }

                m_pointData = newPointData;
                m_numFreePoints = numNewEntries;
            }

            int pt = m_indexFreePoints[--m_numFreePoints];

            return pt;
        }

        /// <summary>
        /// Pushes the index onto the free point stack, growing the stack to length * 3 / 2 + 5 when
        /// it is full, for example from 1 to 6. The point's links and values are left as they are.
        /// </summary>
        private void DeallocatePoint(int indexPoint)
        {
            if (indexPoint < 0) throw new ArgumentException("Cannot deallocate an invalid point");

            if (m_numFreePoints >= m_indexFreePoints.Length)
            {
                int[] newList = new int[m_indexFreePoints.Length * 3 / 2 + 5];
                Array.Copy(m_indexFreePoints, newList, m_indexFreePoints.Length);
                m_indexFreePoints = newList;
            }
            m_indexFreePoints[m_numFreePoints++] = indexPoint;
        }

        /// <summary>
        /// Follows the same stack rule as DeallocatePoint; m_indexFreeLines starts empty, so the
        /// first call grows it to 5 entries.
        /// </summary>
        private void DeallocateLine(int indexLine)
        {
            if (indexLine < 0) throw new ArgumentException("Cannot deallocate an invalid line");

            if (m_numFreeLines >= m_indexFreeLines.Length)
            {
                int[] newList = new int[m_indexFreeLines.Length * 3 / 2 + 5];
                Array.Copy(m_indexFreeLines, newList, m_indexFreeLines.Length);
                m_indexFreeLines = newList;
            }
            m_indexFreeLines[m_numFreeLines++] = indexLine;
        }

        /// <summary>
        /// Overwrites the point's row in place without touching its links; yNewValues needs at
        /// least one entry per y column.
        /// </summary>
        protected void ModifyPoint(HandlePoint pt, double xNew, double[] yNewValues)
        {
            int indexPoint = pt.Index;
            int indexBase = m_stride * indexPoint;

            m_pointStreamedValues[indexBase++] = xNew;
            for (int iSer = 0; iSer < m_yVecs.Length; iSer++)
            {
                m_pointStreamedValues[indexBase++] = yNewValues[iSer];
            }
        }

        /// <summary>
        /// Unlinks a point and joins its neighbours. For an inner point, its previous line is
        /// reused to span from the previous to the next point, connected only when both old lines
        /// were, and its next line is freed. An end point frees its single line and moves
        /// m_indexFirstPoint or m_indexLastPoint to its neighbour. Example: in A-L0-B-L1-C with L0
        /// connected and L1 not, removing B leaves A-L0-C with L0 disconnected and L1 freed.
        /// Removing the only point sets both ends to -1.
        /// </summary>
        protected void RemovePoint(HandlePoint pt)
        {
            int indexPoint = pt.Index;

            int indexPrevLine = m_pointData[indexPoint].m_indexPrevLine;
            int indexNextLine = m_pointData[indexPoint].m_indexNextLine;

            int indexMergedPrevPoint = -1;
            bool mergedPrevConnection = false;
            if (indexPrevLine >= 0)
            {
                indexMergedPrevPoint = m_lineData[indexPrevLine].m_indexPrevPoint;
                mergedPrevConnection = m_lineData[indexPrevLine].m_connected;
            }

            int indexMergedNextPoint = -1;
            bool mergedNextConnection = false;
            if (indexNextLine >= 0)
            {
                indexMergedNextPoint = m_lineData[indexNextLine].m_indexNextPoint;
                mergedNextConnection = m_lineData[indexNextLine].m_connected;
            }

            int indexMergedLine = -1;
            if (indexMergedPrevPoint >= 0 && indexMergedNextPoint >= 0)
            {
                indexMergedLine = indexPrevLine;
                if (indexMergedLine < 0) indexMergedLine = indexNextLine;
            }

            if (indexMergedLine >= 0)
            {
                m_lineData[indexMergedLine].m_connected = mergedPrevConnection && mergedNextConnection;
                m_lineData[indexMergedLine].m_indexPrevPoint = indexMergedPrevPoint;
                m_lineData[indexMergedLine].m_indexNextPoint = indexMergedNextPoint;
            }

            if (indexMergedPrevPoint >= 0)
            {
                m_pointData[indexMergedPrevPoint].m_indexNextLine = indexMergedLine;
            }
            else
            {
                m_indexFirstPoint = indexMergedNextPoint;
            }

            if (indexMergedNextPoint >= 0)
            {
                m_pointData[indexMergedNextPoint].m_indexPrevLine = indexMergedLine;
            }
            else
            {
                m_indexLastPoint = indexMergedPrevPoint;
            }

            // A line is freed only if it existed and was not reused as the merged line.
            if (indexPrevLine != indexMergedLine && indexPrevLine != -1)
            {
                DeallocateLine(indexPrevLine);
            }
            if (indexNextLine != indexMergedLine && indexNextLine != -1)
            {
                DeallocateLine(indexNextLine);
            }

            DeallocatePoint(indexPoint);
        }

        /// <summary>
        /// Removes both end points in turn. The first removal already merges and frees hLine, and
        /// the second removal merges again, so A-L0-B-L1-C-L2-D becomes A-L0-D, with L0 connected
        /// only if L0, L1 and L2 all were.
        /// </summary>
        protected void RemoveLine(HandleLine hLine)
        {
            HandlePoint prevPoint = this.GetPreviousPoint(hLine);
            HandlePoint nextPoint = this.GetNextPoint(hLine);
            this.RemovePoint(prevPoint);
            this.RemovePoint(nextPoint);
        }

        private double GetXCoord(int indexPoint)
        {
            int idx = m_stride * indexPoint;
            return m_pointStreamedValues[idx];
        }

        protected double GetXCoord(HandlePoint pt)
        {
            int indexPoint = pt.Index;
            return GetXCoord(indexPoint);
        }

        protected bool HasPreviousLine(HandlePoint pt)
        {
            return m_pointData[pt.Index].m_indexPrevLine >= 0;
        }

        protected bool HasNextLine(HandlePoint pt)
        {
            return m_pointData[pt.Index].m_indexNextLine >= 0;
        }

        /// <summary>
        /// A handle from a missing neighbour maps to InvalidLine, so lookups chained past either
        /// end stay invalid instead of indexing with -1.
        /// </summary>
        protected HandleLine GetPreviousLine(HandlePoint pt)
        {
            if (!pt.IsValid)
            {
                return InvalidLine;
            }
            return new HandleLine(m_pointData[pt.Index].m_indexPrevLine);
        }

        protected HandleLine GetNextLine(HandlePoint pt)
        {
            if (!pt.IsValid)
            {
                return InvalidLine;
            }
            return new HandleLine(m_pointData[pt.Index].m_indexNextLine);
        }

        /// <summary>
        /// There is no validity check: an invalid handle indexes with -1 and throws, so callers
        /// test IsValid first, as the short-circuit conditions below do.
        /// </summary>
        protected bool IsLineConnected(HandleLine hLine)
        {
            return m_lineData[hLine.Index].m_connected;
        }

        protected HandlePoint LastPoint
        {
            get
            {
                return new HandlePoint(this.m_indexLastPoint);
            }
        }

        protected HandlePoint FirstPoint
        {
            get
            {
                return new HandlePoint(this.m_indexFirstPoint);
            }
        }

        protected HandlePoint GetPreviousPoint(HandleLine line)
        {
            if (!line.IsValid)
            {
                return InvalidPoint;
            }
            return new HandlePoint(m_lineData[line.Index].m_indexPrevPoint);
        }

        protected HandlePoint GetNextPoint(HandleLine line)
        {
            if (!line.IsValid)
            {
                return InvalidPoint;
            }
            return new HandlePoint(m_lineData[line.Index].m_indexNextPoint);
        }

        protected HandlePoint GetPreviousPoint(HandlePoint pt)
        {
            HandleLine hl = GetPreviousLine(pt);
            if (!hl.IsValid)
            {
                return InvalidPoint;
            }
            return GetPreviousPoint(hl);
        }

        /// <summary>
        /// GetNextPoint(HandleLine) already turns an invalid line into InvalidPoint, so no separate
        /// check is needed here.
        /// </summary>
        protected HandlePoint GetNextPoint(HandlePoint pt)
        {
            HandleLine hl = GetNextLine(pt);
            return GetNextPoint(hl);
        }

        #endregion ------------------------------------------------

        #region Derived operations -------------------------------------

        /// <summary>
        /// The + 1 skips the x value at the start of each row, so column 0 sits at p * m_stride +
        /// 1.
        /// </summary>
        private double GetYValue(int indexPoint, int indexColumn)
        {
            int idx = indexPoint * this.m_stride;
            return m_pointStreamedValues[idx + 1 + indexColumn];
        }

        protected double GetYValue(HandlePoint pt, int indexColumn)
        {
            int indexPoint = pt.Index;
            int idx = indexPoint * this.m_stride;
            return m_pointStreamedValues[idx + 1 + indexColumn];
        }

        /// <summary>
        /// Returns true if there is no connected lines to the specified point
        /// </summary>
        protected bool IsSolitary(HandlePoint pt)
        {
            HandleLine prevLine = GetPreviousLine(pt);
            if (prevLine.IsValid && IsLineConnected(prevLine))
                return false;
            HandleLine nextLine = GetNextLine(pt);
            if (nextLine.IsValid && IsLineConnected(nextLine))
                return false;
            return true;
        }

        /// <summary>
        /// Returns true if there is no connected lines to the specified line
        /// </summary>
        protected bool IsSolitary(HandleLine pt)
        {
            // Looks at the lines beyond the line's two end points, not at the line itself; the
            // result is true when neither of those outer lines exists as a connected line.
            HandlePoint prevPt = GetPreviousPoint(pt);
            HandlePoint nextPt = GetNextPoint(pt);

            HandleLine prevLine = GetPreviousLine(prevPt);
            if (prevLine.IsValid && IsLineConnected(prevLine))
                return false;
            HandleLine nextLine = GetNextLine(nextPt);
            if (nextLine.IsValid && IsLineConnected(nextLine))
                return false;
            return true;
        }

        #endregion

        #region Delete a Line ------------------------------------------

        /// <summary>
        /// Reduces the specified line into one point determined by the xNew and yNewValues
        /// </summary>
        /// <remarks>This function maintains the integrety of the LineData structure. It is the 
        /// responsibility of the sender of this message to maintain consistant values
        /// for the other parameters</remarks>
        protected HandlePoint ReduceLine(HandleLine hLine, double xNew, double[] yNewValues)
        {
            // Replaces the line and both its end points with one new point. The new point inherits
            // the previous point's incoming line and the next point's outgoing line, so
            // A-L0-B-L1-C-L2-D reduced at L1 becomes A-L0-N-L2-D, with L0 and L2 keeping their
            // connection flags. The point count drops by one.
            int indexLine = hLine.Index;

            int indexPrevPoint = m_lineData[indexLine].m_indexPrevPoint;
            int indexNextPoint = m_lineData[indexLine].m_indexNextPoint;

            // Allocating before the two end points are freed guarantees that the new slot differs
            // from both, so freeing them cannot put the new point on the free list.
            int indexNewPoint = AllocatePoint(); ;

            // register new point
            int idx1 = indexNewPoint * m_stride;
            m_pointStreamedValues[idx1++] = xNew;
            for (int iSer = 0; iSer < m_yVecs.Length; iSer++)
            {
                m_pointStreamedValues[idx1++] = yNewValues[iSer];
            }


            int prevPrevLine = m_pointData[indexPrevPoint].m_indexPrevLine;
            m_pointData[indexNewPoint].m_indexPrevLine = prevPrevLine;
            int nextNextLine = m_pointData[indexNextPoint].m_indexNextLine;
            m_pointData[indexNewPoint].m_indexNextLine = nextNextLine;

            // When the previous point had no incoming line it was the first point, so the new
            // point takes over the first position; the same holds for the last position below.
            if (prevPrevLine >= 0)
            {
                m_lineData[prevPrevLine].m_indexNextPoint = indexNewPoint;
            }
            else
            {
                // this is the first point
                m_indexFirstPoint = indexNewPoint;
            }

            if (nextNextLine >= 0)
            {
                m_lineData[nextNextLine].m_indexPrevPoint = indexNewPoint;
            }
            else
            {
                // this is the last point
                m_indexLastPoint = indexNewPoint;
            }

            DeallocateLine(indexLine);
            DeallocatePoint(indexPrevPoint);
            DeallocatePoint(indexNextPoint);

            return new HandlePoint(indexNewPoint);
        }

        /// <summary>
        /// Disconnected lines are never reduced. Sample and StepAverage accept any connected line.
        /// TrapezAverage also needs a connected line on each side, because its formula in
        /// CalculateReducedYValue reads the points before and after the pair.
        /// </summary>
        protected virtual bool CanBeReduced(HandleLine hLine)
        {
            if (!m_lineData[hLine.Index].m_connected) return false;

            switch (m_reductionMethod)
            {
                case ReductionMethod.Sample:
                    return true;
                case ReductionMethod.StepAverage:
                    return true;
                case ReductionMethod.TrapezAverage:
                    {
                        HandlePoint prevPt = GetPreviousPoint(hLine);
                        HandlePoint nextPt = GetNextPoint(hLine);
                        HandleLine prevLine = GetPreviousLine(prevPt);
                        HandleLine nextLine = GetNextLine(nextPt);
                        HandlePoint prevPrevPt = GetPreviousPoint(prevPt);
                        HandlePoint nextNextPt = GetNextPoint(nextPt);
                        // The point checks come first, so IsLineConnected never receives an
                        // invalid line: if prevPt is the first point, prevPrevPt is invalid and
                        // the condition short-circuits.
                        if (!prevPrevPt.IsValid || !IsLineConnected(prevLine) ||
                            !nextNextPt.IsValid || !IsLineConnected(nextLine))
                        {
                            return false;
                        }
                        return true;
                    }
                default:
                    return false;
            }
        }

        /// <summary>
        /// Computes one y column of the point that replaces hLine at xNew. It uses the line's end
        /// points and, for the averaging methods, the points beyond them.
        /// </summary>
        protected virtual double CalculateReducedYValue(HandleLine hLine, double xNew, int indexColumn)
        {
            HandlePoint prevPt = GetPreviousPoint(hLine);
            HandlePoint nextPt = GetNextPoint(hLine);
            double prevX = GetXCoord(prevPt);
            double nextX = GetXCoord(nextPt);
            double prevY = GetYValue(prevPt, indexColumn);
            double nextY = GetYValue(nextPt, indexColumn);


            HandleLine prevLine = GetPreviousLine(prevPt);
            HandleLine nextLine = GetNextLine(nextPt);

            HandlePoint prevPrevPt = GetPreviousPoint(prevPt);
            HandlePoint nextNextPt = GetNextPoint(nextPt);


            switch (m_reductionMethod)
            {
                case ReductionMethod.Sample:
                    {
                        // Equal x values would divide by zero, so the two values are averaged
                        // instead.
                        if (prevX == nextX)
                        {
                            return (prevY + nextY) * 0.5;
                        }
                        // Linear interpolation: with end points (0, 2) and (4, 6) and xNew = 2,
                        // this gives 4.
                        double yNewSample = prevY + (nextY - prevY) * (xNew - prevX) / (nextX - prevX);
                        return yNewSample;
                    }
                case ReductionMethod.StepAverage:
                    {
                        // Without a connected line before the pair, the next value is kept
                        // unchanged.
                        if (!prevPrevPt.IsValid || !IsLineConnected(prevLine))
                        {
                            return nextY;
                        }
                        double prevPrevX = GetXCoord(prevPrevPt);

                        // Takes the step area over [prevPrevX, nextX], with prevY held up to prevX
                        // and nextY up to nextX. It then removes nextY * (nextX - xNew) and
                        // spreads the rest over [prevPrevX, xNew]. Example: prevPrevX 0, prevX 2,
                        // nextX 4, prevY 1, nextY 3, xNew 3 gives (6 + 2 - 3) / 3 = 1.667.
                        double tmp = nextY * (nextX - prevX) + prevY * (prevX - prevPrevX);
                        double tmp2 = nextY * (nextX - xNew);
                        double tmp3 = tmp - tmp2;
                        double tmp4 = tmp3 / (xNew - prevPrevX);

                        return tmp4;
                    }
                case ReductionMethod.TrapezAverage:
                    {
                        // This is the same precondition CanBeReduced applies for this method;
                        // calling without it throws.
                        if (!prevPrevPt.IsValid || !IsLineConnected(prevLine) ||
                            !nextNextPt.IsValid || !IsLineConnected(nextLine))
                        {
                            throw new InvalidOperationException("Cannot do trapez average joins on disconnected lines");
                        }

                        double prevPrevX = GetXCoord(prevPrevPt);
                        double prevPrevY = GetYValue(prevPrevPt, indexColumn);

                        double nextNextX = GetXCoord(nextNextPt);
                        double nextNextY = GetYValue(nextNextPt, indexColumn);

                        // Trapezoid area of the three segments from prevPrev to nextNext.
                        double tmpArea = (prevPrevY + prevY) * 0.5 * (prevX - prevPrevX) +
                            (prevY + nextY) * 0.5 * (nextX - prevX) +
                            (nextY + nextNextY) * 0.5 * (nextNextX - nextX);

                        // Solves for the y at xNew that makes the two trapezoids, prevPrev to new
                        // and new to nextNext, cover the same area. Example: points (0,0), (1,2),
                        // (2,2), (3,0) with xNew 1.5 give area 4 and y = (4 - 0) / 1.5 = 2.667.
                        double yNewTrapez = (tmpArea - 0.5 * (prevPrevY * (xNew - prevPrevX) + nextNextY * (nextNextX - xNew))) / (0.5 * (nextNextX - prevPrevX));


                        return yNewTrapez;
                    }
                default: 
                    throw new InvalidOperationException("Unknown reduction method");
            }
        }

        /// <summary>
        /// Calculates reduction result and calls ReduceLine
        /// </summary>
        protected HandlePoint ReduceLine(HandleLine hLine, double xNew)
        {
            // Every column is computed from the unmodified points before ReduceLine relinks
            // anything.
            for (int iSer = 0; iSer < m_yVecs.Length; iSer++)
            {
                m_tmpYRow[iSer] = CalculateReducedYValue(hLine, xNew, iSer);
            }

            return this.ReduceLine(hLine, xNew, m_tmpYRow);
        }

        /// <summary>
        /// Midpoint of the two end points' x values; for example, 2 and 4 give 3.
        /// </summary>
        protected double CalculateReducedXCoord(HandleLine hLine)
        {
            int indexLine = hLine.Index;

            int indexPrevPoint = m_lineData[indexLine].m_indexPrevPoint;
            int indexNextPoint = m_lineData[indexLine].m_indexNextPoint;

            double yPt1 = GetXCoord(indexPrevPoint);
            double yPt2 = GetXCoord(indexNextPoint);

            double xNew = (yPt1 + yPt2) * 0.5;
            return xNew;
        }

        /// <summary>
        /// Reduces at the midpoint x, using the values from CalculateReducedYValue.
        /// </summary>
        protected HandlePoint ReduceLine(HandleLine hLine)
        {
            double xNew = CalculateReducedXCoord(hLine);
            return ReduceLine(hLine, xNew);
        }

        #endregion Merge two lines ------------------

        #region Delete a point point ---------------------------------

        /// <summary>
        /// Only an inner point, with a line on both sides, qualifies. Sample and TrapezAverage also
        /// need both lines connected, while StepAverage accepts the point whatever the connection
        /// flags.
        /// </summary>
        protected virtual bool CanBeGracefullyRemoved(HandlePoint hPoint)
        {
            HandleLine prevLine = GetPreviousLine(hPoint);
            HandleLine nextLine = GetNextLine(hPoint);
            if (!prevLine.IsValid || !nextLine.IsValid)
            {
                return false;
            }

            if (m_reductionMethod == ReductionMethod.Sample || m_reductionMethod == ReductionMethod.TrapezAverage)
            {
                return IsLineConnected(prevLine) && IsLineConnected(nextLine);
            }
            else if (m_reductionMethod == ReductionMethod.StepAverage)
            {
                return true;
            }
            return false;
        }

        /// <summary>
        /// Removes an inner point and, for the averaging methods, adjusts its neighbours so that
        /// the area it contributed is kept; it returns the line that now joins the two neighbours.
        /// prevPt and nextPt stay valid because RemovePoint frees only hPoint.
        /// </summary>
        protected virtual HandleLine GracefullyRemove(HandlePoint hPoint)
        {
            HandlePoint prevPt = GetPreviousPoint(hPoint);
            HandlePoint nextPt = GetNextPoint(hPoint);

            double prevX = GetXCoord(prevPt);
            double nextX = GetXCoord(nextPt);
            double x = GetXCoord(hPoint);

            switch (m_reductionMethod)
            {
                case ReductionMethod.Sample:
                    {
                        // just remove the point
                        RemovePoint(hPoint);
                        // RemovePoint reused the previous line, so this is the merged line.
                        return GetNextLine(prevPt);
                    }

                case ReductionMethod.StepAverage:
                    {
                        // make nextPt the average of the two
                        double[] newNextY = new double[m_yVecs.Length];
                        // The next point's value moves toward the removed one by the fraction of
                        // [prevX, nextX] that lies left of x, which keeps the step area. Example:
                        // prevX 0, x 1, nextX 4, y 5, nextY 1 gives 1 + (5 - 1) * 1 / 4 = 2, and 5
                        // * 1 + 1 * 3 = 2 * 4 = 8.
                        double numLeft = x - prevX;
                        double numRight = nextX - x;
                        double pesoLeft = numLeft;
                        double pesoRight = numLeft + numRight;
                        double invPeso = 1.0 / pesoRight;
                        for (int iY = 0; iY < newNextY.Length; iY++)
                        {
                            double nextY = GetYValue(nextPt, iY);
                            double y = GetYValue(hPoint, iY);
                            double dY = (y - nextY) * pesoLeft;
                            newNextY[iY] = nextY + dY * invPeso;
                        }
                        RemovePoint(hPoint);
                        ModifyPoint(nextPt, nextX, newNextY);
                        return GetNextLine(prevPt);
                    }

                case ReductionMethod.TrapezAverage:
                    {
                        // Whether each neighbour has a further connected line decides how wide its
                        // trapezoid share is and which neighbours absorb the lost area.
                        HandleLine prevLine = GetPreviousLine(prevPt);
                        HandleLine nextLine = GetNextLine(nextPt);

                        bool prevLink = prevLine.IsValid && IsLineConnected(prevLine);
                        bool nextLink = nextLine.IsValid && IsLineConnected(nextLine);

                        // mid is the span of the merged line; prevSlope and nextSlope are the
                        // spans of the outer lines, or 0 when those are missing or disconnected.
                        double mid = nextX - prevX;
                        double prevSlope = 0.0;
                        if (prevLink)
                        {
                            prevSlope = prevX - GetXCoord(GetPreviousPoint(prevLine));
                        }
                        double nextSlope = 0.0;
                        if (nextLink)
                        {
                            nextSlope = GetXCoord(GetNextPoint(nextLine)) - nextX;
                        }
                        // Raising a vertex by d changes the trapezoid area by d times half the
                        // width of its adjacent spans, so these values are the area weights of
                        // prevPt and nextPt.
                        double prevPres = (prevSlope + mid) * 0.5;
                        double nextPres = (mid + nextSlope) * 0.5;

                        double coefPrev = 0.0;
                        double coefNext = 0.0;

                        // With both outer links present, or neither, the lost area is split
                        // evenly; with only one, all of it goes to a single neighbour, as chosen
                        // below.
                        if (prevLink == nextLink)
                        {
                            coefPrev = 0.5 / prevPres;
                            coefNext = 0.5 / nextPres;
                        }
                        else if (prevLink)
                        {
                            coefNext = 1.0 / nextPres;
                        }
                        else
                        {
                            coefPrev = 1.0 / prevPres;
                        }


                        double[] newPrevY = new double[m_yVecs.Length];
                        double[] newNextY = new double[m_yVecs.Length];

                        for (int iY = 0; iY < newPrevY.Length; iY++)
                        {
                            double prevY = GetYValue(prevPt, iY);
                            double nextY = GetYValue(nextPt, iY);

                            // lin is the straight-line value at x after removal, and dY is the
                            // triangle area between the old polyline and that line. Example: prev
                            // (0,0), point (1,2), next (2,0), outer spans 1 give dY = 2, weights
                            // 1.5 and coefficients 1/3, so both neighbours rise to 0.667 and add
                            // the 2 back.
                            double lin = prevY + (nextY - prevY) * (x - prevX) / (nextX - prevX);
                            double y = GetYValue(hPoint, iY);
                            double dY = 0.5 * (y - lin) * mid;

                            newPrevY[iY] = prevY + dY * coefPrev;
                            newNextY[iY] = nextY + dY * coefNext;
                        }
                        // The point is relinked first, then the new neighbour values are written;
                        // both neighbours keep their x.
                        RemovePoint(hPoint);
                        ModifyPoint(prevPt, prevX, newPrevY);
                        ModifyPoint(nextPt, nextX, newNextY);
                        return GetNextLine(prevPt);
                    }
                default:
                    throw new InvalidOperationException("Unknown reduction method");
            }
        }

        #endregion

        /// <summary>
        /// Writes the reduced chain back into the vectors passed to BeginReduce. Each surviving
        /// point, in chain order, appends its x, its y values and the connection flag of its
        /// outgoing line, with true for the last point. The link arrays are set to null, so the
        /// handle methods fail until another BeginReduce.
        /// </summary>
        protected void EndReduce()
        {
            int numPoints = this.NumPoints;
            m_xVec.Clear();
            for (int iCol = 0; iCol < m_yVecs.Length; iCol++)
            {
                m_yVecs[iCol].Clear();
            }
            m_connectVec.Clear();

            // This runs after Clear, so every vector whose capacity is above 1.5 times the new
            // count is shrunk; for example, 100 points cap capacity at 150.
            CapCapacity(m_xVec, m_yVecs, m_connectVec, numPoints);

            int indexPoint = m_indexFirstPoint;

            for (int i = 0; i < numPoints; i++)
            {
                int indexLine = m_pointData[indexPoint].m_indexNextLine;

                int idx1 = indexPoint * m_stride;
                m_xVec.Add(m_pointStreamedValues[idx1++]);
                for (int iCol = 0; iCol < m_yVecs.Length; iCol++)
                {
                    m_yVecs[iCol].Add(m_pointStreamedValues[idx1++]);
                }

                // Follows the outgoing line to the next point; the flag pairs with the row just
                // added, matching how BeginReduce read it.
                if (indexLine >= 0)
                {
                    m_connectVec.Add(m_lineData[indexLine].m_connected);
                    indexPoint = m_lineData[indexLine].m_indexNextPoint;
                }
                else
                {
                    m_connectVec.Add(true);
                    indexPoint = -1;
                }
            }

            m_pointData = null;
            m_lineData = null;
            m_indexFreeLines = null;
            m_indexFreePoints = null;
        }

        #region Find All Columns ---------------------------------------

        /// <summary>
        /// Gets the y columns of the table that can be reduced. Returns null if any column other than
        /// the x column is not a double or date-time column. The x column and function columns are not included
        /// in the returned columns
        /// </summary>
        protected IDoubleVector[] GetAllReducableYColumns(TableValue table, string xColumnName)
        {
            // The using block disposes the enumerator also when null is returned early.
            using (KeyEnumerator enumerateKeys = table.enumerateKeys())
            {
                List<string> columnNames = new List<string>();

                while (enumerateKeys.hasMoreKeys())
                {
                    string key = enumerateKeys.nextKey();
                    if (key.Equals(xColumnName))
                        continue;
                    int columnTypeId = table.getColumnTypeId(key);
                    // Any key other than the x column whose type id is neither 1 nor 2 makes the
                    // whole table unreducible, even if it is a function column, since this check
                    // comes before isFunctionColumn.
                    if (columnTypeId != 1 && columnTypeId != 2)
                    {
                        return null;
                    }
                    else
                    {
                        if (!table.isFunctionColumn(key))
                            columnNames.Add(key);
                    }
                }
                int numCols = columnNames.Count;
                IDoubleVector[] yData = new IDoubleVector[numCols];
                // Columns are returned in the order their keys were enumerated.
                for (int k = 0; k < numCols; k++)
                {
                    yData[k] = table.getDoubleColumn(columnNames[k]);
                }
                return yData;

            }
        }

        #endregion

        #region Capacity -----------------------------------------------

        // Caps the capacity of the vectors at 1,5 time the given capacity

        protected void CapCapacity(IDoubleVector xColumn, IDoubleVector[] yColumns, IBoolVector connectData, int capacity)
        {
            // Integer arithmetic rounds down, so capacity 5 gives 7. A vector is only shrunk when
            // its capacity exceeds that limit and its count still fits within it.
            int onePointFive = capacity * 3 / 2;
            if (xColumn.Capacity > onePointFive && xColumn.Count <= onePointFive)
            {
                xColumn.Capacity = onePointFive;
            }
            for (int k = 0; k < yColumns.Length; k++)
            {
                IDoubleVector yColumn = yColumns[k];
                if (yColumn.Capacity > onePointFive && yColumn.Count <= onePointFive)
                {
                    yColumn.Capacity = onePointFive;
                }
            }

            if (connectData.Capacity > onePointFive && connectData.Count <= onePointFive)
            {
                connectData.Capacity = onePointFive;
            }
        }


        /// <summary>
        /// Does nothing when GetAllReducableYColumns reports an unreducible table by returning
        /// null.
        /// </summary>
        protected void CapCapacity(TableValue table, string xColumnName, int capacity)
        {
            IDoubleVector xData = table.getDoubleColumn(xColumnName);

            IDoubleVector[] yData = GetAllReducableYColumns(table, xColumnName);
            if (yData == null)
            {
                return;
            }
            IBoolVector connectData = table.getConnectionColumn();

            this.CapCapacity(xData, yData, connectData, capacity);
        }

        #endregion

        /// <summary>
        /// Returns 0 unless a derived class overrides it.
        /// </summary>
        public virtual int MaxSourceSize
        {
            get { return 0; }
        }

        /// <summary>
        /// Derived classes implement the reduction; every handle method here relies on arrays that
        /// BeginReduce sets up and EndReduce releases.
        /// </summary>
        public abstract void Reduce(TableValue table, string xColumnName, ReducerState state, ReductionCause cause);
    }
}
