/*
 * Lets the user add plot parts to an embedded graph by picking from a list of "<New>" plus every
 * graph the manager holds. Update rebuilds that list and reports whether any given part qualifies.
 * Process adds each qualifying part to the chosen graph, or to a fresh one that it then registers.
 */
using GaltaVan.LabAssistant.UI;
using GaltaVan.UI;
using GaltaVan.UI.Plots;


namespace GaltaVan.LabAssistant.Embedded {
	public class AddToGraphCommand : AddPlotCommand {
		/// <summary>
		/// List item wrapping one graph; a null graph stands for creating a new one.
		/// </summary>
		private sealed class Entry {
			internal EmbeddedGraphInfo gi;

			internal Entry(EmbeddedGraphInfo gi) {
				this.gi = gi;
			}

			public override string ToString() {
				if(gi == null)
					return "<New>";
				return gi.Name;
			}
			
		}

		public AddToGraphCommand() : base(false) {
		}

		private static bool CouldAddAnyPlotPart(PlotPart[] plotParts) {
			if(plotParts == null)
				return false;




			for(int i = 0; i<plotParts.Length; ++i) {
				if(EmbeddedGraphInfo.CouldAddPlot(plotParts[i]))
					return true;
			}

			return false;
		}
		
		public override bool Update(CommandUpdater cu, PlotPart[] plotParts) {
			// Updaters that cannot hold items are just enabled and report success.
			if(!(cu is ItemsCommandUpdater)) {
				cu.enable();
				return true;
			}
			
			ItemsCommandUpdater icu = (ItemsCommandUpdater)cu;
			

			EmbeddedGraphInfo[] embeddedGraphInfos = EmbeddedGraphManager.Graphs;

			// One extra slot keeps index 0 for the new-graph entry, so two existing graphs give
			// three entries.
			Entry[] entries = new Entry[embeddedGraphInfos.Length+1];
			
			entries[0] = new Entry(null);
			for(int i = 0; i<embeddedGraphInfos.Length; ++i) {
				entries[i+1] = new Entry(embeddedGraphInfos[i]);
			}


			icu.setItems(entries);
			
			// The list is filled even when no part qualifies; only the return value reports that
			// case.
			if(!CouldAddAnyPlotPart(plotParts))
				return false;
			
			return true;


		}
		public override bool Process(CommandState cs, PlotPart[] plotParts) {
			if(!(cs is ItemsCommandState))
				return false;

			ItemsCommandState ics = (ItemsCommandState)cs;
			
			Entry o = (Entry)ics.getSelectedItem();
			EmbeddedGraphInfo egi = o.gi;

			if(egi == null) {
				egi = new EmbeddedGraphInfo();
			}

			for(int i = 0; i<plotParts.Length; ++i) {
				if(EmbeddedGraphInfo.CouldAddPlot(plotParts[i]))
					egi.AddPlot(plotParts[i]);
			}

			// Tests o.gi, not egi, because egi was replaced by the new graph; only that new graph
			// is registered, after its plots are added.
			if(o.gi == null) {
				EmbeddedGraphManager.AddGraph(egi);
			}
			
			return true;
		}
	}
}
