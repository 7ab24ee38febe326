/*
 * Reads and writes public properties of Windows Forms controls by reflection, from any thread.
 * When the control reports InvokeRequired, the work is wrapped in a GetJob or SetJob, queued with
 * BeginInvoke and tracked in pendingJobs, and the calling thread blocks until the control's thread
 * has run it; otherwise the job runs inline on the calling thread. An exception thrown by the
 * property accessor is captured where the job ran and rethrown to the caller. Turning Enabled off
 * wakes every waiting caller with MainThreadMarshallerDisabledException, and cross-thread calls
 * are refused until it is turned back on.
 */
using System;


namespace GaltaVan.LabAssistant.UI
{
	public class MainThreadMarshaller
	{
		/// <summary>
		/// Guards enabled and pendingJobs; both public methods and the Enabled setter lock it, so a
		/// job is either refused or registered before a disable scans the list.
		/// </summary>
		private object syncRoot = new object();
		/// <summary>
		/// Starts false, so cross-thread calls throw until Enabled is set to true; calls already on
		/// the control's thread never depend on it.
		/// </summary>
		private bool enabled;
		private System.Collections.ArrayList pendingJobs = new System.Collections.ArrayList();

		private static GaltaVan.Diagnostics.IDetailedLogger dbgLogger = GaltaVan.Diagnostics.LoggerManager.GetLogger(typeof(MainThreadMarshaller));

		/// <summary>
		/// Looks up a public property by name on the control's runtime type and returns null when
		/// there is none, which both callers turn into ArgumentException.
		/// </summary>
		private static System.Reflection.PropertyInfo GetPropertyInfo( System.Windows.Forms.Control control, string propertyName )
		{
			Type type = control.GetType();
			System.Reflection.PropertyInfo pi = type.GetProperty( propertyName );
			return pi;
		}

		private static readonly object[] EmptyArgs = new object[ 0 ];
		/// <summary>
		/// A null index selects a non-indexed property in PropertyInfo.GetValue and SetValue.
		/// </summary>
		private static readonly object[] EmptyIndex = null;

		#region Public properties

		public bool Enabled
		{
			get
			{
				lock( syncRoot )
				{
					return enabled;
				}
			}
			set
			{
				lock( syncRoot )
				{
					enabled = value;
					if( !enabled )
					{
						// Jobs are aborted here but not removed; each waiting caller removes its
						// own job in its finally block.
						for( int i = 0; i < pendingJobs.Count; i++ )
						{
							Job job = (Job) pendingJobs[ i ];
							job.Abort( new MainThreadMarshallerDisabledException( "MainThreadMarshaller disabled" ) );
						}
					}
				}
			}
		}

		#endregion

		public object GetProperty( System.Windows.Forms.Control control , string propertyName )
		{
			// Read once, outside the lock, and the same value then decides queueing, inline
			// execution and removal from pendingJobs.
			bool invokeRequired = control.InvokeRequired;
			GetJob job;
			
			lock( syncRoot )
			{
				if( !enabled && invokeRequired )
				{
					throw new MainThreadMarshallerDisabledException( "MainThreadMarshaller disabled" );
				}

				System.Reflection.PropertyInfo pi = GetPropertyInfo( control, propertyName );
				if( pi == null )
					throw new ArgumentException( "Unknown property: \"" + propertyName + "\"" );

				job = new GetJob( control, EmptyIndex, pi );
				// Queueing and registering both happen under the lock, so a concurrent disable
				// either runs first and this call throws, or finds the job in the list and aborts
				// it.
				if( invokeRequired )
				{
					control.BeginInvoke( new System.Threading.ThreadStart( job.Work ), EmptyArgs );
					pendingJobs.Add( job );
				}
			}

			try
			{
				if( !invokeRequired ) job.Work();
				// GetValue blocks until Work or Abort signals; an inline job has already
				// signalled, so it returns at once.
				return job.GetValue();
			}
			finally
			{
				lock( syncRoot )
				{
					if( invokeRequired ) pendingJobs.Remove( job );
				}
			}
		}

		public void SetProperty( System.Windows.Forms.Control control, string propertyName, object val )
		{
			dbgLogger.Debug( "Setting property: " + propertyName + ", " + val );
			bool invokeRequired = control.InvokeRequired;
			dbgLogger.Debug( "Setting property invoke required: " + invokeRequired );
			SetJob job;
			
			lock( syncRoot )
			{
				if( !enabled && invokeRequired )
				{
					dbgLogger.Error( "MainThreadMarshaller disabled" );
					throw new MainThreadMarshallerDisabledException( "MainThreadMarshaller disabled" );
				}

				System.Reflection.PropertyInfo pi = GetPropertyInfo( control, propertyName );
				if( pi == null )
				{
					dbgLogger.Error( "Unknown property: \"" + propertyName + "\"" );
					throw new ArgumentException( "Unknown property: \"" + propertyName + "\"" );
				}

				job = new SetJob( control, EmptyIndex, pi, val );
				if( invokeRequired )
				{
					dbgLogger.Debug( "Invoking property setter" );
					control.BeginInvoke( new System.Threading.ThreadStart( job.Work ), EmptyArgs );
					dbgLogger.Debug( "Property setter invoked" );
					pendingJobs.Add( job );
				}
			}

			try
			{
				if( !invokeRequired )
				{
					dbgLogger.Debug( "Performing property set directly" );
					job.Work();
					dbgLogger.Debug( "Property set directly" );
				}

				dbgLogger.Debug( "Waiting for property set" );
				// job is typed SetJob, so this is SetJob.WaitDone, which also rethrows an
				// exception from the setter and not only an abort.
				job.WaitDone();
				dbgLogger.Debug( "Waited for property set" );
			}
			finally
			{
				lock( syncRoot )
				{
					if( invokeRequired ) pendingJobs.Remove( job );
				}
			}
		}

		abstract class Job
		{
			private GaltaVan.Util.EventSemaphore eventDone = new GaltaVan.Util.EventSemaphore( false );
			private Exception abortException;

			protected void FlagDone()
			{
				eventDone.SetLasting();
			}

			protected void WaitDone()
			{
				// Blocks until FlagDone; an abort exception is rethrown here, ahead of any
				// exception the accessor stored.
				eventDone.@await();
				if( this.abortException != null ) throw this.abortException;
			}

			internal void Abort( Exception abortException )
			{
				// The exception is stored before signalling so the woken waiter sees it.
				this.abortException = abortException;
				this.FlagDone();
			}
		}

		class PropertyJob : Job
		{
			protected System.Windows.Forms.Control control;
			protected object[] index;
			protected System.Reflection.PropertyInfo propertyInfo;

			protected PropertyJob( System.Windows.Forms.Control control, object[] index, System.Reflection.PropertyInfo propertyInfo )
			{
				this.control = control;
				this.index = index;
				this.propertyInfo = propertyInfo;
			}
		}

		class GetJob : PropertyJob
		{
			object val;
			Exception e;

			internal GetJob( System.Windows.Forms.Control control, object[] index, System.Reflection.PropertyInfo propertyInfo )
				: base( control, index, propertyInfo )
			{
			}

			internal void Work()
			{
				try
				{
					// A getter exception is kept in e and still signals done, so the caller
					// waiting in GetValue is woken and receives it instead of blocking.
					object val = propertyInfo.GetValue( control, index );
					this.val = val;
					FlagDone();
				}
				catch( Exception e )
				{
					this.e = e;
					FlagDone();
				}
			}

			internal object GetValue()
			{
				WaitDone();
				if( e != null ) throw e;
				return val;
			}
		}

		class SetJob : PropertyJob
		{
			object val;
			Exception e;

			internal SetJob( System.Windows.Forms.Control control, object[] index, System.Reflection.PropertyInfo propertyInfo, object val )
				: base( control, index, propertyInfo )
			{
				this.val = val;
			}

			internal void Work()
			{
				dbgLogger.Debug( "SetJob Work begin" );
				try
				{
					dbgLogger.Debug( "SetJob Work setting property: " + val );
					propertyInfo.SetValue( control, val, index );
					dbgLogger.Debug( "SetJob Work property set" );
					FlagDone();
					dbgLogger.Debug( "FlagDone normal" );
				}
				catch( Exception e )
				{
					dbgLogger.Debug( "Exception caught in SetJob", e );
					this.e = e;
					FlagDone();
					dbgLogger.Debug( "FlagDone with exception" );
				}
			}

			/// <summary>
			/// Hides Job.WaitDone with new; the extra rethrow applies only when called through a
			/// SetJob reference.
			/// </summary>
			internal new void WaitDone()
			{
				base.WaitDone();
				if( e != null ) throw e;
			}

		}
	}

	public class MainThreadMarshallerDisabledException : Exception
	{
		public MainThreadMarshallerDisabledException( string message ) : base( message )
		{
		}

		public MainThreadMarshallerDisabledException()
		{
		}
	}
}
