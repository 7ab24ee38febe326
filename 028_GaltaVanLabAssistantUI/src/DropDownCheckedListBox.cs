namespace GaltaVan.LabAssistant.UI
{
  using System;
  using System.ComponentModel;
  using System.Windows.Forms;
  using GaltaVan.UI;
  using GaltaVan.Util;
  using GaltaVan.LabAssistant.Core;

  /// <summary>
  /// A drop-down control that displays a list of user-changable checked items.
  /// </summary>
  public class DropDownCheckedListBox : DropDownControl
  {
		private InnerCheckedListBox innerCheckedListBox;
		private ItemCheckEventHandler Event_ItemCheck;
		private bool mergeNumericStrings = false;
		private string selectionString;

		/// <summary>
		/// An item check event. Fired when an item is checked or unchecked.
		/// </summary>
		[ Category("Action") ]
		public event ItemCheckEventHandler ItemCheck
		{
			add {Event_ItemCheck += value;}
			remove {Event_ItemCheck -= value;}
		}

		/// <summary>
		/// Creates a new DropDownCheckedListBox instance.
		/// </summary>
		public DropDownCheckedListBox()
		{
			innerCheckedListBox = new InnerCheckedListBox(this);
			innerCheckedListBox.CheckOnClick = true;
			// Builds the initial text so the control draws a summary before any item is checked.
			BuildSelectionString(null);
		}

		/// <summary>
		/// Returns the drop-down-control.
		/// </summary>
		/// <returns></returns>
		protected override Control getDropDownControl()
		{
			return innerCheckedListBox;
		}

		/// <summary>
		/// Rebuilds the cached text drawn in the closed control. Pass null to read every item's
		/// state from the list; pass the pending event to count its new value before the list
		/// applies it.
		/// </summary>
		private void BuildSelectionString(ItemCheckEventArgs e)
		{
			System.Collections.ArrayList names = new System.Collections.ArrayList();

			for (int i=0; i<innerCheckedListBox.Items.Count; i++)
			{
				bool bIsChecked;
				// During ItemCheck the list still reports the old state for the changing item, so
				// its new value is taken from the event arguments instead.
				if (e != null && e.Index == i)
				{
					bIsChecked = (e.NewValue == CheckState.Checked);
				}
				else
				{
					bIsChecked = innerCheckedListBox.GetItemChecked(i);
				}

				if (bIsChecked)
				{
					string name;
					object item = innerCheckedListBox.Items[i];
					// Items that provide a title show that title; anything else shows its
					// ToString() text.
					if (item is IItemTitleProvider)
					{
						name = ((IItemTitleProvider)item).Title;
					}
					else
					{
						name = item.ToString();
					}

					names.Add(name);
				}
			}

			// With nothing checked the text falls back to the localised "none" string, so the
			// control never draws an empty string.
			if (names.Count == 0)
			{
				selectionString = LabAssistantResources.GetDefaultString("none");
			}
			else
			{
				if (mergeNumericStrings)
				{
					string[] namesArray = new string[names.Count];
					names.CopyTo(namesArray);
					selectionString = NumericStringsMerger.MergeNumericStrings(namesArray);
				}
				else
				{

					// Without merging, checked names are joined in list order with ", ", so
					// checked items "A" and "C" give "A, C".
					System.Text.StringBuilder builder = new System.Text.StringBuilder();

					for (int i=0; i<names.Count; i++)
					{
						if (i > 0)
						{
							builder.Append(", ");
						}

						builder.Append((string)names[i]);
					}

					selectionString = builder.ToString();
				}
			}
		}

		/// <summary>
		/// Draws the displayed item.
		/// </summary>
		protected override void drawSelected(System.Drawing.Graphics g, 
			System.Drawing.Rectangle rect, 
			System.Drawing.Color textColor, 
			System.Drawing.Color backColor, 
			bool drawFocused, bool drawDisabled)
		{
			System.Windows.Forms.CheckedListBox.CheckedItemCollection checkedItems =
				innerCheckedListBox.CheckedItems;

			base.drawBackground(g, rect);

			// Items may have been removed or cleared through Items since the last rebuild.
			BuildSelectionString(null);

			System.Drawing.StringFormat format = System.Drawing.StringFormat.GenericDefault;
			format.LineAlignment = System.Drawing.StringAlignment.Center;

			// The text is inset one pixel on each side and vertically centred within the item
			// rectangle.
			g.DrawString(selectionString,
				this.Font,
				new System.Drawing.SolidBrush(textColor),
				new System.Drawing.Rectangle(rect.X+1, rect.Y, rect.Width-2, rect.Height),
				format);

			drawFocusRect(g, rect);
		}

		/// <summary>
		/// Get/set if numeric strings should be merged.
		/// </summary>
		[ DefaultValue(false) ]
		public bool MergeNumericStrings
		{
			get
			{
				return mergeNumericStrings;
			}
			set
			{
				// Rebuilding and repainting only on a real change avoids redundant work when the
				// designer or callers assign the same value.
				if (mergeNumericStrings != value)
				{
					mergeNumericStrings = value;
					BuildSelectionString(null);
					Invalidate();
				}
			}
		}

		/// <summary>
		/// Gets the checked indices.
		/// </summary>
		public CheckedListBox.CheckedIndexCollection CheckedIndices
		{
			get
			{
				return innerCheckedListBox.CheckedIndices;
			}
		}

		/// <summary>
		/// Gets item checked state.
		/// </summary>
		/// <param name="index">Item index.</param>
		/// <returns>Check state.</returns>
		public CheckState GetItemCheckState(int index)
		{
			return innerCheckedListBox.GetItemCheckState(index);
		}

		/// <summary>
		/// Gets if an item is checked.
		/// </summary>
		/// <param name="index">Item index.</param>
		/// <returns>True if the item is checked.</returns>
		public bool GetItemChecked(int index)
		{
			return innerCheckedListBox.GetItemChecked(index);
		}

		/// <summary>
		/// Sets the check value of an item.
		/// </summary>
		/// <param name="index">Item index.</param>
		/// <param name="value">Check state.</param>
		public void SetItemCheck(int index, CheckState value)
		{
			innerCheckedListBox.SetItemCheckState(index, value);
		}

		/// <summary>
		/// Sets if an item is checked.
		/// </summary>
		/// <param name="index">Item index.</param>
		/// <param name="value">True if the item should be checked.</param>
		public void SetItemChecked(int index, bool value)
		{
			innerCheckedListBox.SetItemChecked(index, value);
		}

		/// <summary>
		/// Gets the list of items.
		/// </summary>
		[ Category("Data") ]
		public CheckedListBox.ObjectCollection Items
		{
			get
			{
				return innerCheckedListBox.Items;
			}
		}

		/// <summary>
		/// Fires the ItemCheck event.
		/// </summary>
		protected void OnItemCheck(ItemCheckEventArgs e)
		{
			// Raised with this control as sender, not the inner list.
			if (Event_ItemCheck != null) Event_ItemCheck(this, e);
		}

		/// <summary>
		/// Suspends the repainting of the list of items.
		/// </summary>
		public void BeginUpdate()
		{
			innerCheckedListBox.BeginUpdate();
		}

		/// <summary>
		/// Resumes repainting of the list of items.
		/// </summary>
		public void EndUpdate()
		{
			innerCheckedListBox.EndUpdate();
		}

		/// <summary>
		/// Resize event handler.
		/// </summary>
		protected override void OnResize(EventArgs e)
		{
			base.OnResize (e);

			// Keeps the drop-down list as wide as the closed control.
			innerCheckedListBox.Width = Width;
		}

		/// <summary>
		/// The control has been disposed.
		/// </summary>
		protected override void Dispose (bool disposing)
		{
			// The inner list is owned by this control and is disposed here.
			if (disposing && innerCheckedListBox != null)
				innerCheckedListBox.Dispose ();

			base.Dispose (disposing);
		}

		/// <summary>
		/// Internal checked list box control.
		/// </summary>
		private class InnerCheckedListBox : CheckedListBox, IFocusedDropDown
		{
			private DropDownCheckedListBox owner;
			private IFocusTracker tracker;

			internal InnerCheckedListBox(DropDownCheckedListBox owner)
			{
				this.owner = owner;
			}

			/// <summary>
			/// Sets a focus tracker that implementers of IFocusedDropDown
			/// are supposed to use to correctly set the focus for the relevant
			/// window messages.
			/// </summary>
			/// <param name="tracker"></param>
			public void SetFocusTracker(IFocusTracker tracker)
			{
				this.tracker = tracker;
			}

			protected override void WndProc(ref Message msg)
			{
				
				if (msg.Msg == GaltaVan.UI.NativeMethods.WM_KILLFOCUS && tracker != null)
				{
					System.Console.WriteLine("CheckedListBox pre-killfocus");
				}
		
				base.WndProc(ref msg);

				// The focus tracker is told only after the base handler has processed the
				// kill-focus message; WParam carries the handle of the window gaining focus.
				if (msg.Msg == GaltaVan.UI.NativeMethods.WM_KILLFOCUS && tracker != null)
				{
					System.Console.WriteLine("CheckedListBox post-killfocus");
					tracker.NewFocusWindow(msg.WParam);
				}
			}

			protected override void OnGotFocus(EventArgs e)
			{
				System.Console.WriteLine("CheckedListBox pre-gotfocus");
				base.OnGotFocus (e);
				System.Console.WriteLine("CheckedListBox post-gotfocus");
			}

			protected override void OnLostFocus(EventArgs e)
			{
				System.Console.WriteLine("CheckedListBox pre-lostfocus");
				base.OnLostFocus (e);
				System.Console.WriteLine("CheckedListBox post-lostfocus");
			}
			
			/// <summary>
			/// The base call raises the list's own ItemCheck first; the cached text is then rebuilt
			/// from the pending state before owner subscribers run, and the owner is repainted to
			/// show it.
			/// </summary>
			protected override void OnItemCheck(ItemCheckEventArgs ice)
			{
				base.OnItemCheck (ice);

				owner.BuildSelectionString(ice);
				owner.OnItemCheck(ice);
				owner.Invalidate();
			}
		}
  }
}
