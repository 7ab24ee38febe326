using System;

namespace GaltaVan.UI.RichTexts
{
	/// <summary>The tab stops of a paragraph, in increasing position.</summary>
	public class Tabs
	{
		/// <summary>The distance of the stops past the last set one, in points.</summary>
		public const float DefaultTabWidth = 36f;

		private readonly Tab[] tabs;

		public Tabs(Tab[] tabs, int count)
		{
			this.tabs = new Tab[count];
			Array.Copy(tabs, this.tabs, count);
			Array.Sort(this.tabs, (a, b) => a.Position.CompareTo(b.Position));
		}

		public int Count
		{
			get { return tabs.Length; }
		}

		public Tab this[int index]
		{
			get { return tabs[index]; }
		}

		/// <summary>The first stop past <paramref name="position"/>; past the set ones, the next multiple of DefaultTabWidth.</summary>
		public static float NextStop(Tabs tabs, float position)
		{
			if (tabs != null)
				foreach (Tab tab in tabs.tabs)
					if (tab.Position > position)
						return tab.Position;
			return ((int) Math.Floor(position / DefaultTabWidth) + 1) * DefaultTabWidth;
		}
	}
}
