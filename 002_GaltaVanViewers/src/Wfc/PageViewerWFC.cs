using System;

using System.Windows.Forms;

namespace GaltaVan.Viewers.Wfc
{
	public class PageViewerWFC : PageViewer
	{
		private TabControl pageControl;
		
		internal PageViewerWFC() 
		{
		}

		protected internal override void showIn(ContainedViewContext viewContext)
		{
			try 
			{
				ContainedViewContextWFC viewContextWfc = (ContainedViewContextWFC)viewContext;
				// The tab control and its pages are built once, on the first show; later shows
				// reuse them.
				if (pageControl == null) 
				{
					pageControl = new TabControl();
					buildAllPages();
				}
				viewContextWfc.showChild(this, pageControl);
			}
			catch (System.InvalidCastException)
			{
				throw new IllegalViewContextException();
			}
		}

		protected internal override void attachTo(AttachedViewContext viewContext)
		{
			throw new IllegalViewContextException("Cannot attach a pageviewer");
		}

		protected internal override void detach()
		{
		}

		/// <summary>
		/// The tab page takes the text of the page tag, and it is added to the tab control only
		/// after the viewer is shown in it.
		/// </summary>
		private void buildPage(Page page) 
		{
			TabPage panel = new TabPage();
			panel.Text = page.tag;
			// Set the active viewer to our new panel as we show the 
			// page viewer in the panel (viewers containing multiple 
			// subviewers would never become active otherwise, as they 
			// only set themselves active when they're shown).
			PanelViewContext viewContext = new PanelViewContext(panel);
			viewContext.showViewer(page.viewer);
			pageControl.Controls.Add(panel);
		}

		private void buildAllPages() 
		{
			for (int ii = 0; ii<pages.Count; ii++) 
			{
				Page page = (Page)pages[ii];
				buildPage(page);
			}
		}

		public override void addPage(string pageName, Viewer viewer)
		{
			base.addPage(pageName, viewer);
			// Before the first show only the base list is updated; buildAllPages picks up the page
			// later.
			if (pageControl != null) 
			{
				try 
				{
					buildPage((Page)base.pages[pages.Count - 1]);
				}
				catch(IllegalViewContextException exc) 
				{
					GaltaVan.Util.Unexpected.exception(exc);
				}
			}
		}

	}
}
