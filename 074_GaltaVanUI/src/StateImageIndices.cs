using System;

namespace GaltaVan.UI
{
	/// <summary>
	/// For each state of an ImageElement (see StateImageState) the index of its image among the
	/// selector's state images, -1 where the state has none. Stride is how many images one element
	/// takes, used when defaults are handed to each element in turn. Instances do not change:
	/// setStateImageIndex gives a changed copy.
	/// </summary>
	public class StateImageIndices
	{
		private readonly int[] indices;
		private readonly int stride;

		public StateImageIndices(int[] indices, int stride)
		{
			this.indices = new int[StateImageState.NumStates];
			for (int i = 0; i < this.indices.Length; i++)
				this.indices[i] = indices != null && i < indices.Length ? indices[i] : -1;
			this.stride = stride;
		}

		public StateImageIndices(int normal, int selected, int hover, int focused, int pushed, int pushedSelected, int hoverSelected, int disabled)
			: this(new int[] { normal, selected, hover, focused, pushed, pushedSelected, hoverSelected, disabled }, 0)
		{
		}

		public int Stride
		{
			get { return stride; }
		}

		public int getStateImageIndex(int state)
		{
			return indices[state];
		}

		public StateImageIndices setStateImageIndex(int state, int index)
		{
			int[] copy = (int[])indices.Clone();
			copy[state] = index;
			return new StateImageIndices(copy, stride);
		}

		/// <summary>The indices moved on by offset (entries of -1 stay -1).</summary>
		public StateImageIndices offset(int offset)
		{
			int[] copy = (int[])indices.Clone();
			for (int i = 0; i < copy.Length; i++)
				if (copy[i] >= 0)
					copy[i] += offset;
			return new StateImageIndices(copy, stride);
		}

		/// <summary>
		/// The image index to draw for a state, falling back to the nearest state that has one:
		/// hover-selected and pushed-selected to selected, the rest to normal.
		/// </summary>
		public int imageIndexFor(int state)
		{
			if (indices[state] >= 0)
				return indices[state];
			if ((state == StateImageState.HoverSelected || state == StateImageState.PushedSelected) && indices[StateImageState.Selected] >= 0)
				return indices[StateImageState.Selected];
			return indices[StateImageState.Normal];
		}
	}
}
