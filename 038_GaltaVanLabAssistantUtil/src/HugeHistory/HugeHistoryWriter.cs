/*
 * Stores a stream of double values in a virtual folder at several resolutions. Each value goes to
 * a raw file as a 9-byte record, and each value that starts a new interval also has its index
 * written to a disconnect file. A chain of Reducer objects condenses every 4 entries of the level
 * below into one 17-byte min/max/average slot per level. A slot whose values cross a disconnect is
 * written as a multi-range record that points into a second file holding one summary per interval.
 * When appending, the writer counts the existing records and replays the tail of each unfinished
 * slot through a HugeHistoryReader, so every level resumes mid-slot.
 */
#region Using

using System;
using System.Collections;

using GaltaVan.Diagnostics;
using GaltaVan.Util;
using GaltaVan.DataSets;

#endregion

namespace GaltaVan.LabAssistant.Util.HugeHistory
{
	public class HugeHistoryWriter : IDisposable
	{
		#region Fields

		VirtualFolderWriter folderWriter;
		/// <summary>
		/// Starts at 1 and goes up by one for every file that AllocateFile has to create rather
		/// than open.
		/// </summary>
		int folderChangeCount = 1;
		bool append;

		VirtualFileWriter rawFile;
		BinaryOutput rawOutput;

		VirtualFileWriter disconnectFile;
		BinaryOutput disconnectOutput;

		/// <summary>
		/// Count of raw values written so far, which is also the index the next Append gets;
		/// reducers read it through NumData during append setup.
		/// </summary>
		int indexData;

		#region Reducer data

		Reducer topReducer;

		#endregion

		#region Reading data

		/// <summary>
		/// Set only while PrepareAppend rebuilds the reducer chain, then disposed and cleared, so
		/// the Reducer interval helpers that use it work only during that setup.
		/// </summary>
		HugeHistoryReader hugeHistoryReader;

		#endregion

		#region Notification

		bool notificationPending;
		
		#endregion

		#region Misc

		/// <summary>
		/// False until this instance has received its first value, so the NaN comparison in Append
		/// never looks at a value from an earlier session.
		/// </summary>
		bool knowLastWasNaN;
		bool lastWasNaN;

		#endregion

		#endregion

		#region Inner classes

		/// <summary>
		/// A min/max/average summary plus the number of raw values it stands for; that count is the
		/// weight used when averages are combined one level up.
		/// </summary>
		struct BuiltRange
		{
			internal RangeAndAverage rangeAndAvg;
			internal int numSourceData;
			
			internal BuiltRange(double min, double max, double avg, int numSourceData)
			{
				rangeAndAvg.range.min = min;
				rangeAndAvg.range.max = max;
				rangeAndAvg.average = avg;
				this.numSourceData = numSourceData;
			}
		}

		/// <summary>
		/// Builds one reduction level: every Reduction entries from below (raw values for the top
		/// reducer, slots of the level below otherwise) become one 17-byte slot, and each finished
		/// slot is passed on to the next level.
		/// </summary>
		class Reducer
		{
			#region Constants

			const int Reduction = 4;
			
			#endregion

			#region Fields

			/// <summary>
			/// The owning writer object.
			/// </summary>
			HugeHistoryWriter owner;

			/// <summary>
			/// Indicates the level of reduction, where 1 indicates the level of the
			/// raw data, 2 is data reduced by a factor of 4, 3 is data reduce by a
			/// factor 16 and so on...
			/// </summary>
			int reductionLevel;

			/// <summary>
			/// The weight of a slot, i.e. how many data from the raw data that are
			/// represented by a single slot.
			/// </summary>
			int slotWeight;

			VirtualFileWriter minMaxFile;
			VirtualFileWriter multiMinMaxFile;
			BinaryOutput minMaxOutput;
			BinaryOutput multiMinMaxOutput;
			BinaryInput minMaxInput;

			/// <summary>
			/// Connection flag of the slot being built, taken from its first entry.
			/// </summary>
			bool connectWithPrevious;

			Range currentRange;
			double sumCurrSourceData;
			int numCurrSourceData;
			/// <summary>
			/// currentRange, sumCurrSourceData and numCurrSourceData describe the run since the
			/// last disconnect inside the current slot; hasCurrentRange says whether that run has
			/// any data yet.
			/// </summary>
			bool hasCurrentRange;
			int appendCount;
			/// <summary>
			/// Entries received for the current slot; it stays between 0 and Reduction - 1 between
			/// calls.
			/// </summary>
			int numAddedData;
			/// <summary>
			/// Runs closed by a disconnect inside the current slot; a non-null list makes Flush
			/// write a multi-range record.
			/// </summary>
			ArrayList previousRanges;
			Reducer nextReducer;

			/// <summary>
			/// How many lower-level entries of the unfinished last slot must be replayed into this
			/// level before new data arrives.
			/// </summary>
			int numNeededIntroAppend;
			bool isIntroPadding;
			
			#endregion

			#region Constructors

			internal Reducer(HugeHistoryWriter owner, int reductionLevel, bool append)
			{
				this.owner = owner;
				this.reductionLevel = reductionLevel;

				this.minMaxFile = owner.AllocateFile("reducedMinMax" + reductionLevel);
				this.minMaxOutput = minMaxFile.BinaryOutput;

				this.multiMinMaxFile = owner.AllocateFile("reducedMultiMinMax" + reductionLevel);
				this.multiMinMaxOutput = multiMinMaxFile.BinaryOutput;

				// Weight is Reduction to the power reductionLevel, e.g. 4 at level 1 and 16 at
				// level 2.
				slotWeight = CalculateWeight(reductionLevel);

				if (append)
					this.PrepareAppend(minMaxFile, multiMinMaxFile);
			}

			#endregion

			#region Properties

			internal int NumNeededIntroAppend
			{
				get
				{
					return numNeededIntroAppend;
				}
			}

			#endregion

			#region Methods

			int CalculateWeight(int reductionLevel)
			{
				int weight = 1;
				for (int i = 0; i < reductionLevel; i++)
					weight *= Reduction;
				return weight;
			}

			/// <summary>
			/// Gets the index of an interval's first raw data.
			/// </summary>
			int GetIntervalStart(int indexInterval)
			{
				// Interval 0 starts at raw index 0; interval k starts at the k-th recorded
				// disconnect.
				int[] disconnects = owner.hugeHistoryReader.Disconnects;
				
				if (indexInterval == 0)
					return 0;
				return disconnects[indexInterval - 1];
			}
				
			/// <summary>
			/// Gets the index of an intervals last raw data.
			/// </summary>
			int GetIntervalEnd(int indexInterval)
			{
				int[] disconnects = owner.hugeHistoryReader.Disconnects;
				
				// The last interval runs up to the reader's upper data limit.
				if (indexInterval < disconnects.Length)
					return disconnects[indexInterval] - 1;
				return owner.hugeHistoryReader.NumDataUpperLimit - 1;
			}

			BuiltRange ToBuiltRange(RangeAndAverage range, int rangeReductionLevel)
			{
				// A slot read without sub-ranges is credited with the full weight of its level.
				int weight = CalculateWeight(rangeReductionLevel);
				BuiltRange ret = new BuiltRange(range.range.min, range.range.max, range.average, weight);
				return ret;
			}

			BuiltRange ToBuiltRange(RangeAndAverage range, int rangeReductionLevel, int indexSlot, int indexSubRange)
			{			
				// For now we just calculate a weight that represents a whole interval

				int indexFirstInSubSlot = indexSlot;
				// Raw index span of the slot, end exclusive until the decrement below:
				// rangeReductionLevel 1 and slot 2 give 8 to 11.
				int indexLastInSubSlot = indexSlot + 1;

				for (int i = 0; i < rangeReductionLevel; i++)
				{
					indexFirstInSubSlot *= 4;
					indexLastInSubSlot *= 4;
				}
				indexLastInSubSlot--;


				// The slot's first sub-range is taken as the interval numbered by the disconnect
				// count that CountDisconnects returns up to the slot start, and sub-range j as the
				// interval j after it.
				int indexInterval = owner.hugeHistoryReader.CountDisconnects(0, indexFirstInSubSlot);

				int firstIntervalSlot = GetIntervalStart(indexInterval + indexSubRange);
				int lastIntervalSlot = GetIntervalEnd(indexInterval + indexSubRange);

				if (firstIntervalSlot < indexFirstInSubSlot)
					firstIntervalSlot = indexFirstInSubSlot;
				if (lastIntervalSlot > indexLastInSubSlot)
					lastIntervalSlot = indexLastInSubSlot;

				// The weight is the interval clipped to the slot: with disconnects at 5 and 10,
				// slot 8 to 11 and a count of 1, sub-range 0 becomes 8 to 9 and sub-range 1
				// becomes 10 to 11, each with weight 2.
				int intervalWeight = lastIntervalSlot + 1 - firstIntervalSlot;

				BuiltRange ret = new BuiltRange(range.range.min, range.range.max, range.average, intervalWeight);
				return ret;
			}

			void PrepareAppend(VirtualFileWriter minMaxFile, VirtualFileWriter multiMinMaxFile)
			{
				isIntroPadding = true;
				minMaxInput = minMaxFile.BinaryInput;
				
				int numHandledUpperDataIndex = owner.NumData;
				int numUnreducedData = numHandledUpperDataIndex;
				int numReducedData = numHandledUpperDataIndex;
				int weight = 1;
				int introWeight = 0;
				
				// After the loop, numUnreducedData is the number of complete slots, numReducedData
				// also counts a partial one, and introWeight is the remainder at the level below;
				// for N = 10 at level 1 these are 2, 3 and 2.
				for (int i = 0; i < reductionLevel; i++)
				{
					introWeight = numUnreducedData % Reduction;

					numUnreducedData /= Reduction;
					numReducedData = (numReducedData + Reduction - 1) / Reduction;
					weight *= Reduction;
				}
				
				long length = minMaxInput.LengthUpperBound;
				// Close may or may not have written the partial last slot, so either record count
				// is accepted.
				if ((numReducedData * 17L != length) && (numUnreducedData * 17L != length))
					throw new System.IO.IOException("File is corrupt - illegal length");
				
				this.appendCount = numUnreducedData;
   
				this.numNeededIntroAppend = introWeight;

				if (numUnreducedData > 0)
				{
					// The next level is rebuilt first and then refilled with this level's complete
					// slots that belong to its unfinished slot; for N = 10, level 2 gets level-1
					// slots 0 and 1.
					nextReducer = new Reducer(owner, reductionLevel + 1, true);
					
					int numNeededNextReductionIntroAppend = nextReducer.NumNeededIntroAppend;
					for (int i = numNeededNextReductionIntroAppend; i > 0; i--)
					{
						int indexSlot = numUnreducedData - i;
						RangeSlot rangeSlot = owner.hugeHistoryReader.ReadRangeSlot(reductionLevel, indexSlot);

						// A multi-range slot is split back into its sub-ranges, each weighted by
						// its clipped interval.
						if (rangeSlot.ranges != null)
						{
							BuiltRange[] ranges = new BuiltRange[rangeSlot.ranges.Length];
							for (int j = 0; j < ranges.Length; j++)
								ranges[j] = ToBuiltRange(rangeSlot.ranges[j], reductionLevel, indexSlot, j);
							
							nextReducer.AppendMultiRange(ranges, rangeSlot.connectWithPrevious, false);
						}
						else
						{
							BuiltRange rangeBuilt = ToBuiltRange(rangeSlot.singleRange, reductionLevel);
							nextReducer.AppendRange(rangeBuilt, rangeSlot.connectWithPrevious, false);
						}
					}

					nextReducer.ConcludeAppendIntro();
				}

				connectWithPrevious = numUnreducedData > 0;
				
				// Positions the reader and the writer after the last complete slot, in 17-byte records.
				minMaxInput.Seek(numUnreducedData * 17);
				// Seeking to the end of the complete slots drops any partial slot written at
				// close, because that slot is being rebuilt from the replayed entries.
				minMaxOutput.Seek(numUnreducedData * 17L);
			}

			internal void ConcludeAppendIntro()
			{
				numNeededIntroAppend = 0;
				isIntroPadding = false;
			}

			/// <summary>
			/// Ends the current run at a disconnect and saves it with its average and count, so the
			/// slot keeps separate sub-ranges; nothing is saved if no data arrived since the last
			/// break.
			/// </summary>
			void BreakWithPrevious()
			{
				if (hasCurrentRange)
				{
					if (this.previousRanges == null)
						this.previousRanges = new ArrayList();

					double avg = sumCurrSourceData / numCurrSourceData;

					BuiltRange builtRange = new BuiltRange(currentRange.Min, currentRange.Max, avg, numCurrSourceData);
					previousRanges.Add(builtRange);

					sumCurrSourceData = 0;
					numCurrSourceData = 0;
					hasCurrentRange = false;
				}
			}

			Reducer NextReducer
			{
				get
				{
					// Higher levels are created lazily, the first time this level completes a
					// slot.
					if (nextReducer == null)
						nextReducer = new Reducer(owner, reductionLevel + 1, false);

					return nextReducer;
				}
			}

			void Flush(bool onClose)
			{
				// On close no new level is created, so a partial slot only reaches levels that
				// already exist.
				Reducer next = onClose ? nextReducer : NextReducer;
				int numIncludedSourceData = 0;

				if (this.previousRanges != null)
				{
					// Write the previous ranges
					long position = this.multiMinMaxOutput.Position;
					// Multi record: flag 5 (plus 2 when connected), the offset of the sub-range
					// list in the multi file, then 8 zero bytes to keep the record at 17 bytes.
					this.minMaxOutput.WriteByte((byte)(5 |
						(this.connectWithPrevious ? 2 : 0)));
					this.minMaxOutput.WriteLong64(position);
					this.minMaxOutput.WriteLong64(0); // we don't have the average...
			
					// The open run is closed here so it becomes the last sub-range.
					this.BreakWithPrevious();
			
					// Multi-file layout: an Int32 count, then for each sub-range a double average
					// and float offsets up to the max and down to the min.
					multiMinMaxOutput.WriteInt32(previousRanges.Count);
					BuiltRange[] ranges = new BuiltRange[previousRanges.Count];
					for (int i = 0; i < previousRanges.Count; i++)
					{
						BuiltRange range = (BuiltRange)previousRanges[i];
						ranges[i] = range;

						double average = range.rangeAndAvg.average;
						this.multiMinMaxOutput.WriteDouble(average);
						this.multiMinMaxOutput.WriteFloat((float)(range.rangeAndAvg.range.max - average));
						this.multiMinMaxOutput.WriteFloat((float)(average - range.rangeAndAvg.range.min));
						numIncludedSourceData += range.numSourceData;
					}
					
					if (next != null)
						next.AppendMultiRange(ranges, this.connectWithPrevious, onClose);
				}
				else
				{
					// No multi ranges, write a simple one
					this.minMaxOutput.WriteByte((byte)(1 | 
						(this.connectWithPrevious ? 2 : 0)));
					
					// Single record: flag 1 (plus 2 when connected), a double average, then float
					// max and min offsets from it, 17 bytes in all.
					double average = sumCurrSourceData / numCurrSourceData;
					this.minMaxOutput.WriteDouble(average);
					this.minMaxOutput.WriteFloat((float)(currentRange.Max - average));
					this.minMaxOutput.WriteFloat((float)(average - currentRange.Min));

					numIncludedSourceData += this.numCurrSourceData;

					if (next != null)
					{
						BuiltRange br = new BuiltRange(currentRange.Min, currentRange.Max, average, numCurrSourceData);
						next.AppendRange(br, this.connectWithPrevious, onClose);
					}
				}

				hasCurrentRange = false;
				previousRanges = null;
				numAddedData = 0;

				sumCurrSourceData = 0;
				numCurrSourceData = 0;
		
				appendCount++;

				owner.notificationPending = true;
			}

			/// <summary>
			/// This is a method that should be called in for each added
			/// slot weight completion. This method will check if a slot of the
			/// current reduction level is completed and if so, add it.
			/// </summary>
			void FinishSubSlot(bool onClose)
			{
				numAddedData++;

				// Every Reduction-th entry completes the slot.
				if (numAddedData == Reduction)
					Flush(onClose);
			}

			internal void AppendValue(double val, bool connectWithPrevious)
			{
				if (!connectWithPrevious)
					this.BreakWithPrevious();

				// Only the slot's first entry decides the slot's own connection flag.
				if (this.numAddedData == 0)
					this.connectWithPrevious = connectWithPrevious;
				
				if (hasCurrentRange)
				{
					this.currentRange = new Range(Math.Min(this.currentRange.Min, val),
						Math.Max(this.currentRange.Max, val));
				}
				else
				{
					this.currentRange = new Range(val, val);
					this.hasCurrentRange = true;
				}
				
				sumCurrSourceData += val;
				numCurrSourceData++;

				FinishSubSlot(false);
			}

			void IncludeRange(BuiltRange range, bool connectWithPrevious, bool isFirst)
			{
				if (!connectWithPrevious)
					this.BreakWithPrevious();

				// isFirst keeps the extra sub-ranges of a multi-range entry from overriding the
				// slot flag.
				if (this.numAddedData == 0 && isFirst)
					this.connectWithPrevious = connectWithPrevious;

				if (hasCurrentRange)
				{
					this.currentRange = new Range(
						Math.Min(this.currentRange.Min, range.rangeAndAvg.range.min),
						Math.Max(this.currentRange.Max, range.rangeAndAvg.range.max));
				}
				else
				{
					this.currentRange = new Range(range.rangeAndAvg.range.min, range.rangeAndAvg.range.max);
					this.hasCurrentRange = true;
				}
				
				// We assume that the average is the real average for the whole range 
				// (enough data for it anyway)
				sumCurrSourceData += range.numSourceData * range.rangeAndAvg.average;
				numCurrSourceData += range.numSourceData;
			}

			internal void AppendRange(BuiltRange range, bool connectWithPrevious, bool onClose)
			{
				IncludeRange(range, connectWithPrevious, true);
				FinishSubSlot(onClose);
			}

			internal void AppendMultiRange(BuiltRange[] ranges, bool connectWithPrevious, bool onClose)
			{
				IncludeRange(ranges[0], connectWithPrevious, true);

				// Later sub-ranges are passed as disconnected so each stays a separate run, while
				// the whole array still counts as a single entry.
				for (int i = 1; i < ranges.Length; i++)
					IncludeRange(ranges[i], false, false);

				FinishSubSlot(onClose);
			}

			internal void Close()
			{
				// The partial slot is written as is; on a later append, Reducer.PrepareAppend
				// accepts this extra record and seeks back over it.
				if (numAddedData > 0)
				{
					// There is an unflushed packet left
					Flush(true);
				}
					
				minMaxFile.Dispose();
				multiMinMaxFile.Dispose();

				// Levels close bottom-up, so a partial slot pushed up from below is included in
				// the next level's own closing flush.
				if (nextReducer != null)
					nextReducer.Close();
			}
			
			#endregion
		}

		#endregion

		#region Constructors

		public HugeHistoryWriter(VirtualFolderWriter folderWriter, bool append)
		{
			this.folderWriter = folderWriter;
			this.append = append;

			this.rawFile = AllocateFile("raw");
			this.disconnectFile = AllocateFile("disconnect");

			rawOutput = rawFile.BinaryOutput;
			disconnectOutput = disconnectFile.BinaryOutput;

			// Reducers open their files through AllocateFile, which reads append, so append must
			// already be set here.
			if (!append)
				this.topReducer = new Reducer(this, 1, append);			
			else
				PrepareAppend(rawFile);
		}

		#endregion

		#region Methods

		void PrepareAppend(VirtualFileWriter rawFile)
		{
			BinaryInput input = rawFile.BinaryInput;
			// Raw records are 9 bytes each: a flag byte (1, plus 2 when connected) and the double
			// value.
			long fileLength = input.LengthUpperBound;
			int indexData = (int)(fileLength / 9L);
			// indexData is set before the reducers are built because Reducer.PrepareAppend reads
			// NumData.
			this.indexData = indexData;
			
			if (indexData * 9L != fileLength)
				throw new System.IO.IOException("File is corrupt - illegal length");

			this.hugeHistoryReader = new HugeHistoryReader(folderWriter);

			// The reader's lock is held while every level is rebuilt and replayed from it.
			using (TrackedMonitorLock hugeReaderMonitor = this.hugeHistoryReader.SyncRoot.Lock())
			{
				topReducer = new Reducer(this, 1, append);

				int numNeededIntroAppend = topReducer.NumNeededIntroAppend;
				
				// Replays the raw values of the unfinished level-1 slot; with 10 values and 2
				// needed, these are indices 8 and 9.
				for (int i = numNeededIntroAppend; i > 0; i--)
				{
					int indexSlot = indexData - i;
					ValueSlot slot = hugeHistoryReader.ReadValueSlot(indexSlot);
					topReducer.AppendValue(slot.val, slot.connectWithPrevious);
				}
			
				topReducer.ConcludeAppendIntro();
			}

			this.hugeHistoryReader.Dispose();
			this.hugeHistoryReader = null;

			rawOutput.Seek(indexData * 9L);
		}

		/// <summary>
		/// Allocates a file for reading and writing. When appending, an existing file is
		/// opened and positioned at its end; otherwise a new file is allocated.
		/// </summary>
		VirtualFileWriter AllocateFile(String name)
		{
			VirtualFileWriter file = null;
			
			// Try to allocate the files by opening them.
			if (append && folderWriter.FileExists(name))
			{
				file = folderWriter.OpenFile(name);

				BinaryInput input = file.BinaryInput;
				long length = input.LengthUpperBound;
				BinaryOutput output = file.BinaryOutput;
				output.Seek(length);
			}

			// Create the file if it does not exist already
			if (file == null)
			{
				file = folderWriter.AllocateFile(name);
			
				// A newly created file changes the folder, so it counts toward folderChangeCount
				// and marks a notification as pending.
				folderChangeCount++;
				notificationPending = true;
			}

			return file;
		}

		void NotifyListeners()
		{
		}

		#endregion

		#region Properties

		public int NumData	
		{
			get
			{
				return indexData;
			}
		}
		
		#endregion

		#region Appenders

		public void Append(double val, bool connectWithPrevious)
		{
			// The folder's lock is held for the whole append, so the raw file, the disconnect file
			// and the reducer chain advance together.
			lock (folderWriter.SyncRoot)
			{
				bool isNaN = Double.IsNaN(val);
				// A switch between NaN and non-NaN values always starts a new interval.
				if (knowLastWasNaN)
				{
					if (isNaN != lastWasNaN)
						connectWithPrevious = false;
				}

				// The very first value is always marked as connected, so index 0 is never written
				// to the disconnect file.
				if (indexData == 0)
					connectWithPrevious = true;

				rawOutput.WriteByte((byte)(1 | (connectWithPrevious ? 2 : 0)));
				rawOutput.WriteDouble(val);

				// The disconnect file lists, as Int32 values, the index of each value that starts
				// a new interval.
				if (!connectWithPrevious)
					disconnectOutput.WriteInt32(indexData);

				topReducer.AppendValue(val, connectWithPrevious);

				indexData++;

				if (notificationPending)
					NotifyListeners();

				lastWasNaN = isNaN;
				knowLastWasNaN = true;
			}
		}

		#endregion

		#region IDisposable Members

		public void Dispose()
		{
			// The reducer chain is closed first so partial slots are written before the files and
			// the folder writer are disposed.
			topReducer.Close();

			rawFile.Dispose();

			disconnectFile.Dispose();
			
			folderWriter.Dispose();
		}

		#endregion
	}
}
