/*
 * Keeps a titration analyzer fed with the rows of a measurement table and publishes its fitted
 * model to two derived columns, a processed signal and a modeled signal, creating them if they are
 * absent. Table appends, injection changes and setting changes only mark state as stale and call
 * TrigAnalysisUpdate. That method schedules Process on a shared lowest-priority thread pool.
 * Process then refreshes injections and settings, feeds the queued rows to the analyzer and copies
 * the model into the model data set. SyncRoot guards the row queue and the scheduling flags, while
 * the analysis itself runs outside the lock. PerformFinalCarefulSolve waits for background work to
 * finish, stops further scheduling and runs a careful solve.
 */
using System;
using System.Collections.Generic;
using GaltaVan.LabAssistant.Experiments.Controllers.Calorimetry.Titration.SignalProcessor;
using GaltaVan.LabAssistant.Util.Dynamics;
using GaltaVan.DataSets;
using System.Threading;
using GaltaVan.Util;
using GaltaVan.LabAssistant.Util;
using System.Diagnostics;
using GaltaVan.UI;

namespace GaltaVan.LabAssistant.Experiments.Controllers.Calorimetry.Titration
{
	internal class SignalProcessorManager
	{
		internal static readonly string KeyColumnRawHeatflow = "heatFlow";
		internal static readonly string KeyColumnHeater = "heater";
		internal static readonly string KeyColumnSimulatedHeatFlow = "simulated";
		internal static readonly string KeyColumnHeatProduction = "signal";


		private readonly object SyncRoot = new object();

		private static SimpleThreadPool lowPriorityThreadPool;

		private TableValue m_table;
		private VectorValue m_injectionVector;
		private bool m_modelHeater;
		private bool m_fitHeaterOffset;

		private FabricatedTitrationSignalColumn fabColumn;
		private SimulatedTitrationSignalColumn simColumn;

		/// <summary>
		/// Both flags start false, so the first Process pass loads the injections and the settings.
		/// </summary>
		private bool m_isInjectionManagerUpToDate = false;
		private bool m_areSettingsUpToDate = false;

		private TitrationSignalAnalyzer m_analyzer = new TitrationSignalAnalyzer(false, DoubleEx.Undefined, DoubleEx.Undefined, 3);
		private InjectionIntervalManager m_injectionManager = new InjectionIntervalManager();

		private DataSet m_modelData;

		private IDoubleVector timeVec;
		private IDoubleVector P_measVec;
		private IDoubleVector P_heaterVec;

		/// <summary>
		/// Rows copied out of the table and waiting for the worker. Producers enqueue and Process
		/// dequeues, both under SyncRoot.
		/// </summary>
		private Queue<TimedData> m_pendingPoints = new Queue<TimedData>();

		internal SignalProcessorManager( TableValue table, VectorValue injectionVector )
		{
			m_table = table;
			m_injectionVector = injectionVector;

			m_analyzer.FitBaselines = true;
			m_analyzer.MaxReactionPower = 0.1;

			timeVec = table.getTimeColumn( "time" );
			P_measVec = table.getDoubleColumn( KeyColumnRawHeatflow );
			// Stays null when the table has no heater column. The created columns then get no
			// heater signal name, and queued rows use zero heater power.
			string heaterSignalName = null;
			if( table.hasColumn( KeyColumnHeater ) )
			{
				heaterSignalName = KeyColumnHeater;
				P_heaterVec = table.getDoubleColumn( KeyColumnHeater );
			}

			// The processed column is built from the analyzer's initial model and fixed option
			// values, then moved to column position 1. A column that already exists is reused as
			// is.
			if( !table.hasColumn( KeyColumnHeatProduction ) )
			{
				TitrationModelParameterSet parSet = m_analyzer.GetModel();
				DataSet modelData = parSet.ToDataSet();
				DataSet optionData = new DataSet();
				optionData.addValue( modelData, "fitParameters" );
				optionData.setFloat( "tauFilter", 60 );
				optionData.setFloat( "smearWidth", 10 );
				optionData.setBoolean( "isBaselineFinal", false );
				optionData.setBoolean( "useBumpFilter", false );
				FabricatedTitrationSignalColumn signalColumn = new FabricatedTitrationSignalColumn( table, KeyColumnRawHeatflow, heaterSignalName, optionData, m_injectionVector );
				table.addFunctionalDoubleColumn( KeyColumnHeatProduction, "Processed signal", signalColumn );
				table.MoveColumnTo( KeyColumnHeatProduction, 1, false );
			}
			// In both cases the columns are read back from the table, so a reused column keeps its
			// own settings except for the injection vector set here.
			fabColumn = (FabricatedTitrationSignalColumn)table.getFunctionColumn( KeyColumnHeatProduction );
			fabColumn.InjectionVector = m_injectionVector;

			table.getDoubleColumn( KeyColumnRawHeatflow );
			// TransferModel writes into this data set, and a newly created modeled column is given
			// the same data set.
			this.m_modelData = fabColumn.ModelData;

			if( !table.hasColumn( KeyColumnSimulatedHeatFlow ) )
			{
				DataSet modelData = fabColumn.ModelData;
				SimulatedTitrationSignalColumn simulatedSignalColumn = 
					new SimulatedTitrationSignalColumn( table, KeyColumnRawHeatflow, heaterSignalName, modelData, m_injectionVector );
				table.addFunctionalDoubleColumn( KeyColumnSimulatedHeatFlow, "Modeled signal", simulatedSignalColumn );
			}

			simColumn = (SimulatedTitrationSignalColumn)table.getFunctionColumn( KeyColumnSimulatedHeatFlow );
			simColumn.InjectionVector = m_injectionVector;
			
			if( m_injectionVector != null )
				m_injectionVector.ValueChanged.Add( m_injectionVector_ValueChanged );
			m_table.ValueChanged.Add( m_table_ValueChanged );

			// Queues every row already in the table, which also schedules the first analysis pass.
			QueueFromIndex( 0 );
		}

		/// <summary>
		/// A single low-priority pool serves all managers.
		/// </summary>
		static SignalProcessorManager()
		{
			lowPriorityThreadPool = new SimpleThreadPool();
			lowPriorityThreadPool.Name = "Titration signal processor";
			lowPriorityThreadPool.Priority = ThreadPriority.Lowest;
		}

		internal VectorValue InjectionVector
		{
			get
			{
				return m_injectionVector;
			}
			set
			{
				if( m_injectionVector != null )
					m_injectionVector.ValueChanged.Remove( m_injectionVector_ValueChanged );
				m_injectionVector = value;
				fabColumn.InjectionVector = value;
				simColumn.InjectionVector = value;
				if( m_injectionVector != null )
					m_injectionVector.ValueChanged.Add( m_injectionVector_ValueChanged );
				TrigAnalysisUpdate();
			}
		}

		internal double FilterTimeConstant
		{
			get
			{
				return fabColumn.FilterTimeConstant;
			}
			set
			{
				fabColumn.FilterTimeConstant = value;
			}
		}

		internal double SmearWidth
		{
			get
			{
				return fabColumn.SmearWidth;
			}
			set
			{
				fabColumn.SmearWidth = value;
			}
		}

		internal bool ModelHeater
		{
			get
			{
				return m_modelHeater;
			}
			set
			{
				m_modelHeater = value;
				m_areSettingsUpToDate = false;
				TrigAnalysisUpdate();
			}
		}

		internal bool FitHeaterOffset
		{
			get
			{
				return m_fitHeaterOffset;
			}
			set
			{
				m_fitHeaterOffset = value;
				m_areSettingsUpToDate = false;
				TrigAnalysisUpdate();
			}
		}

		/// <summary>
		/// Rechecks every 0.1 s until no pass is pending or running, then sets isDone under the
		/// same lock so TrigAnalysisUpdate schedules nothing more. Rows appended after that stay in
		/// the queue. Intermediate models are published through ProgressReporter, and the baseline
		/// is marked final only after the last transfer.
		/// </summary>
		internal void PerformFinalCarefulSolve( IProgressListener progressListener )
		{
			lock( SyncRoot )
			{
				while( isAnalysisUpdatePending || isUpdatingAnalysis )
					Monitor.Wait( SyncRoot, TimeSpan.FromSeconds( 0.1 ) );
				isDone = true;
			}
			ProgressReporter pr = new ProgressReporter( this, progressListener );
			m_analyzer.PerformCarefulSolve( pr );
			TransferModel();
			fabColumn.IsBaselineFinal = true;
		}

		private bool isAnalysisUpdatePending;
		private bool isUpdatingAnalysis;
		private bool isDone;

		/// <summary>
		/// Coalesces requests: while a pass is pending, no second work item is queued. While a pass
		/// is running, only the pending flag is set, and threadPool_Run loops on that flag instead
		/// of a second worker starting.
		/// </summary>
		private void TrigAnalysisUpdate()
		{
			lock( SyncRoot )
			{
				if( isDone )
					return;

				if( isAnalysisUpdatePending )
					return;
				isAnalysisUpdatePending = true;
				if( isUpdatingAnalysis )
					return;

				lowPriorityThreadPool.QueueUserWorkItem( threadPool_Run );
			}
		}

		private void UpdateInjectionManager()
		{
			lock( SyncRoot )
			{
				// The flag is set before the vector is read, so a change that arrives during the
				// read clears it again and forces another refresh.
				m_isInjectionManagerUpToDate = true;
			}
			InjectionInterval[] injectionIntervals = InjectionInterval.ArrayFromVectorValue( m_injectionVector );
			m_injectionManager.SpecifyInjections( injectionIntervals );
			m_analyzer.SpecifyInjections( injectionIntervals );
		}

		private void UpdateSettings()
		{
			lock( SyncRoot )
			{
				m_areSettingsUpToDate = true;
			}

			// The heater is modeled only when this is requested and a heater column exists, and
			// its offset is fitted only when the heater is modeled.
			bool temp = m_modelHeater && P_heaterVec != null;
			m_analyzer.ModelHeater = temp;
			bool temp2 = temp && m_fitHeaterOffset;
			m_analyzer.FitHeaterOffset = temp2;
		}


		/// <summary>
		/// A snapshot of one table row, so the worker thread reads no table columns.
		/// </summary>
		private struct TimedData
		{
			public readonly double Time;
			public readonly double Measured;
			public readonly double Heater;
			public TimedData( double time, double measured, double heater )
			{
				Time = time;
				Measured = measured;
				Heater = heater;
			}
		}

		private void m_injectionVector_ValueChanged( object sender, ValueChangedEventArgs e )
		{
			lock( SyncRoot )
			{
				m_isInjectionManagerUpToDate = false;
			}
			TrigAnalysisUpdate();
		}

		/// <summary>
		/// Copies the rows from indexFirst up to the current height; an index at or past the height
		/// queues nothing and triggers nothing.
		/// </summary>
		private void QueueFromIndex( int indexFirst )
		{
			int maxIndex = m_table.getHeight();
			if( indexFirst >= maxIndex )
				return;

			lock( SyncRoot )
			{
				for( int i = indexFirst; i < maxIndex; i++ )
				{
					double timeLocal = timeVec[i];
					double measured = P_measVec[i];
					double heater = P_heaterVec == null ? 0 : P_heaterVec[i];
					m_pendingPoints.Enqueue( new TimedData( timeLocal, measured, heater ) );
				}

			}
			TrigAnalysisUpdate();
		}

		private void m_table_ValueChanged( object sender, ValueChangedEventArgs e )
		{
			// Only appends to this table queue new rows; every other change is ignored.
			if( e.Value != m_table )
				return;
			ValueChange change = e.ValueChange;
			if( change is TableValue.TableAppendChange )
			{
				TableValue.TableAppendChange tac = (TableValue.TableAppendChange)change;
				int firstIndex = tac.getIndexFirstAppendedValue();
				QueueFromIndex( firstIndex );
			}
		}

		/// <summary>
		/// Publishes the analyzer's current model on each progress report before forwarding the
		/// report to the listener, which may be null.
		/// </summary>
		private class ProgressReporter : ProgressListener
		{
			readonly SignalProcessorManager owner;
			readonly IProgressListener m_listener;

			internal ProgressReporter( SignalProcessorManager owner, IProgressListener listener )
			{
				this.owner = owner;
				m_listener = listener;
			}

			public override void ReportProgress( double fractionComplete )
			{
				owner.TransferModel();
				if( m_listener != null )
					m_listener.ReportProgress( fractionComplete );
			}
		}

		private void TransferModel()
		{
			TitrationModelParameterSet parSet = m_analyzer.GetModel();
			// Writes under the data set's write lock, and only when the model differs from what is
			// already stored.
			if( !parSet.Matches( m_modelData ) )
			{
				using( m_modelData.Lock( LockType.WRITE ) )
					parSet.SetDataSet( m_modelData );
			}
		}

		private void Process()
		{
			bool anythingChanged = false;

			if( !m_isInjectionManagerUpToDate )
			{
				UpdateInjectionManager();
				anythingChanged = true;
			}

			if( !m_areSettingsUpToDate )
			{
				UpdateSettings();
				anythingChanged = true;
			}

			// Rows are dequeued one at a time under the lock, so appends can continue while the
			// analyzer works. BeginSet and EndSet bracket the batch even when it is empty.
			m_analyzer.BeginSet();

			while(true)
			{
				TimedData pendingPoint;
				lock( SyncRoot )
				{
					if( m_pendingPoints.Count == 0 )
						break;
					pendingPoint = m_pendingPoints.Dequeue();
				}

				AbsTime timeValue = AbsTime.FromDouble( pendingPoint.Time );
				m_analyzer.Input( timeValue, pendingPoint.Measured, pendingPoint.Heater );
				anythingChanged = true;
			}
			m_analyzer.EndSet();

			if( anythingChanged )
				TransferModel();
		}

		/// <summary>
		/// A request that arrives during Process only sets isAnalysisUpdatePending, so this loop
		/// reruns Process until a pass ends with no new request. Clearing isUpdatingAnalysis in the
		/// same lock as that check keeps a late request from being dropped.
		/// </summary>
		private void threadPool_Run( object state )
		{
			do
			{
				lock( SyncRoot )
				{
					isUpdatingAnalysis = true;
					isAnalysisUpdatePending = false;
				}
				Process();
				lock( SyncRoot )
				{
					if( isAnalysisUpdatePending )
						continue;
					isUpdatingAnalysis = false;
				}
				break;
			} while(true);
		}
	}
}
