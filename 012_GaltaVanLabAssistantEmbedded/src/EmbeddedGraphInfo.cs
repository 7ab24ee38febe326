using System;
using System.Collections;
using GaltaVan.UI.Plots;
using GaltaVan.LabAssistant.UI.Plots;

namespace GaltaVan.LabAssistant.Embedded {

    /// <summary> Describes a single graph on a form. </summary>
    public sealed class EmbeddedGraphInfo
    {
        // static variable used to automatically generate
        // unique names, in the absence of a specified name
        // being create
        static int nextId = 1;

        private string name;

        /// <summary> Creates a EmbeddedGraphInfo with a specific name</summary>
        /// <remarks> This will construct a EmbeddedGraphInfo with the specified name, or
        /// if the name is null it will choose "Graph+i", where i is the next
        /// unused number of that format.</remarks>
        public EmbeddedGraphInfo (string name)
        {
            // A null name takes the next number from the shared counter, so the first two unnamed
            // graphs are "Graph1" and "Graph2"; a given name never consumes a number, even if it
            // has that form.
            if (name != null)
                this.name = name;
            else
                this.name = "Graph" + nextId++;
        }

        /// <summary> Creates a EmbeddedGraphInfo with an automatically generated name. </summary>
        public EmbeddedGraphInfo() : this(null) { }

        /// <summary> Gets or sets the name of the graph. </summary>
        public string Name {
            get { return name ; }
            set {
                // Assigning an equal name raises no event, so handlers see only real changes; a
                // null name is allowed and compares equal to another null.
                if (!String.Equals (name, value)) {
                    name = value ;
                    if (NameChanged != null)
                        NameChanged (this, EventArgs.Empty) ;
                }
            }
        }

        /// <summary> Occurs when the graph name has been changed. </summary>
        public event EventHandler NameChanged ;

        // collection of PlotEntry objects that describe 
        // the plots in this graph. 
        private ArrayList entries = new ArrayList() ;

        /// <summary> Gets an array of pre-defined plot entries. </summary>
        public TablePlotter.PlotEntry[] Entries {
            get {
                // Returns a fresh array each call, so callers cannot add or remove entries behind
                // the events; the entries themselves are shared.
                TablePlotter.PlotEntry[] entries = new TablePlotter.PlotEntry[this.entries.Count] ;
                this.entries.CopyTo (entries) ;
                return entries ;
            }
        }

        /// <summary> Occurs when a new pre-defined plot entry has been added. </summary>
        public event PlotEntryEventHandler EntryAdded ;

        /// <summary> Occurs when a pre-defined plot entry has been removed. </summary>
        public event PlotEntryEventHandler EntryRemoved ;

        /// <summary> Returns true if the plot part is convertable to a plot entry. </summary>
        /// <param name="plotPart"> The plot to test.</param>
        public static bool CouldAddPlot (PlotPart plotPart) {
            return TablePlotter.CouldCreatePlotEntry (plotPart) ;
        }

        /// <summary> Adds a pre-defined plot and returns the generated plot entry. </summary>
        /// <param name="plotPart"> The plot to add as a pre-defined plot.</param>
        /// <returns>
        /// <para> The generated plot entry. Or null of the plot part could not be converted.</para>
        /// </returns>
        /// <remarks> If the plot part is a supported type the plot will be converted into a 
        /// plot entry, added to the EmbeddedGraphInfo and returned. 
        /// You should call <see cref="CouldAddPlot" /> in advance to check if the plot part
        /// is convertable.
        /// </remarks>
        public TablePlotter.PlotEntry AddPlot (PlotPart plotPart) {
            // A part that cannot be converted yields null, which is returned with nothing added
            // and no event raised.
            TablePlotter.PlotEntry plot = TablePlotter.CreatePlotEntry (null, plotPart, false);
            if (plot != null) {
                entries.Add (plot) ;
                if (EntryAdded != null)
                    EntryAdded (this, new PlotEntryEventArgs (plot)) ;
            }
            return plot;
        }

        /// <summary> Removes a pre-determined plot entry. </summary>
        public void RemovePlot (TablePlotter.PlotEntry plotEntry) {
            // Removing an entry that is not held is ignored without an event, so EntryRemoved
            // fires only for real removals.
            if (entries.Contains (plotEntry)) {
                entries.Remove (plotEntry) ;
                if (EntryRemoved != null)
                    EntryRemoved (this, new PlotEntryEventArgs (plotEntry)) ;
            }
        }
    }

    /// <summary> Passed to PlotEntryEventHandler delegates. </summary>
    public class PlotEntryEventArgs
    {
        private TablePlotter.PlotEntry plotEntry ;

        /// <summary> Create a PlotEntryEventArg. </summary>
        /// <param name="plotEntry"> The plot entry.</param>
        public PlotEntryEventArgs (TablePlotter.PlotEntry plotEntry) {
            this.plotEntry = plotEntry ;
        }

        /// <summary> The plot entry. </summary>
        public TablePlotter.PlotEntry PlotEntry {
            get { return plotEntry ; }
        }
    }
}
