/*
 * Keeps plot descriptions as a "plots" DataSet inside a value's info DataSet, with one named
 * sub-DataSet per plot. addLineScatter writes an entry, RemovePlot deletes one, and CopyPlotInfos
 * replaces the destination's whole "plots" set with a clone of the source's. getPlotInfos reads
 * the entries back as PlotInfo objects through extractPlotInfo, taking read locks on the value,
 * then the info, then the plots set. When no "plots" set exists and the caller asks for it,
 * getPlotInfos builds plots for a TableValue from its visible columns instead. Each reader result
 * should end with one plot flagged as default, and getDefaultPlotInfo picks that one.
 */
using System;
using GaltaVan.DataSets;
using GaltaVan.Util;
using System.Collections;
using System.Collections.Generic;
using GaltaVan.UI.Plots;
using GaltaVan.LabAssistant.Core;

namespace GaltaVan.LabAssistant.DataSets
{
    public class PredefinedValuePlot
    {
        public static void RemovePlot(Value dest, string plotName)
        {
            // This code would be shorter if it used Get, but it would make a copy.
            DataSet info = dest.getInfo();

            if (info != null)
            {
                AcquiredLock lck = info.Lock(LockType.WRITE);
                try
                {
                    if (info.exists("plots"))
                    {
                        DataSet plots = info.getDataSet("plots");
                        if (plots.exists(plotName))
                        {
                            plots.removeValue(plotName);
                        }
                    }
                }
                finally
                {
                    // Releasing the lock in finally keeps the info DataSet from staying
                    // write-locked if a removal throws.
                    if (lck != null)
                        lck.Dispose();
                }
            }
        }


        public static void addLineScatter(Value dest, string plotName, string localizedPlotName, string xColumnName, string yColumnName, bool isDefaultPlot)
        {
            // Passes a null group, so no "group" key is written.
            addLineScatter(dest, plotName, localizedPlotName, xColumnName, yColumnName, isDefaultPlot, null);
        }

        public static void addLineScatter(Value dest, string plotName, string localizedPlotName, string xColumnName, string yColumnName, bool isDefaultPlot, string group)
        {
            // createInfo is used here because the info DataSet must exist before a plot can be
            // added.
            DataSet info = dest.createInfo();

            AcquiredLock lck = info.Lock(LockType.WRITE);
            try
            {
                DataSet plots;
                if (info.exists("plots"))
                {
                    plots = info.getDataSet("plots");
                }
                else
                {
                    plots = info.addDataSet(null, "plots");
                }
                // An existing plot with the same name is replaced as a whole, so none of its old
                // keys carry over.
                if (plots.exists(plotName))
                {
                    plots.removeValue(plotName);
                }

                // No "plotType" key is written, so extractPlotInfo later reads this entry with
                // plotType left at 0.
                DataSet plot = plots.addDataSet(null, plotName, localizedPlotName);
                plot.setString("x", xColumnName);
                plot.setString("y", yColumnName);
                plot.setBoolean("default", isDefaultPlot);
                // An empty group string is treated like null and leaves the key out.
                if (group != null && group.Length > 0)
                {
                    plot.setString("group", group);
                }

                // When the new plot is the default, every other plot's default flag is cleared, so
                // only one stored default remains; ReferenceEquals skips the plot just added.
                if (isDefaultPlot) {
                    KeyEnumerator ke = plots.enumerateKeys();
                    while (ke.hasMoreKeys()) {
                        String key = ke.nextKey();
                        DataSet plt = plots.getDataSet(key);
                        if (!Object.ReferenceEquals(plt, plot)) { // Not the newly created plot
                                                                  // If the plot is marked as a default plot, unmark it
                            if (plt.exists("default") && plt.getRawBoolean("default")) {
                                plt.setBoolean("default", false);
                            }
                        }
                    }
                }
            }
            catch (DataSetException e)
            {
                // DataSet errors are reported through Unexpected.exception rather than thrown, and
                // the lock is still released in finally.
                Unexpected.exception(e);
            }
            finally
            {
                lck.Unlock();
            }
        }

        public static void AddEventVec(Value dest, string plotName, string localizedPlotName, string xColumnName, string yColumnName, bool isDefaultPlot, string group)
        {
        }

        public static void CopyPlotInfos(Value dest, Value src)
        {
            // The source is read-locked before the destination is write-locked, and the locks are
            // released in the reverse order.
            AcquiredLock srcLck = src.Lock(LockType.READ);
            try
            {
                AcquiredLock lck = dest.Lock(LockType.WRITE);
                try
                {
                    // Search for a plots DataSet and get it.
                    DataSet plots = null;
                    DataSet srcInfo = src.getInfo();
                    if (srcInfo != null && srcInfo.exists("plots"))
                    {
                        plots = srcInfo.getDataSet("plots");
                    }

                    if (plots != null)
                    {
                        // We found the plots DataSet
                        DataSet info = dest.createInfo();
                        // The plots set is cloned so the destination gets its own copy rather than
                        // sharing the source's DataSet.
                        info.replaceValue((Value)plots.Clone(), "plots");
                    }
                    else
                    {
                        // We found no plots DataSet, remove the 'plots' DataSet if present
                        DataSet info = dest.getInfo();
                        // When the source has no plots, the destination's plots are removed, so
                        // afterwards the destination matches the source in both cases.
                        if (info != null && info.exists("plots"))
                        {
                            info.removeValue("plots");
                        }
                    }
                }
                finally
                {
                    if (lck != null)
                        lck.Dispose();
                }
            }
            finally
            {
                if (srcLck != null)
                    srcLck.Dispose();
            }
        }


        /// <summary>
        /// Turns one stored plot entry into a PlotInfo, filling in defaults for optional keys; an
        /// unknown plot type returns null, and getPlotInfos skips it.
        /// </summary>
        private static PlotInfo extractPlotInfo(string plotName, string localizedPlotName, DataSet plotInfoData)
        {
            PlotType plotType = 0;
            if (plotInfoData.exists("plotType"))
            {
                // When the key is missing, plotType stays 0, and the switch below decides which
                // case that falls into.
                plotType = (PlotType)plotInfoData.getRawInteger("plotType");
            }

            bool isDefault = false;
            if (plotInfoData.exists("default") && plotInfoData.getRawBoolean("default"))
            {
                isDefault = true;
            }

            string group = null;
            // A "group" entry that is not a StringValue leaves group null, as a missing one does.
            StringValue groupStr = plotInfoData.getValueWeak("group") as StringValue;
            if (groupStr != null) {
                group = groupStr.Get();
            }

            switch (plotType)
            {
                case PlotType.LineScatter:
                    string xColumnX = null;
                    bool showLine = true, showSymbol = false;
                    if (plotInfoData.exists("x")) {
                        xColumnX = plotInfoData.getString("x");
                    }
                    // "y" is read without an existence check, unlike the other keys in this case.
                    string yColumnX = plotInfoData.getString("y");
                    if (plotInfoData.exists("showLine")) {
                        // When absent, these default to showing the line and hiding symbols, the
                        // same defaults as the six-argument LineScatterInfo constructor.
                        showLine = plotInfoData.getRawBoolean("showLine");
                    }
                    if (plotInfoData.exists("showSymbol")) {
                        showSymbol = plotInfoData.getRawBoolean("showSymbol");
                    }

                    return new LineScatterInfo(plotName, localizedPlotName, xColumnX, yColumnX, showLine, showSymbol, isDefault, group);

                case PlotType.EventVec:
                    string xColumnE = null, yColumnE = null;
                    // Event plots test with isDefined instead of exists, and either column may
                    // stay null.
                    if (plotInfoData.isDefined("x")) {
                        xColumnE = plotInfoData.getString("x");
                    }
                    if (plotInfoData.isDefined("y")) {
                        yColumnE = plotInfoData.getString("y");
                    }

                    return new EventPlotInfo(plotName, localizedPlotName, xColumnE, yColumnE, isDefault, group);

                default:
                    return null;
            }
        }

        /// <summary>
        /// Builds plots for a table with no stored plots: it chooses one X column, then makes one
        /// plot per other visible column; DataSet errors are reported and yield the plots built so
        /// far.
        /// </summary>
        private static PlotInfo[] createTablePlotInfos(TableValue table)
        {
            List<PlotInfo> plotInfoList = new List<PlotInfo>();

            try
            {
                string xCandidate = null;
                bool multiIntCandidate = false;
                List<string> columnList = new List<string>();
                KeyEnumerator columnNames = table.enumerateKeys();
                while (columnNames.hasMoreKeys())
                {
                    string columnName = columnNames.nextKey();
                    // Only columns with a localized name are treated as visible; all the others
                    // are ignored for both X and Y.
                    if (table.getLocalizedName(columnName) != null)
                    { // It is a visible column
                        if (table.getColumnType(columnName).Type == DataType.INTEGER)
                        {
                            // Keeps the candidate only while exactly one visible integer column
                            // has been seen; a second one clears it, and with the flag still set,
                            // later integer columns leave it null.
                            if (!multiIntCandidate)
                            {
                                xCandidate = columnName;
                                multiIntCandidate = true;
                            }
                            else
                            {
                                //We have more than one integer as candidate, don't accept any
                                xCandidate = null;
                            }
                        }
                        columnList.Add(columnName);
                    }
                }

                string xColumn = null;
                bool xColumnFound = false;
                string xLocalizedName = null;
                if (xCandidate != null)
                {
                    xLocalizedName = table.getLocalizedName(xCandidate);
                    xColumn = xCandidate;
                    xColumnFound = true;
                }
                else if (columnList.Count > 0)
                {
                    // A table with a single visible column gets X = null with the label "Index",
                    // so that column is plotted alone.
                    if (columnList.Count == 1)
                    {
                        xColumn = null;
                        xColumnFound = true;
                        xLocalizedName = "Index";
                    }
                    else
                    {
                        // We don't have a multiInt column, use the first column
                        string column0 = columnList[0];
                        // With no multiInt X and several columns, the first column is X only if it
                        // is float (a time column counts, as in every history); otherwise no plots
                        // are made.
                        if (table.getColumnType(column0).Type == DataType.FLOAT || table.getColumnType(column0).Type == DataType.TIME)
                        { // if it is a float
                            // When the first visible column is neither float nor time, no X is
                            // found and the method returns an empty array.
                            xColumn = column0;
                            xColumnFound = true;
                            xLocalizedName = table.getLocalizedName(column0);
                        }
                    }
                }

                if (xColumnFound)
                {
                    int count = 0;
                    for (int i = 0; i < columnList.Count; i++)
                    {// For all columns
                        string yColumn = columnList[i];
                        string yLocalizedName = table.getLocalizedName(yColumn);
                        // Formats the plot title from a resource string, with the Y name as
                        // argument 0 and the X name as argument 1; it is computed for the X column
                        // too, where it goes unused.
                        string localizedPlotName = string.Format(LabAssistantResources.GetDefaultString("pvp_tablePlotDefaultName"), yLocalizedName, xLocalizedName);
                        // The X column itself gets no plot; with X null, every column gets one.
                        if (!yColumn.Equals(xColumn))
                        { // If Y is not the same as X
                            PlotInfo pi;
                            // Only FLOAT Y columns become line-scatter plots; every other type,
                            // TIME and INTEGER included, becomes an event plot.
                            if (table.getColumnType(yColumn).Type == DataType.FLOAT)
                            {
                                // The first plot made is the default. Example: visible columns t
                                // (TIME), a (FLOAT), b (INTEGER) give X = b, t becomes a default
                                // event plot, a becomes a non-default line-scatter plot, and b is
                                // skipped.
                                pi = new LineScatterInfo(null, localizedPlotName, xColumn, yColumn, (count == 0), null);
                            }
                            else
                            {
                                pi = new EventPlotInfo(null, localizedPlotName, xColumn, yColumn, (count == 0), null);
                            }
                            plotInfoList.Add(pi);
                            count++;
                        }
                    }
                }
            }
            catch (DataSetException e)
            {
                Unexpected.exception(e);
            }

            return plotInfoList.ToArray();
        }


        /// <summary>
        /// Returns the stored plots, or generated ones for a table when none are stored and
        /// createIfMissing is true; an empty array means none.
        /// </summary>
        public static PlotInfo[] getPlotInfos(Value value, bool createIfMissing)
        {
            AcquiredLock lck = value.lockNonRecursive(LockType.READ);
            try
            {
                ArrayList plotInfoList = new ArrayList();
                bool foundDefaultPlot = false;
                bool foundPredefined = false;

                try
                {
                    DataSet info = value.getInfo();
                    if (info != null)
                    {
                        AcquiredLock iLck = info.lockNonRecursive(LockType.READ);
                        try
                        {
                            if (info.exists("plots"))
                            {
                                // Set whenever the "plots" key exists, even if it is empty or
                                // holds only unknown types, so generation is skipped in that case.
                                foundPredefined = true;
                                DataSet plotInfos = info.getDataSet("plots");
                                AcquiredLock plLck = plotInfos.Lock(LockType.READ);
                                try
                                {
                                    KeyEnumerator plotNames = plotInfos.enumerateKeys();
                                    try
                                    {
                                        while (plotNames.hasMoreKeys())
                                        {
                                            string plotName = plotNames.nextKey();
                                            DataSet plotData = plotInfos.getDataSet(plotName);
                                            PlotInfo plotInfo = extractPlotInfo(plotName, plotInfos.getLocalizedName(plotName), plotData);
                                            if (plotInfo == null)
                                                continue;
                                            plotInfoList.Add(plotInfo);
                                            if (plotInfo.isDefault)
                                            {
                                                foundDefaultPlot = true;
                                            }
                                        }
                                    }
                                    finally
                                    {
                                        // The key enumerator is disposed before the plots lock is
                                        // released.
                                        plotNames.Dispose();
                                    }
                                }
                                finally
                                {
                                    plLck.Unlock();
                                }
                            }
                        }
                        finally
                        {
                            iLck.Unlock();
                        }
                    }


                    if (!foundPredefined)
                    {
                        // check if we want to generate plot info on the fly
                        if (createIfMissing)
                        {
                            TableValue table = value as TableValue;
                            if (table != null)
                            {
                                // Returns straight from inside the outer try, so the finally below
                                // still unlocks the value; the default flag was already set by
                                // createTablePlotInfos.
                                return createTablePlotInfos(table);
                            }
                        }
                    }
                }
                catch (DataSetException e)
                {
                    Unexpected.exception(e);
                }

                PlotInfo[] ret = new PlotInfo[plotInfoList.Count];
                plotInfoList.CopyTo(ret);
                // If no stored plot is marked default, the first one is made default on the
                // returned object, not in the DataSet.
                if (!foundDefaultPlot && ret.Length > 0)
                {
                    ret[0].isDefault = true;
                }
                return ret;
            }
            finally
            {
                lck.Unlock();
            }
        }

        /// <summary>
        /// Returns the first plot flagged as default, or null when getPlotInfos returns an empty
        /// array.
        /// </summary>
        public static PlotInfo getDefaultPlotInfo(Value value, bool createIfMissing)
        {
            PlotInfo[] plots = getPlotInfos(value, createIfMissing);

            for (int i = 0; i < plots.Length; i++)
            {
                if (plots[i].isDefault)
                {
                    return plots[i];
                }
            }
            return null;
        }

        /// <summary>
        /// Plain holder of plot properties whose fields stay public and mutable; getPlotInfos
        /// changes isDefault after construction.
        /// </summary>
        public abstract class PlotInfo
        {
            public string plotName;
            public string localizedPlotName;
            public PlotType plotType;
            public string group;
            public bool isDefault;

            /// <summary>
            /// Sets only the type; names, group and default are left at their zero values for the
            /// caller to fill in.
            /// </summary>
            protected PlotInfo(PlotType plotType)
            {
                this.plotType = plotType;
            }

            protected PlotInfo(string plotName, string localizedPlotName, PlotType plotType, bool isDefault, string group)
            {
                this.plotName = plotName;
                this.localizedPlotName = localizedPlotName;
                this.plotType = plotType;
                this.isDefault = isDefault;
                this.group = group;
            }
        }

        public abstract class XYPlotInfo : PlotInfo
        {
            public string xColumn;
            public string yColumn;

            protected XYPlotInfo(PlotType plotType)
                : base(plotType)
            {
            }

            protected XYPlotInfo(string plotName, string localizedPlotName, string xColumn, string yColumn, PlotType plotType, bool isDefault, string group)
                : base(plotName, localizedPlotName, plotType, isDefault, group)
            {
                this.xColumn = xColumn;
                this.yColumn = yColumn;
            }
        }

        public class LineScatterInfo : XYPlotInfo
        {
            public bool showLine;
            public bool showSymbol;

            /// <summary>
            /// Parameterless form for callers that fill in the public fields themselves; showLine
            /// and showSymbol start false here, unlike in the six-argument form.
            /// </summary>
            public LineScatterInfo()
                : base(PlotType.LineScatter)
            {
            }

            public LineScatterInfo(string plotName, string localizedPlotName, string xColumn, string yColumn, bool showLine, bool showSymbol, bool isDefault, string group)
                : base(plotName, localizedPlotName, xColumn, yColumn, PlotType.LineScatter, isDefault, group)
            {
                this.xColumn = xColumn;
                this.yColumn = yColumn;
                this.showLine = showLine;
                this.showSymbol = showSymbol;
            }

            /// <summary>
            /// Defaults to a visible line without symbols, the same defaults extractPlotInfo uses
            /// when the keys are missing.
            /// </summary>
            public LineScatterInfo(string plotName, string localizedPlotName, string xColumn, string yColumn, bool isDefault, string group)
                : this(plotName, localizedPlotName, xColumn, yColumn, true, false, isDefault, group)
            {
            }
        }

        public class EventPlotInfo : XYPlotInfo
        {
            public EventPlotInfo()
                : base(PlotType.EventVec)
            {
            }

            public EventPlotInfo(string plotName, string localizedPlotName, string xColumn, string yColumn, bool isDefault, string group)
                : base(plotName, localizedPlotName, xColumn, yColumn, PlotType.EventVec, isDefault, group)
            {
            }
        }
    }
}
