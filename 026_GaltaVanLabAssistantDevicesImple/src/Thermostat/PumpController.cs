using GaltaVan.LabAssistant.Devices.Com.Rpc;

namespace GaltaVan.LabAssistant.Devices.Implementations.Renbenex.Tam3.Thermostat
{
	/// <summary>
	/// Sets the speed of the bath's oil pump. The pump mode (persistent "pumpMode", as the pump
	/// form stores it) is low, high or automatic; in automatic mode the absolute bath regulator
	/// asks for high speed or for the smart (low) speed. The speed is sent to the regulator on
	/// each bath temperature report when it differs from the one sent last.
	/// </summary>
	internal class PumpController
	{
		internal enum AutomaticMode { HighSpeed, Smart }

		internal const int ModeLow = 1;
		internal const int ModeAutomatic = 2;
		internal const int ModeHigh = 3;

		private BathSupervisorServer server;
		private int mode = ModeHigh;
		private AutomaticMode automaticMode = AutomaticMode.HighSpeed;
		private bool isPumpSpeedLow;
		private bool hasSentSpeed;

		internal PumpController(BathSupervisorServer server)
		{
			this.server = server;
		}

		/// <summary>
		/// Any value but low and automatic runs the pump at high speed.
		/// </summary>
		internal void setMode(int mode)
		{
			lock (this)
				this.mode = mode;
		}

		internal void setAutomaticMode(AutomaticMode automaticMode)
		{
			lock (this)
				this.automaticMode = automaticMode;
		}

		internal bool IsPumpSpeedLow
		{
			get { lock (this) return isPumpSpeedLow; }
		}

		private bool IsWantedSpeedLow
		{
			get
			{
				if (mode == ModeLow)
					return true;
				if (mode == ModeAutomatic)
					return automaticMode == AutomaticMode.Smart;
				return false;
			}
		}

		internal void updatePumpSpeed(double time)
		{
			bool lo;
			lock (this)
			{
				lo = IsWantedSpeedLow;
				if (hasSentSpeed && lo == isPumpSpeedLow)
					return;
				isPumpSpeedLow = lo;
				hasSentSpeed = true;
			}
			try
			{
				server.bathRegulator.setPumpSpeedLow(lo);
			}
			catch (RPCException)
			{
				// Sent again on the next report.
				lock (this)
					hasSentSpeed = false;
			}
		}
	}
}
