/*
 * Keeps the pre-thermostat part of a thermostat dataset in step with whichever registered
 * pre-thermostat is connected. Once Start enables the periodic timer, each tick queues
 * UpdatePreThermostat on the thread pool. That update drops a control that has disconnected and
 * attaches the first connected one from the shared static list. It then sends the dataset's target
 * temperature to the device and copies the device's alarm bits into boolean fields. Temperature
 * events from the attached control feed the temperature histories, and SetTargetTemperature writes
 * the dataset and triggers an update at once.
 */
using System;
using System.Collections;

using Microsoft.Win32;


using Com = GaltaVan.Com;
using Util = GaltaVan.Util;
using GaltaVan.Collections;		
using GaltaVan.DataSets;
using GaltaVan.LabAssistant.Util;
using GaltaVan.Logging;

using ThreadPool = GaltaVan.Util.ThreadPoolEx;
using IPreThermostat = GaltaVan.LabAssistant.Devices.Implementations.Renbenex.Tam4.Thermostat.IPreThermostat;
using PreThermostatAlarm = GaltaVan.LabAssistant.Devices.Implementations.Renbenex.Tam4.Thermostat.PreThermostatAlarm;
using SingleDataEventHandler = GaltaVan.LabAssistant.Devices.Implementations.Renbenex.Tam4.Thermostat.SingleDataEventHandler;
using GaltaVan.LabAssistant.Devices.Implementations.Renbenex.Tam4.Thermostat;

namespace GaltaVan.LabAssistant.Devices.Implementations.Renbenex.Tam3.Thermostat
{
	public class PreThermostatManager
	{
		private BathSupervisorServer server;
		
		private System.DateTime dbgTimeStart = System.DateTime.Now;

		private global::GaltaVan.Util.VanillaTimer timer;
		
		/// <summary>
		/// Set when an update is queued and cleared as soon as the worker starts, so a trigger
		/// during a run can queue one more pass.
		/// </summary>
		private bool isUpdatePending;
		/// <summary>
		/// Stays true from queueing until the worker's finally block, and timer ticks are skipped
		/// while it is set.
		/// </summary>
		private bool isUpdateInProgress;
		
		/// <summary>
		/// With no control attached, the Missing alarm is raised only after this long without a
		/// temperature reading.
		/// </summary>
		private static readonly TimeSpan ReadTimeout = TimeSpan.FromSeconds(60);
				
		public PreThermostatManager(BathSupervisorServer server)
		{
			this.server = server;
			timer = new global::GaltaVan.Util.VanillaTimer(new EventHandler(this.timer_Tick), 1000);
		}
		
		internal void Start()
		{
			// Starting the reading clock here keeps the Missing alarm from firing on the first
			// update.
			tickLastReadTemperature = global::GaltaVan.Util.TickCount.Now;
			timer.Enabled = true;
		}
		
		private static readonly TrackedMonitor syncRoot = new TrackedMonitor();
		
		internal static TrackedMonitor StaticSyncRoot
		{
			get{ return syncRoot; }
		}
		
		/// <summary>
		/// Shared by all manager instances and guarded by syncRoot.
		/// </summary>
		private static ArrayList prethermostats = new ArrayList();

		internal static void AddPreThermostat(IPreThermostat prethermostat)
		{
			using( TrackedMonitorLock l = syncRoot.Lock() )
			{
				prethermostats.Add(prethermostat);
			}
		}
		
		internal static void RemovePreThermostat(IPreThermostat prethermostat)
		{
			using( TrackedMonitorLock l = syncRoot.Lock() )
			{
				prethermostats.Remove(prethermostat);
			}
		}
		
		/// <summary>
		/// Returns the first connected pre-thermostat in registration order, or null if none is
		/// connected.
		/// </summary>
		private static IPreThermostat FindConnectedPreThermostat()
		{
			using( TrackedMonitorLock l = syncRoot.Lock() )
			{
				for( int i=0; i<prethermostats.Count; ++i )
				{
					IPreThermostat bthControl = (IPreThermostat)prethermostats[i];
					if( bthControl.IsConnected )
						return bthControl;
				}
			}
			return null;
		}
		

		
		private IPreThermostat bathControl;
		
		/// <summary>
		/// Detaching the old control also sets the displayed temperature to Undefined and breaks
		/// the history, so readings from two different controls are not joined.
		/// </summary>
		private void SetBathControl(IPreThermostat newBathControl)
		{
			using( TrackedMonitorLock l = Grant.GrantBathControl.StaticSyncRoot.Lock() )
			{
				if( bathControl != null )
				{
					bathControl.TemperatureRead -= 
						new SingleDataEventHandler(bathControl_TemperatureRead);
					bathControl = null;
					server.device.prethermostatBathTemperatureSetter.Value.Set(GaltaVan.Util.DoubleEx.Undefined);
					server.device.prethermostatBathTemperatureHistory.Break();
				}
				bathControl = newBathControl;
				if( bathControl != null )
				{
					bathControl.TemperatureRead += 
						new SingleDataEventHandler(bathControl_TemperatureRead);
				}
			}
		}
		
		/// <summary>
		/// Does nothing while a control is attached. When the dataset holds no valid target, it is
		/// seeded from the device's own target, so the next update sends that value back to the
		/// device instead of leaving the field empty.
		/// </summary>
		private void FindNewBathControl()
		{
			if( bathControl == null )
			{
				IPreThermostat prethermostat = FindConnectedPreThermostat();
				if( prethermostat == null )
					return;
				SetBathControl(prethermostat);
				DataSet prethermostatState = 
					server.device.ThermostatData.getDataSet(
					"volatileData.publicData.prethermostatState");
				if( (prethermostatState.GetFloat("targetTemperature").Valid) == false )
				{
					GaltaVan.Util.DoubleEx prethermostatTemperature = bathControl.TargetTemperature;
					if( prethermostatTemperature.Valid && 
						global::GaltaVan.Util.DoubleUtilities.IsValid(prethermostatTemperature.Value) )
					{
						prethermostatState.setFloat("targetTemperature", 
							prethermostatTemperature);
					}
				}
			}
		}
		
		/// <summary>
		/// Writes only when the stored value differs from newVal after converting it to BooleanEx.
		/// </summary>
		private void SetBoolean(DataSet dataset, string path, bool newVal)
		{
			Value valPar = dataset.getValue(path);
			BooleanValue val = (BooleanValue)valPar;
			GaltaVan.Util.BooleanEx alarmState = GaltaVan.Util.CBoolean.ToBooleanEx(val.Get());
			if( ((GaltaVan.Util.BooleanEx)newVal) == alarmState )
				return;
			val.Set(newVal);
		}
		
		private void UpdatePreThermostat(object state)
		{
			// Clearing the pending flag first lets a SetTargetTemperature call made during this
			// run queue another pass.
			lock(this)
			{
				isUpdatePending = false;
			}
			try
			{
			
			DataSet prethermostatState = server.device.ThermostatData.getDataSet("volatileData.publicData.prethermostatState");
			PreThermostatAlarm alarm = PreThermostatAlarm.None;
			using( TrackedMonitorLock l = StaticSyncRoot.Lock() )
			{
				if( bathControl != null && bathControl.IsConnected == false )
				{
					SetBathControl(null);
				}
				
				if( bathControl == null )
				{
					FindNewBathControl();
				}
				
				if( bathControl != null )
				{
					GaltaVan.Util.DoubleEx targetTemperature = prethermostatState.GetFloat("targetTemperature");
					if( targetTemperature.Valid )
						bathControl.TargetTemperature = (double)targetTemperature;
					alarm = bathControl.AlarmState;
				}
				else if( global::GaltaVan.Util.TickCount.Now - tickLastReadTemperature > ReadTimeout )
				{
					alarm = PreThermostatAlarm.Missing;
				}
				
				// Each field is set by masking one bit. For example, Cooling|Other sets
				// alarmCooling and alarmOther to true and every other field to false.
				this.SetBoolean(prethermostatState, "alarmCooling",
					(alarm & PreThermostatAlarm.Cooling)!=PreThermostatAlarm.None );
				this.SetBoolean(prethermostatState, "alarmLiquidLevel",
					(alarm & PreThermostatAlarm.LiquidLevel)!=PreThermostatAlarm.None );
				this.SetBoolean(prethermostatState, "alarmMotorOverload",
					(alarm & PreThermostatAlarm.MotorOverload)!=PreThermostatAlarm.None );
				this.SetBoolean(prethermostatState, "alarmOther",
					(alarm & PreThermostatAlarm.Other)!=PreThermostatAlarm.None );
				this.SetBoolean(prethermostatState, "alarmOverTemperature",
					(alarm & PreThermostatAlarm.OverTemperature)!=PreThermostatAlarm.None );
				this.SetBoolean(prethermostatState, "alarmMissing",
					(alarm & PreThermostatAlarm.Missing)!=PreThermostatAlarm.None );
			}
			
			}
			finally
			{
				// Clearing this in finally means a failed update does not stop later timer ticks
				// from starting new updates.
				lock(this)
				{
					isUpdateInProgress = false;
				}
			}
		}
		
		private void TrigPreThermostatUpdate()
		{
			lock(this)
			{
				if( isUpdatePending )
					return;
				isUpdatePending = true;
				isUpdateInProgress = true;
				ThreadPool.QueueUserWorkItem(new System.Threading.WaitCallback(this.UpdatePreThermostat));
			}
		}
		
		/// <summary>
		/// Ticks that arrive while an update is queued or running are dropped, so updates do not
		/// pile up in the pool.
		/// </summary>
		private void timer_Tick(object sender, EventArgs e)
		{
			lock( this )
			{
				if( isUpdateInProgress )
					return;
			}
			
			this.TrigPreThermostatUpdate();
		}
		
		private global::GaltaVan.Util.TickCount tickLastReadTemperature;
		private GaltaVan.Util.DoubleEx currentTargetTemperature;
		
		/// <summary>
		/// Restarts the clock for the Missing timeout and records the reading. It also appends the
		/// last target given to SetTargetTemperature to the target history, or NaN if no target has
		/// been given.
		/// </summary>
		private void bathControl_TemperatureRead(object sender, SingleDataEventArgs e)
		{
			tickLastReadTemperature = global::GaltaVan.Util.TickCount.Now;
			server.device.prethermostatBathTemperatureHistory.Append(e.Time, e.Data, true);
			server.device.prethermostatBathTemperatureSetter.Set(e.Data);
			GaltaVan.Util.DoubleEx tempTarget = this.currentTargetTemperature;
			double tempTargetDbl = (tempTarget.Valid) ? 
				tempTarget.Value : double.NaN;
			server.device.prethermostatTargetTemperatureHistory.Append(e.Time, 
				tempTargetDbl, true);
		}
		
		internal void SetTargetTemperature(double temperature)
		{
			DataSet prethermostatState = server.device.ThermostatData.getDataSet("volatileData.publicData.prethermostatState");
			prethermostatState.setFloat("targetTemperature", temperature);
			
			// Kept in its own field because the target history in temperature events reads it from
			// here rather than from the dataset.
			this.currentTargetTemperature = temperature;
			
			this.TrigPreThermostatUpdate();
		}
		
		internal void ResetPreThermostat()
		{
			using( TrackedMonitorLock l = StaticSyncRoot.Lock() )
			{
				if( bathControl == null )
					return;
				bathControl.Reset();	
			}
		}
		
		/// <summary>
		/// Reports Missing at once when no control is attached, without the timeout used in
		/// updates. The field is read once into a local, so it cannot become null between the check
		/// and the use.
		/// </summary>
		internal PreThermostatAlarm AlarmState
		{
			get
			{
				IPreThermostat bathControl_ = this.bathControl;
				if( bathControl_ == null )
					return PreThermostatAlarm.Missing;
				else
					return bathControl_.AlarmState;
			}
		}
	}
}
