/*
 * Collects datapoints from a multicaster into per-stream histories on a background thread and fits
 * lines to them on request. The constructor subscribes datapointStream to the source, and
 * monitorStream registers which stream ids to record. Start launches run, which blocks on each
 * datapoint, appends it to the matching history and then passes the event to handle. terminate
 * ends the stream.
 */
using System.Collections;

namespace GaltaVan.LabAssistant.Util
{
	public class DatastreamMonitor
	{
		public DatapointStream  datapointStream = new DatapointStream();

		/// <summary>
		/// Maps a stream id to its history. histories holds the same objects in registration order
		/// so handle can reset them all.
		/// </summary>
		private GaltaVan.Util.IntHashtable hashTable = new GaltaVan.Util.IntHashtable();
		private ArrayList histories = new ArrayList();
		private bool hasTimeOfLastData = false;
		private double timeOfLastData;


		public DatastreamMonitor(DatapointMulticaster source)
		{
			source.addListener(this.datapointStream);
		}
		public DoubleHistory getHistory(int idStream)
		{
			return (DoubleHistory) this.hashTable[idStream];
		}
		private DoubleHistory getHistoryAt(int index)
		{
			return (DoubleHistory) this.histories[index];
		}
		public double getPresentTime()
		{
			if (this.hasTimeOfLastData)
				return this.timeOfLastData;
			else
				return 0.0;
		}
		
		public class HistoryFit {
			public bool fail;
			public DoubleHistory.LineFit line;
			public double extrapolatedValue;
		}

		/// <summary>
		/// Fails, with fail left true, for an unknown stream or fewer than 3 points. A positive
		/// timeSpan limits the fit to history.getIndex(timeSpan) points; otherwise all points are
		/// used.
		/// </summary>
		public HistoryFit fitHistory(int idStream, bool sloped, double timeSpan)
		{
			HistoryFit result = new HistoryFit();
			DoubleHistory history = this.getHistory(idStream);
			result.fail = true;
			if (history == null)
				return result;
			
			int index = history.Count;
			if (timeSpan > 0.0)
				index = history.getIndex(timeSpan);

			if (index < 3)
				return result;

			result.line = history.fitLine(index);
			// When sloped is set, this takes the fitted line's value; otherwise it takes the plain
			// average over the same points.
			result.extrapolatedValue = sloped ? result.line.value : history.average(index);
			result.fail = false;
			return result;
		}

		protected void handle(DatapointEvent _event)
		{
			int id = _event.idEvent;

			switch (id)
			{
				// An event with this id resets every monitored history; all other ids are ignored
				// here.
				case 4096:
					for (int k = 0; k < this.histories.Count; k++)
					{
						this.getHistoryAt(k).reset();
					}
					return;

				default:
					return;
			}
		}
		protected virtual void run()
		{
			try {
				while (true) {
					DatapointEvent _event = this.datapointStream.awaitDatapoint();
					int idStream = _event.idEvent;
					DoubleHistory history = this.getHistory(idStream);
					if (history != null)
					{
						history.addAbsolute(_event.value, _event.time);
						this.timeOfLastData = _event.time;
						this.hasTimeOfLastData = true;
					}
					this.handle(_event);
				}
			} catch (System.Threading.ThreadInterruptedException) {
			}
		}
		/// <summary>
		/// Registering an id twice replaces its map entry, but both histories stay in the list, so
		/// both are reset.
		/// </summary>
		public void monitorStream(int idStream, int nDatapoints)
		{
			DoubleHistory history = new DoubleHistory(nDatapoints);
			this.hashTable[idStream] = history;
			this.histories.Add(history);
		}
		public void terminate(bool wait)
		{
			this.datapointStream.terminateStream(wait);
		}
		public void Start()
		{
			GaltaVan.Util.ThreadEx thread = new GaltaVan.Util.ThreadEx(new System.Threading.ThreadStart(run));
			thread.Start();
		}
	}
}
