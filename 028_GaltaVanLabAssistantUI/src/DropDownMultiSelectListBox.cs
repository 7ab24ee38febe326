/*
 * A drop-down control that wraps a multi-select list box and draws a one-line summary of the
 * selection in the closed box. The summary string is rebuilt when the inner list's selection
 * changes or MergeNumericStrings is toggled. The control is then invalidated so drawSelected
 * paints the new text. Items, selections and update batching pass straight through to the inner
 * list box.
 */
using System;

using GaltaVan;
using System.Collections;
using System.ComponentModel;
using System.Drawing;
using System.Text;
using System.Windows.Forms;

using GaltaVan.DataSets;
using GaltaVan.UI;
using GaltaVan.UI.Plots;

using GaltaVan.LabAssistant.Core;
using GaltaVan.LabAssistant.AnalysisCore;
using GaltaVan.LabAssistant.DataSets;
using GaltaVan.LabAssistant.Util;
using System.Web;

namespace GaltaVan.LabAssistant.UI {
	/// <summary>
	/// DropDownMultiSelectListBox lets the user select multiple items from a list box.
	/// </summary>
	public class DropDownMultiSelectListBox : DropDownControl {
		/// <summary>
		/// Builds the summary once up front so selectionString is set before the first paint.
		/// </summary>
		public DropDownMultiSelectListBox() {
			innerListBox = new DroppedDownMultiSelectListBox();
			innerListBox.SelectedIndexChanged += new EventHandler(innerListBox_SelectedIndexChanged);
			BuildSelectionString();
		}

		public void SetSelected(int index, bool value) {
			innerListBox.SetSelected(index, value);
		}

		protected override Control getDropDownControl() {
			return innerListBox;
		}

		/// <summary>
		/// Uses each selected item's Title when it provides one, else ToString. An empty selection
		/// shows the resource string looked up under "none". Items A and B join as "A, B" unless
		/// numeric merging is on.
		/// </summary>
		private void BuildSelectionString() {
			ArrayList elements = new ArrayList();

			foreach (object val in innerListBox.SelectedItems) {
				string s;
				if (val is IItemTitleProvider) {
					s = ((IItemTitleProvider)val).Title;
				} else {
					s = val.ToString();
				}
				elements.Add(s);
			}
			if (elements.Count == 0) {
				selectionString = LabAssistantResources.GetDefaultString("none");
			} else {
				if (mergeNumericStrings) {
					string[] strings = new string[elements.Count];
					elements.CopyTo(strings);
					selectionString = NumericStringsMerger.MergeNumericStrings(strings);
				} else {
					StringBuilder buff = new StringBuilder();

					for (int i = 0; i < elements.Count; ++i) {
						if (i > 0) {
							buff.Append(", ");
						}
						buff.Append((string)elements[i]);
					}
					selectionString = buff.ToString();
				}
			}
		}

		protected override void drawSelected(
				Graphics g, 
				Rectangle rect,
				Color textColor,
				Color backColor,
				bool drawFocused,
				bool drawDisabled) {
			drawBackground(g, rect);

			StringFormat format = StringFormat.GenericDefault;
			format.LineAlignment = StringAlignment.Center;

			// The text is inset one pixel on each side and centred vertically in the closed box.
			g.DrawString(
					selectionString,
					this.Font,
					new SolidBrush(textColor),
				    new Rectangle(rect.X + 1, rect.Y, rect.Width - 2, rect.Height),
					format);

			drawFocusRect(g, rect);
		}

		[DefaultValue(false)]
		public bool MergeNumericStrings {
			get { return mergeNumericStrings; }
			// Rebuilds and repaints only when the value really changes.
			set {
				if (mergeNumericStrings != value) {
					mergeNumericStrings = value;
					BuildSelectionString();
					Invalidate();
				}
			}
		}

		public ListBox.SelectedObjectCollection SelectedItems {
			get { return innerListBox.SelectedItems; }
		}

		public ListBox.SelectedIndexCollection SelectedIndices {
			get { return innerListBox.SelectedIndices; }
		}

		[Category("Action")]
		public event EventHandler SelectedIndexChanged;

		[Category("Data")]
		public ListBox.ObjectCollection Items {
			get { return innerListBox.Items; }
		}

		protected void OnSelectedIndexChanged(EventArgs e) {
			if (SelectedIndexChanged != null) {
				SelectedIndexChanged(this, e);
			}
		}

		public void BeginUpdate() {
			innerListBox.BeginUpdate();
		}

		public void EndUpdate() {
			innerListBox.EndUpdate();
		}

		/// <summary>
		/// Keeps the dropped-down list as wide as the control.
		/// </summary>
		protected override void OnResize(EventArgs e) {
			base.OnResize(e);
			innerListBox.Width = Width;
		}

		protected override void Dispose(bool disposing) {
			if(disposing) {	
				if (innerListBox != null) {
					innerListBox.Dispose();
				}
			}
			base.Dispose(disposing);
		}

		/// <summary>
		/// Rebuilds the summary before raising SelectedIndexChanged, then repaints so the closed
		/// box shows the new selection.
		/// </summary>
		private void innerListBox_SelectedIndexChanged(object sender, EventArgs e) {
			BuildSelectionString();
			OnSelectedIndexChanged(e);
			Invalidate();
		}

		private DroppedDownMultiSelectListBox innerListBox;
		private bool mergeNumericStrings;
		private string selectionString;
	}
}
