/*
 * Windows Forms list viewer. Showing it creates a new ListView inside a WFC contained context,
 * while attaching it wraps the context's existing control. Both paths pass the UI list to
 * setUIList, which builds the items.
 */
using System;
using System.Windows.Forms;
using GaltaVan.Util;

namespace GaltaVan.Viewers.Wfc
{
	public class ListViewerWFC: ListViewer
	{
		internal ListViewerWFC(
			object[] elements, IStringDatabase stringDatabase, IImageDatabase imageDatabase,
			IViewerDatabase viewerDatabase, ICommandDatabase commandDatabase)
			: base(elements, stringDatabase, imageDatabase, viewerDatabase, commandDatabase)
		{
		}

		internal ListViewerWFC(
			MulticastingVector vector, IStringDatabase stringDatabase, IImageDatabase imageDatabase,
			IViewerDatabase viewerDatabase, ICommandDatabase commandDatabase)
			: base(vector, stringDatabase, imageDatabase, viewerDatabase, commandDatabase)
		{
		}

		private void listView_selected(object sender, EventArgs e)
		{
		}
		private void listView_keyDown(object sender, KeyEventArgs e)
		{
		}
		/// <summary>Shows a ListView for displaying the elements.</summary>
		/// <param name="viewContext">The context in which the view should be displayed.</param>
		protected internal override void showIn(ContainedViewContext viewContext)
		{
			try
			{
				ContainedViewContextWFC context = (ContainedViewContextWFC)viewContext;
				ListView listView = new ListView();
				// The ListView is placed in the context before setUIList fills it, so items are
				// added to a control that is already shown.
				context.showChild(this, listView);

				setUIList(UIListWFC.create(listView));
			}
			catch (InvalidCastException)
			{
				throw new IllegalViewContextException();
			}
		}


		protected internal override void attachTo(AttachedViewContext viewContext)
		{
			try
			{
				// A non-WFC context fails this cast and is reported as
				// IllegalViewContextException. Any InvalidCastException from the later calls in
				// this block is reported the same way.
				AttachedViewContextWFC context = (AttachedViewContextWFC)viewContext;

				Control control = context.getControl();
				IUIList uiList = UIListWFC.create(control);
				setUIList(uiList);
			}
			catch (InvalidCastException)
			{
				throw new IllegalViewContextException();
			}
		}
	}
}
