using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Drawing;
using System.Windows.Forms;

namespace GaltaVan.UI
{
	/// <summary>
	/// Picture of elements that the user selects with the mouse: a base image, with each element
	/// drawn over it in the image of its state (normal, hover, selected, pushed, disabled ...).
	/// In single selection a click selects the element under the mouse; in multiple selection a
	/// click toggles it and a dragged rectangle selects the elements in it. SelectionChanging
	/// follows the pending selection while the mouse is down, SelectionChanged the selection made
	/// (by the mouse or setSelectedIndices).
	/// Elements are found by the hit tester, or, by default, by the bounds of their state images.
	/// </summary>
	public class ImageElementSelector : Control
	{
		private StateImage[] stateImages = new StateImage[0];
		private ImageElement[] elements = new ImageElement[0];
		private Image baseImage;
		private Point imageTopLeft = Point.Empty;
		private StateImageIndices defaultStateImageIndices;
		private bool autoAssignStateIndices;
		private bool autoAssignRegions = true;
		private IImageElementHitTester hitTester;
		private ElementSelectionMode selectionMode = ElementSelectionMode.Single;
		private ElementSelectorSizeMode sizeMode = ElementSelectorSizeMode.Auto;
		private int hoverElement = -1;
		private int pushedElement = -1;
		private bool mouseDown;
		private Point dragStart;
		private Rectangle dragRect = Rectangle.Empty;
		private bool[] pending;
		private ToolTip toolTip;

		public event EventHandler SelectionChanged;
		public event EventHandler SelectionChanging;

		public ImageElementSelector()
		{
			SetStyle(ControlStyles.ResizeRedraw | ControlStyles.AllPaintingInWmPaint | ControlStyles.OptimizedDoubleBuffer | ControlStyles.Selectable, true);
		}

		/// <summary>All the state images that the elements' indices point into.</summary>
		[Browsable(false), DesignerSerializationVisibility(DesignerSerializationVisibility.Hidden)]
		public StateImage[] StateImages
		{
			get { return stateImages; }
			set { SetStateImages(value); }
		}

		public void SetStateImages(StateImage[] images)
		{
			stateImages = images ?? new StateImage[0];
			assignStateIndices();
			Invalidate();
		}

		/// <summary>The picture under the elements, drawn at ImageTopLeft; in Auto size mode the control takes its size.</summary>
		public Image BaseImage
		{
			get { return baseImage; }
			set
			{
				baseImage = value;
				if (sizeMode == ElementSelectorSizeMode.Auto && value != null)
					Size = value.Size;
				Invalidate();
			}
		}

		public Point ImageTopLeft
		{
			get { return imageTopLeft; }
			set { imageTopLeft = value; Invalidate(); }
		}

		public ElementSelectorSizeMode SizeMode
		{
			get { return sizeMode; }
			set { sizeMode = value; }
		}

		[Browsable(false), DesignerSerializationVisibility(DesignerSerializationVisibility.Hidden)]
		public ImageElement[] ImageElements
		{
			get { return (ImageElement[])elements.Clone(); }
			set
			{
				foreach (ImageElement e in elements)
					e.Changed -= new EventHandler(element_Changed);
				elements = value ?? new ImageElement[0];
				foreach (ImageElement e in elements)
					e.Changed += new EventHandler(element_Changed);
				hoverElement = pushedElement = -1;
				Invalidate();
			}
		}

		public ImageElement getImageElement(int index)
		{
			return elements[index];
		}

		/// <summary>Indices of one element; with AutoAssignStateIndices element i gets them moved on by i times their stride.</summary>
		[Browsable(false), DesignerSerializationVisibility(DesignerSerializationVisibility.Hidden)]
		public StateImageIndices DefaultStateImageIndices
		{
			get { return defaultStateImageIndices; }
			set { defaultStateImageIndices = value; assignStateIndices(); }
		}

		/// <summary>
		/// While on, the elements (one per stride of state images, made where their number does not
		/// match) take the default indices, each moved on to its own block of images.
		/// </summary>
		public bool AutoAssignStateIndices
		{
			get { return autoAssignStateIndices; }
			set { autoAssignStateIndices = value; assignStateIndices(); }
		}

		/// <summary>Whether elements are found by the bounds of their images when no hit tester is set.</summary>
		public bool AutoAssignRegions
		{
			get { return autoAssignRegions; }
			set { autoAssignRegions = value; }
		}

		public void setHitTester(IImageElementHitTester hitTester)
		{
			this.hitTester = hitTester;
		}

		public ElementSelectionMode SelectionMode
		{
			get { return selectionMode; }
			set { selectionMode = value; }
		}

		private void assignStateIndices()
		{
			if (!autoAssignStateIndices || defaultStateImageIndices == null || defaultStateImageIndices.Stride <= 0)
				return;
			int count = stateImages.Length / defaultStateImageIndices.Stride;
			if (elements.Length != count)
			{
				ImageElement[] made = new ImageElement[count];
				for (int i = 0; i < count; i++)
					made[i] = new ImageElement("Element " + (i + 1), false, true, null);
				ImageElements = made;
			}
			for (int i = 0; i < elements.Length; i++)
				elements[i].ImageIndices = defaultStateImageIndices.offset(i * defaultStateImageIndices.Stride);
		}

		private void element_Changed(object sender, EventArgs e)
		{
			Invalidate();
		}

		public int[] getSelectedElements()
		{
			List<int> selected = new List<int>();
			for (int i = 0; i < elements.Length; i++)
				if (elements[i].Selected)
					selected.Add(i);
			return selected.ToArray();
		}

		/// <summary>The selection as it would be if the mouse were let go now.</summary>
		public int[] getPendingSelectedElements()
		{
			if (pending == null)
				return getSelectedElements();
			List<int> selected = new List<int>();
			for (int i = 0; i < pending.Length; i++)
				if (pending[i])
					selected.Add(i);
			return selected.ToArray();
		}

		/// <summary>Selects exactly these elements (indices out of range are left out); SelectionChanged follows a change.</summary>
		public void setSelectedIndices(int[] indices)
		{
			bool[] selected = new bool[elements.Length];
			if (indices != null)
				foreach (int i in indices)
					if (i >= 0 && i < selected.Length)
						selected[i] = true;
			bool changed = false;
			for (int i = 0; i < elements.Length; i++)
			{
				changed |= elements[i].Selected != selected[i];
				elements[i].Selected = selected[i];
			}
			if (changed)
				OnSelectionChanged(EventArgs.Empty);
		}

		/// <summary>Selects only this element; -1 selects none.</summary>
		public void setSelectedElement(int index)
		{
			setSelectedIndices(index < 0 ? new int[0] : new int[] { index });
		}

		protected virtual void OnSelectionChanging(EventArgs e)
		{
			if (SelectionChanging != null)
				SelectionChanging(this, e);
		}

		protected virtual void OnSelectionChanged(EventArgs e)
		{
			if (SelectionChanged != null)
				SelectionChanged(this, e);
		}

		/// <summary>Index of the element at a point of the control; -1 for none.</summary>
		public int elementAt(Point p)
		{
			int x = p.X - imageTopLeft.X, y = p.Y - imageTopLeft.Y;
			if (hitTester != null)
				return hitTester.elementAt(x, y);
			if (!autoAssignRegions)
				return -1;
			for (int i = elements.Length - 1; i >= 0; i--)
				if (imageBounds(i).Contains(x, y))
					return i;
			return -1;
		}

		private int[] elementsIn(Rectangle rect)
		{
			rect.Offset(-imageTopLeft.X, -imageTopLeft.Y);
			if (hitTester != null)
				return hitTester.elementsInRect(rect);
			List<int> found = new List<int>();
			if (autoAssignRegions)
			{
				for (int i = 0; i < elements.Length; i++)
				{
					Rectangle b = imageBounds(i);
					if (!b.IsEmpty && rect.Contains(b.X + b.Width / 2, b.Y + b.Height / 2))
						found.Add(i);
				}
			}
			return found.ToArray();
		}

		private Rectangle imageBounds(int element)
		{
			StateImageIndices indices = elements[element].ImageIndices;
			if (indices == null)
				return Rectangle.Empty;
			int index = indices.imageIndexFor(StateImageState.Normal);
			if (index < 0)
				index = indices.imageIndexFor(StateImageState.Selected);
			return index >= 0 && index < stateImages.Length && stateImages[index] != null ? stateImages[index].Bounds : Rectangle.Empty;
		}

		/// <summary>Shows each element's text as the tool tip while the mouse is over it.</summary>
		public void initDropDownToolTip()
		{
			if (toolTip == null)
				toolTip = new ToolTip();
		}

		private bool isSelected(int i)
		{
			return pending != null ? pending[i] : elements[i].Selected;
		}

		private int stateOf(int i)
		{
			ImageElement element = elements[i];
			if (!element.Enabled || !Enabled)
				return StateImageState.Disabled;
			bool selected = isSelected(i);
			if (i == pushedElement && mouseDown)
				return selected ? StateImageState.PushedSelected : StateImageState.Pushed;
			if (i == hoverElement)
				return selected ? StateImageState.HoverSelected : StateImageState.Hover;
			return selected ? StateImageState.Selected : StateImageState.Normal;
		}

		protected override void OnPaint(PaintEventArgs e)
		{
			base.OnPaint(e);
			Graphics g = e.Graphics;
			if (baseImage != null)
				g.DrawImage(baseImage, imageTopLeft.X, imageTopLeft.Y, baseImage.Width, baseImage.Height);
			for (int i = 0; i < elements.Length; i++)
			{
				StateImageIndices indices = elements[i].ImageIndices;
				if (indices == null)
					continue;
				int index = indices.imageIndexFor(stateOf(i));
				if (index >= 0 && index < stateImages.Length && stateImages[index] != null)
					stateImages[index].draw(g, imageTopLeft);
			}
			if (!dragRect.IsEmpty)
				ControlPaint.DrawFocusRectangle(g, dragRect);
		}

		protected override void OnMouseMove(MouseEventArgs e)
		{
			base.OnMouseMove(e);
			int element = elementAt(e.Location);
			if (element != hoverElement)
			{
				hoverElement = element;
				if (toolTip != null)
					toolTip.SetToolTip(this, element >= 0 ? elements[element].Text : null);
				Invalidate();
			}
			if (mouseDown && selectionMode == ElementSelectionMode.Multiple && pushedElement < 0)
			{
				dragRect = Rectangle.FromLTRB(Math.Min(dragStart.X, e.X), Math.Min(dragStart.Y, e.Y), Math.Max(dragStart.X, e.X), Math.Max(dragStart.Y, e.Y));
				pending = new bool[elements.Length];
				for (int i = 0; i < elements.Length; i++)
					pending[i] = elements[i].Selected;
				foreach (int i in elementsIn(dragRect))
					if (i >= 0 && i < pending.Length && elements[i].Enabled)
						pending[i] = true;
				Invalidate();
				OnSelectionChanging(EventArgs.Empty);
			}
		}

		protected override void OnMouseLeave(EventArgs e)
		{
			base.OnMouseLeave(e);
			hoverElement = -1;
			Invalidate();
		}

		protected override void OnMouseDown(MouseEventArgs e)
		{
			base.OnMouseDown(e);
			if (e.Button != MouseButtons.Left)
				return;
			Focus();
			mouseDown = true;
			dragStart = e.Location;
			int element = elementAt(e.Location);
			pushedElement = element >= 0 && elements[element].Enabled ? element : -1;
			pending = new bool[elements.Length];
			for (int i = 0; i < elements.Length; i++)
				pending[i] = selectionMode == ElementSelectionMode.Multiple && elements[i].Selected;
			if (pushedElement >= 0)
				pending[pushedElement] = selectionMode == ElementSelectionMode.Multiple ? !elements[pushedElement].Selected : true;
			else if (selectionMode != ElementSelectionMode.Multiple)
				pending = null;
			Invalidate();
			if (pending != null)
				OnSelectionChanging(EventArgs.Empty);
		}

		protected override void OnMouseUp(MouseEventArgs e)
		{
			base.OnMouseUp(e);
			if (!mouseDown)
				return;
			mouseDown = false;
			bool[] chosen = pending;
			pending = null;
			pushedElement = -1;
			dragRect = Rectangle.Empty;
			Invalidate();
			if (chosen == null)
				return;
			bool changed = false;
			for (int i = 0; i < elements.Length; i++)
			{
				changed |= elements[i].Selected != chosen[i];
				elements[i].Selected = chosen[i];
			}
			if (changed || selectionMode != ElementSelectionMode.Multiple)
				OnSelectionChanged(EventArgs.Empty);
		}

		protected override void Dispose(bool disposing)
		{
			if (disposing && toolTip != null)
			{
				toolTip.Dispose();
				toolTip = null;
			}
			base.Dispose(disposing);
		}
	}
}
