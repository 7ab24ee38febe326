using System;
using System.Runtime.InteropServices;
using System.ComponentModel;
using System.Windows.Forms;
using AxHost = System.Windows.Forms.AxHost;

namespace AxBATHCONTROLLib
{
	/// <summary>
	/// Windows Forms wrapper that hosts the ActiveX control named by the class id in the attribute
	/// and in the constructor. AxHost creates the control, then calls AttachInterfaces, which fills
	/// ocx, and CreateSink, which connects the event sink. Every property and method below forwards
	/// to ocx and throws InvalidActiveXStateException while ocx is still null.
	/// </summary>
	[DesignTimeVisible(true)]
	[AxHost.ClsidAttribute("{0b0ab3e5-2a87-11d5-8d14-5254abdd2299}")]
	public class AxBathControl : AxHost
	{		
		/// <summary>
		/// Typed COM interface of the hosted control. It stays null until AttachInterfaces casts
		/// successfully, and every member checks it before forwarding.
		/// </summary>
		private BATHCONTROLLib._DBathControl     ocx;
		/// <summary>
		/// Event sink created in CreateSink and registered at the control's connection point.
		/// </summary>
		private AxBathControlEventMulticaster    eventMulticaster;
		/// <summary>
		/// Registration handle returned when CreateSink connects the sink; DetachSink releases it
		/// through Disconnect.
		/// </summary>
		private AxHost.ConnectionPointCookie     cookie;

	/// <summary>
	/// The string passed to the base is the same class id as the ClsidAttribute, without braces.
	/// AxHost uses it to create the COM object, so both must name the same control.
	/// </summary>
	public AxBathControl() : base("0b0ab3e5-2a87-11d5-8d14-5254abdd2299")
		{
		}

	/// <summary>
	/// Hidden from designer serialization, so the form designer writes no code for this value and
	/// it is always read from or written to the live control. DispId gives the dispatch id this
	/// property has in the control's interface.
	/// </summary>
	[DesignerSerializationVisibility(DesignerSerializationVisibility.Hidden)]
	[DispId(1)]
		public virtual double TargetTemperature
		{
			get
			{
				// This guard is repeated in every accessor and method below. The exception carries
				// the member name and whether it was a property get, a property set or a method
				// call.
				if(ocx == null )
				{
					throw new AxHost.InvalidActiveXStateException("TargetTemperature", AxHost.ActiveXInvokeKind.PropertyGet);
				}
				return ocx.TargetTemperature;
			}
			
			set
			{
				if(ocx == null )
				{
					throw new AxHost.InvalidActiveXStateException("TargetTemperature", AxHost.ActiveXInvokeKind.PropertySet);
				}
				ocx.TargetTemperature = value;
			}
		}

	[DispId(2)]
	[DesignerSerializationVisibility(DesignerSerializationVisibility.Hidden)]
		public virtual double Preset1
		{
			get
			{
				if(ocx == null )
				{
					throw new AxHost.InvalidActiveXStateException("Preset1", AxHost.ActiveXInvokeKind.PropertyGet);
				}
				return ocx.Preset1;
			}
			
			set
			{
				if(ocx == null )
				{
					throw new AxHost.InvalidActiveXStateException("Preset1", AxHost.ActiveXInvokeKind.PropertySet);
				}
				ocx.Preset1 = value;
			}
		}

	[DesignerSerializationVisibility(DesignerSerializationVisibility.Hidden)]
	[DispId(3)]
		public virtual double Preset2
		{
			get
			{
				if(ocx == null )
				{
					throw new AxHost.InvalidActiveXStateException("Preset2", AxHost.ActiveXInvokeKind.PropertyGet);
				}
				return ocx.Preset2;
			}
			
			set
			{
				if(ocx == null )
				{
					throw new AxHost.InvalidActiveXStateException("Preset2", AxHost.ActiveXInvokeKind.PropertySet);
				}
				ocx.Preset2 = value;
			}
		}

	[DesignerSerializationVisibility(DesignerSerializationVisibility.Hidden)]
	[DispId(4)]
		public virtual double Preset3
		{
			get
			{
				if(ocx == null )
				{
					throw new AxHost.InvalidActiveXStateException("Preset3", AxHost.ActiveXInvokeKind.PropertyGet);
				}
				return ocx.Preset3;
			}
			
			set
			{
				if(ocx == null )
				{
					throw new AxHost.InvalidActiveXStateException("Preset3", AxHost.ActiveXInvokeKind.PropertySet);
				}
				ocx.Preset3 = value;
			}
		}

	[DesignerSerializationVisibility(DesignerSerializationVisibility.Hidden)]
	[DispId(5)]
		public virtual double ProbeTemperature
		{
			get
			{
				if(ocx == null )
				{
					throw new AxHost.InvalidActiveXStateException("ProbeTemperature", AxHost.ActiveXInvokeKind.PropertyGet);
				}
				return ocx.ProbeTemperature;
			}
			
			set
			{
				if(ocx == null )
				{
					throw new AxHost.InvalidActiveXStateException("ProbeTemperature", AxHost.ActiveXInvokeKind.PropertySet);
				}
				ocx.ProbeTemperature = value;
			}
		}

	[DesignerSerializationVisibility(DesignerSerializationVisibility.Hidden)]
	[DispId(6)]
		public virtual double HighAlarmTemp
		{
			get
			{
				if(ocx == null )
				{
					throw new AxHost.InvalidActiveXStateException("HighAlarmTemp", AxHost.ActiveXInvokeKind.PropertyGet);
				}
				return ocx.HighAlarmTemp;
			}
			
			set
			{
				if(ocx == null )
				{
					throw new AxHost.InvalidActiveXStateException("HighAlarmTemp", AxHost.ActiveXInvokeKind.PropertySet);
				}
				ocx.HighAlarmTemp = value;
			}
		}

	[DesignerSerializationVisibility(DesignerSerializationVisibility.Hidden)]
	[DispId(7)]
		public virtual double LowAlarmTemp
		{
			get
			{
				if(ocx == null )
				{
					throw new AxHost.InvalidActiveXStateException("LowAlarmTemp", AxHost.ActiveXInvokeKind.PropertyGet);
				}
				return ocx.LowAlarmTemp;
			}
			
			set
			{
				if(ocx == null )
				{
					throw new AxHost.InvalidActiveXStateException("LowAlarmTemp", AxHost.ActiveXInvokeKind.PropertySet);
				}
				ocx.LowAlarmTemp = value;
			}
		}

	[DesignerSerializationVisibility(DesignerSerializationVisibility.Hidden)]
	[DispId(8)]
		public virtual double RequestedTemp
		{
			get
			{
				if(ocx == null )
				{
					throw new AxHost.InvalidActiveXStateException("RequestedTemp", AxHost.ActiveXInvokeKind.PropertyGet);
				}
				return ocx.RequestedTemp;
			}
			
			set
			{
				if(ocx == null )
				{
					throw new AxHost.InvalidActiveXStateException("RequestedTemp", AxHost.ActiveXInvokeKind.PropertySet);
				}
				ocx.RequestedTemp = value;
			}
		}

	/// <summary>
	/// Declared as a 16-bit short to match the control's interface, so port numbers above 32767
	/// cannot be passed.
	/// </summary>
	[DispId(9)]
	[DesignerSerializationVisibility(DesignerSerializationVisibility.Hidden)]
		public virtual short ComPort
		{
			get
			{
				if(ocx == null )
				{
					throw new AxHost.InvalidActiveXStateException("ComPort", AxHost.ActiveXInvokeKind.PropertyGet);
				}
				return ocx.ComPort;
			}
			
			set
			{
				if(ocx == null )
				{
					throw new AxHost.InvalidActiveXStateException("ComPort", AxHost.ActiveXInvokeKind.PropertySet);
				}
				ocx.ComPort = value;
			}
		}

	/// <summary>
	/// Unlike ComPort this is a 32-bit int.
	/// </summary>
	[DesignerSerializationVisibility(DesignerSerializationVisibility.Hidden)]
	[DispId(10)]
		public virtual int BaudRate
		{
			get
			{
				if(ocx == null )
				{
					throw new AxHost.InvalidActiveXStateException("BaudRate", AxHost.ActiveXInvokeKind.PropertyGet);
				}
				return ocx.BaudRate;
			}
			
			set
			{
				if(ocx == null )
				{
					throw new AxHost.InvalidActiveXStateException("BaudRate", AxHost.ActiveXInvokeKind.PropertySet);
				}
				ocx.BaudRate = value;
			}
		}

	/// <summary>
	/// Passes the probe number through unchanged, with no range check here. The bool result is
	/// whatever the control returns.
	/// </summary>
	public virtual bool SelectProbe(short probe)
		{
			if(ocx == null )
			{
				throw new AxHost.InvalidActiveXStateException("SelectProbe", AxHost.ActiveXInvokeKind.MethodInvoke);
			}
			return ocx.SelectProbe(probe);
		}

	/// <summary>
	/// Returns the control's bool result as is. This wrapper neither reads nor caches any of the
	/// temperature properties itself.
	/// </summary>
	public virtual bool GetTemperatures()
		{
			if(ocx == null )
			{
				throw new AxHost.InvalidActiveXStateException("GetTemperatures", AxHost.ActiveXInvokeKind.MethodInvoke);
			}
			return ocx.GetTemperatures();
		}

	/// <summary>
	/// Same forwarding as GetTemperatures: no arguments, and the control's bool result is returned
	/// unchanged.
	/// </summary>
	public virtual bool SendTemperatures()
		{
			if(ocx == null )
			{
				throw new AxHost.InvalidActiveXStateException("SendTemperatures", AxHost.ActiveXInvokeKind.MethodInvoke);
			}
			return ocx.SendTemperatures();
		}

	/// <summary>
	/// AxHost calls this once the control exists. It builds the multicaster and registers it at the
	/// control's connection point for the _DBathControlEvents interface. It uses ocx, so it depends
	/// on AttachInterfaces having run first.
	/// </summary>
	protected override void CreateSink()
		{
			try 
			{
				eventMulticaster = new AxBathControlEventMulticaster(this);
				cookie = new AxHost.ConnectionPointCookie(ocx, eventMulticaster,typeof(BATHCONTROLLib._DBathControlEvents));
			} 
			catch(Exception ex) 
			{
			}
		}
		
		/// <summary>
		/// AxHost calls this when the control is torn down. It releases the connection made in
		/// CreateSink through cookie.
		/// </summary>
		protected override void DetachSink()
		{
			try 
			{
				cookie.Disconnect();
			} 
			catch(Exception ex) 
			{
			}
		}
		
		/// <summary>
		/// Casts the raw object from GetOcx to the typed interface. If the cast throws, the
		/// exception is caught and ocx keeps its previous value, so while it is null every member
		/// above throws InvalidActiveXStateException.
		/// </summary>
		protected override void AttachInterfaces() 
		{
			try 
			{
				ocx = (BATHCONTROLLib._DBathControl) GetOcx();
			} 
			catch(Exception ex) 
			{
			}
		}
		
	}
	
	/// <summary>
	/// Sink object handed to the connection point in CreateSink. It keeps a reference to the
	/// wrapper that created it.
	/// </summary>
	public class AxBathControlEventMulticaster : BATHCONTROLLib._DBathControlEvents
	{
		private AxBathControl parent;
		
		public AxBathControlEventMulticaster(AxBathControl parent)
		{
			this.parent = parent;
		}
	}
}
