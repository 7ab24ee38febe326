/*
 * Shows the calorimeter's current signal and tints the label while the signal history meets the
 * chosen signal conditions. Setting Device or IndicateSignalStability rebuilds a hysteresis
 * checker over the device's signal history, using the device's settings for that level. A
 * one-second timer then polls the checker and switches the background between green and the color
 * the label had when checking started. Stopping the checker, on a rebuild or on dispose, puts that
 * color back.
 */
using System;
using System.Drawing;
using GaltaVan.DataSets;
using GaltaVan.LabAssistant.Devices.DeviceTypes.Common;

namespace GaltaVan.LabAssistant.Devices.Implementations.Renbenex.Tam3.Calorimeter
{
	/// <summary>
	/// The calorimeter's current signal (volatile currentSignal) in a label, its background green
	/// while the signal history meets the calorimeter's signal conditions of the level indicated
	/// (slope and standard deviation over the fit window, as the multi-calorimeter's signal boxes
	/// show them). Undefined indicates nothing.
	/// </summary>
	public class CalorimeterSignalControl : GaltaVan.LabAssistant.UI.SubscriberLabel
	{
		private static readonly Color StableColor = Color.PaleGreen;

		private TAM3CalorimeterDevice device;
		private SignalConditionsLevel stabilityLevel = SignalConditionsLevel.Undefined;
		private TableHysteresisConditionsChecker conditionsChecker;
		/// <summary>
		/// Runs on the UI thread once a second, and only while a checker exists.
		/// </summary>
		private readonly System.Windows.Forms.Timer stabilityTimer = new System.Windows.Forms.Timer();
		/// <summary>
		/// Captured just before a checker starts, so the green tint can always be undone.
		/// </summary>
		private Color unstableColor;

		public CalorimeterSignalControl()
		{
			stabilityTimer.Interval = 1000;
			stabilityTimer.Tick += new EventHandler(stabilityTimer_Tick);
		}

		public TAM3CalorimeterDevice Device
		{
			get { return device; }
			set
			{
				device = value;
				// Binds the label to the new device's current signal before the checker is rebuilt
				// for that device.
				SetDataSetValue(device.GetValue("volatileData.publicData.currentSignal"));
				InitConditionsChecker();
			}
		}

		public SignalConditionsLevel IndicateSignalStability
		{
			get { return stabilityLevel; }
			set
			{
				stabilityLevel = value;
				InitConditionsChecker();
			}
		}

		private void InitConditionsChecker()
		{
			// Always stops first, so each call replaces the old checker rather than running two at
			// once.
			StopConditionsChecker();
			if (device == null || stabilityLevel == SignalConditionsLevel.Undefined)
				return;
			SignalConditionsSettings settings = device.GetSignalConditionsSettings(stabilityLevel);
			conditionsChecker = new TableHysteresisConditionsChecker(new TableValue[] { device.GetHistory("signal") });
			// Settings not marked valid are passed as -1, and the fit window falls back to 60.0.
			// The one standard deviation limit is used for both the initial and the later slope
			// condition.
			double maxStdDeviation = settings.MaxStdDeviation.Valid ? settings.MaxStdDeviation.Value : -1;
			conditionsChecker.SetAllSingleConditions(new HysteresisCondition(
				settings.FitWindowLength.Valid ? settings.FitWindowLength.Value : 60.0,
				settings.InitialMaxSlope.Valid ? settings.InitialMaxSlope.Value : -1,
				maxStdDeviation,
				settings.MaxSlope.Valid ? settings.MaxSlope.Value : -1,
				maxStdDeviation));
			// Read before Start, so a later stop restores this color and not the green.
			unstableColor = BackColor;
			conditionsChecker.Start();
			stabilityTimer.Enabled = true;
		}

		private void StopConditionsChecker()
		{
			stabilityTimer.Enabled = false;
			if (conditionsChecker == null)
				return;
			conditionsChecker.Stop();
			conditionsChecker = null;
			BackColor = unstableColor;
		}

		private void stabilityTimer_Tick(object sender, EventArgs e)
		{
			if (conditionsChecker != null)
				BackColor = conditionsChecker.GetAreConditionsSatisfied(0) ? StableColor : unstableColor;
		}

		protected override void Dispose(bool disposing)
		{
			if (disposing)
			{
				// Stops polling and restores the color before the timer is freed.
				StopConditionsChecker();
				stabilityTimer.Dispose();
			}
			base.Dispose(disposing);
		}
	}
}
