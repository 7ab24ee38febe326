/*
 * Runs a registered table reducer in the background as rows are added to a table. Registration
 * wraps the reducer in a Processor and registers it with TableValue under the reducer's type name.
 * CreateTableReducer then builds a TableMonitor for one table, and the monitor must be started
 * before it subscribes to changes. The monitor counts changes and, after a randomized count or
 * once the table reaches the reducer's maximum size, queues a thread-pool job that hands
 * TableValue.Process a state string. That string is the format the Processor parses before it
 * calls Reduce under a lock held per registered type.
 */
using System;
using System.Collections.Generic;

using GaltaVan.DataSets;
using System.Threading;
using GaltaVan.Util;

namespace GaltaVan.LabAssistant.DataSets
{
	public class RegisteredTableReducerType
	{
		internal RegisteredTableReducerType()
		{
		}
	}
		
	public abstract class TableReducerManager 
	{
		private class Processor : TableValue.IProcessor
		{
			TableReducerManager.RegisteredType type;
			
			internal Processor(TableReducerManager.RegisteredType type)
			{
				this.type = type;
			}
			
			internal int MaxSourceSize
			{
				get { return type.reducerImpl.MaxSourceSize; }
			}
			
			public void Process(TableValue table, String data)
			{
				try
				{																		
					// The state string is "name,active,cause,count", as StateToString builds it.
					// For example, "x,1,2,5" gives colEnd 1, the active flag '1' at index 2, the
					// cause '2' at index 4, and the count read from index 6. The name ends at the
					// first comma, and the cause must be a single digit.
					int colEnd = data.IndexOf(',');
					string colName = data.Substring(0, colEnd);
					char isActiveChar = data[colEnd+1];
					bool isActive = isActiveChar == '1';
					int causeStart = colEnd + 2;
					char causeChar = data[causeStart+1];
					ReductionCause cause = (ReductionCause)(causeChar - '0');
					int addedStart = causeStart + 2;
					string addedString = data.Substring(addedStart+1);
					int nAddedSinceLastCleanup = int.Parse(addedString);
					
					ReducerState state = new ReducerState();
					state.isActive = isActive;
					state.nAddedSinceLastCleanup = nAddedSinceLastCleanup;
					
					// There is one Processor per registered type, so this lock serializes Reduce
					// calls for every table that uses the same reducer.
					lock (this)
					{
						type.reducerImpl.Reduce(table, colName, state, cause);
					}
				}
				catch (Exception x)
				{
					Unexpected.exception(x);
				}
			}
		}
		
		private class TableMonitor : ITableReducerInterface, ValueSubscriber, IEventListener
		{
			/// <summary>
			/// This generator has a fixed seed and is shared by all monitors, which is why it is
			/// locked whenever a number is drawn.
			/// </summary>
			private static Random random = new Random(12345);
			private TableReducerManager.RegisteredType type;
			private TableValue table;
			private string xColumnName;
			private bool isStarted;
			private int nAddedSinceLastCleanup;
			private int nToAddBeforeCleanup;
			/// <summary>
			/// Stays set while a cleanup job is queued or running, so that later changes don't
			/// queue another job; RunReducer clears it.
			/// </summary>
			private bool isReducing;
			
			// Cached header and the state it was built for
			private string cachedHeader;
			private bool cachedHeaderIsStarted;
			private ReductionCause cachedCause = (ReductionCause)(-1); 
			
			internal TableMonitor(TableReducerManager.RegisteredType type, TableValue table, string xColumnName)
			{
				this.type = type;
				this.table = table;
				this.xColumnName = xColumnName;
			}
			
			public void Start()
			{
				if (isStarted)
					return;
				isStarted = true;
				table.subscribe(this);
			}
			
			public void Stop()
			{
				if (!isStarted)
					return;
				isStarted = false;
				table.unSubscribe(this);
				// Runs one last reduction synchronously on the calling thread, after
				// unsubscribing. Because isStarted is already false, the active flag is written as
				// "0".
				RunReducer(ReductionCause.OnClose);
			}
		
			private string StateToString(ReductionCause cause)
			{
				bool localIsStarted = isStarted;
				// Rebuilds the prefix only when the started state or the cause differs from the
				// cached ones; the count is appended fresh on every call.
				if (cachedHeader == null || 
				    cachedHeaderIsStarted != localIsStarted ||
				    cause != cachedCause)
				{
					cachedHeader = xColumnName + "," + 
								   (localIsStarted ? "1" : "0") + "," + 
								   (int)cause + ",";
					cachedHeaderIsStarted = localIsStarted;
					cachedCause = cause;
				}
				return cachedHeader + nAddedSinceLastCleanup;
			}
			
			private void RunReducer(ReductionCause cause)
			{
				try
				{
					string stateString = StateToString(cause);
					table.Process(type.regdProcessor, stateString);
					// The counter restarts only after the state has been handed to the table.
					nAddedSinceLastCleanup = 0;
					isReducing = false;
				}
				catch (Exception x)
				{
					Unexpected.exception(x);
				}
			}
			
			private void RunReducer_(object state)
			{
				RunReducer(ReductionCause.OnAdd);
			}
			
			private void TrigCleanup()
			{
				if (isReducing)
					return;
				isReducing = true;
				
				// Start a cleanup thread
				ThreadPoolEx.QueueUserWorkItem(new WaitCallback(RunReducer_));
			}
			
			private void Value_ValueChanged(object source, ValueChangedEventArgs e)
			{
				if (source != table)
					return;
				if (nToAddBeforeCleanup == 0)
				{
					int rand;
					lock (random)
						rand = random.Next() & 0x7fffffff;
					// With the default of 600 the threshold falls in 300..899, which spreads the
					// cleanup points of different monitors.
					nToAddBeforeCleanup = type.reduceEvery / 2 + rand % type.reduceEvery;
				}
				int h = table.getHeight();
				int maxSourceSize = type.processor.MaxSourceSize;
				++nAddedSinceLastCleanup;
				// A nonzero MaxSourceSize forces a cleanup once the table height reaches it,
				// whatever the count.
				if (nAddedSinceLastCleanup >= nToAddBeforeCleanup ||
				    (maxSourceSize != 0 && h >= maxSourceSize))
				{
					TrigCleanup();
					// A zero threshold makes the next change draw a new random threshold.
					nToAddBeforeCleanup = 0;
				}
		    }
			
			public void initialValue(Value value)
			{
			}
			
			public void valueChangedWriteLocked(Value value, ValueChange change, AbsTime time)
			{
			}

			/// <summary>
			/// Only this post-change callback counts changes; the other two callbacks do nothing.
			/// </summary>
			public void valueChanged(Value value, ValueChange change, AbsTime time)
			{ Value_ValueChanged(value, null); }
		}
		
		private class RegisteredType : RegisteredTableReducerType
		{
			internal ITableReducer reducerImpl;			
			internal TableReducerManager.Processor processor;
			internal TableValue.RegisteredProcessor regdProcessor;
			internal int reduceEvery = 600;
			
			public RegisteredType() : base() { }
		}
		
		private const int DefaultReduceEvery = 600;
		
		private static List<TableReducerManager.RegisteredType> registeredReducers = new List<TableReducerManager.RegisteredType>();
		
		public static RegisteredTableReducerType RegisterTableReducerType(ITableReducer reducerImpl)
		{
			return RegisterTableReducerType(reducerImpl, DefaultReduceEvery);
		}

		public static RegisteredTableReducerType RegisterTableReducerType(ITableReducer reducerImpl, int reduceEvery)
		{
			
			TableReducerManager.RegisteredType type = 
				new TableReducerManager.RegisteredType();
			type.reducerImpl = reducerImpl;
			type.processor = new TableReducerManager.Processor(type);
			type.reduceEvery = reduceEvery;
			// The reducer's runtime type name is the key it is registered under with TableValue.
			type.regdProcessor = TableValue.RegisterProcessor(type.processor, reducerImpl.GetType().ToString()); 
			
			lock (registeredReducers)
				registeredReducers.Add(type);
			
			return type;
		}
		
		public static ITableReducerInterface CreateTableReducer(TableValue table, string xColumnName, RegisteredTableReducerType regdType)
		{
			// The cast throws InvalidCastException for any RegisteredTableReducerType that
			// RegisterTableReducerType did not return. The monitor is returned without being
			// started.
			TableReducerManager.RegisteredType type = (TableReducerManager.RegisteredType)regdType;
			TableMonitor mon = new TableMonitor(type, table, xColumnName);
			return mon;
		}
	}
}
