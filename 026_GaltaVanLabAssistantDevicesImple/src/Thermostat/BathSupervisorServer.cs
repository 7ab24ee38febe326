/*
 * Runs the server side of a thermostat supervisor. It receives raw readings from a bath regulator
 * device, turns them into physical values and time-stamped histories, and feeds them to the
 * regulators, the watchdog and the measuring parts it owns. Construction wires every component and
 * registers the nested BathListener with the regulator. Incoming data is ignored until
 * initialize() sets m_enableReceive, which happens after the regulation defaults have been sent
 * and the DataSet subscriptions exist. Persistent DataSet paths under device.thermostatData hold
 * settings and calibration points. Listeners and m_jobSerializer push changes there to the device,
 * and platinum calibration constants are re-solved from the stored points whenever points are
 * added or removed.
 */
using C167P5Utilities = GaltaVan.LabAssistant.Devices.Implementations.Renbenex.Tam4.C167P5Utilities;
using CriticalTempRangeOverrideManager = GaltaVan.LabAssistant.Devices.Implementations.Renbenex.Tam4.Thermostat.CriticalTempRangeOverrideManager;
using PtData = GaltaVan.LabAssistant.Devices.Implementations.Renbenex.Tam4.Thermostat.PtData;
using RTParametersFunction = GaltaVan.LabAssistant.Devices.Implementations.Renbenex.Tam4.Thermostat.RTParametersFunction;
using GaltaVan.LabAssistant.Devices.Implementations.Renbenex.Tam4;
using GaltaVan.LabAssistant.Devices.Implementations.Renbenex.Tam4.Thermostat;
using TAM3BathRegulatorListener = GaltaVan.LabAssistant.Devices.Implementations.Renbenex.Tam4.Thermostat.TAM4BathRegulatorListener;
using TAM3BathRegulatorRPC = GaltaVan.LabAssistant.Devices.Implementations.Renbenex.Tam4.Thermostat.TAM4BathRegulatorRPC;
namespace GaltaVan.LabAssistant.Devices.Implementations.Renbenex.Tam3.Thermostat
{
	using System;
	using System.Collections;
	using System.Collections.Generic;
	using System.Text;
	using System.Threading;
	using GaltaVan.Com.Rpc;
	using GaltaVan.Com.Socket;
	using GaltaVan.DataSets;
	using GaltaVan.Diagnostics;
	using GaltaVan.LabAssistant.Analysis;
	using GaltaVan.LabAssistant.DataSets;
	using GaltaVan.LabAssistant.DataSets.Schemata;
	using GaltaVan.LabAssistant.Devices;
	using GaltaVan.LabAssistant.Devices.Com.Rpc;
	using GaltaVan.LabAssistant.Devices.DeviceTypes.Calorimeters;
	using GaltaVan.LabAssistant.Devices.DeviceTypes.Thermostats;
	using GaltaVan.LabAssistant.Devices.Implementations;
	using GaltaVan.LabAssistant.Devices.Implementations.Renbenex;
	using GaltaVan.LabAssistant.Devices.Implementations.Renbenex.Tam3;
	using GaltaVan.LabAssistant.PersistentState.Config.Locations;
	using GaltaVan.LabAssistant.Server.Device;
	using GaltaVan.LabAssistant.Server.PersistentState.Config.Servers;
	using GaltaVan.LabAssistant.Util;
	using GaltaVan.LabAssistant.Util.Datalog;
	using GaltaVan.LabAssistant.Util.Filter;
	using GaltaVan.Util;
	using GaltaVan.Util.StdMath;
	
	/// <summary>
	/// The lifecycle runs construct (which calls init), then initialize() to start regulation and
	/// accept data, then stop() to detach. Several fields are read by BathListener callbacks, so
	/// components must exist before the listener is added to bathRegulator.
	/// </summary>
	public class BathSupervisorServer: BathSupervisorServerRPC
	{
		/// <summary>
		/// The aux and box NTC readings keep only the low 10 bits and scale them to 0..1. P5AD_MASK
		/// is 1023 and P5AD_MULTIPLIER is 1/1023, so a raw 0x1FFF becomes 1023 and then 1.0, and a
		/// raw 512 becomes about 0.5005.
		/// </summary>
		const int P5AD_NUM_BITS = 10;
		const int P5AD_MASK = (1<<P5AD_NUM_BITS)-1;
		const double P5AD_MULTIPLIER = 1.0 / ((1<<P5AD_NUM_BITS)-1);
		const int TempCorrPolyDegree = 2;
		/// <summary>
		/// Serves as the constant for every NoiseMeasurer and also as the factor that turns the
		/// fifth fuse AD into the noise value, so changing it affects both.
		/// </summary>
		const double noiseTimeConstant = 10.0;

		/// <summary>
		/// Receives the regulator's callbacks. The handlers that record data return at once while
		/// owner.m_enableReceive is false. The empty handlers only satisfy the listener interface.
		/// </summary>
		private class BathListener: TAM3BathRegulatorListener
		{
			private bool knowGain = false;
			private BathSupervisorServer owner = null;
			private int[] estimate = new int[8];

			/// <summary>
			/// Used by postAdToU. It keeps this default and the 0.5 offset until
			/// setPostDetectorRtGainCallback supplies real values; knowGain records whether that
			/// has happened.
			/// </summary>
			private double postDetectorGain = BoardRevUtil.GetNanoApproxLowGain(null);
			private double postDetectorAdOffset = 0.5;

            private NtcConverter ntcConverter = new NtcConverter(100e3);

			internal BathListener(BathSupervisorServer owner)
			{
				this.owner = owner;
			}

			/// <summary>
			/// Reports true for two time units after the last chunked dynamic-calibration report,
			/// so single-sample appends do not interleave with the eight-sample chunks. With a
			/// chunk at time 100, a sample at 101.5 is skipped (101.5 &lt; 102) and one at 102 is
			/// appended. Before any chunk it returns false.
			/// </summary>
			private bool isChunkBetter(double time)
			{
				if (!owner.hasTimeLastChunkReport)
				{
					return false;
				}

				return time < owner.timeLastChunkReport + 2;
			}

			/// <summary>
			/// Stores the gain and AD offset reported by the device. Once knowGain is set,
			/// ReportDynCalData also appends converted voltages to postDetectorRtUHistory.
			/// </summary>
			public void setPostDetectorRtGainCallback(double _time, bool hi, double gain, double adOffset)
			{
				this.postDetectorGain = gain;
				this.postDetectorAdOffset = adOffset;
				this.knowGain = true;
			}

			public void setPeltierCoolerCallback(double _time, float da, bool relayState)
			{
			}

			public void setPtAutoCalibrationCallback(double _time, int nPTReports, int nPTSamples, int nRefSamples, int switchDelay, double ratio, bool polynom)
			{
			}

			public void setPtMultiplexEnableCallback(double _time, bool enable)
			{
			}

			/// <summary>
			/// Only failures on board 1 are recorded, as the absolute time of the last platinum AD
			/// failure in the thermostat DataSet. This handler does not check m_enableReceive.
			/// </summary>
			public void adFailure(double time, int board, bool reset, bool timeout)
			{
				if (board == 1)
				{
					AbsTime absTime = owner.bathRegulator.toAbsTime(time);
					owner.device.thermostatData.setTime("persistentData.publicData.platinum.timeLastADFailure", absTime.ToDouble());
				}
			}

			public void mainLoopRate(double rate)
			{
			}		

		
			public void blackBoxData(double time, int fine, int pre, bool bathReady, bool preNotReady)
			{
			}

			private double IntADToAD(int fuseIntAD)
			{
                return C167P5Utilities.IntADToAD(fuseIntAD);
			}
            
			private double FuseADToU(double fuseAD, double fuse5AD)
			{
                return C167P5Utilities.FuseADToU(fuseAD, fuse5AD);
			}

			/// <summary>
			/// The fifth fuse channel is the reference for converting the other five channels to
			/// voltages. Its own slot in the setters and in the watchdog carries noiseU instead of
			/// a voltage.
			/// </summary>
			public void fuseData(double time, int fuse1, int fuse2, int fuse3, int fuse4, int fuse5, int fuse6)
			{
				if (!owner.m_enableReceive)
				{
					return;
				}
				
				double ad5 = IntADToAD(fuse5);
				// noiseU is noiseTimeConstant times the reference AD, so an ad5 of 0.1 gives 1.0.
				double noiseU = noiseTimeConstant * ad5;

				double u1 = FuseADToU(IntADToAD(fuse1), ad5);
				double u2 = FuseADToU(IntADToAD(fuse2), ad5);
				double u3 = FuseADToU(IntADToAD(fuse3), ad5);
				double u4 = FuseADToU(IntADToAD(fuse4), ad5);
				double u6 = FuseADToU(IntADToAD(fuse6), ad5);

				// The setter indices follow the argument order, with index 4 holding noiseU. The
				// watchdog gets the same six values in the same order.
				DelayedSetter[] setters = owner.device.fuseSetters;
				setters[0].Set(u1);
				setters[1].Set(u2);
				setters[2].Set(u3);
				setters[3].Set(u4);
				setters[4].Set(noiseU);
				setters[5].Set(u6);

				owner.watchdog.InputFuseReadouts(time, u1, u2, u3, u4, noiseU, u6);
			}

			/// <summary>
			/// Converts the CPU temperature, smooths it with cpuTempFilter, and records both
			/// values. The first three aux channels are masked to 10 bits and scaled to 0..1.
			/// </summary>
			public void auxData(double time, int aux1, int aux2, int aux3, int aux4, int adCpuTemp)
			{
				if (!owner.m_enableReceive)
				{
					return;
				}

				double cpuTemp = C167P5Utilities.ToCPUTemperature(adCpuTemp);
				double filtCpuTemp = owner.cpuTempFilter.filterAbsolute(cpuTemp, time);

				// An RPCException from OnCpuTemp is swallowed, so the histories and the watchdog
				// still get this sample even when forwarding it fails.
				try
				{
					owner.OnCpuTemp(time, cpuTemp, filtCpuTemp);
				}
				catch (RPCException)
				{
				}

				AbsTime absTime = owner.bathRegulator.toAbsTime(time);
				owner.device.cpuTempHistory.Append(absTime, cpuTemp);
				owner.device.filtCpuTempHistory.Append(absTime, filtCpuTemp);

				owner.device.auxHistories[0].Append(absTime, (aux1 & P5AD_MASK) * P5AD_MULTIPLIER);
				owner.device.auxHistories[1].Append(absTime, (aux2 & P5AD_MASK) * P5AD_MULTIPLIER);
				owner.device.auxHistories[2].Append(absTime, (aux3 & P5AD_MASK) * P5AD_MULTIPLIER);

				owner.watchdog.InputT_CPU(time, cpuTemp);
			}

			public void analogInData(double time, int ad0, int ad2, int ad3, int ad4)
			{
			}

			/// <summary>
			/// Each revolution produces two counts, so a fanRate of 60 gives 30 revolutions per
			/// second.
			/// </summary>
			private double FanRateToRPS(int indexFan, int fanRate) {
				int nTeethPerRev = 2;
				double rps = fanRate / (double)nTeethPerRev;
				return rps;
			}

			/// <summary>
			/// All eight rates go to the setters and the watchdog, but only fans 1 and 2 get
			/// history entries, under the Peltier fan names.
			/// </summary>
			public virtual void fanRateData(double time, int fanRate0, int fanRate1,
                                            int fanRate2, int fanRate3,
                                            int fanRate4, int fanRate5,
                                            int fanRate6, int fanRate7)
			{
				if (!owner.m_enableReceive)
				{
					return;
				}

				AbsTime timeAbs = owner.bathRegulator.toAbsTime(time);

				double fanRateRPS0 = FanRateToRPS(0, fanRate0);
				double fanRateRPS1 = FanRateToRPS(1, fanRate1);
				double fanRateRPS2 = FanRateToRPS(2, fanRate2);
				double fanRateRPS3 = FanRateToRPS(3, fanRate3);
				double fanRateRPS4 = FanRateToRPS(4, fanRate4);
				double fanRateRPS5 = FanRateToRPS(5, fanRate5);
				double fanRateRPS6 = FanRateToRPS(6, fanRate6);
				double fanRateRPS7 = FanRateToRPS(7, fanRate7);

				DelayedSetter[] setters = owner.device.fanSetters;
				setters[0].Set(fanRateRPS0);
				setters[1].Set(fanRateRPS1);
				setters[2].Set(fanRateRPS2);
				setters[3].Set(fanRateRPS3);
				setters[4].Set(fanRateRPS4);
				setters[5].Set(fanRateRPS5);
				setters[6].Set(fanRateRPS6);
				setters[7].Set(fanRateRPS7);

                owner.device.peltierFan1RateHistory.Append(timeAbs, fanRateRPS1);
                owner.device.peltierFan2RateHistory.Append(timeAbs, fanRateRPS2);

                owner.watchdog.InputFanRates(time, fanRateRPS0, fanRateRPS1, fanRateRPS2, fanRateRPS3, fanRateRPS4, fanRateRPS5, fanRateRPS6, fanRateRPS7);

			}

			public virtual void fanStateData(double time, int fanStateBits)
			{
				if (!owner.m_enableReceive)
				{
					return;
				}

                bool overtempAlarm = false;
                bool leakageAlarm = false;

                owner.device.m_overtempAlarmSetter.Set(overtempAlarm);
                owner.device.m_leakageAlarmSetter.Set(leakageAlarm);

                owner.watchdog.InputHardwareAlarms(time, overtempAlarm, leakageAlarm);
			}		

			public void tankTopAD(double time, int rtAD)
			{
			}


			/// <summary>
			/// Records the box NTC AD, masked to 10 bits and scaled like the aux channels, together
			/// with the heater output exactly as received.
			/// </summary>
			public void boxHeaterDA(double time, int ntcAd, float output)
			{
				if (!owner.m_enableReceive)
				{
					return;
				}

				AbsTime absTime = owner.bathRegulator.toAbsTime(time);
				owner.device.boxNtcADHistory.Append(absTime, (ntcAd & P5AD_MASK) * P5AD_MULTIPLIER);
				owner.device.boxHeaterDAHistory.Append(absTime, output);
			}


			public void preDetectorRtAd(double time, double ad)
			{
			}
			/// <summary>
			/// Both RPC proxies are marked present, and the AD resetter always gets the sample. The
			/// histories are appended only when no dynamic-calibration chunk has arrived in the
			/// last two time units.
			/// </summary>
			public void postDetectorRt(double _time, double ad, double u)
			{
				if (!owner.m_enableReceive)
				{
					return;
				}

				owner.device.BathRegulatorRPC.updatePresent(_time);
				if (owner.device.SupervisorRPC != null)
				{
					owner.device.SupervisorRPC.updatePresent(_time);
				}
				// adResetter gets every sample, even those left out of the histories, so a running
				// AD reset sees the full stream.
				owner.adResetter.input(_time, ad);
				if (!isChunkBetter(_time))
				{
					AbsTime absTime =  owner.device.BathRegulatorRPC.toAbsTime(_time);
					owner.device.postDetectorRtADHistory.Append(absTime, ad);
					owner.device.postDetectorRtUHistory.Append(absTime, u);
				}
			}
			public void splitflowDetectorRtAd(double time, double ad)
			{
			}

			/// <summary>
			/// The smoothed AD kept in adPTFilter becomes the AD of the next calibration point. The
			/// temperature is computed twice: once with the calibrated bathData constants and once
			/// with m_stockPrimaryPtData. Both go to ReportPtT, and the raw AD is recorded next to
			/// the processed one.
			/// </summary>
			public void ptAd(double time, double ad, double rawAD)
			{
				if (!owner.m_enableReceive)
				{
					return;
				}
				

				owner.device.BathRegulatorRPC.updatePresent(time);
				if (owner.device.SupervisorRPC != null)
				{
					owner.device.SupervisorRPC.updatePresent(time);
				}

				// The filter result is not used here. addPtCalibrationPoint reads the filter later
				// through Get().
				owner.adPTFilter.filterAbsolute(ad, time);

				double temperature = owner.bathData.ptData.calculatePtT(ad); 
                // m_stockPrimaryPtData is never changed in this class, so this value reflects the
                // AD under PtData's constructed constants. ReportPtT passes it only to the
                // watchdog.
                double stockPrimaryTemperature = owner.m_stockPrimaryPtData.calculatePtT(ad); 
                owner.ReportPtT(time, temperature, stockPrimaryTemperature);
                
                // The nudger is polled after the new temperature has been reported, so a nudge
                // step sees the current reading.
                owner.nudger.pollStep();

                AbsTime absTime = owner.bathRegulator.toAbsTime(time);
				owner.device.ptADHistory.Append(absTime, ad);
				owner.device.ptTHistory.Append(absTime, temperature);
                owner.device.ptRawADHistory.Append(absTime, rawAD);
			}

            private double NTCToT(double R_NTC)
            {
                return ntcConverter.NTCToT(R_NTC);
            }


            /// <summary>
            /// The four channels carry, in order, the secondary platinum AD, the room platinum, the
            /// PCB NTC, and either a room pressure sensor or a reference NTC. Which one the fourth
            /// channel is depends on m_roomPressureMonitor.HasSensor.
            /// </summary>
            public void secondaryPtAd(double time, double ad1, double ad2, double ad3, double ad4)
			{
				if (!owner.m_enableReceive)
				{
					return;
				}

				AbsTime absTime = owner.bathRegulator.toAbsTime(time);

				const double U_REF = 2.5;					// The reference voltage
				const double I_REF = 0.005;

				double temperature = owner.secondaryPtEvaluator.CalculatePtTFromPtAD(ad1); 
				owner.device.secondaryPtADHistory.Append(absTime, ad1);
				owner.device.secondaryPtTHistory.Append(absTime, temperature);

				owner.secAdPTFilter.filterAbsolute(ad1, time);
			
				// Maps the AD to a resistance: (ad2 − 0.5) × 1000. An ad2 of 0.6 gives 100 Ω,
				// which roomPtData (r0 = 100) converts to temperature.
				double rPt = 2.0 * (ad2-0.5) * U_REF / I_REF;
				double t_room = owner.roomPtData.CalculatePtTFromRPT(rPt);
				owner.device.roomTHistory.Append(absTime, t_room);

				// Converts ad3 to the voltage across the divider and then to the NTC resistance.
				// For ad3 = 0.25: U = 1.25, U_diff_pcb = 1.25, and R = 47000 × 1.25 / 1.25 =
				// 47000. An ad3 of 0.5 makes the denominator zero.
				double U = (0.5 - ad3) * 2.0 * U_REF;
				double U_diff_pcb = U_REF - U;

				const double R_pcb_ntc = 47000.0;		// = 47 kOhm
				double R_pcb_ntc_eff = R_pcb_ntc * U_diff_pcb / (U_REF - U_diff_pcb);

				double t_pcb = NTCToT(R_pcb_ntc_eff);
				owner.device.pcbTHistory.Append(absTime, t_pcb);
				owner.watchdog.InputT_PCB(time, t_pcb);

                // A null HasSensor, meaning not yet known, is handled like false, so the channel
                // is read as the reference NTC.
                bool? optionalHasRoomPressureSensor = owner.m_roomPressureMonitor.HasSensor;
                if (optionalHasRoomPressureSensor.HasValue && optionalHasRoomPressureSensor.Value)
                {
                    // Simplifies to 5 × ad4, so an ad4 of 0.4 gives 2.0 V before conversion to
                    // pressure.
                    double uRoomPressure = 2.0 * (ad4-0.5) * U_REF + U_REF;
                    owner.device.m_uRoomPressureHistory.Append(absTime, uRoomPressure);

                    double roomPressure = owner.m_roomPressureMonitor.ConvertVoltageToPressure(uRoomPressure);
                    owner.device.m_roomPressureHistory.Append(absTime, roomPressure);
                }
                else
                {
                    // Same divider form as the PCB NTC, with 33 kΩ. For ad4 = 0.25: U_diff_ref =
                    // 1.25, U_ref = 1.25, and R = 33000.
                    double U_diff_ref = (0.5 - ad4)*2.0*U_REF;
                    double U_ref = U_REF - U_diff_ref;

                    const double R_ref_ntc = 33000.0;		// = 33 kOhm

                    double R_ref_ntc_eff = R_ref_ntc * U_ref/ (U_REF - U_ref);

                    double t_ref = NTCToT(R_ref_ntc_eff);
                    owner.device.rRefOvenTHistory.Append(absTime, t_ref);
                }

				// The watchdog gets the calibrated secondary temperature from ad1, not the room or
				// PCB values.
				owner.watchdog.inputSlavePtTReadout(time, temperature);
				
			}

            /// <summary>
            /// Records the two reference ADs unchanged and passes them to the watchdog's reference
            /// voltage check.
            /// </summary>
            public void ptReference(double time, double ref1AD, double ref2AD)
            {
                if (!owner.m_enableReceive)
				{
					return;
				}

				AbsTime absTime = owner.bathRegulator.toAbsTime(time);

                owner.device.ptRef1ADHistory.Append(absTime, ref1AD);
                owner.device.ptRef2ADHistory.Append(absTime, ref2AD);

                owner.watchdog.InputPtRefReadouts(time, ref1AD, ref2AD);
            }

			/// <summary>
			/// Single fine-heater samples are dropped for two time units after a chunk report, as
			/// in postDetectorRt.
			/// </summary>
			public void fineHeaterDA(double time, double da)
			{
				if (!owner.m_enableReceive)
				{
					return;
				}
				
				if (!isChunkBetter(time))
				{
					owner.device.fineHeatDAHistory.Append(owner.bathRegulator.toAbsTime(time), da);
				}
			}

			public void onHeaterPulse(double timeStart, float daOutput, float actualDuration)
			{
			}


			/// <summary>
			/// Logs the device's communication error counters. This is not gated by
			/// m_enableReceive.
			/// </summary>
			public void ComErrorReport(int nStrayBytes, 
				int nInterruptedPackets, 
				int nDiscardedPackets, 
				int nBad485Checksums, 
				int nBadTransporterChecksums, 
				int nMissedPackets)
			{
				dbgLogger.Info("ComErrorReport( " +
					"nStrayBytes=" + nStrayBytes + 
					", nInterruptedPackets = " + nInterruptedPackets +
					", nDiscardedPackets = " + nDiscardedPackets +
					", nBad485Checksums = " + nBad485Checksums +
					", nBadTransporterChecksums = " + nBadTransporterChecksums + 
					", nMissedPackets = " + nMissedPackets +
					" )" );
			}


			/// <summary>
			/// Scales to 16.16 fixed point: 0.5 becomes 32768, and the cast truncates toward zero.
			/// </summary>
			int toIntHeater(float floatHeater) { return (int) (floatHeater * 65536); }

            /// <summary>
            /// Writes the current standard deviation of each of the five NoiseMeasurer instances to
            /// the console.
            /// </summary>
            private void reportNoise()
            {
                double preNoise = owner.preNoiseMeasurer.getStdDev();
                double splitNoise = owner.splitNoiseMeasurer.getStdDev();
                double heaterNoise = owner.heaterNoiseMeasurer.getStdDev();
                double postNoise = owner.postNoiseMeasurer.getStdDev();
                double errNoise = owner.errNoiseMeasurer.getStdDev();

                System.Console.WriteLine("pre: " + preNoise + " split: " + splitNoise + " heater: " + heaterNoise + " post: " + postNoise + " err: " + errNoise);
            }

            public void predetectorDynCalData(double time, 
                                              int pre0, int split0, int heater0, int post0,
                                              int pre1, int split1, int heater1, int post1,
                                              int pre2, int split2, int heater2, int post2,
                                              int pre3, int split3, int heater3, int post3,
                                              int pre4, int split4, int heater4, int post4,
                                              int pre5, int split5, int heater5, int post5,
                                              int pre6, int split6, int heater6, int post6,
                                              int pre7, int split7, int heater7, int post7)
            {
                if (!owner.m_enableReceive)
				{
					return;
				}

                Console.WriteLine("pre");
            }

            /// <summary>
            /// Treats the value as a fraction of 2^24, so 8388608 becomes 0.5.
            /// </summary>
            private double adToDouble(int intAd)
            {
				return intAd / (double)(1<<24);
            }

			/// <summary>
			/// Full scale is 65535, so 65535 becomes 1.0 and 32768 becomes about 0.5.
			/// </summary>
			private double daToDouble(int intDa)
			{
                return intDa / 65535.0;
			}

            /// <summary>
            /// Removes the offset, scales by 5 and divides by the gain. With offset 0.5, gain 10
            /// and a raw value giving 0.6, the result is (0.6 − 0.5) × 5 / 10 = 0.05. Before a gain
            /// callback the default gain is used.
            /// </summary>
            private double postAdToU(int intAd)
            {
                double ad = adToDouble(intAd);
                return (ad - postDetectorAdOffset)*5.0/postDetectorGain;
            }

			/// <summary>
			/// Appends one heater/post pair to the chunked histories and forwards the raw integers
			/// to the fine dynamics calibrator when one is running.
			/// </summary>
			private void ReportDynCalData(AbsTime absTime, int heater, int post)
			{
				owner.device.fineHeatDAHistory.Append(absTime, daToDouble(heater));	
				owner.device.postDetectorRtADHistory.Append(absTime, adToDouble(post));
				
				if (this.knowGain)
				{
					owner.device.postDetectorRtUHistory.Append(absTime, postAdToU(post));
				}

				// The field is copied to a local, so the null check and the call use the same
				// reference even if StartRegulationOptimization replaces it meanwhile.
				FineDynamicsCalibrator calibrator = owner.m_fineDynamicsCalibrator;
				if (calibrator != null)
				{
					calibrator.InputRawData(absTime, heater, post);
				}
			}

			/// <summary>
			/// Delivers eight heater/post sample pairs in one report. They are written inside
			/// chunks on the three histories, and timeLastChunkReport is updated so the
			/// single-sample handlers step aside for two time units.
			/// </summary>
			public void postDetectorDynCalData(double _time, 
                                              int heater0, int post0,
                                              int heater1, int post1,
                                              int heater2, int post2,
                                              int heater3, int post3,
											  int heater4, int post4,
                                              int heater5, int post5,
                                              int heater6, int post6,
                                              int heater7, int post7)		
			{
				if (!owner.m_enableReceive)
				{
					return;
				}

				AbsTime time = owner.bathRegulator.toAbsTime(_time);


				// The three chunks are nested so that all eight samples go into each history as
				// one chunk. The using blocks close them in reverse order.
				using (owner.device.postDetectorRtADHistory.BeginChunk(true))
				{
					using (owner.device.postDetectorRtUHistory.BeginChunk(true))
					{
						using (owner.device.fineHeatDAHistory.BeginChunk(true))
						{
							// Set inside the chunks, before any sample is appended, so
							// isChunkBetter sees the new time as soon as this report begins.
							owner.timeLastChunkReport = _time;
							owner.hasTimeLastChunkReport = true;

							// The eight samples end at the report time and are spaced 0.02 apart.
							// The first is at time − 0.14, the next at time − 0.12, and the last
							// at time itself.
							const double halfInterval = 0.02;
							time = add(time, -7*halfInterval);
							ReportDynCalData(time, heater0, post0);
							time = add(time, halfInterval);
							ReportDynCalData(time, heater1, post1);
							time = add(time, halfInterval);
							ReportDynCalData(time, heater2, post2);
							time = add(time, halfInterval);
							ReportDynCalData(time, heater3, post3);
							time = add(time, halfInterval);
							ReportDynCalData(time, heater4, post4);
							time = add(time, halfInterval);
							ReportDynCalData(time, heater5, post5);
							time = add(time, halfInterval);
							ReportDynCalData(time, heater6, post6);
							time = add(time, halfInterval);
							ReportDynCalData(time, heater7, post7);
						}
					}
				}


                // The noiser advances once per dynamic-calibration report, using the device's
                // relative time.
                owner.m_noiser.iterateState(_time);
            }

            /// <summary>
            /// Tells a running fine dynamics calibrator when a new regulation DA offset has been
            /// committed. This is not gated by m_enableReceive.
            /// </summary>
            public void onRegulationDAOffsetSet(double _time, float daOffset)
            {
				AbsTime time = owner.bathRegulator.toAbsTime(_time);
				FineDynamicsCalibrator calibrator = owner.m_fineDynamicsCalibrator;
                if (calibrator != null)
                {
                    calibrator.FineHeaterOutputCommitted(time, daOffset);
                }
            }
		}

		/// <summary>
		/// The same proxy as device.BathRegulatorRPC, captured at construction. Most handlers use
		/// it directly for time conversion, while ToAbsTime rereads it from the device.
		/// </summary>
		internal TAM3BathRegulatorRPC bathRegulator;
		public BathData bathData = new BathData();
		protected DatapointMulticaster dataMulticaster = new DatapointMulticaster();
		protected string idDevice;
		internal ThermostatServerDevice device;
		protected ExtensiveRPCInfo rpcInfo;
		/// <summary>
		/// Stays false from construction until the end of initialize(). The data handlers check it
		/// so that no history or regulator receives data before the regulation defaults and
		/// subscriptions are in place.
		/// </summary>
		private bool m_enableReceive;

		private BathListener bathListener;

		/// <summary>
		/// This instance is shared with secondaryPtEvaluator. SetSlavePtConstants changes its
		/// fields in place, and the evaluator sees the new constants without being rebuilt.
		/// </summary>
		private PtData secondaryPtData = new PtData();
		private SecondaryPtEvaluator secondaryPtEvaluator;

		private PtData m_stockPrimaryPtData = new PtData();
		private PtData roomPtData = new PtData();

		private PtDataListener ptDataListener;
		private PumpModeListener pumpModeListener;
		private RegulationParametersListener regulationParametersListener;
		private BoxNtcRegulationListener boxNtcRegulationListener;

		/// <summary>
		/// Combines range overrides added through AddCriticalTemperatureRangeOverride. Its change
		/// event re-sends the platinum range so the device limits follow.
		/// </summary>
		private CriticalTempRangeOverrideManager m_criticalTempRangeOverrideManager = new CriticalTempRangeOverrideManager();

		private BathMeasurer bathMeasurer;
		private CoolerRegulator coolerRegulator;
		private AbsoluteBathRegulator absoluteBathRegulator;
		private RtGainSelector gainSelector;
		private HeatsinkRegulator heatsinkRegulator;
		private OverflowController overflowController;
		private PumpController pumpController;
		private PreThermostatManager preThermostatManager;
		private ThermostatWatchdog watchdog;
		private Nudger nudger;
		private StabilityMonitor stabilityMonitor;
		private ADResetter	adResetter;
		private VacuumPumpManager vacuumPumpManager;

        private PressureDataMonitor m_roomPressureMonitor;
        /// <summary>
        /// Null until StartRegulationOptimization creates one. Listener code reads it through a
        /// local copy and skips the call when it is null.
        /// </summary>
        private FineDynamicsCalibrator m_fineDynamicsCalibrator = null;
        private TemperatureRangeCalibrator temperatureRangeCalibrator;

		/// <summary>
		/// Holds the bath temperature from the last PID send. pollTemperatureChange asks it whether
		/// the bath has moved far enough for the PID values to be recomputed.
		/// </summary>
		private TemperatureAndTimeMonitor pidResendMonitor = new TemperatureAndTimeMonitor();

		/// <summary>
		/// Becomes true after the first successful PID send, so only that first
		/// setRegulationPostPID call carries true as its last argument.
		/// </summary>
		private bool hasPIDBeenSent = false;

		private RTParametersFunction rtParametersFunction;

        private Noiser m_noiser;

        private ContainedDevicesListener containedDevicesListener;


		/// <summary>
		/// adPTFilter and secAdPTFilter keep the smoothed primary and secondary ADs that
		/// addPtCalibrationPoint stores as a new calibration point. cpuTempFilter gives the
		/// filtered CPU temperature that is recorded.
		/// </summary>
		private RCFilter cpuTempFilter = new RCFilter(300.0);
		private RCFilter adPTFilter = new RCFilter(60.0);
        private RCFilter secAdPTFilter = new RCFilter(60.0);

        /// <summary>
        /// These are read only by reportNoise.
        /// </summary>
        private NoiseMeasurer preNoiseMeasurer = new NoiseMeasurer(noiseTimeConstant);
        private NoiseMeasurer splitNoiseMeasurer = new NoiseMeasurer(noiseTimeConstant);
        private NoiseMeasurer heaterNoiseMeasurer = new NoiseMeasurer(noiseTimeConstant);
        private NoiseMeasurer postNoiseMeasurer = new NoiseMeasurer(noiseTimeConstant);
        private NoiseMeasurer errNoiseMeasurer = new NoiseMeasurer(noiseTimeConstant);

        /// <summary>
        /// Shared between postDetectorDynCalData, which writes them, and isChunkBetter, which reads
        /// them. The bool tells whether the time has been set at all.
        /// </summary>
        private double timeLastChunkReport;
        private bool hasTimeLastChunkReport;

		/// <summary>
		/// Non-null from ReportScanStarted until ReportScanEnded or ReportScanAborted.
		/// ReportScanEnded uses its start temperature and start time to build the finished scan.
		/// </summary>
		private ScanData currentScan = null;
        /// <summary>
        /// Caches device info block 0 so that range checks do not read the device each time.
        /// Setting it to null forces the next GetCachedInfoString to read again.
        /// </summary>
        private string cachedInfoString;

        /// <summary>
        /// Every Trig method passes its job to this one serializer rather than running the work on
        /// the caller's thread.
        /// </summary>
        private JobSerializer m_jobSerializer = new JobSerializer();


        private static int dbgCounter = 0;
        /// <summary>
        /// Each instance takes the next value of the static counter, so the first server gets 1 and
        /// the second gets 2.
        /// </summary>
        int dbgId = ++dbgCounter;

		/// <summary>
		/// rpcInfo must exist before setTimeStart, and device and bathRegulator must be set before
		/// init(), because init builds components that read them.
		/// </summary>
		public BathSupervisorServer(ThermostatServerDevice device, ReceiverSocket receiver):
			base(receiver)
		{
			this.device = device;
			this.bathRegulator = device.BathRegulatorRPC;
			this.idDevice = device.IdDevice;
			this.rpcInfo = createExtensiveRPCInfo(device.BathRegulatorRPC, device.IdDevice);
			setTimeStart(this.rpcInfo.timeStart);

			// Subscribed before init(), so a range override change at any later point triggers a
			// platinum data resend.
			m_criticalTempRangeOverrideManager.RangeOverrideChanged += new EventHandler(criticalTempRangeOverrideManager_RangeOverrideChanged);

			init();
		}

		internal TrackedMonitor SyncRoot
		{
			get { return device.SyncRoot;}
		}

		/// <summary>
		/// Builds and starts the components that make up the server and only then registers the
		/// listener, so no callback can arrive before a field it uses is assigned.
		/// </summary>
		private void init()
		{
			// Sets the nominal resistance and full-scale reference of the secondary and room
			// sensors to 100 before any readings are converted.
			secondaryPtData.r0 = 100.0;
			secondaryPtData.rFullRef = 100.0;
			secondaryPtEvaluator = new SecondaryPtEvaluator(secondaryPtData);

			roomPtData.r0 = roomPtData.rFullRef = 100.0;

			// Runs first so that the regulation parameter DataSets exist and hold only known keys
			// before updateRegulationParameters reads them a few lines later.
			initDataSet();
			containedDevicesListener = new ContainedDevicesListener(this);
			bathListener = new BathListener(this);
			ptDataListener = new PtDataListener(this);
			pumpModeListener = new PumpModeListener(this);
			regulationParametersListener = new RegulationParametersListener(this);
			boxNtcRegulationListener = new BoxNtcRegulationListener(this);
			gainSelector = new RtGainSelector(this);
            bathMeasurer = new BathMeasurer(this, device.AdvancedLogger);
			absoluteBathRegulator = new AbsoluteBathRegulator(this);
			coolerRegulator = new CoolerRegulator(this);
			heatsinkRegulator = new HeatsinkRegulator(this);
			overflowController = new OverflowController(this);
			pumpController = new PumpController(this);
			preThermostatManager = new PreThermostatManager(this);
            watchdog = new ThermostatWatchdog(this, device.AdvancedLogger);
			nudger = new Nudger(this);
			stabilityMonitor = new StabilityMonitor(this);
			adResetter = new ADResetter(this);
			vacuumPumpManager = new VacuumPumpManager(this);
			temperatureRangeCalibrator = new TemperatureRangeCalibrator(this);
            // The pressure monitor is bound to the room pressure sensor DataSet. secondaryPtAd
            // uses its HasSensor value to decide how the fourth channel is read.
            m_roomPressureMonitor = new PressureDataMonitor(this, "persistentData.publicData.roomPressureSensor");

            DataSet thermostatData = device.thermostatData;
			// Loads the stored parameters into the two regulators before they are started.
			absoluteBathRegulator.updateRegulationParameters(thermostatData.getDataSet("persistentData.publicData.regulationParameters.absoluteBathParameters"));
			coolerRegulator.updateRegulationParameters(thermostatData.getDataSet("persistentData.publicData.regulationParameters.coolerParameters"));

            m_noiser = new Noiser(this);

			// The gain selector, measurer, cooler regulator, prethermostat, watchdog and vacuum
			// pump manager start here. The absolute bath regulator is only started by
			// initialize().
			gainSelector.start();
			bathMeasurer.start();
			coolerRegulator.start();
			preThermostatManager.Start();
			watchdog.start();
			vacuumPumpManager.Start();
			// The RT parameter function must be created before setRTParametersFunction hands it to
			// the calibrator.
			createRTParametersFunction();
			setRTParametersFunction();

            // The last stored final temperature, or null if none was stored, lets the overflow
            // controller compensate from the start.
            double? temperatureAtLastShutdown = this.GuessTemperatureAtShutdown();
            overflowController.addInitialShiftCompensation(temperatureAtLastShutdown);

			// Registered last, so callbacks only begin once every component above exists. They
			// still return early until initialize() sets m_enableReceive.
			bathRegulator.addListener(bathListener);
		    gainSelector.InitiateShortcircuitProcedure();
		}

        /// <summary>
        /// Reads the final temperature that StartLinearScan, ContinueLinearScan and
        /// ReportTargetTemperatureSet persist. It returns null when the value is undefined.
        /// </summary>
        private double? GuessTemperatureAtShutdown()
        {
            CDouble optionalFinalTemperature =  device.ThermostatData.getFloat("persistentData.publicData.finalTemperature");
            return CDouble.ToNullable(optionalFinalTemperature);
        }

        internal void InitLoggers(IDetailedLogger stdLogger, IDetailedLogger advancedLogger)
        {
            bathMeasurer.Logger = advancedLogger;
            watchdog.Logger = advancedLogger;
        }

		/// <summary>
		/// Two nulls count as equal and one null does not. Values of different runtime types are
		/// unequal. Only float and integer values are compared by content; any other type returns
		/// false, so SetParameters replaces it each time.
		/// </summary>
		private bool areEqual(Value value1, Value value2)
		{
			if (value1 == null)
			{
				return value2 == null;
			}
			if (value2 == null)
			{
				return false;
			}

			if (value1.GetType() != value2.GetType())
			{
				return false;
			}

			if (value1 is FloatValue)
			{
                // Compared with ==, so two NaN floats count as different and get replaced.
                return ((FloatValue)value1).Get() == ((FloatValue)value2).Get();
			}

			if (value1 is IntegerValue)
			{
				return CInteger.areEqual(((IntegerValue)value1).Get(), ((IntegerValue)value2).Get());
			}

			return false;
		}

		/// <summary>
		/// Removes each key of currentData that defaultData lacks. The keys are copied to an array
		/// first, so removing values does not disturb the loop.
		/// </summary>
		private void RemoveLeftovers(DataSet currentData, DataSet defaultData)
		{
			string[] keys = currentData.getKeys();
			foreach (string key in keys)
			{
				if (!defaultData.exists(key))
				{
					currentData.removeValue(key);
				}
			}
		}

		/// <summary>
		/// Makes sure both parameter DataSets exist and are filled in. It then builds fresh default
		/// sets and strips stored keys that the defaults no longer contain.
		/// </summary>
		private void initDataSet()
		{
			DataSet thermostatData = device.thermostatData;

			DataSet absPars =DataSetUtil.addDataSet(thermostatData, "persistentData.publicData.regulationParameters.absoluteBathParameters");
			AbsoluteBathRegulator.initializeParameterData(absPars);
			DataSet coolerPars = DataSetUtil.addDataSet(thermostatData, "persistentData.publicData.regulationParameters.coolerParameters");
			CoolerRegulator.initializeParameterData(coolerPars);

			// The throwaway sets hold only the defaults and serve purely as the reference list of
			// keys that may remain.
			DataSet temp = new DataSet();
			AbsoluteBathRegulator.initializeParameterData(temp);
			RemoveLeftovers(absPars, temp);

			DataSet temp2 = new DataSet();
			CoolerRegulator.initializeParameterData(temp2);
			RemoveLeftovers(coolerPars, temp2);
		}

		/// <summary>
		/// Starts an RPC server opener on the given socket provider, advertising this server with
		/// rpcInfo.
		/// </summary>
		internal void startOpener(SocketProvider provider)
		{
			RPCServerOpener opener = new RPCServerOpener(provider, this, this.rpcInfo);
			opener.Start();
		}


		/// <summary>
		/// The listener is removed first so that no callback reaches components while they are
		/// being stopped. close() is called after every component has stopped.
		/// </summary>
		internal void stop()
		{
			bathRegulator.removeListener(bathListener);
			absoluteBathRegulator.stop();
			coolerRegulator.stop();
			bathMeasurer.stop();
			gainSelector.stop();

			close();
		}

		/// <summary>
		/// Returns AbsTime.Undefined when the device has no regulator proxy; otherwise it converts
		/// through the current proxy.
		/// </summary>
		internal AbsTime ToAbsTime(double time)
		{
			var regulationDevice = device.BathRegulatorRPC;
			if (regulationDevice == null)
			{
				return AbsTime.Undefined;
			}

			return regulationDevice.toAbsTime(time);
		}

		internal AbsoluteBathRegulator AbsoluteBathRegulator
		{
			get { return this.absoluteBathRegulator; }
		}

		internal CoolerRegulator CoolerRegulator
		{
			get { return this.coolerRegulator; }
		}
		
		internal BathMeasurer BathMeasurer
		{
			get { return this.bathMeasurer; }
		}

		internal HeatsinkRegulator HeatsinkRegulator
		{
			get { return this.heatsinkRegulator; }
		}

		internal RtGainSelector GainSelector
		{
			get { return this.gainSelector; }
		}

		internal ThermostatWatchdog Watchdog
		{
			get { return this.watchdog; }
		}

		internal StabilityMonitor StabilityMonitor
		{
			get { return this.stabilityMonitor; }
		}

		internal OverflowController OverflowController
		{
			get { return this.overflowController; }
		}

		internal PumpController PumpController
		{
			get { return this.pumpController; }
		}

		internal PreThermostatManager PreThermostatManager
		{
			get { return this.preThermostatManager;}
		}

		/// <summary>
		/// Brings regulation live: it starts the absolute regulator, resends the gain, and sends a
		/// zero post-regulation convolution. It then loads the diff coupler time constant,
		/// subscribes to the configuration values, and enables data reception last.
		/// </summary>
		internal void initialize()
		{		
			this.absoluteBathRegulator.start();

			this.gainSelector.resendGain();
			// Sends a convolution of zeros so the device starts from a known post-regulation
			// filter before any PID values arrive.
			this.transmitNullRegulation();
			DataSet thermostatData = device.thermostatData;

			// A missing or invalid stored tau is passed to Unexpected.exception and does not stop
			// initialization.
			try
			{
				double tau =  thermostatData.getRawFloat("persistentData.publicData.diffCoupler.tau");
				DiffCoupler diffCoupler = bathMeasurer.getDriftDiffCoupler();
				diffCoupler.setTimeConstant(tau);
			}
			catch (DataSetException dse)
			{
				Unexpected.exception(dse);
			}

            UpdatePrethermostatRegulation();
			try
			{
				// Each subscription links a subtree of the public data to the method that pushes
				// it to the device or to a component. A DataSetException here skips the remaining
				// subscriptions but still enables reception.
				DataSet publicData = thermostatData.getDataSet("persistentData.publicData");
				publicData.getValue("containedDevices").subscribe(containedDevicesListener);
				publicData.getValue("platinum").subscribe(ptDataListener);
				publicData.getValue("pumpMode").subscribe(pumpModeListener);
				publicData.getValue("regulation.post").ValueChanged.Add(new ValueChangedEventHandler(PIDParametersChanged));
				publicData.getValue("regulationParameters").subscribe(regulationParametersListener);
				publicData.getValue("boxNtcRegulation").subscribe(boxNtcRegulationListener);
				publicData.getValue("fuseSettings").ValueChanged.Add(new ValueChangedEventHandler(fuseSettings_ValueChanged));
				publicData.getValue("fanSettings").ValueChanged.Add(new ValueChangedEventHandler(fanSettings_ValueChanged));
				
				publicData.getValue("enableElectronicsTemperatureWatchdog").ValueChanged.Add(new ValueChangedEventHandler(enableElectronicsTemperatureWatchdog_ValueChanged));
				publicData.getValue("enableHardwareMonitor").ValueChanged.Add(new ValueChangedEventHandler(hardwareMonitorSettings_ValueChanged));
			}
			catch (DataSetException dse)
			{
				Unexpected.exception(dse);
			}

			// Set last, so the first recorded sample comes after regulation defaults and
			// subscriptions are in place.
			m_enableReceive = true;
		}

		/// <summary>
		/// Holds the read lock and assigns idDevice1..idDeviceN to slot1..slotN. Slots from N+1 up
		/// to slot4 are set to null.
		/// </summary>
		internal void setContainedDevices()
		{
			try
			{
				DataSet thermostatData = device.thermostatData;
				DataSet containedDevices = thermostatData.getDataSet("persistentData.publicData.containedDevices");

                using (containedDevices.Lock(LockType.READ))
                {
                    int numDevices = containedDevices.getRawInteger("numDevices"); 

                    for (int i = 0; i < numDevices; i++)
                    {
                        string idDevice = containedDevices.getString("idDevice" + (i + 1));
                        string slotName = "slot" + (i + 1);
                        ContainerManager.setContainedDevice(device, idDevice, slotName);
                    }

                    // With numDevices = 2, slots 3 and 4 are cleared. With 4 or more, this loop
                    // does nothing.
                    for (int i = numDevices; i < 4; i++)
                    {
                        string slotName = "slot" + (i + 1);
                        ContainerManager.setContainedDevice(device, null, slotName);
                    }
                }
			}
			catch (DataSetException dse)
			{
				Unexpected.exception(dse);
			}
		}

		/// <summary>
		/// Interpolates linearly between the cold and hot values and clamps at the ends. With 5 at
		/// 20 °C and 15 at 80 °C, 50 °C gives 5 + 10 × 30 / 60 = 10, 10 °C gives 5, and 90 °C gives
		/// 15. A disabled hot point, a NaN temperature or equal temperatures return the cold value.
		/// </summary>
		private double interpolate(double valLow, double tempLow, double valHigh, double tempHigh, bool enableHigh, double temp)
		{
			if (!enableHigh)
			{
				return valLow;
			}
			if (double.IsNaN(temp))
			{
				return valLow;
			}
			double tempRange = tempHigh - tempLow;
			if (tempRange == 0)
			{
				return valLow;
			}
			if (temp < tempLow)
			{
				return valLow;
			}
			if (temp > tempHigh)
			{
				return valHigh;
			}
			return valLow + (valHigh - valLow)*(temp - tempLow) / tempRange;
		}

		/// <summary>
		/// Chooses the PID values for the current bath temperature and pump state, sends them, and
		/// records the temperature in pidResendMonitor. It runs on PID configuration changes and
		/// when the bath has moved enough.
		/// </summary>
		internal void sendPIDParameters()
		{
			try
			{
				double bathTemp = bathMeasurer.getBathTemperature(AbsTime.Undefined);
				DataSet thermostatData = device.thermostatData;

                double pValue, iValue, dValue;
				DataSet regulation = thermostatData.getDataSet("persistentData.publicData.regulation.post");
                using (regulation.Lock(LockType.READ))
                {
                    // The slow PID set applies only when the pump runs slow and slow.enable is
                    // true. In that mode the absolute regulator also gets slow.absRegP as its P
                    // override.
                    bool slowMode = pumpController.IsPumpSpeedLow;
                    bool slowEnable = regulation.getRawBoolean("slow.enable");
                    if (slowMode && slowEnable != false)
                    {
                        DataSet slowPID = regulation.getDataSet("slow.PID");
                        pValue = slowPID.getRawFloat("p");
                        iValue = slowPID.getRawFloat("i");
                        dValue = slowPID.getRawFloat("d");

                        CDouble optionalAbsRegP = regulation.getFloat("slow.absRegP");
                        absoluteBathRegulator.setPOverride(optionalAbsRegP);
                    }
                    else
                    {
                        // cold
                        DataSet coldPID = regulation.getDataSet("cold.PID");
                        double pCold = coldPID.getRawFloat("p");
                        double iCold = coldPID.getRawFloat("i");
                        double dCold = coldPID.getRawFloat("d");
                        double tempCold = regulation.getRawFloat("cold.temperature");

                        // hot
                        DataSet hotPID = regulation.getDataSet("hot.PID");
                        double pHot = hotPID.getRawFloat("p");
                        double iHot = hotPID.getRawFloat("i");
                        double dHot = hotPID.getRawFloat("d");
                        double tempHot = regulation.getRawFloat("hot.temperature");

                        // With the hot point disabled, the cold values are sent unchanged at every
                        // temperature.
                        bool enableHot = regulation.getRawBoolean("hot.enable");
                        pValue = interpolate(pCold, tempCold, pHot, tempHot, enableHot, bathTemp);
                        iValue = interpolate(iCold, tempCold, iHot, tempHot, enableHot, bathTemp);
                        dValue = interpolate(dCold, tempCold, dHot, tempHot, enableHot, bathTemp);

                        // Leaving slow mode clears the P override, so the absolute regulator
                        // returns to its own P.
                        absoluteBathRegulator.setPOverride(null);
                    }
                }

				// The last argument is true only on the first send of this server's lifetime.
				device.BathRegulatorRPC.setRegulationPostPID((float)pValue, (float)iValue, (float)dValue, !hasPIDBeenSent);

				// Set after the RPC call, so a send that throws RPCException leaves the flag and
				// the resend monitor unchanged.
				hasPIDBeenSent = true;
				pidResendMonitor.Set(Double.NaN, bathTemp);
			}
			catch (RPCException)
			{
			}
			catch (DataSetException dse)
			{
				Unexpected.exception(dse);
			}
		}

		void PIDParametersChanged(object source, ValueChangedEventArgs e)
		{
			sendPIDParameters();
		}

		/// <summary>
		/// Reads info block 0 from the device on first use and serves the cached string after that.
		/// </summary>
		string GetCachedInfoString()
		{
			string info = cachedInfoString;
			if (info == null)
			{
				info = cachedInfoString = device.BathRegulatorRPC.readInfo(0);
			}
			return info;
		}

		/// <summary>
		/// Accepts a range only when both values are valid numbers, min &lt; max, min lies in [0,
		/// 1) and max in (0, 1]. So (0, 1) and (0.2, 0.8) pass, while (0.8, 0.2) and (0.5, 1.2)
		/// fail.
		/// </summary>
		private bool IsPtADRangeValid(double ptMinAD, double ptMaxAD)
		{
			if (!DoubleUtilities.IsValid(ptMinAD) || !DoubleUtilities.IsValid(ptMaxAD))
			{
				return false;
			}

			if (ptMinAD >= ptMaxAD)
			{
				return false;
			}

			if (ptMinAD < 0 || ptMinAD >= 1)
			{
				return false;
			}

			if (ptMaxAD <= 0 || ptMaxAD > 1)
			{
				return false;
			}

			return true;
		}

		/// <summary>
		/// Writes the AD limits into the device info block only when they differ from what is
		/// stored, comparing the four-decimal strings. An invalid range is ignored.
		/// </summary>
		private void SetFlashPtRange(double ptMinAD, double ptMaxAD)
		{
			if (IsPtADRangeValid(ptMinAD, ptMaxAD))
			{
				string ptMinADString = DoubleUtilities.toString(ptMinAD, "#.0000");
				string ptMaxADString = DoubleUtilities.toString(ptMaxAD, "#.0000");
				string info = GetCachedInfoString();
				string oldMinAD = DeviceUtil.lookupInfoData(info, "adPtMin");
				string oldMaxAD = DeviceUtil.lookupInfoData(info, "adPtMax");
				if (ptMinADString != oldMinAD || ptMaxADString != oldMaxAD)
				{
					// When the cached copy differs, the block is read again before writing, so a
					// stale cache alone does not cause a write.
					cachedInfoString = null;
					info = GetCachedInfoString();
					oldMinAD = DeviceUtil.lookupInfoData(info, "adPtMin");
					oldMaxAD = DeviceUtil.lookupInfoData(info, "adPtMax");
					if (ptMinADString != oldMinAD || ptMaxADString != oldMaxAD)
					{
						info = DeviceUtil.setData(info, "adPtMin", ptMinADString);
						info = DeviceUtil.setData(info, "adPtMax", ptMaxADString);
						device.BathRegulatorRPC.writeInfo(0, info);
						// The cache is dropped after writing, so the next read fetches the updated
						// block from the device.
						cachedInfoString = null;
					}
				}
			}
		}

		/// <summary>
		/// Sends the platinum AD limits and watchdog flags. The limits start at the full 0..1
		/// range, may be replaced by hardware defaults, and are then only narrowed by the
		/// configured and critical overrides. Any exception is handed to ExceptionManager.
		/// </summary>
		internal void SendPtRangeData()
		{
			try
			{
				DataSet thermostatData = device.thermostatData;
				DataSet rangeCheck = thermostatData.getDataSet("persistentData.publicData.platinum.rangeCheck");

				double ptLowTemperature = rangeCheck.getRawFloat("lowTemperatureLimit");
				double ptHighTemperature = rangeCheck.getRawFloat("highTemperatureLimit");

				this.Watchdog.SetRange(ptLowTemperature, ptHighTemperature);


				double adMin = 0.0;
				double adMax = 1.0;

				// Stays −1 unless a configured or critical override applies, in which case it
				// becomes 0 before being sent.
				int numRestarts = -1;

                bool enableHardwareDefault = rangeCheck.getRawBoolean("enableHardwareDefault");
                // The defaults come from a newly constructed BathData, not from the calibrated
                // bathData. These limits are also written to the device info block through
                // SetFlashPtRange.
                if (enableHardwareDefault)
                {
                     var emptyBathData = new BathData();
                     adMin = emptyBathData.ptData.calculatePtAd(ptLowTemperature);
                     adMax = emptyBathData.ptData.calculatePtAd(ptHighTemperature); 

                     this.SetFlashPtRange(adMin, adMax);
                }

                bool enableOverride = rangeCheck.getRawBoolean("enableOverride");
				// Overrides can only narrow the range, through Max on the lower bound and Min on
				// the upper. If adMin is 0 and lowOverride maps to AD 0.3, adMin becomes 0.3.
				// Enabling overrides sets numRestarts to 0 even when neither limit is defined.
				if (enableOverride)
				{
                    if (rangeCheck.isDefined("lowOverride"))
                    {
                        double? optionalLowOverride = CDouble.ToNullable(rangeCheck.getFloat("lowOverride"));
                        if (optionalLowOverride.HasValue)
                        {
                            double lowOverride = optionalLowOverride.Value;
                            adMin = Math.Max(bathData.ptData.calculatePtAd(lowOverride), adMin);
                        }
                    }

                    if (rangeCheck.isDefined("highOverride"))
                    {
                        double? optionalHighOverride = CDouble.ToNullable(rangeCheck.getFloat("highOverride"));
                        if (optionalHighOverride.HasValue)
                        {
                            double highOverride = optionalHighOverride.Value;
                            adMax = Math.Min(bathData.ptData.calculatePtAd(highOverride), adMax);
                        }
                    }


					numRestarts = 0;
				}

                // The critical range narrows further in the same way. If adMin is 0.3 and the
                // critical lower limit maps to 0.25, adMin stays 0.3.
                RangeEx criticalTempRangeOverride = m_criticalTempRangeOverrideManager.RangeOverride;
                
                DoubleEx optionalLower = criticalTempRangeOverride.Lower;
                if (optionalLower.Valid)
                {
                    adMin = Math.Max(adMin, bathData.ptData.calculatePtAd(criticalTempRangeOverride.Lower.Value));
                    numRestarts = 0;
                }
                

                DoubleEx optionalUpper = criticalTempRangeOverride.Upper;
                if (optionalUpper.Valid)
                {
                    adMax = Math.Min(adMax, bathData.ptData.calculatePtAd(criticalTempRangeOverride.Upper.Value));
                    numRestarts = 0;
                }

				// The restart count is sent only to devices that report this method. The AD range
				// itself is sent to all of them.
				if (device.BathRegulatorRPC.implements("setNumPtRangeRestarts"))
				{
					device.BathRegulatorRPC.setNumPtRangeRestarts(numRestarts);
				}
				device.BathRegulatorRPC.setAdPtRange(adMin, adMax);

				// Each software watchdog check is switched on or off from its own rangeCheck flag.
				bool enableSoftwareDefault = rangeCheck.getRawBoolean("enableSoftwareDefault");
				Watchdog.EnablePtRangeCheck = enableSoftwareDefault;

				bool enableSecondaryPtWatchdog = rangeCheck.getRawBoolean("enableSecondaryPtWatchdog");
				Watchdog.EnableSlavePtRangeCheck = enableSecondaryPtWatchdog;

				bool enableSecondaryPtDiscrepancyWatchdog = rangeCheck.getRawBoolean("enableSecondaryPtDiscrepancyWatchdog");
				Watchdog.EnableSlavePtDiscrepancyCheck = enableSecondaryPtDiscrepancyWatchdog;

				bool enableRefWatchdog = rangeCheck.getRawBoolean("enableRefWatchdog");
				Watchdog.EnablePtRefVoltageCheck = enableRefWatchdog;
			}
			catch (Exception e)
			{
				ExceptionManager.UnexpectedException(e);
			}
		}

		/// <summary>
		/// Sends the platinum auto-calibration settings and the isothermal watchdog limits, then
		/// sends the range data. SendPtRangeData still runs after a DataSetException or
		/// RPCException here.
		/// </summary>
		internal void DoSendPtData()
		{
			try
			{
				DataSet thermostatData = device.thermostatData;

				DataSet pt = thermostatData.getDataSet("persistentData.publicData.platinum");
				DataSet autoCalibration = pt.getDataSet("autoCalibration");

				int nPTReports = autoCalibration.getRawInteger("nPTReports");
				int nPTSamples = autoCalibration.getRawInteger("nPTSamples");
				int nRefSamples = autoCalibration.getRawInteger("nRefSamples");
				int switchDelay = autoCalibration.getRawInteger("switchDelay");
				double ratio = autoCalibration.getRawFloat("ratio");
				bool polynom = autoCalibration.getRawBoolean("polynom");
				device.BathRegulatorRPC.setPtAutoCalibration(nPTReports, nPTSamples, nRefSamples, switchDelay, ratio, polynom);
				// The multiplex config goes only to devices that report SetSlavePtMultiplexConfig,
				// using the same sample count and switch delay.
				if (device.BathRegulatorRPC.implements("SetSlavePtMultiplexConfig"))
				{
					device.BathRegulatorRPC.SetSlavePtMultiplexConfig(nPTSamples, switchDelay);
				}

				double maxIsothermalStdDev = pt.getRawFloat("maxIsothermalStdDev");
				Watchdog.MaxIsothermalStdDev = maxIsothermalStdDev;

				bool enableIsothermalStdDevWatchdog = pt.getRawBoolean("enableIsothermalStdDevWatchdog");
				Watchdog.EnableIsothermalStdDevCheck = enableIsothermalStdDevWatchdog;
			}
			catch (DataSetException dse)
			{
				Unexpected.exception(dse);
			}
			catch (RPCException)
			{
			}

            this.SendPtRangeData();
		}

		/// <summary>
		/// Hands DoSendPtData to the job serializer. PtDataListener and the critical range event
		/// both come through here.
		/// </summary>
		internal void TrigSendPtData()
		{
			m_jobSerializer.Trig(new ThreadStart(DoSendPtData));
		}

        /// <summary>
        /// The returned handle comes from the override manager. Its change event then resends the
        /// platinum range through TrigSendPtData.
        /// </summary>
        internal PersistentHandle AddCriticalTemperatureRangeOverride(RangeEx range)
        {
            return m_criticalTempRangeOverrideManager.AddOverride(range);
        }

        void criticalTempRangeOverrideManager_RangeOverrideChanged(object sender, EventArgs e)
        {
            this.TrigSendPtData();
        }

		/// <summary>
		/// Each Do…Settings method reads one flag from the public data and applies it to the
		/// watchdog. Each is paired with a Trig method that passes it to m_jobSerializer, and a
		/// ValueChanged handler from initialize() calls that Trig method.
		/// </summary>
		internal void DoSetFuseSettings()
		{
			DataSet thermostatData = device.thermostatData;
			DataSet fuseData = thermostatData.getDataSet("persistentData.publicData.fuseSettings");
			bool enableFuseWatchdog = fuseData.getRawBoolean("enableFuseWatchdog");
			Watchdog.EnableFuseCheck = enableFuseWatchdog;
		}
		
		private void TrigSetFuseSettings()
		{
		    m_jobSerializer.Trig(new ThreadStart(DoSetFuseSettings));
		}

		internal void DoSetFanSettings()
		{
			DataSet thermostatData = device.thermostatData;
			DataSet fanData = thermostatData.getDataSet("persistentData.publicData.fanSettings");
			bool enableFanWatchdog = fanData.getRawBoolean("enableFanWatchdog");
			enableFanWatchdog = false;
			Watchdog.EnableFanCheck = enableFanWatchdog;
		}
		
		private void TrigSetFanSettings()
		{
		    m_jobSerializer.Trig(new ThreadStart(DoSetFanSettings));
		}

		internal void DoSetElectronicsTempWatchdogSettings()
		{
			DataSet thermostatData = device.thermostatData;
			bool enableElectronicsTemperatureWatchdog = thermostatData.getRawBoolean("persistentData.publicData.enableElectronicsTemperatureWatchdog");
			Watchdog.EnableElectronicsTemperatureCheck = enableElectronicsTemperatureWatchdog;
		}
		
		private void TrigSetElectronicsTempWatchdogSettings()
		{
		    m_jobSerializer.Trig(new ThreadStart(DoSetElectronicsTempWatchdogSettings));
		}

		internal void DoSetHardwareMonitorSettings()
		{
			DataSet thermostatData = device.thermostatData;
			bool enableHardwareMonitor = thermostatData.getRawBoolean("persistentData.publicData.enableHardwareMonitor");
			Watchdog.EnabledHardwareMonitor = enableHardwareMonitor;
		}
		
		private void TrigSetHardwareMonitorSettings()
		{
		    m_jobSerializer.Trig(new ThreadStart(DoSetHardwareMonitorSettings));
		}

		/// <summary>
		/// Sends the box NTC PID triple from the DataSet to the regulator as floats. An
		/// RPCException is ignored, and a DataSetException is reported as unexpected.
		/// </summary>
		internal void sendBoxNtcRegulationData()
		{
			try
			{
				DataSet thermostatData = device.thermostatData;
				DataSet boxNtcRegulation = thermostatData.getDataSet("persistentData.publicData.boxNtcRegulation");

				TAM3BathRegulatorRPC bathRegulator = device.BathRegulatorRPC;
				bathRegulator.setBoxNtcRegulatorPID(
					(float)(boxNtcRegulation.getRawFloat("PID.p")),
					(float)(boxNtcRegulation.getRawFloat("PID.i")),
					(float)(boxNtcRegulation.getRawFloat("PID.d"))
					);
			}
			catch (DataSetException dse)
			{
				Unexpected.exception(dse);
			}
			catch (RPCException)
			{
			}
		}

		/// <summary>
		/// Reads the integer pump mode and passes it to the pump controller unchanged.
		/// </summary>
		internal void setPumpMode()
		{			
			try
			{
				DataSet thermostatData = device.thermostatData;
				int pumpMode = thermostatData.getRawInteger("persistentData.publicData.pumpMode");
				pumpController.setMode(pumpMode);
			}
			catch (DataSetException dse)
			{
				Unexpected.exception(dse);
			}
		}


		/// <summary>
		/// Builds the Seebeck, tau and RT U offset functions of temperature from the private
		/// calibration vector, each a degree-2 polynomial interpolator, and wraps them in
		/// CachedRTParametersFunction.
		/// </summary>
		private void createRTParametersFunction()
		{
			try
			{
				DataSet thermostatData = device.thermostatData;
				VectorValue temperatureCalibrationVector =  thermostatData.getVector("persistentData.privateData.temperatureCalibrationVector");

				TemperatureFunction seebeckFunction = new TemperaturePolynomialInterpolator(temperatureCalibrationVector, "postDetectorDynPars.seebeck", 2);
				TemperatureFunction tauFunction = new TemperaturePolynomialInterpolator(temperatureCalibrationVector, "postDetectorDynPars.tau", 2);
				TemperatureFunction rtUOffsetFunction = new TemperaturePolynomialInterpolator(temperatureCalibrationVector, "postDetectorDynPars.rtUOffset", 2);
				
				rtParametersFunction =  new CachedRTParametersFunction(this, seebeckFunction, tauFunction, rtUOffsetFunction);
			}
			catch (DataSetException dse)
			{
				Unexpected.exception(dse);
			}
		}

		/// <summary>
		/// Evaluates the three temperature functions for a given temperature and returns the
		/// results in one RTParameters object owned by this instance.
		/// </summary>
		class CachedRTParametersFunction: RTParametersFunction
		{
			BathSupervisorServer owner;
			private TemperatureFunction seebeckFunction;
			private TemperatureFunction tauFunction;
			private TemperatureFunction rtUOffsetFunction;

			private RTParameters rtParameters = new RTParameters();
			
			private double timeLastRetrieve;
			private double tempLastRetrieve;


			internal CachedRTParametersFunction(BathSupervisorServer owner,
				TemperatureFunction seebeckFunction,
				TemperatureFunction tauFunction,
				TemperatureFunction rtUOffsetFunction)
			{	
				this.owner = owner;
				this.seebeckFunction = seebeckFunction;
				this.tauFunction = tauFunction;
				this.rtUOffsetFunction = rtUOffsetFunction;
			}




			/// <summary>
			/// The same RTParameters instance is refilled on each call, so a caller that keeps the
			/// reference will see the values of later calls.
			/// </summary>
			public RTParameters getParameters(double temperature)
			{	
				bool needsUpdate = true;	// useful for deactivated optimization.
				if (needsUpdate)
				{
					rtParameters.seebeck = seebeckFunction.getValue(temperature);
					rtParameters.tau = tauFunction.getValue(temperature);
					rtParameters.rtUOffset = rtUOffsetFunction.getValue(temperature);
					tempLastRetrieve = temperature;
					timeLastRetrieve = AbsTime.GetDoubleAbsoluteTime();
				}

				return rtParameters;
			}
		}

		/// <summary>
		/// The calibrator gets the RT parameter function only when the calibration vector has
		/// entries; otherwise its function is cleared. Either way the measurer is soft-reset so it
		/// picks up the change.
		/// </summary>
		internal void setRTParametersFunction()
		{
			try
			{
				DataSet thermostatData = device.thermostatData;
				VectorValue temperatureCalibrationVector =  thermostatData.getVector("persistentData.privateData.temperatureCalibrationVector");
				if (temperatureCalibrationVector.Count > 0)
				{
					bathMeasurer.getRtCalibrator().setRTParametersFunction(rtParametersFunction);
				}
				else
				{
					bathMeasurer.getRtCalibrator().clearRTParametersFunction();
				}
				
				bathMeasurer.trigSoftReset();
			}
			catch (DataSetException dse)
			{
				Unexpected.exception(dse);
			}
		}
		/// <summary>
		/// Sends a two-entry convolution built from zeros, then zero PID values with the first-send
		/// flag set.
		/// </summary>
		private void transmitSpikeRegulation()
		{
			try
			{
				double[] a = new double[2];
				a[0] = 0.0;
				IntIntConvolutor.IntConvolutionArray convolutionArray = IntIntConvolutor.calculateIntConvolutionArray(a);
				transmitInt16Array(convolutionArray.array);
				bathRegulator.setRegulationPostConvolution(convolutionArray.shift, 2 , 1, 1);	// Supposes the first index to be zero.
				bathRegulator.setRegulationPostPID(0,0,0, true);
			}
			catch (RPCException)
			{
			}
		}

		/// <summary>
		/// Sends the integer form of a zero two-entry convolution in blocks, then sets the post
		/// convolution shift and sizes. An RPCException is ignored.
		/// </summary>
		private void transmitNullRegulation()
		{
			try
			{
				double[] a = new double[2];
				IntIntConvolutor.IntConvolutionArray convolutionArray = IntIntConvolutor.calculateIntConvolutionArray(a);
				transmitInt16Array(convolutionArray.array);
				bathRegulator.setRegulationPostConvolution(convolutionArray.shift, 2 , 1, 1);	// Supposes the first index to be zero.
			}
			catch (RPCException)
			{
			}
		}

        /// <summary>
        /// Copies the stored prethermostat enable flag into the cooler regulator. Both initialize()
        /// and the EnablePrethermostatRegulation setter call it.
        /// </summary>
        private void UpdatePrethermostatRegulation()
        {
            try
            {
                DataSet thermostatData = device.thermostatData;
                DataSet prethermostat = thermostatData.getDataSet("persistentData.publicData.prethermostat");
                bool enableRegulation = prethermostat.getRawBoolean("enableRegulation");
                this.CoolerRegulator.RegulatePrethermostat = enableRegulation;         
            }
            catch (DataSetException dse)
            {
                Unexpected.exception(dse);
            }

        }

        static ILogger dbgLogger = LoggerManager.GetLogger(typeof(BathSupervisorServer));

		/// <summary>
		/// idDevice must parse as an int, or int.Parse throws. The server id is that number plus
		/// 0x20000, so "5" gives 131077.
		/// </summary>
		private static ExtensiveRPCInfo createExtensiveRPCInfo(TAM3BathRegulatorRPC bathRegulator, string idDevice)
		{
			ExtensiveRPCInfo info = new ExtensiveRPCInfo();
			info.idProduct = RPCIds.PID_TAM2_THERMOSTAT_SUPERVISOR;
			info.version = 0x00010000;
			info.rpcProtocolVersion = 0x00010001;
			info.location = 2;
			info.slot = 0;
			int idDeviceInt = int.Parse(idDevice);
			info.idRPCServer = idDeviceInt + 0x20000;
			info.timeStart = AbsTime.Now;
			// When a regulator exists, its start time replaces the local time, so both RPC servers
			// report the same start.
			if (bathRegulator != null)
			{
				info.timeStart = bathRegulator.getExtensiveRPCInfo().timeStart;
			}
			return info;
		}

		
		
		internal void goLowGain()
		{
			this.gainSelector.goLowGain();
		}

		/// <summary>
		/// Rejects NaN and both infinities. setPtConstants uses it to keep the old constants when
		/// the solver returns such a value.
		/// </summary>
		private bool isDoubleOk(double value)
		{
			if (Double.IsNaN(value) || Double.IsInfinity(value))
			{
				return false;
			}

			return true;
		}

		/// <summary>
		/// Stores new low and high platinum temperature limits under a write lock. A maximum above
		/// 152.0 throws inside the try and is reported as a failed action. The values are written
		/// into the platinum subtree, which PtDataListener is subscribed to.
		/// </summary>
		internal void SetPtWatchdogRange(double minTemperature, double maxTemperature)
		{
		    try
		    {
		        if (maxTemperature > 152.0)
                {
                    throw new ArgumentException("Max temperature exceeds the maximum allowed value", "maxTemperature");
                } 

		        DataSet safetyData = device.ThermostatData.getDataSet("persistentData.publicData.platinum.rangeCheck");
		        using (safetyData.Lock(LockType.WRITE))
		        {
		            safetyData.setFloat("lowTemperatureLimit", minTemperature);
		            safetyData.setFloat("highTemperatureLimit", maxTemperature);
		        }

		        device.AdvancedActionSuccess(String.Format("Set the Pt Watchdog range to {0} - {1} ", minTemperature, maxTemperature));
		    }
		    catch (Exception e)
		    {
                device.AdvancedActionFailure(String.Format("Failed to set the Pt Watchdog range to {0} - {1}", minTemperature, maxTemperature), e );
            }
		}

		/// <summary>
		/// A null correction becomes an empty array. An invalid r0 or offset returns without
		/// changing anything. Otherwise the calibrated constants are replaced, the measurer is
		/// fully reset, and the absolute regulator restarts its approach on the new scale.
		/// </summary>
		internal void setPtConstants(double r0, double adOffset, double[] higherOrderCorrection)
		{
			if (higherOrderCorrection == null)
			{
				higherOrderCorrection = new double[0];
			}

			if (!isDoubleOk(r0) || !isDoubleOk(adOffset))
			{
				return;
			}

			bathData.ptData.offset = adOffset;
			bathData.ptData.r0 = r0;
			bathData.ptData.setHigherOrderCorrection(higherOrderCorrection, 0, higherOrderCorrection.Length);
		    bathMeasurer.trigFullReset();

            absoluteBathRegulator.resetApproach();
		}

		/// <summary>
		/// Same input rules as setPtConstants, but only secondaryPtData is updated and no component
		/// is reset.
		/// </summary>
		private void SetSlavePtConstants(double r0, double adOffset, double[] higherOrderCorrection)
		{
			if (higherOrderCorrection == null)
			{
				higherOrderCorrection = new double[0];
			}

            if (!DoubleUtilities.IsValid(r0) || !DoubleUtilities.IsValid(adOffset))
            {
                return;
            }

            this.secondaryPtData.offset = adOffset;
            this.secondaryPtData.r0 = r0;
            this.secondaryPtData.setHigherOrderCorrection(higherOrderCorrection, 0, higherOrderCorrection.Length);
		}

		private void restartCoupler()
		{
		}

		private void killCoupler()
		{
		}

		private void runTrainer()
		{
		}

		internal double getTargetTemperature(double time)
		{
			return this.absoluteBathRegulator.GetTargetTemperature(time);
		}

		internal void addPendingNudgeSequence(TemperatureNudgeSequence nudgeSequence)
		{
			this.nudger.addNudgeSequence(nudgeSequence);
		}
		
		internal void removeNudgeSequence(TemperatureNudgeSequence nudgeSequence)
		{
			this.nudger.removeNudgeSequence(nudgeSequence);
		}

		/// <summary>
		/// Resends the PID values when pidResendMonitor reports that the bath temperature has moved
		/// far enough since the last send.
		/// </summary>
		private void pollTemperatureChange(double time, double temperature)
		{
			if (this.pidResendMonitor.shouldResend(time, temperature))
			{
				sendPIDParameters();
			}
		}

		/// <summary>
		/// Raised from ReportPtT with each calibrated platinum temperature.
		/// </summary>
		internal event TemperatureHandler OnPtT;
		/// <summary>
		/// Passes each RT temperature to the absolute regulator, stability monitor, gain selector
		/// and heatsink regulator, in that order, then records it and reports it as the inflow
		/// temperature.
		/// </summary>
		internal void reportRtT(double time, double rtT)
		{
			absoluteBathRegulator.onRtT(time, rtT);
			stabilityMonitor.inputTemperature(time, rtT);
			gainSelector.inputRtT(time, rtT);
			AbsTime absTime = bathRegulator.toAbsTime(time);
			heatsinkRegulator.InputActualBathTemperature(absTime, rtT);
			this.device.rtTHistory.Append(absTime, rtT);

            device.ReportInflowTemperature(absTime, rtT);
		}

		/// <summary>
		/// The calibrated temperature goes to the event subscribers, the measurer, the overflow
		/// controller, the gain selector and the absolute regulator. The watchdog gets both the
		/// calibrated and the stock-constant value.
		/// </summary>
		private void ReportPtT(double time, double ptT, double uncorrectedPtT)
		{
			// Copying the delegate to a local keeps the null check and the call on the same
			// subscriber list.
			TemperatureHandler handler = this.OnPtT;
			if (handler != null)
			{
				handler.Invoke(time, ptT);
			}
			bathMeasurer.pushToPt(time, ptT);
			overflowController.inputPtT(time, ptT);
			this.gainSelector.inputPtT(time, ptT);
		    absoluteBathRegulator.OnPtT(time, ptT);
            watchdog.inputPtReadout(time, ptT, uncorrectedPtT);
		}
	

		internal void ReportPostDetectorADTarget(double time, double adTarget)
		{
			AbsTime absTime = bathRegulator.toAbsTime(time);
			device.postDetectorADTargetHistory.Append(absTime, adTarget);
		}

        internal void ReportCoolerDA(AbsTime time, double daPeltier, double daAdditionalHeater, double daPeltierFan)
        {
            device.peltierDAHistory.Append(time, daPeltier);
            device.additionalHeaterDAHistory.Append(time, daAdditionalHeater);
            device.peltierFanDAHistory.Append(time, daPeltierFan);
        }

		/// <summary>
		/// The offset is recorded in the history and also set as the device's current post-detector
		/// U offset value.
		/// </summary>
		internal void ReportRtUOffset(double time, double rtUOffset)
		{
			AbsTime absTime = bathRegulator.toAbsTime(time);
			device.rtUOffsetHistory.Append(absTime, rtUOffset);
			device.postDetectorUOffsetSetter.Set(rtUOffset);
		}

        internal void ReportCouplerTau(double time, double couplerTau)
        {
            AbsTime absTime = bathRegulator.toAbsTime(time);
            device.couplerTauHistory.Append(absTime, couplerTau);
        }

		internal void ReportStdDev(double time, double stdDevRtT, double stdDevBathT)
		{
			AbsTime absTime = bathRegulator.toAbsTime(time);
            device.stdDevRtTemperatureHistory.Append(absTime, stdDevRtT);
            device.stdDevBathAverageTemperatureHistory.Append(absTime, stdDevBathT);
		}

        internal void ReportPostDetectorDynEstimate(double time, double seebeck, double tau)
        {
            device.postDetectorSeebeckSetter.Set(seebeck);
            device.postDetectorTauSetter.Set(tau);
        }

		/// <summary>
		/// The end time is the start plus the duration, so a scan starting at 1000 with duration
		/// 3600 ends at 4600. The scan flag is set and currentScan stored before observers are
		/// notified.
		/// </summary>
		internal void ReportScanStarted(double time, double startTemperature, double duration, double finalTemperature)
		{
			AbsTime timeAbs = bathRegulator.toAbsTime(time);
			AbsTime endTime = AbsTime.FromDouble(timeAbs.ToDouble() + duration);
			device.thermostatData.setBoolean("persistentData.publicData.isScanActive", true);
			this.currentScan = new ScanData(startTemperature, finalTemperature, timeAbs, endTime);
			OnScanStarted(time, startTemperature, duration, finalTemperature);
			device.DeviceImpl.ReportScanStarted(currentScan);
		}		

		/// <summary>
		/// Builds the finished scan from the stored start temperature and start time plus the
		/// actual end. Without a stored scan, null is reported. currentScan is cleared before the
		/// notifications.
		/// </summary>
		internal void ReportScanEnded(double time, double finalTemperature)
		{
			AbsTime timeAbs = bathRegulator.toAbsTime(time);
			
			ScanData scanData = null;
			if (this.currentScan != null)
			{
				scanData = new ScanData(this.currentScan.StartTemperature, finalTemperature, this.currentScan.StartTime, timeAbs);
			}
			this.currentScan = null;
			OnScanEnded(time, finalTemperature);
			device.thermostatData.setBoolean("persistentData.publicData.isScanActive", false);
			device.DeviceImpl.ReportScanEnded(scanData);
		}
	
		/// <summary>
		/// Clears the scan state and flag without building a ScanData. The device implementation is
		/// told with no argument.
		/// </summary>
		internal void ReportScanAborted(double time)
		{
			this.currentScan = null;
			OnScanAborted(time);
			device.thermostatData.setBoolean("persistentData.publicData.isScanActive", false);
			device.DeviceImpl.ReportScanAborted();
		}
	
		/// <summary>
		/// Persists the target as finalTemperature, which GuessTemperatureAtShutdown reads after a
		/// restart.
		/// </summary>
		internal void ReportTargetTemperatureSet(AbsTime time, double temperature)
		{
            device.thermostatData.setFloat("persistentData.publicData.finalTemperature", temperature);
			device.DeviceImpl.ReportTargetTemperatureSet(time, temperature);
		}

		/// <summary>
		/// Reaching the target sets the watchdog's isothermal state.
		/// </summary>
		internal void ReportTargetTemperatureReached(AbsTime time, double temperature)
		{
			device.DeviceImpl.ReportTargetTemperatureReached(time, temperature);
            watchdog.IsThermostatIsothermal = true;
		}

		private bool shouldCollectAdditionalData()
		{
			return true;
		}

		/// <summary>
		/// The pump speed is updated before the PID resend check, so sendPIDParameters sees the
		/// current pump state when it picks between slow and normal PID.
		/// </summary>
		internal void reportBathT(double time, double bathT)
		{
            pumpController.updatePumpSpeed(time);
            pollTemperatureChange(time, bathT);

			this.stabilityMonitor.inputFilteredTemperature(time, bathT);

			device.bathTemperature.Set(bathT);
			AbsTime absTime = bathRegulator.toAbsTime(time);
			device.tempHistory.Append(absTime, bathT);
			device.bathAverageTemperatureHistory.Append(absTime, bathT);

			device.ReportAverageTemperature(absTime, bathT);
		}
	
		internal void ReportFilteredPtT(double time, double filteredPtT)
		{
			AbsTime absTime = bathRegulator.toAbsTime(time);
            device.filtPtTHistory.Append(absTime, filteredPtT);
		}
		


		public override string GetIdDevice()
		{
			return idDevice;
		}

		public override void rangeCalBeginDescription()
		{
		}

		public override void rangeCalAppendBeginDescription()
		{
		}

		public override void rangeCalAddTemperature(double temperature)
		{
		}

        /// <summary>
        /// Opens a text log file for the range calibration. If creation throws, the exception is
        /// passed to Unexpected.exception and null is returned, so a calibration may start without
        /// a log.
        /// </summary>
        private CalibrationLog CreateRangeCalibrationLog()
        {
            try
            {
                return new TextFileCalibrationLog(@"c:\RangeCalibrationLog.txt", false);
            }
            catch (Exception e)
            {
                Unexpected.exception(e);
                return null;
            }
        }

        public override void rangeCalEndDescriptionAndExecute()
		{
		}

        internal void StartTemperatureRangeCalibration(TemperatureRangeCalibrator.Description description, bool append)
        {
        }

        internal string[] GetTemperatureRangeIdCalibrateeCandidates()
        {
            return temperatureRangeCalibrator.GetIdCalibrateeCandidates();
        }

        internal bool IsPerformingTemperatureRangeCalibration
        {
            get { return temperatureRangeCalibrator.IsCalibrating; }
        }

        /// <summary>
        /// Lists the point's temperature followed by its enabled calibration kinds, separated by
        /// commas. A point with Pt and Calorimeters set gives "&lt;temperature&gt; °C:
        /// Pt,Calorimeters".
        /// </summary>
        private string ScheduledPointToString(ScheduledSystemCalibrationPoint pt)
        {
            StringBuilder res = new StringBuilder();

            res.AppendFormat("{0} °C: ", DoubleUtilities.toString(pt.Temperature));
            bool first = true;
            if (pt.CalibratePt)
            {
                if (!first)
                {
                    res.Append(",");
                }
                res.Append("Pt");
                first = false;
            }

            if (pt.CalibrateThermostat)
            {
                if (!first)
                {
                    res.Append(",");
                }
                res.Append("Thermostat");
                first = false;
            }

            if (pt.CalibrateCalorimeters)
            {
                if (!first)
                {
                    res.Append(",");
                }
                res.Append("Calorimeters");
                first = false;
            }

            if (pt.CalibrateHeatflow)
            {
                if (!first)
                {
                    res.Append(",");
                }
                res.Append("Heatflow");
                first = false;
            }

            return res.ToString();
        }

        internal ScheduledSystemCalibrationPoint[] GetTemperatureRangeCalibrationSchedule()
        {
            return temperatureRangeCalibrator.GetSchedule();
        }
        
        /// <summary>
        /// Adds the point to the calibrator's schedule and reports success or the exception as an
        /// advanced action.
        /// </summary>
        internal void EnqueueTemperatureCalibration(ScheduledSystemCalibrationPoint pt)
        {
            try
            {
                this.temperatureRangeCalibrator.EnqueuePoint(pt);
                this.device.AdvancedActionSuccess("Enqueued temperature calibration point: " + ScheduledPointToString(pt));
            }
            catch (Exception e)
            {
                this.device.AdvancedActionFailure("Failed to enqueue temperature calibration point: " + ScheduledPointToString(pt), e);
            }
        }

        internal void RemoveTemperatureCalibration(int indexPoint, ScheduledSystemCalibrationPoint pt)
        {
            try
            {
                this.temperatureRangeCalibrator.RemovePoint(indexPoint, pt);
                this.device.AdvancedActionSuccess("Removed temperature calibration point: " + ScheduledPointToString(pt));
            }
            catch (Exception e)
            {
                this.device.AdvancedActionFailure("Failed to remove temperature calibration point: " + ScheduledPointToString(pt), e);
            }
        }

        internal void ModifyTemperatureCalibration(int indexPoint, ScheduledSystemCalibrationPoint oldPt, ScheduledSystemCalibrationPoint modifiedPt)
        {
            this.temperatureRangeCalibrator.ModifyPoint(indexPoint, oldPt, modifiedPt);
        }

        /// <summary>
        /// Refuses to start while a calibration runs or when the schedule is empty. On success it
        /// reports the whole schedule, one point per line.
        /// </summary>
        internal void StartTemperatureRangeCalibration(string[] idDevices, bool append)
        {
            try
            {
                if (this.temperatureRangeCalibrator.IsCalibrating)
                {
                    throw new InvalidOperationException("Cannot start a new calibration while one is in progress");
                }

                var schedule = this.temperatureRangeCalibrator.GetSchedule();
                if (schedule.Length == 0)
                {
                    throw new InvalidOperationException("No schedule has been added");
                }

                CalibrationLog log = CreateRangeCalibrationLog();
                this.temperatureRangeCalibrator.Start(idDevices, append, log);
                StringBuilder message = new StringBuilder("Temperature range calibration started.");
                for (int i = 0; i < schedule.Length; i++)
                {
                    message.Append("\n");
                    ScheduledSystemCalibrationPoint cur = schedule[i];
                    string text = this.ScheduledPointToString(cur);
                    message.Append(text);
                }
                device.AdvancedActionSuccess(message.ToString());
            }
            catch (Exception e)
            {
                this.device.AdvancedActionFailure("Failed to start a temperature range calibration", e);
            }
        }

        internal void NotifyTemperatureRangeCalibrationScheduleChanged()
        {
            device.DeviceImpl.ReportTemperatureRangeCalibrationScheduleChanged();
        }

        /// <summary>
        /// Abort and completion both replace the calibrator with a new one, which drops the old
        /// schedule, and then tell the device the schedule changed.
        /// </summary>
        private void RefreshTemperatureRangeCalibrator()
        {
            this.temperatureRangeCalibrator = new TemperatureRangeCalibrator(this);
            NotifyTemperatureRangeCalibrationScheduleChanged();
        }
        
        internal void NotifyTemperatureRangeCalibrationAborted()
        {
            RefreshTemperatureRangeCalibrator();
        }

        internal void NotifyTemperatureRangeCalibrationDone()
        {
            RefreshTemperatureRangeCalibrator();
        }

		/// <summary>
		/// Aborts the current calibrator if one exists. The abort is expected to lead to
		/// NotifyTemperatureRangeCalibrationAborted, which replaces it.
		/// </summary>
		public override void stopTemperatureRangeCalibration()
		{
		    try
		    {
		        if (this.temperatureRangeCalibrator != null)
		        {
		            this.temperatureRangeCalibrator.Abort();
                    device.AdvancedActionSuccess("Temperature range calibration stopped.");
				}
			}
			catch (Exception e)
			{
				device.AdvancedActionFailure("Failed to stop temperature range calibration.", e);
			}
		}
		
		public override void startEstimatorCalibration()
		{
		}

		public override void stopEstimatorCalibration()
		{
		}

		

		/// <summary>
		/// Aborts any running reset first, so a new reset always starts from a clean state.
		/// </summary>
		public override void startADReset()
		{
			this.adResetter.abortReset();
			this.adResetter.startReset();
		}

		public override void abortADReset()
		{
			this.adResetter.abortReset();
		}

        internal bool IsHeatsinkActivationUseful
        {
            get { return this.heatsinkRegulator.IsActivationUseful; }
        }

		internal void DoSetTargetTemperature(double temperature, bool coaxCalorimeters, HeatsinkId[] idHeatsinks)
		{
			this.absoluteBathRegulator.setTargetTemperature(temperature, coaxCalorimeters, idHeatsinks);
		}

        /// <summary>
        /// Changes the target through the absolute regulator and reports success or failure as a
        /// user action.
        /// </summary>
        internal void SetTargetTemperature(double temperature, bool coaxCalorimeters, HeatsinkId[] idHeatsinks)
        {
            try
            {
                DoSetTargetTemperature(temperature, coaxCalorimeters, idHeatsinks);
                this.device.ActionSuccess(string.Format("Target temperature changed to {0} °C, coaxCalorimeters: {1}", temperature, coaxCalorimeters));
            }
            catch (Exception e)
            {
                this.device.ActionFailure(string.Format("Failed to change target temperature to {0} °C, coaxCalorimeters: {1}", temperature, coaxCalorimeters), e);
            }
        }

		/// <summary>
		/// The RPC entry point, which does not coax calorimeters and passes no heatsinks.
		/// </summary>
		public override void setTargetTemperature(double temperature)
		{
		    bool calorimetersCoax = false;
			this.SetTargetTemperature(temperature, calorimetersCoax, null);
		}

		internal void SampleTargetTemperature()
		{
			this.absoluteBathRegulator.SampleTargetTemperature();
		}

		/// <summary>
		/// Writes duration, end, start and the derived speed under one write lock. Going from 25 to
		/// 35 over 3600 gives 10/3600 per time unit, or 10 per hour when speedInHours is set.
		/// </summary>
		private void setScan(DataSet scanData, double startTemp, double endTemp, double duration, bool speedInHours)
		{
			double speed;
			using (scanData.Lock(LockType.WRITE))
			{
				scanData.setFloat("duration", duration);
				scanData.setFloat("end", endTemp);
				scanData.setFloat("start", startTemp);
				speed = (endTemp - startTemp) / duration;
				if (speedInHours)
				{
					speed *= 3600.0;
				}
				scanData.setFloat("speed", speed);
			}
		}

		/// <summary>
		/// Sets the four active scan fields to null under one lock, so readers do not see a partly
		/// cleared scan.
		/// </summary>
		internal void clearActiveScan()
		{
			try
			{
				DataSet activeTempScan = device.thermostatData.getDataSet("volatileData.publicData.activeTemperatureScan");
				using (activeTempScan.Lock(LockType.WRITE))
				{
					activeTempScan.setFloat("duration", null);
					activeTempScan.setFloat("end", null);
					activeTempScan.setFloat("start", null);
					activeTempScan.setFloat("speed", null);
				}
			}
			catch (DataSetException dse)
			{
				Unexpected.exception(dse);
			}
		}

		/// <summary>
		/// Starts a linear scan and records it twice: temperatureScan gets the speed per time unit
		/// and activeTemperatureScan the speed per hour. The target is persisted and the measurer
		/// is soft-reset.
		/// </summary>
		internal void StartLinearScan(double temperature, double duration, bool activateHeatsinkRegulators, HeatsinkId[] idHeatsinks)
		{
			// Read before the scan starts, so the recorded start is the target in effect before
			// this call.
			double startingTemp = this.absoluteBathRegulator.getFinalTemperature();
			try
			{
				this.absoluteBathRegulator.StartLinearScan(temperature, duration, activateHeatsinkRegulators, idHeatsinks);
				this.device.ActionSuccess(string.Format("Temperature scan to {0} °C started, with duration {1}, activateHeatsinkRegulators: {2}", temperature, NumberConvert.DoubleToString(duration, @"## dd ## hh ## mm ## ss"), activateHeatsinkRegulators));
				DataSet scanData = device.thermostatData.getDataSet("volatileData.publicData.temperatureScan");
				setScan(scanData, startingTemp, temperature, duration, false);
				DataSet activeScanData = device.thermostatData.getDataSet("volatileData.publicData.activeTemperatureScan");
				setScan(activeScanData, startingTemp, temperature, duration, true);
				// Persisted for GuessTemperatureAtShutdown, as with a plain target change.
				device.thermostatData.setFloat("persistentData.publicData.finalTemperature", temperature);
				bathMeasurer.trigSoftReset();
			}
			catch (Exception exc)
			{
				this.device.ActionFailure(string.Format("Failed to start temperature scan to {0} °C, activateHeatsinkRegulators: {1}", temperature, activateHeatsinkRegulators), exc);
			}
		}

		public override void startLinearScan(double temperature, double duration)
		{
		    bool activateHeatsinkRegulators = false;
			this.StartLinearScan(temperature, duration, activateHeatsinkRegulators, null);
		}

		/// <summary>
		/// Resumes a scan from a given start time and temperatures, with heatsink regulators off.
		/// The scan records, persisted target and reset are the same as in StartLinearScan.
		/// </summary>
		public void ContinueLinearScan(AbsTime timeStartScan, double startTemperature, double endTemperature, double duration)
		{
			try
			{
			    bool activateHeatsinkRegulators = false;
				this.absoluteBathRegulator.StartLinearScan(timeStartScan, startTemperature, endTemperature, duration, activateHeatsinkRegulators, null);
				this.device.ActionSuccess(string.Format("Temperature scan to {0} °C has been continued.", endTemperature));
				DataSet scanData = device.thermostatData.getDataSet("volatileData.publicData.temperatureScan");
				setScan(scanData, startTemperature, endTemperature, duration, false);
				DataSet activeScanData = device.thermostatData.getDataSet("volatileData.publicData.activeTemperatureScan");
				setScan(activeScanData, startTemperature, endTemperature, duration, true);
				device.thermostatData.setFloat("persistentData.publicData.finalTemperature", endTemperature);
				bathMeasurer.trigSoftReset();
			}
			catch (Exception exc)
			{
				this.device.ActionFailure(string.Format("Failed to continue temperature scan to {0} °C", endTemperature), exc);
			}
		}

		public bool IsTemperatureValid(double temperature)
		{
			return this.absoluteBathRegulator.IsSetPointTemperatureOk(temperature);
		}

		public DoubleRange ValidTemperatureRange
		{
			get
			{
				return this.absoluteBathRegulator.ValidTemperatureRange;
			}
		}

		/// <summary>
		/// Starts the oscillation and stores its period and amplitude. When either is zero or
		/// negative, both stored values are set to null.
		/// </summary>
		public override void startHarmonicOscillation(double period, double amplitude)
		{
			try
			{
				this.absoluteBathRegulator.startHarmonicOscillation(period, amplitude);
				DataSet harmonicData = device.thermostatData.getDataSet("volatileData.publicData.harmonic");	
				using (harmonicData.Lock(LockType.WRITE))
				{
					if (period > 0 && amplitude > 0)
					{
						harmonicData.setFloat("period", period);
						harmonicData.setFloat("amplitude", amplitude);
					}
					else
					{
						harmonicData.setFloat("period", null);
						harmonicData.setFloat("amplitude", null);
					}
				}
				this.device.ActionSuccess(string.Format("Harmonic oscillation started, with amplitude {0} °C and period {1} s", amplitude, period));
			}
			catch (Exception exc)
			{
				this.device.ActionFailure("Failed to start harmonic oscillation.", exc);
			}
		}

		/// <summary>
		/// The getter reads the stored flag. The setter stores the flag first and then switches the
		/// overflow controller's full-output override to match.
		/// </summary>
		internal bool OverflowPumpOverride
		{
			get
			{
				DataSet stateData = device.thermostatData.getDataSet("volatileData.publicData.stateData");
				return stateData.getRawBoolean("isOverflowPumpActive");
			}
			set
			{
				try
				{
					DataSet stateData = device.thermostatData.getDataSet("volatileData.publicData.stateData");
					stateData.setBoolean("isOverflowPumpActive", value);
					this.overflowController.setFullOutputOverride(value);
					this.device.AdvancedActionSuccess(value ? "Overflow pump started manually." : "Overflow pump stopped manually.");
				}
				catch (Exception exc)
				{
					this.device.AdvancedActionFailure(value ? "Failed to start overflow pump manually" : "Failed to stopt overflow pump manually", exc);
				}
			}
		}

		public override void setOverflowPump(bool on)
		{
			this.OverflowPumpOverride = on;
		}

		/// <summary>
		/// Clears the overflow controller's pending volume and reports the result.
		/// </summary>
		internal void ResetOverflowPump()
		{
			try
			{
				this.overflowController.ClearPendingVolume();
				this.device.AdvancedActionSuccess("Overflow pump reset.");
			}
			catch (Exception exc)
			{
				this.device.AdvancedActionFailure("Failed to reset overflow pump", exc);
			}
		}

		internal bool ImplementsVacuumPump
		{
			get { return this.vacuumPumpManager.ImplementsVacuumPump; }
		}

		/// <summary>
		/// Setting the value switches the vacuum pump manager. Success is reported as a user action
		/// and failure as an advanced action.
		/// </summary>
		internal bool VacuumPumpActive
		{
			get
			{
				return this.vacuumPumpManager.Active;
			}
			set
			{
				try
				{
					this.vacuumPumpManager.Active = value;
					this.device.ActionSuccess(value ? "Vacuum pump was activated." : "Vacuum pump was deactivated.");
				}
				catch (Exception exc)
				{
					this.device.AdvancedActionFailure(value ? "Failed to activate vacuum pump" : "Failed to deactivate vacuum pump", exc);
				}
			}
		}


		/// <summary>
		/// Stores the current smoothed ADs as a calibration point for the measured temperature,
		/// first removing any point within 2 °C of it. With existing points at 25.0, 27.5 and 28.5
		/// and a new one at 26.0, the first two are removed and 28.5 stays.
		/// </summary>
		private void addPtCalibrationPoint(double measuredTemperature)
		{
		    double lastAdPT = this.adPTFilter.Get();
		    if (!DoubleUtilities.IsValid(lastAdPT))
		    {
                throw new InvalidOperationException("Insufficient data when adding Pt calibration point.");
		    }

		    double lastSecAdPT = this.secAdPTFilter.Get();

		    VectorValue calibrationPoints = device.thermostatData.getVector("persistentData.privateData.platinum.calibrationPoints");

		    using (calibrationPoints.Lock(LockType.WRITE))
		    {
                // The loop runs from the end, so RemoveAt does not shift entries that have not
                // been checked yet.
                for (int i = calibrationPoints.Count; --i >= 0; )
                {
                    DataSet currentPoint = ((DataSet)calibrationPoints[i]);
                    double temperature = currentPoint.getRawFloat("temperature");
                    if (System.Math.Abs(temperature - measuredTemperature) < 2.0)
                    {
                        calibrationPoints.RemoveAt(i);
                    }
                } 

                // Add a new point:
                DataSet newPoint = new DataSet();
                calibrationPoints.Add(newPoint);
                newPoint.setFloat("temperature", measuredTemperature);
                newPoint.setTime("timeLastCalibration", AbsTime.Now.ToDouble());
                newPoint.setFloat("ad", lastAdPT);
                // The secondary AD is stored only when valid and strictly between 0.4 and 0.99, so
                // a value of 0.3 leaves the point without secAD.
                if (DoubleUtilities.IsValid(lastSecAdPT))
                {
                    if (lastSecAdPT > 0.4 && lastSecAdPT < 0.99)
                    {
                        newPoint.setFloat("secAD", lastSecAdPT);
                    }
                }
            }
		}

        private PtCalibrationPoint ParsePrimaryCalibrationPoint(DataSet entry)
        {
            double temperature = entry.getRawFloat("temperature");
            double ad = entry.getRawFloat("ad");

            return new PtCalibrationPoint(temperature, ad);
        }

        /// <summary>
        /// Collects points that have a temperature, under a read lock. Entries that fail to parse
        /// or have an invalid temperature are skipped silently.
        /// </summary>
        private PtCalibrationPoint[] GetPrimaryPtCalibrationPoints()
        {
            DataSet thermostatData = device.thermostatData;
            VectorValue calibrationPoints = thermostatData.getVector("persistentData.privateData.platinum.calibrationPoints");

            using (calibrationPoints.Lock(LockType.READ))
            {
                int numPoints = calibrationPoints.Count;
                List<PtCalibrationPoint> retPoints = new List<PtCalibrationPoint>();

                for (int i = 0; i < numPoints; i++)
                {
                    DataSet currentPoint = ((DataSet)calibrationPoints[i]);

                    if (currentPoint.exists("temperature"))
                    {
                        try
                        {
                            PtCalibrationPoint pt = ParsePrimaryCalibrationPoint(currentPoint);
                            if (DoubleUtilities.IsValid(pt.Temperature))
                            {
                                retPoints.Add(pt);
                            }
                        }
                        catch (DataSetException)
                        {
                        }
                    }
                }

                return retPoints.ToArray();
            }
        }

		/// <summary>
		/// Fits the calibrated platinum constants to the stored points. With none it resets to r0
		/// 100 and offset 0. With one it solves only r0. With more it solves r0, offset and
		/// higher-order terms together.
		/// </summary>
		private void CalculateAndSetPrimaryPtConstants()
		{
			try
			{
				DataSet thermostatData = device.thermostatData;

                PtCalibrationPoint[] points = GetPrimaryPtCalibrationPoints();
                int numPoints = points.Length;
                if (numPoints == 0)
                {
                    setPtConstants(100.0, 0.0, null);
                    return;
                }
                    
                // With one point, the Newton solver adjusts r0 from 100 until that point's AD
                // gives its temperature. It runs at most 20 iterations with a step of 1e-4.
                if (numPoints == 1)
                {
                    var ptData = new PtData();
                    var singleEvaluator = new PrimaryPtEvaluator(ptData);
                    var calculatorFunction = new PtR0Evaluator(points[0].Temperature, points[0].AD, singleEvaluator, ptData);
                    var singleSolver = new NewtonRaphsonSolver(20);
                    double r0 = singleSolver.solve(calculatorFunction, 100.0, 1e-4);
                    setPtConstants(r0, 0, null);
                    return;
                }

				double[] wantedTemperatures = new double[numPoints];
				double[] adReadouts = new double[numPoints];
				for (int i = 0; i < numPoints; i++)
				{
                    var pair = points[i];
					wantedTemperatures[i] = pair.Temperature;
					adReadouts[i] = pair.AD;
				}

				// The degree starts at one less than the point count and is lowered to the
				// configured degree only when that is not higher. With 4 points and a configured 2
				// it is 2; with a configured 5 it stays 3.
				int numCorrectionDegree = numPoints - 1;
				string calibrationPolynomDegreePath = "persistentData.publicData.platinum.calibrationPolynomDegree";
				if (thermostatData.exists(calibrationPolynomDegreePath))
				{
					int desiredNumCorrectionDegree = thermostatData.getRawInteger(calibrationPolynomDegreePath);
					if (desiredNumCorrectionDegree <= numCorrectionDegree)
					{
						numCorrectionDegree = desiredNumCorrectionDegree;
					}
				}

				var newPtData = new PtData();
				var ptEvaluator = new PrimaryPtEvaluator(newPtData);
				var fullEvaluator = new PtFullEvaluator(wantedTemperatures, adReadouts, ptEvaluator, newPtData);
				MultiNewtonRaphsonSolver solver = new MultiNewtonRaphsonSolver(30);

				// One unknown per degree plus one: index 0 is r0, starting at 100, index 1 is the
				// offset, and the rest are the higher-order terms.
				double[] guessInitial = new double[numCorrectionDegree + 1];
				guessInitial[0] = 100.0;
				double[] guessDeltas = new double[numCorrectionDegree + 1];
				guessDeltas[0] = 1e-5;
				if (numCorrectionDegree > 0)
				{
					guessDeltas[1] = 1e-9;
				}
				// The higher-order steps shrink by 100 per order: index 2 gets 1e-13 and index 3
				// gets 1e-15.
				for (int i = 2; i <= numCorrectionDegree; i++)
				{
					guessDeltas[i] = 1e-9 * Math.Pow(100.0, -i);
				}

				
				double[] solution = solver.solve(fullEvaluator, guessInitial, guessDeltas);
				// The first two solution entries are r0 and offset. The rest become the correction
				// array, which is empty for a degree of 1.
				double[] higherOrder = new double[solution.Length-2];
				for (int i = 0; i + 2 < solution.Length; i++)
				{
					higherOrder[i] = solution[i + 2];
				}
				setPtConstants(solution[0], solution[1], higherOrder);

				// Prints each stored AD next to the AD the new constants predict, as a console
				// check of the fit.
				for (int i = 0; i < wantedTemperatures.Length; i++)
				{
					double ad = bathData.ptData.calculatePtAd(wantedTemperatures[i]);
					double wantedAd = adReadouts[i];
					Console.WriteLine("ad: " + wantedAd + " adCalc: " + ad);
				}
			}
			catch (DataSetException dse)
			{
				Unexpected.exception(dse);
			}
		}

        /// <summary>
        /// Uses the stored temperature when present. Otherwise it estimates the temperature from
        /// the primary AD with the current calibrated constants. With neither, it throws
        /// DataSetException, which the caller treats as "skip this entry".
        /// </summary>
        private PtCalibrationPoint ParseSecondaryCalibrationPoint(DataSet entry)
        {
            double secondaryAD = entry.getRawFloat("secAD");
            if (entry.exists("temperature"))
            {
                double temperature = entry.getRawFloat("temperature");
                return new PtCalibrationPoint(temperature, secondaryAD);
            }

            if (entry.exists("ad"))
            {
                double primaryAD = entry.getRawFloat("ad");
                double approximateTemperature = bathData.ptData.calculatePtT(primaryAD);
                if (DoubleUtilities.IsValid(approximateTemperature))
                {
                    return new PtCalibrationPoint(approximateTemperature, secondaryAD);
                }
            }

            throw new DataSetException("Entry could not be parsed");
        }

        /// <summary>
        /// Collects points that carry a secondary AD. The temperature may be derived from the
        /// primary AD, so the primary constants should be current when this runs.
        /// </summary>
        private PtCalibrationPoint[] GetSecondaryPtCalibrationPoints()
        {
            DataSet thermostatData = device.thermostatData;
            VectorValue calibrationPoints = thermostatData.getVector("persistentData.privateData.platinum.calibrationPoints");

            using (calibrationPoints.Lock(LockType.READ))
            {
                int numPoints = calibrationPoints.Count;
                List<PtCalibrationPoint> retPoints = new List<PtCalibrationPoint>();

                for (int i = 0; i < numPoints; i++)
                {
                    DataSet currentPoint = ((DataSet)calibrationPoints[i]);

                    if (currentPoint.exists("secAD"))
                    {
                        try
                        {
                            PtCalibrationPoint pt = ParseSecondaryCalibrationPoint(currentPoint);
                            if (DoubleUtilities.IsValid(pt.Temperature))
                            {
                                retPoints.Add(pt);
                            }
                        }
                        catch (DataSetException)
                        {
                        }
                    }
                }

                return retPoints.ToArray();
            }
        }

		/// <summary>
		/// Fits the secondary platinum constants like the primary fit, but with a 100 Ω full-scale
		/// reference and the secondary AD-to-resistance mapping.
		/// </summary>
		private void CalculateAndSetSecondaryPtConstants()
		{
			try
			{
				DataSet thermostatData = device.thermostatData;

                PtCalibrationPoint[] points = GetSecondaryPtCalibrationPoints();
                int numPoints = points.Length;
                if (numPoints == 0)
                {
                    SetSlavePtConstants(100.0, 0.0, null);
                    return;
                }

                if (numPoints == 1)
                {
                    var ptData = new PtData();
                    // rFullRef is set before the evaluator is built, so the fit uses the same
                    // reference as the live secondaryPtData.
                    ptData.rFullRef = 100.0;
                    var singleEvaluator = new SecondaryPtEvaluator(ptData);
                    var calculatorFunction = new PtR0Evaluator(points[0].Temperature, points[0].AD, singleEvaluator, ptData);
                    var singleSolver = new NewtonRaphsonSolver(20);
                    double r0 = singleSolver.solve(calculatorFunction, 100.0, 1e-4);
                    SetSlavePtConstants(r0, 0, null);
                    return;
                }

				double[] wantedTemperatures = new double[numPoints];
				double[] adReadouts = new double[numPoints];
				for (int i = 0; i < numPoints; i++)
				{
                    var pair = points[i];
					wantedTemperatures[i] = pair.Temperature;
					adReadouts[i] = pair.AD;
				}

				int numCorrectionDegree = numPoints - 1;
				string calibrationPolynomDegreePath = "persistentData.publicData.platinum.calibrationPolynomDegree";
				if (thermostatData.exists(calibrationPolynomDegreePath))
				{
					int desiredNumCorrectionDegree = thermostatData.getRawInteger(calibrationPolynomDegreePath);
					if (desiredNumCorrectionDegree <= numCorrectionDegree)
					{
						numCorrectionDegree = desiredNumCorrectionDegree;
					}
				}

				var newPtData = new PtData();
				newPtData.rFullRef = 100.0;
				var ptEvaluator = new SecondaryPtEvaluator(newPtData);
				var fullEvaluator = new PtFullEvaluator(wantedTemperatures, adReadouts, ptEvaluator, newPtData);
				MultiNewtonRaphsonSolver solver = new MultiNewtonRaphsonSolver(30);

				double[] guessInitial = new double[numCorrectionDegree + 1];
				guessInitial[0] = 100.0;
				double[] guessDeltas = new double[numCorrectionDegree + 1];
				guessDeltas[0] = 1e-5;
				if (numCorrectionDegree > 0)
				{
					guessDeltas[1] = 1e-9;
				}
				for (int i = 2; i <= numCorrectionDegree; i++)
				{
					guessDeltas[i] = 1e-9 * Math.Pow(100.0, -i);
				}

				double[] solution = solver.solve(fullEvaluator, guessInitial, guessDeltas);
				double[] higherOrder = new double[solution.Length-2];
				for (int i = 0; i + 2 < solution.Length; i++)
				{
					higherOrder[i] = solution[i + 2];
				}
				SetSlavePtConstants(solution[0], solution[1], higherOrder);

				for (int i = 0; i < wantedTemperatures.Length; i++)
				{
					double wantedTemperature = wantedTemperatures[i];
					// secondaryPtEvaluator shares secondaryPtData, so these printed temperatures
					// already use the constants just set.
					double calculatedTemperature = secondaryPtEvaluator.CalculatePtTFromPtAD(adReadouts[i]);
					Console.WriteLine("T: " + wantedTemperature + " T_calc: " + calculatedTemperature);
				}
			}
			catch (DataSetException dse)
			{
				Unexpected.exception(dse);
			}
		}

		/// <summary>
		/// The primary fit runs first, because secondary points without a stored temperature get
		/// theirs from the primary constants.
		/// </summary>
		internal void CalculateAndSetPtConstants()
		{
			CalculateAndSetPrimaryPtConstants();
			CalculateAndSetSecondaryPtConstants();
		}

		/// <summary>
		/// Adds the point and re-solves the constants under the platinum write lock, then drops to
		/// low gain. Success or failure is reported as an advanced action.
		/// </summary>
		public override void calibrateToMeasuredTemperature(double measuredTemperature)
		{
			try
			{
				DataSet platinum = device.thermostatData.getDataSet("persistentData.privateData.platinum");
				using (platinum.Lock(LockType.WRITE))
				{
					addPtCalibrationPoint(measuredTemperature);
					CalculateAndSetPtConstants();
					goLowGain();
				}
				device.AdvancedActionSuccess(string.Format("Absolute temperature calibrated at {0} °C", measuredTemperature));
			}
			catch (Exception e)
			{
				device.AdvancedActionFailure(string.Format("Failed to calibrate absolute temperature at {0} °C", measuredTemperature), e);
			}
		}

		/// <summary>
		/// Uses the named thermometer, or finds the only temperature reader that is not a TAM3
		/// thermostat. An unknown id, an unsuitable device, several candidates, none, or no valid
		/// average throws here. Otherwise it calibrates to the average taken with argument 600.0.
		/// </summary>
		internal void CalibratePTByThermometer(string idDeviceThermometer)
		{
			ICurrentTemperatureReader thermometer = null;
			if (idDeviceThermometer != null)
			{
				Device foundDevice = DeviceManager.Local.GetDeviceWithId(idDeviceThermometer);
				if (foundDevice == null)
				{
					throw new ArgumentException("Unknown idDevice");
				}
				if (!(foundDevice is ICurrentTemperatureReader))
				{
					throw new ArgumentException("Device with given id does not implement ICurrentTemperatureReader");
				}
				thermometer = (ICurrentTemperatureReader)foundDevice;
			}
			else
			{
				foreach (Device candidate in DeviceManager.Local.GetDevices())
				{
					if (!(candidate is TAM3ThermostatDevice) && candidate is ICurrentTemperatureReader)
					{
						if (thermometer != null)
						{
							throw new ArgumentException("More than one thermometer found. Please specify which one.");
						}
						thermometer = (ICurrentTemperatureReader)candidate;
					}
				}

				if (thermometer == null)
				{
					throw new ArgumentException("Could not find a thermometer");
				}
			}

			DoubleEx averageTemperature = thermometer.GetAverageTemperature(600.0);
			if (!averageTemperature.Valid)
			{
				throw new InvalidOperationException("Could not sample temperature");
			}
			calibrateToMeasuredTemperature(averageTemperature.Value);
		}

		internal void CalibrateSecondaryPtToPrimary()
		{
		}

		/// <summary>
		/// Maps an AD reading to a temperature, so the root finders can fit either sensor type
		/// through one interface.
		/// </summary>
		interface IPtEvaluator
		{
			double CalculatePtTFromPtAD(double ad);
		}

		class PrimaryPtEvaluator: IPtEvaluator
		{
			private PtData ptData;

			internal PrimaryPtEvaluator(PtData ptData)
			{
				this.ptData = ptData;
			}

            public double CalculatePtTFromPtAD(double ad)
			{
				return ptData.calculatePtT(ad);
			}
		}

		/// <summary>
		/// Converts the AD to resistance as (ad − 0.5 − offset) × 1000 and then to temperature. An
		/// AD of 0.6 with offset 0 gives 100 Ω.
		/// </summary>
		class SecondaryPtEvaluator: IPtEvaluator
		{
		    private PtData ptData;

			internal SecondaryPtEvaluator(PtData ptData)
			{
				this.ptData = ptData;
			}

            public double CalculatePtTFromPtAD(double ad)
			{
				const double U = 2.5;
				const double I = 0.005;

				double rpt = 2.0 * (ad-0.5 - ptData.offset) * U / I;
                double T = ptData.CalculatePtTFromRPT(rpt);
				return T;
			}
		}
		/// <summary>
		/// For the Newton solver, writes the candidate r0 into the shared PtData and returns wanted
		/// minus computed temperature, so the root is the r0 at which the averaged AD reads as the
		/// wanted temperature.
		/// </summary>
		private class PtR0Evaluator : SingleParameterFunction
		{
			private IPtEvaluator ptEvaluator;
			private PtData ptData;
			private double adPTAvg;
			private double wantedTemperature;

			internal PtR0Evaluator(double wantedTemperature, double adPTAvg, IPtEvaluator ptEvaluator, PtData ptData)
			{
				this.wantedTemperature = wantedTemperature;
				this.adPTAvg = adPTAvg;

				this.ptEvaluator = ptEvaluator;
				this.ptData = ptData;
			}

			public double evaluate(double r0)
			{
				ptData.r0 = r0;
				double temperature = ptEvaluator.CalculatePtTFromPtAD(adPTAvg);
				double res = wantedTemperature - temperature;
				return res;
			}
		}

		/// <summary>
		/// Writes r0, offset and correction terms from the guess into the shared PtData and returns
		/// one temperature residual per calibration point. The same buffer is reused on each
		/// evaluation.
		/// </summary>
		private class PtFullEvaluator : MultiParameterFunction
		{
			private IPtEvaluator ptEvaluator;
			private PtData ptData;
			private double[] wantedTemperatures;
			private double[] adReadouts;
			private double[] tmpEvalVec;

			internal PtFullEvaluator(double[] wantedTemperatures, double[] adReadouts, IPtEvaluator ptEvaluator, PtData ptData)
			{
				this.ptEvaluator = ptEvaluator;
				this.ptData = ptData;
				this.wantedTemperatures = wantedTemperatures;
				this.adReadouts = adReadouts;
				this.tmpEvalVec = new double[wantedTemperatures.Length];
			}

			public ErrorVector evaluate(double[] guess)
			{
				ptData.r0 = guess[0];
				ptData.offset = guess[1];
				ptData.setHigherOrderCorrection(guess, 2, guess.Length-2);

				for (int i = 0; i < wantedTemperatures.Length; i++)
				{
					double temperature = ptEvaluator.CalculatePtTFromPtAD(adReadouts[i]);
					double res = wantedTemperatures[i] - temperature;
					tmpEvalVec[i] = res;
				}
				return new ErrorVector(tmpEvalVec);
			}
		}



		/// <summary>
		/// When the contained-device list changes, reassigns the slots and tells the device
		/// implementation.
		/// </summary>
		class ContainedDevicesListener: ValueSubscriberAdapter
		{
			private BathSupervisorServer owner;

			internal ContainedDevicesListener(BathSupervisorServer owner)
			{
				this.owner = owner;
			}

			public override void  valueChanged(Value value, ValueChange change, AbsTime time)
			{
				owner.setContainedDevices();
				owner.device.DeviceImpl.ReportContainedDeviceSetChanged();
			}
		}
		
		/// <summary>
		/// Any change under the platinum subtree schedules a full platinum data and range resend.
		/// </summary>
		class PtDataListener: ValueSubscriberAdapter
		{
			private BathSupervisorServer owner;
			
			internal PtDataListener(BathSupervisorServer owner)
			{
				this.owner = owner;
			}
			
			public override void valueChanged(Value value, ValueChange change, AbsTime time)
			{
				owner.TrigSendPtData();
			}
		}

		class PumpModeListener: ValueSubscriberAdapter
		{
			private BathSupervisorServer owner;
			
			internal PumpModeListener(BathSupervisorServer owner)
			{
				this.owner = owner;
			}
			
			public override void valueChanged(Value value, ValueChange change, AbsTime time)
			{
				owner.setPumpMode();
			}
		}

		/// <summary>
		/// Reloads both regulators' parameter sets from the DataSet whenever anything under
		/// regulationParameters changes.
		/// </summary>
		class RegulationParametersListener: ValueSubscriberAdapter
		{
			private BathSupervisorServer owner;
			
			internal RegulationParametersListener(BathSupervisorServer owner)
			{
				this.owner = owner;
			}
			
			public override void valueChanged(Value value, ValueChange change, AbsTime time)
			{
                DataSet thermostatData = owner.device.thermostatData;
                DataSet absParameters = thermostatData.getDataSet("persistentData.publicData.regulationParameters.absoluteBathParameters");
                owner.absoluteBathRegulator.updateRegulationParameters(absParameters);

                DataSet coolerParameters = thermostatData.getDataSet("persistentData.publicData.regulationParameters.coolerParameters");
                owner.coolerRegulator.updateRegulationParameters(coolerParameters);
			}
		}

		class BoxNtcRegulationListener: ValueSubscriberAdapter
		{
			private BathSupervisorServer owner;
			
			internal BoxNtcRegulationListener(BathSupervisorServer owner)
			{
				this.owner = owner;
			}
			
			public override void valueChanged(Value value, ValueChange change, AbsTime time)
			{
				owner.sendBoxNtcRegulationData();
			}
		}

        /// <summary>
        /// Binds the base monitor to the sensor DataSet at the given path, read once at
        /// construction.
        /// </summary>
        class PressureDataMonitor : PressureDataMonitorBase
        {
            internal PressureDataMonitor(BathSupervisorServer owner, string pathSensorData)
                : base(owner.device.ThermostatData.getDataSet(pathSensorData))
            {
            }
        }

	    private enum SecondaryPtCalibrationPointType
		{
			AD = 0, 
			Temperature = 1
		}

		/// <summary>
		/// Pairs a value with a tag saying whether it is an AD or a temperature.
		/// </summary>
		private struct ADOrTemperature
		{
			SecondaryPtCalibrationPointType type;
			double val;

			internal ADOrTemperature(SecondaryPtCalibrationPointType type, double val)
			{
				this.type = type;
				this.val = val;
			}

			internal bool IsTemperature
			{
				get { return this.type == SecondaryPtCalibrationPointType.Temperature; }
			}

			internal double Value
			{
				get { return this.val; }
			}
		}

		/// <summary>
		/// Fits y = a + b·(t − mid) over the samples between the two times, so a is the value at
		/// the middle of the interval. Samples at 0, 10 and 20 with values 1, 2 and 3 give yMid 2
		/// and dYdt 0.1. It returns null when no sample follows the start or the fit fails.
		/// </summary>
		private Line FitLineToInterval(DelayedAppender history, AbsTime startTime, AbsTime endTime)
		{
			double midTime = 0.5 * (startTime.ToDouble() + endTime.ToDouble());

			TableValue data = history.History;
			String columnName = history.FirstYColumnName;
			using (data.lockNonRecursive(LockType.READ))
			{
				IDoubleVector yValues = data.getDoubleColumn(columnName);
				IDoubleVector timeValues = data.getDoubleColumn("time");
				IncrementalVectorScanner scanner = new IncrementalVectorScanner(timeValues);
				int startIndex = scanner.findFirstHigher(startTime.ToDouble());
				if (startIndex < 0)
				{
					return null;
				}

				int endIndex = scanner.findLastLower(endTime.ToDouble()); 
				// Counts the samples from the first one after startTime through the last one
				// before endTime.
				int numPoints = endIndex - startIndex + 1;
				
				LeastSquareFitter fitter = new LeastSquareFitter(2);
				double[] guessVector = new double[2];
				for (int i = 0; i < numPoints; i++)
				{
					double time = timeValues[i + startIndex];
					double plate = yValues[i + startIndex];
					guessVector[0] = 1.0;
					guessVector[1] = time - midTime;
					fitter.addLine(guessVector, plate);				
				}

				double[] result = fitter.solve();
				if (result == null)
				{
					return null;
				}

				Line returnValue = new Line();
				returnValue.yMid = result[0];
				returnValue.dYdt = result[1];
				return returnValue;
			}
		}

		class Line
		{
			internal double yMid;
			internal double dYdt;
		}

		/// <summary>
		/// Averages the history's first y column between the two times under a read lock. The
		/// caller checks the result for NaN or infinity.
		/// </summary>
		private double CalculateAverageOverInterval(DelayedAppender history, AbsTime startTime, AbsTime endTime)
		{
			TableValue data = history.History;
			String columnName = history.FirstYColumnName;
			using (data.lockNonRecursive(LockType.READ))
			{
				Integrator integrator = new Integrator(data, columnName, "time");
				double average = integrator.calculateAverage(startTime.ToDouble(), endTime.ToDouble());
				return average;
			}
		}

        private bool IsDoubleOk(double val)
        {
            if (Double.IsNaN(val) || Double.IsInfinity(val))
            {
                return false;
            }

            return true;
        }

        /// <summary>
        /// Averages the platinum temperature and every heater and cooler output over the interval.
        /// For non-isothermal points the temperature and slope come from the line fit. The result
        /// is stored as a heat-flow calibration point if all required values are finite.
        /// </summary>
        internal void SampleAndAddHeatflowCalibrationPoint(AbsTime startTime, AbsTime endTime, DoubleEx roomTemp, bool isothermal, CalibrationLog log)
        {
            try
            {
                double temperature = this.CalculateAverageOverInterval(device.ptTHistory, startTime, endTime);

                double daFineHeater = this.CalculateAverageOverInterval(device.fineHeatDAHistory, startTime, endTime);
                double daPeltier = this.CalculateAverageOverInterval(device.peltierDAHistory, startTime, endTime);
                double daPeltierFan = this.CalculateAverageOverInterval(device.peltierFanDAHistory, startTime, endTime);
                double daAdditionalHeater = this.CalculateAverageOverInterval(device.additionalHeaterDAHistory, startTime, endTime);
                double averagePrethermostatTemperature = this.CalculateAverageOverInterval(device.prethermostatBathTemperatureHistory, startTime, endTime);
                // The prethermostat temperature is optional: an invalid average becomes Undefined
                // instead of failing the point.
                DoubleEx prethermostatTemperature = DoubleUtilities.IsValid(averagePrethermostatTemperature) ? (DoubleEx)averagePrethermostatTemperature : DoubleEx.Undefined;

                double dTdt;
                if (isothermal)
                {
                    dTdt = 0.0;
                }
                else
                {
                    Line calibrationLine = this.FitLineToInterval(device.ptTHistory, startTime, endTime);
                    if (calibrationLine != null)
                    {
                        dTdt = calibrationLine.dYdt;
                        temperature = calibrationLine.yMid;
                    }
                    else
                    {
                        dTdt = double.NaN;
                    }
                }

                bool pumpSpeedLow = this.pumpController.IsPumpSpeedLow;

                // Any NaN or infinite value, including a failed line fit, aborts the sample and is
                // logged when a log is given.
                if (!IsDoubleOk(temperature) || !IsDoubleOk(daFineHeater) || !IsDoubleOk(daPeltier) || !IsDoubleOk(daPeltierFan) || !IsDoubleOk(daAdditionalHeater) || !IsDoubleOk(dTdt))
                {
                    if (log != null)
                    {
                        log.addErrorReport("SampleAndAddHeatflowCalibrationPoint failed because of insufficient raw data");
                    }

                    throw new InvalidOperationException("SampleAndAddHeatflowCalibrationPoint failed because of insufficient raw data.");
                }

                HeatflowCalibrationPoint heatflowCalibrationPoint = new HeatflowCalibrationPoint(temperature,
                                                                                                 dTdt,
                                                                                                 daFineHeater,
                                                                                                 daPeltier,
                                                                                                 daPeltierFan,
                                                                                                 daAdditionalHeater,
                                                                                                 pumpSpeedLow,
                                                                                                 prethermostatTemperature);

                this.AddHeatflowCalibrationPoint(heatflowCalibrationPoint);
                var sb = new System.Text.StringBuilder();
                sb.AppendFormat("Temperature:\t{0} °C" + Environment.NewLine, temperature);
                sb.AppendFormat("dT/dt:\t{0} °C/s" + Environment.NewLine, dTdt);
                sb.AppendFormat("DA fine heater:\t{0}" + Environment.NewLine, daFineHeater);
                sb.AppendFormat("DA peltier:\t{0}" + Environment.NewLine, daPeltier);
                sb.AppendFormat("DA peltier fan:\t{0}" + Environment.NewLine, daPeltierFan);
                sb.AppendFormat("DA additional heater:\t{0}" + Environment.NewLine, daAdditionalHeater);
                if (pumpSpeedLow)
                {
                    sb.Append("Low pump speed" + Environment.NewLine);
                }
                else
                {
                    sb.Append("High pump speed" + Environment.NewLine);
                }
                sb.AppendFormat("Prethermostat temperature:\t{0} °C", prethermostatTemperature.ToString());
                device.AdvancedActionSuccess(string.Format("Thermostat heat flow calibrated at {0} °C.", temperature), sb.ToString());
            }
            catch (Exception exc)
            {
                device.AdvancedActionFailure("Failed to calibrate thermostat heat flow.", exc);
            }
        }

		/// <summary>
		/// Removes stored points within 2 °C that have the same direction of temperature change,
		/// then appends the new one under the write lock.
		/// </summary>
		private void AddHeatflowCalibrationPoint(HeatflowCalibrationPoint pt)
		{
			try
			{
				VectorValue vector =  device.thermostatData.getVector("persistentData.privateData.heatflow.calibrationPoints");
				using (vector.Lock(LockType.WRITE))
				{
					double ptDTemperatureDTime = pt.DTemperatureDTime;
					// Only the sign matters: a heating point (dTdt 0.001) and an isothermal point
					// (dTdt 0) at the same temperature both stay.
					int signOfDTemperatureDTime = ptDTemperatureDTime == 0 ? 0 : ptDTemperatureDTime > 0 ? 1 : -1;

					for (int i = vector.Count; --i >= 0;)
					{
						DataSet current = (DataSet)vector[i];
						double curDTemperatureDTime = current.getRawFloat("dTdt");
						int signOfCurDTemperatureDTime = curDTemperatureDTime == 0 ? 0 : curDTemperatureDTime > 0 ? 1 : -1;
						double curTemperature = current.getRawFloat("temperature");

						if (signOfDTemperatureDTime == signOfCurDTemperatureDTime && Math.Abs(curTemperature - pt.Temperature) < 2.0)
						{
							vector.RemoveAt(i);
						}
					}

					DataSet newPoint = new DataSet();
					vector.Add(newPoint);
					newPoint.setFloat("temperature", pt.Temperature);
					newPoint.setFloat("dTdt", pt.DTemperatureDTime);
                    if (pt.RoomTemperature.Valid)
                    {
                        newPoint.setFloat("roomTemperature", pt.RoomTemperature.Value);
                    }
                    else
                    {
                        newPoint.setFloat("roomTemperature", null);
                    }
                    newPoint.setTime("timeLastCalibration", AbsTime.Now.ToDouble());
					newPoint.setFloat("daFineHeater", pt.DAFineHeater);
					newPoint.setFloat("daPeltier", pt.DAPeltier);
					newPoint.setFloat("daPeltierFan", pt.DAPeltierFan);
					newPoint.setFloat("daAdditionalHeater", pt.DAAdditionalHeater);
					newPoint.setBoolean("pumpSpeedLow", pt.PumpSpeedLow);
					newPoint.setFloat("prethermostatTemperature", pt.PrethermostatTemperature);
				}
			}
			catch (Exception exc)
			{
				Unexpected.exception(exc);
			}

			// Sent after the try block, so observers are told even when storing failed.
			device.DeviceImpl.ReportHeatflowCalibrationPointSetChanged();
		}

		/// <summary>
		/// Returns a snapshot array built under a read lock. Later changes to the vector do not
		/// affect it.
		/// </summary>
		internal HeatflowCalibrationPoint[] GetHeatflowCalibrationPoints()
		{
			VectorValue vector = device.thermostatData.getVector("persistentData.privateData.heatflow.calibrationPoints");
            using (vector.lockNonRecursive(LockType.READ))
			{
				HeatflowCalibrationPoint[] res = new HeatflowCalibrationPoint[vector.Count];
				for (int i = 0; i < res.Length; i++)
				{
					DataSet dataSet = (DataSet)vector[i];
					HeatflowCalibrationPoint hotPt = new HeatflowCalibrationPoint(dataSet);
					res[i] = hotPt;
				}
				return res;
			}
		}

		/// <summary>
		/// Removes every stored point equal to the given one, reports success only if something was
		/// removed, and signals a set change in any case unless an exception occurs.
		/// </summary>
		internal void RemoveHeatflowCalibrationPoint(HeatflowCalibrationPoint pt)
		{
			try
			{
				bool somethingChanged = false;
				VectorValue vector = device.thermostatData.getVector("persistentData.privateData.heatflow.calibrationPoints");
				using (vector.lockNonRecursive(LockType.WRITE))
				{
					for (int i = vector.Count; --i >= 0;)
					{
						DataSet dataSet = (DataSet)vector[i];
						HeatflowCalibrationPoint current = new HeatflowCalibrationPoint(dataSet);
						if (pt.Equals(current))
						{
							vector.RemoveAt(i);
							somethingChanged = true;
						}
					}
				}

				if (somethingChanged)
				{
					device.AdvancedActionSuccess(string.Format("Thermostat heat flow calibration point removed for temperature {0} °C", pt.Temperature));
				}

				device.DeviceImpl.ReportHeatflowCalibrationPointSetChanged();
			}
			catch (Exception e)
			{
				device.AdvancedActionFailure(string.Format("Failed to remove thermostat heat flow calibration point for temperature {0} °C", pt.Temperature), e);
				return;
			}
		}

		/// <summary>
		/// Writes every key of the set as a float under one write lock, so readers do not see a mix
		/// of old and new cooler constants.
		/// </summary>
		private void SetCoolerParameters(ParameterSet parameterSet)
		{
			DataSet coolerParameters = this.device.ThermostatData.getDataSet("persistentData.publicData.regulationParameters.coolerParameters");
		    using (coolerParameters.Lock(LockType.WRITE))
		    {
		        foreach (string key in parameterSet.Keys)
		        {
		            double val = (double)parameterSet[key];
                    coolerParameters.setFloat(key, val);
		        }
		    }
		}

        /// <summary>
        /// Computes cooler constants from the current points without storing them, for later use by
        /// CommitHeatflowCalibration.
        /// </summary>
        internal ParameterSet PreviewHeatflowCalibration(bool bold)
        {
            HeatflowCalibrationPoint[] pts = this.GetHeatflowCalibrationPoints();
            ParameterSet parameterSet = this.coolerRegulator.CalculateConstants(pts, bold);
            return parameterSet;
        }

        /// <summary>
        /// Recomputes from the current points and commits only when the result equals the previewed
        /// set, so parameters are not applied after the points have changed.
        /// </summary>
        internal void CommitHeatflowCalibration(bool bold, ParameterSet parameterSet)
        {
            try
            {
                HeatflowCalibrationPoint[] pts = this.GetHeatflowCalibrationPoints();
                ParameterSet newParameterSet = this.coolerRegulator.CalculateConstants(pts, bold);
                if (newParameterSet == null)
                {
                    throw new CalculationFailedException("Insufficient input data");
                }

                if (!parameterSet.Equals(newParameterSet))
                {
                    throw new CalculationFailedException("ParameterSet did not match");
                }

                SetCoolerParameters(parameterSet);

                device.AdvancedActionSuccess("Cooler parameters committed.", parameterSet.ToString());
            }
            catch (Exception e)
            {
                device.AdvancedActionFailure("Failed to commit cooler parameters.", e);
            }
        }

		/// <summary>
		/// Computes and stores cooler constants in one step. A null result throws and is reported
		/// as failure.
		/// </summary>
		internal void PerformHeatflowCalibration(bool bold)
		{
			try
			{
				HeatflowCalibrationPoint[] pts = this.GetHeatflowCalibrationPoints();
                ParameterSet parameterSet = this.coolerRegulator.CalculateConstants(pts, bold);
				if (parameterSet == null)
				{
					throw new CalculationFailedException("Insufficient input data");
				}

                SetCoolerParameters(parameterSet);
				device.AdvancedActionSuccess(string.Format("Calibration of cooler parameters performed.", parameterSet.ToString()));
			}
			catch (Exception)
			{
				device.AdvancedActionFailure("Failed to calibrate cooler parameters.");
			}

		}

		/// <summary>
		/// Makes destParameters match wantedParameters: changed or new values are replaced with
		/// clones, and keys found only in the destination are removed. With destination {a, b} and
		/// wanted {a}, a is updated if it differs and b is removed.
		/// </summary>
		private void SetParameters(DataSet wantedParameters, DataSet destParameters)
		{
			string[] keys = destParameters.getKeys();
			ArrayList keyArrayList = ArrayUtilities.toArrayList(keys);
			
			KeyEnumerator ke = wantedParameters.enumerateKeys();
			while (ke.hasMoreKeys())
			{
				string path = ke.nextKey();
				keyArrayList.Remove(path);
				Value wantedValue = wantedParameters.getValueWeak(path);
				Value destValue = destParameters.getValueWeak(path);
				if (!areEqual(wantedValue, destValue))
				{
                    destParameters.replaceValue((Value)wantedValue.Clone(), path);
				}
			}

            foreach (string path in keyArrayList)
			{
				destParameters.removeValue(path);
			}
		}

		/// <summary>
		/// Compares the stored cooler parameters with a freshly built default set and writes only
		/// the differences, removing extra keys.
		/// </summary>
		internal void RestoreDefaultCoolerParameters()
		{
			try
			{
				var defaultSet = new DataSet();
                Thermostat.CoolerRegulator.initializeParameterData(defaultSet);
				DataSet coolerParameters = this.device.ThermostatData.getDataSet("persistentData.publicData.regulationParameters.coolerParameters");
				SetParameters(defaultSet, coolerParameters);
				device.AdvancedActionSuccess("Default cooler parameters restored.");
			}
			catch (Exception e)
			{
				device.AdvancedActionFailure("Failed to restore default cooler parameters.", e);
			}
		}

		internal void RestoreDefaultAbsoluteBathRegulationParameters()
		{
			try
			{
				var defaultSet = new DataSet();
                Thermostat.AbsoluteBathRegulator.initializeParameterData(defaultSet);
				DataSet absoluteParameters = this.device.ThermostatData.getDataSet("persistentData.publicData.regulationParameters.absoluteBathParameters");
				SetParameters(defaultSet, absoluteParameters);
				device.AdvancedActionSuccess("Default absolute bath regulation parameters restored.");
			}
			catch (Exception e)
			{
				device.AdvancedActionFailure("Failed to restore default absolute bath regulation parameters.", e);
			}
		}

		public override void enableRtPtCoupling(bool enabled)
		{
			bathMeasurer.setEnableTrainer(enabled);
		}

        /// <summary>
        /// Creates a new fine dynamics calibrator, replacing any previous one, and starts it along
        /// with the noiser started with argument 4.
        /// </summary>
        internal void StartRegulationOptimization()
		{
            this.m_fineDynamicsCalibrator = new FineDynamicsCalibrator(this);
            this.m_fineDynamicsCalibrator.Start();
		    this.m_noiser.Start(4);
		}

		public override void enableLocalRegulator(bool enabled)
		{
		}

		public override void enableRegulationTraining(bool enabled)
		{
		}

		public override void cancelRegulationTraining()
		{
		}

		/// <summary>
		/// Being "nice" turns the measurer's trainer off; otherwise it is turned on.
		/// </summary>
		public override void setBeNice(bool nice)
		{
			if (nice)
			{
				bathMeasurer.setEnableTrainer(false);
			}
			else
			{
				bathMeasurer.setEnableTrainer(true);
			}
		}

		/// <summary>
		/// The getter reads the stored tau. The setter applies it to the measurer first and stores
		/// it only if that call did not throw.
		/// </summary>
		internal double CouplerTau
		{
			get
			{
				DataSet coupler = device.thermostatData.getDataSet("persistentData.publicData.coupler");
				return coupler.getRawFloat("tau");
			}
			set
			{
				try
				{
					bathMeasurer.setCouplerTau(value);
					DataSet coupler = device.thermostatData.getDataSet("persistentData.publicData.coupler");
					coupler.setFloat("tau", value);
					this.device.AdvancedActionSuccess("Changed CouplerTau to " + value);
				}
				catch (Exception e)
				{
					device.AdvancedActionFailure("Failed to change coupler tau.", e);
				}
			}
		}

		/// <summary>
		/// The RPC variant applies tau to the measurer before the try, so a failure there
		/// propagates. The stored value is written under a write lock.
		/// </summary>
		public override void setCouplerTau(double tau)
		{
			this.bathMeasurer.setCouplerTau(tau);
			try
			{
				DataSet coupler = device.thermostatData.getDataSet("persistentData.publicData.coupler");
				using (coupler.Lock(LockType.WRITE))
				{
					coupler.setFloat("tau", tau);
				}
			}
			catch (DataSetException dse)
			{
				Unexpected.exception(dse);
			}
		}

		public override void setLocalRegulatorPID(double p, double i, double d)
		{
		}

		public override void setStdDevTau(double tau)
		{
			this.bathMeasurer.setStdDevTau(tau);
		}

		public override void dbgSetNoiseEnable(bool enable)
		{
		}
		
		public override void dbgSetPtRtCouplerEnable(bool enable)
		{
			bathMeasurer.setEnableTrainer(enable);
		}
		
		public override void dbgSetEstimatorTrainingEnable(bool enable)
		{
		}
		
		public override void dbgSetRegulatorTrainingEnable(bool enable)
		{
		}

		public override void dbgTrigSoftCouplerReset()
		{
			this.bathMeasurer.trigSoftReset();
			this.gainSelector.trigHighReportRate();
		}

		/// <summary>
		/// Passes through to the measurer's drift mode. The setter reports the change as an
		/// advanced action.
		/// </summary>
		internal bool DriftModeEnable
		{
			get { return this.bathMeasurer.DriftModeEnable; }
			set
			{
				try
				{
					this.bathMeasurer.DriftModeEnable = value;
					this.device.AdvancedActionSuccess(value ? "Drift mode enabled." : "Drift mode disabled.");
				}
				catch (Exception exc)
				{
					this.device.AdvancedActionFailure(value ? "Failed to enable drift mode." : "Failed to disable drift mode.", exc);
				}
			}
		}
		
		public override void setDriftOverride(bool enable)
		{
			this.bathMeasurer.DriftModeEnable = enable;
		}
		
		public override void setDriftGain(bool hi)
		{
			RtIntegrator rtIntegrator = bathMeasurer.getDriftModeIntegrator();
			rtIntegrator.setWantedGain(hi);
		}
		
		/// <summary>
		/// Runs the drift check on the drift integrator, moves the target to the filtered RT
		/// temperature when setSetPoint is set, and resets the diff coupler when setRT is set.
		/// </summary>
		public override void checkDrift(bool checkpoint, bool calculateUOffset, bool setRT, bool setSetPoint)
		{
			try
			{
				RtIntegrator rtIntegrator = bathMeasurer.getDriftModeIntegrator();
				rtIntegrator.checkDrift(checkpoint, calculateUOffset, setRT, true);
				if (setSetPoint)
				{
					double filteredRtT = rtIntegrator.getFilteredRtT();
					setTargetTemperature(filteredRtT);
				}
				if (setRT)
				{
					DiffCoupler diffCoupler = bathMeasurer.getDriftDiffCoupler();
					diffCoupler.reset();
				}
				device.AdvancedActionSuccess("Drift checked");
			}
			catch (Exception e)
			{
				device.AdvancedActionFailure("Failed to check drift.", e);
			}
		}
		
		public override void setDriftConstants(double seebeck, double tau)
		{
			try
			{
				RtIntegrator rtIntegrator = bathMeasurer.getDriftModeIntegrator();
				rtIntegrator.setConstants(seebeck, tau);
				device.AdvancedActionSuccess(String.Format("Drift constants set, seebeck: {0}, tau: {1}", seebeck, tau));
			}
			catch (Exception e)
			{
				device.AdvancedActionFailure("Failed to set drift constants", e);
			}
		}
		
		/// <summary>
		/// The diff coupler is reset before the offset is set, so the new offset is not cleared by
		/// the reset.
		/// </summary>
		public override void setDriftUOffset(double uOffset, bool updateCheckpoint, bool setRT, bool setSetPoint)
		{
			try
			{
				RtIntegrator rtIntegrator = bathMeasurer.getDriftModeIntegrator();
				rtIntegrator.setUOffset(uOffset, updateCheckpoint, setRT, true);
				DiffCoupler diffCoupler = bathMeasurer.getDriftDiffCoupler();
				diffCoupler.reset();
				diffCoupler.setUOffset(uOffset);
				if (setSetPoint)
				{
					double filteredRtT = rtIntegrator.getFilteredRtT();
					setTargetTemperature(filteredRtT);
				}
				device.AdvancedActionSuccess( String.Format("Drift Uoffset set: {0}", uOffset));
			}
			catch (Exception e)
			{
				device.AdvancedActionFailure("Failed to set drift Uoffset.", e);
			}
		}

		internal bool DriftModeDiffCouplerEnable
		{
			get { return this.bathMeasurer.DriftModeDiffCouplerEnable; }
			set
			{
				try
				{
					this.bathMeasurer.DriftModeDiffCouplerEnable = value;
					this.device.AdvancedActionSuccess(value ? "Drift mode diff coupler enabled" : "Drift mode diff coupler disabled");
				}
				catch (Exception exc)
				{
					this.device.AdvancedActionFailure(value ? "Failed to enable drift mode diff coupler." : "Failed to disable drift mode diff coupler.", exc);
				}
			}
		}

		public override void setDriftDiffCouplerEnable(bool enable)
		{
			this.bathMeasurer.DriftModeDiffCouplerEnable = enable;
		}

		/// <summary>
		/// Applies the new tau to the live diff coupler and persists it to the path initialize()
		/// reads at startup.
		/// </summary>
		public override void setDriftDiffCouplerTau(double tau)
		{
			try
			{
				DiffCoupler diffCoupler = bathMeasurer.getDriftDiffCoupler();
				diffCoupler.setTimeConstant(tau);
				DataSet thermostatData = device.thermostatData;
				thermostatData.setFloat("persistentData.publicData.diffCoupler.tau", tau);
				device.AdvancedActionSuccess(String.Format("Drift diff coupler taud set to {0}", tau));
			}
			catch (Exception e)
			{
				device.AdvancedActionFailure("Failed to set drift diff coupler tau.", e);
			}
		}

		internal void SetPreThermostatTargetTemperature(double temperature)
		{
            try
            {
                this.preThermostatManager.SetTargetTemperature(temperature);
                device.AdvancedActionSuccess(string.Format("Prethermostat target temperature set to {0}°C", DoubleUtilities.toString(temperature)));
            }
            catch (Exception e)
            {
                device.AdvancedActionFailure("Failed to set prethermostat target temperature.", e);
            }
		}

		/// <summary>
		/// The setter stores the flag and then applies it to the cooler regulator through
		/// UpdatePrethermostatRegulation.
		/// </summary>
		internal bool EnablePrethermostatRegulation
		{
			get
			{
				DataSet thermostatData = device.thermostatData;
				DataSet prethermostat = thermostatData.getDataSet("persistentData.publicData.prethermostat");
				return prethermostat.getRawBoolean("enableRegulation");
			}
			set
			{
				try
				{
					DataSet thermostatData = device.thermostatData;
					DataSet prethermostat = thermostatData.getDataSet("persistentData.publicData.prethermostat");
					prethermostat.setBoolean("enableRegulation", value);
                    this.UpdatePrethermostatRegulation();

					device.AdvancedActionSuccess(String.Format("Prethermostat regulation was {0}", value ? "enabled" : "disabled"));
				}
				catch (Exception e)
				{
					device.AdvancedActionFailure(String.Format("Failed to {0} prethermostat regulation.", value ? "enable" : "disable"), e);
				}
			}
		}

		internal void ResetPreThermostat()
		{
			try
			{
				this.preThermostatManager.ResetPreThermostat();
				device.AdvancedActionSuccess(String.Format("Prethermostat was reset."));
			}
			catch (Exception e)
			{
				device.AdvancedActionFailure(String.Format("Failed to reset the prethermostat."), e);
			}
		}

		internal ScanData CurrentScan
		{
			get { return currentScan; }
		}
		
		public override void dbgSetGainMode(int mode)
		{
			this.gainSelector.setMode(mode);
		}

		/// <summary>
		/// Mode 0 switches the cooler regulator to fast and 1 to slow. Other values do nothing.
		/// </summary>
		public override void dbgTrigCoolerRegulatorMode(int mode)
		{
			switch(mode)
			{
			case 0:
				this.coolerRegulator.goModeFast();
				break;
			case 1:
				this.coolerRegulator.goModeSlow();
				break;
			default:
				break;
			}
		}

		/// <summary>
		/// Mode 0 selects nurse mode and 1 selects PID. Other values do nothing.
		/// </summary>
		public override void dbgTrigAbsRegulatorMode(int mode)
		{
			switch(mode)
			{
				case 0:
					this.absoluteBathRegulator.goModeNurse();
					break;
				case 1:
					this.absoluteBathRegulator.goModePID();
					break;
				default:
					break;
			}
		}

        /// <summary>
        /// A missing or undefined temperature is replaced by the one the current calibrated
        /// constants give for the stored AD. The secondary AD stays Undefined when absent.
        /// </summary>
        private FullPtCalibrationPoint ParseFullPtCalibrationPoint(DataSet entry, bool approximateTemperature)
        {
            DoubleEx temperature = DoubleEx.Undefined;
            if (entry.exists("temperature"))
            {
                temperature = entry.GetFloat("temperature");
            }
            double ad = entry.getRawFloat("ad");

            if (!temperature.Valid)
            {
                temperature = this.bathData.ptData.calculatePtT(ad);
            }

            DoubleEx secondaryAD = DoubleEx.Undefined;
            if (entry.exists("secAD"))
            {
                secondaryAD = entry.GetFloat("secAD");
            }

            return new FullPtCalibrationPoint(temperature, ad, secondaryAD);
        }

        /// <summary>
        /// Parses every stored platinum point under a read lock. An entry without "ad" makes the
        /// parse throw.
        /// </summary>
        internal FullPtCalibrationPoint[] GetPtCalibrationPoints(bool approximateTemperature)
        {
            DataSet thermostatData = device.thermostatData;
            VectorValue calibrationPoints = thermostatData.getVector("persistentData.privateData.platinum.calibrationPoints");

            using (calibrationPoints.lockNonRecursive(LockType.READ))
            {
                FullPtCalibrationPoint[] res = new FullPtCalibrationPoint[calibrationPoints.Count];
                for (int i = 0; i < res.Length; i++)
                {
                    DataSet entry = (DataSet)calibrationPoints[i];
                    res[i] = this.ParseFullPtCalibrationPoint(entry, approximateTemperature);
                }

                return res;
            }
        }

        /// <summary>
        /// Removes every stored point whose parsed form equals the given one, re-solves both sets
        /// of constants if anything was removed, and reports failure when nothing matched.
        /// </summary>
        internal void RemovePtCalibrationPoint(FullPtCalibrationPoint pt)
        {
            bool removedSomething = false;
            try
            {
                DataSet thermostatData = device.thermostatData;
                VectorValue calibrationPoints = thermostatData.getVector("persistentData.privateData.platinum.calibrationPoints");

                using (calibrationPoints.lockNonRecursive(LockType.WRITE))
                {
                    for (int i = calibrationPoints.Count; --i >= 0; )
                    {
                        DataSet entry = (DataSet)calibrationPoints[i];
                        FullPtCalibrationPoint full = this.ParseFullPtCalibrationPoint(entry, false);
                        FullPtCalibrationPoint approxTemp = this.ParseFullPtCalibrationPoint(entry, true);
                        if (full == pt || approxTemp == pt)
                        {
                            calibrationPoints.RemoveAt(i);
                            removedSomething = true;
                        }
                    }
                }

                if (removedSomething)
                {
                    this.CalculateAndSetPtConstants();
                    device.AdvancedActionSuccess(string.Format("Secondary platinum calibration point removed for temperature {0} °C", pt.Temperature));
                }
            }
            catch (Exception e)
            {
                device.AdvancedActionFailure(String.Format("Failed to remove secondary platinum calibration point for temperature {0} °C", pt.Temperature), e);
                return;
            }

            if (!removedSomething)
            {
                device.AdvancedActionFailure(String.Format("Failed to remove secondary platinum calibration point for temperature {0} °C", pt.Temperature));
            }
        }

		/// <summary>
		/// Returns NaN when the index is at or past the end of the list.
		/// </summary>
		public override double hackGetPtCalibrationTemperature(int index)
		{
			DataSet thermostatData = device.thermostatData;
			VectorValue calibrationPoints = thermostatData.getVector("persistentData.privateData.platinum.calibrationPoints");

			using (calibrationPoints.lockNonRecursive(LockType.READ))
			{
				if (index >= calibrationPoints.Count)
				{
					return double.NaN;
				}

				DataSet entry = (DataSet)calibrationPoints[index];
                return entry.getRawFloat("temperature");
			}
		}

        public override double hackGetPtCalibrationAD(int index)
        {
            DataSet thermostatData = device.thermostatData;
            VectorValue calibrationPoints = thermostatData.getVector("persistentData.privateData.platinum.calibrationPoints");

            using (calibrationPoints.lockNonRecursive(LockType.READ))
            {
                if (index >= calibrationPoints.Count)
                {
                    return double.NaN;
                }

                DataSet entry = (DataSet)calibrationPoints[index];
                return entry.getRawFloat("ad");
            }
        }

		/// <summary>
		/// Removes one point by index, re-solves the constants and drops to low gain. An index past
		/// the end returns without re-solving, and exceptions are swallowed.
		/// </summary>
		public override void hackRemovePtCalibrationPoint(int index)
		{
            try
            {
                DataSet thermostatData = device.thermostatData;
                VectorValue calibrationPoints = thermostatData.getVector("persistentData.privateData.platinum.calibrationPoints");
            
                using (calibrationPoints.lockNonRecursive(LockType.WRITE))
                {
                    if (index >= calibrationPoints.Count)
                    {
                        return;   
                    }

                    calibrationPoints.RemoveAt(index);
                }

                this.CalculateAndSetPtConstants();
                this.goLowGain();
            }
            catch (Exception)
            {
            }
		}

		/// <summary>
		/// Computes cooler constants from the stored points and writes them directly, without the
		/// null check that PerformHeatflowCalibration has.
		/// </summary>
		public override void dbgTestHeatflowCalibration()
		{
			HeatflowCalibrationPoint[] pts = this.GetHeatflowCalibrationPoints();
            ParameterSet parameterSet = this.coolerRegulator.CalculateConstants(pts, false);
            this.SetCoolerParameters(parameterSet);
		}

		/// <summary>
		/// Samples the window ending now and starting 600 earlier on the AbsTime double scale, with
		/// no room temperature.
		/// </summary>
		public override void dbgSampleHeatflow(bool isothermal)
		{
			AbsTime endTime = AbsTime.Now;
			AbsTime startTime = new AbsTime(endTime.ToDouble() - 600);
			this.SampleAndAddHeatflowCalibrationPoint(startTime, endTime, DoubleEx.Undefined, isothermal, new ServerCoreCalibrationLogger());
		}

		public override void StartImpulseCalibration(int method)
		{
		}

		public void dbgTestShift()
		{
			bathMeasurer.dbgTestShift();
		}

	    /// <summary>
	    /// Builds a new AbsTime shifted by delta on the double scale.
	    /// </summary>
	    private static AbsTime add(AbsTime absTime, double delta)
		{
			return new AbsTime(absTime.ToDouble() + delta);
		}

		/// <summary>
		/// Sends the array in blocks of ten, each tagged with the index of its first entry and
		/// padded with zeros. A 12-entry array becomes a call at offset 0 with ten values and one
		/// at offset 10 with two values and eight zeros. An empty array sends nothing.
		/// </summary>
		private void transmitInt16Array(int[] array)
		{
			int index = 0;
			int maxIndex = array.Length;

			while (index < maxIndex)
			{
				int a0 = 0;
				int a1 = 0;
				int a2 = 0;
				int a3 = 0;
				int a4 = 0;
				int a5 = 0;
				int a6 = 0;
				int a7 = 0;
				int a8 = 0;
				int a9 = 0;	

				int offset = index;
				if (index < maxIndex) { a0 = array[index++];}
				if (index < maxIndex) { a1 = array[index++];}
				if (index < maxIndex) { a2 = array[index++];}
				if (index < maxIndex) { a3 = array[index++];}
				if (index < maxIndex) { a4 = array[index++];}
				if (index < maxIndex) { a5 = array[index++];}
				if (index < maxIndex) { a6 = array[index++];}
				if (index < maxIndex) { a7 = array[index++];}
				if (index < maxIndex) { a8 = array[index++];}
				if (index < maxIndex) { a9 = array[index++];}

				
				bathRegulator.setLumpEntriesInt16(offset, a0, a1, a2, a3, a4, a5, a6, a7 ,a8, a9);
			}
		}

		private void transmitFloatArray(float[] array)
		{
			int index = 0;
			int maxIndex = array.Length;

			while (index < maxIndex)
			{
				float a0 = 0f;
				float a1 = 0f;
				float a2 = 0f;
				float a3 = 0f;
				float a4 = 0f;
				float a5 = 0f;
				float a6 = 0f;
				float a7 = 0f;
				float a8 = 0f;
				float a9 = 0f;

				int offset = index;
				if (index < maxIndex) { a0 = array[index++];}
				if (index < maxIndex) { a1 = array[index++];}
				if (index < maxIndex) { a2 = array[index++];}
				if (index < maxIndex) { a3 = array[index++];}
				if (index < maxIndex) { a4 = array[index++];}
				if (index < maxIndex) { a5 = array[index++];}
				if (index < maxIndex) { a6 = array[index++];}
				if (index < maxIndex) { a7 = array[index++];}
				if (index < maxIndex) { a8 = array[index++];}
				if (index < maxIndex) { a9 = array[index++];}

				bathRegulator.setLumpEntriesFloat(offset, a0, a1, a2, a3, a4, a5, a6, a7 ,a8, a9);
			}
		}

		/// <summary>
		/// Narrows each value to float before sending, so values beyond float precision are
		/// rounded.
		/// </summary>
		private void transmitFloatArray(double[] array)
		{
			float[] floatArray = new float[array.Length];
			for (int i = floatArray.Length; --i >= 0;)
			{
				floatArray[i] = (float) array[i];
			}

			transmitFloatArray(floatArray);
		}

		/// <summary>
		/// These four handlers are attached in initialize() and only schedule the matching settings
		/// job on m_jobSerializer.
		/// </summary>
		private void fuseSettings_ValueChanged(object sender, ValueChangedEventArgs e)
		{
		    TrigSetFuseSettings();
		}
		
		private void fanSettings_ValueChanged(object sender, ValueChangedEventArgs e)
		{
		    TrigSetFanSettings();
		}
		
		private void enableElectronicsTemperatureWatchdog_ValueChanged(object sender, ValueChangedEventArgs e)
		{
		    TrigSetElectronicsTempWatchdogSettings();
		}
		
		private void hardwareMonitorSettings_ValueChanged(object sender, ValueChangedEventArgs e)
		{
		    TrigSetHardwareMonitorSettings();
		}
	}
}
