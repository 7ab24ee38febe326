using System;
using GaltaVan.Util;

namespace GaltaVan.LabAssistant.Devices.Implementations.Renbenex.Tam4.MultiCal
{
	/// <summary>
	/// The feedback regulator of one multi-calorimeter channel. Enabled (feedback measurement), it
	/// drives the channel's heaters so that the measured heat flow stays at zero: the sample heater
	/// gives the counter power less the sample's own heat flow (a PI loop on the measured signal),
	/// and when that is below zero the reference heater gives the difference instead. The sample's
	/// heat flow is then the measured signal plus the power the heaters took off.
	/// </summary>
	internal class Regulator
	{
		/// <summary>Proportional gain: heater watts per watt of measured signal.</summary>
		private const double ProportionalGain = 0.5;
		/// <summary>Integral time constant, in seconds.</summary>
		private const double IntegralTimeConstant = 30.0;

		private readonly MultiCalorimeterSupervisorServer owner;
		private readonly int indexCalorimeter;
		private readonly object syncRoot = new object();
		private bool isStarted;
		private bool isEnabled;
		private double counterPower;
		private double integral;
		private double heaterPower;
		private double timeLastInput = double.NaN;
		private double additionalSamplePower;
		private double additionalReferencePower;

		internal Regulator(MultiCalorimeterSupervisorServer owner, int indexCalorimeter)
		{
			this.owner = owner;
			this.indexCalorimeter = indexCalorimeter;
		}

		internal void Start()
		{
			lock (syncRoot)
				isStarted = true;
		}

		internal bool Enabled
		{
			get { lock (syncRoot) return isEnabled; }
			set
			{
				lock (syncRoot)
				{
					if (value != isEnabled)
					{
						integral = 0;
						heaterPower = counterPower;
						timeLastInput = double.NaN;
					}
					isEnabled = value;
				}
			}
		}

		/// <summary>
		/// The power that the sample heater gives when the sample gives none.
		/// </summary>
		internal double CounterPower
		{
			get { lock (syncRoot) return counterPower; }
			set
			{
				lock (syncRoot)
				{
					heaterPower += value - counterPower;
					counterPower = value;
				}
			}
		}

		/// <summary>
		/// True while the regulation needs the reference heater (the sample heater would have to
		/// give less than nothing).
		/// </summary>
		internal bool UseReferenceHeater
		{
			get { lock (syncRoot) return isEnabled && heaterPower < 0; }
		}

		/// <summary>
		/// Power given on top of the regulation (a calibration pulse) by one of the heaters.
		/// </summary>
		internal void SetAdditionalHeaterPower(bool referenceHeater, double power)
		{
			lock (syncRoot)
			{
				if (referenceHeater)
					additionalReferencePower = power;
				else
					additionalSamplePower = power;
			}
		}

		/// <summary>
		/// Takes one measured heat flow (W) and gives the sample's heat flow: while disabled the
		/// measured one.
		/// </summary>
		internal double inputSignal(double time, double measuredPower)
		{
			lock (syncRoot)
			{
				if (!isStarted || !isEnabled || double.IsNaN(measuredPower) || double.IsInfinity(measuredPower))
					return measuredPower;
				double dt = double.IsNaN(timeLastInput) ? 0.0 : Math.Max(0.0, time - timeLastInput);
				timeLastInput = time;
				integral += measuredPower * dt / IntegralTimeConstant;
				heaterPower = counterPower - ProportionalGain * measuredPower - integral;
				return measuredPower + counterPower - heaterPower;
			}
		}

		/// <summary>
		/// The DA word of the heater that regulates now (UseReferenceHeater says which); 0 while
		/// disabled.
		/// </summary>
		internal int getHeaterOutput(double time)
		{
			bool reference;
			double power;
			lock (syncRoot)
			{
				if (!isStarted || !isEnabled)
					return 0;
				reference = heaterPower < 0;
				power = Math.Abs(heaterPower) + (reference ? additionalReferencePower : additionalSamplePower);
			}
			return owner.calculateHeaterIntegerOutput(indexCalorimeter, reference, power, true, AbsTime.Now);
		}
	}
}
