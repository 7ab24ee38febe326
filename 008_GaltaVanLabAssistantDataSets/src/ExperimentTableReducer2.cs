using GaltaVan.DataSets;
using GaltaVan.Util;

namespace GaltaVan.LabAssistant.DataSets {
    /// <summary>
    /// A table reducer used for reducing data columns by repeatedly
    /// merging the pair of adjacent points with the lowest penalty.
    /// </summary>
    public class ExperimentTableReducer2 : TableReducerBase {
      private const bool DebugVerify =
#if DEBUG
        false;
#else
        false;
#endif

      private static RegisteredTableReducerType regdReducer;

      internal ExperimentTableReducer2() { }

      public static void RegisterReducer() {
        if (regdReducer == null) {
          regdReducer = TableReducerManager.RegisterTableReducerType(new ExperimentTableReducer2());
        }
      }
      
      public static RegisteredTableReducerType RegisteredReducer {
        get {
          lock (typeof(ExperimentTableReducer2)) {
            if (regdReducer == null) RegisterReducer();             
            return regdReducer;
          }
        }
      }

      public override int MaxSourceSize => nRequestedDatas*2;

      private int nRequestedDatas = 6000;

      private IDoubleVector timeColumn;

      private class DataPointData {
        internal double time;
        internal double[] yData;
        internal bool connect;

        internal void EnsureSize(int nYColumns) {
          if (yData == null || nYColumns > yData.Length) {
            yData = new double[nYColumns];
          }
        }
      }

      private int rebalanceTreeDepth = 20;
      private int maxTreeDepth = 60;

      private static RatedCollapse[] GetCollapseArray(int currentSize) {
        var arr = new RatedCollapse[(currentSize << 1)];
        return arr;
      }

      private static void ReturnCollapseArray(RatedCollapse[] collapseArray) {
      }

      private RatedCollapse[] activeCollapseSet;
      private int nAllocatedCollapses;
      private int indexHighPlug;
      private int indexLowPlug;

      private DataPoint[] activePoints;
      private int nActivePoints;
      private int nAllocatedPoints;
      private int indexFirstPoint;

      private double[] chunkDoubleData;
      private bool[] chunkBoolData;
      private int nAllocatedChunks;

      private int nYColumns;
      private int chunkDoubleCount;

      private TreeNode[] treeNodes;
      private int nTreeNodes;
      private int[] freeTreeNodeIndices;
      private int nFreeTreeNodeIndices;

      private struct RatedCollapse {
        internal int indexPointLeft;
        internal int indexPointRight;
        internal double penalty;
        internal int indexHigherPenalty;
        internal int indexLowerPenalty;
        internal int indexParentTreeNode;

        internal RatedCollapse(int indexPointLeft, int indexPointRight, double penalty,
          int indexHigherPenalty, int indexLowerPenalty) {
          this.indexPointLeft = indexPointLeft;
          this.indexPointRight = indexPointRight;
          this.penalty = penalty;
          this.indexHigherPenalty = indexHigherPenalty;
          this.indexLowerPenalty = indexLowerPenalty;
          indexParentTreeNode = 0;
        }
      }

      private struct DataPoint {
        internal int indexDataChunk;
        internal int indexCollapseLeft;
        internal int indexCollapseRight;
      }

      private struct TreeNode {
        internal double val;
        internal int indexParentNode;
        internal int indexLower;
        internal int indexHigher;
      }

      private void BeginReduce(int currentSize, int nYColumns) {
        var nAllocated = currentSize << 1;

        activeCollapseSet = GetCollapseArray(nAllocated);

        treeNodes = new TreeNode[currentSize + 4];
        freeTreeNodeIndices = new int[treeNodes.Length];

        activePoints = new DataPoint[nAllocated];

        // The +1 is for the x data column
        this.nYColumns = nYColumns;
        this.chunkDoubleCount = nYColumns + 1;
        chunkDoubleData = new double[nAllocated*this.chunkDoubleCount];
        chunkBoolData = new bool[nAllocated];
        nAllocatedChunks = 0;

        tmpMergeData = new DataPointData();
      }

      private void EndReduce() {
        ReturnCollapseArray(activeCollapseSet);
        treeNodes = null;
        freeTreeNodeIndices = null;
        activePoints = null;
        activeCollapseSet = null;
        chunkDoubleData = null;
        chunkBoolData = null;
        tmpMergeData = null;
      }

      private int AllocateChunk(IDoubleVector xColumn, IDoubleVector[] yColumns,
        IBoolVector connectData, int index) {
        var retVal = nAllocatedChunks;
        var chunkOffset = retVal*chunkDoubleCount;

        chunkDoubleData[chunkOffset++] = xColumn[index];
        for (var i = 0; i < yColumns.Length; i++) {
          chunkDoubleData[chunkOffset++] = yColumns[i][index];
        }
        chunkBoolData[retVal] = connectData[index];

        nAllocatedChunks++;

        return retVal;
      }

      private int AllocateChunk(DataPointData data) {
        var retVal = nAllocatedChunks;
        var chunkOffset = retVal*chunkDoubleCount;

        chunkDoubleData[chunkOffset++] = data.time;
        for (var i = 0; i < nYColumns; i++) {
          chunkDoubleData[chunkOffset++] = data.yData[i];
        }
        chunkBoolData[retVal] = data.connect;

        nAllocatedChunks++;

        return retVal;
      }

      private bool IsPointConnectedWithNext(int indexPoint) {
        var p = activePoints[indexPoint];
        var indexChunk = p.indexDataChunk;
        var retVal = chunkBoolData[indexChunk];
        return retVal;
      }

      private double GetTimeOfPoint(int indexPoint) {
        var indexChunk = activePoints[indexPoint].indexDataChunk;
        var chunkOffset = indexChunk*chunkDoubleCount;
        var retVal = chunkDoubleData[chunkOffset];
        return retVal;
      }

      private DataPointData GetDataPoint(int indexPoint,
        DataPointData dataOut) {
        dataOut.EnsureSize(nYColumns);

        var p = activePoints[indexPoint];
        var indexChunk = p.indexDataChunk;
        var chunkOffset = indexChunk*chunkDoubleCount;
        dataOut.time = chunkDoubleData[chunkOffset++];
        for (var i = 0; i < nYColumns; i++) {
          dataOut.yData[i] = chunkDoubleData[chunkOffset++];
        }
        dataOut.connect = chunkBoolData[indexChunk];

        return dataOut;
      }

      private DataPointData CalculateCollapsedLine(int indexCollapse, DataPointData dataOut) {
        dataOut.EnsureSize(nYColumns);

        var collapse = activeCollapseSet[indexCollapse];
        var indexPointLeft = collapse.indexPointLeft;
        var indexPointRight = collapse.indexPointRight;
        var p1 = activePoints[indexPointLeft];
        var p2 = activePoints[indexPointRight];
        var indexChunk1 = p1.indexDataChunk;
        var indexChunk2 = p2.indexDataChunk;
        var chunkOffset1 = indexChunk1*chunkDoubleCount;
        var chunkOffset2 = indexChunk2*chunkDoubleCount;

        dataOut.time = (chunkDoubleData[chunkOffset1++] + chunkDoubleData[chunkOffset2++])/2d;
        for (var i = 0; i < nYColumns; i++) {
          dataOut.yData[i] = (chunkDoubleData[chunkOffset1++] + chunkDoubleData[chunkOffset2++])/2d;
        }
        dataOut.connect = chunkBoolData[indexChunk2];

        return dataOut;
      }

      private double CalculatePenalty(int indexCollapse) {
        var collapse = activeCollapseSet[indexCollapse];
        var indexPointLeft = collapse.indexPointLeft;
        var indexPointRight = collapse.indexPointRight;
        var p1 = activePoints[indexPointLeft];
        var p2 = activePoints[indexPointRight];
        if (!IsPointConnectedWithNext(indexPointLeft)) {
          return double.PositiveInfinity;
        }

        var indexCollapseLeft = p1.indexCollapseLeft;
        var indexCollapseRight = p2.indexCollapseRight;

        if (indexCollapseLeft < 0 || indexCollapseRight < 0) {
          return double.PositiveInfinity;
        }

        var indexLeftPointParentCollapseLeft = activeCollapseSet[indexCollapseLeft].indexPointLeft;
        var indexRightPointParentCollapseRight = activeCollapseSet[indexCollapseRight].indexPointRight;
        if (!IsPointConnectedWithNext(indexLeftPointParentCollapseLeft) ||
            !IsPointConnectedWithNext(indexPointRight)) {
          return double.PositiveInfinity;
        }

        var indexChunk1 = p1.indexDataChunk;
        var indexChunk2 = p2.indexDataChunk;
        var indexChunkLeftParentLeft = activePoints[indexLeftPointParentCollapseLeft].indexDataChunk;
        var indexChunkRightParentRight = activePoints[indexRightPointParentCollapseRight].indexDataChunk;

        var offsetForThisChunk = indexChunk1*chunkDoubleCount;
        var offsetForNextChunk = indexChunk2*chunkDoubleCount;
        var time1 = chunkDoubleData[offsetForThisChunk];
        var time2 = chunkDoubleData[offsetForNextChunk];
        if (time1 > time2) {
          return double.PositiveInfinity;
        }

        var timeMid = (time1 + time2)/2d;

        var offsetForLeftChunk = indexChunkLeftParentLeft*chunkDoubleCount;
        var offsetForRightChunk = indexChunkRightParentRight*chunkDoubleCount;
        var timeLeft = chunkDoubleData[offsetForLeftChunk];
        var timeRight = chunkDoubleData[offsetForRightChunk];

        if (time2 > timeRight) {
          return double.PositiveInfinity;
        }

        if (timeLeft > time1) {
          return double.PositiveInfinity;
        }

        var retVal = System.Math.Max(timeRight - timeMid, timeMid - timeLeft);
        return retVal;
      }

      private void CalculateAndSetPenalty(int indexCollapse) {
        var penalty = CalculatePenalty(indexCollapse);
        activeCollapseSet[indexCollapse].penalty = penalty;
      }

      private void Verify(int indexCollapse) {
        if (indexCollapse == indexLowPlug || indexCollapse == indexHighPlug) {
          return;
        }

        var p1 = activeCollapseSet[indexCollapse].indexPointLeft;
        var p2 = activeCollapseSet[indexCollapse].indexPointRight;

        var t1 = GetTimeOfPoint(p1);
        var t2 = GetTimeOfPoint(p2);
      }

      private void RemoveBranch(int indexNode) {
        freeTreeNodeIndices[nFreeTreeNodeIndices++] = indexNode;
        var lowerNode = treeNodes[indexNode].indexLower;
        if (lowerNode >= 0) {
          activeCollapseSet[lowerNode].indexParentTreeNode = -1;
        } else {
          RemoveBranch(-lowerNode);
        }
        var higherNode = treeNodes[indexNode].indexHigher;
        if (higherNode >= 0) {
          activeCollapseSet[higherNode].indexParentTreeNode = -1;
        } else {
          RemoveBranch(-higherNode);
        }
      }

      private int CountLeaves(int indexNode) {
        // There is always 2 indices per node - a node can't have 0
        // indexes
        int retVal;

        var lowerNode = treeNodes[indexNode].indexLower;
        if (lowerNode >= 0) {
          retVal = 1;
        } else {
          retVal = CountLeaves(-lowerNode);
        }

        var higherNode = treeNodes[indexNode].indexHigher;
        if (higherNode >= 0) {
          retVal++;
        } else {
          retVal += CountLeaves(-higherNode);
        }

        return retVal;
      }

      private void ReBalanceBranch(int indexCollapse, int depth) {
        var indexNode = activeCollapseSet[indexCollapse].indexParentTreeNode;

        var height = 0;
        var nLeavesMax = 1;
        var indexFirstChildNode = depth;
        var nCollapses = 1;

        var indexCurrentCollapse = indexCollapse;
        while (true) {
          int indexChildCollapse;
          var lowerNode = treeNodes[indexNode].indexLower;
          if (lowerNode == indexCurrentCollapse) {
            indexChildCollapse = treeNodes[indexNode].indexHigher;
          } else {
            indexChildCollapse = lowerNode;
          }
          if (indexChildCollapse >= 0) {
            nCollapses++;
          } else {
            nCollapses += CountLeaves(-indexChildCollapse);
          }

          // Grow the height until the collected leaves fit into a balanced subtree
          while (nCollapses > nLeavesMax) {
            height++;
            nLeavesMax += nLeavesMax;
          }

          if (indexFirstChildNode + height < rebalanceTreeDepth) {
            break;
          }

          // Go to parrent
          indexCurrentCollapse = -indexNode;
          indexNode = treeNodes[indexNode].indexParentNode;

          indexFirstChildNode--;
        }

        while (true) {
          var indexParentNode = treeNodes[indexNode].indexParentNode;
          var lowerNode = treeNodes[indexParentNode].indexLower;
          int indexOtherNode;
          if (lowerNode == -indexNode) {
            indexOtherNode = treeNodes[indexParentNode].indexHigher;
          } else {
            indexOtherNode = lowerNode;
          }
          if (indexOtherNode < 0) {
            break;
          }
          nCollapses++;

          indexNode = indexParentNode;
          indexFirstChildNode--;
        }



        var indexLeft = treeNodes[indexNode].indexLower;
        while (indexLeft < 0) {
          indexLeft = treeNodes[-indexLeft].indexLower;
        }
        var indexRight = treeNodes[indexNode].indexHigher;
        while (indexRight < 0) {
          indexRight = treeNodes[-indexRight].indexHigher;
        }

        var parentTreeNode = treeNodes[indexNode].indexParentNode;

        RemoveBranch(indexNode);
        var treeInsert = BuildInsertTreeNode(indexLeft, indexRight, nCollapses);
        treeNodes[-treeInsert].indexParentNode = parentTreeNode;
        if (treeNodes[parentTreeNode].indexLower == -indexNode) {
          treeNodes[parentTreeNode].indexLower = treeInsert;
        } else {
          treeNodes[parentTreeNode].indexHigher = treeInsert;
        }
      }

      private void RemoveCollapseFromTree(int indexCollapse) {
        var indexLeft = activeCollapseSet[indexCollapse].indexLowerPenalty;
        var indexRight = activeCollapseSet[indexCollapse].indexHigherPenalty;

        // Connection of orders in sorted tree list
        activeCollapseSet[indexLeft].indexHigherPenalty = indexRight;
        activeCollapseSet[indexRight].indexLowerPenalty = indexLeft;

        var indexNode = activeCollapseSet[indexCollapse].indexParentTreeNode;

        var lowerNode = treeNodes[indexNode].indexLower;
        int indexOtherCollapse;
        if (indexCollapse == lowerNode) {
          indexOtherCollapse = treeNodes[indexNode].indexHigher;
        } else {
          indexOtherCollapse = lowerNode;
        }

        var indexParentNode = treeNodes[indexNode].indexParentNode;
        if (treeNodes[indexParentNode].indexHigher == -indexNode) {
          treeNodes[indexParentNode].indexHigher = indexOtherCollapse;
        } else {
          treeNodes[indexParentNode].indexLower = indexOtherCollapse;
        }

        if (indexOtherCollapse >= 0) {
          activeCollapseSet[indexOtherCollapse].indexParentTreeNode = indexParentNode;
        } else {
          // Other is a branch node
          treeNodes[-indexOtherCollapse].indexParentNode = indexParentNode;
        }

        freeTreeNodeIndices[nFreeTreeNodeIndices++] = indexNode;
      }

      private void InsertCollapseIntoTree(int indexCollapse) {
        var penalty = activeCollapseSet[indexCollapse].penalty;
        var indexNode = -treeNodes[0].indexHigher;
        var indexLowPenalty = 0;
        var depth = 0;
        while (true) {
          int indexNextNode;
          if (penalty < treeNodes[indexNode].val) {
            indexNextNode = treeNodes[indexNode].indexLower;
          } else {
            indexNextNode = treeNodes[indexNode].indexHigher;
          }

          if (indexNextNode >= 0) {
            indexLowPenalty = indexNextNode;
            break;
          }

          indexNode = -indexNextNode;
          depth++;
        }


        // Set the tree structure

        int indexTreeNode;
        if (nFreeTreeNodeIndices > 0) {
          indexTreeNode = freeTreeNodeIndices[--nFreeTreeNodeIndices];
        } else {
          indexTreeNode = nTreeNodes++;
        }

        var lowerPenalty = activeCollapseSet[indexLowPenalty].penalty;

        var bsTreeVal = (penalty + lowerPenalty)/2;
        treeNodes[indexTreeNode].val = bsTreeVal;

        var insertThisLocal = penalty >= lowerPenalty;
        if (insertThisLocal) {
          treeNodes[indexTreeNode].indexHigher = indexCollapse;
          treeNodes[indexTreeNode].indexLower = indexLowPenalty;
        } else {
          treeNodes[indexTreeNode].indexLower = indexCollapse;
          treeNodes[indexTreeNode].indexHigher = indexLowPenalty;
        }

        activeCollapseSet[indexCollapse].indexParentTreeNode = indexTreeNode;
        activeCollapseSet[indexLowPenalty].indexParentTreeNode = indexTreeNode;

        if (treeNodes[indexNode].indexLower == indexLowPenalty) {
          treeNodes[indexNode].indexLower = -indexTreeNode;
        } else {
          treeNodes[indexNode].indexHigher = -indexTreeNode;
        }
        treeNodes[indexTreeNode].indexParentNode = indexNode;

        // Insert into sorted linked list
        if (insertThisLocal) {
          var a = activeCollapseSet[indexLowPenalty].indexHigherPenalty;

          activeCollapseSet[indexCollapse].indexLowerPenalty = indexLowPenalty;
          activeCollapseSet[indexCollapse].indexHigherPenalty = a;

          activeCollapseSet[indexLowPenalty].indexHigherPenalty = indexCollapse;
          activeCollapseSet[a].indexLowerPenalty = indexCollapse;
        } else {
          var a = activeCollapseSet[indexLowPenalty].indexLowerPenalty;

          activeCollapseSet[indexCollapse].indexLowerPenalty = a;
          activeCollapseSet[indexCollapse].indexHigherPenalty = indexLowPenalty;

          activeCollapseSet[a].indexHigherPenalty = indexCollapse;
          activeCollapseSet[indexLowPenalty].indexLowerPenalty = indexCollapse;
        }

        if (depth >= maxTreeDepth) {
          ReBalanceBranch(indexCollapse, depth);
        }
      }

      private void SwapCollapseOrder(int indexCollapse1, int indexCollapse2) {
        var a1 = activeCollapseSet[indexCollapse1].indexLowerPenalty;
        var a2 = activeCollapseSet[indexCollapse2].indexHigherPenalty;

        activeCollapseSet[indexCollapse1].indexLowerPenalty = indexCollapse2;
        activeCollapseSet[indexCollapse2].indexHigherPenalty = indexCollapse1;

        activeCollapseSet[indexCollapse2].indexLowerPenalty = a1;
        activeCollapseSet[indexCollapse1].indexHigherPenalty = a2;

        activeCollapseSet[a1].indexHigherPenalty = indexCollapse2;
        activeCollapseSet[a2].indexLowerPenalty = indexCollapse1;
      }

      private void ReSortCollapse(int indexCollapse) {
        var penalty = activeCollapseSet[indexCollapse].penalty;
        var indexLowPenalty = activeCollapseSet[indexCollapse].indexLowerPenalty;
        var indexHighPenalty = activeCollapseSet[indexCollapse].indexHigherPenalty;

        // Remove from sorted linked list
        activeCollapseSet[indexLowPenalty].indexHigherPenalty = indexHighPenalty;
        activeCollapseSet[indexHighPenalty].indexLowerPenalty = indexLowPenalty;

        // Search sorted order
        int indexBefore;
        int indexAfter;

        if (penalty > activeCollapseSet[indexHighPenalty].penalty) {
          indexBefore = indexHighPenalty;
          indexAfter = activeCollapseSet[indexBefore].indexHigherPenalty;
          while (penalty > activeCollapseSet[indexAfter].penalty) {
            indexBefore = indexAfter;
            indexAfter = activeCollapseSet[indexBefore].indexHigherPenalty;
          }
        } else {
          indexAfter = indexHighPenalty;
          indexBefore = indexLowPenalty;
          while (penalty < activeCollapseSet[indexBefore].penalty) {
            indexAfter = indexBefore;
            indexBefore = activeCollapseSet[indexAfter].indexLowerPenalty;
          }
        }

        activeCollapseSet[indexCollapse].indexLowerPenalty = indexBefore;
        activeCollapseSet[indexCollapse].indexHigherPenalty = indexAfter;

        activeCollapseSet[indexBefore].indexHigherPenalty = indexCollapse;
        activeCollapseSet[indexAfter].indexLowerPenalty = indexCollapse;
      }

      private void CalculatePenaltyAndReSort(int indexCollapse) {
        var penalty = activeCollapseSet[indexCollapse].penalty;
        CalculateAndSetPenalty(indexCollapse);
        if (penalty != activeCollapseSet[indexCollapse].penalty) {
          RemoveCollapseFromTree(indexCollapse);
          InsertCollapseIntoTree(indexCollapse);
        }
      }

      private bool isInReduce;

      private DataPointData tmpMergeData;

      private void Collapse(int indexCollapse) {
        var newP = CalculateCollapsedLine(indexCollapse, tmpMergeData);
        var newIndexChunk = AllocateChunk(newP);

        var collapse = activeCollapseSet[indexCollapse];
        var indexPointLeft = collapse.indexPointLeft;
        var indexPointRight = collapse.indexPointRight;
        var indexCollapseLeft = activePoints[indexPointLeft].indexCollapseLeft;
        var indexCollapseRight = activePoints[indexPointRight].indexCollapseRight;
        var indexCollapseNextLeft = activeCollapseSet[indexCollapseLeft].indexPointLeft;
        var indexCollapseNextRight = activeCollapseSet[indexCollapseRight].indexPointRight;

        var newIndexPoint = nAllocatedPoints++;
        activePoints[newIndexPoint].indexDataChunk = newIndexChunk;
        activePoints[newIndexPoint].indexCollapseLeft = indexCollapseLeft;
        activePoints[newIndexPoint].indexCollapseRight = indexCollapseRight;

        nActivePoints--;

        if (indexCollapseLeft >= 0) {
          activeCollapseSet[indexCollapseLeft].indexPointRight = newIndexPoint;
        }
        if (indexCollapseRight >= 0) {
          activeCollapseSet[indexCollapseRight].indexPointLeft = newIndexPoint;
        }

        RemoveCollapseFromTree(indexCollapse);
        CalculatePenaltyAndReSort(indexCollapseLeft);
        CalculatePenaltyAndReSort(indexCollapseRight);

        var indexCollapseNextNextLeft = activePoints[indexCollapseNextLeft].indexCollapseLeft;
        if (indexCollapseNextNextLeft >= 0) {
          CalculatePenaltyAndReSort(indexCollapseNextNextLeft);
        }

        var indexCollapseNextNextRight = activePoints[indexCollapseNextRight].indexCollapseRight;
        if (indexCollapseNextNextRight >= 0) {
          CalculatePenaltyAndReSort(indexCollapseNextNextRight);
        }
      }

      private int IndexLowestPenalty => activeCollapseSet[indexLowPlug].indexHigherPenalty;

      private int IndexHighestPenalty => activeCollapseSet[indexHighPlug].indexLowerPenalty;

      private void VerifySortOrder() {
        var indexCurrent = IndexLowestPenalty;
        var counter = 0;

        while (indexCurrent != indexHighPlug) {
          var indexNext = activeCollapseSet[indexCurrent].indexHigherPenalty;

          _ = activeCollapseSet[indexCurrent].penalty;
          _ = activeCollapseSet[indexNext].penalty;

          indexCurrent = indexNext;
          counter++;
        }
      }

      private void VerifySortOrder(int indexFirst, int indexLast) {
        var indexCurrent = activeCollapseSet[indexFirst].indexHigherPenalty;

        while (true) {
          _ = activeCollapseSet[indexCurrent].penalty;
          var indexPrevious = activeCollapseSet[indexCurrent].indexLowerPenalty;
          _ = activeCollapseSet[indexPrevious].penalty;

          if (indexCurrent == indexLast)
            break;
          indexCurrent = activeCollapseSet[indexCurrent].indexHigherPenalty;
        }
      }

      private void VerifyPartition(int indexFirst, int indexLast,
        double val, bool greater, bool equal, bool smaller) {
        if (activeCollapseSet[indexFirst].indexLowerPenalty == indexLast) return;

        var indexCurrent = indexFirst;
        while (true) {
          var current = activeCollapseSet[indexCurrent].penalty;
          var isPartOfWrong = false;
          if (greater) {
            isPartOfWrong |= current > val;
          }
          if (equal) {
            isPartOfWrong |= current == val;
          }
          if (smaller) {
            isPartOfWrong |= current < val;
          }
          if (indexCurrent == indexLast) break;
          var indexCurrentNext = activeCollapseSet[indexCurrent].indexHigherPenalty;
          indexCurrent = indexCurrentNext;
        }

        var lowerPenalty = activeCollapseSet[indexFirst].indexLowerPenalty;
        var higherPenalty = activeCollapseSet[indexLast].indexHigherPenalty;
      }

      private void BubbleSortPenalties(int indexLowest, int indexHighest) {
        var lowPlug = activeCollapseSet[indexLowest].indexLowerPenalty;
        var highPlug = activeCollapseSet[indexHighest].indexHigherPenalty;

        var last = highPlug;
        var currentIndex = activeCollapseSet[indexLowest].indexHigherPenalty;
        while (currentIndex != last) {
          var currentPenalty = activeCollapseSet[currentIndex].penalty;
          var currentIndexNext = activeCollapseSet[currentIndex].indexHigherPenalty;

          var searchIndex = currentIndexNext;
          var searchIndex2 = activeCollapseSet[currentIndex].indexLowerPenalty;
          while (activeCollapseSet[searchIndex2].penalty > currentPenalty) {
            searchIndex = searchIndex2;
            searchIndex2 = activeCollapseSet[searchIndex].indexLowerPenalty;
          }

          if (searchIndex != currentIndexNext) {
            var c1 = activeCollapseSet[currentIndex].indexLowerPenalty;
            activeCollapseSet[c1].indexHigherPenalty = currentIndexNext;
            activeCollapseSet[currentIndexNext].indexLowerPenalty = c1;

            activeCollapseSet[currentIndex].indexLowerPenalty = searchIndex2;
            activeCollapseSet[currentIndex].indexHigherPenalty = searchIndex;
            activeCollapseSet[searchIndex2].indexHigherPenalty = currentIndex;
            activeCollapseSet[searchIndex].indexLowerPenalty = currentIndex;
          }

          currentIndex = currentIndexNext;
        }
      }

      private void QuickSortPenalties(int indexLowest, int indexHighest) {
        // Partition
        if (indexLowest == indexHighest) return;
        if (activeCollapseSet[indexLowest].indexLowerPenalty == indexHighest) return;

        // Get max and min penalties        
        var current = indexLowest;
        var minPenalty = double.PositiveInfinity;
        var maxPenalty = double.NegativeInfinity;

        var nActiveSecs = 0;

        while (true) {
          var currentPenalty = activeCollapseSet[current].penalty;
          if (!double.IsInfinity(currentPenalty)) {
            if (currentPenalty < minPenalty) {
              minPenalty = currentPenalty;
            }
            if (currentPenalty > maxPenalty) {
              maxPenalty = currentPenalty;
            }
            nActiveSecs++;
          }
          if (current == indexHighest) break;
          current = activeCollapseSet[current].indexHigherPenalty;
        }

        if (nActiveSecs == 0) {
          // Only infinite penalties left
          return;
        }

        if (nActiveSecs < 100) {
          BubbleSortPenalties(indexLowest, indexHighest);
          return;
        }

        var penaltyPivot = (minPenalty + maxPenalty)/2;
        if (minPenalty == maxPenalty) {
          BubbleSortPenalties(indexLowest, indexHighest);
          return;
        }

        var preFirst = activeCollapseSet[indexLowest].indexLowerPenalty;
        var lastPlug = activeCollapseSet[indexHighest].indexHigherPenalty;

        var indexLastLow = lastPlug;
        var maxX = double.NegativeInfinity;

        current = indexLowest;
        while (current != indexLastLow) {
          var indexSubjectNext = activeCollapseSet[current].indexHigherPenalty;
          var p = activeCollapseSet[current].penalty;
          if (p >= penaltyPivot) {
            int indexAfter;
            if (p >= maxX) {
              // Place last, before the plug after the range.
              indexAfter = lastPlug;
              maxX = p;
            } else {
              indexAfter = indexLastLow;
            }
            var indexBefore = activeCollapseSet[indexAfter].indexLowerPenalty;
            if (indexBefore == current) {
              if (indexAfter != indexLastLow) {
                break;
              } else {
                indexLastLow = current;
                break;
              }
            }
            var lpc = activeCollapseSet[current].indexLowerPenalty;
            var hpc = activeCollapseSet[current].indexHigherPenalty;
            activeCollapseSet[lpc].indexHigherPenalty = hpc;
            activeCollapseSet[hpc].indexLowerPenalty = lpc;

            activeCollapseSet[current].indexLowerPenalty = indexBefore;
            activeCollapseSet[current].indexHigherPenalty = indexAfter;

            activeCollapseSet[indexAfter].indexLowerPenalty = current;
            activeCollapseSet[indexBefore].indexHigherPenalty = current;

            if (indexAfter == indexLastLow) {
              indexLastLow = current;
            }
          }
          current = indexSubjectNext;
        }

        var firstLowS = activeCollapseSet[preFirst].indexHigherPenalty;             // First in first section
        var lastLowS = activeCollapseSet[indexLastLow].indexLowerPenalty;       // Last in first section
        var firstHighS = indexLastLow;                                                       // First in second section
        var lastHighS = activeCollapseSet[lastPlug].indexLowerPenalty;              // The last

        if (firstLowS != lastLowS) {
          QuickSortPenalties(firstLowS, lastLowS);
        }
        if (firstHighS != lastHighS) {
          QuickSortPenalties(firstHighS, lastHighS);
        }
      }

      private void QuickSortPenalties() {
        var nDatas = timeColumn.Count;
        var lastIndex = nDatas - 1;
        var nextLast = lastIndex - 1;
        QuickSortPenalties(0, nextLast);        
      }

      private int BuildInsertTreeNode(int indexLowCollapse, int indexHighCollapse, int numCollapses) {
        if (numCollapses == 1)
          return indexLowCollapse;

        var numCollapses2 = numCollapses >> 1;
        var indexX1 = indexLowCollapse;
        for (var j = 1; j < numCollapses2; j++) {
          indexX1 = activeCollapseSet[indexX1].indexHigherPenalty;
        }
        var indexX2 = activeCollapseSet[indexX1].indexHigherPenalty;

        int currentTreeNode;
        if (nFreeTreeNodeIndices > 0) {
          currentTreeNode = freeTreeNodeIndices[--nFreeTreeNodeIndices];
        } else {
          currentTreeNode = nTreeNodes++;
        }

        treeNodes[currentTreeNode].val = (activeCollapseSet[indexX1].penalty +
                                          activeCollapseSet[indexX2].penalty)/2;

        var treeInsertLow = BuildInsertTreeNode(indexLowCollapse, indexX1, numCollapses2);

        if (treeInsertLow >= 0) {
          activeCollapseSet[treeInsertLow].indexParentTreeNode = currentTreeNode;
        } else {
          treeNodes[-treeInsertLow].indexParentNode = currentTreeNode;
        }
        treeNodes[currentTreeNode].indexLower = treeInsertLow;

        var treeInerHigh = BuildInsertTreeNode(indexX2, indexHighCollapse, numCollapses - numCollapses2);
        if (treeInerHigh >= 0) {
          activeCollapseSet[treeInerHigh].indexParentTreeNode = currentTreeNode;
        } else {
          treeNodes[-treeInerHigh].indexParentNode = currentTreeNode;
        }

        treeNodes[currentTreeNode].indexHigher = treeInerHigh;

        var retVal = -currentTreeNode;
        return retVal;
      }

      private void BuildInsertTree(int numCollapses) {
        nTreeNodes = 1;
        nFreeTreeNodeIndices = 0;

        var lowestIndex = IndexLowestPenalty;
        var highestIndex = IndexHighestPenalty;
        var first = BuildInsertTreeNode(lowestIndex, highestIndex, numCollapses);
        treeNodes[0].indexHigher = first;
        treeNodes[0].indexLower = 87654321;

        treeNodes[-first].indexParentNode = 0;
      }

      public override void Reduce(TableValue table, string xColumnName, ReducerState state, ReductionCause cause) {
        var xColumn = table.getDoubleColumn(xColumnName);
        var yCols = getAllReducableYColumns(table, xColumnName);
        if (yCols == null) return;
        var nYCols = yCols.Length;

        var connectColumn = table.getConnectionColumn();

        var currentSize = xColumn.Count;

        if (currentSize <= nRequestedDatas) {
          return;
        }

        isInReduce = true;

        timeColumn = xColumn;

        BeginReduce(currentSize, nYCols);

        indexFirstPoint = currentSize >= 0 ? 0 : -1;

        // Allocate chunk and point for each 
        for (var i = 0; i < currentSize; i++) {
          var indexChunk = AllocateChunk(xColumn, yCols, connectColumn, i);

          var p = new DataPoint {
            indexDataChunk = indexChunk,
            indexCollapseLeft = i - 1,
            indexCollapseRight = i + 1 < currentSize ? i : -1
          };

          activePoints[i] = p;
        }

        nActivePoints = currentSize;
        nAllocatedPoints = currentSize;

        // Create an initial collapse for each pair of adjacent points.

        var loopEnd = currentSize - 1;
        for (var i = 0; i < loopEnd; i++) {
          var rc = new RatedCollapse {
            indexPointLeft = i,
            indexPointRight = i + 1,
            indexLowerPenalty = i - 1,
            indexHigherPenalty = i + 1
          };

          activeCollapseSet[i] = rc;
        }

        nAllocatedCollapses = loopEnd;

        // Add two ficticious points to support sorting inside
        // a band
        var lastCollapse = loopEnd - 1;
        var preLastCollapse = lastCollapse - 1;

        indexHighPlug = nAllocatedCollapses++;
        activeCollapseSet[indexHighPlug] = new RatedCollapse(currentSize - 1, -1,
          double.PositiveInfinity, -1, lastCollapse);
        activeCollapseSet[loopEnd - 1].indexHigherPenalty = indexHighPlug;

        indexLowPlug = nAllocatedCollapses++;
        activeCollapseSet[indexLowPlug] = new RatedCollapse(-1, 0,
          double.NegativeInfinity, 0, -1);
        activeCollapseSet[0].indexLowerPenalty = indexLowPlug;

        // Calculate penalties
        for (var i = 0; i < loopEnd; i++) {
          CalculateAndSetPenalty(i);
        }

        // Sort penalties
        QuickSortPenalties();

        // Construct a binary tree
        BuildInsertTree(loopEnd);

        // Done sorting, start collapsing
        while (true) {
          var indexLowest = IndexLowestPenalty;
          var cLowest = activeCollapseSet[indexLowest].penalty;
          if (
            !double.IsPositiveInfinity(cLowest) &&
            (nActivePoints > nRequestedDatas ||
              nActivePoints > 0 && cLowest <= 0)) {
            Collapse(indexLowest);
          } else {
            break;
          }
        }

        // Copy data to output

        xColumn.Clear();
        for (var i = 0; i < nYCols; i++) {
          yCols[i].Clear();
        }
        connectColumn.Clear();

        CapCapacity(xColumn, yCols, connectColumn, nActivePoints);

        var indexPoint = indexFirstPoint;

        for (var i = 0; i < nActivePoints; i++) {
          var p = activePoints[indexPoint];
          var indexChunk = p.indexDataChunk;
          var chunkOffset = indexChunk*chunkDoubleCount;
          xColumn.Add(chunkDoubleData[chunkOffset++]);
          for (var j = 0; j < nYCols; j++) {
            yCols[j].Add(chunkDoubleData[chunkOffset++]);
          }
          connectColumn.Add(chunkBoolData[indexChunk]);
          var collapseRight = p.indexCollapseRight;
          if (collapseRight < 0) {
            break;
          } else {
            indexPoint = activeCollapseSet[collapseRight].indexPointRight;
          }
        }

        timeColumn = null;

        isInReduce = false;

        EndReduce();
      }
    }

}
