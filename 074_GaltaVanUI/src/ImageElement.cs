using System;

namespace GaltaVan.UI
{
	/// <summary>
	/// Element of an ImageElementSelector's picture: its name, tool tip text, whether it may be
	/// chosen, whether it is selected, and the images of its states.
	/// </summary>
	public class ImageElement
	{
		private readonly string name;
		private string text;
		private bool selected;
		private bool enabled;
		private StateImageIndices imageIndices;

		/// <summary>Raised when the element's look changes.</summary>
		public event EventHandler Changed;

		public ImageElement(string name, bool selected, bool enabled, StateImageIndices imageIndices)
		{
			this.name = name;
			this.text = name;
			this.selected = selected;
			this.enabled = enabled;
			this.imageIndices = imageIndices;
		}

		public string Name { get { return name; } }

		public string Text
		{
			get { return text; }
			set { text = value; }
		}

		public bool Selected
		{
			get { return selected; }
			set { if (selected != value) { selected = value; changed(); } }
		}

		public bool Enabled
		{
			get { return enabled; }
			set { if (enabled != value) { enabled = value; changed(); } }
		}

		public StateImageIndices ImageIndices
		{
			get { return imageIndices; }
			set { imageIndices = value; changed(); }
		}

		private void changed()
		{
			if (Changed != null)
				Changed(this, EventArgs.Empty);
		}
	}
}
