/*
 * Combines several viewer databases, each filed under a page name, into one. Asking it for an
 * object's viewer asks every page's database in the order the pages were added. It then returns
 * the single hit directly or wraps all hits in a PageViewer from GUIFactory, one page per hit.
 */
using System;
using System.Collections;

namespace GaltaVan.Viewers
{
	public class PageViewerDatabase : IViewerDatabase
	{
        private class Page
        {
            public String pageName;
            public IViewerDatabase viewerDatabase;
        }
        private class ViewedPage
		{
			internal PageViewerDatabase.Page page;
			internal Viewer viewer;
		}
        
        private ArrayList pages = new ArrayList();
        private bool pageSingle;
        
        public PageViewerDatabase( bool pageSingle )
        {
            this.pageSingle = pageSingle;
        }
        public PageViewerDatabase() : this( false )
        {}
		#region IViewerDatabase Members

		public Viewer getObjectViewer(object _object)
		{
			// Collect the viewers from the ViewerDatabases in the different pages

			System.Collections.ArrayList viewedPages = new System.Collections.ArrayList();

			for (int i = 0; i < pages.Count; i++)
			{
                PageViewerDatabase.Page page = (PageViewerDatabase.Page) pages[ i ];
				IViewerDatabase viewerDatabase = page.viewerDatabase;
				Viewer viewer = viewerDatabase.getObjectViewer( _object );
				if ( viewer != null )
				{
					PageViewerDatabase.ViewedPage viewedPage = new ViewedPage();
					viewedPage.page = page;
					viewedPage.viewer = viewer;
					viewedPages.Add( viewedPage );
				}
			}
			if (viewedPages.Count == 0)
			{
				return null;
			}
			// Example: with pages A, B and C where only A and C return a viewer, the result is a
			// new page viewer with pages A and C. If only B answers, B's viewer is returned as it
			// is, unless pageSingle is set, which forces a one-page viewer.
			if (viewedPages.Count == 1 && !this.pageSingle)
			{
				return ( (ViewedPage)viewedPages[0] ).viewer;
			}

			PageViewer viewer1 = GUIFactory.createPageViewer();
			for (int i = 0; i < viewedPages.Count; i++) 
			{
				ViewedPage viewedPage = (ViewedPage)viewedPages[i];
				viewer1.addPage(viewedPage.page.pageName, viewedPage.viewer);
			}
			return viewer1;
		}

		public bool hasObjectViewer( object obj )
		{
			return true;
		}

		public void addChangeListener(IDatabaseChangeListener listener)
		{
		}

		public void removeChangeListener(IDatabaseChangeListener listener)
		{
		}
		#endregion

		public void addPage(String pageName, IViewerDatabase viewerDatabase)
		{
            PageViewerDatabase.Page page = new PageViewerDatabase.Page();
			page.pageName = pageName;
			page.viewerDatabase = viewerDatabase;
			pages.Add( page );
		}
	}
}
