/*
 * Simulates a two-ampoule calorimeter that answers remote procedure calls on an emulated token bus
 * and streams simulated measurements back. Calls arriving through the nested RPC class store
 * settings in fields of the owning MockCalorimeter, and idle() reads those fields. Each idle call
 * advances the simulation in fixed 0.1 s steps of simulated time. In each step,
 * iterateHardwareState integrates a lumped thermal model (bath, heatsink, ampoules and a Peltier
 * interface chain), and then iterateSoftwareState runs PID regulation, calibration pulses, lumplet
 * generation and the Peltier timing cycle. After stepping, idle() sends raw, regulation, heater
 * and sensor reports through the same RPC object, and both stepping and reporting run under
 * lock(this).
 */
using System;
using System.Text;
using GaltaVan;
using GaltaVan.Util;
using GaltaVan.LabAssistant.Util;
using GaltaVan.LabAssistant.CalorimetryCommon;
using GaltaVan.LabAssistant.Server.Logging;
using GaltaVan.LabAssistant.Server.Server;
using GaltaVan.LabAssistant.Server.Instruments.Heatflow.REAStyleLuas;
using GaltaVan.LabAssistant.Server.MockBus;
using GaltaVan.LabAssistant.Util.Filter;
using GaltaVan.LabAssistant.Devices.Com;
using GaltaVan.LabAssistant.Devices.Com.PCMeasurement;
using GaltaVan.LabAssistant.Devices.Com.Rpc;
using GaltaVan.LabAssistant.Devices.Implementations;
using GaltaVan.LabAssistant.Devices.Implementations.Renbenex.Tam3.Calorimeter;

namespace GaltaVan.LabAssistant.Devices.Implementations.Renbenex.Tam4.Calorimeter
{
	/// <summary>
	/// Holds every piece of simulated state. The private RPC object writes settings into these
	/// fields, and idle() turns them into heater powers, temperatures and reported values. Powers
	/// are in watts throughout, and heater commands are 16-bit DA codes.
	/// </summary>
	public class MockCalorimeter : MockRemoteDevice
	{
		/// <summary>
		/// Used in three ways: as the simulation step, as the lumplet spacing, and as the ±10 %
		/// relative amplitude passed to Wiggle.
		/// </summary>
		const double LUMPLET_INTERVAL = 0.1;
		const double DEFAULT_TEMPERATURE = 25;
		/// <summary>
		/// Heater gain and offset are stored as 12-bit codes (0..4095), while heater output
		/// commands are 16-bit codes (0..65535).
		/// </summary>
		const int DA12MaxValue = 4095;
		const int DA16MaxValue = 65535;
		/// <summary>
		/// These constants couple the Peltier interface to a "low chunk" node and that node to the
		/// heatsink. The mass ratios scale how far the heavier node moves for the same heat push.
		/// </summary>
		const double hwInterfaceTau = 2;
		const double hwLowChunkTau = 35;
		const double hwMassLowChunkOverInterface = 10;
		const double hwMassHeatsinkOverLowChunk = 30;
		/// <summary>
		/// Server-side RPC handler. Each override maps an incoming call onto fields of the owning
		/// calorimeter, so its effect appears only when idle() next steps or reports.
		/// </summary>
		private class RPC : CalorimeterServerRPC {
			MockCalorimeter owner;
			/// <summary>
			/// The device passed in must be a MockCalorimeter, otherwise the cast throws. The
			/// handler registers itself as owner.rpc, which is the object that reportLumplets, the
			/// calibration end and idle() use to send data.
			/// </summary>
			public RPC (MockRemoteDevice device, GaltaVan.Com.Socket.ReceiverSocket receiver) : base (receiver)
			{
				this.owner = (MockCalorimeter)device;
				this.owner.rpc = this;
			}

			/// <summary>
			/// Returns the same info string whatever board is asked for, while writes only land for
			/// board 0.
			/// </summary>
			public override string readInfo(int board) {
				return owner.infoStr;
			}

			public override void writeInfo(int board, string info) {
				if (board == 0) {
					owner.infoStr = info;
				}
			}

			/// <summary>
			/// Returns a fixed type string for boards 0 to 2 and an empty string for any other
			/// board.
			/// </summary>
			public override string readType(int board) {
				switch (board) {
				case 0: return "rev:320102_9201_rev3";
				case 1: return "rev:320102_9001_rev1";
				case 2: return "rev:320102_9101_rev3";
				default: return "";
				}
			}
			
			public override void writeType(int board, string info) {
			}

			/// <summary>
			/// Only board 0 holds data. The length is cut to what remains after offset. For
			/// example, with 10 stored characters, offset 4 and length 100 the call returns 6
			/// characters, and with offset 12 the computed length is negative, so it returns "".
			/// </summary>
			public override string ReadAdditionalData(int board, int offset, int length) {
				if ( board != 0 ) return "";
				int actualLength = Math.Min(length, owner.additionalData.Length-offset);
				if ( actualLength < 0 ) actualLength = 0;
				if ( actualLength == 0 ) return "";
				string ret = owner.additionalData.Substring(offset, actualLength);
				return ret;
			}

			/// <summary>
			/// Starts a chunked upload. The chunks pile up in a fresh buffer until
			/// EndAdditionalData decides whether to keep them.
			/// </summary>
			public override void BeginAdditionalData ( int board,  int length )  { 
				owner.additionalDataBuildBoard = board;
				owner.additionalDataBuildLength = length;
				owner.additionalDataBuildBuffer = new StringBuilder();
			}
			
			public override void AddAdditionalData(string str) {
				owner.additionalDataBuildBuffer.Append(str);
			}
			
			/// <summary>
			/// The upload is committed only when it targeted board 0 and the appended text has
			/// exactly the announced length; otherwise it is dropped. Because the length is reset
			/// to -1 afterwards, an End without a new Begin can never commit.
			/// </summary>
			public override void EndAdditionalData() { 
				if ( owner.additionalDataBuildBoard == 0 && owner.additionalDataBuildLength == owner.additionalDataBuildBuffer.Length ) {
					owner.additionalData = owner.additionalDataBuildBuffer.ToString();
				}
				owner.additionalDataBuildLength = -1;
				owner.additionalDataBuildBuffer = new StringBuilder();
			}


			public override void SetGreenFrontpanelLed(bool on) {
			}


			/// <summary>
			/// The integer ids are cast straight to HeaterId. iterateSoftwareState compares them
			/// against ampouleA and ampouleB to route the counter power and the regulation output.
			/// </summary>
			public override void SetRegulationHeater(int counterHeater, int regHeater, int calibrationHeater, double counterPower) {
				owner.calibrationHeater = (HeaterId)calibrationHeater;
				owner.regulationHeater = (HeaterId)regHeater;
				owner.counterHeater = (HeaterId)counterHeater;
				owner.counterPower = counterPower;
			}

			/// <summary>
			/// The input index is ignored; the single PID regulator always works on the
			/// differential signal.
			/// </summary>
			public override void SetRegulationPID(int input, double p, double i, double d) {
				owner.pidRegulator.SetPIDParsQuietly(p, i, d, true);
			}

			public override void SetRegulationTarget(double target) {
				owner.pidRegulator.setTarget(target);
			}

			/// <summary>
			/// Only two report names are recognised. Any other name is accepted without effect.
			/// </summary>
			public override void SetReportEnable(string name, bool enable) {
				if ("CalibrationLump".Equals(name)) {
					owner.isCalibrationLumpEnabled = enable;
				}
				if ("TwinHeaterOutput".Equals(name)) {
					owner.reportEnabled_TwinHeaterOutput = enable;
				}
			}

			/// <summary>
			/// idle() uses this mask in two ways: its low 11 bits set the heater report interval,
			/// and bit 1024 decides whether a PeltierAD value or NaN is sent.
			/// </summary>
			public override void SetHeaterMeasurementMask(int mask) {
				owner.swMeasurementMask = mask;
			}

			public override void SetHeaterNegatedMeasurementMask(int mask) {
				/* not handled */
			}

			public override void SetHeaterMeasurementSwitchDelay(int delay) {
				/* not handled */
			}

			/// <summary>
			/// Ignores all of its arguments and clears the three DA output overrides.
			/// GetHeaterHWPower then derives power from the regulated DA codes again.
			/// </summary>
			public override void SetRegulationMethod(int method, double data1, double data2, double data3) {
				for (int i=0;i<3;i++) {
					owner.heaterOverrides[i] = Double.NaN;
				}
			}

			public override void SetRegulationQualityFilter(double tau, double maxFilterTau) {
				/* not handled */
			}

			public override void SetRegulationInputFilter(double tau) {
				/* not handled */
			}

			public override void SetHeaterLaplaceTransform(int laplaceTableLength, int heaterDelay, float minTau, float maxTau) {
				/* not handled */
			}

			public override void SetLaplaceTiming(int impulseLength, int regulationTimeOffset) {
				/* not handled */
			}

			public override void FloatDataLump(int startIndex, float data0, float data1, float data2, float data3, float data4, float data5, float data6, float data7, float data8, float data9) {
				/* not handled */
			}

			public override void SetHeaterConvolution(bool overflow, int historyLength, int nonReducedHistory, int reductionHalfCount) {
				/* not handled */
			}

			/// <summary>
			/// The offset is handed to the regulator as a constant integral term.
			/// </summary>
			public override void SetRegulationOffset(double offset) {
				owner.pidRegulator.SetITermConstant(offset);
			}

			/// <summary>
			/// A negative heater index applies the flag to all three heaters. While the flag is
			/// set, CalculateHeaterDA keeps fractional DA codes instead of rounding them.
			/// </summary>
			public override void SetBrezenhamEnable(int heater, bool enable) {
				if (heater < 0) {
					for (int i=0;i<3;i++) {
						owner.heaterSettings[i].m_useBrezenham = enable;
					}
				} else {
					owner.heaterSettings[heater].m_useBrezenham = enable;
				}
			}

			public override void SetOffsetCompensation(double da) {
				/* not handled */
			}

			public override void DisableOffsetCompensation() {
				/* not handled */
			}

			/// <summary>
			/// The request is only queued here. iterateSoftwareState picks it up on its next step,
			/// and the heater power follows on the step after that.
			/// </summary>
			public override void Calibrate(double power, double time) {
				Calibration cal = new Calibration ();
				cal.power = power;
				cal.duration = time;
				owner.pendingCalibration = cal;
			}

			public override void ResetIntegral() {
				/* not handled */
			}

			public override void SetHeaterFeedbackMUX(int point, bool negate) {
				/* not handled */
			}

			/// <summary>
			/// Locks the owner so that a report in progress never sees the new offset paired with
			/// the old U-to-P factor.
			/// </summary>
			public override void SetADCoefficients(double adOffset, double uToP) {
				lock (owner) {
					owner.swFixAdOffset = adOffset;
					owner.swUToP = uToP;
				}
			}

			public override void SetHeatflowCorrection(double gain, double offset) {
				lock(owner) {
					owner.swPGain = gain;
					owner.swPOffset = offset;
				}
			}

			public override void SetSingleHeaterADConstants(int indexHeater, double uRefHeaterFeedback, double rRefHeaterFeedback) {
				/* not handled */
			}

			/// <summary>
			/// Changes only the constants used to compute the RPC-side expected power and the DA
			/// codes. The simulated hardware keeps hwHeaterResistance and hwCurrentReference, so a
			/// mismatch here appears as a difference between commanded and delivered power.
			/// </summary>
			public override void SetHeaterDAConstants(int heater, double resistance, double currentReference) {
				HeaterData data = owner.heaterDatas[heater];
				data.m_resistance = resistance;
				data.m_currentReference = currentReference;
			}

			/// <summary>
			/// Fractions are scaled to 12-bit codes with rounding and clamping. For example, gain
			/// 0.5 gives Math.Round(2047.5) = 2048, and offset 1.2 gives 4914, which is clamped to
			/// 4095.
			/// </summary>
			public override void SetHeaterGainAndOffset(int heater, double gain, double offset) {
				HeaterSetting setting = owner.heaterSettings[heater];
				int value = IntUtilities.clamp((int)Math.Round(gain * DA12MaxValue), 0, DA12MaxValue);
				int offsetValue = IntUtilities.clamp((int)Math.Round(offset * DA12MaxValue), 0, DA12MaxValue);
				setting.m_daGain = value;
				setting.m_daOffset = offsetValue;
			}

			public override void SetSwitchDelay(int switchDelayMS) {
				/* not handled */
			}

			public override void SetDifferentialMuxCode(int muxCode) {
				owner.differentialBitMuxCode = muxCode;
			}

			/// <summary>
			/// Switching the measurement mode also clears both short-circuit flags that SetBitMux
			/// may have set.
			/// </summary>
			public override void SetDifferentialMeasurement(bool useDifferentialMeasurement) {
				owner.isMeasuringDifferentially = useDifferentialMeasurement;
				owner.isExternallyShortCircuited = false;
				owner.isInternallyShortCircuited = false;
			}

			public override void EnableVeryLowGainAB(double veryLowADGain, double veryLowADOffset) {
				/* not handled */
			}

			public override void DisableVeryLowGainAB() {
				/* not handled */
				}

			public override void SetTwinAdGain(bool hiGain, double gain, double adAdditionalOffset) {
				lock(owner) {
					owner.isHiGain = hiGain;
					owner.swGain = gain;
					owner.swAdditionalAdOffset = adAdditionalOffset;
				}
			}

			public override void SetRegulationOutputOverride(double regulationPower) {
				/* not handled */
			}

			/// <summary>
			/// Converts a relative DA value to the power the hardware would deliver, using P = I²R.
			/// For example, da 1 gives 0.03125 A, 1.5625 V and about 0.0488 W. The override stays
			/// in force until SetRegulationMethod clears it.
			/// </summary>
			public override void SetDAOutputOverride(int indexHeater, double da) {
				double current = da * owner.hwCurrentReference;
				double currentVoltage = current * owner.hwHeaterResistance;
				double power = currentVoltage * current;
				owner.heaterOverrides[indexHeater] = power;
			}

			public override void SetLaplaceRegulationTimeConstant(double tau) {
				/* not handled */
			}

			public override void SetLaplaceRemainderPrediction(double tauRemainder, double tauDifferential, double predictionFraction) {
				/* not handled */
			}

			public override void SetLaplaceDebugPower(double power, bool enable) {
				/* not handled */
			}

			/// <summary>
			/// Quantises the value to 12 bits and maps it to ±8.5. Input 1 gives 4095 and 8.5,
			/// input -1 gives 0 and -8.5, and input 0 gives 2047, which is about -0.002 after
			/// truncation.
			/// </summary>
			public override void setCoolerDA(float value) {
				double fValue = DoubleUtilities.clamp(value, -1.0, 1.0);
				int intValue = (int)((fValue + 1.0) * DA12MaxValue / 2.0);
				intValue = IntUtilities.clamp(intValue, 0, DA12MaxValue);
				double v = (intValue / (double)DA12MaxValue * 2 - 1) * 8.5;
				owner.outputHeaterHeatsink = v;
			}

			public override void enableCoolerDA(bool enable) {
				owner.isHeaterHeatsinkEnabled = enable;
			}

			/// <summary>
			/// Turning regulation mode off also switches the heatsink heater off. Turning it on
			/// lets the Peltier state machine in iterateSoftwareState drive that heater.
			/// </summary>
			public override void SetCoolerRegModeEnable(bool enable) {
				owner.peltierRegulationMode = enable;
				if (!enable) {
					owner.isHeaterHeatsinkEnabled = false;
				}
			}

			/// <summary>
			/// Milliseconds are converted to seconds. The sample count later becomes a measuring
			/// time of numSamples/50 seconds.
			/// </summary>
			public override void SetCoolerRegTiming(int durationHeating, int durationWait, int numSamples) {
				owner.peltierHeaterDuration = durationHeating/1000.0;
				owner.peltierWaitDuration = durationWait/1000.0;
				owner.peltierNumSamples = numSamples;
			}

			public override void SetCoolerDAZero(float daZero) {
				owner.peltierDAZero = daZero;
			}

			public override void SetCoolerNearZeroDisable(bool useNearZeroDisable) {
				/* not handled */
			}

			/// <summary>
			/// Stored here and applied, scaled by 8.5, only when the Peltier cycle leaves its
			/// Measuring state.
			/// </summary>
			public override void SetCoolerRegDA(float daPeltier) {
				owner.peltierDAOutput = daPeltier;
			}

			public override void Clear7568DA() {
				/* not handled */
			}

			public override void Set7849DA(int heater, double value) {
				/* not handled */
			}

			public override void ResetAD(bool fullReset) {
				/* not handled */
			}

			public override int GetADRegister(int board, int ic, int reg) {
				return 0;
			}

			public override void SetADRegister(int board, int ic, int reg, int val) {
				/* not handled */
			}

			/// <summary>
			/// Only ever sets the short-circuit flags; SetDifferentialMeasurement is what clears
			/// them. A top nibble of 9 marks an external short and a low nibble of D marks an
			/// internal short.
			/// </summary>
			public override void SetBitMux(int value) {
				if ((value & 0xF000) == 0x9000) {
					owner.isExternallyShortCircuited = true;
				}
				if ((value & 0x000F) == 0x000D) {
					owner.isInternallyShortCircuited = true;
				}
			}
		}
		private int ourAddress;
		private int idDevice;
		/// <summary>
		/// This source may be null, in which case getBathTemperature falls back to
		/// DEFAULT_TEMPERATURE.
		/// </summary>
		private SimulatedTemperatureSource temperatureSource;
		private IMockHeatProducer simulatedHeatProducer = null;
		/// <summary>
		/// Stays null until the RPC constructor runs. Every reporting path checks it first, except
		/// the calibration end and the Peltier Measuring transition.
		/// </summary>
		private RPC rpc = null;

		/// <summary>
		/// Field initialisers have already run when this body starts, so hwDTBathToDTDt starts at
		/// its default before it is varied.
		/// </summary>
		public MockCalorimeter (TokenBus bus, int ourAddress, int idDevice,
				SimulatedTemperatureSource temperatureSource) 
				: base (bus, ourAddress, typeof (RPC), createRPCInfo ())
		{
			this.ourAddress = ourAddress;
			this.idDevice = idDevice;
			this.temperatureSource = temperatureSource;
			base.IdleInterval = TimeSpan.FromMilliseconds(20);
			// This local generator is seeded with the device id, so each device gets a repeatable
			// but different bath coupling. The noise generator field is separate and uses a fixed
			// seed.
			Random rnd = new Random (idDevice);
			hwDTBathToDTDt = Wiggle(hwDTBathToDTDt,LUMPLET_INTERVAL, rnd);
			// The PID output span is the power at full current reference: 0.03125 A squared times
			// 50 Ω is about 0.0488 W, so the span is ±0.0488 W.
			double voltageReference = this.hwCurrentReference;
			double currentReference = voltageReference*this.hwHeaterResistance;
			double maxValue = currentReference * voltageReference;
			pidRegulator.setOutputSpan(-maxValue, maxValue);
			int numHeaters = 3;
			heaterDatas = new HeaterData[numHeaters];
			heaterSettings = new HeaterSetting[numHeaters];
			for (int i=0;i<numHeaters;i++) {
				// The RPC-side heater constants start equal to the hardware ones, so expected
				// power and delivered power agree until SetHeaterDAConstants changes them.
				heaterDatas[i] = new HeaterData(50, 31.25/1000);
				heaterSettings[i] = new HeaterSetting();
			}
			// For example, address 3 and id 7 give "adr:3,devId:7,sn:7,snCal:7".
			infoStr = "adr:"+ourAddress+",devId:"+idDevice+",sn:"+idDevice+",snCal:"+idDevice;
		}


		public IMockHeatProducer SimulatedHeatProducer
		{
			get { return simulatedHeatProducer; }
			set { simulatedHeatProducer = value; }
		}

		/// <summary>
		/// Returns val scaled by a random factor within 1 ± amplitude. With amplitude 0.1, the
		/// default 0.000216 lands between 0.0001944 and 0.0002376.
		/// </summary>
		private static double Wiggle (double val, double amplitude, Random rnd)
		{
			return val + val * amplitude * (rnd.NextDouble () * 2 - 1);
		}

		/// <summary>
		/// The device is registered with the emulator before start() is called.
		/// </summary>
		public static MockCalorimeter createCalorimeter (BusEmulator busEmulator, int address, int idDevice, 
						SimulatedTemperatureSource temperatureSource)
		{
			TokenBus bus = busEmulator.createClient (address);
			MockCalorimeter calo = new MockCalorimeter (bus, address, idDevice, temperatureSource);
			busEmulator.AddRemoteDevice (calo);
			calo.start ();
			return calo;
		}

		/// <summary>
		/// Setting all five thermal nodes to one temperature removes every gradient, so the model
		/// starts with no heat flow and a differential signal of zero before noise.
		/// </summary>
		private void setTemperature(double temp) {
			temperatureHeatsink = temp;
			temperatureAmpouleA = temp;
			temperatureAmpouleB = temp;
			temperatureHeatsinkLowChunk = temp;
			temperatureHeatsinkInterface = temp;
		}

		private static ExtensiveRPCInfo createRPCInfo ()
		{
			ExtensiveRPCInfo info = new ExtensiveRPCInfo ();
			info.idProduct = 9239;
			info.idRPCServer = 0;
			// Packs the version into bytes as 1.0.35, which is 65571.
			info.version =  (1 << 16) + (0 << 8) + (35 << 0);
			info.location =  1;
			info.slot = 0;
			info.rpcProtocolVersion = (1 << 0) + (1 << 16);
			return info;
		}
		
		//Will produce a value centered around 'mid' with roughly triangular distribution,
		//and a sample stddev of stdDev
		private double sampleGaussianish(double mid, double stdDev, int sampleCount) {
			// The result is the sum of sampleCount uniform draws in [-1, 1], scaled. The sum is
			// bounded, so the output stays within mid ± 1.5·stdDev·√sampleCount; for 10 samples
			// that is about ±4.74·stdDev.
			double sum = 0;
			for ( int i = 0; i < sampleCount; i++ ) {
				sum += rnd.NextDouble()*2-1;
			}
			return mid + sum * 1.5*stdDev/Math.Sqrt(sampleCount);
		}

		/// <summary>
		/// Models the hardware AD converter. The input is divided by hwUToP, multiplied by the
		/// selected gain over hwAdSpan, shifted by the gain-specific offset, clamped to [0, 1] and
		/// truncated to 24 bits. For example, an input of 0 at high gain gives 0.502 before
		/// truncation.
		/// </summary>
		private double toAD(double p) {
			double relP = p/hwUToP;
			double gain = isHiGain ? hwHiGain : hwLoGain;
			double adOffset = isHiGain ? hwAdHiGainOffset : hwAdLoGainOffset;
			double relAD = adOffset + relP*gain/hwAdSpan;
			relAD = DoubleUtilities.clamp(relAD, 0,1);
			long intAD = (long)(relAD*0x1000000);
			return intAD/((double)0x1000000);
		}

		/// <summary>
		/// Inverts the AD value using the client-set software coefficients. With the defaults, the
		/// 0.502 produced for a zero input becomes (0.502 − 0.5)·5/10000·1.9, which is about 1.9e-6
		/// W.
		/// </summary>
		private double adToP(double ad) { 
			double totOffset = swFixAdOffset+swAdditionalAdOffset;
			double dAD = ad-totOffset;
			double dPrimitiveNoPoffset = dAD*5.0/swGain;
			double dUncorrectedNoPoffset = dPrimitiveNoPoffset*swUToP;
			double dCorrected = dUncorrectedNoPoffset*swPGain + swPOffset;
			return dCorrected;
		}

		private double getBathTemperature(SimTime simTime) {
			if (temperatureSource == null) {
				return DEFAULT_TEMPERATURE;
			}
			return temperatureSource.GetTemperature(simTime);
		}

		/// <summary>
		/// Sends exactly ten lumplets at a time, stamped with the current step time, and moves any
		/// surplus to the front. RPC failures are ignored, and the sent lumplets are removed either
		/// way.
		/// </summary>
		private void reportLumplets() {
			if ( nLumplets >= 10 && rpc != null ) {
				try {
				rpc.CalibrationLump(timeLastIter,(float)lumplets[0].input, (float)lumplets[0].output,
					(float)lumplets[1].input, (float)lumplets[1].output,
					(float)lumplets[2].input, (float)lumplets[2].output,
					(float)lumplets[3].input, (float)lumplets[3].output,
					(float)lumplets[4].input, (float)lumplets[4].output,
					(float)lumplets[5].input, (float)lumplets[5].output,
					(float)lumplets[6].input, (float)lumplets[6].output,
					(float)lumplets[7].input, (float)lumplets[7].output,
					(float)lumplets[8].input, (float)lumplets[8].output,
					(float)lumplets[9].input, (float)lumplets[9].output);
				}
				catch (RPCException) {
				}
				nLumplets -= 10;
				for ( int i = 0; i < nLumplets; i++ ) {
					lumplets[i] = lumplets[i+10];
				}
			}
		}

		/// <summary>
		/// When the buffer is full the oldest lumplet is dropped. This happens while rpc is null,
		/// because reportLumplets then never drains the buffer.
		/// </summary>
		private void addLumplet(double heaterOutput, double p) {
			if (nLumplets >= lumplets.Length) {
				nLumplets--;
				for ( int i = 0; i < nLumplets; i++ ) {
					lumplets[i] = lumplets[i+1];
				}
			}
			Lumplet l = new Lumplet();
			l.output = heaterOutput;
			l.input = p;
			lumplets[nLumplets++] = l;
			reportLumplets();
		}
		/// <summary>
		/// A pair of values: output holds the expected heater power difference A−B, and input holds
		/// the measured differential signal.
		/// </summary>
		private struct Lumplet {
			internal double output;
			internal double input;
		}

		//if shorted
		private bool IsShortCircuited { get {
				// Combines the flags set through SetBitMux with the same two nibble patterns
				// checked on the stored mux code. The default code 0x638B matches neither pattern.
				bool shorted = isExternallyShortCircuited || isInternallyShortCircuited;
				if ((differentialBitMuxCode & 0xF000) == 0x9000) {
					shorted = true;
				}
				if ((differentialBitMuxCode & 0x000F) == 0x000D) {
					shorted = true;
				}
				return shorted;
			} }

		//returns the current differential signal in watts
		private double GetCurrentDifferentialSignal() {
			// Multiplying by hwUToP here cancels the division in toAD, so the AD value tracks outP
			// plus noise/hwUToP. This noise uses a 15 nW spread, whereas the raw report in idle
			// uses 5 nW. A short replaces the whole signal with noise around 6 nW.
			double ampouleAOutP = (temperatureAmpouleA-temperatureHeatsink)/hwUAToDT;
			double ampouleBOutP = (temperatureAmpouleB-temperatureHeatsink)/hwUBToDT;
			double outP = ampouleAOutP-ampouleBOutP;
			double correspondingU = outP * hwUToP;
			double noise = sampleGaussianish(12*1e-9,15*1e-9,10);
			double outU = correspondingU + noise;
			if ( IsShortCircuited ) {
				outU = sampleGaussianish(6*1e-9, 1*1e-9, 10);
			}
			double ad = toAD(outU);
			double thisAdP = adToP(ad);
			return thisAdP;
		}

		//accepts power in watts and produces a number suitable for writing directly to a DA
		//channel (a number between 0 and DA16MaxValue)
		private double CalculateHeaterDA(int indexHeater, double power) {
			// Inverts the heater chain: power becomes current √(P/R), the 12-bit offset and gain
			// are removed, and the result is scaled to 16 bits. With the default settings, 0.0125
			// W at 50 Ω gives 0.01581 A, then 0.50596 of full scale, and rounds to 33158. Negative
			// power or a negative result gives 0.
			if ( power < 0 ) return 0;
			HeaterData heater = heaterDatas[indexHeater];
			double current = Math.Sqrt(power/heater.m_resistance);
			HeaterSetting setting = heaterSettings[indexHeater];
			double gain = setting.m_daGain/(double)(DA12MaxValue);
			double offset = setting.m_daOffset/(double)(DA12MaxValue);
			double U_offset = offset*heater.m_currentReference;
			double U = (current - U_offset)/gain;
			if ( U < 0 ) return 0;
			double DA = U/heater.m_currentReference;
			double ret = DoubleUtilities.clamp(DA*DA16MaxValue, 0, DA16MaxValue);
			if (!setting.m_useBrezenham) {
				ret = Math.Round(ret);
			}
			return ret;
		}

		//accepts a heater DA number (a number between 0 and DA16MaxValue) and produces the power (in watts)
		private double CalculateHeaterPower(int indexHeater, double intDa, double heaterResistance, double currentReference) {
			// This is the forward of CalculateHeaterDA. U always uses hwCurrentReference, while
			// the currentReference argument only scales the offset term. With default settings,
			// 33158 maps back to about 0.0125 W.
			intDa = DoubleUtilities.clamp(intDa, 0, MockCalorimeter.DA16MaxValue);
			HeaterSetting setting = heaterSettings[indexHeater];
			double scaledDA = intDa/DA16MaxValue;
			double gain = setting.m_daGain/(double)(DA12MaxValue);
			double offset = setting.m_daOffset/(double)(DA12MaxValue);
			double U_offset = offset*currentReference;
			double U = this.hwCurrentReference*scaledDA;
			double current = U*gain + U_offset;
			double power = current*current*heaterResistance;
			return power;
		}

		//takes the intDa to the heater and returns the power which would be generated (with the hardware
		//characteristics assumed by the hardware), regardless of the
		//characteristics of the heater being commanded
		private double CalculateHeaterHWPower(int indexHeater, double intDa) {
			return CalculateHeaterPower(indexHeater, intDa, hwHeaterResistance, hwCurrentReference);
		}

		//takes the intDa to the heater and returns the power which would be generated (with the hardware
		//characteristics assumed by the simulated RPC server), regardless of the
		//characteristics of the heater being commanded
		private double CalculateHeaterExpectedPower(int indexHeater, double intDa) {
			HeaterData heater = heaterDatas[indexHeater];
			return CalculateHeaterPower(indexHeater, intDa, heater.m_resistance, heater.m_currentReference);
		}

		/// <summary>
		/// Physical constants of the simulated hardware. They are fixed apart from hwDTBathToDTDt,
		/// which the constructor varies.
		/// </summary>
		double hwUToP = 1.01;

		double hwHiGain = 10000;
		double hwLoGain = 121;
		double hwAdSpan = 5.0;
		double hwAdHiGainOffset = 0.502;
		double hwAdLoGainOffset = 0.5002;
		double hwCurrentReference = 31.25/1000;
		double hwHeaterResistance = 50;

		/// <summary>
		/// Thermal coupling constants. The UxToDT values convert an ampoule temperature difference
		/// into an equivalent power, and hwTauA/hwTauB are the relaxation times of each ampoule
		/// toward the heatsink.
		/// </summary>
		double hwDTBathToDTDt = 0.000216;
		double hwUAToDT = 19.2;
		double hwUBToDT = 19.1;
		double hwUAToDTDt = 3.7/1000;
		double hwUBToDTDt = 3.4/1000;
		double hwTauA = 120;
		double hwTauB = 127;

		/// <summary>
		/// Peltier response. Cooling grows with the drive until it reaches hwUPeltierPlateau and
		/// then shrinks; see the dUP calculation in iterateHardwareState.
		/// </summary>
		double hwUPeltierToDTDt = -0.7/1000;
		double hwUPeltierPlateau = 7;
		double hwPeltierSeebeck = 0.05;

		/* These are not equivalent to their PC counterparts, they are hardware values */
		private bool isHiGain = true;
		/// <summary>
		/// NaN means no override for that heater. Any other value is used directly as the delivered
		/// power in watts.
		/// </summary>
		private double[] heaterOverrides = {Double.NaN, Double.NaN, Double.NaN};

		/// <summary>
		/// These filters smooth the commanded heater power before it reaches the ampoules, which
		/// adds a lag between command and heating.
		/// </summary>
		private RCFilter filterHeaterA = new RCFilter(2);
		private RCFilter filterHeaterB = new RCFilter(2);

		private int differentialBitMuxCode = 0x638B;

		/// <summary>
		/// Software-side conversion coefficients set through the RPC interface. Their defaults
		/// differ from the hardware values, so reports stay offset until the client sends matching
		/// coefficients.
		/// </summary>
		double swUToP = 1.9;
		double swFixAdOffset = 0.5;
		double swGain = 10000;
		double swPGain = 1;
		/// <summary>
		/// The default of -1 has all bits set. That gives a heater report every 5.5 s and leaves
		/// PeltierAD enabled.
		/// </summary>
		int swMeasurementMask = -1;
		private double swAdditionalAdOffset;
		private double swPOffset;

		private HeaterId regulationHeater = HeaterId.ampouleB;
		private HeaterId calibrationHeater;
		private HeaterId counterHeater;
		private double counterPower;
		private bool isMeasuringDifferentially = true;
		private Calibration pendingCalibration;
		private bool isCalibrating = false;

		/// <summary>
		/// Holds up to 20 lumplets; reportLumplets normally drains it in groups of ten.
		/// </summary>
		private Lumplet[] lumplets = new Lumplet[20];

		private PidRegulator pidRegulator = new PidRegulator();

		/// <summary>
		/// Collects the regulation output difference A−B on every step. idle() reports its Average
		/// and subtracts it from the measured signal.
		/// </summary>
		private AvgFilter fedBackFilter = new AvgFilter();

		private bool reportEnabled_TwinHeaterOutput = false;
		private bool isCalibrationLumpEnabled = false;
		private double currentCalibrationPower;
		private double currentCalibrationActualDuration = 0;
		private double currentCalibrationRemainingTime = 0;
		private int nLumplets;

		/// <summary>
		/// Starts at 0, so the first enabled step produces two lumplets; after that, one lumplet is
		/// produced per 0.1 s step.
		/// </summary>
		private double timeTillLumplet = 0;

		private HeaterData[] heaterDatas;
		private HeaterSetting[] heaterSettings;
		
		private double wantedOutputHeaterA;
		private double wantedOutputHeaterB;
		private double daHeaterA;
		private double daHeaterB;
		/// <summary>
		/// These sums accumulate per idle call, not per simulation step, and are cleared at every
		/// raw report whether or not heater output reporting is on.
		/// </summary>
		private double sumHeaterA = 0;
		private double sumHeaterB = 0;
		private int sumHeaterUnit = 0;

		/// <summary>
		/// Default Peltier cycle: 3 s heating, 2 s waiting and 50/50 = 1 s measuring, for a 6 s
		/// period.
		/// </summary>
		private double peltierHeaterDuration = 3.0;
		private double peltierWaitDuration = 2.0;
		private int peltierNumSamples = 50;

		private bool peltierRegulationMode = false;
		private double peltierDAZero;
		
		private enum PeltierRegulationState : int {
			Heating,
			Waiting,
			Measuring
		}

		/// <summary>
		/// A fixed seed, so every device instance produces the same noise sequence.
		/// </summary>
		private Random rnd = new Random(5435);

		private double peltierDAOutput;
	
		/// <summary>
		/// The default enum value is Heating. Because timeTillEndPeltierState starts at 0, the
		/// first step in regulation mode moves straight to Waiting.
		/// </summary>
		private PeltierRegulationState peltierRegulationState = new PeltierRegulationState();

		private double timeTillEndPeltierState;
		private double temperatureHeatsink;
		private double temperatureAmpouleA;
		private double temperatureAmpouleB;
		private double outputHeaterHeatsink;
		private bool isHeaterHeatsinkEnabled;
		private double temperatureHeatsinkLowChunk;
		private double temperatureHeatsinkInterface;
		/// <summary>
		/// Start time of the most recent simulation step. It also timestamps every report.
		/// </summary>
		private double timeLastIter;
		private bool hasTimeLastIter=false;
		private double timeLastRawReport;
		private double timeLastHeaterADReport;

		private bool isExternallyShortCircuited = false;
		private bool isInternallyShortCircuited = false;

		private StringBuilder additionalDataBuildBuffer = new StringBuilder();
		private int additionalDataBuildBoard;
		/// <summary>
		/// -1 marks that no upload is in progress, so EndAdditionalData cannot match any real
		/// length.
		/// </summary>
		private int additionalDataBuildLength = -1;
		private string infoStr;
		private string additionalData = "";

		private void ReportUPeltier() {
		}

		private void iterateSoftwareState(double dt) {


			// The countdown runs before the heater powers are chosen. For example, Calibrate(0.01,
			// 0.25) applies 0.01 W during the second and third steps after the request, and on the
			// fourth step reports an actual duration of 0.3 s and stops.
			if (isCalibrating) {
				currentCalibrationActualDuration += dt;
				currentCalibrationRemainingTime -= dt;
				if (currentCalibrationRemainingTime <= 0) {
					rpc.CalibrationData(AbsTime.GetDoubleAbsoluteTime(), currentCalibrationActualDuration);
					isCalibrating = false;
				}
			}
			if (isCalibrating) {
				wantedOutputHeaterA = calibrationHeater==HeaterId.ampouleA ? currentCalibrationPower : 0.0;
				wantedOutputHeaterB = calibrationHeater==HeaterId.ampouleB ? currentCalibrationPower : 0.0;
			} else {
				wantedOutputHeaterA = wantedOutputHeaterB = 0;
			}
			// Takes the pending request after this step's powers are set, so the new pulse starts
			// on the next step.
			if (pendingCalibration != null) {
				currentCalibrationPower = pendingCalibration.power;
				currentCalibrationRemainingTime = pendingCalibration.duration;
				currentCalibrationActualDuration = 0;
				isCalibrating =true;
				pendingCalibration = null;
			}
			double heaterOutputDAA = 0;
			double heaterOutputDAB = 0;
			double ampouleOutput = GetCurrentDifferentialSignal();
			double ampouleRegOut = pidRegulator.input( ampouleOutput, dt );
			double ampouleRegulationOut = ampouleRegOut;

			/* The counter heater is not subject to regulation adjustments */
			if ( counterHeater == HeaterId.ampouleA || regulationHeater == HeaterId.ampouleA ) {
				heaterOutputDAA += counterPower;
			}
			if ( counterHeater == HeaterId.ampouleB || regulationHeater == HeaterId.ampouleB ) {
				heaterOutputDAB += counterPower;
			}
			if ( regulationHeater == HeaterId.ampouleA) {
				heaterOutputDAA += ampouleRegulationOut;
				if ( heaterOutputDAA < 0 && counterHeater == HeaterId.ampouleB ) {
					heaterOutputDAB -= heaterOutputDAA;
					heaterOutputDAA = 0;
				}
			}
			if ( regulationHeater == HeaterId.ampouleB) {
				heaterOutputDAB += ampouleRegulationOut;
				if ( heaterOutputDAB < 0 && counterHeater == HeaterId.ampouleA ) {
					heaterOutputDAA -= heaterOutputDAB;
					heaterOutputDAB = 0;
				}
			}

			//Set output voltages to heaters according to regulation
			//calculateHeaterDACode responsible for bringing output within appropriate range
			daHeaterA = CalculateHeaterDA(0,wantedOutputHeaterA+heaterOutputDAA);
			daHeaterB = CalculateHeaterDA(1,wantedOutputHeaterB+heaterOutputDAB);
			fedBackFilter.Input(heaterOutputDAA-heaterOutputDAB);
			/* Generate lumplets */
			if ( isCalibrationLumpEnabled ) {
				// The loop catches up if dt ever exceeds the spacing. Each lumplet pairs the
				// expected power difference, computed from RPC-side constants, with the measured
				// signal.
				timeTillLumplet -= dt;
				while ( timeTillLumplet <= 0 ) {

					double thisAdP = GetCurrentDifferentialSignal();
					double outputA = CalculateHeaterExpectedPower(0, daHeaterA);
					double outputB = CalculateHeaterExpectedPower(1, daHeaterB);
					double hOutP = outputA - outputB;

					addLumplet(hOutP, thisAdP);
					timeTillLumplet += LUMPLET_INTERVAL;
				}
			}
			// Cycles Heating → Waiting → Measuring. Each timer is restarted rather than carried
			// over, so a state can run up to one step past its duration.
			if ( peltierRegulationMode ) {
				timeTillEndPeltierState -= dt;
				if (timeTillEndPeltierState <= 0) {
					switch (peltierRegulationState) {
					case PeltierRegulationState.Heating: {
						outputHeaterHeatsink =0;
						isHeaterHeatsinkEnabled = false;
						peltierRegulationState = PeltierRegulationState.Waiting;
						timeTillEndPeltierState = peltierWaitDuration;
					} break;
					case PeltierRegulationState.Waiting: {
						peltierRegulationState = PeltierRegulationState.Measuring;
						timeTillEndPeltierState = peltierNumSamples/50.0;
					} break;
					case PeltierRegulationState.Measuring: {
						double tCouple = getBathTemperature(new SimTime(timeLastIter));
						// A heatsink interface 0.2 warmer than the bath gives -0.2·0.05 = -0.01.
						float adPeltier = (float)(-(temperatureHeatsinkInterface-tCouple)*hwPeltierSeebeck);
						rpc.PeltierAD(timeLastIter, adPeltier);
						isHeaterHeatsinkEnabled = true;
					
						double dValue = peltierDAOutput * 8.5;
						outputHeaterHeatsink = dValue;
						peltierRegulationState = PeltierRegulationState.Heating;
						timeTillEndPeltierState = peltierHeaterDuration;
					} break;
					}
				}
			}
		}

		/// <summary>
		/// An override wins. Otherwise heater index 0 uses daHeaterA, index 1 uses daHeaterB, and
		/// any other index uses code 0, which leaves only the offset term's power.
		/// </summary>
		private double GetHeaterHWPower(int indexHeater) {
			double overrideValue = heaterOverrides[indexHeater];
			if ( !Double.IsNaN(overrideValue) ) return overrideValue;
			double intDa = 0;
			if ( indexHeater == 0 ) intDa = daHeaterA;
			else if ( indexHeater == 1 ) intDa = daHeaterB;
			return CalculateHeaterHWPower (indexHeater, intDa);
		}
		
		bool m_hasInitializedTemperature = false;

		private void iterateHardwareState(SimTime simTime, double dt) {
			// The temperatures are set from the bath on the first step only, because that is the
			// first time a simulated time is available to read it.
			if (!m_hasInitializedTemperature)
			{
				var initialBathT = getBathTemperature(simTime);
				this.setTemperature(initialBathT);
				m_hasInitializedTemperature = true;
			}
			double bathT = getBathTemperature(simTime);
			double ampouleAOutP = (temperatureAmpouleA-temperatureHeatsink)/hwUAToDT;
			double ampouleBOutP = (temperatureAmpouleB-temperatureHeatsink)/hwUBToDT;

			// The heatsink rate is computed from the temperatures before this step, before any
			// node is updated, as an explicit Euler step.
			double heatsinkT = (bathT-temperatureHeatsink)*hwDTBathToDTDt + ampouleAOutP*hwUAToDTDt + ampouleBOutP*hwUBToDTDt;

			temperatureAmpouleA += (temperatureHeatsink-temperatureAmpouleA)*dt/hwTauA;
			temperatureAmpouleB += (temperatureHeatsink-temperatureAmpouleB)*dt/hwTauB;
			temperatureHeatsink += heatsinkT*dt;

			double intPowerA = GetHeaterHWPower(0);
			double intPowerB = GetHeaterHWPower(1);

			double daPowerA = filterHeaterA.filter(intPowerA, dt);
			double daPowerB = filterHeaterB.filter(intPowerB, dt);

			double daCooler = isHeaterHeatsinkEnabled ? outputHeaterHeatsink : 0;
			// The drive effect is k·d − k·d²/(2·plateau) with k negative. At d = 7 it is -0.00245,
			// the strongest cooling; at 8.5 it is -0.00234; at -7 it heats at +0.00735.
			double dUP = daCooler*hwUPeltierToDTDt - daCooler*daCooler*hwUPeltierToDTDt/(2*hwUPeltierPlateau);
			double powerA = daPowerA*dt;
			// The property is read once so that a concurrent change cannot swap the producer
			// between the null check and the call.
			IMockHeatProducer heatProducerSimulator = simulatedHeatProducer;
			if ( heatProducerSimulator != null ) {
				powerA += heatProducerSimulator.GetProducedHeat(dt);
			}
			// The produced heat is added to power·dt as energy for the step. For example, 0.01 W
			// over 0.1 s is 0.001 J, which raises ampoule A by 0.001·19.2/(1.01·120), about
			// 0.000158.
			temperatureAmpouleA += powerA*hwUAToDT/(hwUToP*hwTauA);
			temperatureAmpouleB += daPowerB*hwUBToDT*dt/(hwUToP*hwTauB);

			// Peltier heat enters the small interface node, scaled up by both mass ratios. It then
			// diffuses to the low chunk and on to the heatsink, each move divided by the receiving
			// node's relative mass.
			temperatureHeatsinkInterface += dUP*dt*hwMassLowChunkOverInterface*hwMassHeatsinkOverLowChunk;
			double pushFromInterface = temperatureHeatsinkInterface - temperatureHeatsinkLowChunk;
			temperatureHeatsinkInterface -= pushFromInterface*dt/(hwInterfaceTau);
			temperatureHeatsinkLowChunk += pushFromInterface*dt/(hwInterfaceTau*hwMassLowChunkOverInterface);

			double pushToLow = temperatureHeatsinkLowChunk - temperatureHeatsink;
			temperatureHeatsinkLowChunk -= pushToLow*dt/(hwLowChunkTau);
			temperatureHeatsink += pushToLow*dt/(hwLowChunkTau*hwMassHeatsinkOverLowChunk);

		}
		/// <summary>
		/// Reused on every regulation report.
		/// </summary>
		private GaltaVan.LabAssistant.Util.PidParameters m_tmpPidPars = new GaltaVan.LabAssistant.Util.PidParameters();
		
		
		protected override void idle()
		{
			try {
				SimTime simTime = MockRemoteDevice.GetSimulatedTime();
				
				
				// The first call only records the time and does not step.
				double timeSinceLastUpdate = hasTimeLastIter ? simTime.Value - timeLastIter : 0;
				double timeBetweenIterations = LUMPLET_INTERVAL;
				
				// Runs whole 0.1 s steps and carries any remainder. For example, going from 10.0
				// to 10.35 steps at 10.0, 10.1 and 10.2, then leaves timeLastIter at 10.3 with
				// 0.05 pending.
				while (timeSinceLastUpdate >= timeBetweenIterations)
				{
					lock (this)
					{
						timeLastIter = simTime.Value - timeSinceLastUpdate;
						SimTime iterSimTime = new SimTime(timeLastIter);
						this.iterateHardwareState(iterSimTime, timeBetweenIterations);
						this.iterateSoftwareState(timeBetweenIterations);                  				  	
						timeSinceLastUpdate -= timeBetweenIterations;
					}
				}
				
				timeLastIter = simTime.Value - timeSinceLastUpdate;
				hasTimeLastIter = true;
				
				if (rpc != null)
				{
					lock (this)
					{
						if ( reportEnabled_TwinHeaterOutput ) {
							sumHeaterA += daHeaterA/65535.0;
							sumHeaterB += daHeaterB/65535.0;
							sumHeaterUnit++;
						}
						
						// Raw, regulation and PID reports go out every 1 s in differential mode
						// and every 5 s otherwise.
						if (timeLastIter - timeLastRawReport > (isMeasuringDifferentially?1:5))
						{
							
							bool shorted = IsShortCircuited;
							double ampouleAOutP = (temperatureAmpouleA-temperatureHeatsink)/hwUAToDT;
							double ampouleBOutP = (temperatureAmpouleB-temperatureHeatsink)/hwUBToDT;
							double outP = ampouleAOutP-ampouleBOutP;
							double correspondingU = outP * hwUToP;
							double noise = sampleGaussianish(12*1e-9,5*1e-9,10);
							double outU = correspondingU + noise;
							if ( shorted ) {
								outU = sampleGaussianish(6*1e-9, 1*1e-9, 10);
							}
							double ad = toAD(outU);
							double thisAdP = adToP(ad);
							
							rpc.TwinRaw(timeLastIter, ad, thisAdP, 0);
							timeLastRawReport = timeLastIter;
							if (!isMeasuringDifferentially) {
								double noiseA = sampleGaussianish(12*1e-9,50*1e-9,10);
								double noiseB = sampleGaussianish(12*1e-9,50*1e-9,10);
								double outepA = toAD(ampouleAOutP*hwUToP+noiseA);
								double outepB = toAD(ampouleBOutP*hwUToP+noiseB);
								double pA = adToP(outepA);
								double pB = adToP(outepB);
								rpc.TwinSeparateRaw(timeLastIter, pA, pB);
							}
							// The regulation report shows the measured signal minus the averaged
							// A−B regulation output.
							double filteredFedBack = fedBackFilter.Average;
							double regAmpouleP = thisAdP-filteredFedBack; 
							rpc.Regulation(timeLastIter, 0, filteredFedBack, 0, regAmpouleP);
							rpc.RegulationQuality(timeLastIter, 1, 1, 1);
							
							pidRegulator.GetPIDParameters(m_tmpPidPars);
							
							double cP = pidRegulator.CalculateProportionalContribution();
							double cI = pidRegulator.CalculateIntegralContribution();
							double cTarget = pidRegulator.getTarget();
							rpc.RegulationPIDState(timeLastIter, m_tmpPidPars.p, m_tmpPidPars.i, m_tmpPidPars.d,
							                        cP, cI, cTarget);
							if ( reportEnabled_TwinHeaterOutput ) {
								double a = sumHeaterA/sumHeaterUnit;
								double b = sumHeaterB/sumHeaterUnit;
								rpc.TwinHeaterOutput(timeLastIter, (float)a, (float)b, 0);
							}
							sumHeaterA = sumHeaterB = 0;
							sumHeaterUnit = 0;
						}
						// The heater report interval is 0.5 s per set bit among the low 11 mask
						// bits, with a minimum of 1 s. For example, mask 0x7 gives 1.5 s. These
						// reports are skipped in Peltier regulation mode, where the state machine
						// sends PeltierAD instead.
						double heaterAInterval = countBits(swMeasurementMask & 0x7ff)*0.5;
						if (heaterAInterval < 1) heaterAInterval = 1;
						if (timeLastIter-timeLastHeaterADReport > heaterAInterval && !peltierRegulationMode ) {
							double resistance = hwHeaterResistance;
							double noise = 0.00001;
							double intPowerA = GetHeaterHWPower(0);
							// The first value is √(P·R) and the second, further down, is √(P/R).
							// For 0.0125 W at 50 Ω these are about 0.79 and 0.0158; the noise on
							// the second is divided by R.
							float iA = (float)(Math.Sqrt(intPowerA*resistance) + sampleGaussianish(0, noise, 10));
							double intPowerB = GetHeaterHWPower(1);
							float iB = (float)(Math.Sqrt(intPowerB*resistance) + sampleGaussianish(0, noise, 10));
							
							float vA = (float)(sampleGaussianish(0, noise, 10));
							float vB = (float)(sampleGaussianish(0, noise, 10));
							float vS = (float)(sampleGaussianish(0, noise, 10));
							float pC = (float)(2.5 + sampleGaussianish(0, noise, 10));

							noise = noise/resistance;
							float iApower = (float)(Math.Sqrt(intPowerA/resistance) + sampleGaussianish(0, noise, 10));
							float iBpower = (float)(Math.Sqrt(intPowerB/resistance) + sampleGaussianish(0, noise, 10));
							float iSpower = (float)(sampleGaussianish(0, noise, 10));
							rpc.HeaterMeasurement(timeLastIter, iA, vA, iB, vB, vS, iApower, iBpower, iSpower, pC);
							
							double tCouple = getBathTemperature(new SimTime(timeLastIter));
							
							float adPeltier = (float)(-(temperatureHeatsinkInterface-tCouple)*hwPeltierSeebeck);
							// When bit 1024 is clear, PeltierAD is still sent, but as NaN.
							if ( (swMeasurementMask & 1024) == 0 ) {
								adPeltier = Single.NaN;
							}

							rpc.PeltierAD(timeLastIter, adPeltier);
						
							/* Pressure a BSV, 0.2V ~= no pressure */
                            double pressurePV = 0.2 + sampleGaussianish(0, 0.01, 10);
							rpc.PressureSensorAD(timeLastIter, (float)pressurePV);
							
							/* Another pressure BSV */
                            double pressureBSV = 0.2 + sampleGaussianish(0, 0.01, 10);
							rpc.AmpoulePressureSensorAD(timeLastIter, (float)pressureBSV);
							
							timeLastHeaterADReport = timeLastIter;
						}
					}
				}
			} catch (Exception ) {
				/* If swallow, runner ends without reporting the error to the external world */
			}
		}

		/// <summary>
		/// The cast to uint makes the shift logical, so negative masks such as -1 terminate and
		/// count all 32 bits.
		/// </summary>
		private int countBits(int _bitVal) {
			uint bitVal = (uint)_bitVal;
			int count = 0;
			while (bitVal != 0) {
				if ((bitVal&1) != 0) count++;
				bitVal >>= 1;
			}
			return count;
		}

		/// <summary>
		/// RPC-side heater constants, set through SetHeaterDAConstants.
		/// </summary>
		class HeaterData {
			internal double m_resistance;
			internal double m_currentReference;
			internal HeaterData(double resistance, double currentReference) {
				this.m_resistance = resistance;
				this.m_currentReference = currentReference;
			}
		}
		/// <summary>
		/// The DA gain and offset as 12-bit codes. The defaults, full gain and zero offset, give a
		/// linear DA-to-current map.
		/// </summary>
		class HeaterSetting {
			internal int m_daGain;
			internal int m_daOffset;
			internal bool m_useBrezenham = false;
			internal HeaterSetting () {
				this.m_daGain = DA12MaxValue;
				this.m_daOffset = 0;
			}
		}
		/// <summary>
		/// A queued calibration request holding power and duration.
		/// </summary>
		class Calibration {
			internal double power;
			internal double duration;
		}

	}
}
