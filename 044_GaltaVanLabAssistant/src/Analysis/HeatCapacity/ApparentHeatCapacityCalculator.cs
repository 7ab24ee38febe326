/*
 * Computes apparent heat capacity and mean heat flow against temperature from matching time,
 * temperature and heat-flow signal series. findTransitions splits the temperature record into
 * rising and falling scan spans using a hysteresis band. performAnalysis maps each span to an
 * index range, can replace its temperatures with a model fitted against the bath temperature, and
 * bins the span into fixed-width temperature slots. The slot-based calculations share the fields
 * temperatureRangeStart, capacitySums and dTSums, which every such call overwrites, so one
 * instance must not run two calculations at the same time. Reference runs are subtracted either on
 * the signal tables before analysis or on finished results, where spans are paired by temperature
 * overlap and scan rate and then re-binned onto a common grid.
 */
using System;
using System.Collections;

using GaltaVan.Util;

using GaltaVan.DataSets;
using GaltaVan.LabAssistant.Analysis.Tablemath;
using GaltaVan.LabAssistant.DataSets;
using GaltaVan.LabAssistant.Util;
using GaltaVan.LabAssistant.Util.Filter;

using GaltaVan.Util.StdMath;

namespace GaltaVan.LabAssistant.Analysis.HeatCapacity
{
	/// <summary>
	/// Keeps the slot width and the filter switch between calls; the slot arrays are scratch state
	/// that is rebuilt by every slot-based calculation.
	/// </summary>
	public class ApparentHeatCapacityCalculator
	{
		/// <summary>
		/// Used in two ways: as an absolute temperature band in findTransitions, and as a fraction
		/// (10%) of the temperature range in the vector form of FilterTemperatures.
		/// </summary>
		private const double SCAN_SEARCH_HYSTERESIS = 0.1;

		private static readonly bool DebugFilter;

		/// <summary>
		/// Width of one temperature slot, in the units of the temperature data; it must be above
		/// zero for the slot count to come out finite.
		/// </summary>
		private double temperatureResolution;
		private bool temperatureFilterEnabled;
		/// <summary>
		/// Lower edge of slot 0. Each calculation sets it to the minimum temperature of its window
		/// before addLine or getSlotLowerBound read it.
		/// </summary>
		private double temperatureRangeStart;

		/// <summary>
		/// Per slot, capacitySums holds the sum of value times covered temperature length and
		/// dTSums holds the covered length, so their ratio is a length-weighted mean.
		/// </summary>
		private double[] capacitySums;
		private double[] dTSums;

		public ApparentHeatCapacityCalculator( double temperatureResolution )
		{
			this.temperatureResolution = temperatureResolution;
		}

		/// <summary>
		/// Read by performAnalysis to decide whether each span's temperatures are first replaced by
		/// the model fit.
		/// </summary>
		public bool TemperatureFilterEnable
		{
			get
			{
				return temperatureFilterEnabled;
			}
			set
			{
				temperatureFilterEnabled = value;
			}
		}


		/// <summary>
		/// Seeds min and max with the value at start, then visits offsets count-1 down to 1. An
		/// empty vector gives a NaN span; count 0 or 1 on a non-empty vector gives a span of the
		/// value at start alone.
		/// </summary>
		public Span getSpan( IDoubleVector vector, int start, int count )
		{
			if ( vector.Count == 0 )
				return new Span( double.NaN, double.NaN );

			double min = vector[start], max = min;
			int j = count;
			while( --j > 0 )
			{
				double v = vector[start + j];
				if ( v < min )
					min = v;
				else if ( v > max )
					max = v;
			}

			return new Span( min, max );
		}

		/// <summary>
		/// Same scan over a whole array, but with no empty check: an empty array makes the first
		/// read throw.
		/// </summary>
		private Span getSpan( double[] array )
		{
			double min = array[0], max = min;
			int j = array.Length;
			while( --j > 0 )
			{
				double v = array[j];
				if ( v < min )
					min = v;
				else if ( v > max )
					max = v;
			}

			return new Span( min, max );
		}


		/// <summary>
		/// Covers the whole vector; an empty vector yields the NaN span.
		/// </summary>
		public Span getSpan( IDoubleVector vector )
		{
			return getSpan( vector, 0, vector.Count );
		}

		/// <summary>
		/// Example: with range start 20 and resolution 0.5, slot 3 starts at 21.5.
		/// </summary>
		private double getSlotLowerBound( int slot )
		{
			return temperatureRangeStart + slot * temperatureResolution;
		}

		// Notes the given temperature/value line and distributes it to the appropriate slots.
		private void addLine( double temperature1, double temperature2, double value )
		{
			// Floor rather than truncation, so temperatures below the range start give negative
			// indices; e.g. start 20, resolution 0.5, temperature 21.3 gives floor(2.6) = 2.
			int slotIndex1 = (int) Math.Floor( (temperature1 - temperatureRangeStart) / temperatureResolution );
			int slotIndex2 = (int) Math.Floor( (temperature2 - temperatureRangeStart) / temperatureResolution );

			if ( slotIndex1 == slotIndex2 )
			{

				// Segments that fall wholly outside the slot arrays are dropped. A window's
				// maximum temperature always maps to the last slot, because the slot count is
				// built from the same span.
				if ( slotIndex1 < 0 || slotIndex1 >= capacitySums.Length )
					return;

				// The whole line segment is within one slot: No splitting required.
				double dTemperature = Math.Abs( temperature2 - temperature1 );

				// The absolute length is used, so the weight is the same whichever way the segment
				// runs.
				capacitySums[slotIndex1] += value * dTemperature;
				dTSums[slotIndex1] += dTemperature;
				return;
			}

			// Split the line segment if it extends past one slot.
			int slotIndexBottom, slotIndexTop;
			double tempBottom, tempTop;
			// Orders the ends by temperature so the splitting below works the same for heating and
			// cooling segments.
			if ( slotIndex2 < slotIndex1 )
			{
				slotIndexBottom = slotIndex2;
				slotIndexTop = slotIndex1;
				tempBottom = temperature2;
				tempTop = temperature1;
			}
			else
			{
				slotIndexBottom = slotIndex1;
				slotIndexTop = slotIndex2;
				tempBottom = temperature1;
				tempTop = temperature2;
			}

			// Split out the partial-slot segment in the bottom slot, if any
			if ( slotIndexBottom >= 0 && slotIndexBottom < capacitySums.Length )
			{
				// Bottom partial piece runs from the lower end up to the top edge of its slot.
				// Example: start 20, resolution 0.5, segment 20.3 to 21.2 with value 4 gives slot
				// 0 a length of 0.2 and a capacity of 0.8.
				double d = getSlotLowerBound( slotIndexBottom + 1 ) - tempBottom;
				capacitySums[slotIndexBottom] += value * d;
				dTSums[slotIndexBottom] += d;
			}

			// Add the full-slot segments
			for ( int i = slotIndexBottom + 1; i < slotIndexTop; i++ )
			{
				// Each slot strictly between the end slots gets a full resolution of length. Every
				// index is range-checked on its own, so a segment that sticks out of the grid
				// still fills the slots that lie inside it.
				if ( i >= 0 && i < capacitySums.Length )
				{
					capacitySums[i] += value * temperatureResolution;
					dTSums[i] += temperatureResolution;
				}
			}

			// Split out the partial-slot segment in the top slot, if any
			if ( slotIndexTop >= 0 && slotIndexTop < capacitySums.Length )
			{
				// Top partial piece runs from the lower edge of the top slot to the upper end. In
				// the example above, slot 1 gets 0.5 and slot 2 gets 21.2 - 21.0 = 0.2, so the
				// lengths add up to 0.9, which is |21.2 - 20.3|.
				double d = tempTop - getSlotLowerBound( slotIndexTop );
				capacitySums[slotIndexTop] += value * d;
				dTSums[slotIndexTop] += d;
			}
		}

		/// <summary>
		/// Writes the scan direction into the result as start and end temperatures, using only the
		/// first and last entries of the temperatures array. The pair is ordered low to high when
		/// the scan's first raw temperature lies below their midpoint. The array must not be empty.
		/// </summary>
		private void FillInStartEndTemp( HeatCapacityData heatCapData, IDoubleVector temperatureVec, int startIndex )
		{
			double minTemp = heatCapData.temperatures[0];
			double maxTemp = heatCapData.temperatures[heatCapData.temperatures.Length - 1];

			// Although slots in heatCapData can be non-continous
			// there should always be an min and max.

			double tempMin = Math.Min( minTemp, maxTemp );
			double tempMax = Math.Max( minTemp, maxTemp );
			double tempMiddle = ( tempMin + tempMax ) / 2.0;

			// Reads the raw temperature vector at the window start, so the direction comes from
			// the measured data rather than from the binned slots.
			double startTemp = temperatureVec[startIndex];

			double calcTempStart;
			double calcTempEnd;
			if ( startTemp < tempMiddle )
			{
				calcTempStart = tempMin;
				calcTempEnd = tempMax;
			}
			else
			{
				calcTempStart = tempMax;
				calcTempEnd = tempMin;
			}

			heatCapData.startTemperature = calcTempStart;
			heatCapData.endTemperature = calcTempEnd;
		}

		/// <summary>
		/// Each consecutive sample pair gives one segment with capacity = mean signal × Δtime /
		/// Δtemperature. addLine spreads that capacity over the slots by temperature length, and
		/// two SlotIntegrators collect signal×time and time per slot for the heat flow. Resets the
		/// shared slot fields first.
		/// </summary>
		internal HeatCapacityData calculateApparentHeatCapacity( IDoubleVector timeVec, IDoubleVector temperatureVec, IDoubleVector signalVec, int startIndex, int count )
		{

			Span temperatureSpan = getSpan( temperatureVec, startIndex, count );
			temperatureRangeStart = temperatureSpan.min;

			// Example: a span of 20 to 29.8 with resolution 0.5 gives (9.8 / 0.5 + 1) truncated =
			// 20 slots, and 29.8 falls in slot floor(19.6) = 19, the last one.
			int numberOfSlots = (int) ( ( temperatureSpan.max - temperatureSpan.min ) / temperatureResolution + 1 );

			capacitySums = new double[numberOfSlots];
			dTSums = new double[numberOfSlots];

			// Used to integrate the signal/time line integral
			SlotIntegrator slotIntegratorSignalTime = new SlotIntegrator( temperatureSpan.min, temperatureResolution, numberOfSlots );
			// Used to integrate the time line integral
			SlotIntegrator slotIntegratorTime = new SlotIntegrator( temperatureSpan.min, temperatureResolution, numberOfSlots );

			// Segment i joins sample i-1 to sample i, so a window of count samples yields count-1
			// segments.
			for ( int i = startIndex + 1; i < startIndex + count; i++ )
			{
				double temperature1 = temperatureVec[i - 1];
				double temperature2 = temperatureVec[i];
				double dTemperature = temperature2 - temperature1;

				double signalAverage = ( signalVec[i] + signalVec[i - 1] ) / 2.0;
				double deltaTime = timeVec[i] - timeVec[i - 1];

				double numerator = signalAverage * deltaTime;
				double apparentHeatCapacity = numerator / dTemperature;

				// A segment with no temperature change divides by zero; it is skipped here, so it
				// adds nothing to the capacity sums or to either integrator.
				if ( double.IsNaN( apparentHeatCapacity ) || double.IsInfinity( apparentHeatCapacity ) )
				{
					continue;
				}

				addLine( temperature1, temperature2, apparentHeatCapacity );

				double slotLowerBound, slotLowerBoundSignal;
				double slotUpperBound, slotUpperBoundSignal;

				// The integrators take the lower-temperature end first, each end paired with its
				// own signal, whatever the scan direction.
				if ( temperature1 < temperature2 )
				{
					slotLowerBound = temperature1;
					slotLowerBoundSignal = signalVec[i - 1];
					slotUpperBound = temperature2;
					slotUpperBoundSignal = signalVec[i];
				}
				else
				{
					slotLowerBound = temperature2;
					slotLowerBoundSignal = signalVec[i];
					slotUpperBound = temperature1;
					slotUpperBoundSignal = signalVec[i - 1];
				}

				// Both ends are scaled by the same Δtime, so the second integrator gets the
				// matching time weight for the heat-flow ratio.
				slotIntegratorSignalTime.addToSlots( slotLowerBound, slotLowerBoundSignal * deltaTime, slotUpperBound, slotUpperBoundSignal * deltaTime );
				slotIntegratorTime.addToSlots( slotLowerBound, deltaTime, slotUpperBound, deltaTime );
			}

			// Calculate average apparent heat capacity in each slot
			HeatCapacityData heatCapData = new HeatCapacityData();

			heatCapData.apparentHeatCapacity = new double[numberOfSlots];
			heatCapData.heatflow = new double[numberOfSlots];
			heatCapData.temperatures = new double[numberOfSlots];


			for ( int i = 0; i < numberOfSlots; i++ )
			{
				heatCapData.temperatures[i] = getSlotLowerBound( i ) + temperatureResolution * 0.5;
				// A slot that no segment reached has a length sum of 0, so its value comes out as
				// 0/0 = NaN. The capacity is stored negated.
				double sum = capacitySums[i] / dTSums[i];
				heatCapData.apparentHeatCapacity[i] = -sum;
				// Heat flow per slot is the signal-time reading divided by the time reading of the
				// same slot.
				heatCapData.heatflow[i] = slotIntegratorSignalTime[i] / slotIntegratorTime[i];
			}

			// The time range spans the first and last sample of the window, not just the samples
			// that were used.
			heatCapData.timeRange = new Range( timeVec[startIndex], timeVec[startIndex + count - 1] );

			FillInStartEndTemp( heatCapData, temperatureVec, startIndex );

			return heatCapData;
		}

		/// <summary>
		/// Whole-vector form: the count comes from timeVec, so the temperature and signal vectors
		/// must be at least that long.
		/// </summary>
		internal HeatCapacityData calculateApparentHeatCapacity( IDoubleVector timeVec, IDoubleVector temperatureVec, IDoubleVector signalVec )
		{
			return calculateApparentHeatCapacity( timeVec, temperatureVec, signalVec, 0, timeVec.Count );
		}

		internal HeatCapacityData CalculateApparentHeatCapacity_HeatflowInteg( IDoubleVector timeVec,
			IDoubleVector temperatureVec, IDoubleVector signalVec )
		{
			return CalculateApparentHeatCapacity_HeatflowInteg( timeVec, temperatureVec, signalVec, 0,
																 timeVec.Count );
		}

		/// <summary>
		/// Unlike calculateApparentHeatCapacity, this does not divide each segment by its
		/// Δtemperature, so isothermal segments are kept. Capacity per slot is the slot's
		/// signal-time integral divided by the slot width, with its sign set by the overall scan
		/// direction. performAnalysis uses this form.
		/// </summary>
		internal HeatCapacityData CalculateApparentHeatCapacity_HeatflowInteg( IDoubleVector timeVec, IDoubleVector temperatureVec, IDoubleVector signalVec, int startIndex, int count )
		{
			Span temperatureSpan = getSpan( temperatureVec, startIndex, count );
			temperatureRangeStart = temperatureSpan.min;

			int numberOfSlots = (int) ( ( temperatureSpan.max - temperatureSpan.min ) / temperatureResolution + 1 );

			capacitySums = new double[numberOfSlots];
			dTSums = new double[numberOfSlots];

			// Used to integrate the signal/time line integral
			SlotIntegrator slotIntegratorSignalTime = new SlotIntegrator( temperatureSpan.min, temperatureResolution, numberOfSlots );
			// Used to integrate the time line integral
			SlotIntegrator slotIntegratorTime = new SlotIntegrator( temperatureSpan.min, temperatureResolution, numberOfSlots );

			for ( int i = startIndex + 1; i < startIndex + count; i++ )
			{
				double temp1, temp2;
				double signal1, signal2;
				double deltaTime;

				temp1 = temperatureVec[i - 1];
				temp2 = temperatureVec[i];
				deltaTime = timeVec[i] - timeVec[i - 1];
				signal1 = signalVec[i - 1];
				signal2 = signalVec[i];

				double slotLowerBound, slotLowerBoundSignal;
				double slotUpperBound, slotUpperBoundSignal;

				if ( temp1 < temp2 )
				{
					slotLowerBound = temp1;
					slotLowerBoundSignal = signal1;
					slotUpperBound = temp2;
					slotUpperBoundSignal = signal2;
				}
				else
				{
					slotLowerBound = temp2;
					slotLowerBoundSignal = signal2;
					slotUpperBound = temp1;
					slotUpperBoundSignal = signal1;
				}

				slotIntegratorSignalTime.addToSlots( slotLowerBound, slotLowerBoundSignal * deltaTime,
													 slotUpperBound, slotUpperBoundSignal * deltaTime );
				slotIntegratorTime.addToSlots( slotLowerBound, deltaTime, slotUpperBound, deltaTime );
			}

			// Calculate average apparent heat capacity in each slot
			HeatCapacityData heatCapData = new HeatCapacityData();

			heatCapData.apparentHeatCapacity = new double[numberOfSlots];
			heatCapData.heatflow = new double[numberOfSlots];
			heatCapData.temperatures = new double[numberOfSlots];

			double refTemp1 = temperatureVec[startIndex];
			double refTemp2 = temperatureVec[startIndex + count - 1];

			// A window that ends cooler than it starts counts as reversed. Its factor of -1 gives
			// the capacity the sign that dividing by a negative Δtemperature gives in the
			// segment-wise method.
			bool reversed = refTemp2 < refTemp1;
			double reversedFactor = ( reversed == true ? -1 : 1 );

			for ( int i = 0; i < numberOfSlots; i++ )
			{
				heatCapData.temperatures[i] = getSlotLowerBound( i ) + temperatureResolution * 0.5;
				double integ1 = slotIntegratorSignalTime.EvalSlotValueIntegral( i );
				double integ2 = slotIntegratorTime.EvalSlotValueIntegral( i );
				// The mean heat flow in the slot is the signal-time integral over the time
				// integral.
				double flow = integ1 / integ2;
				// Example: a signal-time integral of 12 over a 0.5-wide slot in a cooling scan
				// gives -1 × 12 / 0.5 = -24, which is stored as +24.
				double apparentHeatCapacity = reversedFactor * integ1 / temperatureResolution;
				heatCapData.apparentHeatCapacity[i] = -apparentHeatCapacity;
				heatCapData.heatflow[i] = flow;
			}

			heatCapData.timeRange = new Range( timeVec[startIndex], timeVec[startIndex + count - 1] );

			FillInStartEndTemp( heatCapData, temperatureVec, startIndex );

			return heatCapData;
		}

		/// <summary>
		/// Produces one point per segment, with no binning. The point sits at the midpoint
		/// temperature and midpoint time and uses the mean signal. Points keep the sample order, so
		/// temperatures follow the scan rather than being sorted. At least one segment with a
		/// temperature change is needed, because FillInStartEndTemp reads the first temperature.
		/// </summary>
		private HeatCapacityData calculateApparentHeatCapacityNonfiltered( IDoubleVector timeVec, IDoubleVector temperatureVec, IDoubleVector signalVec, int startIndex, int count )
		{
			HeatCapacityData heatCapData = new HeatCapacityData();

			IDoubleVector apparentHeatCapTmp = new ArrayDoubleVector();
			IDoubleVector heatflowTmp = new ArrayDoubleVector();
			IDoubleVector temperaturesTmp = new ArrayDoubleVector();
			IDoubleVector timesTmp = new ArrayDoubleVector();

			for ( int i = startIndex + 1; i < startIndex + count; i++ )
			{
				double temperature = temperatureVec[i - 1];
				double temperature2 = temperatureVec[i];
				double deltaTemperature = temperature2 - temperature;

				// Example: signals 2 and 4 give 3; with Δtime 10 and Δtemperature 0.5 the capacity
				// is 60, and -60 is stored.
				double signal = ( signalVec[i - 1] + signalVec[i] ) * 0.5;
				double time = ( timeVec[i] + timeVec[i - 1] ) * 0.5;
				double deltaTime = timeVec[i] - timeVec[i - 1];

				double signalTime = signal * deltaTime;
				if ( deltaTemperature != 0 )
				{
					double apparentHeatCapacity = signalTime / deltaTemperature;

					double temperaturesDataPoints = ( temperature + temperature2 ) * 0.5;

					apparentHeatCapTmp.Add( -apparentHeatCapacity );
					temperaturesTmp.Add( temperaturesDataPoints );
					heatflowTmp.Add( signal );
					timesTmp.Add( time );
				}
			}

			heatCapData.apparentHeatCapacity = apparentHeatCapTmp.ToArray();
			heatCapData.temperatures = temperaturesTmp.ToArray();
			heatCapData.heatflow = heatflowTmp.ToArray();
			heatCapData.times = timesTmp.ToArray();

			heatCapData.timeRange = new Range( timeVec[startIndex], timeVec[startIndex + count - 1] );

			FillInStartEndTemp( heatCapData, temperatureVec, startIndex );

			return heatCapData;
		}

		internal HeatCapacityData calculateApparentHeatCapacityNonfiltered( IDoubleVector timeVec, IDoubleVector temperatureVec, IDoubleVector signalVec )
		{
			int end = timeVec.Count;
			return calculateApparentHeatCapacityNonfiltered( timeVec, temperatureVec, signalVec, 0, end );
		}

		/// <summary>
		/// Fits three parameters (starting temperature and two time constants) with Newton-Raphson
		/// over FitEvaluator's residuals, starting from the first measured temperature and 6000 for
		/// both constants. Throws CalculationFailedException when the solver returns null. The
		/// model curve then replaces the window's temperatures, while the time vector, start and
		/// count stay the same.
		/// </summary>
		private TemperatureFunction ModelFitFilterTemperatures( TemperatureFunction src, TemperatureFunction bathTemperatureFn )
		{
			int fnStart = src.start;
			int fnCount = src.count;

			double t0 = src.temperatureVec[fnStart];

			double valMax = 6000.0;
			double[] start = new double[3] { t0, valMax, valMax };
			double[] eps = new double[3] { 1E-6, 0.01, 0.01 };

			FitEvaluator evaluater = new FitEvaluator( src, fnStart, fnCount, bathTemperatureFn );

			MultiNewtonRaphsonSolver solver = new MultiNewtonRaphsonSolver( 30 );

			double[] solution = solver.solve( evaluater, start, eps );

			if ( solution == null )
			{
				throw new CalculationFailedException( "Failed to filter temperatures" );
			}

			// evaluate overwrites lastTemperatureEval on every call, so this call leaves it
			// holding the curve for exactly the returned parameters.
			evaluater.evaluate( solution );

			IDoubleVector vec = new ArrayDoubleVector( src.temperatureVec );
			double[] tmpVec = evaluater.lastTemperatureEval;
			// Only the window positions are overwritten; samples outside it keep their source
			// values.
			for ( int i = 0; i < fnCount; i++ )
			{
				vec[fnStart + i] = tmpVec[i];
			}

			return new TemperatureFunction( src.timeVec, vec, fnStart, fnCount );
		}

		/// <summary>
		/// Replaces each window sample with the value of a weighted cubic fit over neighbours up to
		/// 1800 time units either side (half of width). Weights come from SmoothBumpFunction of the
		/// offset divided by that half width. Samples outside the window are copied unchanged.
		/// </summary>
		private TemperatureFunction PolyFilterTemperatures( TemperatureFunction src )
		{
			const int POLY_LIMIT = 3;
			int start = src.start;
			int count = src.count;
			int sourceLen = src.timeVec.Count;
			int fnEnd = start + count - 1;

			double[] timeVec = new double[sourceLen];
			src.timeVec.CopyTo( timeVec, 0 );

			double[] tempVec = new double[sourceLen];
			src.temperatureVec.CopyTo( tempVec, 0 );

			double[] outVec = new double[sourceLen];

			double width = 3600.0;

			LeastSquareFitter leastSq = new LeastSquareFitter( POLY_LIMIT + 1 );
			double[] polyTestVec = new double[POLY_LIMIT + 1];

			SmoothBumpFunction bumpFn = new SmoothBumpFunction();

			for ( int i = 0; i < sourceLen; i++ )
			{
				if ( i < start || i > fnEnd )
				{
					outVec[i] = tempVec[i];
					continue;
				}

				double time = timeVec[i];

				double timeLim = time - width / 2.0;

				double timeDif;

				int smoothStart = i;
				// Walks back to the earliest sample within the half width, then clamps to the
				// window start so no sample from before the window enters the fit.
				while( smoothStart > 0 && timeVec[smoothStart - 1] >= timeLim )
				{
					smoothStart--;
				}
				if ( smoothStart < start )
				{
					smoothStart = start;
				}
				// Holds half the width (1800); it serves both as the forward cutoff and as the
				// divisor that scales offsets into the -1 to 1 range.
				double invWidth = width / 2.0;

				leastSq.beginFit();

				for ( int j = smoothStart; j <= fnEnd; j++ )
				{
					timeDif = timeVec[j] - time;
					if ( timeDif > invWidth )
					{
						break;
					}
					double factor = bumpFn.Evaluate( timeDif / invWidth );

					double val = 1.0;
					// Fills the basis 1, d, d², d³ with d = offset from the current sample, so the
					// constant coefficient is the fitted value at the sample itself.
					for ( int k = 0; k < polyTestVec.Length; k++ )
					{
						polyTestVec[k] = val;
						val *= timeDif;
					}

					leastSq.addLine( polyTestVec, tempVec[j], factor, false );
				}
				double[] parameters = leastSq.solve();
				double newTemp = parameters[0];

				outVec[i] = newTemp;
			}

			ArrayDoubleVector newTempVec = new ArrayDoubleVector();

			for ( int i = 0; i < sourceLen; i++ )
			{
				newTempVec.Add( outVec[i] );
			}

			TemperatureFunction fn = new TemperatureFunction( src.timeVec, newTempVec, start, count );
			return fn;
		}

		/// <summary>
		/// Sums the squared change of slope at each interior point of the window, with times
		/// shifted by dtimeVec. Points where the slope changes sign are skipped, so local peaks and
		/// dips add nothing. Example: temperatures 0, 1, 3 at times 0, 1, 2 give slopes 1 and 2,
		/// which adds 1.
		/// </summary>
		private double CalcSummDiffSquare( double[] tempVec, double[] timeVec, double[] dtimeVec, int start, int count )
		{
			double weight = 0;

			for ( int i = 1; i < count - 1; i++ )
			{
				int workStart = start + i;

				double midTime1 = timeVec[workStart - 1] + dtimeVec[workStart - 1];
				double midTime2 = timeVec[workStart] + dtimeVec[workStart];
				double midTime3 = timeVec[workStart + 1] + dtimeVec[workStart + 1];

				double temp1 = tempVec[workStart - 1];
				double temp2 = tempVec[workStart];
				double temp3 = tempVec[workStart + 1];

				double dT1 = ( temp2 - temp1 ) / ( midTime2 - midTime1 );
				double dT2 = ( temp3 - temp2 ) / ( midTime3 - midTime2 );

				double dTDif = dT2 - dT1;

				// check for root
				if ( dT1 * dT2 < 0 )
				{
					continue;
				}

				double tmpVal = dTDif * dTDif;

				weight += tmpVal;
			}
			return weight;
		}

		/// <summary>
		/// Leaves temperatures as they are and instead moves each sample's time by an offset in
		/// dTimeVec, so that slope changes get smaller. The cost per point is its squared slope
		/// change plus lambda times its squared offset. Runs 5000 alternating sweeps of one-point
		/// Newton steps and returns times rebased to the first sample.
		/// </summary>
		private TemperatureFunction FilterTemperatures( TemperatureFunction src )
		{
			int start = src.start;
			int count = src.count;
			int sourceLen = src.timeVec.Count;

			double[] timeVec = new double[sourceLen];
			src.timeVec.CopyTo( timeVec, 0 );

			double[] dTimeVec = new double[sourceLen];

			double[] tempVec = new double[sourceLen];
			src.temperatureVec.CopyTo( tempVec, 0 );

			double[] timeOffsetVec = new double[sourceLen];

			for ( int i = 0; i < sourceLen; i++ )
			{
				// Times are made relative to timeVec[0], so the returned time vector no longer
				// carries the absolute times.
				timeOffsetVec[i] = timeVec[i] - timeVec[0];
			}

			int workStart = start;
			int workEnd = start + count - 1;

			// Remove trailing NaNs

			while( Double.IsNaN( tempVec[workEnd] ) )
			{
				workEnd--;
			}

			count = workEnd + 1 - workStart;

			double weight = CalcSummDiffSquare( tempVec, timeOffsetVec, dTimeVec, start, count );
			double lambda = 1E-10;
			double smallStep = 1E-6;

			for ( int j = 0; j < 5000; j++ )
			{
				// Even passes run forward and odd passes run backward. On the backward pass the
				// step is -1, so scanFirst - scanStep is the neighbour above.
				bool oddFlag = ( ( j & 1 ) != 0 );
				int scanFirst = ( oddFlag ? workEnd - 1 : workStart + 1 );
				int scanLast = ( oddFlag ? workStart + 1 : workEnd - 1 );
				int scanStep = ( oddFlag ? - 1 : 1 );

				double temp2 = tempVec[scanFirst];
				double temp1 = tempVec[scanFirst - scanStep];

				double time2 = timeOffsetVec[scanFirst] + dTimeVec[scanFirst];
				double time1 = timeOffsetVec[scanFirst - scanStep] + dTimeVec[scanFirst - scanStep];

				int i = scanFirst;
				// Forward sweeps adjust workStart+1 through workEnd-2 and backward ones adjust
				// workEnd-1 down through workStart+2; the two end samples never move. With only
				// three samples, scanFirst equals scanLast and nothing is adjusted.
				while( i != scanLast )
				{
					double temp3 = tempVec[i + scanStep];
					double time3 = timeOffsetVec[i + scanStep] + dTimeVec[i + scanStep];

					double dTime = dTimeVec[i];

					double dT1 = ( temp2 - temp1 ) / ( time2 - time1 );
					double dT2 = ( temp3 - temp2 ) / ( time3 - time2 );
					double dTDif = dT2 - dT1;

					// Only this point's own term is scored; the effect of moving it on its
					// neighbours' slope changes is not included.
					double weightLocal = dTDif * dTDif + lambda * dTime * dTime;

					double step2 = dTimeVec[i] + smallStep;
					double newTime2 = timeOffsetVec[i] + step2;
					double dT1b = ( temp2 - temp1 ) / ( newTime2 - time1 );
					double dT2b = ( temp3 - temp2 ) / ( time3 - newTime2 );
					double dTDifb = dT2b - dT1b;

					double weightLocal2 = dTDifb * dTDifb + lambda * step2 * step2;

					double step3 = dTimeVec[i] - smallStep;
					double newTime3 = timeOffsetVec[i] + step3;
					double dT1c = ( temp2 - temp1 ) / ( newTime3 - time1 );
					double dT2c = ( temp3 - temp2 ) / ( time3 - newTime3 );
					double dTDifc = dT2c - dT1c;

					double weightLocal3 = dTDifc * dTDifc + lambda * step3 * step3;

					// Central finite differences with ±smallStep give the first derivative (wFac2)
					// and second derivative (wPrime) of the local cost. The Newton step is then
					// -wFac2/wPrime; e.g. 2e-3 and 4e-2 give -0.05.
					double wFac2 = ( weightLocal2 - weightLocal3 ) / ( 2 * smallStep );
					double wPrime = ( weightLocal2 + weightLocal3 - 2 * weightLocal ) / ( smallStep * smallStep );

					// Steps are taken only where the local cost curves upward, and each one is
					// clamped to ±0.5 time units.
					if ( wPrime > 0 )
					{
						double wOptimum = -wFac2 / wPrime;
						if ( wOptimum < -0.5 )
						{
							wOptimum = -0.5;
						}
						if ( wOptimum > 0.5 )
						{
							wOptimum = 0.5;
						}
						dTimeVec[i] = dTime + wOptimum;
					}

					// The window slides with the neighbour time read before this point's update,
					// so the next point sees the old time2.
					time1 = time2;
					time2 = time3;
					temp1 = temp2;
					temp2 = temp3;

					i += scanStep;
				}
			}

			double src2 = CalcSummDiffSquare( tempVec, timeOffsetVec, dTimeVec, start, count );

			double progress = weight / src2;

			Console.WriteLine( "Blah" );

			ArrayDoubleVector newTimeVec = new ArrayDoubleVector();
			ArrayDoubleVector newTempVec = new ArrayDoubleVector();

			for ( int i = 0; i < sourceLen; i++ )
			{
				newTimeVec.Add( timeOffsetVec[i] + dTimeVec[i] );
				newTempVec.Add( tempVec[i] );
			}

			TemperatureFunction fn = new TemperatureFunction( newTimeVec, newTempVec, start, count );

			return fn;
		}

		/// <summary>
		/// Builds the residuals for the solver. It simulates a temperature that follows the
		/// interpolated bath temperature through a first-order lag, whose time constant varies
		/// linearly with temperature from tau0 at refTemp1 to tau1 at refTemp2.
		/// </summary>
		private class FitEvaluator : MultiParameterFunction
		{

			private double[] tempVec;
			private double[] timeVec;
			private double[] bathTempVec;
			/// <summary>
			/// Marks non-NaN measurements. NaN samples get a zero residual, and the previous model
			/// temperature stands in for them when the time constant is interpolated.
			/// </summary>
			private bool[] validVec;
			private double refTemp1;
			private double refTemp2;
			private double[] tmpRetVec;

			internal double[] lastTemperatureEval;

			internal FitEvaluator( TemperatureFunction src, int fnStart, int fnCount, TemperatureFunction bathTemperatureFn )
			{
				tempVec = new double[fnCount];
				timeVec = new double[fnCount];
				bathTempVec = new double[fnCount];
				validVec = new bool[fnCount];

				// Bath temperature is sampled at every window time, so the bath table only needs
				// to cover the window's times.
				DoubleVectorEvaluator bathTemperatureEvaluator = new DoubleVectorEvaluator( bathTemperatureFn.timeVec, bathTemperatureFn.temperatureVec, true );

				for ( int i = 0; i < fnCount; i++ )
				{
					tempVec[i] = src.temperatureVec[fnStart + i];
					timeVec[i] = src.timeVec[fnStart + i];
					validVec[i] = !Double.IsNaN(tempVec[i]);
					bathTempVec[i] = bathTemperatureEvaluator.evaluate(timeVec[i]);
				}

				tmpRetVec = new double[fnCount];
				lastTemperatureEval = new double[fnCount];

				// refTemp1 is the first sample and refTemp2 the last non-NaN one. They must
				// differ, since evaluate divides by their difference.
				refTemp1 = tempVec[0];
				int workEnd = tempVec.Length - 1;
				while( double.IsNaN( tempVec[workEnd] ) )
				{
					workEnd--;
				}
				refTemp2 = tempVec[workEnd];

			}

			/// <summary>
			/// Between samples the bath is taken as a straight line with the given slope. The exact
			/// lag response is then the line shifted by -slope×tau, plus the previous offset from
			/// that line decayed by exp(-Δtime/tau). Example: tau 100, Δtime 10, bath 20→21,
			/// previous 15: offTemp -5, addTemp ≈ -4.524, new ≈ 15.524.
			/// </summary>
			public ErrorVector evaluate( double[] parameters )
			{
				double temp0 = parameters[0];
				double tau0 = parameters[1];
				double tau1 = parameters[2];

				double prevTime = timeVec[0];
				double prevTemp = temp0;

				for ( int i = 0; i < timeVec.Length; i++ )
				{
					double time = timeVec[i];
					double deltaTime = time - prevTime;
					double temperature = validVec[i] ? tempVec[i] : prevTemp;

					// The time constant comes from the measured temperature at this sample, not
					// from the model value.
					double tau = tau0 + ( tau1 - tau0 ) * ( temperature - refTemp1 ) / ( refTemp2 - refTemp1 );

					// The first sample only sets the model to temp0; no step is taken because
					// Δtime there is 0.
					if ( i > 0 )
					{
						double prevBathTemp = bathTempVec[i - 1];
						double bathTemp = bathTempVec[i];
						double slope = ( bathTemp - prevBathTemp ) / deltaTime;

						double yLine = -slope * tau;
						double offLine = prevBathTemp + yLine;
						double offTemp = offLine - prevTemp;

						double addTemp = offTemp * Math.Exp( -deltaTime / tau );

						double dLine = bathTemp + yLine;

						double newTemp = dLine - addTemp;

						prevTemp = newTemp;
					}
					lastTemperatureEval[i] = prevTemp;

					if ( validVec[i] )
					{
						// The residual is model minus measurement.
						double value = prevTemp - tempVec[i];
						tmpRetVec[i] = value;
					}
					else
					{
						tmpRetVec[i] = 0;
					}

					prevTime = timeVec[i];
				}

				return new ErrorVector( tmpRetVec );
			}
		}

		/// <summary>
		/// Temperature range and signed scan rate of one result, as used by MatchSpans.
		/// </summary>
		private class SpanInfo
		{
			internal Range range;
			internal double approxRate;
		}
		/// <summary>
		/// Copies the window into arrays, marks the first point invalid and runs
		/// AdaptiveSplineFilter over it. The result is a new function indexed from 0 over the
		/// filter's own time points, so it no longer lines up with the source indices.
		/// </summary>
		private TemperatureFunction SplineFilterTemperatures( TemperatureFunction fn )
		{
			// Convert to argument domain
			double[] xVals = new double[fn.count];
			double[] yVals = new double[fn.count];
			bool[] valid = new bool[fn.count];

			for ( int i = 0; i < fn.count; i++ )
			{
				xVals[i] = fn.timeVec[i + fn.start];
				yVals[i] = fn.temperatureVec[i + fn.start];
				valid[i] = true;
			}
			valid[0] = false;

			TableRawData srcTable = new TableRawData( xVals, new double[][]
				{
			  yVals
					}, valid );

			TableRawData newTable = AdaptiveSplineFilter.Filter( srcTable, 0, 30, 3000 );
			ArrayDoubleVector newXVals = new ArrayDoubleVector( newTable.TimeData );

			ArrayDoubleVector newYVals = new ArrayDoubleVector( newTable.YDatas[0] );
			TemperatureFunction resultFn = new TemperatureFunction( newXVals, newYVals, 0, newXVals.Count );
			return resultFn;
		}

		/// <summary>
		/// Resamples the window onto 6000 equally spaced times, smooths them with SmoothBumpFilter,
		/// and interpolates the smoothed grid back at the original window times. The filter width
		/// is 3200 time units given in grid samples; e.g. a window of 0 to 59990 has a step of 10,
		/// which gives 320. The result is indexed from 0.
		/// </summary>
		private TemperatureFunction CutOffFilterTemperature( TemperatureFunction fn )
		{
			int gridSize = 6000;
			double start = fn.timeVec[fn.start];
			double step = ( fn.timeVec[fn.start + fn.count - 1] - start ) / ( gridSize - 1 );
			IncrementalVectorScanner scanner = new IncrementalVectorScanner( fn.timeVec );

			double[] gridVec = new double[gridSize];
			double[] gridTime = new double[gridSize];

			for ( int i = 0; i < gridVec.Length; i++ )
			{
				double time = start + i * step;
				gridTime[i] = time;
				gridVec[i] = scanner.interpolate( fn.temperatureVec, time );
			}

			double cutoffTime = 3200.0;

			IEquidistantFilter filter = new SmoothBumpFilter( cutoffTime / step );
			double[] filteredVec = filter.Filter( gridVec );

			ArrayDoubleVector filteredGrid = new ArrayDoubleVector( filteredVec );
			IncrementalVectorScanner scannerFiltered = new IncrementalVectorScanner( gridTime );

			double[] xVals = new double[fn.count];
			double[] yVals = new double[fn.count];
			bool[] valid = new bool[fn.count];

			for ( int i = 0; i < fn.count; i++ )
			{
				double time = fn.timeVec[fn.start + i];
				xVals[i] = time;
				yVals[i] = scannerFiltered.interpolate( filteredGrid, time );
				valid[i] = true;
			}
			valid[0] = false;

			TableRawData srcTable = new TableRawData( xVals, new double[][]
				{
			  yVals
					}, valid );

			ArrayDoubleVector newXVals = new ArrayDoubleVector( srcTable.TimeData );
			ArrayDoubleVector newYVals = new ArrayDoubleVector( srcTable.YDatas[0] );
			TemperatureFunction resultFn = new TemperatureFunction( newXVals, newYVals, 0, newXVals.Count );

			return resultFn;
		}

		/// <summary>
		/// Fits a straight line in time to the samples in the middle 80% of the temperature range.
		/// Measured values are kept at the start until the line first passes them, and at the end
		/// back to where the line last passes them; the line replaces everything in between. The
		/// input is returned unchanged when the fit yields no parameters.
		/// </summary>
		private IDoubleVector FilterTemperatures( IDoubleVector timeVec, IDoubleVector temperatureVec, int start, int count )
		{
			//
			// Temperature start/end correction filter

			double minTemp = double.PositiveInfinity, maxTemp = double.NegativeInfinity;

			for ( int i = 0; i < count; i++ )
			{
				double temp = temperatureVec[i + start];
				if ( temp < minTemp )
				{
					minTemp = temp;
				}
				if ( temp > maxTemp )
				{
					maxTemp = temp;
				}
			}

			LeastSquareFitter fitter = new LeastSquareFitter( 2 );
			double[] fitTemp = new double[2];

			// Example: minimum 20 and maximum 30 give a band of 1, so only samples from 21 to 29
			// enter the fit.
			double hysteresis = ( maxTemp - minTemp ) * SCAN_SEARCH_HYSTERESIS;

			double tempLim = minTemp + hysteresis;
			double tempLim2 = maxTemp - hysteresis;

			for ( int i = 0; i < count; i++ )
			{
				double temp = temperatureVec[i + start];
				if ( temp >= tempLim && temp <= tempLim2 )
				{
					fitTemp[0] = 1.0;
					// Time is measured from the window start, so parameters[0] is the line's value
					// at that start.
					fitTemp[1] = timeVec[i + start] - timeVec[start];
					fitter.addLine( fitTemp, temp );
				}
			}

			double[] parameters = fitter.solve();
			if ( parameters == null )
			{
				return temperatureVec;
			}

			// The line's slope decides which side counts as passed, in both the head and the tail
			// scans.
			bool isIncreasing = parameters[1] > 0;

			ArrayDoubleVector newTempVec = new ArrayDoubleVector();

			// The output is padded with zeros up to the window start, so index i+start lines up
			// with the input; its length is start+count.
			for ( int i = 0; i < start; i++ )
			{
				newTempVec.Add( 0.0 );
			}

			int start2 = 0;

			for ( int i = 0; i < count; i++ )
			{
				double temp = temperatureVec[i + start];
				double stepTemp = parameters[0] + parameters[1] * ( timeVec[i + start] - timeVec[start] );

				if ( isIncreasing && stepTemp > temp || !isIncreasing && stepTemp < temp )
				{
					break;
				}

				newTempVec.Add( temp );
				start2++;
			}
			int end = count;
			int end2 = 0;
			while( ( --end ) >= 0 )
			{
				double temp = temperatureVec[end + start];
				double stepTemp = parameters[0] + parameters[1] * ( timeVec[end + start] - timeVec[start] );

				if ( isIncreasing && stepTemp < temp || !isIncreasing && stepTemp > temp )
				{
					break;
				}
				end2++;
			}
			// start2 is advanced so the tail copy starts right after the replaced block. When head
			// and tail overlap, this loop is skipped and the measured values carry on from start2.
			for ( int i = start2; i < count - end2; i++ )
			{
				double newTemp = parameters[0] + parameters[1] * ( timeVec[i + start] - timeVec[start] );
				newTempVec.Add( newTemp );
				start2++;
			}

			for ( int i = start2; i < count; i++ )
			{
				double tmp = temperatureVec[i + start];
				newTempVec.Add( tmp );
			}

			return newTempVec;
		}

		/// <summary>
		/// For each time span, finds the sample index range, optionally swaps in the model-fit
		/// temperatures, and bins the span with the heat-flow-integral method. filtTemperatures is
		/// only allocated when filtering is on.
		/// </summary>
		internal AnalysisResults performAnalysis( IDoubleVector timeVec, IDoubleVector temperatureVec, IDoubleVector signalVec, Span[] timeSpans, TemperatureFunction bathTemperatureFn )
		{
			AnalysisResults results = new AnalysisResults();

			results.rawTemperatures = new TemperatureFunction( timeVec, temperatureVec, 0, timeVec.Count );

			bool enableTemperatureCorrection = temperatureFilterEnabled;

			if ( enableTemperatureCorrection )
			{
				results.filtTemperatures = new TemperatureFunction[timeSpans.Length];
			}
			results.heatCapacityDatas = new HeatCapacityData[timeSpans.Length];
			for ( int i = 0; i < timeSpans.Length; i++ )
			{
				Span timeSpan = timeSpans[i];

				IncrementalVectorScanner scanner = new IncrementalVectorScanner( timeVec );
				int spanStart = scanner.findFirstHigher( timeSpan.min );
				// A span whose start finds no sample is rejected with ArgumentException.
				if ( spanStart < 0 )
				{
					throw new ArgumentException( "Illegal span" );
				}
				int spanEnd = scanner.findLastLower( timeSpan.max );
				int spanCount = spanEnd + 1 - spanStart;

				IDoubleVector tempVec2 = temperatureVec;
				IDoubleVector timeVec2 = timeVec;
				int start2 = spanStart;
				int count2 = spanCount;

				if ( enableTemperatureCorrection )
				{
					// Temperature filter based on model-fit.
					TemperatureFunction subFn = new TemperatureFunction( timeVec, temperatureVec, spanStart, spanCount );
					TemperatureFunction corrTempFn = ModelFitFilterTemperatures( subFn, bathTemperatureFn );
					results.filtTemperatures[i] = corrTempFn;
					timeVec2 = corrTempFn.timeVec;
					tempVec2 = corrTempFn.temperatureVec;
					start2 = corrTempFn.start;
					count2 = corrTempFn.count;

				}
				// signalVec is indexed with start2 and count2. This still matches because the
				// model fit keeps the original time vector, start and count.
				HeatCapacityData heatCap = CalculateApparentHeatCapacity_HeatflowInteg( timeVec2, tempVec2, signalVec, start2, count2 );
				results.heatCapacityDatas[i] = heatCap;
			}
			return results;
		}

		/// <summary>
		/// Tracks a level that trails the temperature by SCAN_SEARCH_HYSTERESIS: above it while
		/// falling, below it while rising. When the direction flips, it closes a span from
		/// levelTime to the last time that pushed the level in the old direction, and the next span
		/// starts there. Example: rising to 30.0 at t=100, then 29.85 (inside the band), then 29.7
		/// at t=120 closes a span ending at 100.
		/// </summary>
		internal Span[] findTransitions( IDoubleVector timeVec, IDoubleVector temperatureVec, double timeStart )
		{
			ArrayList spans = new ArrayList();

			double level = 0;
			bool valid = false;
			int state = 0;
			double levelTime = 0.0;
			double goodPointTime = 0.0;

			for ( int i = 0; i < timeVec.Count; i++ )
			{
				double time = timeVec[i];
				// Samples before timeStart are ignored; the first one at or after it sets the
				// starting level.
				if ( time < timeStart )
				{
					continue;
				}
				double temp = temperatureVec[i];

				// Initialize level
				if ( !valid )
				{
					level = temp;
					valid = true;
					levelTime = time;
				}

				// Both checks run on every sample, but after one of them moves the level the other
				// cannot fire on the same sample.
				if ( temp - level > SCAN_SEARCH_HYSTERESIS )
				{
					if ( state < 0 )
					{
						spans.Add( new Span( levelTime, goodPointTime ) );
						levelTime = goodPointTime;
					}
					level = temp - SCAN_SEARCH_HYSTERESIS;
					state = 1;
					goodPointTime = time;
				}
				if ( level - temp > SCAN_SEARCH_HYSTERESIS )
				{
					if ( state > 0 )
					{
						spans.Add( new Span( levelTime, goodPointTime ) );
						levelTime = goodPointTime;
					}
					level = temp + SCAN_SEARCH_HYSTERESIS;
					state = -1;
					goodPointTime = time;
				}

				// Update last good time
				if ( state == 0 )
				{
					goodPointTime = time;
				}
			}

			// Add last span
			if ( valid )
			{
				// The final span always ends at the last sample's time. If no sample reached
				// timeStart, no span is produced.
				spans.Add( new Span( levelTime, timeVec[timeVec.Count - 1] ) );
			}

			Span[] results = (Span[])ArrayUtilities.toArray( spans, typeof( Span ) );

			return results;
		}

		/// <summary>
		/// Reads the "time" and "temperature" columns of the given table as a function over all
		/// rows.
		/// </summary>
		private TemperatureFunction LoadTemperatureFunction( DataSet resultsData, string bathTemperaturePath )
		{
			TableValue table = resultsData.getTable( bathTemperaturePath );
			IDoubleVector timeVector = table.getTimeColumn( "time" );
			IDoubleVector temperatureVector = table.getDoubleColumn( "temperature" );
			TemperatureFunction bathTemperatureFn = new TemperatureFunction( timeVector, temperatureVector, 0, timeVector.Count );

			return bathTemperatureFn;
		}

		/// <summary>
		/// Takes the time, temperature and signal vectors from one table, or merges two tables onto
		/// a common time column. Scanning starts at the first MAIN section of the signal table,
		/// then spans are found and analysed. DataSetException is rethrown as ArgumentException
		/// carrying its text.
		/// </summary>
		internal AnalysisResults performAnalysis( DataSet resultsData, Signal signal, string temperaturePath, string temperatureColumnName, string bathTemperaturePath )
		{
			try
			{
				TableValue signalTable = signal.Table;
				string column = signal.ColumnKey;

				TableValue tempTable = resultsData.getTable( temperaturePath );
				IDoubleVector timeVec;
				IDoubleVector temperatureVec;
				IDoubleVector signalVec;
				// A reference comparison: only the very same table object skips the merge.
				if ( signalTable == tempTable )
				{
					timeVec = signalTable.getDoubleColumn( "time" );
					temperatureVec = signalTable.getDoubleColumn( temperatureColumnName );
					signalVec = signalTable.getDoubleColumn( column );
				}
				else
				{
					using( TableMerger merger = new TableMerger() )
					{
						merger.addColumn( signalTable, column, "heatflow" );
						merger.addColumn( tempTable, temperatureColumnName, "temperature" );

						TableValue mergedTable = merger.getTable();

						timeVec = mergedTable.getDoubleColumn( "time" );
						temperatureVec = mergedTable.getDoubleColumn( "temperature" );
						signalVec = mergedTable.getDoubleColumn( "heatflow" );
					}
				}

				// Load the bath temperature function.
				TemperatureFunction bathTemperatureFn = LoadTemperatureFunction( resultsData, bathTemperaturePath );
				{
					// Pass 1: Identify sections
					TableSectionsValue tableSections = TableSectionsValue.getSectionsFromTable( signalTable, false );
					// With no sections, or no MAIN section, negative infinity lets findTransitions
					// consider every sample.
					double timeStart = double.NegativeInfinity;
					if ( tableSections != null )
					{
						for ( int i = 0; i < tableSections.getNumSections(); i++ )
						{
							TableSection section = tableSections.Get( i );
							if ( section.getType() == SectionType.MAIN )
							{
								timeStart = section.getStart();
								break;
							}
						}
					}
					// Pass 2: Find transition spans, starting at the first MAIN (temperature scan) section.
					Span[] transitionSpans = findTransitions( timeVec, temperatureVec, timeStart );

					// Pass 3: Process transition data.
					return performAnalysis( timeVec, temperatureVec, signalVec, transitionSpans, bathTemperatureFn );
				}
			}
			catch( DataSetException e )
			{
				throw new ArgumentException( e.ToString() );
			}
		}

		internal Signal GetSignal( DataSet resultsData, string signalPath, string signalColumnName )
		{
			TableValue signalTable = resultsData.getTable( signalPath );
			return new Signal( signalTable, signalColumnName );
		}

		/// <summary>
		/// Both tables need a valid time origin. The reference is shifted by the difference of the
		/// origins so its times line up with the signal's clock; e.g. origins 1000 and 400 shift it
		/// by 600. The difference column keeps the signal's key, name, quantity and unit, and the
		/// result takes the signal's origin.
		/// </summary>
		internal Signal SubtractReference( Signal signal, Signal reference )
		{
			TableValue signalTable = signal.Table;
			TableValue referenceTable = reference.Table;

			DoubleEx signalTimeOrigin = PrimitiveTableOps.GetTimeOrigin( signalTable );
			DoubleEx refTimeOrigin = PrimitiveTableOps.GetTimeOrigin( referenceTable );

			if( !signalTimeOrigin.Valid || !refTimeOrigin.Valid )
				throw new ArgumentException( "No TimeOrigin supplied" );

			// Temporary identifiers
			string signalColumnKey = signal.ColumnKey;
			string signalLocalName = signalTable.getLocalizedName(signal.ColumnKey);
			string signalQuantity = signalTable.getColumnQuantity(signal.ColumnKey);
			string signalUnit = signalTable.getColumnUnit(signal.ColumnKey);

			TableValue shiftedReference = PrimitiveTableOps.ShiftTime( referenceTable, signalTimeOrigin.Value - refTimeOrigin.Value );

			TableValue subtractTable = PrimitiveTableOps.Subtract( signalTable, signal.ColumnKey, 
				shiftedReference, reference.ColumnKey,
				signalColumnKey, signalLocalName, signalQuantity, signalUnit);

			PrimitiveTableOps.SetTimeOrigin( subtractTable, signalTimeOrigin );

			return new Signal( subtractTable, signalColumnKey );
		}

		/// <summary>
		/// Spacing is taken from the first two temperatures, absolute so that descending order
		/// works; with fewer than two, the slot resolution is used.
		/// </summary>
		private double getStep( double[] temperatureArray )
		{
			if( temperatureArray.Length < 2 )
				return temperatureResolution;
			else
				return Math.Abs( temperatureArray[1] - temperatureArray[0] );
		}

		/// <summary>
		/// Widens slot centres by half a step to their outer edges; e.g. centres 20.25 to 29.75
		/// with step 0.5 give 20 to 30.
		/// </summary>
		private Span getExtendedSpan( double[] temperatureArray )
		{
			Span span = getSpan( temperatureArray );
			double step = getStep( temperatureArray );
			return new Span( span.min - step * 0.5, span.max + step * 0.5 );
		}

		/// <summary>
		/// Re-bins source and reference results onto one grid that covers only their overlap, with
		/// each input point spread over its own slot width. Reference capacities are negated, so
		/// each slot of the capacity integrator holds source minus reference.
		/// </summary>
		private HeatCapacityData subtractReference( HeatCapacityData source, HeatCapacityData reference )
		{
			Span spanPrimary = getExtendedSpan( source.temperatures );
			double sourceTempStep = getStep( source.temperatures );

			Span spanRef = getExtendedSpan( reference.temperatures );
			double referenceTempStep = getStep( reference.temperatures );

			double temperatureRangeStart = Math.Max( spanPrimary.min, spanRef.min );
			// Aligns the grid start to the source grid in whole resolutions; e.g. source edge 20,
			// reference edge 20.3, resolution 0.5 give ceil(0.6) = 1 and a start of 20.5.
			temperatureRangeStart = spanPrimary.min + Math.Ceiling( ( temperatureRangeStart - spanPrimary.min ) / temperatureResolution ) * temperatureResolution;
			Span span = new Span( temperatureRangeStart, Math.Min( spanPrimary.max, spanRef.max ) );
			int slotCount = (int) ( ( span.max - span.min ) / temperatureResolution + 1 );

			SlotIntegrator heatflowIntegrator = new SlotIntegrator( span.min, temperatureResolution, slotCount );
			SlotIntegrator apparentHeatCapacityIntegrator = new SlotIntegrator( span.min, temperatureResolution, slotCount );

			HeatCapacityData result = new HeatCapacityData();

			for( int i = 0; i < source.temperatures.Length; i++ )
			{
				double lowerTemperature = source.temperatures[i] - sourceTempStep * 0.5;
				double upperTemperature = source.temperatures[i] + sourceTempStep * 0.5;
				double heatflow = source.heatflow[i];
				heatflowIntegrator.addToSlots( lowerTemperature, heatflow, upperTemperature, heatflow );

				double sampleApparentHeatCapacity = source.apparentHeatCapacity[i];
				apparentHeatCapacityIntegrator.addToSlots( lowerTemperature, sampleApparentHeatCapacity, upperTemperature, sampleApparentHeatCapacity );
			}

			for( int i = 0; i < reference.temperatures.Length; i++ )
			{
				double lowerTemperature = reference.temperatures[i] - referenceTempStep * 0.5;
				double upperTemperature = reference.temperatures[i] + referenceTempStep * 0.5;
								
				double heatflow = reference.heatflow[i];
				heatflowIntegrator.addToSlots( lowerTemperature, heatflow, upperTemperature, heatflow );

				double referenceApparentHeatCapacity = -reference.apparentHeatCapacity[i]; // Negated to make subtraction later
				apparentHeatCapacityIntegrator.addToSlots( lowerTemperature, referenceApparentHeatCapacity, upperTemperature, referenceApparentHeatCapacity );
			}

			result.apparentHeatCapacity = new double[slotCount];
			result.heatflow = new double[slotCount];
			result.temperatures = new double[slotCount];

			for( int i = 0; i < slotCount; i++ )
			{
				// Uses the local temperatureRangeStart computed above, which hides the field of
				// the same name.
				result.temperatures[i] = temperatureRangeStart + i * temperatureResolution + temperatureResolution * 0.5;

				result.apparentHeatCapacity[i] = 2.0 * apparentHeatCapacityIntegrator[i];
				result.heatflow[i] = 2.0 * heatflowIntegrator[i];
			}

			// Scan direction is taken from the source result and applied to the new grid's end
			// slots.
			if( source.endTemperature > source.startTemperature )
			{
				result.endTemperature = result.temperatures[result.temperatures.Length - 1];
				result.startTemperature = result.temperatures[0];
			}
			else
			{
				result.endTemperature = result.temperatures[0];
				result.startTemperature = result.temperatures[result.temperatures.Length - 1];
			}

			return result;
		}

		/// <summary>
		/// Temperature range and mean rate of one scan. Leading and trailing NaN slots are skipped.
		/// The rate is signed by the scan direction, and all slots being NaN
		/// runs out of bounds.
		/// </summary>
		private SpanInfo GetSpanInfo( HeatCapacityData data )
		{
			int startIndex = 0;
			while( Double.IsNaN( data.temperatures[startIndex] ) )
			{
				startIndex++;
			}

			double min = data.temperatures[startIndex];
			int endIndex = data.temperatures.Length - 1;
			while( Double.IsNaN( data.temperatures[endIndex] ) )
			{
				endIndex--;
			}
			double max = data.temperatures[endIndex];

			// Example: a cooling scan covering 20 to 30 gives a numerator of -10, which is then
			// divided by timeRange.Length.
			double approxRate = ( data.endTemperature < data.startTemperature ? min - max : max - min ) / data.timeRange.Length;

			return new SpanInfo { range = new Range( min, max ), approxRate = approxRate };
		}

		/// <summary>
		/// For each source span, picks the reference span whose temperature overlap is at least 80%
		/// of the source width and whose rate is closest. Unmatched entries get -1, and null is
		/// returned when no source span matched at all.
		/// </summary>
		private int[] MatchSpans( AnalysisResults source, AnalysisResults reference )
		{
			int[] result = new int[source.heatCapacityDatas.Length];
			bool valid = false;
			for( int i = 0; i < source.heatCapacityDatas.Length; i++ )
			{
				HeatCapacityData primaryData = source.heatCapacityDatas[i];

				SpanInfo spanInfo = GetSpanInfo( primaryData );
				double sourceSpanWidth = spanInfo.range.Max - spanInfo.range.Min;

				double minDif = double.PositiveInfinity;

				int matchingItem = -1;

				for( int j = 0; j < reference.heatCapacityDatas.Length; j++ )
				{
					HeatCapacityData refStepData = reference.heatCapacityDatas[j];
					SpanInfo refStepInfo = GetSpanInfo( refStepData );

					// Only match spans which overlap with > 80%
					double overlapMin = Math.Max( spanInfo.range.Min, refStepInfo.range.Min );
					double overlapMax = Math.Min( spanInfo.range.Max, refStepInfo.range.Max );
					double overlap = overlapMax - overlapMin;
					// Example: source 20 to 30 and reference 22 to 31 overlap by 8, a ratio of
					// 0.8, which is not below the limit and so still qualifies.
					if( overlap / sourceSpanWidth < 0.8 )
						continue;

					double difInRate = Math.Abs( refStepInfo.approxRate - spanInfo.approxRate );

					if( difInRate < minDif )
					{
						minDif = difInRate;
						matchingItem = j;
					}
				}

				result[i] = matchingItem;
				if( matchingItem >= 0 )
				{
					valid = true;
				}
			}
			if( !valid )
			{
				return null;
			}

			return result;
		}
				
		/// <summary>
		/// Throws when no span matched. Source spans without a match leave a null entry in
		/// heatCapacityDatas.
		/// </summary>
		internal AnalysisResults subtractReference( AnalysisResults source, AnalysisResults reference )
		{
			int[] refDataIndexArr = MatchSpans( source, reference );
			if( refDataIndexArr == null )
				throw new CalculationFailedException( "Spans did not match" );

			AnalysisResults result = new AnalysisResults();
			result.sourceResults = source;
			result.referenceResults = reference;

			result.heatCapacityDatas = new HeatCapacityData[source.heatCapacityDatas.Length];

			for( int i = 0; i < source.heatCapacityDatas.Length; i++ )
			{
				HeatCapacityData sourceData = source.heatCapacityDatas[i];

				int refDataIndex = refDataIndexArr[i];

				if( refDataIndex >= 0 )
				{
					HeatCapacityData refData = reference.heatCapacityDatas[refDataIndex];

					HeatCapacityData subRes = subtractReference( sourceData, refData );

					result.heatCapacityDatas[i] = subRes;
				}
			}

			return result;
		}

		/// <summary>
		/// A plain min/max pair, used for both temperature and time ranges; no ordering between the
		/// two is enforced.
		/// </summary>
		public class Span
		{
			internal double min, max;

			public Span()
			{
			}

			public Span( double min, double max )
			{
				this.min = min;
				this.max = max;
			}
		}

		static ApparentHeatCapacityCalculator()
		{
		}
	}
}
