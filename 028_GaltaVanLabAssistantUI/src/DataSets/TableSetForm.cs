/*
 * Lists the plottable tables and event vectors of one DataSet in a TablePlotter and keeps that
 * list current while the form is visible. setValue must run first: it stores the rooted value and
 * data set, builds the plotter and fills it once through updateEntries. OnShow refreshes again,
 * subscribes the nested Subscriber so that later changes to the data set call updateEntries, and
 * starts the plotter. OnHide unsubscribes and stops it. The showing flag pairs these two calls, so
 * that repeated shows or hides do not subscribe or stop twice.
 */
using System;
using System.Windows.Forms;
using System.Collections;

using GaltaVan.UI;
using GaltaVan.Core;
using GaltaVan.GUICore;
using GaltaVan.Util;
using GaltaVan.Util.Event;
using GaltaVan.Util.StdMath.Function;
using GaltaVan.DataSets;
using GaltaVan.UI.Plots;

using GaltaVan.LabAssistant.Core;
using GaltaVan.LabAssistant.DataSets;
using GaltaVan.LabAssistant.UI.Plots;

namespace GaltaVan.LabAssistant.UI.DataSets {
    public class TableSetForm : Form, IDisplayStateListener, IDataSetProvider {
        private TablePlotter plotter;
        private RootedValue rootedValue;
        private DataSet dataSet;
        private Subscriber subscriber;
        private bool showing;

        public TableSetForm() : base() {
            this.subscriber = new Subscriber(this);
        }

        /// <summary>
        /// Because &amp;&amp; binds tighter than ||, the keys "timeMarkers" and "comments" plot
        /// even when the heritage is null. Other vectors plot only if their heritage is an
        /// EventVector.
        /// </summary>
        private static bool wouldPlot (VectorValue table, string key) {
            Heritage h = table.getHeritage ();
            if (h != null && h.isInstanceOf("EventVector") || key == "timeMarkers" || key == "comments") {
                return true;
            }

            return false;
        }

        private void updateEntries () {
            // The plotter is suspended while the list is rebuilt, so the new entries are applied
            // in one step by SetEntries and resume.
            plotter.suspend ();
            ArrayList tableList = new ArrayList ();

            // The read lock stays held through the whole key walk, so that keys and values are
            // read from one consistent state. The finally block releases it even if enumeration
            // throws.
            AcquiredLock l = dataSet.Lock (LockType.READ);
            try {
                try {
                    KeyEnumerator iter = dataSet.enumerateKeys ();

                    while (iter.hasMoreKeys()) {
                        String key = iter.nextKey();
                        Value dataValue = dataSet.getValue(key);

                        if (dataValue is TableValue) {
                            TableValue table = (TableValue)dataValue;
                            String tableLocalizedName = dataSet.getLocalizedName(key);

                            PredefinedValuePlot.PlotInfo[] plots = PredefinedValuePlot.getPlotInfos(table, true);

                            // A table is added only when it has at least one predefined plot and a
                            // localized name. Otherwise it is skipped silently.
                            if (plots.Length > 0) {
                                if (tableLocalizedName != null) {
                                    // The child path is the parent path plus "." plus the key. For
                                    // example, path "run" and key "data" give "run.data", and the
                                    // localized path is built the same way.
                                    RootedValue tableRootedValue = new RootedValue(table, this.rootedValue.RootReference,
                                        this.rootedValue.Path + "." + key, this.rootedValue.LocalizedPath + "." + tableLocalizedName);

                                    TablePlotter.TablePlotEntry[] tableEntry =
                                        TablePlotter.ExtractAllSectionizedTablePlots (tableRootedValue, tableLocalizedName,
                                            PlotterPlots.Default);
                                    tableList.AddRange (tableEntry);
                                }
                            }
                        }

                        if (dataValue is VectorValue) {
                            VectorValue table = (VectorValue) dataValue;
                            string tableLocalizedName = dataSet.getLocalizedName(key);

                            // A vector also needs a localized name; vectors without one are left
                            // out of the list.
                            if (wouldPlot(table, key) && tableLocalizedName != null) {
                                TablePlotter.EventVectorPlotEntry entry =
                                    new TablePlotter.EventVectorPlotEntry (tableLocalizedName, table);
                                tableList.Add (entry);
                            }
                        }
                    }
                }
                catch (DataSetException e) {
                    // A DataSetException is reported, not rethrown. Whatever entries were gathered
                    // before it are still passed to the plotter below.
                    Unexpected.exception(e);
                }
            }
            finally {
                l.Unlock ();
            }

            // The untyped ArrayList is turned into a PlotEntry array, so each added entry must be
            // a PlotEntry.
            plotter.SetEntries ((TablePlotter.PlotEntry[]) tableList.ToArray (typeof (TablePlotter.PlotEntry)), true);
            plotter.resume ();
        }

        public void setValue (RootedValue rootedValue) {
            this.rootedValue = rootedValue;
            this.dataSet = (DataSet)rootedValue.Value;

            PlotterState state = TablePlotter.DataSetViewerState;
            // Grouping and select/deselect-all flags are OR-ed into the viewer's default state
            // before the plotter is created with it.
            state.Flags |= PlotterStateFlags.GroupEntries;
            state.Flags |= PlotterStateFlags.IncludeSelectDeselectAll;

            this.plotter = new TablePlotter (
                this,
                PlotterElement.ToolBar | PlotterElement.WidthEdit | PlotterElement.CheckBoxes
                , TablePlotter.DataSetViewerOptions | PlotterOptions.AllowChangeShowSections,
                state);

            this.plotter.getPlotControl().ShowDataReaderIndices = true;

            // The first fill happens here, before the form is shown; OnShow fills again.
            this.updateEntries ();
        }

        public DataSet getDataSet () {
            return dataSet;
        }

        #region IDisplayStateListener Members

        void IDisplayStateListener.OnShow() {
            if (!showing) {
                showing = true;
                // The read lock spans both the refresh and the subscribe call, so no write can
                // fall between them and go unseen.
                using (dataSet.Lock (LockType.READ)) {
                    updateEntries ();
                    // Change events are wrapped in a MainThreadListener, so updateEntries runs on
                    // the UI thread.
                    dataSet.subscribe (new MainThreadListener (subscriber));
                }
                plotter.Start ();
            }
        }

        void IDisplayStateListener.OnHide() {
            if (showing) {
                dataSet.unSubscribe (subscriber);
                plotter.Stop ();
                showing = false;
            }
        }

        #endregion

        protected override void Dispose(bool disposing) {
            base.Dispose(disposing);
        }

        /// <summary>
        /// Reacts only to valueChanged for the form's own data set. The initial-value and
        /// write-locked callbacks do nothing.
        /// </summary>
        private sealed class Subscriber : ValueSubscriber, IEventListener {
            private TableSetForm owner;

            internal Subscriber(TableSetForm owner) {
                this.owner = owner;
            }

            #region IValueSubscriber Members

            public void initialValue(Value value) {}
            public void valueChangedWriteLocked(Value value, ValueChange chage, AbsTime time) {}
            public void valueChanged(Value value, ValueChange change, AbsTime time) {
                if (value == owner.dataSet) {
                    owner.updateEntries ();
                }
            }

            #endregion
        }
    }
}
