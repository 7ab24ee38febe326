using System;

using GaltaVan.Util;

namespace GaltaVan.UI.Plots
{
	/// <summary>
	/// The points a plot part draws: a number of points, each with the columns that getDataTypes
	/// names. Readers Lock the array while they read it; writers call DataChanged (or
	/// DataAppended) after changing it, which counts the change and tells the listeners.
	/// </summary>
	public abstract class PlotDataArray
	{
		private int lockCount;
		private int dataChanges;
		private int references;

		/// <summary>Raised by DataChanged: the points may all be different.</summary>
		public event EventHandler Changed;
		/// <summary>Raised by DataAppended: points were added at the end, the others stay.</summary>
		public event EventHandler Appended;

		public abstract int getNumData();

		/// <summary>
		/// Fills plotData with the point at pos. Returns whether the point is joined to the one
		/// before it.
		/// </summary>
		public abstract bool getDataAt(int pos, PlotData plotData);

		public abstract PlotDataType[] getDataTypes();

		/// <summary>
		/// How often the data has changed; a reader that keeps results compares it with the count
		/// it saw.
		/// </summary>
		public virtual int getDataChanges()
		{
			return dataChanges;
		}

		/// <summary>The row of the source that the point at validIndex comes from.</summary>
		public virtual int getRealIndex(int validIndex)
		{
			return validIndex;
		}

		public void DataChanged()
		{
			++dataChanges;
			EventHandler handler = Changed;
			if (handler != null)
				handler(this, EventArgs.Empty);
		}

		public void DataAppended()
		{
			++dataChanges;
			EventHandler handler = Appended;
			if (handler != null)
				handler(this, EventArgs.Empty);
		}

		/// <summary>
		/// Locks the data against changes while it is read; nested calls lock once. Each Lock
		/// needs one Unlock.
		/// </summary>
		public void Lock()
		{
			if (lockCount++ == 0)
				doLock();
		}

		public void Unlock()
		{
			if (lockCount <= 0)
				throw new InvalidOperationException("PlotDataArray unlocked more often than locked");
			if (--lockCount == 0)
				doUnlock();
		}

		protected virtual void doLock()
		{
		}

		protected virtual void doUnlock()
		{
		}

		/// <summary>
		/// Counts one more user (a curve in a plot, an interactor) of the array; the array is
		/// Active while it has any.
		/// </summary>
		public void AddReference()
		{
			if (references++ == 0)
				OnActiveChanged(EventArgs.Empty);
		}

		public void RemoveReference()
		{
			if (references <= 0)
				throw new InvalidOperationException("PlotDataArray released more often than referenced");
			if (--references == 0)
				OnActiveChanged(EventArgs.Empty);
		}

		/// <summary>
		/// True while the array has users (AddReference); sources subscribe to their data only
		/// then.
		/// </summary>
		public bool Active
		{
			get { return references > 0; }
		}

		/// <summary>Called when Active changes; sources subscribe to their data or unsubscribe here.</summary>
		protected virtual void OnActiveChanged(EventArgs e)
		{
		}

		/// <summary>The first column of the given type, or -1.</summary>
		public int IndexOf(PlotDataType type)
		{
			PlotDataType[] types = getDataTypes();
			return types == null ? -1 : Array.IndexOf(types, type);
		}

		/// <summary>
		/// The smallest and largest finite value of a column, read under the lock; Range.Undefined when the
		/// column holds no finite value.
		/// </summary>
		public Range getRange(int column)
		{
			double min = double.PositiveInfinity, max = double.NegativeInfinity;
			Lock();
			try
			{
				PlotData plotData = new PlotData(getDataTypes().Length);
				int n = getNumData();
				for (int i = 0; i < n; ++i)
				{
					getDataAt(i, plotData);
					double v = plotData.entries[column].val;
					if (double.IsNaN(v) || double.IsInfinity(v))
						continue;
					if (v < min) min = v;
					if (v > max) max = v;
				}
			}
			finally
			{
				Unlock();
			}
			return min <= max ? new Range(min, max) : Range.Undefined;
		}
	}
}
