/*
 * Base for viewers that show several named pages: addPage appends a Page, holding the name as its
 * tag plus the viewer, to the pages list in call order for subclasses to read.
 */
using System.Collections;

namespace GaltaVan.Viewers
{
	public abstract class PageViewer : Viewer
	{
		protected PageViewer()
		{
		}
		
		public virtual void addPage( string pageName, Viewer viewer )
		{
            Page page = new Page();
			page.tag = pageName;
			page.viewer = viewer;
			pages.Add( page );
		}
		
        protected System.Collections.ArrayList pages = new System.Collections.ArrayList();

		public class Page
		{
			public string tag;    // The "tag" of the viewer
			public Viewer viewer; // The viewer-instance
		}
	}
}
