using System;
using System.Diagnostics;
using GaltaVan.Util;
using GaltaVan.Util.StdMath.Function;
using IntervalList = System.Collections.Generic.IList<GaltaVan.Util.StdMath.Function.SimpleFunction.Interval>;

namespace GaltaVan.LabAssistant.Util.HugeHistory
{
	/// <summary>
	/// An indexed function that is based on enormous time stepped measurements
	/// </summary>
	public class HugeHistoryFunction : SimpleFunction, IDisposable
	{
		private const int Reduction = 4;
		private const double ooReduction = 1.0 / 4.0;
		private const double OneHalf = 0.5;

		private const int MinNumMinMaxSlots = 1;

		/// <summary>
		/// Defines entire data intervals as data are put in slots
		/// </summary>
		private HugeHistoryStepping stepping;

		/// <summary>
		/// Used for synchronizing accesses from multiple threads.
		/// </summary>
		private TrackedMonitor syncRoot;

		/// <summary>
		/// The reciprocal of the slot width, which is used to speed up the
		/// calculation of measurement slot numbers.
		/// </summary>
		private readonly double ooSlotWidth;

		/// <summary>
		/// Shift, in addition to the one in stepping, for use when shifting
		/// a function such as a baseline.
		/// </summary>
		private double shift;

		/// <summary>
		/// The reader that will provide data from the measurement function
		/// </summary>
		private HugeHistoryReader hugeHistoryReader;

		/// <summary>
		/// A handle to the given measurement function's region of the global
		/// measurement cache.
		/// </summary>
		private HugeFunctionHandle cacheHandle;

		/// <summary>
		/// When the stack is non zero, it is relying on a cached cache.
		/// </summary>
		private int readStackDepth;

		/// <summary>
		/// A cache of values and/or ranges physically read inside BeginRead
		/// and EndRead pair.
		/// </summary>
		private HugeFunctionCache cache;

		/// <summary>
		/// Whether or not to interpolate when evaluating the function.
		/// </summary>
		private bool interpolate = true;

		/// <summary>
		/// Constructs a new measurement function and its associated
		/// MeasurementFunctionReader. 
		/// </summary>
		/// <param name="folderReader">
		/// a reader for a folder that contains a complete
		/// MathHugeFunc as described in the DataFormat document as of January 8,
		/// 2003.<br/>
		/// This constructor owns the folderReader from now on, meaning that
		/// it would dispose the folderReader when a failure occurs.
		/// </param>
		/// <param name='stepping'>The defined entire-data-interval for this
		/// function.
		/// </param>
		public HugeHistoryFunction(VirtualFolderReader folderReader, HugeHistoryStepping stepping)
		{
			this.stepping = stepping;
			syncRoot = folderReader.SyncRoot;
			ooSlotWidth = 1 / stepping.slotWidth;

			int[] disconnects;

			using (TrackedMonitorLock l = syncRoot.Lock())
			{
				// create reader
				hugeHistoryReader = new HugeHistoryReader(folderReader);

				// For sure, because the folderReader would be disposed
				// automatically when an error occurrs.
				folderReader.Dispose();

				// The cache registration needs the reader built above, so this order has to stay.
				cacheHandle = HugeFunctionCache.RegisterFunction(this, hugeHistoryReader);

				// building intervals
				disconnects = hugeHistoryReader.Disconnects;
				// One slot more than the disconnect count is needed, since n disconnects can split
				// the data into at most n + 1 intervals; unused slots are trimmed after the loop.
				Interval[] intervalList = new Interval[disconnects.Length + 1];
				// the return index
				int r = 0;
				// leftmost of interval
				int leftmost = 0;

				for (int i = 0; i < disconnects.Length; i++)
				{
					int rb = disconnects[i];
					int rm = rb - 1;
					// An interval is only built when it holds at least two samples and does not
					// begin with NaN; HistoryInterval throws when start is not below end.
					if (rm > leftmost && !IsNaN(leftmost))
					{
						intervalList[r++] = new HistoryInterval(this, leftmost, rm);
					}
					// The sample at a disconnect opens the next interval; the one before it closes
					// the current one.
					leftmost = rb; // the next i.
				}
				int rr = hugeHistoryReader.NumDataUpperLimit;
				int rl = rr - 1;
				// The last interval runs up to NumDataUpperLimit - 1, the final sample, under the
				// same rule as the intervals before it.
				if (rl > leftmost && !IsNaN(leftmost))
				{
					intervalList[r++] = new HistoryInterval(this, leftmost, rr - 1);
				}

				// shrink intervalList if happened to be too big
				if (r != intervalList.Length)
				{
					intervalList = MemUtilities.realloc(
						intervalList, r);
				}
				intervals = intervalList;
			} // syncRoot.Lock()
		}

		/// <summary>
		/// Convenience constructor for simplified use.
		/// With <code>stepping = new HugeHistoryStepping(0.0, 1.0);
		/// </code>
		/// constructs a new measurement function and its associated
		/// MeasurementFunctionReader. 
		/// </summary>
		/// <param name="folderReader">
		/// a reader for a folder that contains a complete
		/// MathHugeFunc as described in the DataFormat document as of January 8,
		/// 2003.<br/>
		/// This constructor owns the folderReader from now on, meaning that
		/// it would dispose the folderReader when a failure occurrs.
		/// </param>
		public HugeHistoryFunction(VirtualFolderReader folderReader)
			: this(folderReader, new HugeHistoryStepping(0.0, 1.0))
		{
		}

		/// <summary>
		/// Define the intervals from some source.
		/// </summary>
		/// <param name="writer">a structure with values and disconnect info</param>
		/// <param name="stepping">the defined entire-data-interval for this
		/// function.</param>
		public HugeHistoryFunction(HugeHistoryWriter writer, HugeHistoryStepping stepping)
		{
		}

		/// <summary>
		/// The finalizer runs the same Dispose, so the cache registration is released even when
		/// Dispose was never called.
		/// </summary>
		~HugeHistoryFunction()
		{
			Dispose();
		}

		/// <summary>
		/// Disposes the resources allocated to this history function.
		/// </summary>
		public void Dispose()
		{
			if (cacheHandle != null)
			{
				HugeFunctionCache.UnregisterFunction(cacheHandle);
				cacheHandle = null;
			}

			if (hugeHistoryReader != null)
			{
				hugeHistoryReader.Dispose();
				hugeHistoryReader = null;
			}
			// After explicit disposal the finalizer is no longer needed; the null checks above let
			// Dispose run more than once without harm.
			GC.SuppressFinalize(this);
		}

		/// <summary>
		/// Gets the reader used by this history function.
		/// </summary>
		public HugeHistoryReader Reader
		{
			get { return hugeHistoryReader; }
		}

		/// <summary>
		/// Gets or sets the shift that is applied when the function is evaluated
		/// </summary>
		public double Shift
		{
			get { return shift; }
			set { shift = value; }
		}

		/// <summary>
		/// Gets the stepping used in this history function.
		/// </summary>
		public HugeHistoryStepping Stepping
		{
			get
			{
				return stepping;
			}
		}

		/// <summary>
		/// Whether or not to interpolate when evaluating the function.
		/// This defaults to true.
		/// </summary>
		public bool Interpolate
		{
			get { return interpolate; }
			set { interpolate = value; }
		}

		/// <summary>
		/// Flushes this HugeHistoryFunction's data from the cache.
		/// </summary>
		public void FlushCache()
		{
			HugeFunctionCache.Flush(cacheHandle);
		}

		/// <summary>
		/// Increases stay of the values.
		/// </summary>
		public void BeginRead()
		{
			lock (syncRoot)
			{
				// Only the outermost BeginRead opens cache access; nested calls just count, so the
				// cache stays valid until the matching outermost EndRead.
				if (readStackDepth == 0)
				{
					cache = HugeFunctionCache.BeginAccess(cacheHandle);
				}
				++readStackDepth;
			}
		}

		/// <summary>
		/// Decreases stay of the values.
		/// </summary>
		public void EndRead()
		{
			lock (syncRoot)
			{
				--readStackDepth;
				// Cache access ends, and the cache reference is cleared, only when the last nested
				// EndRead brings the depth back to zero; each BeginRead needs exactly one EndRead.
				if (readStackDepth == 0)
				{
					HugeFunctionCache.EndAccess(cacheHandle);
					cache = null;
				}
			}
		}

		/// <summary>
		/// converts logical slot index to logical time, that is, convert the
		/// input to the output without the shift in this object.
		/// </summary>
		private double IndexToTime(double index)
		{
			// Converts an index to time without the shift; e.g. origin 10 and slot width 0.5 turn
			// index 4 into time 12.
			return index * stepping.slotWidth + stepping.timeOrigin;
		}
		/// <summary>
		/// converts logical time to logical slot index, that is, convert the
		/// input to the output without the shift in this object.
		/// </summary>
		private double TimeToIndex(double time)
		{
			// Uses the reciprocal of the slot width so that a division becomes a multiplication;
			// time 12 with the values above gives index 4.
			return (time - stepping.timeOrigin) * ooSlotWidth;
		}

		/// <summary>
		/// retrieves the ValueSlot requested
		/// </summary>
		private ValueSlot GetValueSlot(int number)
		{
			// Valid only between BeginRead and EndRead; outside them the cache is null.
			return cache.GetValueSlot(number);
		}

		/// <summary>
		/// retrieves the value requested
		/// </summary>
		private double GetValue(int number)
		{
			return cache.GetValueSlot(number).val;
		}

		/// <summary>
		/// retrieves the RangeSlot requested
		/// </summary>
		private RangeSlot GetRangeSlot(int reduction, int number)
		{
			return cache.GetRangeSlot(reduction, number);
		}

		/// <summary>
		/// converts a reduced index back to a value number
		/// </summary>
		/// <param name="reductionLevel">the reduction level of this index</param>
		/// <param name="index">the index which the reduction level is based on</param>
		/// <returns>the first number which is included in the campaign provided
		/// by the given reduceindex and the reduction level</returns>
		private int IndexToNumber(int reductionLevel, int index)
		{
			int n = index;
			for (int i = 0; i < reductionLevel; ++i)
			{
				// Each reduction level groups four values, so level r divides the index by 4 r
				// times; e.g. level 2 maps 37 to 2.
				n /= 4;
			}
			return n;
		}

		/// <summary>
		/// Converts a value slot number to the first index of the
		/// reduction index holding that number
		/// </summary>
		/// <param name="reductionLevel">the reduction level required</param>
		/// <param name="number">the number of the value required</param>
		/// <returns>the first index of the reduction index that includes the
		/// value numbered number</returns>
		private int NumberToIndex(int reductionLevel, int number)
		{
			int i = number;
			for (int r = 0; r < reductionLevel; ++r)
			{
				// Moves back by multiplying by 4 per level; e.g. level 2 maps 2 to 32, the first
				// value number of that unit.
				i <<= 2;
			}
			return i;
		}

		/// <summary>
		/// Returns whether or not the evaluation of the given data number
		/// reults in a NaN
		/// </summary>
		/// <param name="number">the sample number which you want to know</param>
		private bool IsNaN(int number)
		{
			bool result;
			using (TrackedMonitorLock l = syncRoot.Lock())
			{
				// Reads directly through the reader rather than the cache, so it also works during
				// construction, before any BeginRead.
				ValueSlot slot = hugeHistoryReader.ReadValueSlot(number);
				double v = slot.val;
				result = double.IsNaN(v);
			}
			return result;
		}

		/// <returns>the RangeAndAverage that includes the number that is
		/// represented by <I>index</I> at the level <I>reductionLevel</I>
		/// </returns>
		private RangeAndAverage FindSingleRange(int reductionLevel, int index)
		{
			RangeAndAverage result;
			using (TrackedMonitorLock l = syncRoot.Lock())
			{
				int number = IndexToNumber(reductionLevel, index);
				int ri = NumberToIndex(reductionLevel, number);
				int disconnectCount = hugeHistoryReader.CountDisconnects(ri, index);
				RangeSlot rangeSlot = hugeHistoryReader.ReadRangeSlot(reductionLevel, number);
				// A range slot that spans a disconnect holds one range for each side; the number
				// of disconnects before the index chooses the piece.
				result = (rangeSlot.ranges == null) ?
					rangeSlot.singleRange :
					rangeSlot.ranges[disconnectCount];
			}
			return result;
		}

		/// <summary>
		/// Locks the function for reading.
		/// </summary>
		public override void Lock()
		{
			BeginRead();
		}

		/// <summary>
		/// Releases the read lock of the function.
		/// </summary>
		public override void Unlock()
		{
			EndRead();
		}

		#region internal class HistoryInterval
		/// <summary>
		/// represents an interval as a function, which does not contain any
		/// disconnection points, i.e., evaluate() of this interval will not
		/// return NaN anywhere.
		/// </summary>
		public class HistoryInterval : Interval
		{
			/// <summary>
			/// a structure that identifies the range of indices of a reduction
			/// level used for the final settings of the Method getMinMaxOver() of
			/// this interval.  Only existing when this interval is limited <br/>
			/// It is also known as a reduction cap. 
			/// </summary>
			private class ReductionLevelInfo
			{
				/// <summary>
				/// smallest index to be used for the computation when a certain
				/// reduction level is used
				/// </summary>
				internal int indexLeft;
				/// <summary>
				/// biggest |+1| index to be used for the computation when a
				/// certain reduction level is used
				/// </summary>
				internal int indexRight; // exclusive

				/// <summary>
				/// the range from the leftmost full range of the min-range from
				/// the left.<br/>
				/// Note that even the *FIRST* range might not be the leftmost one
				/// because the FIRST range does NOT necessarily start from 
				/// the FIRST value number.
				/// </summary>
				internal RangeAndAverage leftmostRange;

				/// <summary>
				/// the range from the rightmost full range of the min-range from
				/// the left.<br/>
				/// Note that even the *LAST* range might not be the rightmost one
				/// because the LAST range does NOT necessarily stop at the LAST
				/// value number.
				/// </summary>
				internal RangeAndAverage rightmostRange;

				/// <summary>
				/// Initializes index range keeper
				/// </summary>
				/// <param name="indexLeft">
				/// smallest index to be used for the computation when a
				/// certain reduction level is used
				/// </param>
				/// <param name="indexRight">
				/// biggest |+1| index to be used for the computation when a
				/// certain reduction level is used
				/// </param>
				internal ReductionLevelInfo(int indexLeft, int indexRight)
				{
					this.indexLeft = indexLeft;
					this.indexRight = indexRight;
				}
			} // class ReductionLevelInfo

			/// <summary>
			/// the owner of this HistoryInterval
			/// </summary>
			private HugeHistoryFunction owner;

			/// <summary>
			/// index of starting slot number, which is inclusive
			/// </summary>
			private int startIndex;

			/// <summary>
			/// whether this HistoryInterval has the end slot number. The default
			/// is false -- no ending number. <br/>
			/// When this is false, we use the field reductionLevelInfos == null to
			/// identify this instance.
			/// </summary>
			private bool hasEndIndex;

			/// <summary>
			/// index of ending slot number, which is inclusive
			/// </summary>
			private int endIndex;
			/// <summary>
			/// identifies the range of indices of a reduction level used for the
			/// final settings.  Only existing when this interval is limited. 
			/// </summary>
			private ReductionLevelInfo[] reductionLevelInfos;

			/// <summary>
			/// = reductionLevelInfos.length - 1, which identifies the last chunk
			/// of data (RangeAndAverage) provided for statistical calculation in
			/// getMinMaxOver()
			/// </summary>
			private int reductionCap;

			/// <summary>
			/// when getMinMaxOver(double t1, double t2) is called, with all indices
			/// calculated, the actual reduction level will be calculated and put in
			/// this field.  This lets getRange(), scanL, and scanR to just read
			/// this value, avoiding an unnecessary extra set of additions. 
			/// </summary>
			private int lastRangeReductionLevel;

			/// <summary>
			/// lastReducedIndex = reduceIndex(reductionRecord, reduceIndex);<br/>
			/// lastRangeReductionLevel = r;
			/// scaleFactor = 1.0 / intScaleFactor
			/// thus setting next call - very similar to getMinMaxOver,
			/// except start value
			/// </summary>
			private double lastRangeOOReduction;

			/// <summary>
			/// If we are to evaluate [tInd, tInd+1) the leftVal will be in slot #tInd
			/// and the rightVal will be in slot #tInd+1
			/// </summary>
			private int indexCachedRightVal;
			/// <summary>
			/// Left value of an interpolation point, previously calculated
			/// in <CODE>evaluate()</CODE> and cached
			/// </summary>
			private double cachedLeftVal;
			/// <summary>
			/// Right value of an interpolation point, previously calculated
			/// in <CODE>evaluate()</CODE> and cached
			/// </summary>
			private double cachedRightVal;
			/// <summary>
			/// index-coordinate of an interpolated point,
			/// previously calculated in <CODE>getMinMaxOver()</CODE> and cached
			/// </summary>
			private double coordCachedValInterpol = double.NaN;
			/// <summary>
			/// value of an interpolated point, previously calculated
			/// in <CODE>getMinMaxOver()</CODE> and cached
			/// </summary>
			private double cachedValInterpol;

			/// <summary>
			/// Last range calculated in <CODE>SlowGetRange()</CODE>,
			/// recorded with its index for future <CODE>getRange()</CODE> calls.
			/// </summary>
			private int indexCachedRange;

			/// <summary>
			/// Last range calculated in <CODE>SlowGetRange()</CODE>,
			/// recorded with its index for future <CODE>getRange()</CODE> calls.
			/// </summary>
			private SimpleRange cachedRange;
			/// <summary>
			/// index-coordinate of an interpolated point,
			/// previously calculated in <CODE>getMinMaxOver()</CODE> and cached
			/// to apply linear interpolation to the min-max values.
			/// </summary>
			private double coordCachedRangeInterpol;
			/// <summary>
			/// Interpolated minimum value, previously calculated
			/// in <CODE>getMinMaxOver()</CODE> and cached.
			/// </summary>
			private double cachedRangeInterpolMin;
			/// <summary>
			/// Interpolated maximum value, previously calculated
			/// in <CODE>getMinMaxOver()</CODE> and cached.
			/// </summary>
			private double cachedRangeInterpolMax;

			/// <summary>
			/// The width of the interval from t1 to t2 for the last calculation
			/// </summary>
			private int lastIntWidth = -1;

			internal HistoryInterval(HugeHistoryFunction owner, int startIndex, int endIndex)
				: base(owner.IndexToTime(startIndex), true, owner.IndexToTime(endIndex), true)
			{
				if (startIndex >= endIndex)
				{
					throw new ArgumentException("startIndex must be less than endIndex");
				}
				// 1) Owner and src
				this.owner = owner;
				this.startIndex = startIndex;
				this.endIndex = endIndex;
				hasEndIndex = true;
				// Start and end are inclusive slot numbers; the base bounds are the matching
				// times, with lenient bounds.
				areBoundsLenient = true;

				// 2) init reductionLevelInfo
				System.Collections.ArrayList riList = new System.Collections.ArrayList();
				int curLeft = startIndex;
				int curRight = endIndex;
				int level = 0;
				// as was originally in setUpReducedIndices()
				while (curRight != curLeft)
				{
					ReductionLevelInfo rli = new ReductionLevelInfo(curLeft, curRight);

					// setting up leftmostRange and rightmostRange.
					if (level > 0) // level ==0 is the outermode, values not range
					{
						rli.leftmostRange = owner.FindSingleRange(level, startIndex);
						rli.rightmostRange = owner.FindSingleRange(level, endIndex);
					}

					riList.Add(rli);
					// going up in reduction level
					curLeft /= Reduction;
					curRight /= Reduction;

					++level;
				} // while
				reductionLevelInfos = (ReductionLevelInfo[])riList.ToArray(
					typeof(ReductionLevelInfo));
				reductionCap = level - 1;
			} // HistoryInterval

			internal HistoryInterval(HugeHistoryFunction owner, int startIndex)
				: base(startIndex, true, double.PositiveInfinity, true)
			{
				// 1) Owner and src
				this.owner = owner;
				this.startIndex = startIndex;
			} // HistoryInterval

			/// <summary>
			/// Evaluates using the given t. Because the result of this call depends
			/// only on the t given, it is called a function. <br/>
			/// (Mathematically, a function is a mapping between t and an output,
			/// i.e., y = evaluate(t) )<br/>
			/// We use this with freeze on the evaluation every step forward
			/// in <code>timestampAt(index)</code> style.
			/// </summary>
			/// <param name="t">a double value that has a corresponding function
			/// value, i.e., f(t).
			/// </param>
			/// <returns>result corresponding the given t, i.e., f(t), or NaN
			/// when t lies outside this interval.
			/// </returns>
			public override double evaluate(double t)
			{
				double index = (t - owner.stepping.timeOrigin) * owner.ooSlotWidth;

				// Lock for correct Method execution (reentrancy)
				lock (owner.syncRoot)
				{
					// Times outside [startIndex, endIndex] in index terms give NaN instead of
					// reading slots outside the interval.
					if (index < startIndex || hasEndIndex && index > endIndex)
					{
						return double.NaN;
					}

					// Lock the caching mechanism for correct reads
					bool wasReading = owner.readStackDepth == 0;
					if (wasReading)
						owner.BeginRead();

					try
					{
						int topIndex = (int)index;
						int botIndex = topIndex + 1;
						ValueSlot botSlot = owner.GetValueSlot(topIndex);
						double botVal = botSlot.val;
						// At an exact sample index no interpolation is done, which also avoids
						// reading slot endIndex + 1 at the right edge.
						if (index == topIndex || !owner.interpolate)
						{
							// we do not have to interpolate
							return botVal + owner.shift;
						}
						// interpolation; making precalculated values meaningless:
						ValueSlot topSlot = owner.GetValueSlot(botIndex);
						double topVal = topSlot.val;
						double ratio = index - topIndex;
						// Linear interpolation between neighbouring samples; e.g. index 3.25 with
						// values 10 and 14 gives 11.
						double v = topVal * ratio + botVal * (1.0 - ratio);
						return v + owner.shift;
					}
					finally
					{
						if (wasReading)
							owner.EndRead();
					}
				}
			}

			/// <summary>
			/// Calculates and returns the min-max data over the given t-range.
			/// <br/>
			/// 
			/// *********************************************
			/// ~~~~~~~~~ IMPORTANT INFORMAION ~~~~~~~~~~~~~
			/// *********************************************
			/// 
			/// We can *NOT* calculate the min or max of the data without looking at
			/// END VALUES.  Because we calculate this min-max based on the range
			/// that the data slots fall in, we return boundary values in the t-range
			/// being queried. <br/>
			/// Looking at more real statement, this min-max function returns the
			/// minimum or maximum based on the range that the **indices** fall in,
			/// while we intended to return the maximum or the minimum based on
			/// range that the given range of the **t** fall in.  That means, if we
			/// ask for min-max values in a certain range of t, with no values in
			/// that range, we can have all NaNs in each range of the this object,
			/// except the values at ends of the range, which are the ones at both
			/// ends of the specified t-range respectively. <br/>
			/// This statement is probably unnecessary because of the purpose of
			/// this class to serve min-max or other quasi-statistical data for BAF,
			/// i.e., reporting. <br/>
			/// getMinMaxOver() might report a better shape when the minimum or the
			/// maximum value of the given range lies even a little outside of
			/// the t-range. <br/>
			/// 
			/// Calls to this Method with a constant t1 and with increasing t2 <i>
			/// should</i> be efficient.<br/>
			/// Currently, this Method does not return min-max of the function
			/// evaluation along the time axis. It DOES know where the t-values are
			/// and even evaluation of those t-values, but returns the min-max of
			/// the recorded data without interpolation. <br/>
			/// Also currently, when scalefactor is big, it might also miss the most
			/// outside data displayed in the next minimal range of max-min, due
			/// the cost effective scheme. (Actually, we don't know that we missed
			/// the data or not at the time this statement is written.)<br/>
			/// 
			/// resulted min or max will be stored in the OUT-parameters mm.min or
			/// mm.max respectively and mm.isValid will be set to true. <br/>
			/// If the range lies entirely outside of the data, then the Method will
			/// return 0 as min and 0 as max, with mm.isValid set to false. <br/>
			/// 
			/// </summary>
			/// <param name="t1">
			/// the starting point of the range you want to display.
			/// This value is inclusive. 
			/// </param>
			/// <param name="t2">
			/// the end point of the range you want to display. 
			/// This value is inclusive.
			/// </param>
			/// <param name="minMax">an output parameter that holds the min
			/// max value respectively;</param>
			public override void getMinMaxOver(double t1, double t2, Bounds minMax)
			{
				double indexA = (t1 - owner.stepping.timeOrigin) * owner.ooSlotWidth;
				double indexB = (t2 - owner.stepping.timeOrigin) * owner.ooSlotWidth;
				if (indexA > indexB)
				{
					double tempDouble = indexA;
					indexA = indexB;
					indexB = tempDouble;
				}

				// Lock for correct Method execution (reentrancy)
				lock (owner.syncRoot)
				{
					// Lock the caching mechanism for correct reads
					bool wasReading = owner.readStackDepth == 0;
					if (wasReading)
						owner.BeginRead();

					try
					{
						// 0. interval checking
						double intWidth = indexB - indexA;
						int intWidthInt = (int)intWidth;
						// The reduction level depends only on the integer width of the query, so
						// it is recomputed only when that width changes; sweeping t2 with a fixed
						// width reuses the level and the cached range.
						if (intWidthInt != lastIntWidth)
						{
							lastIntWidth = intWidthInt;

							indexCachedRange = -1;
							coordCachedRangeInterpol = -1.0;

							int r;
							double s;
							// Each level divides the width by 4 (shift by 2) and scales the index
							// by 1/4; e.g. a width of 100 goes 100 → 25 → 6 → 1, stopping at level
							// 3, provided reductionCap allows it. The loop stops once the width is
							// at most Reduction, so only a few units are scanned.
							for (r = 0, s = 1.0;
								intWidthInt > Reduction && r < reductionCap;
								++r)
							{
								intWidthInt >>= 2;
								s *= ooReduction;
							}
							lastRangeOOReduction = s;
							lastRangeReductionLevel = r;
						}

						// 1. variable final setup & parameter checks
						double rIndexA = indexA * lastRangeOOReduction;
						double rIndexB = indexB * lastRangeOOReduction;
						int r2 = lastRangeReductionLevel;
						ReductionLevelInfo rInfo = reductionLevelInfos[r2];

						if (r2 == 0)
						{
							// for values
							// leftEdgeIndex, rightEdgeIndex
							double ptr1 = rIndexA;
							double ptr2 = rIndexB;
							int ptr11 = (int)Math.Floor(ptr1);
							int ptr21 = (int)Math.Floor(ptr2);

							minMax.isValid = false;
							if (ptr11 < rInfo.indexLeft)
							{
								if (ptr11 < rInfo.indexLeft - 1)
								{
									// Clamps a start far to the left to one slot below the
									// interval, keeping the later scan from reading below
									// indexLeft.
									ptr11 = rInfo.indexLeft - 1; // just 1 below
								}
								// "<" so it is okay to be equal.
								if (ptr21 < rInfo.indexLeft)
								{
									minMax.min = 0;
									minMax.max = 0;
									return;
								}
								else
								{
									minMax.min = double.PositiveInfinity;
									minMax.max = double.NegativeInfinity;
									indexCachedRightVal = -1;
								}
							}
							else // rInfo.indexLeft <= ptr11
							{
								if (ptr11 >= rInfo.indexRight)
								{
									minMax.min = 0;
									minMax.max = 0;
									return;
								}
								else
								{
									// When the start matches the end coordinate of the previous
									// call, its interpolated value is reused instead of reading
									// two slots again.
									if (indexA == coordCachedValInterpol)
									{
										minMax.min = cachedValInterpol;
										minMax.max = cachedValInterpol;
									}
									else
									{
										double v = owner.cache.GetValue(ptr11);
										double iv = owner.cache.GetValue(ptr11 + 1);
										cachedLeftVal = v;
										cachedRightVal = iv;
										indexCachedRightVal = ptr11 + 1;
										double ratio = ptr1 - ptr11;
										double iiv = (iv * ratio + v * (1.0 - ratio));
										minMax.min = iiv;
										minMax.max = iiv;
									}
								}
							}
							// value at the top
							bool calcedTopMostRightSide = true;
							// When the end lies past the last slot, the scan stops at indexRight
							// and no interpolation is done at the right end, since there is no
							// sample after it.
							if (ptr21 + 1 > rInfo.indexRight) // "+1" for inclusiveness
							{
								ptr21 = rInfo.indexRight;
								calcedTopMostRightSide = false;
							}
							// scan between the two indices
							int ptr = ptr11 + 1;
							if (ptr <= ptr21)
							{
								// avoid reading twice.
								if (ptr == indexCachedRightVal)
								{
									double v = cachedRightVal;
									if (v > minMax.max)
										minMax.max = v;
									else if (v < minMax.min)
										minMax.min = v;
									++ptr; // avoiding re-read
								}
								// or else read it normally.
								for (; ptr <= ptr21; ++ptr)
								{
									double v2 = owner.cache.GetValue(ptr);
									cachedLeftVal = cachedRightVal;
									cachedRightVal = v2;
									if (v2 > minMax.max)
										minMax.max = v2;
									if (v2 < minMax.min)
										minMax.min = v2;
								} // for
								indexCachedRightVal = ptr21;
							}

							// working on the rightmost on the next level
							if (calcedTopMostRightSide)
							{
								double ptrV3a;
								double ptrV3b;
								// Takes the two samples around the fractional end from the cached
								// pair where possible, reading the cache only for slots not yet
								// held.
								if (ptr21 <= indexCachedRightVal)
								{
									if (ptr21 < indexCachedRightVal)
									{
										ptrV3a = cachedLeftVal;
										ptrV3b = cachedRightVal;
									}
									else
									{
										ptrV3a = cachedRightVal;
										ptrV3b = owner.cache.GetValue(ptr21 + 1);
										cachedLeftVal = cachedRightVal;
										cachedRightVal = ptrV3b;
										indexCachedRightVal = ptr21 + 1;
									}
								}
								else
								{
									ptrV3a = owner.cache.GetValue(ptr21);
									ptrV3b = owner.cache.GetValue(ptr21 + 1);
									cachedLeftVal = ptrV3a;
									indexCachedRightVal = ptr21 + 1;
									cachedRightVal = ptrV3b;
								}
								// perform Ratio
								double ptrRatio3a = rIndexB - ptr21;
								double ptrV3Final = ptrV3b * ptrRatio3a + ptrV3a * (1.0 - ptrRatio3a);
								// Stores the end value so a later call whose start equals this end
								// can reuse it at its start.
								coordCachedValInterpol = indexB;
								cachedValInterpol = ptrV3Final;
								if (ptrV3Final > minMax.max)
									minMax.max = ptrV3Final;
								if (ptrV3Final < minMax.min)
									minMax.min = ptrV3Final;
							}

							// the results
							minMax.isValid = true;
							minMax.min += owner.shift;
							minMax.max += owner.shift;
						}
						else
						{
							// for ranges
							double qIndexA = rIndexA - OneHalf;
							double qIndexB = rIndexB - OneHalf;

							// re-calculation of the left-edge range index because
							// of always -0.5 shift.
							int ptr11 = (int)Math.Floor(qIndexA);
							int ptr21 = (int)Math.Floor(qIndexB);

							double qVal1;
							double qVal2;
							minMax.isValid = false;
							if (ptr11 < rInfo.indexLeft)
							{
								if (ptr21 < rInfo.indexLeft)
								{
									minMax.min = 0;
									minMax.max = 0;
									return;
								}
								else
								{
									// A start before the interval uses the leftmost partial range,
									// because the first unit at this level may begin before
									// startIndex.
									qVal1 = rInfo.leftmostRange.range.min;
									qVal2 = rInfo.leftmostRange.range.max;
									ptr11 = rInfo.indexLeft;
								}
							}
							else // rInfo.indexLeft <= ptr11
							{
								if (ptr11 >= rInfo.indexRight)
								{
									minMax.min = 0;
									minMax.max = 0;
									return;
								}
								else
								{
									if (indexA == coordCachedRangeInterpol)
									{
										qVal1 = cachedRangeInterpolMin;
										qVal2 = cachedRangeInterpolMax;
									}
									else
									{
										// Do interpolation-using-average work with refering to
										// the given divided points.
										SimpleRange leftBoundInfo;
										SimpleRange rightBoundInfo;

										// The edge units at indexLeft and indexRight can cover
										// values outside this interval, so their precomputed
										// partial ranges are used instead of the stored ones.
										if (ptr11 == rInfo.indexLeft)
											leftBoundInfo = rInfo.leftmostRange.range;
										else
											leftBoundInfo = owner.cache.GetRange(
												r2, ptr11);

										if (ptr11 + 1 == rInfo.indexRight)
											rightBoundInfo = rInfo.rightmostRange.range;
										else
											rightBoundInfo = owner.cache.GetRange(
												r2, ptr11 + 1);

										double ratio = qIndexA - ptr11;
										double ratioB = (1.0 - ratio);
										double qValTemp1 = rightBoundInfo.min
											* ratio + leftBoundInfo.min * ratioB;
										double qValTemp2 = rightBoundInfo.max
											* ratio + leftBoundInfo.max * ratioB;
										qVal1 = qValTemp1;
										qVal2 = qValTemp2;
									}
								}
							}
							// and [1] range at the top.
							bool calcedTopMostRightSide = true;
							if (ptr21 >= rInfo.indexRight)
							{
								double qVal1Temp = rInfo.rightmostRange.range.min;
								if (qVal1Temp < qVal1)
									qVal1 = qVal1Temp;
								double qVal2Temp = rInfo.rightmostRange.range.max;
								if (qVal2Temp > qVal2)
									qVal2 = qVal2Temp;
								// Past the right edge, the rightmost partial range is merged in
								// and the scan stops at the last unit inside the interval.
								ptr21 = rInfo.indexRight - 1; // no need to check next indexRisht
								calcedTopMostRightSide = false;
							}
							// scan between the two indices
							int ptr = ptr11 + 1;
							// avoid reading twice.
							if (ptr <= ptr21 && ptr == indexCachedRange)
							{
								// already have cached the value; use it
								if (cachedRange.max > qVal2)
									qVal2 = cachedRange.max;
								if (cachedRange.min < qVal1)
									qVal1 = cachedRange.min;
								++ptr;
							}
							for (; ptr <= ptr21; ++ptr)
							{
								SimpleRange ptrV3 = owner.cache.GetRange(r2, ptr);
								cachedRange = ptrV3;
								indexCachedRange = ptr;

								double qVal2Temp =  ptrV3.max;
								cachedRangeInterpolMax = qVal2Temp;
								if (qVal2Temp > qVal2)
									qVal2 = qVal2Temp;
								double qVal1Temp =  ptrV3.min;
								cachedRangeInterpolMin = qVal1Temp;
								if (qVal1Temp < qVal1)
									qVal1 = qVal1Temp;
							} // for

							// working on the rightmost on the next level
							if (calcedTopMostRightSide)
							{
								SimpleRange ptrV3a;
								SimpleRange ptrV3b;
								// Or do again interpolation-using-average work
								// with refering to the given divided points.
								if (ptr21 == rInfo.indexLeft)
								{
									ptrV3a = rInfo.leftmostRange.range;
								}
								else if (ptr21 == indexCachedRange)
								{
									ptrV3a = cachedRange;
								}
								else
								{
									ptrV3a = owner.cache.GetRange(r2, ptr21);
								}

								if (ptr21 + 1 == rInfo.indexRight)
								{
									ptrV3b = rInfo.rightmostRange.range;
								}
								else
								{
									ptrV3b = owner.cache.GetRange(r2, ptr21 + 1);
									cachedRange = ptrV3b;
									indexCachedRange = ptr21 + 1;
								}

								double ptrRatio3a = qIndexB - ptr21;
								double ptrRatio3ab = (1.0 - ptrRatio3a);
								double ptrV1 = ptrV3b.min
									* ptrRatio3a + ptrV3a.min * ptrRatio3ab;
								double ptrV2 = ptrV3b.max
									* ptrRatio3a + ptrV3a.max * ptrRatio3ab;
								// Stores the interpolated end range so a following query whose
								// start equals this end can reuse it.
								coordCachedRangeInterpol = indexB;
								cachedRangeInterpolMin = ptrV1;
								cachedRangeInterpolMax = ptrV2;
								if (ptrV2 > qVal2)
									qVal2 = ptrV2;
								if (ptrV1 < qVal1)
									qVal1 = ptrV1;
							}

							minMax.isValid = true;
							minMax.min = qVal1 + owner.shift;
							minMax.max = qVal2 + owner.shift;
						}
					}
					finally
					{
						if (wasReading)
							owner.EndRead();
					}
				}
			}

			/// <summary>
			/// Returns area between the two points, using linear interpolation
			/// </summary>
			/// <param name="x1">x-coordinate of the first point</param>
			/// <param name="y1">y-coordinate of the first point</param>
			/// <param name="x2">x-coordinate of the second point</param>
			/// <param name="y2">y-coordinate of the second point</param>
			/// <returns>
			/// area between the two points, using linear interpolation
			/// </returns>
			static double IntegrateTrapez(double x1, double y1,
				double x2, double y2)
			{
				// Trapezoid area: the mean height times the width; e.g. heights 2 and 4 over width
				// 3 give 9.
				double avgH = (y1 + y2) * OneHalf;
				double w = x2 - x1;
				return avgH * w;
			}

			/// <summary>
			/// Produces the range at the given slot, but reentrant-ly ignoring 
			/// existing ranges
			/// </summary>
			/// <param name="reductionLevel"></param>
			/// <param name="number"></param>
			/// <returns>a range including given sample</returns>
			private RangeAndAverage SlowGetRange(int reductionLevel, int number)
			{
				ReductionLevelInfo rInfo = reductionLevelInfos[reductionLevel];
				// The edge units at either end of this level use the partial ranges stored for the
				// interval instead of the shared slot.
				if (number == rInfo.indexLeft)
				{
					return rInfo.leftmostRange;
				}
				if (number == rInfo.indexRight)
				{
					return rInfo.rightmostRange;
				}
				RangeSlot resultSlot = owner.GetRangeSlot(reductionLevel, number);
				return resultSlot.singleRange;
			} // slowGetRange

			/// <summary>
			/// Integrates between the t-values using the correct interpolation-
			/// using-average calculations in an incremental manner 
			/// (myRange.average * 16 + ...)
			/// The problem is when the start of the time interval
			/// is not very fine compared to the entire width, and the stepbacks
			/// occur on values that are far-off the original startIndex, then the
			/// stepback would be changed into forward step, reading more values 
			/// than needed.<br/>
			/// Though better, this may not be the optimal yet, because the first range
			/// includes all one side (negative direction) of the best fit range
			/// because the first range (on lower reduction level) starts at the t1
			/// point (not boundary for the first range on the lower reduction
			/// level)<br/>
			/// </summary>
			/// <param name="t1">the lower bound, which is the lowest</param>
			/// <param name="t2">the upper bound, which is the biggest</param>
			public double GetExactAverageOver(double t1, double t2)
			{
				double indexA = (t1 - owner.stepping.timeOrigin) * owner.ooSlotWidth;
				double indexB = (t2 - owner.stepping.timeOrigin) * owner.ooSlotWidth;
				if (indexA > indexB)
				{
					double tempDouble = indexA;
					indexA = indexB;
					indexB = tempDouble;

					double tempCoord = t1;
					t1 = t2;
					t2 = tempCoord;
				}
				if (t1 < min)
				{
					t1 = min;
					indexA = (t1 - owner.stepping.timeOrigin) * owner.ooSlotWidth;
				}
				if (t2 > max)
				{
					t2 = max;
					indexB = (t2 - owner.stepping.timeOrigin) * owner.ooSlotWidth;
				}
				if (t1 >= t2)
				{
					return Double.NaN;
				}
				// Clamping to [min, max] and rejecting t1 >= t2 above guarantee a positive width,
				// so the final division by (indexB - indexA) never divides by zero.
				Debug.Assert(indexA < indexB);

				// Lock for correct Method execution (reentrancy)
				lock (owner.syncRoot)
				{
					owner.BeginRead();
					try
					{
						// 1) preparation
						int intHead = (int)Math.Floor(indexA), intTail = (int)Math.Floor(indexB);

						// A) calculate the area before the intHead point
						// Initialize the integration outcome variables
						double intResult = 0;
						// Values are integrated without the shift and the shift is added once
						// after dividing by the width; since the average of a constant is that
						// constant, this equals averaging the shifted function.
						double pEval = evaluate(t1) - owner.shift;
						double v = owner.GetValue(intHead + 1);
						// Area from the fractional start indexA up to the next whole sample; e.g.
						// indexA = 2.25 integrates the trapezoid from 2.25 to 3.
						intResult += IntegrateTrapez(indexA, pEval, intHead + 1, v);

						// B) calculate the area after the intTail point
						double v1 = owner.GetValue(intTail);

						double v2 = evaluate(t2) - owner.shift;
						// Area from the last whole sample intTail up to the fractional end indexB;
						// e.g. indexB = 7.5 integrates from 7 to 7.5.
						intResult += IntegrateTrapez(intTail, v1, indexB, v2);

						// ...now the partial time sample range [intStart + 1, ... , intEnd]
						if (intHead == intTail)
						{
							// to calculate area between two samples that we are
							// already calculating
							intResult -= IntegrateTrapez(0, v1, 1, v);
							// When both ends fall in the same slot, the head trapezoid reaches
							// intHead + 1 and the tail one starts at intTail, so together they
							// cover the whole slot once too often; this subtraction removes that
							// full-slot area (width 1) from v1 to v.
							return intResult / (indexB - indexA) + owner.shift;
						}

						// 2) compute the disjoint ranges that fit [intHead, intTail] 
						// the initial reduction level is 0
						int index = intHead + 1, subIndex = 1, reductionLevel = 0;
						// an incremental updating loop
						for (; ; ) // only one move forward desired
						{
							// set index at the right of left border by one time
							// comparison
							int curNumber = index * subIndex;
							// curNumber is the value number where the current unit starts; once it
							// reaches intTail, every whole slot between intHead + 1 and intTail
							// has been counted.
							if (curNumber >= intTail)
							{
								break; // i.e., done
							}
							// my condition to block continuous avg-incs
							bool riseEssay = reductionLevel == 0;
							// move forward until hitting the end.
							while ((index + 1) * subIndex > intTail)
							{
								// Steps down one reduction level at a time, dividing the unit
								// width by 4 and scaling the index by 4, until the next unit ends
								// at or before intTail.
								subIndex >>= 2;
								index <<= 2;
								--reductionLevel;
							}
							// climbing up in reductionLevel while resisting
							// pulling back beyond REDUCTION
							while (true)
							{
								// A unit can only be merged into the next level up when its index
								// is a multiple of Reduction, i.e. it is the first of four
								// siblings; e.g. index 8 becomes 2 on the next level, but index 9
								// cannot climb.
								int temp1 = index / Reduction;
								int temp2 = temp1 * Reduction;
								// this is because of the condition of having
								// effect of /4 and *4 at the same time
								if (temp2 < index)
									break;
								// Climbing is only allowed while the whole larger unit, four times
								// the current width, still ends at or before intTail.
								int temp3 = (temp1 + 1) * subIndex * 4;
								if (temp3 > intTail)
									break;
								subIndex *= Reduction;
								index = temp1;
								++reductionLevel;
							}
							// got 1 unit at reductionLevel
							// my condition to block continuous avg-incs
							bool fallEssay = reductionLevel == 0;

							// Level-0 trapezoids and range averages treat the boundary sample
							// differently, so at each change between level 0 and a higher level,
							// half of the boundary sample is added or removed to keep it from
							// being counted twice or not at all.
							if (riseEssay != fallEssay)
							{
								// half on the left, half on the right  (over x-axis)
								v = owner.GetValue(index * subIndex) * OneHalf;
								// blocking adjacent rise-fall or fall-rise in avg,
								// otherwise cancelling out three units
								if (riseEssay)
									intResult += v;
								else
									intResult -= v;
							}

							if (reductionLevel == 0)
							{
								double elem1 = owner.GetValue(index);
								double elem2 = owner.GetValue(index + 1);
								intResult += IntegrateTrapez(index, elem1, index + 1, elem2);
							}
							else
							{
								RangeAndAverage rangeAndAverage = SlowGetRange(reductionLevel, index);
								// The range average times the number of samples it covers gives
								// that unit's area; e.g. an average of 2.5 over 16 samples adds
								// 40.
								intResult += rangeAndAverage.average * subIndex;
							}
							++index;
						} // for

						// 3*) uncompute a half-on-x-axis at the END of interval
						if (reductionLevel != 0)
						{
							// Takes back the half boundary sample at intTail when the loop ended
							// above level 0, matching the correction made when the loop rose out
							// of level 0.
							double negated = owner.GetValue(intTail) * OneHalf;
							intResult -= negated;
						}
						// resulting area is in intResult
						return intResult / (indexB - indexA) + owner.shift;
					}
					finally
					{
						owner.EndRead();
					}
				}
			}
		} // inner class HistoryInterval


		#endregion
	}
}
