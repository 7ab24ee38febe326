/*
 * Simulates a bath thermostat on a mock device bus. The nested RPC class receives control calls
 * and writes their settings into the thermostat's fields. Meanwhile, idle advances a thermal model
 * in fixed 20 ms steps and sends periodic measurement reports back through that RPC object. The
 * model chains tank water, reference body, backflow water and regulated water as first-order lags.
 * It turns the regulated-to-reference temperature difference into a thermopile voltage, quantizes
 * it like a 24-bit AD and feeds it to a PID regulator whose output drives the heater on the next
 * step. Offsets set over RPC reach idle through syncRoot, and GetTemperature extrapolates the tank
 * temperature between steps.
 */
#region Using Directives

using System;
using GaltaVan.Com;
using GaltaVan.Com.Rpc;
using GaltaVan.Com.Socket;
using GaltaVan.Diagnostics;
using GaltaVan.Util;
using GaltaVan.LabAssistant.Util;
using GaltaVan.LabAssistant.Util.Filter;
using GaltaVan.LabAssistant.Devices.Implementations;
using GaltaVan.LabAssistant.Devices.Implementations.Renbenex;
using GaltaVan.LabAssistant.Devices.Implementations.Renbenex.Tam3;
using GaltaVan.LabAssistant.Devices.Com.Rpc;
using GaltaVan.LabAssistant.Server.MockBus;
using GaltaVan.LabAssistant.Server.Server;
using PtData = GaltaVan.LabAssistant.Devices.Implementations.Renbenex.Tam4.Thermostat.PtData;
using GaltaVan.LabAssistant.Devices.Implementations.Renbenex.Tam4.Thermostat;

#endregion

namespace GaltaVan.LabAssistant.Devices.Implementations.Renbenex.Tam3.Thermostat
{
	public class MockThermostat : MockRemoteDevice, SimulatedTemperatureSource
	{

		#region Thermal constants and JK model

		/// <summary>
		/// Tank water relaxes toward regulated water with this 30 s time constant, used both in
		/// iterate and in the GetTemperature extrapolation.
		/// </summary>
		private const double TimeConstantTankWater = 30;

		#endregion

		#region RPC Implementation

		public class RPC : BathServerRPC
		{

			#region Initialization

			public RPC(MockRemoteDevice device, ReceiverSocket receiver)
				: base(receiver) {
                // The cast requires the hosting device to be a MockThermostat. Registering as
                // owner.rpc is what lets idle start sending reports, because idle skips them while
                // rpc is null.
                owner = (MockThermostat)device;
				owner.rpc = this;
			}

			#endregion

			#region Method overloads from BathServerRPC

			public override string readInfo(int board) {
				if (board != 0)
					return "";
				// The info string is built once on first read and then cached. A writeInfo for
				// board 0 replaces it, and other boards read as empty.
				if (infoStr == null) {
					infoStr = "adr:" + owner.OurAddress +
						   ",devId:" + owner.idDevice +
						   ",sn:" + owner.idDevice +
						   ",\u00FF\u00FF\u00FF\u00FF\u00FF\u00FF\u00FF\u00FF\u00FF\u00FF\u00FF\u00FF\u00FF\u00FF\u00FF\u00FF\u00FF\u00FF\u00FF\u00FF\u00FF\u00FF\u00FF\u00FF\u00FF\u00FF\u00FF\u00FF\u00FF\u00FF\u00FF\u00FF\u00FF\u00FF\u00FF\u00FF\u00FF\u00FF\u00FF\u00FF\u00FF\u00FF\u00FF\u00FF\u00FF\u00FF\u00FF\u00FF\u00FF\u00FF";
				}
				return infoStr;
			}

			public override void writeInfo(int board, string info) {
				if (board == 0)
					infoStr = info;
			}

			public override string readType(int board) {
			    // Only boards 0, 2 and 3 report a revision; any other board yields an empty
			    // string.
			    switch (board)
			    {
			        case 0: return "rev:310107_92";
                    case 2: return "rev:320102_9101_rev3";
                    case 3: return "rev:310107_9002_rev1";
                    default: return "";
			    }
			}

			public override void writeType(int board, string info) {
				// do nothing
			}

			public override string readInternalData() {
				return "";
			}

			public override void setReportEnable(string name, bool enable) {
			}

			public override void setLumpEntriesFloat(
				int startIndex,
				float data0, float data1, float data2, float data3, float data4, float data5, float data6, float data7, float data8, float data9) {
			}

			public override void setLumpEntriesInt32(int startIndex, int data0, int data1, int data2, int data3, int data4, int data5, int data6, int data7, int data8, int data9) {
			}

			public override void setLumpEntriesInt16(int startIndex, int data0, int data1, int data2, int data3, int data4, int data5, int data6, int data7, int data8, int data9) {
			}

			public override void setOutputInhibit(bool inhibit) {
				// Inhibit forces the heater output to zero on every iterate step. The cooler
				// output only becomes zero on the next setPeltierCooler call.
				owner.inhibitingOutput = inhibit;
			}

			public override void resetRestartCondition() {
			}

			public override void setRegulationPostConvolution(int fixdecShift, int convolutionLength, int nonReducedHistory, int reductionHalfCount) {
			}

			public override void setRegulationPostTarget(double postDetectorTargetOffset) {
				owner.pidRegulator.setTarget(postDetectorTargetOffset);
			}

			public override void slipRegulationPostTarget(double postDetectorTargetOffset) {
				owner.pidRegulator.slipTarget(postDetectorTargetOffset);
			}

			public override void setRegulationPostPID(float p, float i, float d, bool resetIntegral) {
				owner.pidRegulator.setPidPars(p, i, d);
			}

			public override void setPostRegulatorIntegralClamping(bool enable) {
				owner.pidRegulator.IntegralClampingEnabled = enable;
			}

			public override void setRegulationOffset(float daOffset) {
				lock (owner.syncRoot) {
					// Stored as pending under syncRoot. Idle applies it on its next pass and then
					// confirms it with onRegulationDAOffsetSet.
					owner.pendingRegulationDAOffset = daOffset;
					owner.timeRegulationDAOffsetCommand = MockRemoteDevice.GetSimulatedTime().Value;
				}
			}

			public override void setRegulationOverride(float daOutput) {
			}

			public override void disableRegulationOverride() {
			}

			public override void addRegulationPulse(float daOutput, float duration) {
			}

			public override void enableRtDynamicsCalibration(bool enable) {
			}

			public override void enableFineHeaterRegulation(bool enable) {
			}

			public override void setFineHeaterDA(float da) { // ignored
			}

			public override void setFineHeaterMaxDA(float maxDA) {
				owner.fineHeaterMaxDA = maxDA;
				// Changing either heater setting recomputes the fine heater cap that iterate
				// clamps the PID output to.
				owner.updateFineHeaterMaxDA();
			}

			public override void setAdditionalHeaterDA(float da) {
				owner.additionalHeaterDA = da;
				owner.updateFineHeaterMaxDA();
			}

			public override void setTimeSlotSharingEnabled(bool enabled) {
				// Takes effect only when the cap is next recomputed by one of the heater setting
				// calls.
				owner.shareTimeSlots = enabled;
			}

			public override void setPostDetectorRtGain(bool hi, double gain, double adOffset) {
                // These set how iterate and IdleReport convert the simulated AD reading back to
                // volts: (AD - swAdOffset) * 5 / swGain.
                owner.isHiGain = hi;
				owner.swGain = gain;
				owner.swAdOffset = adOffset;
			}

			public override void setOilflowPump(bool on) {
			}

			public override void setOverflowPWM(int output, int maxCount) {
			}

			public override void addOverflowSquirt(int milliseconds) {
			}

			public override void setPeltierCooler(float da, bool relayState) {
				// convert from signed value to 0...1 heating + cooling value
				double heatingDA = relayState ? da : -da;
				// assume that the cooling power is non-linearly decreased by the Peltier failure 
				// fraction:
				double fullPower = 110;
				double failureFraction = -1.15;
				// With fullPower 110 and failureFraction -1.15, linearPart = 110 / 3.3 ≈ 33.3 and
				// squarePart ≈ 76.7. Power is therefore 110 at heatingDA 1, 0 at 0 and about -43.3
				// at -1.
				double linearPart = fullPower / (1 - 2 * failureFraction);
				double squarePart = fullPower - linearPart;
				double power = heatingDA * squarePart + heatingDA * heatingDA * linearPart;
				if (owner.inhibitingOutput)
					power = 0;
				owner.coolerOutput = power;
			}

			public override void setPeltierCoolerFan(float da) {
			}

			public override void setPlatinumCurrent(int index) {
			}

			public override void SetPtSlaveAdMask(int mask) {
			}

			public override void enableInternalBoxNtcRegulator(bool enable) {
			}

			public override void setBoxNtcRegulatorPID(float p, float i, float d) {
			}

			public override void setPumpSpeedLow(bool lo) {
			}

			public override void setVacuumPumpActive(bool active) {
			}

			public override void setAdPtRange(double adPtMin, double adPtMax) {
			}

			public override void setNumPtRangeRestarts(int numRestarts) {

			}

			public override void setPostDetectorOffsetCompensation(double da) {

			}

			public override void disablePostDetectorOffsetCompensation() {

			}

			public override void setPostDetectorAltInputMultiplexer(int input) {

			}

			public override void dbgSetPostDetectorBitMux(int bitmux) {
                // Any of three bit patterns marks the input as shorted: bit 32 set, bits under
                // mask 6 equal to 4, or bits under mask 61440 equal to 36864. While shorted, both
                // iterate and idle use a thermopile voltage of 0.
                bool r0 = ((bitmux & 32) !=0);
                bool inpShortcircuit = ((bitmux & 6) == 4);
                bool detrShortcircuit = ((bitmux & 61440) == 36864);
                owner.isShortCircuited = (r0 || inpShortcircuit || detrShortcircuit);
			}

			public override void dbgSetExternalHeater(bool on) {
			}

			public override void dbgSetBoxHeater(float da) {
			}

			public override string dbgPeekComRcvBuffer(int length)
			{
				return "Not implemented";
			}

			public override void dbgShutDown(bool restart)
			{
				_dbgLogger.Info("Mock thermostat received dbgShutDown( " + restart + " )");
			}

			public override void setPtAutoCalibration(int nPTReports, int nPTSamples, int nRefSamples, int switchDelay, double ratio, bool polynom)
			{

			}

			public override void SetSlavePtMultiplexConfig(int filterWindowWidth, int switchDelay)
			{
			}

			public override void setPtMultiplexEnable(bool enable)
			{
				// Multiplexing stretches the Pt report interval in idle from 0.5 s to 3 s.
				owner.isPtMultiplexing = enable;
			}

            public override void ResetRTAD(bool fullReset)
            {
            }

            public override void ResetPtAD(bool fullReset)
            {
            }

            public override int GetADRegister(int board, int ic, int reg)
            {
                return 0;
            }

            public override void SetADRegister(int board, int ic, int reg, int val)
            {
            }

            public override int GetADFailureState(int idAd)
            {
                return 0;
            }

            public override int GetDbgRegister(int idRegister) {
                return 0;
            }

            #endregion

			#region Setup

			private MockThermostat owner;
			private string infoStr;

			#endregion
		}

	    #endregion

	    public MockThermostat(TokenBus bus, int ourAddress, int idDevice)
            : base(bus, ourAddress, typeof(RPC), createRPCInfo()) {
	        OurAddress = ourAddress;
	        this.idDevice = idDevice;
            // Sets how often idle is invoked; each call still catches up on all simulated time
            // elapsed since the last step.
            IdleInterval = TimeSpan.FromMilliseconds(50);

            hwPt100Data.r0 = hwPt100Data.rFullRef = 100;
            pidRegulator.setOutputSpan(0, 1);
            // With shareTimeSlots true and no additional heater, the initial cap is min(0.3, 1 -
            // 0) = 0.3.
            updateFineHeaterMaxDA();
            // All four water temperatures start equal, so the thermopile voltage starts at zero.
            setWaterTemperature(25);
        }

	    /// <summary>
		/// Returns temperature in Centigrades
		/// </summary>
		/// <param name="time">Sim seconds</param>
		/// <returns></returns>
		public double GetTemperature(SimTime time) {
			// Before the first idle pass, timeLastIter holds no step time, so the stored tank
			// temperature is returned as is.
			if (!hasTimeLastIter)
				return temperatureTankWater;

			// Extrapolates linearly along the current tank slope, with the time offset clamped to
			// ±10 s. For example, regulated 26, tank 25 and a time 3 s past the last step give 25
			// + (1/30)*3 = 25.1.
			double dTdt = (temperatureRegulatedWater - temperatureTankWater) / TimeConstantTankWater;
			double dt = DoubleUtilities.clamp(time.Value - timeLastIter,-10, 10);
			return temperatureTankWater + dTdt * dt;
		}

	    #region Private Methods

	    private void setWaterTemperature(double waterTemperature)
	    {
	        temperatureTankWater = waterTemperature;
	        temperatureReferenceBody = waterTemperature;
	        temperatureBackflowWater = waterTemperature;
	        temperatureRegulatedWater = waterTemperature;
	    }


	    private static ExtensiveRPCInfo createRPCInfo() {
            ExtensiveRPCInfo info = new ExtensiveRPCInfo();
			info.idProduct = RPCIds.PID_TAM2_THERMOSTAT;
			info.idRPCServer = 0;
			info.version = 0x10035;
			info.location = 1; // May be anything 
			info.slot = 0;
			info.rpcProtocolVersion = 65537;
			return info;
		}

		/// <summary>
		/// Sums sampleCount uniform values in [-1, 1], each with variance 1/3, then scales by
		/// 1.5/√n. The result has a standard deviation of about 0.87·stdDev and stays within
		/// 1.5·stdDev·√n of mid; a count of 1 gives a plain uniform spread of ±1.5·stdDev.
		/// </summary>
		private double sampleGaussianish(double mid, double stdDev, int sampleCount) {
			double sum = 0;
			for (int i = 0; i < sampleCount; i++) {
				sum += rnd.NextDouble() * 2 - 1;
			}
			return mid + sum * 1.5 * stdDev / Math.Sqrt(sampleCount);
		}

		/// <summary>
		/// Models the AD: scales u by the selected hardware gain over the 5 V span, adds
		/// hwAdOffset, clamps to [0, 1] and truncates to a multiple of 1/2^24. For example, u =
		/// 1e-6 V at high gain gives 0.5000001 + 1e-6*10000/5 = 0.5020001 before truncation.
		/// </summary>
		private double toAD(double u) {
			double fullSpan = isHiGain ? hwHiGain : hwLoGain;
			double v = hwAdOffset + u * fullSpan / hwAdSpan;
			v = DoubleUtilities.clamp(v, 0, 1);
			int i = (int) (v * 16777216);
			return i / 16777216.0;
		}

		private void iterate(SimTime simTime, double dt) {

		    // Each temperature follows a first-order lag solved exactly over dt. With dt 0.02 and
		    // the 30 s constant, e1 ≈ 0.99933, so the tank moves about 0.067% of the way toward
		    // regulated water per step.
		    double e1 = Math.Exp(-dt / TimeConstantTankWater);
			temperatureTankWater = e1 * temperatureTankWater + (1 - e1) * temperatureRegulatedWater;
            double e2 =Math.Exp(-dt / hwTau);
			temperatureReferenceBody = e2 * temperatureReferenceBody + (1 - e2) * temperatureRegulatedWater;
            
			double e3 = Math.Exp(-dt / 5); // 5 seconds
			// Backflow water gets a drift term that shrinks as it nears 60 °C (at 25 °C,
			// 5*35/72000 ≈ 0.0024). Noise smoothed by a 60 s RC filter is added to it, and the
			// total is scaled by dt.
			double backflowWaterThermalRes = 5 * (60 - temperatureBackflowWater) / 72000;
			double backflowNoise = sampleGaussianish(backflowWaterThermalRes, 0.02, 1);
			double backFlowWaterConditionedNoise = backflowNoiseFilter.filter(backflowNoise, dt);
			temperatureBackflowWater = e3 * temperatureBackflowWater + (1 - e3) * temperatureTankWater + backFlowWaterConditionedNoise * dt;

			// Heater and cooler commands pass through RC filters of 1 s and 20 s before reaching
			// the water, so output changes act gradually. The additional heater adds up to 175 to
			// the cooler path.
			double filteredHeaterOutput = heaterFilter.filter(heaterOutput, dt);
			double additionalHeaterPower = 175 * additionalHeaterDA;
			double filteredCoolerOutput = coolerFilter.filter(coolerOutput + additionalHeaterPower, dt);

			double e4 = Math.Exp(-dt / 1); // 1 seconds
			double heaterPower = 100;
			double heaterThermalResistance = 0.0008;
			// Regulated water tracks backflow with a 1 s lag and gains heat from both paths. At
			// full heater output of 1.0 the heater term adds 1*100*0.0008 = 0.08 °C per second.
			temperatureRegulatedWater = e4 * temperatureRegulatedWater + (1 - e4) * temperatureBackflowWater +
				filteredHeaterOutput * heaterPower * heaterThermalResistance * dt +
				filteredCoolerOutput * heaterThermalResistance * dt;


			// Both Pt filters advance on every step, so idle reads their latest outputs whenever a
			// report falls due.
			double fPt = ptFilter.filter(temperatureRegulatedWater, dt);
			secPtFilter.filter(fPt, dt);
			
			// The thermopile compares regulated water with the reference body at 25 mV/K. Its AD
			// reading is converted back to volts with the software gain and offset, and that value
			// is the PID input.
			double u = (temperatureRegulatedWater - temperatureReferenceBody) * hwSeebeck;
            if(isShortCircuited)
                u = 0;
			double AD = toAD(u);
			double swAdOffset = this.swAdOffset;
			double y1 = (AD - swAdOffset) * 5 / swGain;
			double y2 = pidRegulator.input(y1, dt);
			// The RPC-set offset is added after the PID, then the sum is clamped to the current
			// fine heater cap, so the heater command is limited to actualFineHeaterMaxDA.
			y2 += regulationDAOffset;
			y2 = DoubleUtilities.clamp(y2, 0, actualFineHeaterMaxDA);
			if (inhibitingOutput)
				y2 = 0;
			// Kept for the next iterate step, where heaterFilter smooths it, and for the
			// fineHeaterDA reports.
			heaterOutput = y2;
		}

		private void IdleReport(double time) {
			// Every 0.2 s, reports the mean thermopile voltage that idle accumulated since the
			// last report, both as a raw AD fraction and as reconverted volts. The sums are reset
			// so each report averages only new steps.
			if (time - timeLastPostDetectorRtReport > 0.2) 
			{
				double uRaw = uRawSum / uRawCount;
				uRawSum = 0;
				uRawCount = 0;
				double AD1 = toAD(uRaw);
				double swAdOffset = this.swAdOffset;
				double AD2 = (AD1 - swAdOffset) * 5 / swGain;
				rpc.postDetectorRt(time, AD1, AD2);
				timeLastPostDetectorRtReport = timeLastIter;
			}

			if (time - timeLastFineHeaterReport > 0.2) 
			{
				rpc.fineHeaterDA(time, heaterOutput);
				timeLastFineHeaterReport = time;
			}
		}

		private static double TemperatureToNTC(double temperature) {
			// At 25 °C, Tk = 298.15 and 3950/298.15 - 13.16 ≈ 0.088, giving about 1.09e5 Ω; at 50
			// °C the result is about 3.9e4 Ω.
			double Tk = temperature + 273.15;
			return 1e5 * Math.Exp(3950 / Tk - 13.16);
		}

		private static double TemperatureToNTCAD(double temperature, double refResistance) {
			double resistance = TemperatureToNTC(temperature);
			// Divider reading shifted onto the AD scale. With 39.2 kΩ against 47 kΩ, v ≈ 1.137, u
			// ≈ -1.363 and AD ≈ 0.227; results stay between 0 and 0.5.
			double v = 2.5 * resistance / (refResistance + resistance);
			double u = v - 2.5;
			double AD = u / 5 + 0.5;
			return AD;
		}

		private static int FanRPSToPPS(double rpm) {
			// Doubles and rounds the rate, so 50 becomes 100.
			return (int) Math.Round(rpm * 2);
		}

        #endregion

        #region Idle

        protected override void idle()
        {
            try
            {
            var simTime = MockRemoteDevice.GetSimulatedTime();
            // The first call only records the time. Later calls step the model in fixed 20 ms
            // slices and carry the remainder: 0.05 s elapsed runs two steps and leaves 0.01 s for
            // the next call.
            var dt = hasTimeLastIter ? simTime.Value - timeLastIter : 0;
            const double dtIter = 0.02; // 20 ms
            while (dt >= dtIter)
            {
                // Sets timeLastIter to the start of this slice before iterate runs, so
                // GetTemperature and the report timestamps follow the model's own time.
                timeLastIter = simTime.Value - dt;
                var simTimeInner = new SimTime(timeLastIter);
                iterate(simTimeInner, dtIter);
                dt -= dtIter;

				// Accumulates the thermopile voltage after each step for the averaged IdleReport
				// reading.
				double uRaw = (temperatureRegulatedWater - temperatureReferenceBody) * hwSeebeck;
                if (isShortCircuited)
                    uRaw = 0;
				uRawSum += uRaw;
                uRawCount++;
            }
            timeLastIter = simTime.Value - dt;
            hasTimeLastIter = true;

            if (rpc != null)
            {
                    IdleReport(timeLastIter);
					double? update = null;
					// The pending offset is swapped out under syncRoot, so an RPC write during
					// idle is neither lost nor applied twice. The confirmation is sent after the
					// lock is released.
					lock (syncRoot) {
						update = pendingRegulationDAOffset;
						if (update.HasValue) {
							regulationDAOffset = update.Value;
							pendingRegulationDAOffset = null;
						}
					}
					if (update.HasValue) {
						rpc.onRegulationDAOffsetSet(timeLastIter, (float) update.Value);
					}

                    // Pt reports fall due every 3 s while multiplexing and every 0.5 s otherwise;
                    // the same AD value goes out as both arguments.
                    bool isPtReportDue = timeLastIter - timeLastPtReport > (isPtMultiplexing ? 3 : 0.5);

                    if (isPtReportDue)
                    {
                        var postPointOut = ptFilter.Get();
                        postPointOut += sampleGaussianish(0, 0.00005, 10);
                        var fAD = hwPtData.calculatePtAd(postPointOut);
                        rpc.ptAd(timeLastIter, fAD, fAD);
                        timeLastPtReport = timeLastIter;
                    }
                    // Every 5 s, sends the slow Pt reading, a box reading at about 25 °C and two
                    // NTC dividers at about 50 °C, each with small added noise. A 100 Ω Pt maps to
                    // 100*0.005/5 + 0.5 = 0.6.
                    if (timeLastIter - timeLastSecPtReport > 5)
                    {
                        var point1Out = secPtFilter.Get() + sampleGaussianish(0, 0.00005, 10);
                        var point1R = hwPt100Data.CalculatePtR(point1Out);
                        var point1AD = point1R * 0.005 / 5 + 0.5;
                        var tBox = 25 + sampleGaussianish(0, 0.0005, 10);
                        var rBox = hwPt100Data.CalculatePtR(tBox);
                        var boxAD = rBox * 0.005 / 5 + 0.5;
                        var r1NtcAD = 50 + sampleGaussianish(0, 0.0005, 10);
                        var ntc100kAD = TemperatureToNTCAD(r1NtcAD, 47000);
                        var r2NtcAD = 50 + sampleGaussianish(0, 0.0005, 10);
                        var ntc33kAD = TemperatureToNTCAD(r2NtcAD, 33000);
                        rpc.secondaryPtAd(timeLastIter, point1AD, boxAD, ntc100kAD, ntc33kAD);
                        timeLastSecPtReport = timeLastIter;
                    }

                    // Every 10 s, reports five fan rates around 50 (about 100 after FanRPSToPPS),
                    // with zeros in the other three slots.
                    if (timeLastIter - timeLastFanReport > 10)
                    {
                        var rotationMeter1 = sampleGaussianish(50, 5, 10);
                        var rotationMeter2 = sampleGaussianish(50, 5, 10);
                        var rotationMeter3 = sampleGaussianish(50, 5, 10);
                        var rotationMeter4 = sampleGaussianish(50, 5, 10);
                        var rotationMeter5 = sampleGaussianish(50, 5, 10);
                        rpc.fanRateData(timeLastIter, FanRPSToPPS(rotationMeter1),
                                                      FanRPSToPPS(rotationMeter2),
                                                      FanRPSToPPS(rotationMeter3),
                                                      FanRPSToPPS(rotationMeter4),
                                                      0,
                                                      0,
                                                      FanRPSToPPS(rotationMeter5),
                                                      0);
                        rpc.fanStateData(timeLastIter, 255);
                        timeLastFanReport = timeLastIter;
                    }
            }
            }
            catch (Exception)
            {
                // invoking any asynchronous methods on a disconnected device appears to end up here 
                // somehow; just silence the exceptions.
            }
        }

        #endregion

        #region Private Members

        private void updateFineHeaterMaxDA() {
			// Without time slot sharing, the fine heater keeps its full cap. With sharing, the
			// additional heater's DA comes out of the same budget of 1, so a cap of 0.3 and an
			// additional DA of 0.8 give 0.2.
			if (!shareTimeSlots) {
				actualFineHeaterMaxDA = fineHeaterMaxDA;
				return;
			}
			actualFineHeaterMaxDA = Math.Min(fineHeaterMaxDA, 1 - additionalHeaterDA);
		}

	    #endregion

	    #region Hardware properties

		/// <summary>
		/// Simulated hardware: hwSeebeck turns the temperature difference into volts, hwTau sets
		/// the reference body lag, and the gains, span and offset feed toAD.
		/// </summary>
		private double hwSeebeck = 25e-3; // V/K
		private double hwTau = 42; // seconds
		private double hwHiGain = 10000; // dimensionless
		private double hwLoGain = 121; // dimensionless
		private double hwAdSpan = 5000e-3; // V
		private double hwAdOffset = 0.5000001; // V

		private PtData hwPtData = new PtData();
	    private PtData hwPt100Data = new PtData();
		#endregion

		#region Cheap electric circuitry

		private bool isHiGain = true;
		private bool isPtMultiplexing = true;

		#endregion

		#region Internal parameters

		RCFilter backflowNoiseFilter = new RCFilter(60);
		RCFilter heaterFilter = new RCFilter(1);
		RCFilter coolerFilter = new RCFilter(20);
		RCFilter ptFilter = new RCFilter(1);
		RCFilter secPtFilter = new RCFilter(30);

		/// <summary>
		/// Software gain and offset start equal to the hardware high gain and close to its offset.
		/// A zero voltage therefore reconverts to (0.5000001 - 0.5)*5/10000 = 5e-11 until
		/// setPostDetectorRtGain changes them.
		/// </summary>
		private double swAdOffset = 0.5;
		private double swGain = 10000;
		private PidRegulator pidRegulator = new PidRegulator();

		private double fineHeaterMaxDA = 0.3;
		#endregion


		#region Stuff to simulate

		private readonly object syncRoot = new Object();

		private int OurAddress;
		private int idDevice;
		private RPC rpc;

		private bool isShortCircuited;
		
		private double temperatureTankWater; // °C - RS-485 bath
		private double temperatureReferenceBody; // °C - measured by thermopile reference junction
		private double temperatureBackflowWater; // °C - measured by OUT1 PT900 top
		private double heaterOutput; // 0...1 DA
		private double coolerOutput;
		private double temperatureRegulatedWater; // °C - measured by OUT1 PT900 bottom
		private double additionalHeaterDA;
		private bool shareTimeSlots = true;
		private double actualFineHeaterMaxDA;
		private double regulationDAOffset;
		private bool inhibitingOutput;
		/// <summary>
		/// Non-null only between an RPC setRegulationOffset and the next idle pass, and guarded by
		/// syncRoot.
		/// </summary>
		private double? pendingRegulationDAOffset;
		private double timeRegulationDAOffsetCommand;

		#endregion

		#region Simulator stuff

		private bool hasTimeLastIter;
		private double timeLastIter;
		private double timeLastPostDetectorRtReport;
		private double timeLastPtReport;
		private double timeLastSecPtReport;
		private double timeLastFineHeaterReport;
		private double timeLastFanReport;

		/// <summary>
		/// The fixed seed makes the noise sequence repeat from run to run.
		/// </summary>
		private Random rnd = new Random(5435);

		/// <summary>
		/// Running sum and count of per-step thermopile voltages, cleared by each IdleReport.
		/// </summary>
		private double uRawSum;
		private int uRawCount;

		private static readonly IDetailedLogger _dbgLogger = LoggerManager.GetLogger(typeof(MockThermostat));

        #endregion
    }
}
