using System;
using System.Collections;
using GaltaVan.Util;
using GaltaVan.LabAssistant.Devices.Implementations.Renbenex.Tam3.Calorimeter;

namespace GaltaVan.LabAssistant.Devices.Implementations.Renbenex.Tam4.Calorimeter
{
	// Mathematical notes:
	//
	// U = power in mW
	// R is the heater resistance
	// G is the heater gain
	// I = heater current (in mA).
	//
	// U = R * I^2
	// I = G * U_detector
	// U = G^2 * U_detector^2 * R
	//
	// We are using an ADC of 12 bits
	// To get the greatest resolution we want to minimize the absolute value of gain and U_detector
	// because these typically will be in the interval (0, 1].

	/// <summary>
	/// Server class that controls the gains of the heaters, based on the power of the heaters.
	/// </summary>
	public class HeaterGainSelector
	{
		/// <summary>
		/// This constant and its scale are not read anywhere in this class.
		/// </summary>
		private const double FloatEpsilon = 1.401298464324817e-44;
		private const double FloatEpsilonScale = 1.0;
		
		/// <summary>
		/// Gains that can be selected 
		/// </summary>
		private Gain[] gains = new Gain[]{new Gain(1), new Gain(lowRange)};
		private const int NumHeaters = 3;
		/// <summary>
		/// 409 of 4095 ADC steps, about 0.0999. It is the small range, so the low gain gives about
		/// 1% of the power that gain 1 gives, because power goes with gain squared.
		/// </summary>
		private static readonly double lowRange = Math.Floor(409.5) * 1.0 / 4095.0;
		private const double hiRange = 1.0;

		private const double AutoHintMargin = 0.1;
		private const double AutoFeedbackMargin = 1.0;
		private const double OutputRangeIncreaseMargin = 0.05;
		private const double OutputRangeIncreaseThreshold = 0.95;
		private const double OutputRangeDecreaseMargin = 0.2;
		private const double OutputRangeDecreaseThreshold = 0.8;
		private const double RangeDecreaseStabilityDurationThreshold = 60;

		private const int IndexNotExists = -1;
		private const int IndexNotSet = -2;

		private CalorimeterSupervisorServer server;
		private CalorimeterServerDevice device;
		private TAM4CalorimeterRPC calorimeterRPC;
		private GaltaVan.DataSets.DataSet calorimeterData;
		private Listener listener;

		internal HeaterGainSelector(CalorimeterSupervisorServer server)
		{
			this.server = server;
			this.device = server.device;
			this.calorimeterRPC = device.calorimeterRPC;
			this.calorimeterData = device.calorimeterData;

			for (int i = 0; i < NumHeaters; i++)
			{
				// No gain has been set through an index yet. currentSetGains starts at 0, so the
				// first SetGain for any positive gain always reaches the device.
				indicesCurrentGains[i] = IndexNotExists;
			}

			gainStates = new GainState[NumHeaters];
			for (int i = 0; i < gainStates.Length; i++)
				gainStates[i] = new GainState();

			listener = new Listener(this);
		}

		public void Start() 
		{
			// The listener has to be registered before any readouts or gain confirmations can
			// reach this selector. Stop removes the same instance.
			calorimeterRPC.addListener(listener);
		}
		public void Stop()
		{
			calorimeterRPC.removeListener(listener);
		}



		private int IdToIndex(HeaterId idHeater)
		{
			return server.HeaterIdToIndex(idHeater);
		}

		/// <summary>
		/// Internal mode selection that models the mode selection
		/// </summary>
		private enum GainSelMode
		{
			/// <summary>
			/// The gain will be set based on the current output power
			/// </summary>
			Auto,
			/// <summary>
			/// The gain will comme from a selected external gain
			/// </summary>
			SelectedIndex, 
			/// <summary>
			/// The gain will be an external specified gain
			/// </summary>
			Specified			
		}

		private GainSelMode mode;
		private int indexSelectedGain = IndexNotExists;
		private double externallySpecifiedGain = 1.0;

		/// <summary>
		/// Switches the gain selection method to automatic.
		/// </summary>
		public void SetModeAuto()
		{
			mode = GainSelMode.Auto;
			UpdateState();
		}

		/// <summary>
		/// Switches the gain selection method to user selected gain.
		/// </summary>
		/// <param name="index"></param>
		public void SelectGain(int index)
		{
			// The range check guarantees that InternalMode can always index gains safely in
			// SelectedIndex mode.
			if (index < 0 || index >= gains.Length)
				throw new ArgumentException("Illegal index");
			indexSelectedGain = index;
			mode = GainSelMode.SelectedIndex;
			UpdateState();
		}

		/// <summary>
		/// Specifies the gain that should be used
		/// </summary>
		/// <param name="gain"></param>
		public void SpecifyFixGain(double gain)
		{
			// This bound keeps a specified gain within the same (0, 1] span as the gain table.
			if (gain <= 0 || gain > 1)
				throw new ArgumentException("Gain must be greater than 0 and less or equal to 1");

			externallySpecifiedGain = gain;
			mode = GainSelMode.Specified;
			UpdateState();
		}

		private double feedbackPower = 0.0;

		/// <summary>
		/// Automatic feedback compensates for a loss of power.
		/// The compensation is done by increased the current.
		/// This sets the automatic feedback. 
		/// The hint output can not be smaller than about 2 times 
		/// the feedback power given to this method.
		/// </summary>
		/// <param name="feedbackPower">The feedback power to use</param>
		public void SetFeedback(double feedbackPower)
		{
			if (this.feedbackPower == feedbackPower)
				return;
			this.feedbackPower = feedbackPower;

			// Invalidation of previous hints
			for (int i = 0; i < outputHints.Length; i++)
				outputHints[i] = 0.0;
			UpdateState();
		}

		/// <summary>
		/// Disables automatic feedback
		/// </summary>
		public void DisableFeedback()
		{
			if (this.feedbackPower == 0)
				return;

			this.feedbackPower = 0;
			UpdateState();
		}

		/// <summary>
		/// Returns the auctual current gain for the heater.
		/// </summary>
		/// <param name="indexHeater">The index of the heater</param>
		/// <returns></returns>
		public double GetCurrentGain(int indexHeater) 
		{
			// This returns 0 for a heater whose gain has never been set.
			return currentSetGains[indexHeater];
		}

		/// <summary>
		/// Predicts the gain that will be used.
		/// </summary>
		/// <param name="indexHeater">The index of the heater</param>
		/// <param name="output">The predicted output power of the heater</param>
		/// <returns>The predicted gain</returns>
		public double PredictGain(int indexHeater, double output)
		{
			// This follows the same precedence as UpdateState, so a range override makes the
			// prediction the override gain and not the auto choice.
			GainSel mode = InternalMode;
			if (mode.mode != GainSelMode.Auto)
				return mode.gain.gain;

			int indexGain = PickSmallestAcceptableGain(indexHeater, output);
			double result = gains[indexGain].gain;
			return result;
		}


		/// <summary>
		/// Adds an override that specifies that a range override should be used.
		/// </summary>
		/// <param name="_object"></param>
		/// <param name="largeRange"></param>
		public void AddOverride(object _object, bool largeRange)
		{
			// Removing first makes sure an object is held in only one list, so switching it
			// between high and low range never leaves it in both.
			RemoveOverride(_object);
			if (largeRange)
				hiRangeOverrides.Add(_object);
			else
				loRangeOverrides.Add(_object);
			UpdateState();
		}

		/// <summary>
		/// Removes any range overried that has been specified for the specified object.
		/// </summary>
		/// <param name="_object"></param>
		public void RemoveOverride(object _object)
		{
			hiRangeOverrides.Remove(_object);
			loRangeOverrides.Remove(_object);
			UpdateState();
		}

		// Internal feature. If any object has this range, it overrides all other 
		// range specifications.
		private ArrayList hiRangeOverrides = new ArrayList();

		// Internal feature. If any object has this range, it overrides all other
		// range specifications. Only used in absence of hiRangeOverrides.
		private ArrayList loRangeOverrides = new ArrayList();

		/// <summary>
		/// Defines an internal mode selection containing the actual mode selection
		/// taking all overrides into account.
		/// </summary>
		private GainSel InternalMode
		{
			get
			{
				// A high-range override beats a low-range one, and either beats the chosen mode.
				// The override holders are counted, not their order.
				if (hiRangeOverrides.Count > 0)
					return new GainSel(GainSelMode.Specified, new Gain(hiRange));
				if (loRangeOverrides.Count > 0)
					return new GainSel(GainSelMode.Specified, new Gain(lowRange));
				switch (mode)
				{
					case GainSelMode.Auto:
						return new GainSel(mode, null); 
					case GainSelMode.SelectedIndex:
						// indexSelectedGain is only written after SelectGain has checked its
						// bounds, and the mode only becomes SelectedIndex at the same time.
						return new GainSel(mode, gains[indexSelectedGain]);
					case GainSelMode.Specified:
						return new GainSel(mode, new Gain(externallySpecifiedGain));
					default:
						throw new InternalErrorException("Unknown mode");
				}
			}
		}

		/// <summary>
		/// Internal record containing mode selection.
		/// </summary>
		private struct GainSel
		{
			internal GainSel(GainSelMode mode, Gain gain)
			{
				this.mode = mode;
				this.gain = gain;
			}
			internal GainSelMode mode;
			internal Gain gain;
		}

		/// <summary>
		/// Defines the actual gain for an heater.
		/// </summary>
		private class Gain
		{
			internal Gain(double gain)
			{this.gain = gain;}
			internal double gain;
		}

		/// <summary>
		/// Contains the state of the gain state machine for one heater.
		/// </summary>
		private class GainState
		{
			internal int indexLowerGain = IndexNotSet;
			internal int indexRecommendedGain = IndexNotExists;
			internal int numStableReadouts = 0;
			internal double timeStartStable = 0.0;
		}

		// Index and gain setting routines

		/// <summary>
		/// Sets the heater with the specified index to the gain as specified by the index.
		/// </summary>
		/// <param name="indexHeater">The index of the heater</param>
		/// <param name="indexGain">The gain index</param>
		private void SetGainIndex(int indexHeater, int indexGain)
		{
			double gain = gains[indexGain].gain;
			indicesCurrentGains[indexHeater] = indexGain;
			SetGain(indexHeater, gain);
		}
		/// <summary>
		/// Sets the specified gain of the specified heater only if it differs 
		/// from what is already set.
		/// </summary>
		/// <param name="indexHeater">Index of the heater</param>
		/// <param name="gain">The new gain</param>
		private void SetGain(int indexHeater, double gain)
		{
			// An exact comparison avoids sending the same gain over RPC again. Any real change
			// discards the cached lower gain and the stability count, because both depend on the
			// previous gain.
			if (gain != currentSetGains[indexHeater])
			{
				calorimeterRPC.SetHeaterGainAndOffset(indexHeater, gain, 0.0);
				currentSetGains[indexHeater] = gain;
				gainStates[indexHeater].indexLowerGain = IndexNotSet;
				gainStates[indexHeater].numStableReadouts = 0;
			}
		}

		/// <summary>
		/// Internal index member that is the index of the last set gain.
		/// </summary>
		private int[] indicesCurrentGains = new int[NumHeaters];

		/// <summary>
		/// Calculates the index to the greatest gain
		/// </summary>
		private int IndexGreatestGain
		{
			get
			{
				double greatestGain = 0;
				int maxGainIndex = IndexNotExists;
				for (int i = 0; i < gains.Length; i++)
				{
					double gain = gains[i].gain;
					if (gain > greatestGain)
					{
						greatestGain = gain;
						maxGainIndex = i;
					}
				}
				return maxGainIndex;
			}
		}

		/// <summary>
		/// Calculates the max output power given the specified gain
		/// for this heater.
		/// </summary>
		/// <param name="indexHeater"></param>
		/// <param name="gain"></param>
		/// <returns></returns>
		private double CalculateMaxOutput(int indexHeater, double gain) 
		{
			CalorimeterSupervisorServer.HeaterParameters parameters = server.GetHeaterParameters(indexHeater);

			AbsTime currentTime = AbsTime.Now;
			double refer;
			refer = parameters.currentReference.getCorrectedConstant(currentTime);

			double resistance;
			resistance = parameters.resistance.getCorrectedConstant(currentTime);

			double current = refer * gain;
			double result = current * current * resistance;
			return result;
		}

		/// <summary>
		/// Calculated the smallest acceptable gain for the specified heater and output.
		/// </summary>
		/// <param name="indexHeater">The index of the heater</param>
		/// <param name="output">The output power of the heater</param>
		/// <returns>The gain index</returns>
		private int PickSmallestAcceptableGain(int indexHeater, double output)
		{
			// Adds a 10% headroom, so 10 mW of expected output needs a range that can give 11 mW.
			// With feedback active the need is at least twice the feedback power. For example, 8
			// mW of feedback raises that 11 mW need to 16.
			double feedback = output * 1.1;
			double feedbackPower2 = feedbackPower*2;
			if (feedbackPower2 > feedback)
				feedback = feedbackPower2;

			double selectedGain = Double.PositiveInfinity;
			int selectedGainIndex = IndexNotExists;
			for (int i = 0; i < gains.Length; i++)
			{
				double gain = gains[i].gain;
				// Only a gain smaller than the best one found so far is tested. This finds the
				// smallest sufficient gain without needing a sorted array.
				if (gain < selectedGain)
				{
					double maxOutput = CalculateMaxOutput(indexHeater, gain);
					if (feedback <= maxOutput)
					{
						selectedGainIndex = i;
						selectedGain = gain;
					}
				}
			}
			// When no gain can cover the need, the largest gain is used. Power is then clipped,
			// but the range is as large as it can be.
			if (selectedGainIndex < 0)
			{
				selectedGainIndex = IndexGreatestGain;
				selectedGain = gains[selectedGainIndex].gain;
			}
			return selectedGainIndex;
		}

		/// <summary>
		/// Updates the auto gain
		/// </summary>
		private void UpdateAutoGain(int indexHeater)
		{
			if (InternalMode.mode == GainSelMode.Auto)
			{
				int selectedGainIndex = gainStates[indexHeater].indexRecommendedGain;
				if (selectedGainIndex == IndexNotExists)
					selectedGainIndex = PickSmallestAcceptableGain(indexHeater, outputHints[indexHeater]);
				SetGainIndex(indexHeater, selectedGainIndex);
			}
		}

		private double[] outputHints = new double[NumHeaters];

		/// <summary>
		/// Hints the next output so that auto range can aid beforehand.
		/// </summary>
		/// <param name="idHeater"></param>
		/// <param name="outputPower"></param>
		internal void HintOutput(HeaterId idHeater, double outputPower)
		{
			// A zero hint is dropped and the previous hint is kept, because a zero need would
			// always pick the smallest gain.
			if (outputPower == 0)
				return;
			int indexHeater = IdToIndex(idHeater);
			outputHints[indexHeater] = outputPower;
			UpdateAutoGain(indexHeater);
		}

		/// <summary>
		/// Sets all heaters to the same gain.
		/// </summary>
		/// <param name="gain"></param>
		private void SetHomogenousGain(double gain)
		{
			for (int i = 0; i < NumHeaters; i++)
				SetGain(i, gain);
		}

		// Updates state slowly

		private const double IntervalUpdateState = 20.0;
		private double timeLastUpdateState = 0.0;

		/// <summary>
		/// Updates the feedback and the gain selection state of the device.
		/// </summary>
		private void UpdateState()
		{
			// Auto mode picks a gain for each heater separately. Any fixed mode or override
			// applies the same gain to all three heaters.
			GainSel mode = InternalMode;
			switch(mode.mode)
			{
				case GainSelMode.Auto:
					for (int i = 0; i < NumHeaters; i++)
						UpdateAutoGain(i);
					break;
				case GainSelMode.Specified:
				case GainSelMode.SelectedIndex:
					Gain selGain = mode.gain;
					SetHomogenousGain(selGain.gain);
					break;
				default:
					throw new InternalErrorException("Internal error");
			}
		}

		private void SetRecommendedRange(HeaterId idHeater, int indexRecommendedGain)
		{
			int indexHeater = IdToIndex(idHeater);

			if (gainStates[indexHeater].indexRecommendedGain == indexRecommendedGain)
				return;
			
			gainStates[indexHeater].indexRecommendedGain = indexRecommendedGain;
			UpdateAutoGain(indexHeater);
		}

		private bool IncreaseRange(HeaterId idHeater)
		{
			int indexHeater = IdToIndex(idHeater);
			double currentSetGain = currentSetGains[indexHeater];
			double minGain = Double.PositiveInfinity;
			int indexGain = -1;
			for (int i = 0; i < gains.Length; i++)
			{
				double gain = gains[i].gain;
				if (gain > currentSetGain && gain < minGain)
				{
					indexGain = i;
					minGain = gain;
				}
			}
			if (indexGain < 0)
				return false;

			SetRecommendedRange(idHeater, indexGain);
			return true;
		}

		private void ProcessDA(HeaterId idHeater, double time, double da)
		{
			int indexHeater = IdToIndex(idHeater);

			// Readouts are ignored until the device echoes back the gain that was last sent. Until
			// then, the output values were taken at a range that may no longer apply.
			if (confirmedGains[indexHeater] != currentSetGains[indexHeater])
				return;

			GainSel mode = InternalMode;
			if (mode.mode != GainSelMode.Auto)
				return;

			GainState gainState = gainStates[indexHeater];

			CalorimeterSupervisorServer.HeaterParameters parameters = server.GetHeaterParameters(idHeater);
			AbsTime absTime = server.calorimeterRPC.toAbsTime(time);
			double refer = parameters.currentReference.getCorrectedConstant(absTime);
			double resistance = parameters.resistance.getCorrectedConstant(absTime);

			// The predicted power is (refer·gain·da)², and the full-scale power is (refer·gain)²,
			// so their ratio is da². The 0.95 limit is passed once da goes above about 0.975. For
			// example, da = 0.98 gives 0.9604.
			double current = refer * currentSetGains[indexHeater];
			// Compute the maximum output at this range
			double lastMaxOutput = current*current * resistance;

			// Measured heater power
			double measuredCurrent = current * da;
			double currentOutput = measuredCurrent*measuredCurrent * resistance;

			// Only alter the range for enormous overloads
			if (currentOutput > OutputRangeIncreaseThreshold*lastMaxOutput)
			{
				// This takes the smallest gain strictly above the current one as the
				// recommendation. The result returned by the call is not used here.
				IncreaseRange(idHeater);
				return;
			}

			// Find the lower recommended range
			int indexLowerGain = gainState.indexLowerGain;
			// The lower gain is cached per gain setting, and SetGain clears it back to
			// IndexNotSet.
			if (indexLowerGain == IndexNotSet)
			{
				indexLowerGain = IndexNotExists;
				double maxGain = 0.0;
				for (int i = 0; i < gains.Length; i++)
				{
					double gain = gains[i].gain;
					if (gain < currentSetGains[indexHeater] && gain > maxGain)
					{
						indexLowerGain = i;
						maxGain = gain;
					}
				}

				gainState.indexLowerGain = indexLowerGain;
			}

			if (indexLowerGain != IndexNotExists)
			{
				double lowerGain = gains[indexLowerGain].gain;
				// Compute the current our desired gain
				double desiredCurrent = refer * lowerGain;
				// Compute the maximum output at this range
				double desiredMaxOutput = desiredCurrent*desiredCurrent * resistance;

				// Only recommend a lower range if the output isn't near overload
				if (currentOutput < desiredMaxOutput*OutputRangeDecreaseThreshold)
				{
					// The limit is sufficiently far away from an overload.

					// Enforce a stable dynamics before switching. We are using time
					// rather than frequency in order to atleast roughly tolerate the 
					// event that the actual output power varies wildly.
					if (gainState.numStableReadouts == 0)
						gainState.timeStartStable = time;
					gainState.numStableReadouts += 1;

					double stabilityDuration = time - gainState.timeStartStable;
					// The duration is measured in the same time units as the readouts, so the
					// interval length does not depend on how often readouts arrive.
					if (stabilityDuration > RangeDecreaseStabilityDurationThreshold)
					{
						SetRecommendedRange(idHeater, indexLowerGain);
						return;
					}
				}
				else
				{
					gainState.numStableReadouts = 0;
					// Clearing the recommendation here means that a later recommendation of the
					// same lower gain will still trigger an update.
					gainState.indexRecommendedGain = IndexNotExists;
				}
			}
		}

		private double[] currentSetGains = new double[NumHeaters];
		private double[] confirmedGains = new double[NumHeaters];
		private GainState[] gainStates;

		private class Listener: TAM4CalorimeterAdapter
		{
			private HeaterGainSelector owner;
			internal Listener(HeaterGainSelector owner)
			{ this.owner = owner; }

			public override void TwinRaw (double time, double ad, double power, double heat)
			{
				// State is rebuilt at most once every 20 time units, however often raw readouts
				// arrive. The first readout after a start triggers it once time has passed 20.
				if (time - owner.timeLastUpdateState > IntervalUpdateState)
				{
					owner.UpdateState();
					owner.timeLastUpdateState = time;
				}
			}
			public override void TwinHeaterOutput (double time, float aOut, float bOut, float xOut)
			{
				// The three readouts map in this fixed order onto Joule, HeaterA and HeaterX.
				owner.ProcessDA(HeaterId.Joule, time, aOut);
				owner.ProcessDA(HeaterId.HeaterA, time, bOut);
				owner.ProcessDA(HeaterId.HeaterX, time, xOut);
			}

			public override void SetHeaterGainAndOffsetCallback (double _time, int heater, double gain, double offset)
			{
				// The heater index comes from the device as is, and it is expected to match the
				// index used by SetHeaterGainAndOffset.
				owner.confirmedGains[heater] = gain;
			}
		}
	}
}
