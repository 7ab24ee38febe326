using System;

using GaltaVan.Util;
using GaltaVan.DataSets;
using GaltaVan.LabAssistant.Devices.Com.Rpc;



namespace GaltaVan.LabAssistant.Devices.Implementations.Renbenex.Tam3.Thermostat
{
	// Детектор стабильности.
	class StabilityMonitor
	{
		// Длительность стабильного состояния устройства, до того, как будет объявлена стабильность (мс)
		static readonly bool DEBUG = false;
		/// <summary>
		/// Durations are compared against differences of the time values passed to the input
		/// methods, so their unit must match those times; with DEBUG off the raw data must stay
		/// within threshold for over 240 time units.
		/// </summary>
		static readonly double DURATION_STABLE = DEBUG ? 60  : 4.0*60;
		static readonly double DURATION_FILTERED_STABLE = DEBUG ? 10  : 1.0*60;
		// эта длительность берется из рабочего времени установившегося состояния в 5 мин, входящего в спецификацию.


		// Пороговая разница между задаваемой температурой и текущей, при которой состояние программы считается установившимся
		static readonly double ERROR_THRESHOLD = 0.001;
		/// <summary>
		/// The filtered signal must sit ten times closer to target than the raw one, since
		/// filtering removes the noise the raw threshold tolerates.
		/// </summary>
		static readonly double FILTERED_ERROR_THRESHOLD = 0.0001;

		// Количество нестабильных показаний, которые программа готова пропустить до подтверждения выхода из установившегося состояния.
		const int nNeededUnstableReadouts = 2;


		BathSupervisorServer server;
		AbsoluteBathRegulator absoluteBathRegulator;


		BooleanValue stableBoolValue;

		BooleanValue isStillScanningBoolValue;
		BooleanValue isScanningBoolValue;

		bool stableBoolValueState;


		// Состояние на сырых данных.
		bool isLongTermStable = false;

		/// <summary>
		/// Cleared on the third consecutive out-of-threshold reading, before stability as when it
		/// is lost, so a run of good readings keeps its original start only across up to two
		/// isolated bad readings.
		/// </summary>
		bool hasTimeStartStable = false;

		// Время начала текущей непрерывной стабильности.
		double timeStartStable;

		/// <summary>
		/// Stability is dropped on the third consecutive out-of-threshold reading; any in-threshold
		/// reading resets this count to zero.
		/// </summary>
		int nUnstableReadouts;

		// Определяет, нужно ли пересчитывать состояние прибора .
		bool isStabilityUpToDate = false;

		
		// Состояние на фильтрованных данных.
		bool isLongTermFilteredStable = false;
		bool hasTimeStartFilteredStable = false;

		// Время начала текущей непрерывной стабильности фильрованной программы.
		double timeStartFilteredStable;

		int nUnstableFilteredReadouts;

		// Определяет, нужно ли пересчитывать состояние фильтрации .
		bool isFilteredStabilityUpToDate = false;

		// Если == true - пришла целевая температура, но программа пока в переходном состоянии.

		// Ждем, пока стабильность примет стабильное состояние, потом можно будет выдать событие
		// "целевой температуры достигли" клиентской программе и сбросить поле.
		bool pendingStableNotification = false;


		double lastInputTime;
		FloatValue scanTimeLeftValue;


		internal StabilityMonitor(BathSupervisorServer server)
		{
			this.server = server;
			
			absoluteBathRegulator = server.AbsoluteBathRegulator;
		}


		// Проверка на возможны переход в стабильное состояние.
		private void checkPendingNotification(double time)
		{
			// Both streams must have been processed since the last setPendingStableNotification,
			// so a target change is never confirmed on state computed against the old target.
			if(!isStabilityUpToDate || !isFilteredStabilityUpToDate)
			{
				return;
			}

			// Нет пункта стабильности на сырых данных.
			if(!isLongTermStable || nUnstableReadouts != 0)
			{
				return;
			}

			// Нет пункта стабильности на фильтрованных данных.
			if(!isLongTermFilteredStable || nUnstableFilteredReadouts != 0)
			{
				return;
			}

			bool isActivelyCoaxing = false;
			if(server.HeatsinkRegulator != null)
			{
				isActivelyCoaxing = server.HeatsinkRegulator.IsActivelyCoaxing;						
			}
			
			if(isActivelyCoaxing)
			{
				return;
			}


			if(pendingStableNotification)
			{

				// Despite its name this holds the target temperature at the given time, which is
				// what gets reported.
				double targetTime = absoluteBathRegulator.GetTargetTemperature(time);

				try 
				{
					AbsTime absTime = server.bathRegulator.toAbsTime(time);
					server.ReportTargetTemperatureReached(absTime, targetTime);
				}
				catch(RPCException)
				{
				}

				// Cleared even when the RPC call failed, so a lost report is not retried.
				pendingStableNotification = false;
			}
		}


		// Определяет, окончательно ли выявлена стабильность.
		// Нужно вызывать после обработки событий или таймерных событий
		// После вызова этого метода происходит либо:
		//    - отправка сообщения с выдачей клиенту температуры.
		//    - первоначальная отправка сообщений клиенту о стабильности.
		private void updateStable()
		{

			// Проверка того, достигли ли мы стабильности.

			bool isActivelyCoaxing = false;
			if(server.HeatsinkRegulator != null)
			{
				isActivelyCoaxing = server.HeatsinkRegulator.IsActivelyCoaxing;						
			}
			
			bool locStable = 
				isLongTermStable && isLongTermFilteredStable
					&& !isActivelyCoaxing;


			// Only changes are published; stableBoolValueState mirrors what was last written to
			// the data set.
			if(locStable != stableBoolValueState)
			{
				try 
				{
					if(stableBoolValue == null)
					{
						stableBoolValue =(BooleanValue)server.device.thermostatData.getValue("volatileData.publicData.stateData.isStable");
					}

					// Set before writing so a DataSetException does not cause an endless retry on
					// every reading.
					stableBoolValueState = locStable;
					stableBoolValue.Set(locStable);


					if(locStable)
					{
						if(isStillScanningBoolValue == null)
						{
							isScanningBoolValue = (BooleanValue) server.device.thermostatData.getValue(
								"volatileData.publicData.stateData.isScanning");
							
							isStillScanningBoolValue = (BooleanValue)server.device.thermostatData.getValue(
								"volatileData.publicData.stateData.isStillScanning");
						}


						// isStillScanning is cleared only once scanning has ended and the bath is
						// stable.
						if(!isScanningBoolValue.Get().booleanValue())
						{
							isStillScanningBoolValue.Set(false);
						}

					}
				}
				catch(DataSetException e)
				{
					Unexpected.exception(e);
				}
			}
		}


		// Взводит флаг пришедшей температуре, если программа
		// ожидает стабильного состояния.
		internal void setPendingStableNotification()
		{
			pendingStableNotification = true;

			// Forces both inputs to arrive again before checkPendingNotification can fire.
			isStabilityUpToDate = false;
			isFilteredStabilityUpToDate = false;
		}


		// Регистрация входной сырой температуры.
		internal void inputTemperature(double time, double temperature)
		{	
			this.lastInputTime = time;

			double targetTemperature = absoluteBathRegulator.GetTargetTemperature(time);
			double nextAbsError = Math.Abs(targetTemperature - temperature);
            			
			if(nextAbsError < ERROR_THRESHOLD)
			{
				if(!isLongTermStable)
				{
					if(!hasTimeStartStable)
					{
						timeStartStable = time;
						hasTimeStartStable = true;
					}
					
					// Strictly greater, so a reading exactly DURATION_STABLE after the start does
					// not yet count.
					if(time - timeStartStable > DURATION_STABLE)
					{
						isLongTermStable = true;
						
						updateStable();
					}
				}

				nUnstableReadouts = 0;
				
			}
			else
			{
				// Before stability as after it, the third bad reading in a row restarts the window;
				// after it, stability is lost too.
				nUnstableReadouts++;
	
				if(nUnstableReadouts > nNeededUnstableReadouts)
				{
					hasTimeStartStable = false;

					if(isLongTermStable)
					{
						isLongTermStable = false;

						updateStable();
					}
				}

			}
		
			isStabilityUpToDate = true;
			checkPendingNotification(time);
						
		}


		// Регистрация входной фильтрованной температуры.
		internal void inputFilteredTemperature(double time, double filteredTemperature)
		{
			this.lastInputTime = time;

			double targetTemperature = absoluteBathRegulator.GetTargetTemperature(time);
			double nextAbsError = Math.Abs(targetTemperature - filteredTemperature);
            
			// Kept for the time-left estimate, which extrapolates from the latest filtered error.
			lastFilteredAbsErr = nextAbsError;
			if(nextAbsError < FILTERED_ERROR_THRESHOLD)
			{
				if(!isLongTermFilteredStable)
				{
					if(!hasTimeStartFilteredStable)
					{
						timeStartFilteredStable = time;
						hasTimeStartFilteredStable = true;
					}
					
					if(time - timeStartFilteredStable > DURATION_FILTERED_STABLE)
					{
						isLongTermFilteredStable = true;
						
						updateStable();
					}
				}

				nUnstableFilteredReadouts = 0;		
			}
			else
			{
				// Before stability as after it, the third bad reading in a row restarts the window;
				// after it, stability is lost too.
				nUnstableFilteredReadouts++;
	
				if(nUnstableFilteredReadouts > nNeededUnstableReadouts)
				{
					hasTimeStartFilteredStable = false;

					if(isLongTermFilteredStable)
					{
						isLongTermFilteredStable = false;

						updateStable();
					}
				}

			}
		
			isFilteredStabilityUpToDate = true;
			updateStable();
			checkPendingNotification(time);
						
		}



		double lastFilteredAbsErr;


		private double EstimateTimeTillFilteredAccept()
		{
			// Assumes exponential relaxation of the filtered error: time = tau*ln(err/threshold).
			// For example, err 0.001 with tau 100 gives 100*ln(10), about 230; at or below the
			// threshold it yields 0.
			double ratio = lastFilteredAbsErr / FILTERED_ERROR_THRESHOLD;

			// пробуем экстраполировать показания, полученные за последнее время,
			// экспонентой (релаксация).

			double result = 0;
			if(ratio > 1)
			{
				double t = server.BathMeasurer.BathTemperatureFilterTimeConstant;
				double gamma = Math.Log(ratio);

				result = gamma*t;
			}

			return result;
		}


		// Определяет, сколько примерно осталось времени до достижения целевой температуры.
		// Учитывается, что состояние будет считаться установившимся только, если оно сохраниться
		// в течение определенного времени.
		// Если состояние устойчиво установившееся, то вернется 0.
		internal double ApproximateDurationUntilTargetTemperatureReached()
		{						
			if(scanTimeLeftValue == null)
			{
				scanTimeLeftValue = (FloatValue)server.device.thermostatData.getValue("volatileData.publicData.activeTemperatureScan.timeLeft");
			}

			DoubleEx scanTimeLeft = scanTimeLeftValue.Get();
			// While a scan is running, the remaining scan time plus the longer of the raw and
			// filtered settling windows is returned, whatever the current stability.
			if(scanTimeLeft.Valid)
			{
				double d = scanTimeLeft.Value;
				double b1 = DURATION_STABLE;

				double t2 = EstimateTimeTillFilteredAccept();
				double b2 = t2 + DURATION_FILTERED_STABLE;

				b1 = Math.Max(b1, b2);

				return d + b1;
			}




			double b = 0;

			double b1_old = 0;
	
			bool bothStable = isLongTermStable && isLongTermFilteredStable;

			if(!bothStable)
			{
				if(hasTimeStartStable)
				{
					// Remaining part of a window already running; can be negative once elapsed,
					// hence Max with 0.
					double val = timeStartStable + DURATION_STABLE - lastInputTime;
					b1_old = Math.Max(b1_old, val);
				}
				else
				{
					// No window started yet, so a full settling period is still ahead after the
					// target is reached.
					b = Math.Max(b, DURATION_STABLE);
				}



				if(hasTimeStartFilteredStable)
				{
					double val = timeStartFilteredStable + DURATION_FILTERED_STABLE - lastInputTime;
					b1_old = Math.Max(b1_old, val);
				}
				else
				{
					double t2 = EstimateTimeTillFilteredAccept();
					double b2 = t2 + DURATION_FILTERED_STABLE;
					b = Math.Max(b, b2);
				}
			}


			double d_t = absoluteBathRegulator.ApproximateDurationUntilTargetTemperatureReached();

			double result = d_t + b;

			// Remaining time in an already-running window is a lower bound, not added to the
			// regulator's estimate.
			if(result < b1_old)
			{
				result = b1_old;
			}

			return result;
		}

	}
}
