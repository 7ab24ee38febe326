/*
 * Provides a report page navigator made of previous and next buttons, a "page X of N" label, and a
 * bottom-aligned tab strip with one tab per page followed by a trailing Add tab. The state lives
 * in currentPage and numPages. update() rebuilds the label, the button states and the tabs from
 * that state, and each path that moves the page calls update() before raising CurrentPageChanged.
 * Choosing Add raises PageAdd, and the Delete item on a page tab's right-click menu raises
 * PageDelete with that tab's index. These handlers leave numPages unchanged; the page count
 * changes only when NumPages is set.
 */
#region Using Directives

using System;
using System.ComponentModel;
using System.Drawing;
using System.Windows.Forms;

using GaltaVan;
using GaltaVan.Core;
using GaltaVan.LabAssistant.Core;

#endregion

namespace GaltaVan.LabAssistant.Report
{
	public class PageSelector : UserControl
	{
		private int currentPage;
		private int numPages = 1;
		private System.Windows.Forms.Button buttonPreviousPage;
		private System.Windows.Forms.ImageList imageList;
		private System.Windows.Forms.Button buttonNextPage;
		private System.Windows.Forms.Label labelCurrentPage;
		private System.Windows.Forms.TabControl tabPageSelector;
		private System.Windows.Forms.TabPage tabPage1;
		private System.Windows.Forms.TabPage tabPage2;
		
		private System.ComponentModel.IContainer components;


		public PageSelector()
		{
			InitializeComponent();
			// The designer placeholder tabs are dropped so that Add is the only tab; update() then
			// inserts the page tabs in front of it.
			tabPageSelector.TabPages.Clear();
			m_pageAddNew = new TabPage("Add");
			tabPageSelector.TabPages.Add(m_pageAddNew);

			update();
			this.Cursor = Cursors.Arrow;
			m_contextMenu = new ContextMenu(new MenuItem[] {new MenuItem("Delete", tabPageSelector_Delete)});
			tabPageSelector.MouseDown += 
				new MouseEventHandler(tabPageSelector_MouseDown);
		}
		private TabPage m_pageAddNew;
		/// <summary>
		/// Takes a point in this control's coordinates and converts it through screen coordinates
		/// into the tab control's. Only the first NumPages tabs are tested, so a hit on the Add tab
		/// returns null.
		/// </summary>
		internal System.Nullable<int> PeekPage(Point location)
		{
			Point p = tabPageSelector.PointToClient(this.PointToScreen(location));

			for(int i = 0; i < NumPages; i++) {
				if(tabPageSelector.GetTabRect(i).Contains(p))
					return i;
			}
			return null;
		}
		private System.Nullable<int> m_indexPageContext;
		private ContextMenu m_contextMenu;
		private void tabPageSelector_MouseDown(object sender, 
			System.Windows.Forms.MouseEventArgs e)
		{
			m_indexPageContext = null;
			if((e.Button & MouseButtons.Right) != 0) {
				// e.Location is relative to the tab control, so it is mapped back into this
				// control's coordinates, which PeekPage and ContextMenu.Show expect.
				Point p = this.PointToClient(tabPageSelector.PointToScreen(e.Location));
				System.Nullable<int> iPage = PeekPage(p);
				if(iPage == null)
					return;

				if(!CanDeletePage(iPage.Value))
					return;

				// The index is remembered for tabPageSelector_Delete, which runs when the menu
				// item is clicked.
				m_indexPageContext = iPage;
				this.ContextMenu = m_contextMenu;
				this.ContextMenu.Show(this, p);
				this.ContextMenu = null;
			}
		}
		private void tabPageSelector_Delete(object sender, EventArgs e)
		{
			if(m_indexPageContext == null)
				return;
			System.Nullable<int> iPage = m_indexPageContext;
			m_indexPageContext = null;
			// The check is repeated at click time rather than relying on the check made when the
			// menu opened.
			if(CanDeletePage(iPage.Value))
				OnDeletePage(iPage.Value);
		}
		/// <summary> 
		/// Clean up any resources being used.
		/// </summary>
		protected override void Dispose( bool disposing )
		{
			if( disposing )
			{
				if (components != null) 
				{
					components.Dispose();
				}
			}
			base.Dispose( disposing );
		}

		private void update()
		{
			string sCurrentPage =
				LabAssistantResources.GetDefaultString("reportPageOfAll");
			
			sCurrentPage = 
				string.Format(sCurrentPage, (currentPage + 1).ToString(), 
				NumPages.ToString());

			labelCurrentPage.Text = sCurrentPage;
			buttonPreviousPage.Enabled = (currentPage > 0);
			buttonNextPage.Enabled = (currentPage + 1 < numPages);
			// Tab layout rule: tabs 0..numPages-1 are pages and the last tab is Add. With three
			// pages plus Add (4 tabs) and numPages=2, index 2 is removed, leaving 3 tabs.
			while(tabPageSelector.TabCount - 1 > numPages)
				tabPageSelector.TabPages.RemoveAt(tabPageSelector.TabCount - 2);
			while(tabPageSelector.TabCount - 1 < numPages) {
				// i is the next page index, and its tab is inserted just before Add.
				int i = tabPageSelector.TabCount - 1;
				string sPageTitle =
					LabAssistantResources.GetDefaultString("reportPageNo");
				sPageTitle = 
					string.Format(sPageTitle, (i+1).ToString());				
				TabPage pageNew = new TabPage(sPageTitle);
				tabPageSelector.TabPages.Insert(i, pageNew);
				new SinglePageManager(this, i, pageNew);
			}
			// This may raise SelectedIndexChanged, which returns early because the index already
			// equals currentPage.
			tabPageSelector.SelectedIndex = currentPage;
		}

		internal int NumPages
		{
			get { return numPages; }
			// Shrinking below the current page clamps it to the last page, and the event fires
			// only after update(). For example, currentPage=4 with NumPages=3 gives currentPage=2;
			// with 0 it gives -1.
			set {
				numPages = value;
				bool clamped = currentPage >= numPages;
				if(clamped)
					currentPage = numPages - 1;
				update();
				if(clamped)
					OnCurrentPageChanged();
			}
		}

		internal int CurrentPage
		{
			get { return currentPage; }
			// There is no range check here, and assigning the current value raises nothing.
			set {
				if(currentPage==value)
					return;
				currentPage = value;
				update();
				OnCurrentPageChanged();
			}
		}

		#region Designer-generated code
		private void InitializeComponent()
		{
			this.components = new System.ComponentModel.Container();
			System.Resources.ResourceManager resources = new System.Resources.ResourceManager(typeof(PageSelector));
			this.buttonPreviousPage = new System.Windows.Forms.Button();
			this.imageList = new System.Windows.Forms.ImageList(this.components);
			this.buttonNextPage = new System.Windows.Forms.Button();
			this.labelCurrentPage = new System.Windows.Forms.Label();
			this.tabPageSelector = new System.Windows.Forms.TabControl();
			this.tabPage1 = new System.Windows.Forms.TabPage();
			this.tabPage2 = new System.Windows.Forms.TabPage();
			this.tabPageSelector.SuspendLayout();
			this.SuspendLayout();
			// 
			// buttonPreviousPage
			// 
			this.buttonPreviousPage.Anchor = System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Bottom | System.Windows.Forms.AnchorStyles.Left;
			this.buttonPreviousPage.FlatStyle = System.Windows.Forms.FlatStyle.Flat;
			this.buttonPreviousPage.Image = ((System.Drawing.Bitmap)(resources.GetObject("buttonPreviousPage.Image")));
			this.buttonPreviousPage.ImageIndex = 0;
			this.buttonPreviousPage.ImageList = this.imageList;
			this.buttonPreviousPage.Location = new System.Drawing.Point(18, 0);
			this.buttonPreviousPage.Name = "buttonPreviousPage";
			this.buttonPreviousPage.Size = new System.Drawing.Size(16, 16);
			this.buttonPreviousPage.TabIndex = 0;
			this.buttonPreviousPage.Click += new System.EventHandler(this.buttonPreviousPage_Click);
			// 
			// imageList
			// 
			this.imageList.ColorDepth = System.Windows.Forms.ColorDepth.Depth8Bit;
			this.imageList.ImageSize = new System.Drawing.Size(12, 12);
			this.imageList.ImageStream = ((System.Windows.Forms.ImageListStreamer)(resources.GetObject("imageList.ImageStream")));
			this.imageList.TransparentColor = System.Drawing.Color.White;
			// 
			// buttonNextPage
			// 
			this.buttonNextPage.FlatStyle = System.Windows.Forms.FlatStyle.Flat;
			this.buttonNextPage.Image = ((System.Drawing.Bitmap)(resources.GetObject("buttonNextPage.Image")));
			this.buttonNextPage.ImageIndex = 1;
			this.buttonNextPage.ImageList = this.imageList;
			this.buttonNextPage.Location = new System.Drawing.Point(94, 0);
			this.buttonNextPage.Name = "buttonNextPage";
			this.buttonNextPage.Size = new System.Drawing.Size(16, 16);
			this.buttonNextPage.TabIndex = 1;
			this.buttonNextPage.Click += new System.EventHandler(this.buttonNextPage_Click);
			// 
			// labelCurrentPage
			// 
			this.labelCurrentPage.FlatStyle = System.Windows.Forms.FlatStyle.Flat;
			this.labelCurrentPage.Location = new System.Drawing.Point(44, 0);
			this.labelCurrentPage.Name = "labelCurrentPage";
			this.labelCurrentPage.Size = new System.Drawing.Size(44, 16);
			this.labelCurrentPage.TabIndex = 2;
			this.labelCurrentPage.Text = "1 of 3";
			this.labelCurrentPage.TextAlign = System.Drawing.ContentAlignment.MiddleCenter;
			// 
			// tabPageSelector
			// 
			this.tabPageSelector.Alignment = System.Windows.Forms.TabAlignment.Bottom;
			this.tabPageSelector.Anchor = System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Bottom | System.Windows.Forms.AnchorStyles.Left | System.Windows.Forms.AnchorStyles.Right;
			this.tabPageSelector.Controls.AddRange(new System.Windows.Forms.Control[] {
																						  this.tabPage1,
																						  this.tabPage2});
			this.tabPageSelector.Location = new System.Drawing.Point(134, 0);
			this.tabPageSelector.Name = "tabPageSelector";
			this.tabPageSelector.SelectedIndex = 0;
			this.tabPageSelector.Size = new System.Drawing.Size(364, 16);
			this.tabPageSelector.TabIndex = 3;
			this.tabPageSelector.SelectedIndexChanged += new System.EventHandler(this.tabPageSelector_SelectedIndexChanged);
			// 
			// tabPage1
			// 
			this.tabPage1.Location = new System.Drawing.Point(4, 4);
			this.tabPage1.Name = "tabPage1";
			this.tabPage1.Size = new System.Drawing.Size(356, 0);
			this.tabPage1.TabIndex = 0;
			this.tabPage1.Text = "tabPage1";
			// 
			// tabPage2
			// 
			this.tabPage2.Location = new System.Drawing.Point(4, 4);
			this.tabPage2.Name = "tabPage2";
			this.tabPage2.Size = new System.Drawing.Size(356, 0);
			this.tabPage2.TabIndex = 1;
			this.tabPage2.Text = "tabPage2";
			// 
			// PageSelector
			// 
			this.Controls.AddRange(new System.Windows.Forms.Control[] {
																		  this.tabPageSelector,
																		  this.labelCurrentPage,
																		  this.buttonNextPage,
																		  this.buttonPreviousPage});
			this.Name = "PageSelector";
			this.Size = new System.Drawing.Size(496, 16);
			this.tabPageSelector.ResumeLayout(false);
			this.ResumeLayout(false);

		}
		#endregion

		protected virtual void OnCurrentPageChanged()
		{
			if(CurrentPageChanged!=null)
				CurrentPageChanged(this, EventArgs.Empty);
		}

		protected virtual void OnPageAdd() 
		{
			if(PageAdd!=null)
				PageAdd(this, EventArgs.Empty);
		}
		/// <summary>
		/// Allows a delete whenever more than one page exists, whichever tab was clicked.
		/// </summary>
		private bool CanDeletePage(int indexPage)
		{
			return NumPages > 1;
		}
		protected virtual void OnDeletePage(int indexPage) 
		{
			if(PageDelete!=null)
				PageDelete(this, new IntEventArgs(indexPage));
		}

		private void buttonPreviousPage_Click(object sender, System.EventArgs e)
		{
			if(currentPage > 0) {
				currentPage--;
				update();
				OnCurrentPageChanged();
			}
		}

		private void buttonNextPage_Click(object sender, System.EventArgs e)
		{
			if(currentPage + 1 < numPages) {
				currentPage++;
				update();
				OnCurrentPageChanged();
			}
		}

		private void tabPageSelector_SelectedIndexChanged(object sender, System.EventArgs e)
		{
			// Mono raises this while the constructor clears the designer tabs; the strip is not
			// set up until the Add tab is there.
			if(m_pageAddNew == null)
				return;
			// After PageAdd is handled, update() restores the selection to the currentPage tab, so
			// Add never stays selected.
			if(tabPageSelector.SelectedTab == m_pageAddNew) {
				OnPageAdd();
				update();
				return;
			}

			int si = tabPageSelector.SelectedIndex;
			if(currentPage==si)
				return;
			currentPage = si;
			update();
			OnCurrentPageChanged();
		}

		public event EventHandler CurrentPageChanged;
		public event EventHandler PageAdd;
		public event IntEventHandler PageDelete;

		/// <summary>
		/// Pairs a page tab with its index and its owning control; update() does not keep the
		/// instance.
		/// </summary>
		private class SinglePageManager
		{
			internal readonly PageSelector m_owner;
			internal readonly int IndexPage;
			internal readonly TabPage Page;

			internal SinglePageManager(PageSelector owner, int indexPage, TabPage page)
			{
				m_owner = owner;
				IndexPage = indexPage;
				Page = page;
			}
		}
	}
	/// <summary>
	/// Carries the page index passed with PageDelete.
	/// </summary>
	public struct IntEventArgs
	{
		public readonly int Value;
		public IntEventArgs(int value)
		{
			Value = value;
		}
	}
}
