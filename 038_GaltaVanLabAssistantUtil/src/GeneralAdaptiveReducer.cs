/*
 * Reduces a multi-column time series to about a requested number of points by repeatedly merging
 * the two points of the adjacent pair whose merge adds the least error. Subclasses define how the
 * merged point and the errors are computed. Reduce creates an ActualReducer that copies the source
 * rows into point slots and builds one collapse per adjacent pair. It rates each collapse through
 * the subclass callbacks, sorts them into a doubly linked penalty list between two sentinel plugs,
 * and indexes that list with a binary tree. Each step takes the cheapest collapse, replaces its
 * two points with the merged one, and re-rates and refiles nearby collapses through the tree; the
 * callbacks reach the live state through the protected accessors, which work only while Reduce
 * runs.
 */
using System;

using GaltaVan.Diagnostics;
using GaltaVan.ComponentModel;
using GaltaVan.Numerics;
using GaltaVan.Storage;
using GaltaVan.Configuration;
using GaltaVan.Threading;
namespace GaltaVan.LabAssistant.Util {
  // magnitude (arbitrary)
  // size (data points)
  

  // resulting data tend to concentrate at features

  // Algorithm
  //    Straight lines joining two data points a and b
  //    The error of this approximation is calculated as... (the integral of distances of the data points to the line over the range from a to b)

  //  collapse()
  //    search the collapse with the lowest error penalty
  //    set the collapse search optimization (parent collapses..)
  //    calculate possible new error penalties

  //    calculate linear distance error contribution of new collapse line for each data point
  //      use parent collapse search optimization to get list of data points inbetween the source data points for this new collapse
  //      calculate distances
  //      sum these up
  //      add up errors for all influenced collapses
  //    compare with link distance error contributions of old collapse lines
  //      use parent collapse search optimization
  //    add up deltas
  //      optionally include extra error penalty for new collapse

  //    repeat until number of data points that is requested is reached

  public abstract class GeneralAdaptiveReducer {
    #region struct TimedYPoint
    /// <summary>
    /// Pairs a time with the value of one y column; built by DataPointData.GetTimedYPoint.
    /// </summary>
    public struct TimedYPoint {
      internal double time;
      internal double y;

      internal TimedYPoint(double time, double y) {
        this.time = time;
        this.y = y;
      }

      #region Public Properties
      public double Time {
        get { return time; }
      }

      public double Y {
        get { return y; }
      }
      #endregion
    }
    #endregion

    #region class DataPointData
    /// <summary>
    /// One point across all y columns together with its connect flag; a false flag marks a break
    /// before this point, and CalculatePenalty refuses merges around such breaks.
    /// </summary>
    public class DataPointData {
      internal double time;
      internal double[] yData;
      internal bool connect;
      /// <summary>
      /// Source row index for points copied from the input; for merged points it is whatever
      /// CalculateCollapsedLine sets.
      /// </summary>
      internal int approxIndexSourceData;

      public DataPointData(double time, double[] yData, bool connect, int approxIndexSourceData) {
        this.time = time;
        this.yData = yData;
        this.connect = connect;
        this.approxIndexSourceData = approxIndexSourceData;
      }

      #region Public Properties
      public double Time {
        get { return time; }
      }

      public double[] YData {
        get { return yData; }
      }

      public bool Connect {
        get { return connect; }
      }

      public int ApproxIndexSourceData {
        get { return approxIndexSourceData; }
      }
      #endregion

      /// <summary>
      /// indexYColumn must lie within yData, otherwise the array access throws.
      /// </summary>
      public TimedYPoint GetTimedYPoint(int indexYColumn) {
        return new TimedYPoint(time, yData[indexYColumn]);
      }
    }
    #endregion

    private const bool DebugVerify = false;
    private IAbortQuerier abortQuerier;
    /// <summary>
    /// Set only for the duration of Reduce so the protected accessors used by subclass callbacks
    /// reach the live state; one reduction at a time per instance.
    /// </summary>
    private ActualReducer currentReducer;

    /// <summary>
    /// A candidate merge of two neighbouring active points; the same entry is also a node of the
    /// penalty-sorted doubly linked list and a leaf of the search tree.
    /// </summary>
    private struct RatedCollapse {
      // this describes two original inbetween the collapse gets formed
      internal int indexPointLeft;
      internal int indexPointRight;

      // the point resulting from collapsing the left and the right point
      internal DataPointData collapsedPoint;

      // this is a measure of the erro thst is caused by collapsing pointLeft with pointRight
      internal double penalty;

      // this describes the sort order of penalty
      internal int indexHigherPenalty;
      internal int indexLowerPenalty;

      // this is for optimization of calculating errors caused by collapses in the neighbourhood
      internal int indexParentTreeNode;

      /// <summary>
      /// Used for the two sentinel plugs; no merged point exists and the tree parent starts at the
      /// header node 0.
      /// </summary>
      internal RatedCollapse(int indexPointLeft, int indexPointRight, double penalty, int indexHigherPenalty, int indexLowerPenalty) {
        this.indexPointLeft = indexPointLeft;
        this.indexPointRight = indexPointRight;
        this.collapsedPoint = null;
        this.penalty = penalty;
        this.indexHigherPenalty = indexHigherPenalty;
        this.indexLowerPenalty = indexLowerPenalty;
        this.indexParentTreeNode = 0;
      }
    }

    /// <summary>
    /// A point slot; slots are never reused, so the original rows stay at indices below
    /// numInitialPoints even after they are merged away.
    /// </summary>
    private struct DataPoint {
      // this is a distinctive point in the plot
      internal DataPointData data;

      // this is the collapse (containing a point left and one right of this point) that was
      // formed later, meaning this collapse is the highest existing collapse that contains this point
      internal int indexCollapseLeft;

      // this is the collapse (containing this point left and another right of this point) that was
      // formed later, meaning this collapse is the highest existing collapse that contains this point
      internal int indexCollapseRight;
    }

    /// <summary>
    /// Internal node of the search tree over penalties: penalties below val are found under
    /// indexLower, others under indexHigher. A child value of zero or more names a collapse leaf, a
    /// negative one names tree node -value, so node 0 can never be a child and serves as the
    /// header.
    /// </summary>
    private struct TreeNode {
      // this is for optimization of calculating errors caused by collapses in the neighbourhood
      internal double val;
      /// <summary>
      /// Parent node; the root's parent is the header node 0.
      /// </summary>
      internal int indexParentNode;
      internal int indexLower;
      internal int indexHigher;
    }

    #region class ActualReducer
    /// <summary>
    /// Holds all state of one reduction of one chunk; its arrays exist only between BeginReduce and
    /// EndReduce inside Reduce.
    /// </summary>
    private class ActualReducer {
      private GeneralAdaptiveReducer owner;
      // active collapse line factor and point
      private RatedCollapse[] activeCollapseSet;
      /// <summary>
      /// Count of used collapse slots, including the two plugs.
      /// </summary>
      private int nAllocatedCollapses;
      /// <summary>
      /// Sentinel with penalty +infinity at the top end of the sorted list; its indexLowerPenalty
      /// is the costliest collapse.
      /// </summary>
      private int indexHighPlug;
      /// <summary>
      /// Sentinel with penalty -infinity at the bottom end of the sorted list; its
      /// indexHigherPenalty is the cheapest collapse.
      /// </summary>
      private int indexLowPlug;

      // active plotted point
      private DataPoint[] activePoints;
      private int numInitialPoints;
      /// <summary>
      /// Points still linked into the series; drops by one with each Collapse.
      /// </summary>
      private int nActivePoints;
      /// <summary>
      /// Next free point slot; merged points are appended here.
      /// </summary>
      private int nAllocatedPoints;
      /// <summary>
      /// Start of the output walk; point 0 is never merged because any collapse with it as left
      /// point has no left neighbour collapse and is rated +infinity, so it stays first.
      /// </summary>
      private int indexFirstPoint;

      private TableRawData srcChunk;
      private int nYColumns;

      // store nodes for local optimization set (in order not to have to refetch all the local
      // collapsed line parts for error calculations, assume that most collapses dont have an influence on
      // the change of the penalty error besides from collapse line parts absorbed by the newly formed collapse)
      private TreeNode[] treeNodes;
      /// <summary>
      /// Next unused tree node slot; starts at 1 because node 0 is the header.
      /// </summary>
      private int nTreeNodes;
      /// <summary>
      /// Stack of freed node slots, reused before nTreeNodes grows.
      /// </summary>
      private int[] freeTreeNodeIndices;
      private int nFreeTreeNodeIndices;
      /// <summary>
      /// ReBalanceBranch climbs until the rebuilt subtree's root depth plus its height is below
      /// this.
      /// </summary>
      private int rebalanceTreeDepth = 20;
      /// <summary>
      /// Insertion depth at which InsertCollapseIntoTree triggers ReBalanceBranch.
      /// </summary>
      private int maxTreeDepth = 60;

      internal ActualReducer(GeneralAdaptiveReducer owner, TableRawData chunk) {
        this.owner = owner;
        this.srcChunk = chunk;
        this.nYColumns = chunk.YDatas.Length;
      }

      #region Reduce Level
      /// <summary>
      /// Sizing: n-1 collapses plus two plugs fit in n+2 slots; each Collapse appends one merged
      /// point and at most n-1 merges happen, so 2n point slots suffice (for n = 5, merged points
      /// use slots 5 to 8); tree nodes need the header plus fewer internal nodes than leaves.
      /// </summary>
      private void BeginReduce(int currentSize) {
        int newSize = currentSize * 2;
        this.activeCollapseSet = new RatedCollapse[currentSize + 2];
        this.treeNodes = new TreeNode[currentSize + 4];
        this.freeTreeNodeIndices = new int[treeNodes.Length];
        this.activePoints = new DataPoint[newSize];
      }

      /// <summary>
      /// Drops the working arrays after each run, whether it finished, aborted or threw.
      /// </summary>
      private void EndReduce() {
        this.activeCollapseSet = null;
        this.treeNodes = null;
        this.freeTreeNodeIndices = null;
        this.activePoints = null;
        this.activeCollapseSet = null;
        this.treeNodes = null;
      }
      #endregion

      #region Simple Data Access
      // collapsed line point
      internal DataPointData GetPoint(int indexPoint) {
        return activePoints[indexPoint].data;
      }

      /// <summary>
      /// True when the point is joined to the point before it.
      /// </summary>
      private bool IsPointConnectedWithLast(int indexPoint) {
        DataPointData p = activePoints[indexPoint].data;
        return p.connect;
      }


      private double GetTimeOfPoint(int indexPoint) {
        DataPointData p = activePoints[indexPoint].data;
        return p.time;
      }

      /// <summary>
      /// Follows the point's right collapse to that collapse's right point; returns -1 at the
      /// series end or for a negative index, so repeated stepping stays at -1.
      /// </summary>
      internal int GetIndexNextPoint(int indexPoint) {
        if (indexPoint < 0)
          return -1;
        int indexRightCollapse = activePoints[indexPoint].indexCollapseRight;
        if (indexRightCollapse < 0)
          return -1;
        return activeCollapseSet[indexRightCollapse].indexPointRight;
      }

      /// <summary>
      /// Mirror of GetIndexNextPoint through the left collapse; -1 at the series start or for a
      /// negative index.
      /// </summary>
      internal int GetIndexPreviousPoint(int indexPoint) {
        if (indexPoint < 0)
          return -1;
        int indexLeftCollapse = activePoints[indexPoint].indexCollapseLeft;
        if (indexLeftCollapse < 0)
          return -1;
        return activeCollapseSet[indexLeftCollapse].indexPointLeft;
      }

      internal int NumSourcePoints {
        get { return numInitialPoints; }
      }

      /// <summary>
      /// Merged points are appended after the original slots, so this still returns source data for
      /// rows that were already merged away.
      /// </summary>
      internal DataPointData GetSourcePoint(int indexSourcePoint) {
        if (indexSourcePoint < 0 || indexSourcePoint >= numInitialPoints)
          throw new ArgumentException("Illegal indexSourcePoint");

        return activePoints[indexSourcePoint].data;
      }
      #endregion

      #region Penalty
      /// <summary>
      /// Returns +infinity, meaning never merge, when the pair spans a break or when either point
      /// lacks an outer neighbour, so the series ends and points beside a break are kept. Otherwise
      /// it asks the subclass for the merged point, stores it for Collapse, and returns merged
      /// error minus current error, which is negative when merging lowers the error.
      /// </summary>
      private double CalculatePenalty(int indexCollapse) {
        RatedCollapse collapse = activeCollapseSet[indexCollapse];
        collapse.collapsedPoint = null;

        // collapse lines
        int indexPointLeft = collapse.indexPointLeft;
        int indexPointRight = collapse.indexPointRight;

        DataPoint pointLeft = activePoints[indexPointLeft];
        DataPoint pointRight = activePoints[indexPointRight];
        // A false connect flag on the right point means a break between the two points.
        if (!IsPointConnectedWithLast(indexPointRight))
          return double.PositiveInfinity;

        // neighbour collapse lines
        int indexLeftCollapseToLeft = pointLeft.indexCollapseLeft;
        int indexRightCollapseToRight = pointRight.indexCollapseRight;
        // A missing outer collapse means one of the points is an end of the series.
        if (indexLeftCollapseToLeft < 0 || indexRightCollapseToRight < 0)
          return double.PositiveInfinity;
        int indexCollapseToLeftOfLeft = activeCollapseSet[indexLeftCollapseToLeft].indexPointLeft;
        int indexCollapseToRightOfRight = activeCollapseSet[indexRightCollapseToRight].indexPointRight;

        // Breaks just outside the pair also block it, keeping the points next to a gap.
        if (!IsPointConnectedWithLast(indexPointLeft) || !IsPointConnectedWithLast(indexCollapseToRightOfRight))
          return double.PositiveInfinity;

        // collapse calculations
        DataPointData collapsedPoint = owner.CalculateCollapsedLine(indexPointLeft, indexPointRight);
        // Written to the array entry rather than the local struct copy, so Collapse can later read
        // it.
        activeCollapseSet[indexCollapse].collapsedPoint = collapsedPoint;

        // current error
        double sumCurrentErrorLine2 = owner.CalculateError(indexPointLeft, indexPointRight);

        // collapsed error
        double sumCollapsedError = owner.CalculateCollapsedError(indexPointLeft, indexPointRight, collapsedPoint);

        // compare
        double delta = sumCollapsedError - sumCurrentErrorLine2;
        // Example: current error 3.0 and merged error 2.5 give -0.5, a merge Reduce still performs
        // after reaching its target.
        return delta;
      }

      /// <summary>
      /// Only stores the value; the caller must refile the collapse in the list and tree.
      /// </summary>
      private void CalculateAndSetPenalty(int indexCollapse) {
        double penalty = CalculatePenalty(indexCollapse);
        activeCollapseSet[indexCollapse].penalty = penalty;
      }
      #endregion

      #region Verify
      private void Verify(int indexCollapse) {
        // pathological cases as first and last points in the series
        if (indexCollapse == indexLowPlug || indexCollapse == indexHighPlug)
          return;

        // penalty optimized ordering
        int indexLowerPenalty = activeCollapseSet[indexCollapse].indexLowerPenalty;
        int indexHigherPenalty = activeCollapseSet[indexCollapse].indexHigherPenalty;

        // point optimized ordering
        int indexPointLeft = activeCollapseSet[indexCollapse].indexPointLeft;
        int indexPointRight = activeCollapseSet[indexCollapse].indexPointRight;

        double timeLeft = GetTimeOfPoint(indexPointLeft);
        double timeRight = GetTimeOfPoint(indexPointRight);
      }
      #endregion

      #region Manage Tree Nodes
      /// <summary>
      /// Pushes this node and every internal node below it onto the free stack and marks leaves
      /// with parent -1 until BuildInsertTreeNode reattaches them; the leaves stay in the penalty
      /// list.
      /// </summary>
      private void RemoveBranch(int indexNode) {
        // add this node to the free nodes
        this.freeTreeNodeIndices[this.nFreeTreeNodeIndices++] = indexNode;

        int indexLower = treeNodes[indexNode].indexLower;
        if (indexLower >= 0)
          activeCollapseSet[indexLower].indexParentTreeNode = -1;
        else {
          RemoveBranch(-indexLower);
        }
        int indexHigher = treeNodes[indexNode].indexHigher;
        if (indexHigher >= 0)
          activeCollapseSet[indexHigher].indexParentTreeNode = -1;
        else {
          RemoveBranch(-indexHigher);
        }
      }

      /// <summary>
      /// Counts collapse leaves under a node, recursing into negative (internal) children.
      /// </summary>
      private int CountLeaves(int indexNode) {
        int nLeaves;

        int indexLower = treeNodes[indexNode].indexLower;
        if (indexLower >= 0)
          nLeaves = 1;
        else
          nLeaves = CountLeaves(-indexLower);
        int indexHigher = treeNodes[indexNode].indexHigher;
        if (indexHigher >= 0)
          nLeaves++;
        else
          nLeaves += CountLeaves(-indexHigher);

        return nLeaves;
      }

      /// <summary>
      /// Climbs from the new leaf's parent, adding each sibling subtree's leaves, until the
      /// remaining depth plus the height of a balanced tree over those leaves falls below
      /// rebalanceTreeDepth. It then frees that subtree and rebuilds it balanced from the same
      /// leaves, relying on them forming a contiguous run of the penalty list, which insertion
      /// keeps by linking each new collapse beside the leaf it is paired with.
      /// </summary>
      private void ReBalanceBranch(int indexCollapse, int depth) {
        // search for smallsest sub-tree that is balanced and has at least two levels
        int indexParent = activeCollapseSet[indexCollapse].indexParentTreeNode;
        int level = 0;
        int minLeaves = 1;
        int ourDepth = depth;
        int nLeaves = 1;
        int indexBranch = indexCollapse;
        while (true) {
          int indexLower = treeNodes[indexParent].indexLower;
          int indexOtherBranch = (indexLower == indexBranch) ? treeNodes[indexParent].indexHigher : indexLower;
          if (indexOtherBranch >= 0)
            ++nLeaves;
          else
            nLeaves += CountLeaves(-indexOtherBranch);

          // level becomes the smallest height with 2^level >= nLeaves: 5 leaves take minLeaves
          // through 2, 4 and 8, giving level 3.
          while (nLeaves > minLeaves) {
            level++;
            minLeaves += minLeaves;
          }
          if ((ourDepth + level) < this.rebalanceTreeDepth)
            break;

          // The node just left becomes the branch to match in the next parent, in its negative
          // form.
          indexBranch = -indexParent;
          indexParent = treeNodes[indexParent].indexParentNode;
          ourDepth--;

        }

        // loop foward to see if the other sub-tree has still more leaves, because if so
        // we can only balance the other leaf layers
        for (; ;) {
          int indexParentParentNode = treeNodes[indexParent].indexParentNode;
          int indexParentParentLower = treeNodes[indexParentParentNode].indexLower;
          int indexParentParentOtherBranch = (indexParentParentLower == -indexParent) ? treeNodes[indexParentParentNode].indexHigher : indexParentParentLower;
          // A single leaf beside the subtree is absorbed so the rebuild covers it too; the climb
          // stops at the first internal sibling.
          if (indexParentParentOtherBranch < 0)
            break;

          ++nLeaves;
          indexParent = indexParentParentNode;
          ourDepth--;
        }

        // locate outermost branch left
        int indexBalNodeLeft = treeNodes[indexParent].indexLower;
        while (indexBalNodeLeft < 0)
          indexBalNodeLeft = treeNodes[-indexBalNodeLeft].indexLower;

        // locate outermost branch right
        int indexBalNodeRight = treeNodes[indexParent].indexHigher;
        while (indexBalNodeRight < 0)
          indexBalNodeRight = treeNodes[-indexBalNodeRight].indexHigher;

        // Saved before RemoveBranch frees the node.
        int indexBalNodeParent = treeNodes[indexParent].indexParentNode;

        // remove parent and all below
        RemoveBranch(indexParent);

        // binary search insert balanced sub-tree 
        int indexNewNode = BuildInsertTreeNode(indexBalNodeLeft, indexBalNodeRight, nLeaves);
        // The rebuilt root hangs where the old subtree root did; the parent still holds
        // -indexParent, which tells which side to replace.
        treeNodes[-indexNewNode].indexParentNode = indexBalNodeParent;
        if (this.treeNodes[indexBalNodeParent].indexLower == -indexParent) {
          treeNodes[indexBalNodeParent].indexLower = indexNewNode;
        }
        else {
          treeNodes[indexBalNodeParent].indexHigher = indexNewNode;
        }
      }

      /// <summary>
      /// Removing a leaf leaves its parent with one child, so that sibling takes the parent's place
      /// in the grandparent and the parent node is freed; the collapse's own indexParentTreeNode is
      /// left as is and is overwritten by InsertCollapseIntoTree.
      /// </summary>
      private void RemoveCollapseFromTree(int indexCollapse) {
        // cut out collapse in sort order
        int indexLower = activeCollapseSet[indexCollapse].indexLowerPenalty;
        int indexHigher = activeCollapseSet[indexCollapse].indexHigherPenalty;
        activeCollapseSet[indexLower].indexHigherPenalty = indexHigher;
        activeCollapseSet[indexHigher].indexLowerPenalty = indexLower;

        // cut out collapse from registered nodes
        // the parent node gets now obsolete as well, so it has to be deregistered and deleted
        int indexPTN = activeCollapseSet[indexCollapse].indexParentTreeNode;
        int indexOtherBranch = treeNodes[indexPTN].indexLower;

        int indexContinue;
        if (indexCollapse == indexOtherBranch)
          indexContinue = treeNodes[indexPTN].indexHigher;
        else
          indexContinue = indexOtherBranch;

        // replace parent node in grand parent
        int indexGrandParent = treeNodes[indexPTN].indexParentNode;
        // The grandparent refers to the parent as -indexPTN.
        if (this.treeNodes[indexGrandParent].indexHigher == -indexPTN)
          treeNodes[indexGrandParent].indexHigher = indexContinue;
        else
          treeNodes[indexGrandParent].indexLower = indexContinue;

        // replace grandparent in leaf
        if (indexContinue >= 0)
          activeCollapseSet[indexContinue].indexParentTreeNode = indexGrandParent;
        else
          treeNodes[-indexContinue].indexParentNode = indexGrandParent;

        // deallocate node and deregister its index
        // the parent node gets now obsolete as well, so it has to be deregistered and deleted
        this.freeTreeNodeIndices[this.nFreeTreeNodeIndices++] = indexPTN;
      }

      /// <summary>
      /// Descends from the header's root by penalty to a leaf, replaces that leaf with a new node
      /// holding both collapses, and links the new collapse beside the found one in the penalty
      /// list, keeping list order and tree leaves in step. Example: inserting 4.0 where the found
      /// leaf has 2.0 creates a node with val 3.0, the found leaf as lower child and the new one as
      /// higher.
      /// </summary>
      private void InsertCollapseIntoTree(int indexCollapse) {
        // candidate
        double insPenalty = activeCollapseSet[indexCollapse].penalty;

        // search lowest end node (guaranteed to find one)
        int indexNode = -this.treeNodes[0].indexHigher;
        int indexFoundCollapse = 0;
        int tdepth = 0;
        for (; ; ) {
          // Equal penalties go the higher way, matching newBranchIsHigher below.
          int indexChild = (insPenalty < treeNodes[indexNode].val) ? treeNodes[indexNode].indexLower : treeNodes[indexNode].indexHigher;
          if (indexChild >= 0) {
            indexFoundCollapse = indexChild;
            break;
          }
          indexNode = -indexChild;
          tdepth++;
        }

        // allocate new tree branch
        int indexNewBranch;
        // Freed slots are reused first, keeping nTreeNodes within the array.
        if (this.nFreeTreeNodeIndices > 0)
          indexNewBranch = this.freeTreeNodeIndices[--this.nFreeTreeNodeIndices];
        else
          indexNewBranch = this.nTreeNodes++;
        double foundPenalty = activeCollapseSet[indexFoundCollapse].penalty;
        double val = (insPenalty + foundPenalty) * 0.5;
        this.treeNodes[indexNewBranch].val = val;

        // place new collapse as low or high depending on penalty
        bool newBranchIsHigher = (insPenalty >= foundPenalty);
        if (newBranchIsHigher) {
          this.treeNodes[indexNewBranch].indexHigher = indexCollapse;
          this.treeNodes[indexNewBranch].indexLower = indexFoundCollapse;
        }
        else {
          this.treeNodes[indexNewBranch].indexLower = indexCollapse;
          this.treeNodes[indexNewBranch].indexHigher = indexFoundCollapse;
        }

        // update registered parents
        activeCollapseSet[indexCollapse].indexParentTreeNode = indexNewBranch;
        activeCollapseSet[indexFoundCollapse].indexParentTreeNode = indexNewBranch;

        // register new node in parent (located at the end of the search)
        if (treeNodes[indexNode].indexLower == indexFoundCollapse)
          treeNodes[indexNode].indexLower = -indexNewBranch;
        else
          treeNodes[indexNode].indexHigher = -indexNewBranch;

        // register parent in new branch
        treeNodes[indexNewBranch].indexParentNode = indexNode;

        // update sort order and hook
        if (newBranchIsHigher) {
          // The found collapse's former successor, which may be the high plug.
          int indexLower = activeCollapseSet[indexFoundCollapse].indexHigherPenalty;
          activeCollapseSet[indexCollapse].indexLowerPenalty = indexFoundCollapse;
          activeCollapseSet[indexCollapse].indexHigherPenalty = indexLower;
          activeCollapseSet[indexFoundCollapse].indexHigherPenalty = indexCollapse;
          activeCollapseSet[indexLower].indexLowerPenalty = indexCollapse;
        }
        else {
          // The found collapse's former predecessor, which may be the low plug.
          int indexHigher = activeCollapseSet[indexFoundCollapse].indexLowerPenalty;
          activeCollapseSet[indexCollapse].indexLowerPenalty = indexHigher;
          activeCollapseSet[indexCollapse].indexHigherPenalty = indexFoundCollapse;
          activeCollapseSet[indexHigher].indexHigherPenalty = indexCollapse;
          activeCollapseSet[indexFoundCollapse].indexLowerPenalty = indexCollapse;
        }

        // rebalance if we got a too deep branch
        if (tdepth >= this.maxTreeDepth)
          ReBalanceBranch(indexCollapse, tdepth);
      }
      #endregion

      #region Sort Stuff
      /// <summary>
      /// Unlinks the collapse and walks the list from its old spot, upward if its penalty now
      /// exceeds its former successor's, otherwise downward, until its neighbours bracket it; the
      /// plugs at -infinity and +infinity stop either walk. The tree is not touched.
      /// </summary>
      private void ReSortCollapse(int indexCollapse) {
        // remove it from the existing sort
        double penalty = activeCollapseSet[indexCollapse].penalty;
        int indexPrevCollapse = activeCollapseSet[indexCollapse].indexLowerPenalty;
        int indexNextCollapse = activeCollapseSet[indexCollapse].indexHigherPenalty;
        activeCollapseSet[indexPrevCollapse].indexHigherPenalty = indexNextCollapse;
        activeCollapseSet[indexNextCollapse].indexLowerPenalty = indexPrevCollapse;

        // find the collapse after which it should be inserted
        int indexInsertAfterCollapse;
        int indexInsertBeforeCollapse;
        if (penalty > activeCollapseSet[indexNextCollapse].penalty) {
          indexInsertAfterCollapse = indexNextCollapse;
          indexInsertBeforeCollapse = activeCollapseSet[indexInsertAfterCollapse].indexHigherPenalty;
          while (penalty > activeCollapseSet[indexInsertBeforeCollapse].penalty) {
            indexInsertAfterCollapse = indexInsertBeforeCollapse;
            indexInsertBeforeCollapse = activeCollapseSet[indexInsertAfterCollapse].indexHigherPenalty;
          }
        }
        else {
          indexInsertBeforeCollapse = indexNextCollapse;
          indexInsertAfterCollapse = indexPrevCollapse;
          while (penalty < activeCollapseSet[indexInsertAfterCollapse].penalty) {
            indexInsertBeforeCollapse = indexInsertAfterCollapse;
            indexInsertAfterCollapse = activeCollapseSet[indexInsertBeforeCollapse].indexLowerPenalty;
          }
        }

        // cut it into the new position
        activeCollapseSet[indexCollapse].indexLowerPenalty = indexInsertAfterCollapse;
        activeCollapseSet[indexCollapse].indexHigherPenalty = indexInsertBeforeCollapse;
        activeCollapseSet[indexInsertAfterCollapse].indexHigherPenalty = indexCollapse;
        activeCollapseSet[indexInsertBeforeCollapse].indexLowerPenalty = indexCollapse;
      }

      /// <summary>
      /// Refiles only when the value changed, since removal and reinsertion cost a tree walk.
      /// </summary>
      private void CalculatePenaltyAndReSort(int indexCollapse) {
        double oldPenalty = activeCollapseSet[indexCollapse].penalty;
        CalculateAndSetPenalty(indexCollapse);
        if (oldPenalty != activeCollapseSet[indexCollapse].penalty) {
          RemoveCollapseFromTree(indexCollapse);
          InsertCollapseIntoTree(indexCollapse);
        }
      }
      #endregion

      #region Collapse
      /// <summary>
      /// Precondition: the collapse has a finite penalty, so CalculatePenalty has stored its merged
      /// point and both outer neighbour collapses exist. The merged point takes a new slot and
      /// inherits those outer collapses, which are re-pointed to it; the two old points and this
      /// collapse drop out of the links but keep their slots.
      /// </summary>
      private void Collapse(int indexCollapse) {
        DataPointData collapsedPoint = activeCollapseSet[indexCollapse].collapsedPoint;

        // register new collapsed line
        int indexLeftPoint = activeCollapseSet[indexCollapse].indexPointLeft;
        int indexRightPoint = activeCollapseSet[indexCollapse].indexPointRight;

        int indexNewLeftCollapse = activePoints[indexLeftPoint].indexCollapseLeft;
        int indexNewRightCollapse = activePoints[indexRightPoint].indexCollapseRight;
        int indexPointLeftOfLeft = activeCollapseSet[indexNewLeftCollapse].indexPointLeft;
        int indexPointRightOfRight = activeCollapseSet[indexNewRightCollapse].indexPointRight;

        // register new group of collapses
        int indexNewPoint = this.nAllocatedPoints++;
        activePoints[indexNewPoint].data = collapsedPoint;
        activePoints[indexNewPoint].indexCollapseLeft = indexNewLeftCollapse;
        activePoints[indexNewPoint].indexCollapseRight = indexNewRightCollapse;
        // Two points become one.
        nActivePoints--;

        if (indexNewLeftCollapse >= 0) {
          activeCollapseSet[indexNewLeftCollapse].indexPointRight = indexNewPoint;
        }
        if (indexNewRightCollapse >= 0) {
          activeCollapseSet[indexNewRightCollapse].indexPointLeft = indexNewPoint;
        }

        // remove collapse in collapse sorting
        RemoveCollapseFromTree(indexCollapse);

        // recalculate neighbour collapses
        int indexLeftNeighbourCollapse = indexNewLeftCollapse;
        int indexRightNeighbourCollapse = indexNewRightCollapse;

        // Walks outward owner.neighbourSpread collapses on each side and re-rates each; with
        // spread 2, the two nearest collapses left of the new point and the two right of it are
        // refiled, since their connectivity checks and the subclass errors may involve the
        // replaced points.
        for (int iNeighbourSpread = 1; iNeighbourSpread <= owner.neighbourSpread; iNeighbourSpread++) {
          if (indexLeftNeighbourCollapse >= 0) {
            CalculatePenaltyAndReSort(indexLeftNeighbourCollapse);
            int indexPreviousPoint = activeCollapseSet[indexLeftNeighbourCollapse].indexPointLeft;
            // Steps one collapse further left through the left point's left collapse; -1 ends the
            // walk on that side.
            indexLeftNeighbourCollapse = activePoints[indexPreviousPoint].indexCollapseLeft;
          }
          if (indexRightNeighbourCollapse >= 0) {
            CalculatePenaltyAndReSort(indexRightNeighbourCollapse);
            int indexNextPoint = activeCollapseSet[indexRightNeighbourCollapse].indexPointRight;
            indexRightNeighbourCollapse = activePoints[indexNextPoint].indexCollapseRight;
          }
        }
      }
      #endregion

      #region Indices
      /// <summary>
      /// Cheapest collapse, the low plug's successor; this is the high plug itself once no collapse
      /// is left.
      /// </summary>
      private int IndexLowestPenalty {
        get { return activeCollapseSet[indexLowPlug].indexHigherPenalty; }
      }

      /// <summary>
      /// Costliest collapse, the high plug's predecessor.
      /// </summary>
      private int IndexHighestPenalty {
        get { return activeCollapseSet[indexHighPlug].indexLowerPenalty; }
      }
      #endregion

      #region Debug Verify
      private void VerifySortOrder() {
        int index = IndexLowestPenalty;
        int i = 0;
        while (index != indexHighPlug) {
          int higherIndex = activeCollapseSet[index].indexHigherPenalty;
          double penalty = activeCollapseSet[index].penalty;
          double higherPenalty = activeCollapseSet[higherIndex].penalty;
          index = higherIndex;
          i++;
        }
      }

      private void VerifySortOrder(int indexFirst, int indexLast) {
        int index = activeCollapseSet[indexFirst].indexHigherPenalty;
        for (; ; ) {
          double penalty = activeCollapseSet[index].penalty;
          int lowerIndex = activeCollapseSet[index].indexLowerPenalty;
          double lowerPenalty = activeCollapseSet[lowerIndex].penalty;
          if (index == indexLast)
            break;

          index = activeCollapseSet[index].indexHigherPenalty;
        }
      }

      private void VerifyPartition(int indexFirst, int indexLast, double val, bool greater, bool equal,
                                    bool smaller) {
        if (activeCollapseSet[indexFirst].indexLowerPenalty == indexLast)
          return;

        int index = indexFirst;
        for (; ; ) {
          double penalty = activeCollapseSet[index].penalty;
          bool success = false;
          if (greater)
            success |= (penalty > val);
          if (equal)
            success |= (penalty == val);
          if (smaller)
            success |= (penalty < val);

          if (index == indexLast)
            break;

          int nextIndex = activeCollapseSet[index].indexHigherPenalty;
          index = nextIndex;
        }

        int x = activeCollapseSet[indexFirst].indexLowerPenalty;
        int y = activeCollapseSet[indexLast].indexHigherPenalty;
      }
      #endregion

      #region BubbleSort
      /// <summary>
      /// Insertion sort over a linked range: each element from the second on is moved back behind
      /// the nearest predecessor whose penalty is not above its own. The backward walk stops at the
      /// latest at the low plug, whose penalty is -infinity.
      /// </summary>
      private void BubbleSortPenalties(int indexLowest, int indexHighest) {
        int lowerPenaltyIndex = activeCollapseSet[indexLowest].indexLowerPenalty;

        int sepIndex = activeCollapseSet[indexHighest].indexHigherPenalty;
        int index = activeCollapseSet[indexLowest].indexHigherPenalty;
        // sepIndex is the element just past the range and ends the scan.
        while (index != sepIndex) {
          double val = activeCollapseSet[index].penalty;
          int higher = activeCollapseSet[index].indexHigherPenalty;
          int lower = activeCollapseSet[index].indexLowerPenalty;
          int iLoopLower = higher;
          while (activeCollapseSet[lower].penalty > val) {
            iLoopLower = lower;
            lower = activeCollapseSet[iLoopLower].indexLowerPenalty;
          }
          // Moved only if some predecessor was higher: unlink it, then relink it between lower and
          // iLoopLower.
          if (iLoopLower != higher) {
            int iIndexLower = activeCollapseSet[index].indexLowerPenalty;
            activeCollapseSet[iIndexLower].indexHigherPenalty = higher;
            activeCollapseSet[higher].indexLowerPenalty = iIndexLower;
            activeCollapseSet[index].indexLowerPenalty = lower;
            activeCollapseSet[index].indexHigherPenalty = iLoopLower;
            activeCollapseSet[lower].indexHigherPenalty = index;
            activeCollapseSet[iLoopLower].indexLowerPenalty = index;
          }
          // Continues with the element that followed before the move.
          index = higher;
        }
      }
      #endregion

      #region QuickSort
      /// <summary>
      /// Sorts a linked range by relinking entries, not by swapping values. The pivot is the
      /// midpoint of the smallest and largest finite penalty, so with min &lt; max both sides get
      /// at least one element. Ranges with under 100 finite penalties, or with all finite penalties
      /// equal, go to BubbleSortPenalties, and a range with no finite penalty is left as is.
      /// Example: finite penalties from 2 to 10 give pivot 6.
      /// </summary>
      private void QuickSortPenalties(int indexLowest, int indexHighest) {
        if (indexLowest == indexHighest)
          return;
        // An empty range from the recursion shows up as indexHighest sitting just before
        // indexLowest.
        if (activeCollapseSet[indexLowest].indexLowerPenalty == indexHighest)
          return;

        // calculate median optimzed to bubble sort on really small ranges
        int index = indexLowest;
        double min = double.PositiveInfinity;
        double max = double.NegativeInfinity;
        int numFinite = 0;
        double pivot;
        for (; ; ) {
          pivot = activeCollapseSet[index].penalty;
          if (!double.IsInfinity(pivot)) {
            if (pivot < min)
              min = pivot;
            if (pivot > max)
              max = pivot;
            numFinite++;
          }

          if (index == indexHighest)
            break;

          index = activeCollapseSet[index].indexHigherPenalty;
        }

        if (numFinite == 0)
          return;

        if (numFinite < 100) {
          BubbleSortPenalties(indexLowest, indexHighest);
          return;
        }

        pivot = (min + max) * 0.5;
        if (min == max) {
          BubbleSortPenalties(indexLowest, indexHighest);
          return;
        }

        int listLowSentinel =  activeCollapseSet[indexLowest].indexLowerPenalty;
        int listHighSentinel =  activeCollapseSet[indexHighest].indexHigherPenalty;
        int indexFillHigh = listHighSentinel;
        double penaltyLowestHigh = double.NegativeInfinity;
        index = indexLowest;
        // Elements at or above the pivot move to a high block at the end of the range: to the very
        // end when at least as large as every element moved so far, otherwise to the block's front
        // at indexFillHigh. The scan stops on reaching that block, so moved elements are not
        // scanned again.
        while (true) {
          if (index == indexFillHigh)
            break;

          int nextIndex = activeCollapseSet[index].indexHigherPenalty;
          double penalty = activeCollapseSet[index].penalty;

          if (penalty >= pivot) {
            int indexFill;
            if (penalty >= penaltyLowestHigh) {
              indexFill = listHighSentinel;
              penaltyLowestHigh = penalty;
            }
            else
              indexFill = indexFillHigh;

            int indexTemp = activeCollapseSet[indexFill].indexLowerPenalty;
            // Nothing to move: the element already sits directly before its target, and the scan
            // ends.
            if (indexTemp == index) {
              if (indexFill != indexFillHigh) {
                break;
              }
              else {
                indexFillHigh = index;
                break;
              }
            }

            int indexTemp2 = activeCollapseSet[index].indexLowerPenalty;
            int indexTemp3 = activeCollapseSet[index].indexHigherPenalty;

            // swap back
            activeCollapseSet[indexTemp2].indexHigherPenalty = indexTemp3;
            activeCollapseSet[indexTemp3].indexLowerPenalty = indexTemp2;

            // swap forward
            activeCollapseSet[index].indexLowerPenalty = indexTemp;
            activeCollapseSet[index].indexHigherPenalty = indexFill;
            activeCollapseSet[indexFill].indexLowerPenalty = index;
            activeCollapseSet[indexTemp].indexHigherPenalty = index;

            if (indexFill == indexFillHigh) {
              indexFillHigh = index;
            }
          }
          index = nextIndex;
        }

        // The lower part runs from after the low sentinel to just before the high block's front.
        int firstLowerPartition = activeCollapseSet[listLowSentinel].indexHigherPenalty;
        int lastLowerPartition = activeCollapseSet[indexFillHigh].indexLowerPenalty;
        int firstUpperPartition = indexFillHigh;
        int lastUpperPartition = activeCollapseSet[listHighSentinel].indexLowerPenalty;
        int indexBorderHigh;
        // The last element is the largest in the high block, since an element only goes to the
        // very end when it is at least as large as all those moved before it, so the upper
        // recursion stops one short of it.
        if (lastUpperPartition != firstUpperPartition)
          indexBorderHigh = activeCollapseSet[lastUpperPartition].indexLowerPenalty;
        else
          indexBorderHigh = firstUpperPartition;

        if (firstLowerPartition != lastLowerPartition)
         QuickSortPenalties(firstLowerPartition, lastLowerPartition);

        if (firstUpperPartition != indexBorderHigh)
          QuickSortPenalties(firstUpperPartition, indexBorderHigh);
      }

      /// <summary>
      /// Before sorting, the list is in index order, so collapses 0 and n-2 are its ends.
      /// </summary>
      private void QuickSortPenalties() {
        int nPoints = srcChunk.TimeData.Length;
        int iLow = 0;
        int iHigh = nPoints - 1;
        int indexHighestCollapse = iHigh - 1;
        QuickSortPenalties(iLow, indexHighestCollapse);
      }
      #endregion

      #region Alternative tree building
      /// <summary>
      /// Builds a balanced subtree over numCollapses consecutive list entries starting at
      /// indexLowCollapse, split by count: 5 entries give 2 low and 3 high. The node's val is the
      /// mean of the last low and first high penalty (1.0 and 3.0 give 2.0). Returns the collapse
      /// index for a single entry, otherwise the negated node index, and sets each child's parent
      /// link.
      /// </summary>
      private int BuildInsertTreeNode(int indexLowCollapse, int indexHighCollapse, int numCollapses) {
        if (numCollapses == 1)
          return indexLowCollapse;
        int numLowCollapses = numCollapses / 2;
        int indexMidCollapse = indexLowCollapse;
        for (int j = 1; j < numLowCollapses; j++)
          indexMidCollapse = this.activeCollapseSet[indexMidCollapse].indexHigherPenalty;
        int indexMidCollapse2 = this.activeCollapseSet[indexMidCollapse].indexHigherPenalty;

        int newNode;
        if (this.nFreeTreeNodeIndices > 0)
          newNode = this.freeTreeNodeIndices[--this.nFreeTreeNodeIndices];
        else
          newNode = this.nTreeNodes++;

        this.treeNodes[newNode].val = (this.activeCollapseSet[indexMidCollapse].penalty + this.activeCollapseSet[indexMidCollapse2].penalty) * 0.5;
        int indexLowerNode = BuildInsertTreeNode(indexLowCollapse, indexMidCollapse, numLowCollapses);
        if (indexLowerNode < 0)
          this.treeNodes[-indexLowerNode].indexParentNode = newNode;
        else
          activeCollapseSet[indexLowerNode].indexParentTreeNode = newNode;
        this.treeNodes[newNode].indexLower = indexLowerNode;
        int indexHigherNode = BuildInsertTreeNode(indexMidCollapse2, indexHighCollapse, numCollapses - numLowCollapses);
        if (indexHigherNode < 0)
          this.treeNodes[-indexHigherNode].indexParentNode = newNode;
        else
          activeCollapseSet[indexHigherNode].indexParentTreeNode = newNode;
        this.treeNodes[newNode].indexHigher = indexHigherNode;

        return -newNode;
      }

      /// <summary>
      /// Requires the penalty list to be sorted already; resets node allocation and builds the tree
      /// over the entries between the plugs, which stay out of the tree. Node 0 is the header whose
      /// indexHigher holds the root, where InsertCollapseIntoTree starts.
      /// </summary>
      private void BuildInsertTree(int numCollapses) {
        this.nTreeNodes = 1;
        this.nFreeTreeNodeIndices = 0;
        int indexLowestCollapse = IndexLowestPenalty;
        int indexHighestCollapse = IndexHighestPenalty;

        int indexRootNode = BuildInsertTreeNode(indexLowestCollapse, indexHighestCollapse, numCollapses);
        this.treeNodes[0].indexHigher = indexRootNode;
        this.treeNodes[0].indexLower = 87654321;
        this.treeNodes[-indexRootNode].indexParentNode = 0;
      }
      #endregion

      #region Prepare Algorithm
      /// <summary>
      /// Copies each source row into slot iPoint with its own y array and links point i to left
      /// collapse i-1 and right collapse i, with -1 at both series ends, matching
      /// CreateInitialCollapseSet.
      /// </summary>
      private void AllocatePoints() {
        int numPoints = srcChunk.TimeData.Length;
        this.numInitialPoints = numPoints;
        this.indexFirstPoint = (numPoints >= 0) ? 0 : -1;
        for (int iPoint = 0; iPoint < numPoints; iPoint++) {
          // Fill base source grids into point grids
          double time = srcChunk.TimeData[iPoint];
          double[] yData = new double[nYColumns];
          for (int iY = 0; iY < nYColumns; iY++) {
            yData[iY] = srcChunk.YDatas[iY][iPoint];
          }
          bool connect = srcChunk.ConnectData[iPoint];
          DataPointData dataPoint = new DataPointData(time, yData, connect, iPoint);

          DataPoint point;
          point.indexCollapseLeft = iPoint - 1;
          point.indexCollapseRight = ((iPoint + 1) < numPoints) ? iPoint : -1;
          point.data = dataPoint;
          activePoints[iPoint] = point;
        }
        this.nActivePoints = numPoints;
        this.nAllocatedPoints = numPoints;
      }

      /// <summary>
      /// Collapse i joins points i and i+1 and is linked between i-1 and i+1 in the penalty list;
      /// the high plug then takes slot n-1 and the low plug slot n. Example: 4 points give
      /// collapses 0 to 2, high plug 3 and low plug 4, with list order 4, 0, 1, 2, 3.
      /// </summary>
      private void CreateInitialCollapseSet() {
        int numPoints = srcChunk.TimeData.Length;
        int numCollapses = numPoints - 1;
        for (int iCollapse = 0; iCollapse < numCollapses; iCollapse++) {
          RatedCollapse item = new RatedCollapse();
          item.indexPointLeft = iCollapse;
          item.indexPointRight = iCollapse + 1;
          item.indexLowerPenalty = iCollapse - 1;
          item.indexHigherPenalty = iCollapse + 1;

          activeCollapseSet[iCollapse] = item;
        }
        this.nAllocatedCollapses = numCollapses;

        int indexHighestCollapse = numCollapses - 1;
        this.indexHighPlug = this.nAllocatedCollapses++;
        this.activeCollapseSet[indexHighPlug] = new RatedCollapse(numPoints - 1, -1, double.PositiveInfinity, -1, indexHighestCollapse);
        activeCollapseSet[numCollapses - 1].indexHigherPenalty = this.indexHighPlug;
        this.indexLowPlug = this.nAllocatedCollapses++;
        this.activeCollapseSet[indexLowPlug] = new RatedCollapse(-1, 0, double.NegativeInfinity, 0, -1);
        activeCollapseSet[0].indexLowerPenalty = this.indexLowPlug;
      }
      #endregion

      #region Reduce
      /// <summary>
      /// Returns the source itself when it has no more rows than requested, null when aborted, and
      /// otherwise a new table of the remaining points in series order.
      /// </summary>
      internal TableRawData Reduce(int nRequestedDatas, IProgressListener progressListener) {
        int initialSize = srcChunk.TimeData.Length;
        if (initialSize <= nRequestedDatas) {
          // in this case just return the original data
          return srcChunk;
        }
        // allocate arrays: maximal allowed active datas, we've also go to have a plus two, because
        // we need to handle pathological cases as first and last items in the series, so we add
        // two cache extra memory... these extra slots dont really need to be allocated so that this improbable case
        // doesnt cause problems
        BeginReduce(initialSize);
        try {
          AllocatePoints();
          CreateInitialCollapseSet();

          int nPoints = initialSize;

          // calculate optimal first collapse group, also initiate point collapses
          int numCollapses = nPoints - 1;
          for (int iCollapse = 0; iCollapse < numCollapses; iCollapse++) {
            CalculateAndSetPenalty(iCollapse);
          }

          // initiaally sort the collapses
          QuickSortPenalties();
          BuildInsertTree(numCollapses);

          // reduction loop, always remove that collapse that causes the least penalty error
          double percentage = 0;
          // Progress per merge; 1000 rows reduced to 100 give 1/900. The value is clamped later
          // because merges can continue past the target.
          double percentateStep = 1.0 / (nActivePoints - nRequestedDatas);
          int indexLowestCollapse;
          double penalty;
          for (; ; ) {
            if (owner.ShouldAbort)
              return null;

            indexLowestCollapse = IndexLowestPenalty;
            penalty = activeCollapseSet[indexLowestCollapse].penalty;

            // Before the target, any finite penalty is taken; after it, only penalties of zero or
            // less, so merges that add no error continue. At the target, a penalty of -0.5 still
            // merges and 0.2 stops the loop.
            if ((double.IsPositiveInfinity(penalty)) ||  // no collapse pairs possible anymore
                ((nActivePoints <= nRequestedDatas) && // either our target has been reached
                ((nActivePoints <= 0) ||  // or no more lines left
                !(penalty <= 0.0)))) // or the next collapse would add error
              break;

            // copy the lines over the collapse line and remove the points, also recalculate potential penalties caused
            // by this modification of neighbourhood lines
            Collapse(indexLowestCollapse);
            if (progressListener != null) {
              percentage += percentateStep;
              if (percentage > 1)
                percentage = 1;
              progressListener.ReportProgress(percentage);
            }
          }
          if (progressListener != null)
            progressListener.ReportProgress(1);

          // convert to raw data
          double[] xData = new double[nActivePoints];
          double[][] yDataRes = new double[nYColumns][];
          for (int iY = 0; iY < nYColumns; iY++) {
            yDataRes[iY] = new double[nActivePoints];
          }

          bool[] connectData = new bool[nActivePoints];
          // Walks the links from the first point through each right collapse to its right point.
          int indexNext = this.indexFirstPoint;
          for (int iPoint = 0; iPoint < nActivePoints; iPoint++) {
            DataPointData dataPoint = activePoints[indexNext].data;
            xData[iPoint] = dataPoint.time;
            for (int iY = 0; iY < nYColumns; iY++) {
              yDataRes[iY][iPoint] = dataPoint.yData[iY];
            }
            connectData[iPoint] = dataPoint.connect;
            int indexCollapse = activePoints[indexNext].indexCollapseRight;
            if (indexCollapse < 0)
              break;

            indexNext = activeCollapseSet[indexCollapse].indexPointRight;
          }
          return new TableRawData(xData, yDataRes, connectData);
        }
        finally {
          EndReduce();
        }
      }
      #endregion
    }
    #endregion

    /// <summary>
    /// abortQuerier may be null, in which case an abort is never requested.
    /// </summary>
    protected GeneralAdaptiveReducer(int neighbourSpread, IAbortQuerier abortQuerier) {
      this.neighbourSpread = 2;
      this.abortQuerier = abortQuerier;
    }

    /// <summary>
    /// A fresh ActualReducer per call holds all working state; currentReducer is cleared
    /// afterwards, even when an exception is thrown.
    /// </summary>
    public TableRawData Reduce(TableRawData source, int nRequestedDatas, IProgressListener progressListener) {
      try {
        this.currentReducer = new ActualReducer(this, source);
        TableRawData res = this.currentReducer.Reduce(nRequestedDatas, progressListener);
        return res;
      }
      finally {
        this.currentReducer = null;
      }
    }

    /// <summary>
    /// Polled once per merge step in the reduction loop.
    /// </summary>
    private bool ShouldAbort {
      get {
        if (this.abortQuerier == null)
          return false;
        else
          return this.abortQuerier.ShouldAbort;
      }
    }

    #region Protected Interface
    /// <summary>
    /// The protected accessors forward to the running reducer and serve the abstract callbacks,
    /// which are only called during Reduce.
    /// </summary>
    protected DataPointData GetPoint(int indexPoint) {
      return currentReducer.GetPoint(indexPoint);
    }

    protected int GetIndexNextPoint(int indexPoint) {
      return currentReducer.GetIndexNextPoint(indexPoint);
    }

    protected int GetIndexPreviousPoint(int indexPoint) {
      return currentReducer.GetIndexPreviousPoint(indexPoint);
    }

    /// <summary>
    /// Steps relative times forward when positive and back when negative; relative 2 calls
    /// GetIndexNextPoint twice. Once the walk leaves the series, the result stays -1.
    /// </summary>
    protected int GetIndexNeighbourPoint(int indexPoint, int relative) {
      for (; relative > 0; relative--)
        indexPoint = currentReducer.GetIndexNextPoint(indexPoint);
      for (; relative < 0; relative++)
        indexPoint = currentReducer.GetIndexPreviousPoint(indexPoint);
      return indexPoint;
    }

    /// <summary>
    /// Returns the point that replaces the pair; called by CalculatePenalty for every pair that is
    /// allowed to merge.
    /// </summary>
    protected abstract DataPointData CalculateCollapsedLine(int indexLeftPoint, int indexRightPoint);
    /// <summary>
    /// Error of the current lines between the pair; subtracted from CalculateCollapsedError to form
    /// the penalty.
    /// </summary>
    protected abstract double CalculateError(int indexLeftPoint, int indexRightPoint);
    /// <summary>
    /// Error after the pair is replaced by mergedPoint; a result below CalculateError makes the
    /// penalty negative.
    /// </summary>
    protected abstract double CalculateCollapsedError(int indexLeftPoint, int indexRightPoint, DataPointData mergedPoint);

    /// <summary>
    /// How many collapses on each side Collapse re-rates after a merge.
    /// </summary>
    private int neighbourSpread = 2;

    protected int NumSourcePoints {
      get { return currentReducer.NumSourcePoints; }
    }

    /// <summary>
    /// Throws ArgumentException for an index outside the source rows.
    /// </summary>
    protected DataPointData GetSourcePoint(int indexSourcePoint) {
      return currentReducer.GetSourcePoint(indexSourcePoint);
    }
    #endregion


  }
}
