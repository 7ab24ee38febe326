/*
 * A fake thermostat interface records every temperature target sent to it, whether set or scanned
 * to, and reports a fixed set point. It fires its reached event only when the test asks. Each of
 * the step and relative scan actions is built with no operands and run through the thermostat
 * action factory's executor on the valid fake. The fake's resolver returns both fakes, so the test
 * can check which one received set point plus delta and when the action counts as completed.
 */
using System;
using System.Collections.Generic;
using NUnit.Framework;
using GaltaVan.DataSets;
using GaltaVan.LabAssistant.Devices;
using GaltaVan.LabAssistant.Devices.DeviceTypes.Calorimeters;
using GaltaVan.LabAssistant.Devices.DeviceTypes.Thermostats;
using GaltaVan.LabAssistant.Devices.DeviceTypes.Thermostats.RunSequence;
using GaltaVan.LabAssistant.Devices.RunSequences;
using GaltaVan.Util;

namespace GaltaVan.Tests.Experiments
{
	/// <summary>
	/// A run sequence's relative thermostat steps (step and relative scan) on two thermostats, one
	/// whose set point is not yet valid: that one is skipped, and the step ends once the other
	/// reaches its new target.
	/// </summary>
	public class ThermostatStepActionTests
	{
		/// <summary>
		/// The same object is the scan interface the actions drive and the operand resolver they
		/// ask, which is how an empty operand list still reaches both fakes.
		/// </summary>
		private class Thermostat : DeviceInterface, IScanTemperatureInterface, ISequenceOperandsProvider, IDeviceInterfaceResolver
		{
			/// <summary>
			/// Returned as the current target temperature; 25.0 for the valid fake and NaN for the
			/// one the actions must skip.
			/// </summary>
			internal readonly double setPoint;
			/// <summary>
			/// Every temperature passed to SetTargetTemperature or ScanToTemperature, in call
			/// order, so the step and the scan record alike.
			/// </summary>
			internal readonly List<double> targets = new List<double>();
			/// <summary>
			/// Fired only by Reach; the set, scan and aborted dispatchers are never invoked in this
			/// file, and ScanStarted and ScanEnded share one.
			/// </summary>
			private readonly EventDispatcher<TemperatureSetEventArgs> reached = new EventDispatcher<TemperatureSetEventArgs>();
			private readonly EventDispatcher<TemperatureSetEventArgs> set = new EventDispatcher<TemperatureSetEventArgs>();
			private readonly EventDispatcher<ScanEventArgs> scan = new EventDispatcher<ScanEventArgs>();
			private readonly EventDispatcher aborted = new EventDispatcher();
			/// <summary>
			/// What ResolveDeviceInterfaces returns; the test gives both fakes the same array.
			/// </summary>
			internal DeviceInterface[] all;

			internal Thermostat(double setPoint) : base(null)
			{
				this.setPoint = setPoint;
			}

			/// <summary>
			/// Reports the first recorded target as reached, so a target must already have been
			/// sent; with none, targets[0] throws.
			/// </summary>
			internal void Reach()
			{
				reached.Invoke(this, new TemperatureSetEventArgs(targets[0], AbsTime.Now));
			}

			/// <summary>
			/// The actions' new target is checked against this plus the delta: 25.0 + 1.0 gives the
			/// 26.0 the test expects, while NaN here marks the fake to skip.
			/// </summary>
			public double getTargetTemperature() { return setPoint; }
			public void SetTargetTemperature(double temperature, bool coaxCalorimeters, HeatsinkId[] idHeatsinks) { targets.Add(temperature); }
			public void ScanToTemperature(double temperature, double duration, bool coaxCalorimeters, HeatsinkId[] idHeatsinks) { targets.Add(temperature); }
			public void ResumeTemperatureScan(AbsTime timeStartScan, double startTemperature, double endTemperature, double duration) { }
			public double ApproximateShortestTransition(double startTemperature, double endTemperature) { return 0; }
			public double ApproximateShortestScanDuration(double startTemperature, double endTemperature) { return 0; }
			public double ApproximateDurationUntilTargetTempReached() { return -1; }
			public bool CanCoaxCalorimeters { get { return false; } }
			public double MaxTemperature { get { return 90; } }
			public double MinTemperature { get { return 15; } }
			public ScanData CurrentScan { get { return null; } }
			public EventHandlerCollection<TemperatureSetEventArgs> TargetTemperatureSet { get { return set.Collection; } }
			public EventHandlerCollection<TemperatureSetEventArgs> TargetTemperatureReached { get { return reached.Collection; } }
			public EventHandlerCollection<ScanEventArgs> ScanStarted { get { return scan.Collection; } }
			public EventHandlerCollection<ScanEventArgs> ScanEnded { get { return scan.Collection; } }
			public EventHandlerCollection ScanAborted { get { return aborted.Collection; } }

			public override string getTypeIdentifier() { return "thermostat"; }
			public override string Name { get { return "thermostat"; } }
			public override bool IsSameInterface(DeviceInterface other) { return other == this; }
			public override Device[] getDevices() { return new Device[0]; }
			public override DeviceCapabilityCollection Capabilities { get { return DeviceCapabilityCollection.Empty; } }
			public override Value getValue(string name) { return null; }
			public override Value getHistory(string name) { return null; }
			public override string getLocalizedHistoryName(string name) { return name; }
			public override string GetHistoryHeritage(string name) { return name; }

			// The sequence's operands resolve to the two thermostats.
			public IOperandsResolver GetResolver(Type resolverType) { return this; }
			public IRunSequenceOperand[] GetAvailableOperands() { return new IRunSequenceOperand[0]; }
			public int OperandsVersion { get { return 0; } }
			public ValidationErrors ValidateDeviceInterfaces(DeviceInterfaceOperand[] sequenceEntries) { return new ValidationErrors(); }
			/// <summary>
			/// Ignores the entries and returns the whole array, invalid fake first, so the skip has
			/// to happen before the valid one is handled.
			/// </summary>
			public DeviceInterface[] ResolveDeviceInterfaces(DeviceInterfaceOperand[] sequenceEntries, bool allowEmptyOperands) { return all; }
		}

		[Test]
		public void AThermostatWithoutAValidSetPointIsSkippedAndTheStepEndsWhenTheOtherReachesItsTarget()
		{
			// Both settings step by 1.0; the scan also gets a duration of 600, but only the target
			// it sends is checked.
			StepTemperatureActionSettings step = new StepTemperatureActionSettings();
			step.DeltaTemperature = 1.0;
			ScanTemperatureRelativeActionSettings scan = new ScanTemperatureRelativeActionSettings();
			scan.DeltaTemperature = 1.0;
			scan.SetDuration(600);
			DeviceInterfaceOperand[] operands = new DeviceInterfaceOperand[0];
			// Each action runs through the same checks with fresh fakes, so targets recorded for
			// one action cannot count for the other.
			foreach (DeviceAction action in new DeviceAction[] {
				new StepTemperatureAction(ThermostatActionIds.StepTemperature, operands, step),
				new ScanTemperatureRelativeAction(ThermostatActionIds.ScanTemperatureRelative, operands, scan) })
			{
				Thermostat valid = new Thermostat(25.0), invalid = new Thermostat(double.NaN);
				valid.all = invalid.all = new DeviceInterface[] { invalid, valid };
				// The executor is made on the valid fake; the invalid one is reached only through
				// the resolver.
				IActionExecutor executor = new ThermostatActionFactory().CreateActionExecutor(action, valid);

				// The assertions right after this expect the targets to be sent already when the
				// begin call returns.
				IActiveAction active = executor.BeginPerformAction();
				CollectionAssert.AreEqual(new[] { 26.0 }, valid.targets, action.GetType().Name);
				CollectionAssert.IsEmpty(invalid.targets, action.GetType().Name + " sent a target to the thermostat without a set point");
				// Only the valid fake ever reports its target reached, so completion here shows
				// the action is not waiting on the skipped one.
				valid.Reach();
				Assert.IsTrue(active.IsCompleted, action.GetType().Name + " still waits for the thermostat without a set point");
			}
		}
	}
}
