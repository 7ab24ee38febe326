/*
 * Table reducer using the StepAverage method, registered once as a shared type. Reduce walks
 * points from the end of the table backwards. The newest 600 points keep their full resolution.
 * Further back, the allowed minimum x spacing doubles every 300 points, based on a typical x step
 * estimated from recent points. Narrow lines are merged through ReduceLine or thinned by removing
 * points, depending on the neighbouring spacing. Solitary points are dropped. Data set errors are
 * reported through Unexpected and swallowed.
 */
using System;

namespace GaltaVan.LabAssistant.DataSets
{
    public class TableReducer2 : TableReducerBase2 {
        private static RegisteredTableReducerType regdReducer;

        /// <summary>
        /// Points nearest the end that stay unreduced, and how many more points each doubling of
        /// the spacing covers.
        /// </summary>
        protected int nUnreducedAtEnd = 600;
        protected int lenIntervalDouble = 300;


        public TableReducer2() : base(ReductionMethod.StepAverage) {
        }
        
        public static void RegisterReducer() {
            if(regdReducer == null)
                regdReducer = TableReducerManager.RegisterTableReducerType(new TableReducer2());
        }

        public static RegisteredTableReducerType RegisteredReducer {
            get { 
                // Locks on the type so concurrent first reads register only one instance.
                lock(typeof(TableReducer2)) {
                    if(regdReducer == null)
                        RegisterReducer();
                    return regdReducer;
                }
            }
        }
    
        /// <summary>
        /// Averages the step between consecutive x values over the last count entries, skipping
        /// gaps over five times the overall average. For x = 0,1,2,3,4,5,6,106 with count 8: delta
        /// = 106/7 ≈ 15.1, cutOff ≈ 75.7, so the gap of 100 is skipped and the result is 1.
        /// </summary>
        private double? EstimateTypicalXDelta(GaltaVan.Util.IDoubleVector xColumn, int count) {
            if(count < 2)
                return null;
            int n = xColumn.Count;
            double delta = System.Math.Abs((xColumn[n-1] - xColumn[n-count])/(count-1));
            double cutOff = delta * 5;
            double avgDelta = 0.0F;
            int nDelta = 0;
            double lastVal = xColumn[n-1];
            for(int i = 1; i < count; ++i) {
                double val = xColumn[n-i-1];
                double someDelta = lastVal - val;
                // Negative steps, from decreasing x, always pass the cutoff; if they make the sum
                // zero or negative the estimate is null.
                if(someDelta < cutOff) {
                    avgDelta += someDelta;
                    nDelta++;
                }
                lastVal = val;
            }
            if(nDelta < 2)
                return null;
            if(avgDelta <= 0)
                return null;

            avgDelta = avgDelta / nDelta;
            return avgDelta;
        }

        public override void Reduce(GaltaVan.DataSets.TableValue table, string xColumnName, ReducerState state, ReductionCause cause) {
            try {
                GaltaVan.Util.IDoubleVector xCol = table.getDoubleColumn(xColumnName);
                GaltaVan.Util.IDoubleVector[] yColumns = GetAllReducableYColumns(table, xColumnName);

                if(yColumns == null)
                    return;

                GaltaVan.Util.IBoolVector connectionColumn = table.getConnectionColumn();

                BeginReduce(xCol, yColumns, connectionColumn);

                int len = xCol.Count;
                double lastDelta = 0;
                int lastDeltaN = 0;
                int nUnusedAtEnd = Math.Min(len, this.nUnreducedAtEnd);
                int nForEstimate = nUnusedAtEnd;
                // Restricting the estimate to newly added points makes it follow the latest
                // sampling rate.
                if(state.nAddedSinceLastCleanup > 0)
                    nForEstimate = Math.Min(nUnusedAtEnd, state.nAddedSinceLastCleanup);
                double? optDelta = EstimateTypicalXDelta(xCol, nForEstimate);
                if(optDelta == null)
                    return; // It must be a weird table that is empty
                // or has lots of missing points...
                double xDelta = optDelta.Value;
            
                HandlePoint p = LastPoint;
                p = GetPreviousPoint(p);
                int n = 1;
            
                while(p.IsValid) {
                    if(IsSolitary(p)) {
                        // If it is solitary, it has been reduced away or it is a bad point
                        HandlePoint prevp = GetPreviousPoint(p);
                        RemovePoint(p);
                        p = prevp;
                    } else {
                        // Integer division truncates, so n = 1…599 gives exponent 0 and spacing 0,
                        // which only removes zero-width lines. n = 600 gives 1, or xDelta·√2; n =
                        // 900 gives 2, or xDelta·2^1.5.
                        int exponent = (n - nUnusedAtEnd + lenIntervalDouble) / lenIntervalDouble;
                        if(exponent < 0)
                            exponent = 0;

                        // The power is recomputed only when the exponent changes, at most once per
                        // 300 points.
                        if(exponent != lastDeltaN) {
                            lastDelta = exponent==0 ? (0.0F) : (xDelta * Math.Pow(2, exponent-0.5F));
                            lastDeltaN = exponent;
                        }

                        double twoLastDelta = lastDelta * 2;

                        HandleLine l = GetPreviousLine(p);


                        // No previous line means the start of the table has been reached, so the
                        // walk ends.
                        if(!l.IsValid) {
                            // The first point
                            n++;
                            p = TableReducerBase2.InvalidPoint;
                            break;
                        }
                        HandlePoint prevp = GetPreviousPoint(l);

                        double x = GetXCoord(p);
                        double prevx = GetXCoord(prevp);


                        // If this line is solitary, it's a new line and you are at the end of the plot
                        if(IsSolitary(l)) {
                            double width = x - prevx;
                        
                            // Drops the short new line with both its ends considered, resuming at
                            // the point before prevp.
                            if(width <= lastDelta) {
                                HandlePoint prevprevp = GetPreviousPoint(prevp);
                                RemoveLine(l);
                                p = prevprevp;
                                continue;
                            }
                        } else {
                            // l is not solitary

                            //	Check if the two points before and anfter this one has
                            // and average delta that is less than the lastDelta
                        
                            HandlePoint prevprevp = GetPreviousPoint(prevp);
                            HandlePoint nextp = GetNextPoint(p);

                            // if it is the first or last point, then do nothing
                            if(prevprevp.IsValid && nextp.IsValid) {
                                // Midpoint of the line; if both outer neighbours lie within twice
                                // the spacing of it, the line is a merge candidate.
                                double thisx = (prevx + x) / 2;
                                double d2 = thisx - GetXCoord(prevprevp);
                                double d1 = GetXCoord(nextp) - thisx;

                                if(d2 < twoLastDelta && d1 < twoLastDelta) {
                                    if(CanBeReduced(l)) {
                                        // if the line between this and the previous point
                                        // can be reduced, then reduce it and continue from 
                                        // the reduced point
                                        HandlePoint tolrp = ReduceLine(l);
                                        p = GetNextPoint(tolrp);
                                        // The walk resumes at a later point, so n is moved back to
                                        // keep counting from the same position.
                                        n--;
                                        continue;
                                    }
                                } else {
                                    double width = x - prevx;
                                    // A line narrower than the spacing that cannot be merged loses
                                    // one endpoint instead, p if possible, otherwise prevp.
                                    if(width < lastDelta) {
                                        if(!CanBeReduced(l)) {
                                            if(CanBeGracefullyRemoved(p)) {
                                                HandleLine tolrp = GracefullyRemove(p);
                                                p = GetNextPoint(tolrp);
                                                n--;
                                                continue;
                                            } else if(CanBeGracefullyRemoved(prevp)) {
                                                HandleLine tolrp = GracefullyRemove(prevp);
                                                p = GetNextPoint(tolrp);
                                                continue;
                                            }
                                        }
                                    }
                                }
                            
                            }
                        }
                        // Normal step: move one point back and count it.
                        p = GetPreviousPoint(l);
                        n++;
                    }
                }
                
                EndReduce();
            }catch(GaltaVan.DataSets.DataSetException ex) {
                // A data set error aborts this pass; it is reported and not rethrown, so the
                // caller continues.
                GaltaVan.Util.Unexpected.exception(ex);
            }

        }
    }
}
