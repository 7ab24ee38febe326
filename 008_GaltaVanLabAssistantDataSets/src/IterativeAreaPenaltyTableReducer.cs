using System;
using System.Linq;

using GaltaVan.DataSets;
using GaltaVan.Util;

namespace GaltaVan.LabAssistant.DataSets
{
  /// <summary>
  /// A table reducer using the Iterative Area Penalty algorithm
  /// </summary>
  public class IterativeAreaPenaltyTableReducer : TableReducerBase
  {
    private static RegisteredTableReducerType regdReducer = null;

    private int nRequestedDatas = 6000;
    /// <summary>
    /// Constructor
    /// </summary>
    public IterativeAreaPenaltyTableReducer()
    {
    }

    /// <summary>
    /// Register the reducer in the TableReducerManager
    /// </summary>
    public static void RegisterReducer()
    {
      if (regdReducer == null)
      {
        regdReducer = TableReducerManager.RegisterTableReducerType(new IterativeAreaPenaltyTableReducer());
      }
    }

    public static RegisteredTableReducerType RegisteredReducer
    {
      get
      {
        // Locking on the type serialises lazy registration. RegisterReducer itself is not locked.
        lock (typeof(IterativeAreaPenaltyTableReducer))
        {
          if (regdReducer == null)
          {
            RegisterReducer();
          }
          return regdReducer;
        }
      }
    }





    private static RatedCollapse[] GetCollapseArray(int currentSize)
    {
      return new RatedCollapse[currentSize * 2];
      // array was acquired from heap, so there is no need for a clear operation
    }

    private static void ReturnCollapseArray(RatedCollapse[] collapseArray)
    {
    }


    /// <summary>
    /// Reduce tablevalue
    /// </summary>
    /// <param name="table">The table to reduce</param>
    /// <param name="xColumnName">The name of the xcolumn, that is subject to reduction</param>
    /// <param name="state">The state that is stored over successive calls</param>
    /// <param name="cause">The reason for the call, either SourceChanged, ImpactChanged or ReductionRequested</param>
    public override void Reduce(TableValue table, string xColumnName, ReducerState state, ReductionCause cause)
    {
      try
      {
        IDoubleVector xColumn = table.getDoubleColumn(xColumnName);

        IDoubleVector[] yColumns = getAllReducableYColumns(table, xColumnName);

        // A null result means there are no reducible Y columns, so there is nothing to do.
        if (yColumns == null)
        {
          return;
        }

        IBoolVector connectColumn = table.getConnectionColumn();


        int originalSize = xColumn.Count;
        // Tables at or below the target size are left untouched.
        if (originalSize <= nRequestedDatas)
          return; // Don't need to reduce

        ActualReducer reducer = new ActualReducer(this, xColumn, yColumns, connectColumn);
        reducer.Reduce(nRequestedDatas);


      }
      catch (DataSetException e)
      {
        Unexpected.exception(e);
      }
    }

    private class ActualReducer
    {
      // Performs the actual reduction on an instance of this class
      private IterativeAreaPenaltyTableReducer owner;

      private IDoubleVector timeColumn;
      private IDoubleVector[] yColumns;
      private IBoolVector connectColumn;

      // An array of collapses with (possibly)  50% extra elements to store collapsed points, 
      // furthermore this allows to handle a collapse by just swapping its pointers,
      // instead of allocating the memory anew
      private RatedCollapse[] activeCollapseSet;

      // The lowest / highest rated collapse (index into _activeCollapseSet)
      private int indexLowestPenalty;
      private int indexHighestPenalty;

      // The active points, stored separately, as an efficient way to access 
      // the valid (unreduced) points
      private DataPoint[] activePoints;
      private int nActivePoints; // Number of currently active points
      private int nAllocatedPoints; // Total number of points allocated
      private int indexFirstPoint; // the index of the first element of the chain (not returned from a collapsed chunk)

      // Calculated data is stored in chunks
      // the X and Y value of a chunk are stored in preallocated arrays 
      private double[] 	chunkDoubleData;
      private bool[] chunkBoolData;
      private int nAllocatedChunks;
      private int nYColumns;
      private int chunkDoubleCount;

      private DataPointData tmpMergeData, tmpLeftData, tmpRightData;
      #region Construction

      internal ActualReducer(IterativeAreaPenaltyTableReducer owner, IDoubleVector timeColumn, IDoubleVector[] yColumns, IBoolVector connectColumn)
      {
        this.owner = owner;
        this.timeColumn = timeColumn;
        this.yColumns = yColumns;
        this.connectColumn = connectColumn;
        nYColumns = yColumns.Length;
      }


      #endregion

      #region Initialization and cleanup


      private void BeginReduce(int currentSize)
      {
        // currentSize already counts the source points, and GetCollapseArray doubles it again. The
        // collapse array is therefore four times the point count, while the points and chunks are
        // twice the count.
        int maxSize = currentSize * 2;

        activeCollapseSet = GetCollapseArray(maxSize);
        activePoints = new DataPoint[maxSize];
        // Each chunk holds the time followed by one value per Y column, so chunk k starts at k *
        // chunkDoubleCount.
        chunkDoubleCount = nYColumns + 1;
        chunkDoubleData = new double[maxSize * chunkDoubleCount];
        chunkBoolData = new bool[maxSize];
        nAllocatedChunks = 0;
        tmpMergeData = new DataPointData();
        tmpLeftData = new DataPointData();
        tmpRightData = new DataPointData();

      }

      private void EndReduce()
      {
        ReturnCollapseArray(activeCollapseSet);
        // no need to release the other arrays

        activePoints = null;
        activeCollapseSet = null;
        chunkDoubleData = null;
        chunkBoolData = null;
        tmpMergeData = null;
        tmpLeftData = null;
        tmpRightData = null;
      }

      #endregion

      #region Helper functions

      // a chunk allocates a piece of memory for the storage of a calculated collapse
      // note: this algorithm only works, if the memory is assigned ONCE (see above)
      private int AllocateChunk(IDoubleVector xColumn, IDoubleVector[] yColumns,
              IBoolVector connectData,
              int index)
      {
        // Chunks are only ever appended and never freed, so each chunk index stays valid for as
        // long as the reduction runs.
        int indexChunk = nAllocatedChunks;
        int indexDoubleArray = indexChunk * chunkDoubleCount;
        chunkDoubleData[indexDoubleArray++] = xColumn[index];

        for (int i = 0; i < yColumns.Length; i++)
        {
          chunkDoubleData[indexDoubleArray++] = yColumns[i][index];
        }
        chunkBoolData[indexChunk] = connectData[index];

        nAllocatedChunks++;

        return indexChunk;
      }

      private int AllocateChunk(DataPointData data)
      {
        int indexChunk = nAllocatedChunks;
        int indexDoubleArray = indexChunk * chunkDoubleCount;
        chunkDoubleData[indexDoubleArray++] = data.time;


        for (int i = 0; i < nYColumns; i++)
        {
          chunkDoubleData[indexDoubleArray++] = data.yData[i];
        }
        chunkBoolData[indexChunk] = data.connect;
        nAllocatedChunks++;
        return indexChunk;
      }


      private bool IsPointConnectedWithNext(int indexPoint)
      {
        DataPoint point = activePoints[indexPoint];
        int indexData = point.indexDataChunk;

        bool connect = chunkBoolData[indexData];
        return connect;
      }

      private double GetTimeOfPoint(int indexPoint)
      {
        int indexData = activePoints[indexPoint].indexDataChunk;
        int indexDoubleArray = indexData * chunkDoubleCount;

        double t = chunkDoubleData[indexDoubleArray];
        return t;
      }


      private DataPointData GetDataPoint(int indexPoint, DataPointData dataOut)
      {
        dataOut.EnsureSize(nYColumns);
        DataPoint point = activePoints[indexPoint];

        int indexData = point.indexDataChunk;
        int indexDoubleArray = indexData * chunkDoubleCount;

        dataOut.time = chunkDoubleData[indexDoubleArray++];

        for (int i = 0; i < nYColumns; i++)
        {
          dataOut.yData[i] = chunkDoubleData[indexDoubleArray++];
        }

        dataOut.connect = chunkBoolData[indexData];

        return dataOut;
      }

      private DataPointData CalculateCollapsedLine(int indexCollapse, DataPointData dataOut)
      {
        dataOut.EnsureSize(nYColumns);
        RatedCollapse collapse = activeCollapseSet[indexCollapse];
        int indexLeftPoint = collapse.indexPointLeft;
        int indexRightPoint = collapse.indexPointRight;

        DataPoint pointLeft = activePoints[indexLeftPoint];
        DataPoint pointRight = activePoints[indexRightPoint];

        int indexLeftData = pointLeft.indexDataChunk;
        int indexRightData = pointRight.indexDataChunk;

        int indexLeftDoubleArray = indexLeftData * chunkDoubleCount;
        int indexRightDoubleArray = indexRightData * chunkDoubleCount;

        // The merged point is the plain midpoint of both ends in time and in every Y column.
        dataOut.time = (chunkDoubleData[indexLeftDoubleArray++] + chunkDoubleData[indexRightDoubleArray++]) / 2;

        for (int i = 0; i < nYColumns; i++)
        {
          dataOut.yData[i] = (chunkDoubleData[indexLeftDoubleArray++] + chunkDoubleData[indexRightDoubleArray++]) / 2;
        }

        // It takes the right point's connect flag, so a gap after the right point carries over to
        // the merged point.
        dataOut.connect = chunkBoolData[indexRightData];
        // The left point's source index is kept as the search hint for later area-error lookups.
        dataOut.approxIndexSourceData = pointLeft.approxIndexSourceData;

        return dataOut;
      }

      #endregion

      #region Error or penalty calculation functions

      /// <summary>
      /// Calculates the area described by two trapezes. The trapez has the
      /// points (0,0), (0,yLeft), (dt,yRight), (dt,0);
      /// </summary>
      private double IntegrateTrapez(double dt, double yLeft, double yRight)
      {
        double avg = ((yLeft + yRight) / 2);
        return avg * dt;
      }

      /// <summary>
      /// Calculates the difference of area between an exact line / an line with a single node on each end
      /// and, two connected lines, that share a common node.
      /// </summary>
      /// <param name="tLeft">The time coordinate of the left end of the candidate line </param>
      /// <param name="yLeft1">The y coordinate of the left end of the 1st original line</param>
      /// <param name="yLeft2">The y coordinate of the left end of the 2nd original line</param>
      /// <param name="tRight">The time coordinate of the right end of the candidate line </param>
      /// <param name="yRight1">The y coordinate of the right end of the 1st original line</param>
      /// <param name="yRight2">The y coordinate of the right end of the 2nd original line</param>
      /// <returns>The error, the smaller the better, postive value, small negative values possible, because of rounding errors.</returns>
      private double CalculateAreaError(double tLeft, double yLeft1, double yLeft2, double tRight, double yRight1, double yRight2)
      {

        double dt = tRight - tLeft;
        double deltaLeft = yLeft2 - yLeft1;
        double deltaRight = yRight2 - yRight1;
        // When both end differences share a sign, the candidate and the original do not cross, so
        // the error is simply the trapezoid of the differences. For example, deltas 2 and 4 over
        // dt 3 give 9.
        if ((deltaLeft >= 0 && deltaRight >= 0) ||
            (deltaLeft <= 0 && deltaRight <= 0))
        { 
          // Original lines are monotonous, and have the same signed gradient.
          // A candidate line that has zero gradient intersects them exactly once
          // thus the area error is simply the integration over this intersection.
          // An interactive approach, based on this area error evaluation should 
          // converge to the solution of zero error.
          return Math.Abs(IntegrateTrapez(dt, deltaLeft, deltaRight));
        }

        // Original lines are not monotonous, and have different signed gradients.
        // Calculate the area error using the intersection with y=0.
        // This solves the case that the same area error can be achieved using
        // caondidate lines with differning slopes, for example (standing at 0) 
        //  a) moving up 10  moving down 10 
        // and b) moving up 20  moving down 0
        // would yield the same area error while integrating with regard to 0,
        // but not while integrating over the intersection. 

        // dt / dtr == (0 - yLeft) / (yRight - yLeft)
        double dtOtherDirection = -dt * deltaLeft / (deltaRight - deltaLeft);
        double errorLeft = Math.Abs(IntegrateTrapez(dtOtherDirection, deltaLeft, 0));
        double errorRight = Math.Abs(IntegrateTrapez(dt - dtOtherDirection, 0, deltaRight));

        double error = errorLeft + errorRight;
        return error;
      }

      private double Intersect(double time, double tLeft, double yLeft, double tRight, double yRight)
      {
        return yLeft + (yRight - yLeft) * (time - tLeft) / (tRight - tLeft);
      }
      private double Intersect(double time, TimedYPoint left, TimedYPoint right)
      {
        return Intersect(time,left.time,left.y, right.time, right.y);
      }

      private double ClipAndCalculateAreaError(double tLeft, double tRight, TimedYPoint leftPoint1, TimedYPoint leftPoint2, TimedYPoint rightPoint1, TimedYPoint rightPoint2)
      {
        double y11 = Intersect(tLeft,leftPoint1,rightPoint1);
        double y12 = Intersect(tRight, leftPoint1, rightPoint1);
        double y21 = Intersect(tLeft, leftPoint2, rightPoint2);
        double y22 = Intersect(tRight, leftPoint2, rightPoint2);
        return CalculateAreaError(tLeft,y11,y21, tRight,y12,y22);
      }


      private TimedYPoint GetSrcXY(int indexYColumn, int indexSrcPoint)
      {
        IDoubleVector yColumn = yColumns[indexYColumn];
        TimedYPoint p = new TimedYPoint(timeColumn[indexSrcPoint], yColumn[indexSrcPoint]);
        return p;
      }

      private double CalculateAreaError(int indexYColumn, TimedYPoint left, TimedYPoint right, int indexSrcHint)
      {
        int indexSrcPoints = indexSrcHint;

        double xLeft = left.time;

        // Walks back from the hint to the last source sample at or before xLeft. The hint comes
        // from a merged point's left source index, so it may lie to the right of the actual
        // position.
        while (timeColumn[indexSrcPoints] > xLeft)
        {
          indexSrcPoints--;
        }

        int nSrcPoints = timeColumn.Count;

        while (indexSrcPoints + 1 < nSrcPoints && timeColumn[indexSrcPoints + 1] <= xLeft)
        {
          indexSrcPoints++;
        }

        double xRight = right.time;

        IDoubleVector yColumn = yColumns[indexYColumn];

        double sum = 0.0;

        // A partial source segment that begins before xLeft is clipped to start at xLeft.
        if (timeColumn[indexSrcPoints] < xLeft)
        {
          TimedYPoint p1 = GetSrcXY(indexYColumn, indexSrcPoints);
          TimedYPoint p2 = GetSrcXY(indexYColumn, indexSrcPoints + 1);

          sum += ClipAndCalculateAreaError(xLeft, timeColumn[indexSrcPoints + 1],
                      left, p1,
                      right, p2);
          indexSrcPoints++;
        }

        while (indexSrcPoints + 1 < nSrcPoints && timeColumn[indexSrcPoints + 1] <= xRight)
        {

          TimedYPoint p1 = GetSrcXY(indexYColumn, indexSrcPoints);
          TimedYPoint p2 = GetSrcXY(indexYColumn, indexSrcPoints + 1);
          sum += ClipAndCalculateAreaError(p1.time, p2.time,
                      left, p1,
                      right, p2);

          indexSrcPoints++;
        }

        // Integrate over remaining range that is includes end point
        if (timeColumn[indexSrcPoints] < xRight)
        {
          TimedYPoint p1 = GetSrcXY(indexYColumn, indexSrcPoints);
          TimedYPoint p2 = GetSrcXY(indexYColumn, indexSrcPoints + 1);

          sum += ClipAndCalculateAreaError(p1.time, xRight,
                      left, p1,
                      right, p2);
        }

        return sum;

      }


      /// <summary>
      /// Calculates the difference of area between an exact line / an line with a single node on each end
      /// and, two connected lines, that share a common node.
      /// </summary>
      /// <param name="leftPoint">The left end of the candidate line</param>
      /// <param name="rightPoint">The right end of the candidate line</param>
      /// <returns>The error, the smaller the better, postive value, small negative values possible, because of rounding errors.</returns>
      private double CalculateAreaError(DataPointData leftPoint, DataPointData rightPoint)
      {
        // Only the first Y column is used to rate merges. The other columns are averaged along
        // with it but do not affect the choice.
        int indexYColumn = 0;
        int indexSrcHint = leftPoint.approxIndexSourceData;

        TimedYPoint right = rightPoint.GetTimedYPoint(indexYColumn);
        TimedYPoint left = leftPoint.GetTimedYPoint(indexYColumn);
        return CalculateAreaError( indexYColumn, left, right , indexSrcHint);
      }
      private double CalculateAreaError(int indexLeftPoint, int indexRightPoint)
      {

        DataPointData leftPoint = GetDataPoint(indexLeftPoint, tmpLeftData);

        DataPointData rightPoint = GetDataPoint(indexRightPoint, tmpRightData);
        return CalculateAreaError(leftPoint,rightPoint);

      }

      private double CalculatePenalty(int indexCollapse)
      {
        RatedCollapse collapse = activeCollapseSet[indexCollapse];
        int indexLeftPoint = collapse.indexPointLeft;
        int indexRightPoint = collapse.indexPointRight;

        DataPoint pointLeft = activePoints[indexLeftPoint];
        DataPoint pointRight = activePoints[indexRightPoint];


        // An unconnected left point means a gap in the curve. Giving the merge infinite penalty
        // keeps it at the end of the list, so gaps are never merged away while the point count can
        // still be reached.
        if (!IsPointConnectedWithNext(indexLeftPoint))
        {
          // The lower points of the two lines are not connected=
          // there should not be a two node error measurement, because the second point is allowed
          // to vary wildly around the first one
          // Since including the current point in the algorithm
          // would yield extremely high error values.
          return double.PositiveInfinity;
        }

        int indexCollapseLeftLeft = pointLeft.indexCollapseLeft;
        int indexCollapseRightRight = pointRight.indexCollapseRight;

        // A collapse at either end of the chain has no outer neighbour, so its penalty cannot be
        // measured. Infinity keeps the first and last points in place.
        if (indexCollapseLeftLeft < 0 || indexCollapseRightRight < 0)
        {
          return double.PositiveInfinity;
        }

        int indexLeftLeftPoint = activeCollapseSet[indexCollapseLeftLeft].indexPointLeft;
        int indexRightRightPoint = activeCollapseSet[indexCollapseRightRight].indexPointRight;

        if (!IsPointConnectedWithNext(indexLeftLeftPoint) || !IsPointConnectedWithNext(indexRightPoint))
        {
          // The lower points of the two lines are not connected=
          // there should not be a two node error measurement, because the second point is allowed
          // to vary wildly around the first one
          // Since including the current point in the algorithm
          // would yield extremely high error values.
          return double.PositiveInfinity;
        }

        DataPointData collapsedPoint = CalculateCollapsedLine(indexCollapse, tmpMergeData);

        // Each error is measured against the source columns, so the penalty compares both versions
        // with the original data and not with earlier approximations.
        double errorOriginal = CalculateAreaError(indexLeftLeftPoint, indexLeftPoint)
                          + CalculateAreaError(indexLeftPoint, indexRightPoint)
                          + CalculateAreaError(indexRightPoint, indexRightRightPoint);

        // GetDataPoint is passed the same scratch buffers that the nested CalculateAreaError calls
        // reuse. The outer points are therefore fetched here, after errorOriginal has been
        // computed.
        double errorApproximated = CalculateAreaError(GetDataPoint(indexLeftLeftPoint, tmpLeftData), collapsedPoint)
                             + CalculateAreaError(collapsedPoint, GetDataPoint(indexRightRightPoint, tmpRightData));

        // The penalty is the extra area error of replacing the three segments
        // leftLeft-left-right-rightRight with two segments through the midpoint. A value of zero
        // or less means the merge costs nothing.
        double penalty = errorApproximated - errorOriginal;
        return penalty;
      }

      #endregion


      #region Functions to evaluate and sort collapses

      private void CalculateAndSetPenalty(int indexCollapse)
      {
        double penalty = CalculatePenalty(indexCollapse);
        activeCollapseSet[indexCollapse].penalty = penalty;
      }

      private void Verify(int indexCollapse)
      {
        if (indexCollapse < 0)
          return;
        int indexLower = activeCollapseSet[indexCollapse].indexLowerPenalty;
        int indexHigher = activeCollapseSet[indexCollapse].indexHigherPenalty;
        int indexLeft = activeCollapseSet[indexCollapse].indexPointLeft;
        int indexRight = activeCollapseSet[indexCollapse].indexPointRight;
        double t1 = GetTimeOfPoint(indexLeft);
        double t2 = GetTimeOfPoint(indexRight);

      }

      /// <summary>
      /// indexCollapse1 must be directly before indexCollapse2 in penalty order. After the swap,
      /// indexCollapse2 comes first, and the outer neighbours and list heads are relinked.
      /// </summary>
      private void SwapCollapseOrder(int indexCollapse1, int indexCollapse2)
      {
        int indexPrev1 = activeCollapseSet[indexCollapse1].indexLowerPenalty;
        int indexNext2 = activeCollapseSet[indexCollapse2].indexHigherPenalty;

        activeCollapseSet[indexCollapse1].indexLowerPenalty = indexCollapse2;
        activeCollapseSet[indexCollapse2].indexHigherPenalty = indexCollapse1;
        activeCollapseSet[indexCollapse2].indexLowerPenalty = indexPrev1;
        activeCollapseSet[indexCollapse1].indexHigherPenalty = indexNext2;

        if (indexPrev1 >= 0)
        {
          activeCollapseSet[indexPrev1].indexHigherPenalty = indexCollapse2;
        }
        else
        {
          indexLowestPenalty = indexCollapse2;
        }
        if (indexNext2 >= 0)
        {
          activeCollapseSet[indexNext2].indexLowerPenalty = indexCollapse1;
        }
        else
        {
          indexHighestPenalty = indexCollapse1;
        }
        Verify(indexCollapse1);
        Verify(indexCollapse2);
        Verify(indexPrev1);
        Verify(indexNext2);
      }

      /// <summary>
      /// A single insertion-sort pass moves the collapse towards lower penalties, then towards
      /// higher ones. Because the collapse keeps its own index through each swap,
      /// indexCollapseRunning never changes.
      /// </summary>
      private void ReSortCollapse(int indexCollapse)
      {
        double penaltyToSort = activeCollapseSet[indexCollapse].penalty;
        // first check backwards / to lower penalty-slots
        int indexCollapseRunning = indexCollapse;


        int indexLower = activeCollapseSet[indexCollapseRunning].indexLowerPenalty;
        while (indexLower >= 0)
        {
          // Stopping at equal penalties keeps the move short and leaves ties in their existing
          // order.
          if (activeCollapseSet[indexLower].penalty <= penaltyToSort)
            break;
          int indexNextOfLowerOrg = activeCollapseSet[indexLower].indexLowerPenalty;
          SwapCollapseOrder(indexLower, indexCollapseRunning);
          indexLower = indexNextOfLowerOrg;

        }

        // Now check forward / to higher penalty-slots

        int indexHigher = activeCollapseSet[indexCollapseRunning].indexHigherPenalty;
        while (indexHigher >= 0)
        {
          if (activeCollapseSet[indexHigher].penalty >= penaltyToSort)
            break;
          int indexNextHigherOrg = activeCollapseSet[indexHigher].indexHigherPenalty;
          SwapCollapseOrder(indexCollapseRunning, indexHigher);

          indexHigher = indexNextHigherOrg;

        }
      }

      #endregion

      #region high level operations on active points or active collapses
      private void Collapse(int indexCollapse)
      {
        DataPointData collapsedData = CalculateCollapsedLine(indexCollapse, tmpMergeData);
        int newDataIndex = AllocateChunk(collapsedData);

        int indexLeftPoint = activeCollapseSet[indexCollapse].indexPointLeft;
        int indexRightPoint = activeCollapseSet[indexCollapse].indexPointRight;

        int indexLeftCollapse = activePoints[indexLeftPoint].indexCollapseLeft;
        int indexRightCollapse = activePoints[indexRightPoint].indexCollapseRight;

        DataPoint newPoint = new DataPoint();
        newPoint.indexDataChunk = newDataIndex;
        newPoint.indexCollapseLeft = indexLeftCollapse;
        newPoint.indexCollapseRight = indexRightCollapse;
        newPoint.approxIndexSourceData = collapsedData.approxIndexSourceData;

        // Merged points are appended after the original ones and never reuse a slot, which is why
        // activePoints and the chunk arrays are sized at twice the source count. For example, 10
        // source points allow at most 9 merges, giving at most 19 points.
        int indexNewPoint = nAllocatedPoints++;

        activePoints[indexNewPoint] = newPoint;

        // One merge replaces two points with one, so the active count drops by exactly one.
        nActivePoints--;



        if (indexLeftCollapse >= 0)
        {
          activeCollapseSet[indexLeftCollapse].indexPointRight = indexNewPoint;
        }
        else
        {
          // With no collapse on its left, the new point starts the chain, and the output loop
          // walks from indexFirstPoint.
          indexFirstPoint = indexNewPoint;
        }

        if (indexRightCollapse >= 0)
        {
          activeCollapseSet[indexRightCollapse].indexPointLeft = indexNewPoint;
        }

        // The two neighbouring collapses and the collapses beyond them change, because their
        // penalties depend on the merged point. All other penalties stay valid.
        int indexLeftLeftCollapse = (indexLeftCollapse >= 0 ? activePoints[activeCollapseSet[indexLeftCollapse].indexPointLeft].indexCollapseLeft : -1);
        int indexRightRightCollapse = (indexRightCollapse >= 0 ? activePoints[activeCollapseSet[indexRightCollapse].indexPointRight].indexCollapseRight : -1);
        if (indexLeftLeftCollapse >= 0)
          CalculateAndSetPenalty(indexLeftLeftCollapse);
        if (indexLeftCollapse >= 0)
          CalculateAndSetPenalty(indexLeftCollapse);
        if (indexRightCollapse >= 0)
          CalculateAndSetPenalty(indexRightCollapse);
        if (indexRightRightCollapse >= 0)
          CalculateAndSetPenalty(indexRightRightCollapse);


        // Unlinks the consumed collapse from the doubly linked penalty list, updating the lowest
        // or highest head when it was at either end.
        int indexLeft = activeCollapseSet[indexCollapse].indexLowerPenalty;
        int indexRight = activeCollapseSet[indexCollapse].indexHigherPenalty;


        if (indexLeft < 0)
        {
          indexLowestPenalty = indexRight;
        }
        else
        {
          activeCollapseSet[indexLeft].indexHigherPenalty = indexRight;
        }

        if (indexRight < 0)
        {
          indexHighestPenalty = indexLeft;
        }
        else
        {
          activeCollapseSet[indexRight].indexLowerPenalty = indexLeft;
        }

        // mark this collapse for testing reasons
        activeCollapseSet[indexCollapse].indexLowerPenalty = 10000;
        activeCollapseSet[indexCollapse].indexHigherPenalty = 10001;
        activeCollapseSet[indexCollapse].indexPointLeft = 10002;
        activeCollapseSet[indexCollapse].indexPointRight = 10003;

        if (indexLeftLeftCollapse >= 0)
          ReSortCollapse(indexLeftLeftCollapse);
        if (indexLeftCollapse >= 0)
          ReSortCollapse(indexLeftCollapse);
        if (indexRightCollapse >= 0)
          ReSortCollapse(indexRightCollapse);
        if (indexRightRightCollapse >= 0)
          ReSortCollapse(indexRightRightCollapse);
        // The changed collapses are re-sorted a second time because re-sorting one of them can
        // swap past another and leave it out of order.
        if (indexLeftLeftCollapse >= 0)
          ReSortCollapse(indexLeftLeftCollapse);
        if (indexLeftCollapse >= 0)
          ReSortCollapse(indexLeftCollapse);
        if (indexRightCollapse >= 0)
          ReSortCollapse(indexRightCollapse);
        if (indexRightRightCollapse >= 0)
          ReSortCollapse(indexRightRightCollapse);
      }

      #endregion
      private void VerifySortOrder()
      {
        int indexCollapse = indexLowestPenalty;
        int nnn = 0;

        while (indexCollapse >= 0)
        {
          int indexHigher = activeCollapseSet[indexCollapse].indexHigherPenalty;
          double error = activeCollapseSet[indexCollapse].penalty;
          if (indexHigher >= 0)
          {
            double nextError = activeCollapseSet[indexHigher].penalty;
          }
          indexCollapse = indexHigher;
          nnn++;
        }

      }


      #region Reduce

      /// <summary>
      /// Perform the algorithm and store the resulting points directly in the provided vectors as the new x and y values.
      /// </summary>
      internal void Reduce( int nRequestedDatas)
      {
        int originalSize = timeColumn.Count;
        if (originalSize <= nRequestedDatas)
          return; // Don't need to reduce
        BeginReduce(originalSize);

        indexFirstPoint = (originalSize >= 0 ? 0 : -1);

        for (int i = 0; i < originalSize; i++)
        {
          int indexChunk = AllocateChunk(timeColumn, yColumns, connectColumn, i);

          DataPoint point = new DataPoint();

          point.indexDataChunk = indexChunk;
          point.indexCollapseLeft = i - 1;
          // Collapse i joins point i to point i+1, so point i's right collapse is i and its left
          // collapse is i-1. The first and last points get -1 on their open side.
          point.indexCollapseRight = (i + 1 < originalSize ? i : -1);

          activePoints[i] = point;
        }

        nActivePoints = originalSize;
        nAllocatedPoints = originalSize;

        int nCollapses = originalSize - 1;
        for (int i = 0; i < nCollapses; i++)
        {

          RatedCollapse newCollapse = new RatedCollapse();

          newCollapse.indexPointLeft = i;
          newCollapse.indexPointRight = i + 1;

          activeCollapseSet[i] = newCollapse;
        }

        for (int i = 0; i < nCollapses; i++)
        {
          CalculateAndSetPenalty(i);
        }

        indexHighestPenalty = -1;
        indexLowestPenalty = -1;

        // The initial penalty list is built by insertion, scanning down from the highest entry.
        // The result runs in ascending order from indexLowestPenalty through indexHigherPenalty.
        for (int i = 0; i < nCollapses; i++)
        {
          double errror = activeCollapseSet[i].penalty;
          int indexHighest = indexHighestPenalty;
          for (; indexHighest >= 0; indexHighest = activeCollapseSet[indexHighest].indexLowerPenalty)
          {
            if (activeCollapseSet[indexHighest].penalty <= errror)
              break;
          }
          if (indexHighest < 0)
          {
            activeCollapseSet[i].indexLowerPenalty = -1;
            if (indexLowestPenalty >= 0)
            {
              activeCollapseSet[indexLowestPenalty].indexLowerPenalty = i;
            }
            else
            {
              indexHighestPenalty = i;
            }
            activeCollapseSet[i].indexHigherPenalty = indexLowestPenalty;
            indexLowestPenalty = i;
          }
          else
          {
            int indexHigher = activeCollapseSet[indexHighest].indexHigherPenalty;
            if (indexHigher >= 0)
            {
              activeCollapseSet[indexHigher].indexLowerPenalty = i;
            }
            else
            {
              indexHighestPenalty = i;
            }
            activeCollapseSet[indexHighest].indexHigherPenalty = i;
            activeCollapseSet[i].indexLowerPenalty = indexHighest;
            activeCollapseSet[i].indexHigherPenalty = indexHigher;
            Verify(indexHigher);
          }
          Verify(i);
          Verify(indexHighest);
        }
        VerifySortOrder();

        // Merges until no more than nRequestedDatas points remain, then keeps merging while the
        // cheapest merge has a penalty of zero or less, so the result may hold fewer points than
        // requested. Only the lowest-penalty collapse is ever taken, so the list sorted by penalty
        // must stay correct after every merge.
        while (nActivePoints > nRequestedDatas || (nActivePoints > 0 && activeCollapseSet[indexLowestPenalty].penalty <= 0))
        {
          // Reducing more than requested is fine, if we have exactly 0 error.

          Collapse(indexLowestPenalty);
        }

        VerifySortOrder();

        // The columns are cleared and refilled in place, so the caller sees the reduced table
        // through the same vectors.
        timeColumn.Clear();

        for (int i = 0; i < nYColumns; i++)
        {
          yColumns[i].Clear();
        }
        connectColumn.Clear();
        owner.CapCapacity(timeColumn, yColumns, connectColumn,nActivePoints);
        int indexPoint = indexFirstPoint;
        for (int i = 0; i < nActivePoints; i++)
        {
          int indexChunk = activePoints[indexPoint].indexDataChunk;
          int indexDoubleArray = indexChunk * chunkDoubleCount;
          timeColumn.Add(chunkDoubleData[indexDoubleArray++]);

          for (int j = 0; j < nYColumns; j++)
          {
            yColumns[j].Add(chunkDoubleData[indexDoubleArray++]);
          }
          connectColumn.Add(chunkBoolData[indexChunk]);

          // Walks the chain from point to right collapse to right point, which skips the
          // merged-away slots left in activePoints.
          int indexCollapse = activePoints[indexPoint].indexCollapseRight;
          if (indexCollapse < 0)
            break;

          indexPoint = activeCollapseSet[indexCollapse].indexPointRight;
        }
        EndReduce();

      }

      #endregion



    }

    private struct TimedYPoint
    {
      internal double time;
      internal double y;
      internal TimedYPoint(double time, double y)
      {
        this.time = time;
        this.y = y;
      }
    }

    private class DataPointData
    {
      internal double time;
      internal double[] yData;
      internal bool connect;
      internal int approxIndexSourceData;

      /// <summary>
      /// The buffer only grows, so once allocated it can be reused for any smaller column count.
      /// </summary>
      internal void EnsureSize(int nYColumns)
      {
        if (yData == null || nYColumns > yData.Length)
        {
          yData = new double[nYColumns];
            // allocate at least / exact the requested amount of Y columns - sometimes we already know the length
        }
      }
      internal TimedYPoint GetTimedYPoint(int indexYColumn)
      {
        return new TimedYPoint(time, yData[indexYColumn]);
      }

    }

    private struct DataPoint
    {
      internal int indexDataChunk;
      internal int approxIndexSourceData;
      internal int indexCollapseLeft;
      internal int indexCollapseRight;

    }

    /// <summary>
    /// Each collapse is a node both in the point chain, through its left and right points, and in a
    /// doubly linked list ordered by penalty, where -1 marks the ends.
    /// </summary>
    private struct RatedCollapse
    {
      internal int indexPointLeft;
      internal int indexPointRight;
      internal double penalty;

      internal int indexHigherPenalty;
      internal int indexLowerPenalty;
    }
  }



}
