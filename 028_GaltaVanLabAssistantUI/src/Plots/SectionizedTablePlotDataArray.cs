using System;
using System.Diagnostics;
using System.Drawing;

using GaltaVan.DataSets;
using GaltaVan.Util;
using GaltaVan.UI.Plots;
using GaltaVan.LabAssistant.DataSets;

namespace GaltaVan.LabAssistant.UI.Plots {
    /// <summary>
    /// Data array that is used when plotting of two fields in a data table.
    /// </summary>
    public class SectionizedTablePlotDataArray : TablePlotDataArray {
        
        #region Protected Member Variables

        /// <summary>
        /// Sections used to colour points; init and OnActiveChanged dereference it without a null
        /// check, although the dataTypes setup allows for null.
        /// </summary>
        protected TableSectionsValue tableSectionsValue;
        protected IBoolVector ignoreColumn;

        protected Color baselineColor;
        protected Color mainColor;
        protected Color ignoredBaselineColor;
        protected Color ignoredMainColor;

        /// <summary>
        /// Set once in init from whether the table has an "ignored" column; ignoreColumn is only
        /// fetched while locked when this is true.
        /// </summary>
        protected bool hasIgnored;
        #endregion

        #region Private Member Variables

        /// <summary>
        /// Maps each plotted position to a row index (&gt;= 0) or to an extra intersection point,
        /// stored as -(extraIndex + 1).
        /// </summary>
        private int[] indices = null;
        private Color[] colors = null;
        /// <summary>
        /// Holds points computed where a line crosses a section boundary; up to three per section
        /// (start, end, next start).
        /// </summary>
        private double[] extraXData = null;
        private double[] extraYData = null;
        private int nExtraData;
        private int nIndices;
        /// <summary>
        /// Number of table rows already processed; 0 forces a full rebuild on the next lock,
        /// otherwise only rows from here on are appended.
        /// </summary>
        private int nDataLastUpdate;

        #endregion

        #region Constructors

        /// <summary>
        /// Initializes a new instance of the SectionizedTablePlotDataArray class.
        /// </summary>
        /// <param name="table"> the table that this data array should show.</param>
        /// <param name="xColumnName">the name of the column which should be placed on the X axis
        /// It must be placed in the table.</param>
        /// <param name="yColumnName">the name of the column which should be placed on the Y axis.
        /// It must be placed in the table.</param>
        public SectionizedTablePlotDataArray(TableValue table, string xColumnName, string yColumnName, TableSectionsValue tableSectionsValue)
            : base(table, xColumnName, yColumnName) {
            this.tableSectionsValue = tableSectionsValue;

            init();
        }

        public SectionizedTablePlotDataArray(RootedValue externalTableValue, String xColumnName, String yColumnName, TableSectionsValue tableSectionsValue) : base(externalTableValue, xColumnName, yColumnName) {
            this.tableSectionsValue = tableSectionsValue;

            init();
        }

        /// <summary>
        /// Initializes a new instance of the SectionizedTablePlotDataArray class.
        /// </summary>
        /// <param name="externalTableValue"> the value that this data array should show.</param>
        /// <param name="xColumnName">the name of the column which should be placed on the X axis
        /// It must be placed in the table valued at valuePath.</param>
        /// <param name="yColumnName">the name of the column which should be placed on the Y axis.
        /// It must be placed in the table valued at valuePath.</param>
        public SectionizedTablePlotDataArray(RootedValue externalTableValue, String xColumnName, String yColumnName) : base(externalTableValue, xColumnName, yColumnName) {
            this.tableSectionsValue = TableSectionsValue.getSectionsFromTable(table, false);
            
            init();
        }

        public SectionizedTablePlotDataArray(TableValue table, String xColumnName, String yColumnName)
            : this(table, xColumnName, yColumnName, TableSectionsValue.getSectionsFromTable(table, false)) {
        }

        /// <summary>
        /// The data types array gets a third Color entry only when sections exist, so getDataAt can
        /// write a colour into entries[2].
        /// </summary>
        private void init() {
            hasIgnored = table.hasColumn("ignored");

            this.dataTypes = new PlotDataType[tableSectionsValue != null ? 3 : 2];
            this.dataTypes[0] = PlotDataType.X;

            // A string Y column is plotted as X labels, and updateColorsAndIndices then builds no
            // indices or colours.
            if(yIsString) {
                this.dataTypes[1] = PlotDataType.Xlabel;
            }
            else {
                this.dataTypes[1] = PlotDataType.Y;
            }

            if(tableSectionsValue != null) {
                this.dataTypes[2] = PlotDataType.Color;
            }

            // Locking this array also locks the sections, so section bounds stay stable while
            // indices are built.
            this.AddLockee(tableSectionsValue, false);			
        }
        #endregion

        #region Other Methods
        /// <summary>
        /// Linear interpolation between two points at x; endX == startX gives a division by zero,
        /// so the result is infinite or NaN.
        /// </summary>
        private static double calculateIntersectionY(double startX, double endX, double startY, double endY, double x) {
            // Example: (0,0) to (2,4) at x=1 gives m=2 and a result of 2.
            double m = (endY - startY)/(endX - startX);
            return startY + m*(x - startX);
        }

        /// <summary>
        /// Maps a valid index through indices; extra intersection points have no table row, so -1
        /// is returned for them.
        /// </summary>
        public override int getRealIndex(int validIndex) {
            int realIndex = base.getRealIndex(validIndex);
            realIndex = indices[realIndex];

            if(realIndex < 0) {
                realIndex = -1;
            }

            return realIndex;
        }
		
        public Color BaselineColor {
            get {
                return baselineColor;
            }
            set {
                baselineColor = value;
            }
        }

        public Color MainColor {
            get {
                return mainColor; 
            }
            set {
                mainColor = value;
            }
        }

        public Color IgnoredBaselineColor {
            get {
                return ignoredBaselineColor;
            }
            set {
                ignoredBaselineColor = value;
            }
        }

        public Color IgnoredMainColor {
            get {
                return ignoredMainColor;
            }
            set {
                ignoredMainColor = value;
            }
        }

        /// <summary>
        /// Colours and indices are rebuilt while the table is locked, so the column counts cannot
        /// change during the pass.
        /// </summary>
        protected override void doLock() {
            base.doLock();

            if(hasIgnored) {
                try {
                    // A failure reading the column leaves ignoreColumn null, and points then take
                    // the normal section colour.
                    ignoreColumn = table.getBooleanColumn("ignored");
                }
                catch(DataSetException) {
                }
            }

            updateColorsAndIndices();
        }

        protected override void doUnlock() {
            ignoreColumn = null;

            base.doUnlock ();
        }

        protected override void OnActiveChanged(EventArgs e) {
            base.OnActiveChanged(e);

            if(this.Active) {
                tableSectionsValue.subscribe(this);
            }
            else {
                // Unsubscribe from the sections; the SubscriptionList can handle repeated Unsubscribes
                tableSectionsValue.unSubscribe(this);

                // Make sure to let the contents of the data arrays be garbage collected
                indices = null;
                colors = null;
                extraXData = null;
                extraYData = null;
                // Resetting to 0 makes the next lock reallocate the arrays that were just
                // released.
                nDataLastUpdate = 0;
            }
        }

        #region Methods from GaltaVan.Prefuse.Data.DataArray
        /// <summary>
        ///  Returns one point from this data array.
        /// </summary>
        /// <param name="pos">the position of the point that should be returned.</param>
        /// <param name="plotData">This should be a PlotDataPoint initialized 
        /// by a call to initPlotData.</param>
        /// <returns>true if the line from the previous data entry (i.e. from pos - 1) should
        /// be connected, false otherwise.</returns>
        public override bool getDataAt(int pos, PlotData plotData) {
            // A negative index is an extra point; -1 refers to extraXData[0].
            int index = indices[pos];

            bool shouldConnectLine;
            // Whether to connect is read from the previous row's connect flag, so a row connects
            // back to the row before it.
            if(index > 0) {
                shouldConnectLine = dataConnectColumn[index - 1];
            }
            else if(index < 0) {
                // Intersection points always connect to their neighbours so the segment stays
                // continuous across the boundary.
                shouldConnectLine = true;
            }
            else {
                shouldConnectLine = false;
            }
            
            double xvalue;
            double yvalue;

            if(index >= 0) {
                xvalue = xColumn[index];
                yvalue = yColumn[index];
            }
            else {
                xvalue = extraXData[-index-1];
                yvalue = extraYData[-index-1];
            }

            double offsetX = (m_subtractTimeOriginX == true) ? xvalue - m_timeOriginX : xvalue;
            double xValue = offsetX;
            plotData.entries[0].val = xValue;

            if(m_subtractTimeOriginY) {
                yvalue -= m_timeOriginY;
            }
            if(subtractFunctionY != null) {
                GaltaVan.Util.StdMath.Function.SimpleFunction.Interval interval = subtractFunctionY.getIntervalAt(offsetX);

                if(interval != null) {
                    yvalue -= interval.evaluate(offsetX);
                }
                else {
                    // Outside the subtracted function's domain the point is hidden and the line is
                    // broken.
                    yvalue = double.NaN;
                    shouldConnectLine = false;
                }
            }
            
            plotData.entries[1].val = yvalue;
            plotData.entries[2].color = colors[pos];

            return shouldConnectLine;
        }

        /// <summary>
        /// Get the size (number of points) of this data array.
        /// </summary>
        /// <returns>the number of points in this data array.</returns>
        public override int getNumData() {
            return nIndices;
        }
        #endregion

        private Color getSectionColor(TableSection section) {
            switch(section.getType()) {
                case SectionType.BASELINE: return baselineColor;
                case SectionType.MAIN: return mainColor;
                // Sections that are neither Baseline nor Main are drawn transparent.
                default: return Color.Transparent;
            }
        }
        
        private Color getSectionIgnoreColor(TableSection section) {
            switch(section.getType()) {
                case SectionType.BASELINE: return ignoredBaselineColor;
                case SectionType.MAIN: return ignoredMainColor;
                default: return Color.Transparent;
            }
        }

        private void updateColorsAndIndices() {
            // Only numeric Y data is sectionized; with an empty table nothing is built and
            // nDataLastUpdate stays unchanged.
            if(dataTypes[1] == PlotDataType.Y) {
                /// If wasn't up to date then must update
                int nSections = tableSectionsValue.getNumSections();
                int nData = xColumn.Count;
            
                if(nData == 0) {
                    nIndices = 0;
                    return;
                }
            
                if(nDataLastUpdate == 0) {
                    // Each section can add at most three extra points, so the capacity is rows
                    // plus 3*nSections.
                    indices = new int[nData + 3*nSections];
                    colors = new Color[nData + 3*nSections];
                    extraXData = new double[3*nSections];
                    extraYData = new double[3*nSections];

                    nIndices = 0;
                    nExtraData = 0;
                }
                else {
                    // On an incremental update the arrays are grown to twice the row count so
                    // later appends need fewer reallocations; existing entries are kept.
                    if(indices.Length < nData + 3*nSections) {
                        indices = MemUtilities.realloc(indices, 2*nData + 3*nSections);
                        Color[] ca = new Color[2*nData + 3*nSections];
                        colors.CopyTo(ca, 0);
                        colors = ca;
                    }
                    if(extraXData.Length < 3*nSections) {
                        extraXData = MemUtilities.realloc(extraXData, nSections*3);
                        extraYData = MemUtilities.realloc(extraYData, nSections*3);
                    }
                }

                int start = nDataLastUpdate;
                bool startConnect = false;
                double lastX = 0;
                double lastY = 0;

                // Continues from the last processed row, so the intersection with a boundary can
                // be computed against the previous point.
                if(start > 0) {
                    lastX = xColumn[start-1];
                    lastY = yColumn[start-1];
                    startConnect = dataConnectColumn[start-1];
                }
                else {
                    lastX = xColumn[start];
                }

                int i;
                double start2 = 0;
                double end2 = 0;
                
                // Skips sections that end before the first row to process; if all are skipped, i
                // equals nSections and no section is active.
                for(i = 0; i < nSections; ++i) {
                    end2 = tableSectionsValue.getSectionEnd(table, i);
                    if(end2 >= lastX) {
                        break;	
                    }
                }

                // If there is only data outside of the sections there can be unfinished sections which i
                // should finish.
                TableSection section = null;
                Color color = Color.Transparent;
                Color ignoredColor = Color.Transparent;

                if(i >= 0 && i < nSections) {
                    section = tableSectionsValue.Get(i);
                    color = getSectionColor(section);
                    ignoredColor = getSectionIgnoreColor(section);

                    start2 = tableSectionsValue.getSectionStart(table, i);
                }

                for(int j = start; j < nData; ++j) {
                    double x = xColumn[j];
                    double y = yColumn[j];
                    bool connected = dataConnectColumn[j];

                    if(section != null) {
                        // A row exactly on the section start counts as inside only when it is
                        // connected.
                        if(x > start2 || (x == start2 && connected == true)) {
                            double y1;
                            double nextStart;
                            double nextEnd;
                            // Should not connect to line (last was our new start). Start by adding an intersection with the start of the section
                            if(startConnect && lastX < start2) {
                                y1 = calculateIntersectionY(lastX, x, lastY, y, start2);
                                extraXData[nExtraData] = start2;
                                extraYData[nExtraData++] = y1;

                                indices[nIndices] = -nExtraData;
                                if(ignoreColumn != null && ignoreColumn[j] == true) {
                                    colors[nIndices] = ignoredColor;
                                }
                                else {
                                    colors[nIndices] = color;
                                }
                                nIndices++;
                            }

                            // The row lies beyond the current section's end, so the loop steps
                            // through every section the segment passes, adding exit and entry
                            // intersections.
                            if(x > end2 || (x == end2 && !connected)) {
                                do {
                                    // Than add an intersection to the end of (the next section)*.
                                    if(startConnect) {
                                        y1 = calculateIntersectionY(lastX, x, lastY, y, end2);
                                        extraXData[nExtraData] = end2;
                                        extraYData[nExtraData++] = y1;	

                                        indices[nIndices] = -nExtraData;
                                        colors[nIndices] = Color.Transparent;
                                        nIndices++;
                                    }

                                    // Switch to next sections if we didn't end at a section end. 
                                    ++i;
                                    if(i < nSections) {
                                        nextStart = tableSectionsValue.getSectionStart(table, i);
                                        nextEnd = tableSectionsValue.getSectionEnd(table, i);

                                        section = tableSectionsValue.Get(i);
                                        color = getSectionColor(section);
                                        ignoredColor = getSectionIgnoreColor(section);

                                        if(startConnect && x > nextStart) {
                                            // Should not connect to line. Add an intersection point with the new section
                                            if(end2 < nextStart) {
                                                y1 = calculateIntersectionY(lastX, x, lastY, y, nextStart);
                                                extraXData[nExtraData] = nextStart;
                                                extraYData[nExtraData++] = y1;

                                                indices[nIndices] = -nExtraData;
                                                ++nIndices;
                                            }
                                            if(ignoreColumn != null && ignoreColumn[j] == true) {
                                                colors[nIndices - 1] = ignoredColor;
                                            }
                                            else {
                                                colors[nIndices - 1] = color;
                                            }
                                        }
                                        
                                        start2 = nextStart;
                                        end2 = nextEnd;											
                                    }
                                    else {
                                        section = null;
                                    }
                                } while(section != null && end2 <= x);
                            }

                        
                            // Rows are always appended, even outside sections, so every table row
                            // keeps a position; rows outside sections are drawn transparent.
                            if(section != null) {
                                if(x > start2 || (x == start2 && connected == true)) {
                                    indices[nIndices] = j;

                                    if(ignoreColumn != null && ignoreColumn[j] == true) {
                                        colors[nIndices] = ignoredColor;
                                    }
                                    else {
                                        colors[nIndices] = color;
                                    }
                                }
                                // Ignored data (not connected)???? Should not connect to line. Ignore it in the indices array and add transparent color for it  
                                else {
                                    colors[nIndices] = Color.Transparent;

                                    indices[nIndices] = j;
                                }
                            }
                            // Data before start of first section or after end of last section. Add it but with transparent color
                            else {
                                colors[nIndices] = Color.Transparent;
                                indices[nIndices] = j;
                            }
                        }
                        // Data before start of first section. Add it but with transparent color
                        else {
                            colors[nIndices] = Color.Transparent;
                            indices[nIndices] = j;
                        }
                    }
                    // Data after end of last section. Add it but with transparent color
                    else {
                        colors[nIndices] = Color.Transparent;
                        indices[nIndices] = j;
                    }
                    nIndices++;

                    startConnect = dataConnectColumn[j];
                    lastX = x;
                    lastY = y;
                }

                // Records progress so the next update appends only new rows unless a change resets
                // this to 0.
                nDataLastUpdate = nData;
            }
        }

        public TableSectionsValue getTableSectionsValue() {
            return tableSectionsValue;
        }

        /// <summary>
        /// When references are held, the reset happens under the lock so it cannot overlap a
        /// rebuild in doLock.
        /// </summary>
        public void FlushCache() {
            if(nReferences > 0) {
                this.Lock();
                nDataLastUpdate = 0;
                this.Unlock();
            }
            else {
                nDataLastUpdate = 0;
            }
            this.DataChanged();
        }

        #region Methods from GaltaVan.Prefuse.Util.ValueSubscriber"
        
        /// <summary>
        /// Any change the base class counts as a data change forces a full rebuild, because rows
        /// may have been edited rather than appended.
        /// </summary>
        public override void valueChangedWriteLocked(Value value, ValueChange valueChange, AbsTime absTime) {
            int previousDataChanges = getDataChanges();
            base.valueChangedWriteLocked(value, valueChange, absTime);

            if(getDataChanges() != previousDataChanges) {
                nDataLastUpdate = 0;
            }
        }

        public override void valueChanged(Value value, ValueChange valueChange, AbsTime absTime) {
            int previousDataChanges = getDataChanges();
            base.valueChanged(value, valueChange, absTime);

            if(getDataChanges() != previousDataChanges) {
                nDataLastUpdate = 0;
            }
        }
        #endregion
        #endregion
    }
}
