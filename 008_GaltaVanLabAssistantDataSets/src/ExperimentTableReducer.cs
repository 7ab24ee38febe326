 /*
  * Thins a table's x column, all reducible y columns and the connection flags as one set of rows.
  * It walks from the last point down to the first and always keeps both ends. A close neighbour
  * goes to reduceLastPoint only when both connection flags are set. Rows are gathered in reverse
  * into new vectors, then the columns are cleared and refilled in ascending order.
  */
 using System;
 using GaltaVan.Util;

using GaltaVan.DataSets;

 namespace GaltaVan.LabAssistant.DataSets {
	public class ExperimentTableReducer : TableReducerBase {

		/// <summary>
		/// Created once; RegisteredReducer registers on first access under a lock on the type.
		/// </summary>
		static RegisteredTableReducerType regdReducer;

		int nRequestedDatas=6000;
		int nUnreducedAtEnd=600;



		public ExperimentTableReducer() : base(ReductionMethod.TrapezAverage) { }


		public static void RegisterReducer() { 
			if (regdReducer == null) {
				regdReducer = TableReducerManager.RegisterTableReducerType(new ExperimentTableReducer());
			}
		}
		public static RegisteredTableReducerType RegisteredReducer {
			get { 
				lock (typeof(ExperimentTableReducer)) { 
					if (regdReducer == null) { 
						RegisterReducer();
					}
					return regdReducer;
				}
			}
		}

		public override int MaxSourceSize {
			get {
				// Twice the requested point count, 12000.
				return nRequestedDatas*2;
			}
		}

		public override void Reduce(TableValue table, string xColumnName, ReducerState state, ReductionCause cause) {
			try {
				IDoubleVector xs = table.getDoubleColumn(xColumnName);
				IDoubleVector[] ys = getAllReducableYColumns(table, xColumnName);
				if (ys == null) { return; }
				int nYsCount = ys.Length;
				IBoolVector breaks = table.getConnectionColumn();
				int n = xs.Count;
				// Tables of fewer than 3 points are left unchanged.
				if (n < 3) { return; }

				IDoubleVector xv = new ArrayDoubleVector();
				IDoubleVector[] yv = new ArrayDoubleVector[nYsCount];
				for (int i=0; i<nYsCount; ++i) {
					yv[i] = new ArrayDoubleVector();
				}
				IBoolVector bkv = new ArrayBoolVector();

				xv.Add(xs[n-1]);
				for (int i=0; i<nYsCount; ++i) {
					yv[i].Add(ys[i][n-1]);
				}
				bkv.Add(breaks[n-1]);
				// While an active reduction has collected 600 or fewer points, maxU is 0, so only
				// equal x values can be merged.
				int nUntouchableTail = state.isActive ? nUnreducedAtEnd : 0;
				// For x running from 0 to 60, the spacing is 60 / 6000 = 0.01.
				double dPreferredPointDist = (xs[n-1]-xs[0])/nRequestedDatas;
				for (int i=n-2; i>=1; --i) {
					double curX = xs[i];
					bool curBreak = breaks[i];
					int nx = xv.Count;
					double maxU = (nx > nUntouchableTail) ? dPreferredPointDist : 0;
					xv.Add(curX);
					for (int col=0; col < nYsCount; ++col) {
						yv[col].Add(ys[col][i]);
					}
					bkv.Add(curBreak);
					int nLast = xv.Count - 1;
					double u = System.Math.Abs(xv[nLast-1]-xv[nLast]);
					if (u <= maxU) {
						// Both the current and previous connection flags must be set before points
						// are merged.
						if (curBreak && breaks[i-1]) {
							double yu = (xs[i]-xs[i-1]);
							reduceLastPoint(xv,yv,bkv,u,yu);
						}
					}
				}
				xv.Add(xs[0]);
				for (int i=0; i<nYsCount;++i) {
					yv[i].Add(ys[i][0]);
				}
				bkv.Add(breaks[0]);

                xs.Clear();
                for(int col=0;col<nYsCount;++col){
                    ys[col].Clear();
                }
                breaks.Clear();
				CapCapacity(table, xColumnName, xv.Count);
								
				// The collected rows run from last to first, so reading them backwards restores
				// the original order.
				for (int i=xv.Count-1;i>=0;--i) {
					xs.Add(xv[i]);
					for (int col=0;col<nYsCount;++col) {
						ys[col].Add(yv[col][i]);
					}
		 			breaks.Add(bkv[i]);
				}
			} catch (DataSetException x) { Unexpected.exception(x); }
		}

	}
}
