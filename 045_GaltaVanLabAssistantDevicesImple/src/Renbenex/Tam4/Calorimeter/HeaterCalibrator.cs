/*
 * Calibrates heater resistance and current reference with a state machine that is stepped by
 * heater measurement callbacks. start works under the server's SyncRoot lock: it inhibits heater
 * and regulation resends, overrides heater gain, sets the heater measurement mask to -1, picks the
 * regulation heaters, registers a Listener and enters STATE_STARTING. Each HeaterMeasurement
 * callback feeds nine signals into per-signal Averagers and then calls iterateState. That zeroes
 * the outputs, waits, averages each heater's voltage and current, repeats this at outputScale,
 * fits a line per heater with GainCalculator, and stores the results after checking them against
 * the calorimeter type's ranges. Stop and normal completion both undo the setup through
 * RestoreState. A null Averager means that signal is not being collected; a null GainCalculator
 * means that heater is skipped.
 */
using System;
using GaltaVan.Util;
using GaltaVan.DataSets;
using GaltaVan.LabAssistant.Util;
using GaltaVan.LabAssistant.Devices.Com.Rpc;
using GaltaVan.LabAssistant.Devices.Implementations.Renbenex.Tam3.Calorimeter;
using StdMath = GaltaVan.Util.StdMath;

namespace GaltaVan.LabAssistant.Devices.Implementations.Renbenex.Tam4.Calorimeter
{
	/// <summary>
	/// Calibrates the resistance and current reference of the calorimeter heaters
	/// by measuring voltage and current at zero output and at a fixed output.
	/// </summary>
	internal class HeaterCalibrator : ICalibrator
	{
		/// <summary>
		/// Indexes into averagers, one per value delivered by HeaterMeasurement, in the same order
		/// as its parameters; NUM_SIGNALS sizes the array.
		/// </summary>
		private const int ID_UAINTERNAL = 0;
		private const int ID_UAEXTERNAL = 1;
		private const int ID_UBINTERNAL = 2;
		private const int ID_UBEXTERNAL = 3;
		private const int ID_UX = 4;
		private const int ID_IREFA = 5;
		private const int ID_IREFB = 6;
		private const int ID_IREFX = 7;
		private const int ID_UREF = 8;
		private const int NUM_SIGNALS = 9;

		/// <summary>
		/// Heater indexes for gainCalculators and the output loops. The constructor creates
		/// calculators only for A and B, so heater X takes no part in any loop that skips null
		/// calculators.
		/// </summary>
		private const int HEATER_A = 0;
		private const int HEATER_B = 1;
		private const int HEATER_X = 2;

		private const double DEFAULT_HEATER_RESISTANCE_NANOCALORIMETER = 50.0;
		private const double DEFAULT_CURRENT_REFERENCE_NANOCALORIMETER = 0.03125;
		/// <summary>
		/// Each accepted range runs from half to double the matching default, e.g. 25 to 100 around
		/// 50, and 0.015625 to 0.0625 around 0.03125.
		/// </summary>
		private const double MINRANGE_RESISTANCE_NANOCALORIMETER = 25.0;
		private const double MAXRANGE_RESISTANCE_NANOCALORIMETER = 100.0;
		private const double MINRANGE_CURRENT_REFERENCE_NANOCALORIMETER = 0.015625;
		private const double MAXRANGE_CURRENT_REFERENCE_NANOCALORIMETER = 0.0625;

		private const double DEFAULT_HEATER_RESISTANCE_MICROCALORIMETER = 50.0;
		private const double DEFAULT_CURRENT_REFERENCE_MICROCALORIMETER = 0.03125;
		private const double MINRANGE_RESISTANCE_MICROCALORIMETER = 25.0;
		private const double MAXRANGE_RESISTANCE_MICROCALORIMETER = 100.0;
		private const double MINRANGE_CURRENT_REFERENCE_MICROCALORIMETER = 0.015625;
		private const double MAXRANGE_CURRENT_REFERENCE_MICROCALORIMETER = 0.0625;

		private const double DEFAULT_HEATER_RESISTANCE_MACROCALORIMETER = 53.0;
		private const double DEFAULT_CURRENT_REFERENCE_MACROCALORIMETER = 0.030875;
		/// <summary>
		/// Macro ranges follow the same half-to-double rule around 53 and 0.030875.
		/// </summary>
		private const double MINRANGE_RESISTANCE_MACROCALORIMETER = 26.5;
		private const double MAXRANGE_RESISTANCE_MACROCALORIMETER = 106.0;
		private const double MINRANGE_CURRENT_REFERENCE_MACROCALORIMETER = 0.0154375;
		private const double MAXRANGE_CURRENT_REFERENCE_MACROCALORIMETER = 0.06175;

		/// <summary>
		/// Calibration steps in the order iterateState moves through them; it returns to STATE_NONE
		/// after storing the results.
		/// </summary>
		private const int STATE_NONE = 0;
		private const int STATE_STARTING = 1;
		private const int STATE_WAIT_ZERO = 2;
		private const int STATE_COLLECT_ZERO = 3;
		private const int STATE_WAIT_OUTPUT = 4;
		private const int STATE_COLLECT_OUTPUT = 5;

		private static readonly bool DEBUG = false;

		private CalorimeterSupervisorServer server;
		private TAM4CalorimeterRPC calorimeterRPC;
		private CalibrationLog calibrationLog;
		private Listener listener;
		private bool isCalibrating;
		private AbsTime timeStartCalibration;
		private int state;
		/// <summary>
		/// countdown counts callbacks and timedown counts seconds of dt; iterateState advances only
		/// when both have run out.
		/// </summary>
		private int countdown;
		private double timedown;
		/// <summary>
		/// DA value applied for the second measurement point. It is also the x value given to the
		/// fit, so the slopes are per unit of this output.
		/// </summary>
		private double outputScale = 0.5;
		private double stabilizationTime = 10.0;
		/// <summary>
		/// Number of samples every collecting Averager must hold before iterateState proceeds.
		/// </summary>
		private int nDefaultRequiredSamples = DEBUG ? 5 : 50;
		private DoubleDelta deltaTimer = new DoubleDelta();
		private Averager[] averagers = new Averager[NUM_SIGNALS];
		private GainCalculator[] gainCalculators = new GainCalculator[3];
		/// <summary>
		/// Per-side flag for A and B that chooses the external rather than the internal voltage
		/// signal and regulation heater; it defaults to false, which selects the internal ones.
		/// </summary>
		private bool[] sideExternal = new bool[2];

		internal HeaterCalibrator(CalorimeterSupervisorServer server, CalibrationLog calibrationLog)
		{
			this.server = server;
			calorimeterRPC = server.calorimeterRPC;
			this.calibrationLog = calibrationLog;
			listener = new Listener(this);
			gainCalculators[HEATER_A] = new GainCalculator();
			gainCalculators[HEATER_B] = new GainCalculator();
		}

		/// <summary>
		/// Undoes everything start sets up, and is used on RPC failure, on Stop and on completion.
		/// Removing the listener first keeps further callbacks from reaching iterateState while the
		/// rest is undone.
		/// </summary>
		private void RestoreState()
		{
			server.calorimeterRPC.removeListener(listener);
			isCalibrating = false;
			state = STATE_NONE;
			setAllOutputs(0.0);
			server.removeHeaterResendInhibit(this);
			server.RemoveRegulationResendInhibit(this);
			server.RemoveHeaterGainOverride(this);
		}

		public void start()
		{
			using (TrackedMonitorLock syncLock = server.SyncRoot.Lock())
			{
				// A second start while running is ignored, so an ongoing run is not reset.
				if (isCalibrating)
					return;
				try
				{
					DataSet calorimeterData = server.device.calorimeterData;
					server.addHeaterResendInhibit(this);
					server.AddRegulationResendInhibit(this);
					server.AddHeaterGainOverride(this, true);
					// A failure to disable cooler regulation is swallowed and calibration
					// proceeds; RPC failures in the later calls go to the outer handler.
					try
					{
						server.calorimeterRPC.SetCoolerRegModeEnable(false);
					}
					catch (Exception)
					{
					}
					server.calorimeterRPC.SetHeaterMeasurementMask(-1);
					HeaterId heaterA = sideExternal[HEATER_A] ? HeaterId.AExternal : HeaterId.AInternal;
					HeaterId heaterB = sideExternal[HEATER_B] ? HeaterId.BExternal : HeaterId.BInternal;
					server.CacheSetRegulationHeater(heaterB, heaterA, heaterA, 0.0);
					deltaTimer.reset();
					timeStartCalibration = AbsTime.Now;
					server.calorimeterRPC.addListener(listener);
					isCalibrating = true;
					calorimeterData.setBoolean("volatileData.publicData.stateData.isCalibratingHeater", true);
					double relativeTime = server.getCurrentRelativeTime();
					server.onRawDynamicCalibrationStarted(relativeTime);
					countdown = 0;
					timedown = 0.0;
					// Clearing the averagers and replacing the existing calculators discards data
					// from an earlier run. Null calculator slots stay null, so the set of
					// calibrated heaters does not change.
					for (int index = 0; index < averagers.Length; index++)
						averagers[index] = null;
					for (int heater = 0; heater < gainCalculators.Length; heater++)
					{
						if (gainCalculators[heater] != null)
							gainCalculators[heater] = new GainCalculator();
					}
					// State is set last, after the listener is registered. The first callback in
					// STATE_STARTING passes iterateState's checks at once, since countdown and
					// timedown are zero and no Averager exists.
					state = STATE_STARTING;
				}
				catch (RPCException)
				{
					// An RPC failure after the inhibits were added rolls them back and leaves
					// isCalibrating false.
					RestoreState();
				}
			}
		}

		public void Stop()
		{
			using (TrackedMonitorLock syncLock = server.SyncRoot.Lock())
			{
				if (isCalibrating)
				{
					// Stop leaves the stored constants untouched and, unlike calibrationDone, does
					// not flag calibrated constants as changed.
					RestoreState();
					DataSet calorimeterData = server.device.calorimeterData;
					calorimeterData.setBoolean("volatileData.publicData.stateData.isCalibratingHeater", false);
					server.sendRegulationData();
				}
			}
		}

		public bool IsActive
		{
			get { return isCalibrating; }
		}

		public double ApproxRemainingDuration
		{
			get { return 0.0; }
		}

		/// <summary>
		/// Runs from the COLLECT_OUTPUT step after storeCalibrationResults, then also flags the
		/// calibrated constants as changed.
		/// </summary>
		private void calibrationDone()
		{
			using (TrackedMonitorLock syncLock = server.SyncRoot.Lock())
			{
				RestoreState();
				DataSet calorimeterData = server.device.calorimeterData;
				calorimeterData.setBoolean("volatileData.publicData.stateData.isCalibratingHeater", false);
				server.sendRegulationData();
				server.FlagCalibratedConstantsChanged();
			}
		}

		private void measuredData(double time, float value, int idData)
		{
			// NaN and infinite samples are dropped and do not count toward the required sample
			// total.
			if (float.IsNaN(value) || float.IsInfinity(value))
				return;
			Averager averager = averagers[idData];
			// A null averager means this signal is not being collected in the current state, so
			// the value is discarded.
			if (averager != null)
				averager.add(value);
		}

		private void setAllOutputs(double value)
		{
			// RPC failures are swallowed so RestoreState can go on releasing inhibits even when
			// zeroing fails; a failure on one heater skips the remaining heaters in the loop.
			try
			{
				for (int heater = 0; heater < 3; heater++)
					calorimeterRPC.SetDAOutputOverride(heater, value);
			}
			catch (RPCException)
			{
			}
		}

		private void initiateAverager(int index)
		{
			averagers[index] = new Averager(this);
		}

		/// <summary>
		/// Returns NaN if the signal wasn't being collected. Nulling the slot ends collection, so
		/// iterateState's readiness check ignores this signal until initiateAverager runs again.
		/// </summary>
		private double getAndClearAverage(int index)
		{
			Averager averager = averagers[index];
			if (averager == null)
				return double.NaN;
			double average = averager.getAverage();
			averagers[index] = null;
			return average;
		}

		// Returns the index of the voltage signal for the heater.
		private int getIdUAD(int heater)
		{
			switch (heater)
			{
				case HEATER_A:
					// sideExternal picks between the internal and external voltage for A and B; X
					// has a single voltage signal.
					return sideExternal[HEATER_A] ? ID_UAEXTERNAL : ID_UAINTERNAL;
				case HEATER_B:
					return sideExternal[HEATER_B] ? ID_UBEXTERNAL : ID_UBINTERNAL;
				case HEATER_X:
					return ID_UX;
				default:
					return -1;
			}
		}

		// Returns the index of the current signal for the heater.
		private int getIdIAD(int heater)
		{
			switch (heater)
			{
				case HEATER_A:
					return ID_IREFA;
				case HEATER_B:
					return ID_IREFB;
				case HEATER_X:
					return ID_IREFX;
				default:
					return -1;
			}
		}

		private void initiateAveragers()
		{
			// Starts collecting voltage and current only for heaters that have a calculator, so
			// only those signals gate readiness.
			for (int heater = 0; heater < 3; heater++)
			{
				if (gainCalculators[heater] != null)
				{
					initiateAverager(getIdUAD(heater));
					initiateAverager(getIdIAD(heater));
				}
			}
		}

		private void addToCalculators(double output)
		{
			for (int heater = 0; heater < 3; heater++)
			{
				if (gainCalculators[heater] != null)
				{
					// Called only after every collecting Averager has reached its sample count, so
					// each average divides by at least nDefaultRequiredSamples values.
					double uMeas = getAndClearAverage(getIdUAD(heater));
					double iMeas = getAndClearAverage(getIdIAD(heater));
					gainCalculators[heater].add(output, uMeas, iMeas);
				}
			}
		}

		private CalibrationConstants calculateCalibrationConstants(int idHeater)
		{
			GainCalculator calculator = gainCalculators[idHeater];
			if (calculator == null)
				return null;
			return calculator.calculateCalibrationConstants();
		}

		private string getNiceName(int index)
		{
			switch (index)
			{
				case HEATER_A:
					return "A";
				case HEATER_B:
					return "B";
				case HEATER_X:
					return "external";
				default:
					return null;
			}
		}

		private DataSet getHeaterData(int index)
		{
			DataSet calorimeterData = server.device.calorimeterData;
			// Index 2 maps to the name "external", so heater X's data lives under
			// heaterData.external.
			return calorimeterData.getDataSet("persistentData.publicData.heaterData." + getNiceName(index));
		}

		/// <summary>
		/// Called once per measurement callback with the elapsed dt. Example with dt = 1 and
		/// stabilizationTime 10: after a step sets timedown to 10 and countdown to 3, countdown
		/// reaches 0 after three callbacks and timedown after ten, and the eleventh callback runs
		/// the next step. In the COLLECT states it also waits until each Averager holds enough
		/// samples.
		/// </summary>
		private void iterateState(double dt)
		{
			bool ready = true;
			for (int index = 0; index < averagers.Length; index++)
			{
				if (averagers[index] != null && !averagers[index].hasEnoughSamples())
					ready = false;
			}
			if (!ready)
				return;
			// Both counters are decremented in the same call, so the wait lasts as long as the
			// longer of the two.
			if (timedown > 0.0)
			{
				timedown -= dt;
				ready = false;
			}
			if (countdown > 0)
			{
				countdown--;
				ready = false;
			}
			if (!ready)
				return;

			// Each case does one step and returns; the next step runs on a later callback.
			switch (state)
			{
				case STATE_STARTING:
					setAllOutputs(0.0);
					state = STATE_WAIT_ZERO;
					timedown = stabilizationTime;
					countdown = 3;
					break;
				case STATE_WAIT_ZERO:
					initiateAveragers();
					state = STATE_COLLECT_ZERO;
					break;
				case STATE_COLLECT_ZERO:
					// Averages from the zero-output period become the first fit point before the
					// outputs are raised.
					addToCalculators(0.0);
					setAllOutputs(outputScale);
					state = STATE_WAIT_OUTPUT;
					countdown = 3;
					timedown = stabilizationTime;
					break;
				case STATE_WAIT_OUTPUT:
					initiateAveragers();
					state = STATE_COLLECT_OUTPUT;
					break;
				case STATE_COLLECT_OUTPUT:
					// Second fit point at outputScale. Results are stored before the outputs are
					// zeroed and the run is closed.
					addToCalculators(outputScale);
					storeCalibrationResults();
					setAllOutputs(0.0);
					state = STATE_NONE;
					calibrationDone();
					break;
			}
		}

		// Checks the calculated constants against the calorimeter's limits and stores the valid ones.
		private void storeCalibrationResults()
		{
			try
			{
				DataSet calorimeterData = server.device.calorimeterData;
				DataSet heaterData = calorimeterData.getDataSet("persistentData.publicData.heaterData");
				// The raw integer is cast to CalorimeterType; a value that matches no case gets
				// the nanocalorimeter limits.
				CalorimeterType calorimeterType = (CalorimeterType)calorimeterData.getRawInteger("persistentData.publicData.calorimeterType");
				// The heaterData lock is held across all heaters and released in the finally
				// below, even if a check throws.
				AcquiredLock heaterLock = heaterData.Lock(3);

				double minResistance;
				double maxResistance;
				double minCurrentReference;
				double maxCurrentReference;
				string calorimeterName;
				switch (calorimeterType)
				{
					case CalorimeterType.NanoCalorimeter:
						minResistance = MINRANGE_RESISTANCE_NANOCALORIMETER;
						maxResistance = MAXRANGE_RESISTANCE_NANOCALORIMETER;
						minCurrentReference = MINRANGE_CURRENT_REFERENCE_NANOCALORIMETER;
						maxCurrentReference = MAXRANGE_CURRENT_REFERENCE_NANOCALORIMETER;
						calorimeterName = "4ml 3201 NanoCalorimeter";
						break;
					case CalorimeterType.MicroCalorimeter:
						minResistance = MINRANGE_RESISTANCE_MICROCALORIMETER;
						maxResistance = MAXRANGE_RESISTANCE_MICROCALORIMETER;
						minCurrentReference = MINRANGE_CURRENT_REFERENCE_MICROCALORIMETER;
						maxCurrentReference = MAXRANGE_CURRENT_REFERENCE_MICROCALORIMETER;
						calorimeterName = "20ml 3220 MicroCalorimeter";
						break;
					case CalorimeterType.MacroCalorimeter:
						minResistance = MINRANGE_RESISTANCE_MACROCALORIMETER;
						maxResistance = MAXRANGE_RESISTANCE_MACROCALORIMETER;
						minCurrentReference = MINRANGE_CURRENT_REFERENCE_MACROCALORIMETER;
						maxCurrentReference = MAXRANGE_CURRENT_REFERENCE_MACROCALORIMETER;
						calorimeterName = "Macrocalorimeter";
						break;
					default:
						calorimeterName = "Unknown calorimeter";
						minResistance = MINRANGE_RESISTANCE_NANOCALORIMETER;
						maxResistance = MAXRANGE_RESISTANCE_NANOCALORIMETER;
						minCurrentReference = MINRANGE_CURRENT_REFERENCE_NANOCALORIMETER;
						maxCurrentReference = MAXRANGE_CURRENT_REFERENCE_NANOCALORIMETER;
						break;
				}

				try
				{
					for (int heater = 0; heater < 3; heater++)
					{
						if (gainCalculators[heater] == null)
							continue;

						bool success = false;
						CalibrationConstants constants = calculateCalibrationConstants(heater);
						string failurePrefix = "Calibration of '" + calorimeterName + "' heater \"" + getNiceName(heater) + "\" failed. ";
						// Only the first failing check is reported per heater, and the constants
						// are written only when all checks pass.
						if (constants == null)
						{
							if (calibrationLog != null)
								calibrationLog.addErrorReport(failurePrefix + "Couldn't solve equations");
						}
						else if (constants.resistance < minResistance || constants.resistance > maxResistance)
						{
							if (calibrationLog != null)
								calibrationLog.addErrorReport(failurePrefix + "Resistance " + constants.resistance + " was out of range");
						}
						else if (constants.currentReference < minCurrentReference || constants.currentReference > maxCurrentReference)
						{
							if (calibrationLog != null)
								calibrationLog.addErrorReport(failurePrefix + "CurrentReference " + constants.currentReference + " was out of range");
						}
						else
						{
							try
							{
								DataSet data = getHeaterData(heater);
								double temperature = server.getTemperature(AbsTime.Undefined);
								AcquiredLock dataLock = data.Lock(3);
								try
								{
									data.setFloat("resistance", (DoubleEx)constants.resistance);
									data.setFloat("currentReference", (DoubleEx)constants.currentReference);
									// The time stored is when start ran, not when the results were
									// computed.
									data.setTime("timeLastCalibration", timeStartCalibration.ToDouble());
									// A NaN temperature is stored as null rather than as NaN.
									if (!double.IsNaN(temperature))
										data.setFloat("temperatureLastCalibration", (DoubleEx)temperature);
									else
										data.setFloat("temperatureLastCalibration", null);
								}
								finally
								{
									dataLock.Unlock();
								}
								if (calibrationLog != null)
								{
									CalibrationLogEntry entry = calibrationLog.beginComment();
									entry.printLine("Calibrated constants for heater \"" + getNiceName(heater) + "\"");
									entry.printLine("resistance: " + constants.resistance);
									entry.printLine("currentReference: " + constants.currentReference);
								}
								success = true;
							}
							catch (DataSetException ex)
							{
								Unexpected.exception(ex);
							}
							// Reached without success only when a DataSetException was thrown
							// while writing this heater's data.
							if (!success && calibrationLog != null)
								calibrationLog.addErrorReport("Heater \"" + getNiceName(heater) + "\" was not successfully calibrated");
						}
					}
				}
				finally
				{
					heaterLock.Unlock();
				}
			}
			catch (DataSetException ex)
			{
				Unexpected.exception(ex);
			}
		}

		private class Listener : TAM4CalorimeterAdapter
		{
			private HeaterCalibrator owner;

			internal Listener(HeaterCalibrator owner)
			{
				this.owner = owner;
			}

			/// <summary>
			/// Computes dt from the callback time, routes each of the nine values to its signal
			/// index, then steps the state machine once per callback.
			/// </summary>
			public override void HeaterMeasurement(double time, float uAInternal, float uAExternal, float uBInternal, float uBExternal, float uX, float iRefA, float iRefB, float iRefX, float uRef)
			{
				double dt = owner.deltaTimer.delta(time);
				owner.measuredData(time, uAInternal, ID_UAINTERNAL);
				owner.measuredData(time, uAExternal, ID_UAEXTERNAL);
				owner.measuredData(time, uBInternal, ID_UBINTERNAL);
				owner.measuredData(time, uBExternal, ID_UBEXTERNAL);
				owner.measuredData(time, uX, ID_UX);
				owner.measuredData(time, iRefA, ID_IREFA);
				owner.measuredData(time, iRefB, ID_IREFB);
				owner.measuredData(time, iRefX, ID_IREFX);
				owner.measuredData(time, uRef, ID_UREF);
				owner.iterateState(dt);
			}
		}

		// Fits measured voltage and current linearly against the output.
		private class GainCalculator
		{
			private StdMath.LeastSquareFitter uFitter = new StdMath.LeastSquareFitter(2);
			private StdMath.LeastSquareFitter iFitter = new StdMath.LeastSquareFitter(2);
			private double[] tmpLine = new double[2];

			public GainCalculator()
			{
			}

			/// <summary>
			/// Adds one row [1, output] to each fitter, with the measured voltage or current as the
			/// target.
			/// </summary>
			internal void add(double output, double uMeas, double iMeas)
			{
				tmpLine[0] = 1.0;
				tmpLine[1] = output;
				uFitter.addLine(tmpLine, uMeas);
				iFitter.addLine(tmpLine, iMeas);
			}

			/// <summary>
			/// Takes element 1 of each solution as the slope against output. Example for two points
			/// on a line: voltages 0.01 and 0.79 at outputs 0 and 0.5 give a slope of 1.56, and
			/// currents 0.0002 and 0.0158 give 0.0312, so currentReference is 0.0312 and resistance
			/// is 1.56 / 0.0312 = 50.
			/// </summary>
			internal CalibrationConstants calculateCalibrationConstants()
			{
				double[] uSolution = uFitter.solve();
				double[] iSolution = iFitter.solve();
				// A null solution from either fitter makes the whole result null, which
				// storeCalibrationResults reports as unsolvable.
				if (uSolution == null || iSolution == null)
					return null;
				double uGain = uSolution[1];
				double iGain = iSolution[1];
				CalibrationConstants constants = new CalibrationConstants();
				constants.currentReference = iGain;
				constants.resistance = uGain / iGain;
				return constants;
			}
		}

		private class Averager
		{
			private HeaterCalibrator owner;
			private double sum;
			private int nSamples;
			private int nRequiredSamples;

			internal Averager(HeaterCalibrator owner)
			{
				this.owner = owner;
				// The sample threshold is copied from the owner when the Averager is created.
				nRequiredSamples = owner.nDefaultRequiredSamples;
			}

			internal void add(double value)
			{
				sum += value;
				nSamples++;
			}

			internal int getNumSamples()
			{
				return nSamples;
			}

			internal bool hasEnoughSamples()
			{
				return nSamples >= nRequiredSamples;
			}

			internal double getAverage()
			{
				// With zero samples this is 0/0, which gives NaN.
				double average = sum / nSamples;
				sum = 0.0;
				nSamples = 0;
				return average;
			}
		}

		public class CalibrationConstants
		{
			internal double currentReference;
			internal double resistance;

			public CalibrationConstants()
			{
			}
		}
	}
}
