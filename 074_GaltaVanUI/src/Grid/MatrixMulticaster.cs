using GaltaVan.Util;
using GaltaVan.Util.Event;

namespace GaltaVan.UI
{
	/// <summary>
	/// Hands the changes of a grid matrix to its <see cref="IMatrixListener"/>s. Unless set to use
	/// synchronous events, a listener is called on the main thread (at once when the change is made
	/// there); with synchronous events, on the thread that made the change.
	/// </summary>
	public class MatrixMulticaster : EventMulticaster, IMatrixListener
	{
		private bool useSynchronEvents;

		public void setUseSynchronEvents(bool useSynchron)
		{
			useSynchronEvents = useSynchron;
		}

		protected override object callListener(IEventListener eventListener, object _event)
		{
			IMatrixListener listener = (IMatrixListener)eventListener;
			MatrixEvent e = (MatrixEvent)_event;
			switch (e.kind)
			{
				case MatrixEvent.Kind.Size:
					listener.sizeChanged();
					break;
				case MatrixEvent.Kind.RowHeader:
					listener.rowHeaderChanged(e.startRow, e.nRows);
					break;
				case MatrixEvent.Kind.ColumnHeader:
					listener.columnHeaderChanged(e.startColumn, e.nColumns);
					break;
				default:
					listener.dataChanged(e.startRow, e.startColumn, e.nRows, e.nColumns);
					break;
			}
			return null;
		}

		private void fire(MatrixEvent e)
		{
			if (useSynchronEvents)
			{
				callListeners(e);
				return;
			}
			foreach (IEventListener listener in Listeners)
			{
				if (listener is ImmediateListener)
					doCallListener(listener, e);
				else
					new MainThreadListener(listener).Post(this, e);
			}
		}

		public void sizeChanged()
		{
			fire(new MatrixEvent(MatrixEvent.Kind.Size, -1, -1, -1, -1));
		}

		public void rowHeaderChanged(int startRow, int nRows)
		{
			fire(new MatrixEvent(MatrixEvent.Kind.RowHeader, startRow, -1, nRows, -1));
		}

		public void columnHeaderChanged(int startColumn, int nColumns)
		{
			fire(new MatrixEvent(MatrixEvent.Kind.ColumnHeader, -1, startColumn, -1, nColumns));
		}

		public void dataChanged(int startRow, int startColumn, int nRows, int nColumns)
		{
			fire(new MatrixEvent(MatrixEvent.Kind.Data, startRow, startColumn, nRows, nColumns));
		}
	}
}
