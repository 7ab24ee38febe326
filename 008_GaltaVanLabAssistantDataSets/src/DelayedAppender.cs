/*
 * Buffers time-stamped rows for one table and writes them later through jobs posted to a
 * SequentialWorker, so appending callers don't take the table's write lock themselves. An append
 * either posts a job or, while earlier work is still pending, merges into a pending chunk. The job
 * for the earlier point then finds that chunk through chunkReplacement and writes it instead, so a
 * burst of appends becomes one write. In Regularly mode, posts closer than half a second apart are
 * refused and the appender enlists in a static list that a background thread polls to repost the
 * pending work. Pending state is guarded by lock(this), and table writes by the table's write
 * lock.
 */
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using System.Threading;
using GaltaVan.DataSets;
using GaltaVan.Util;
using TickCount = GaltaVan.Util.TickCount;
using ArrayDoubleVector = GaltaVan.Util.ArrayDoubleVector;
using StringVector = GaltaVan.Util.StringVector;
using EventArgs = System.EventArgs;

namespace GaltaVan.LabAssistant.DataSets
{
	/// <summary>
	///     Manages the appending requests for a single table.
	/// </summary>
	public class DelayedAppender : Postponer
	{
		
		/// <summary>
		/// Initial capacity, in points, of a pooled single-column chunk; its buffer holds twice as
		/// many doubles, one time and one value per point.
		/// </summary>
		private const int DefaultChunkSize = 20;

		/// <summary>
		/// Shared pool of PointData; each single-value point job returns its object here after
		/// running.
		/// </summary>
		private static LossyPool pointPool;

		/// <summary>
		/// Shared pool of SingleDoubleColumnChunk objects, refilled by their Dispose.
		/// </summary>
		private static LossyPool singleColumnChunkPool;

		private TableValue history;

		private string timeColumnKey;

		private string[] yColumnNames;
		/// <summary>
		/// True only when exactly one y column is configured and it is an IDoubleVector. It decides
		/// which chunk class is used and whether object-array appends take the single-value path.
		/// </summary>
		private bool isSingleDoubleColumn;

		/// <summary>
		/// All posts every append as its own job and records no pending work. Regularly throttles
		/// posts through PrepareToPost. Any other value coalesces appends but never refuses a post.
		/// </summary>
		private DelayedAppendMethod appendMethod;

		protected IDoubleVector timeColumn;

		protected IBoolVector connectionColumn;

		protected IPrimitiveVector[] destVectors;

		/// <summary>
		/// Non-null between BeginChunk and EndChunk; while set, every append goes into it instead
		/// of being posted.
		/// </summary>
		private Chunk currentChunk;

		/// <summary>
		/// The handlers are created once in the constructor and reused for every PostJob call.
		/// </summary>
		private System.EventHandler ehAddPoint;

		private System.EventHandler ehAddMultiPoint;

		private System.EventHandler ehAddChunk;

		private System.EventHandler ehBreak;

		/// <summary>
		/// The one instance returned by every BeginChunk; disposing it calls EndChunk.
		/// </summary>
		private readonly ChunkDisposable chunkDisposable;

		/// <summary>
		/// Last single point handed out for posting and not yet claimed by its job; appends made
		/// meanwhile are merged with it by ConvertPendingToChunk.
		/// </summary>
		private PointData pendingPoint = null;

		private MultiPointData pendingMultiPoint = null;
		
		/// <summary>
		/// Chunk collecting coalesced appends; it is written either by its own job or through the
		/// chunkReplacement of the pending point.
		/// </summary>
		private Chunk pendingChunk = null;

		/// <summary>
		/// True while a pending point, multi-point or chunk exists that no running job has claimed;
		/// while true, appends merge instead of posting.
		/// </summary>
		private bool hasPendingAppend = false;

		/// <summary>
		/// Stamped on every PrepareToPost call in Regularly mode, whether the post was allowed or
		/// refused.
		/// </summary>
		private bool hasTimeLastPostAttempt = false;

		private TickCount timeLastPostAttempt;

		private static readonly System.TimeSpan regularInterval;

		/// <summary>
		/// Set when PrepareToPost refuses a post; FeelingRejected clears it and posts the pending
		/// work.
		/// </summary>
		private bool hasRejectedJob;

		/// <summary>
		/// This appender's node in rejectees, or null when not enlisted.
		/// </summary>
		private LinkedListEntry rejecteeEntry;

		private TickCount timeLastRejectedJob;

		/// <summary>
		/// How long an appender stays in rejectees after its last refusal before FeelingRejected
		/// removes it.
		/// </summary>
		private static readonly System.TimeSpan rejecteeRemovalTimeout;

		/// <summary>
		/// Appenders with refused posts, polled by the background thread; every access locks the
		/// list itself.
		/// </summary>
		private static LinkedList rejectees;

		private object lastWorkedArg;

		private object lastWorkedChunk;

		private object pendingChunkAtWork;

		private object pendingPointAtWork;

		private object pendingMultiAtWork;

		/// <summary>
		/// Wraps the single y column name in a one-element array.
		/// </summary>
		public DelayedAppender(SequentialWorker worker, TableValue history, string yColumnName, DelayedAppendMethod appendMethod) : this(worker, history, new string[] {yColumnName}, appendMethod)
		{			
		}
		
		/// <summary>
		/// Uses "time" as the time column key.
		/// </summary>
		public DelayedAppender(SequentialWorker worker, TableValue history, string[] yColumnNames, DelayedAppendMethod appendMethod) : this(worker, history, "time", yColumnNames, appendMethod)
		{
		}		

		public DelayedAppender(SequentialWorker worker, TableValue history, string timeColumnKey, string[] yColumnNames, DelayedAppendMethod appendMethod) : base(worker)
		{
				this.history = history;
				this.timeColumnKey = timeColumnKey;
				this.yColumnNames = yColumnNames;
				this.appendMethod = appendMethod;
				ehAddPoint = WorkAddPoint;
				ehAddMultiPoint = WorkAddMultiPoint;
				ehAddChunk = WorkAddChunk;
				ehBreak = WorkBreak;
				chunkDisposable = new ChunkDisposable(this);
				// Columns are resolved once here, and all later writes go to these vector objects
				// rather than looking columns up by name.
				InitDest();
		}		

		/// <summary>
		/// Creates the shared pools and the rejectees list, and starts the single low-priority
		/// thread that reposts refused work for all appenders.
		/// </summary>
		static DelayedAppender()
		{
			pointPool = new LossyPool(CreatePointData, 800);
			singleColumnChunkPool = new LossyPool(CreateSingleColumnChunk, 400);
			regularInterval = System.TimeSpan.FromSeconds(0.5);
			rejecteeRemovalTimeout = System.TimeSpan.FromSeconds(5.0);
			rejectees = new LinkedList(true);
			ThreadEx thread = new ThreadEx(Run);
			thread.Name = "Delayed Rejectee Appender";
			thread.Priority = System.Threading.ThreadPriority.Lowest;
			thread.IsBackground = true;
			thread.Start();
		}

		/// <summary>
		/// destVectors[i] belongs to yColumnNames[i], and in AddRow it receives columnValues[i].
		/// </summary>
		private void InitDest()
		{
			timeColumn = history.getTimeColumn(timeColumnKey);
			connectionColumn = history.getConnectionColumn();
			destVectors = new IPrimitiveVector[yColumnNames.Length];
			for (int i = 0; i < yColumnNames.Length; i++) 
			{
				destVectors[i] = history.GetColumn(yColumnNames[i]);				

			}
			if (destVectors.Length == 1 && destVectors[0] is IDoubleVector)
			{
				isSingleDoubleColumn = true;				
			}
			else
			{
				System.Console.WriteLine("sdhksjdf");
			}
		}

		public TableValue History
		{
			get
			{
				return history;
			}
		}

		/// <summary>
		/// Overloads without a method default to Regularly.
		/// </summary>
		public DelayedAppender(SequentialWorker worker, TableValue history, string yColumnName) : this(worker, history, yColumnName, DelayedAppendMethod.Regularly)
		{			
		}

		public DelayedAppender(SequentialWorker worker, TableValue history, string[] yColumnNames) : this(worker, history, yColumnNames, DelayedAppendMethod.Regularly)
		{
		}

		public DelayedAppender(SequentialWorker worker, TableValue history, string timeColumnKey, string[] yColumnNames) : this(worker, history, timeColumnKey, yColumnNames, DelayedAppendMethod.Regularly)
		{
		}

		public string FirstYColumnName
		{
			get
			{
				return yColumnNames[0];
			}
		}

		/// <summary>
		/// Argument of a single-value point job. chunkReplacement is set when later appends turned
		/// the point into a chunk, so the job writes that chunk instead.
		/// </summary>
		private class PointData : EventArgs
		{
			internal AbsTime time;

			internal double singleDouble;

			internal bool silentAutoOrder;

			internal Chunk chunkReplacement;
		}

		private class MultiPointData : EventArgs
		{
			internal AbsTime time;

			internal object[] columnValues;

			internal bool silentAutoOrder;

			internal Chunk chunkReplacement;

			internal MultiPointData(AbsTime time, object[] columnValues, bool silentAutoOrder)
			{
				this.time = time;
				this.columnValues = columnValues;
				this.silentAutoOrder = silentAutoOrder;
			}
		}

		/// <summary>
		/// Base of both chunk kinds; silentAutoOrder is passed to DoOrder for every row of the
		/// chunk.
		/// </summary>
		private class Chunk : EventArgs
		{
			internal bool silentAutoOrder;

			internal Chunk()
			{
			}

			internal Chunk(bool silentAutoOrder)
			{
				this.silentAutoOrder = silentAutoOrder;
			}
		}

		/// <summary>
		/// Keeps one time and one value array per row, in append order.
		/// </summary>
		private class MultiColumnChunk : Chunk
		{
			internal ArrayDoubleVector times = new ArrayDoubleVector();

			internal List<object[]> rows = new List<object[]>();			

			internal MultiColumnChunk(bool silentAutoOrder) : base(silentAutoOrder)
			{
			}			

			internal void Append(double time, object[] row)
			{
				times.Add(time);
				rows.Add(row);
			}
		}
		
		private class SingleDoubleColumnChunk : Chunk, System.IDisposable
		{
			internal bool isInPool;

			internal int nPoints;

			/// <summary>
			/// Pairs are stored as time, value, time, value, so point n sits at indices 2n and
			/// 2n+1.
			/// </summary>
			internal double[] interleavedData = new double[DefaultChunkSize * 2];

			internal void Append(double time, double val)
			{
				int i = nPoints * 2;
				// Example: with the default 40-slot buffer and nPoints 20, i is 40 and 42 exceeds
				// 40, so the buffer is reallocated before writing.
				if (i + 2 > interleavedData.Length)
				{
					interleavedData = MemUtilities.realloc(interleavedData);
				}
				interleavedData[i++] = time;
				interleavedData[i] = val;
				nPoints++;
			}

			/// <summary>
			/// Clears the count, swaps an enlarged buffer for a default-size one, and returns the
			/// chunk to the pool; the caller must not touch it afterwards.
			/// </summary>
			public void Dispose()
			{
				isInPool = true;
				nPoints = 0;
				if (interleavedData.Length != DefaultChunkSize * 2)
				{
					interleavedData = new double[DefaultChunkSize * 2];
				}
				singleColumnChunkPool.returnObjectSynchronized(this);
			}
		}

		/// <summary>
		/// Marks a pooled chunk as in use and sets its ordering flag; its buffer is whatever
		/// Dispose left.
		/// </summary>
		private static SingleDoubleColumnChunk AllocateSingleDoubleColumnChunk(bool silentAutoOrder)
		{
			SingleDoubleColumnChunk chunk = (SingleDoubleColumnChunk)singleColumnChunkPool.getObjectSynchronized();
			chunk.nPoints = 0;
			chunk.isInPool = false;
			chunk.silentAutoOrder = silentAutoOrder;
			return chunk;
		}
	
		public System.IDisposable BeginChunk()
		{			 
			return BeginChunk(false);
		}
				
		/// <summary>
		/// Appends made until the returned object is disposed collect in currentChunk and are
		/// handed on as one unit by EndChunk.
		/// </summary>
		public System.IDisposable BeginChunk(bool silentAutoOrder)
		{ 
			System.IDisposable tableLock;

			lock (this)
			{				
				if (isSingleDoubleColumn)
				{
					currentChunk = AllocateSingleDoubleColumnChunk(silentAutoOrder);
				}
				else
				{
					currentChunk = new MultiColumnChunk(silentAutoOrder);
				}	
				tableLock = chunkDisposable;
			}

			return tableLock;
		}

		public void EndChunk()
		{
			lock (this)
			{
				// Pending work is written by a single job, whether already queued or awaiting
				// repost, so the chunk's rows are copied into the pending chunk instead of being
				// posted separately.
				if (hasPendingAppend)
				{
					if (pendingChunk == null)
					{
						ConvertPendingToChunk();
					}
		   
					if(isSingleDoubleColumn)
					{
						SingleDoubleColumnChunk currentChunkSingleDoubleColumn = (SingleDoubleColumnChunk)currentChunk;
						SingleDoubleColumnChunk pendingChunkSingleDoubleColumn = (SingleDoubleColumnChunk)pendingChunk;
						int idx = 0;
						double [] arr = currentChunkSingleDoubleColumn.interleavedData;
						for (int i = 0; i < currentChunkSingleDoubleColumn.nPoints; i++) 
						{
							double time = arr[idx++];
							double val = arr[idx++];
							pendingChunkSingleDoubleColumn.Append(time, val);														
						}										
					}
					else
					{						
						MultiColumnChunk currentChunkMultiColumn = (MultiColumnChunk) currentChunk;
						MultiColumnChunk pendingChunkMultiColumn = (MultiColumnChunk) pendingChunk;
						for (int i = 0; i < currentChunkMultiColumn.times.Count; i++) 
						{
							double time = currentChunkMultiColumn.times[i];
							object [] values = currentChunkMultiColumn.rows[i];
							pendingChunkMultiColumn.Append(time, values);	
						}

					}
											
					// After copying, the single-column chunk goes back to the pool; a
					// MultiColumnChunk is simply dropped.
					if (currentChunk is SingleDoubleColumnChunk)
					{						
						((SingleDoubleColumnChunk) currentChunk).Dispose();
					}				
				}
				else
				{
					// With All, the chunk is posted but not recorded as pending, so later appends
					// post their own jobs.
					if (appendMethod != DelayedAppendMethod.All)
					{
						pendingChunk = currentChunk;
						hasPendingAppend = true;
					}
					if (PrepareToPost())
					{
						PostJob(ehAddChunk, currentChunk);
					}
				}
				// Cleared so that later appends use the pending or posting paths again.
				currentChunk = null;
			}					
		}
		
		/// <summary>
		/// Turns the pending point, multi-point first, into a one-row chunk that later appends can
		/// extend. Setting chunkReplacement makes the point's job write the chunk instead. Requires
		/// one of pendingPoint or pendingMultiPoint to be non-null.
		/// </summary>
		private void ConvertPendingToChunk()
		{
			if (pendingMultiPoint != null)
			{
				MultiColumnChunk chunk = new MultiColumnChunk(pendingMultiPoint.silentAutoOrder);
				pendingChunk = chunk;
				chunk.Append(pendingMultiPoint.time.ToDouble(), pendingMultiPoint.columnValues);
				pendingMultiPoint.chunkReplacement = pendingChunk;
				pendingMultiPoint = null;
			}
			else
			{
				SingleDoubleColumnChunk chunk = AllocateSingleDoubleColumnChunk(pendingPoint.silentAutoOrder);
				pendingChunk = chunk;
				chunk.Append(pendingPoint.time.ToDouble(), pendingPoint.singleDouble);
				pendingPoint.chunkReplacement = pendingChunk;
				pendingPoint = null;
			}
		}
		
		private PointData AllocatePoint(AbsTime time, double value, bool silentAutoOrder)
		{
			PointData chunk = (PointData)pointPool.getObjectSynchronized();
			chunk.time = time;
			chunk.singleDouble = value;
			chunk.silentAutoOrder = silentAutoOrder;
			return chunk;
		}

		public void Append(AbsTime time, double value)
		{			
			Append(time, value, false);
		}
				
		/// <summary>
		/// Inside an open chunk the value is added to that chunk. While a pending append exists, it
		/// merges into the pending chunk. Otherwise a pooled PointData becomes the pending append
		/// and is posted if PrepareToPost allows. The casts assume the single-double-column layout.
		/// </summary>
		public void Append(AbsTime time, double value, bool silentAutoOrder)
		{
			lock (this)
			{
				if (currentChunk != null)
				{
					SingleDoubleColumnChunk chunk = (SingleDoubleColumnChunk) currentChunk;
					chunk.Append(time.ToDouble(), value);
				}
				else if (hasPendingAppend)
				{
					if (pendingChunk == null)
					{
						ConvertPendingToChunk();
					}	               
					SingleDoubleColumnChunk chunk = (SingleDoubleColumnChunk)pendingChunk;
					chunk.Append(time.ToDouble(), value);
				}
				else
				{
					PointData newPoint = AllocatePoint(time, value, silentAutoOrder);
					if (appendMethod != DelayedAppendMethod.All)
					{
						pendingPoint = newPoint;
						hasPendingAppend = true;
					}
					if (PrepareToPost())
					{						
						PostJob(ehAddPoint, newPoint);
					}
				}
			}
		}

		/// <summary>
		/// When connectWithNext is false, a break follows the point, and both happen under one lock
		/// so no other append can slip between them.
		/// </summary>
		private void Append(AbsTime time, double value, bool connectWithNext, bool silentAutoOrder)
		{
			lock (this)
			{
				Append(time, value, silentAutoOrder);
				if (!connectWithNext)
				{
					Break();
				}
			}
		}  

		/// <summary>
		/// Single-double-column tables unwrap columnValues[0] as a double. Other tables store a
		/// clone of the array, so the caller may reuse it after the call.
		/// </summary>
		public void Append(AbsTime time, object[] columnValues, bool connectWithNext, bool silentAutoOrder)
		{ 
			if (isSingleDoubleColumn)
			{
				Append(time, (double) columnValues[0], connectWithNext, silentAutoOrder);
			} 
			else
			{
				lock (this)
				{
					if (currentChunk != null)
					{
						MultiColumnChunk chunk = (MultiColumnChunk) currentChunk;
						chunk.Append(time.ToDouble(), (object[]) columnValues.Clone());					
					}
					else
					{
						if (hasPendingAppend)
						{
							if (pendingChunk == null)
							{
								ConvertPendingToChunk();
							}	               
							MultiColumnChunk chunk = (MultiColumnChunk) pendingChunk;
							chunk.Append(time.ToDouble(), (object[]) columnValues.Clone());

						}
						else
						{
							MultiPointData newPoint = new MultiPointData(time, (object[]) columnValues.Clone(), silentAutoOrder);
							if (appendMethod != DelayedAppendMethod.All)
							{
								pendingMultiPoint = newPoint;
								hasPendingAppend = true;
							}
							if (PrepareToPost())
							{
								PostJob(ehAddMultiPoint, newPoint);
							}
						}			
						// On this path Break runs only outside an open chunk.
						if (!connectWithNext)
						{
							Break();
						}
					}
				}
			}
		}		
		

		/// <summary>
		/// Posts any refused pending work first, then forgets all pending state, so later appends
		/// start a new job instead of merging into one that may already have been written.
		/// </summary>
		protected void FlushPendingJobs()
		{
			lock (this)
			{
				FeelingRejected();
				pendingPoint = null;
				pendingMultiPoint = null;
				pendingChunk = null;
				hasPendingAppend = false;
			}
		}
		
		/// <summary>
		/// The break job is queued after the flushed work, so it applies after the rows appended
		/// before it.
		/// </summary>
		public void Break()
		{			
			lock (this)
			{
				FlushPendingJobs();
				PostJob(ehBreak, EventArgs.Empty);
			}
		}

		public void Stop()
		{			
		}
		
		/// <summary>
		/// Returns whether a row at doubleTime may be appended, and makes room for it. A time equal
		/// to or after the last time is accepted unchanged. One earlier by less than 2 is dropped
		/// with false. Otherwise every trailing row at or after the new time is removed from all
		/// columns. Example: times 1, 4, 6, 10 and new time 5 remove 10 and 6, leaving 1 and 4.
		/// </summary>
		private bool DoOrder(double doubleTime, bool silentAutoOrder)
		{
			if (timeColumn.Count > 0 && timeColumn[timeColumn.Count - 1] - doubleTime > 0)
			{
				if (timeColumn[timeColumn.Count - 1] - doubleTime < 2)
				{                    
					return false;
				}
				
				// Order table
				for (int i = timeColumn.Count - 1; i >= 0 && timeColumn[i] >= doubleTime; i--)
				{                    
					timeColumn.RemoveAt(i);
					connectionColumn.RemoveAt(i);
					for (int j = 0; j < destVectors.Length; j++)
					{
						destVectors[j].RemoveAt(i);
					}
					// Unless silent, the row before each removed one is marked unconnected, so the
					// last kept row ends its segment; in the example, the row at time 4 gets
					// false.
					if (!silentAutoOrder && i > 0)
					{
						connectionColumn[i - 1] = false;
					}					
				}				
			}
			return true;
		}

		/// <summary>
		/// Callers hold the table write lock. Values other than double, string or bool add nothing
		/// to their column.
		/// </summary>
		private void AddRow(double doubleTime, object[] line, bool silentAutoOrder)
		{
			if (!DoOrder(doubleTime, silentAutoOrder))
			{
				return;
			}

			timeColumn.Add(doubleTime);
			connectionColumn.Add(true);
			for (int i = 0; i < line.Length; i++)
			{
				object val = line[i];
				IPrimitiveVector column = destVectors[i];
				if (val is double)
				{
					((IDoubleVector) column).Add((double) val);
				}
				else if (val is string)
				{
					((StringVector) column).Add((string) val);
				}
				else if (val is bool)
				{
					((IBoolVector) column).Add((bool) val);
				}
			}
		}

		/// <summary>
		/// Writes each chunk row under the table write lock. DoOrder runs per row, so each
		/// out-of-order row is dropped or trims the table on its own.
		/// </summary>
		private void AddChunk(Chunk chunk)
		{
			AcquiredLock tableLock = history.lockNonRecursive(LockType.WRITE);
			try
			{
				if (isSingleDoubleColumn)
				{
					SingleDoubleColumnChunk singleDoubleChunk = (SingleDoubleColumnChunk)chunk;
					int idx = 0;
					double[] arr = singleDoubleChunk.interleavedData;
					for (int i = 0; i < singleDoubleChunk.nPoints; i++)
					{
						double time = arr[idx++];
						double val = arr[idx++];
						if (!DoOrder(time, chunk.silentAutoOrder))
						{
							continue;
						}						
						timeColumn.Add(time);							
						((IDoubleVector) destVectors[0]).Add(val);
						connectionColumn.Add(true);						
					}
				}
				else
				{	
					MultiColumnChunk chunkMultiColumn = (MultiColumnChunk) chunk;
					for (int i = 0; i < chunkMultiColumn.times.Count; i++)
					{
						double time = chunkMultiColumn.times[i];					
						object[] values = chunkMultiColumn.rows[i];
						AddRow(time, values, chunk.silentAutoOrder);
					}
				}

				
			}
			finally
			{
				if (tableLock != null)
					tableLock.Dispose();
			}
		}		

		/// <summary>
		/// The decision of what to write is made under lock(this): the replacement chunk if the
		/// point was converted, else the point itself. If that object is still pending, the pending
		/// state is cleared so the next append posts a new job. The write happens outside
		/// lock(this) under the table write lock, and the PointData returns to the pool either way.
		/// </summary>
		private void WorkAddPoint(object source, EventArgs e)
		{
			lastWorkedArg = e;
			PointData point = (PointData) e;
			Chunk chunk = null;
			lock (this)
			{
				pendingChunkAtWork = pendingChunk;
				pendingPointAtWork = pendingPoint;
				pendingMultiAtWork = pendingMultiPoint;

				if (point.chunkReplacement != null)
				{
					chunk = point.chunkReplacement;
					point.chunkReplacement = null;
					if (chunk == pendingChunk)
					{
						pendingChunk = null;
						hasPendingAppend = false;
					}
					lastWorkedChunk = chunk;					
				} 
				else
				{
					lastWorkedChunk = null;
					if (point == pendingPoint)
					{
						pendingPoint = null;
						hasPendingAppend = false;
					}
				}
			}
			// A pooled chunk is returned only after AddChunk has finished reading it.
			if (chunk != null)
			{
				AddChunk(chunk);	
				if (chunk is SingleDoubleColumnChunk)
				{
					((SingleDoubleColumnChunk) chunk).Dispose();
				}
			}				
			else
			{
				AcquiredLock tableLock = history.lockNonRecursive(LockType.WRITE);
				try
				{
					double time = point.time.ToDouble();
					if (DoOrder(time, point.silentAutoOrder))
					{
						timeColumn.Add(time);
						connectionColumn.Add(true);
						((IDoubleVector) destVectors[0]).Add(point.singleDouble);
					}
				}		
				finally
				{
					if (tableLock != null)
						tableLock.Dispose();
				}
			}
			pointPool.returnObjectSynchronized(point);
			JobExecuted();
		}		
		
		/// <summary>
		/// Same flow as WorkAddPoint for multi-column rows, except that MultiPointData is not
		/// pooled.
		/// </summary>
		private void WorkAddMultiPoint(object source, EventArgs e)
		{
			lastWorkedArg = e;
			MultiPointData point = (MultiPointData) e;
			Chunk chunk = null;
			lock (this)
			{
				pendingChunkAtWork = pendingChunk;
				pendingPointAtWork = pendingPoint;
				pendingMultiAtWork = pendingMultiPoint;

				if (point.chunkReplacement != null)
				{
					chunk = point.chunkReplacement;
					point.chunkReplacement = null;
					if (chunk == pendingChunk)
					{
						pendingChunk = null;
						hasPendingAppend = false;
					}
					lastWorkedChunk = chunk;					
				} 
				else
				{
					lastWorkedChunk = null;
					if (point == pendingMultiPoint)
					{
						pendingMultiPoint = null;
						hasPendingAppend = false;
					}
				}
			}
			if (chunk != null)
			{
				AddChunk(chunk);
				if (chunk is SingleDoubleColumnChunk)
				{
					((SingleDoubleColumnChunk) chunk).Dispose();
				}
			}				
			else
			{
				using (history.lockNonRecursive(LockType.WRITE))
				{						
					AddRow(point.time.ToDouble(), point.columnValues, point.silentAutoOrder);
				}
			}
			JobExecuted();
		}				

		/// <summary>
		/// Clears pending state if this chunk is still pending, writes it, then returns a
		/// single-column chunk to its pool.
		/// </summary>
		private void WorkAddChunk(object source, EventArgs e)
		{
			Chunk chunk = (Chunk) e;
			lock (this)
			{
				if (chunk == pendingChunk)
				{
					pendingChunk = null;
					hasPendingAppend = false;
				}
			}
			AddChunk(chunk);
			if (chunk is SingleDoubleColumnChunk)
			{
				((SingleDoubleColumnChunk) chunk).Dispose();
			}
			JobExecuted();
		}

		/// <summary>
		/// Runs in queue order, after the writes posted before the Break that queued it.
		/// </summary>
		private void WorkBreak(object source, EventArgs e)
		{
			DataSetUtil.breakTimedTable(history);
			JobExecuted();
		}

		/// <summary>
		/// Factory used by pointPool to create new PointData.
		/// </summary>
		private static object CreatePointData()
		{
			return new PointData();
		}

		/// <summary>
		/// New pooled chunks start marked as in the pool until allocated.
		/// </summary>
		private static object CreateSingleColumnChunk()
		{
			SingleDoubleColumnChunk chunk = new SingleDoubleColumnChunk();
			chunk.isInPool = true;			
			return chunk;
		}

		/// <summary>
		/// In Regularly mode, a call within half a second of the previous call is refused. The
		/// appender then enlists in rejectees once and records the refusal time. The finally block
		/// stamps every call. Example: calls at 0.0 s and 0.3 s, where the second is refused and
		/// its work stays pending until reposted. Other modes always allow the post.
		/// </summary>
		private bool PrepareToPost()
		{			
			if (appendMethod != DelayedAppendMethod.Regularly)
			{
				return true;
			}
			else
			{
				TickCount now = TickCount.Now;
				try
				{
					if (hasTimeLastPostAttempt && now - timeLastPostAttempt < regularInterval)
					{
						hasRejectedJob = true;
						if (rejecteeEntry == null)
						{
							lock (rejectees)
							{
								rejecteeEntry = rejectees.AddFirst(this);
							}
						}
						timeLastRejectedJob = now;
						return false;
					}
					else
					{
						return true;
					}
				}
				finally
				{
					timeLastPostAttempt = now;
					hasTimeLastPostAttempt = true;
				}
			}
		}

		/// <summary>
		/// With a refusal outstanding, posts whichever pending object exists, checking the chunk
		/// first. Otherwise, once more than five seconds have passed since the last refusal, it
		/// leaves rejectees and deallocates its node. It takes lock(this) before lock(rejectees).
		/// </summary>
		private void FeelingRejected()
		{			
			lock (this)
			{
				if (hasRejectedJob)
				{
					hasRejectedJob = false;
					if (hasPendingAppend)
					{
						if (pendingChunk != null)
						{
							PostJob(ehAddChunk, pendingChunk);
						}
						else if (pendingPoint != null)
						{
							PostJob(ehAddPoint, pendingPoint);
						}
						else if (pendingMultiPoint != null)
						{
							PostJob(ehAddMultiPoint, pendingMultiPoint);

						}
					}
				}
				else if (rejecteeEntry != null)
				{
					TickCount now = TickCount.Now;
					if (now - timeLastRejectedJob > rejecteeRemovalTimeout)
					{
						lock (rejectees)
						{
							rejectees.Remove(rejecteeEntry);
							rejectees.Deallocate(rejecteeEntry);
						}
						rejecteeEntry = null;
					}
				}
			}
		}

		/// <summary>
		/// Every half second, copies rejectees into a reused array under the list lock, then calls
		/// FeelingRejected on each entry without holding that lock. This avoids taking the two
		/// locks in the opposite order. The entries are then cleared so no references are kept.
		/// </summary>
		private static void Run()
		{
			DelayedAppender[] appenders = new DelayedAppender[0];
			while (true)
			{
				Thread.Sleep(System.TimeSpan.FromSeconds(0.5));
				int nAppenders; int i;
				lock (rejectees)
				{
					nAppenders = rejectees.Count;
					if (appenders.Length < nAppenders)
					{
						appenders = new DelayedAppender[nAppenders];
					}
					rejectees.CopyTo(appenders);
				}
				for (i = 0; i < nAppenders; i++)
				{
					appenders[i].FeelingRejected();
				}
				for (i = 0; i < nAppenders; i++)
				{
					appenders[i] = null;
				}
			}
		}


		/// <summary>
		/// Returned by BeginChunk so a using block ends the chunk when disposed.
		/// </summary>
		private class ChunkDisposable : System.IDisposable
		{
			private DelayedAppender owner;

			internal ChunkDisposable(DelayedAppender owner)
			{
				this.owner = owner;
			}

			public void Dispose()
			{
				owner.EndChunk();
			}
		}
	}
    
}
