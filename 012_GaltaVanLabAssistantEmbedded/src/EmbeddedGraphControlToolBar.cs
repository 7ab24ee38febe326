/*
 * Shows one toolbar button per embedded graph, each carrying the graph's name and mini form. The
 * button set is rebuilt from the manager's graph list at construction and on every graph added or
 * removed event. A button click asks the assigned document shower to display that graph's full
 * form; with no shower set, only the base handling runs. Dispose detaches the handlers the
 * constructor attached.
 */
using System;
using System.Windows.Forms;
using DevExpress.XtraEditors;
using GaltaVan.UI;
using GaltaVan.UI.Plots;

namespace GaltaVan.LabAssistant.Embedded {
	public class EmbeddedGraphControlToolBar : ControlToolBar {
		private IDocumentFormShower mdiChildShower;
        
	    public EmbeddedGraphControlToolBar() {

			UpdateGraphs();
			
			EmbeddedGraphManager.GraphAdded   += new EmbeddedGraphInfoEventHandler(GraphManager_GraphAdded);
			EmbeddedGraphManager.GraphRemoved += new EmbeddedGraphInfoEventHandler(GraphManager_GraphRemoved);
		}

		private void UpdateGraphs() {
			EmbeddedGraphInfo[] egis = EmbeddedGraphManager.Graphs;
			// The controls are copied to an array first because disposing a control removes it
			// from Controls, which would change the collection during the loop.
			Control[] ctrls = new Control[this.Controls.Count];
			this.Controls.CopyTo( ctrls, 0 );
			foreach(Control c in ctrls )
				c.Dispose();

			ControlToolBarButton[] buttons
				= new ControlToolBarButton[egis.Length];

			for(int i = 0; i<egis.Length; ++i) {
				buttons[i] = new ControlToolBarButton();
				Form joe = EmbeddedGraphManager.GetGraphMiniForm(egis[i]);
				buttons[i].ContentsControl = joe;
				buttons[i].Text = egis[i].Name;
				// The Tag holds the graph so OnButtonClick can cast it back and look up its form.
				buttons[i].Tag = egis[i];
			}


			this.Buttons = buttons;
		}

	    public IDocumentFormShower DocumentFormShower {
		    get {
			    return this.mdiChildShower;
		    }
		    set {
				this.mdiChildShower = value;
		    }
	    }
	    
	    protected override void OnButtonClick(ControlToolBarButtonClickEventArgs e) {
		    base.OnButtonClick (e);
		    if(this.mdiChildShower != null) {
				Form gif = EmbeddedGraphManager.GetGraphForm((EmbeddedGraphInfo)e.button.Tag);
				
				// A null form from the manager means nothing is shown.
				if(gif != null) {
					mdiChildShower.ShowDocumentForm(gif);	
				}
				
		    }
		    

	    }
	    
	    protected override void Dispose(bool disposing) {
		    if(disposing) {
			    // A new delegate for the same method and instance compares equal, so these lines
			    // remove the earlier handlers; otherwise later graph changes would still reach
			    // this toolbar after disposal.
			    EmbeddedGraphManager.GraphAdded   -= new EmbeddedGraphInfoEventHandler(GraphManager_GraphAdded);
			    EmbeddedGraphManager.GraphRemoved -= new EmbeddedGraphInfoEventHandler(GraphManager_GraphRemoved);
		    }
		    base.Dispose(disposing);
	    }

	    private void GraphManager_GraphAdded(object source, EmbeddedGraphInfoEventArgs e) {
		    this.UpdateGraphs();
		}

		private void GraphManager_GraphRemoved(object source, EmbeddedGraphInfoEventArgs e) {
		    this.UpdateGraphs();

		}
	}
}
