/*
 * Reduces one or more time-sampled history columns to a requested number of points while keeping
 * their shape. The public ReduceHugeHistory overloads resolve readers, shifts and slot steppings.
 * With several columns they first derive per-column weights by reducing each column alone and
 * measuring its error, then call the private overload. That overload streams all columns onto a
 * common time grid in a temporary binary file, reduces the file chunk by chunk, possibly over
 * several passes, and loads the result into a TableValue. Each chunk is shrunk by ActualReducer,
 * which keeps merging the adjacent pair of points whose merge adds the least weighted area error.
 */
using System;
using System.Collections;
using System.IO;
using GaltaVan.Util;
using GaltaVan.DataSets;

namespace GaltaVan.LabAssistant.Util.HugeHistory
{
	/// <summary>
	/// An instance holds the settings for one reduction: the segments, the wanted points per
	/// segment, the column weights and the integral flags. The private ReduceHugeHistory creates
	/// one instance per reduction and uses it for both the streaming and the reduction steps.
	/// </summary>
	public class AdaptiveReducer
	{
		/// <summary>
		/// The setter accepts only one non-null value. Once a manager is stored, whether set here
		/// or created lazily by AllocateDestFilename on a server, any further set throws
		/// InvalidOperationException.
		/// </summary>
		public static TemporaryFileNameManager TemporaryFileNameManager
		{
			get
			{
				return temporaryFileNameManager;
			}
			set
			{
				// A null value may be assigned while the field is still null, because only an
				// existing non-null manager makes the setter throw.
				if (temporaryFileNameManager != null)
					throw new InvalidOperationException("TemporaryFileNameManager has already been set");
				temporaryFileNameManager = value;
			}
		}

		/// <summary>
		/// Only builds a manager rooted in the Temporary folder under the common application data
		/// folder, with the "tmp" extension. It does not store the result, so a caller must still
		/// assign it to TemporaryFileNameManager before reductions run on a client.
		/// </summary>
		public static TemporaryFileNameManager CreateTempFileNameManager(string filenamePrototype)
		{
			String tempDir = LabAssistant.Core.LabAssistantSettings.CommonApplicationDataFolder + @"\Temporary";
			TemporaryFileNameManager nameManager = new TemporaryFileNameManager(tempDir, filenamePrototype, "tmp");
		    return nameManager;
		}

		/// <summary>
		/// Private, so instances exist only through the static ReduceHugeHistory path. The weights
		/// array is cloned, so later changes by the caller do not reach the penalties, while
		/// preserveIntegrals is kept by reference.
		/// </summary>
		private AdaptiveReducer(ReductionSegment[] segments, int nWantedDataPerSegment, double[] columnWeights, bool[] preserveIntegrals, IAbortQuerier abortQuerier)
		{
			this.segments = segments;
			this.nWantedDataPerSegment = nWantedDataPerSegment;
			this.m_columnWeights = (double[])columnWeights.Clone();
			this.abortQuerier = abortQuerier;
			this.preserveIntegrals = preserveIntegrals;
			// preserveAnyIntegral becomes true when at least one column asks for its integral to
			// be kept. CalculateCollapsedLine checks it first to choose between plain averaging
			// and area-preserving merging.
			for (int i = 0; i < preserveIntegrals.Length; i++)
			{
				preserveAnyIntegral |= preserveIntegrals[i];
			}
			// The cross-segment merge path is enabled only for a single column whose integral is
			// preserved. For example, flags {true} set it and {true, false} do not.
			if (preserveAnyIntegral && preserveIntegrals.Length == 1)
				containSectionIntegrals = true;

			// After this mapping, the "numPointsInSegment <= nWantedDataPerSegment" tests in
			// PartitionPointIntoSegments and Collapse cannot pass while counts stay at zero or
			// above, so no segment is ever halted.
			if (nWantedDataPerSegment == 0)
				this.nWantedDataPerSegment = -1; // To check for none-wanted, to speed it up
		}

		/// <summary>
		/// A missing querier means the work never aborts. Every long loop in the file polls this
		/// between steps instead of holding its own flag.
		/// </summary>
		private bool ShouldAbort
		{
			get
			{
				if (abortQuerier == null)
					return false;
				return abortQuerier.ShouldAbort;
			}
		}

		/// <summary>
		/// A fresh ActualReducer is built for each chunk, because it keeps per-run buffers sized to
		/// that chunk. The result is null after an abort and is the same chunk object when the
		/// chunk is already small enough.
		/// </summary>
		private Chunk ReduceChunk(Chunk chunk, int nWantedPoints, IProgressListener progressListener)
		{
			ActualReducer ar;
			ar = new ActualReducer(this, chunk);
			Chunk reduced = ar.Reduce(nWantedPoints, progressListener);
			return reduced;
		}

		/// <summary>
		/// Joins consecutive reduced chunks whose time ranges overlap. Reduce reads chunks about
		/// 10% longer than their spacing, which creates the overlap. The left chunk's points up to
		/// a separation time are written out, and the right chunk's points after it are returned to
		/// act as the next left chunk. The first call passes null and simply gets the right chunk
		/// back.
		/// </summary>
		private Chunk MergeChunks(Chunk leftChunk, Chunk rightChunk, ChunkWriter writer)
		{
			if (leftChunk == null)
				return rightChunk;
			double[] leftX = leftChunk.timeData;
			double[] rightX = rightChunk.timeData;
			double leftEnd = leftX[leftX.Length-1];
			double rightStart = rightX[0];
			// Worked example: a left chunk ends at 10 and the right chunk starts at 8. This gives
			// middle 9, fourth1 8.5 and fourth2 9.5. Only right points between 8.5 and 9.5 are
			// tested for an exact time match in the left chunk.
			double middle = (rightStart + leftEnd)/2;
			double fourth1 = (rightStart + middle)/2;
			double fourth2 = (leftEnd + middle)/2;

			// j only moves forward. The loop relies on both time arrays being ascending, so each
			// array is walked at most once.
			int j = 0;
			double separation = middle;
			for (int i = 0; i < rightX.Length; i++)
			{
				double currx = rightX[i];
				if (currx < fourth1)
					continue;
				if (currx > fourth2)
					break;
				// The loop stops at the first left time that is not below the current right time.
				// An equal time marks a point both chunks kept, and that point becomes the split.
				// Without a match the split stays at the midpoint of the overlap.
				while (j < leftX.Length && leftX[j] < currx)
					j++;
				if (j >= leftX.Length)
				{
					break;
				}
				if (leftX[j] == currx)
				{
					separation = currx;
					break;
				}
			}
			// Counts the leading left points whose time is at or below the separation. These
			// points are written, and the rest of the left chunk is dropped.
			int indexLeftEnd = 0;
			for (int i = 0; i < leftX.Length; i++)
			{
				double currx = leftX[i];
				if (currx > separation)
					break;
				indexLeftEnd = i+1;
			}
			writer.WriteChunk(leftChunk, 0, indexLeftEnd);
			// Finds the first right point strictly after the separation. If no right point lies
			// after it, the index ends at the last point, so the returned chunk always keeps at
			// least one point.
			int indexRightStart = 0;
			for (int i = 0; i < rightX.Length; i++)
			{
				double currx = rightX[i];
				indexRightStart = i;
				if (currx > separation)
					break;
			}
			Chunk merged = rightChunk.SubChunk(indexRightStart, rightX.Length-indexRightStart);
			return merged;
		}

		private void WriteChunk(Chunk chunk, ChunkWriter writer)
		{
			writer.WriteChunk(chunk, 0, chunk.timeData.Length);
		}

		/// <summary>
		/// Locks on the type, so concurrent reductions in one process share and lazily create the
		/// single static manager without racing. On a client a missing manager is an error. A
		/// server builds its own manager on first use.
		/// </summary>
		private TemporaryFileName AllocateDestFilename()
		{
		    lock (typeof (AdaptiveReducer))
			{
				if (temporaryFileNameManager == null)
				{
					if (!LabAssistant.Core.LabAssistantCore.IsServer)
					    throw new System.IO.IOException("TemporaryFileNameManager has not been assigned");

					String tempDir = LabAssistant.Core.LabAssistantSettings.CommonApplicationDataFolder + @"\Temporary";
				    // At this point IsServer is already known to be true, so the server prototype
				    // is the one chosen.
				    String filenamePrototype = LabAssistant.Core.LabAssistantCore.IsServer ? "AdapRedSrv" : "AdapRedCln";
				    temporaryFileNameManager = new TemporaryFileNameManager(tempDir, filenamePrototype, "tmp");
				}

			    return temporaryFileNameManager.AcquireTemporaryFileName();
			}
		}

		/// <summary>
		/// Reduces a chunk file into a new temporary file, in one piece or in overlapping chunks.
		/// The returned name is owned by the caller, and every other temporary file made here is
		/// disposed in the outer finally. Null means the abort querier reported an abort.
		/// </summary>
		private TemporaryFileName Reduce(string srcFileName, int nWantedPoints, IProgressListener progressListener)
		{
			FileStream istream = new FileStream(srcFileName, FileMode.Open, FileAccess.Read);
			ChunkReader reader = new ChunkReader(istream);
			TemporaryFileName dest = AllocateDestFilename();
			bool disposeDest = true;
			try
			{
				// The stream is opened ReadWrite because ChunkWriter.Close seeks back to the
				// header to patch in the final point count.
				FileStream ostream = new FileStream(dest.Filename, FileMode.Create, FileAccess.ReadWrite);
				ChunkWriter writer = new ChunkWriter(ostream, reader.NumColumns);
				int nDatas = reader.NumData;
				// Each chunk holds about twice the wanted points, with a floor of 100. Worked
				// example: 1000 points with 100 wanted give capacity 200 and nChunks = 1000/200 +
				// 1 = 6. The "+ 1" means a file smaller than the capacity still yields exactly one
				// chunk.
				int chunkCapacity = nWantedPoints*2;
				if (chunkCapacity < 100)
					chunkCapacity = 100;
				int nChunks = nDatas/chunkCapacity + 1;
				bool isDone = false;
				try
				{
					// A single chunk is read whole and reduced once, and this pass is then final.
					// An abort inside ReduceChunk returns null, and the inner finally still closes
					// all three streams.
					if (nChunks == 1)
					{
						Chunk chunk = reader.ReadChunk(0, nDatas);
						Chunk reduced = ReduceChunk(chunk, nWantedPoints, progressListener);
						if (reduced == null)
							return null;
						WriteChunk(reduced, writer);
						isDone = true;
					}
					else
					{
						// Continuing the example with 1000 points in 6 chunks: ceil(1000/6) = 167,
						// and 167 * 1.1 truncates to 183. Chunks start every ~166.7 points, so
						// neighbours overlap by about 17 points for MergeChunks to split on.
						int chunkLength = (int) (Math.Ceiling(nDatas/(double) nChunks)*1.1);
						// Every chunk is asked for the full nWantedPoints rather than a share of
						// it. The merged output can therefore be larger than requested, which the
						// next pass reduces again.
						int nWantedPerChunk = nWantedPoints;
						Chunk merged = null;
						// Chunk reduction reports into the first half of this call's progress
						// range. Any second pass gets the second half.
						IProgressListener chunksListener = ProgressListener.CreateSubJob(progressListener, 0.0, 0.5);
						bool needsAnotherPass = false;
						for (int i = 0; i < nChunks; i++)
						{
							if (ShouldAbort)
								return null;

							// Chunk i starts at floor(nDatas * i / nChunks). The last chunk's
							// length is clipped to the end of the data, so the final start of 833
							// in the example reads 167 points.
							int start = (int) (nDatas*(double) i/nChunks);
							int length = chunkLength;
							if (start + length > nDatas)
								length = nDatas - start;

							Chunk chunk = reader.ReadChunk(start, length);
							IProgressListener chunkListener = ProgressListener.CreateSubJob(chunksListener, i/(double) nChunks, (i+1)/(double) nChunks);
							Chunk reduced = ReduceChunk(chunk, nWantedPerChunk, chunkListener);
							if (ShouldAbort)
								return null;

							// If any chunk came out at or below the requested count,
							// needsAnotherPass is set. isDone then stays false, and the merged
							// file is reduced again.
							if (reduced.timeData.Length <= nWantedPerChunk)
								needsAnotherPass = true;

							// MergeChunks writes the settled part of the previous chunk and
							// carries the rest forward. Nothing of the current chunk is written
							// until the next chunk arrives.
							merged = MergeChunks(merged, reduced, writer);
						}
						// The remainder carried out of the last merge has not been written yet, so
						// it is flushed here.
						WriteChunk(merged, writer);
						if (!needsAnotherPass)
							isDone = true;
					}
				}
				finally
				{
					// Close patches the point count into the header and must run before ostream is
					// closed. The input is closed as well, so a recursive pass may reopen dest.
					writer.Close();
					ostream.Close();
					istream.Close();
				}

				// The recursive pass reads dest as its source and returns its own new file.
				// disposeDest is still true, so this pass's dest is disposed afterwards and only
				// the innermost file survives.
				if (!isDone)
				{
					IProgressListener secondPassListener = ProgressListener.CreateSubJob(progressListener, 0.5, 1.0);
					return Reduce(dest.Filename, nWantedPoints, secondPassListener);
				}

				// Ownership of dest passes to the caller from here on, so the finally must not
				// dispose it.
				disposeDest = false;
				return dest;
			}
			finally
			{
				if (disposeDest)
					dest.Dispose();
			}
		}

        #region Log error and columns weighting

        /// <summary>
        /// With several columns, the first half of the progress range is spent deriving weights
        /// from single-column reductions, and the second half on the real reduction. A single
        /// column skips that step with weight 1. Null means the work was aborted.
        /// </summary>
        public static TableValue ReduceHugeHistory(HugeHistoryReader[] historyReaders,
            double[] shifts,
            HugeHistoryStepping[] steppings,
            ReductionSegment[] segments,
            int nWantedPoints,
            int nWantedPointsPerSection,
            double? timeExperimentStart,
            bool[] preserveIntegrals,
            IAbortQuerier abortQuerier,
            IProgressListener progressListener)
        {
            int nCols = historyReaders.Length;
            double[] columnWeights;
            IProgressListener subListener;
            // Weights only matter when columns compete for the same points. With one column, the
            // weighting pass would produce {1.0} anyway.
            if (nCols != 1)
            {
                IProgressListener weightingProgressListener = ProgressListener.CreateSubJob(progressListener, 0.0, 0.5);
                columnWeights = CalculateColumnWeights(historyReaders,
                    shifts,
                    steppings,
                    segments,
                    nWantedPoints,
                    nWantedPointsPerSection,
                    timeExperimentStart,
                    preserveIntegrals,
                    abortQuerier,
                    weightingProgressListener);
                if (columnWeights == null)
                    return null;
                subListener = ProgressListener.CreateSubJob(progressListener, 0.5, 1.0);
            }
            else
            {
                columnWeights = new double[1] {1.0};
                subListener = progressListener;
            }

            return ReduceHugeHistory(historyReaders,
                columnWeights,
                shifts,
                steppings,
                segments,
                nWantedPoints,
                nWantedPointsPerSection,
                timeExperimentStart,
                preserveIntegrals,
                abortQuerier,
                subListener);
        }

        /// <summary>
        /// Each column is reduced alone through the full pipeline with its share of the point
        /// budget, and its error is then measured against the source. The weight is the reciprocal
        /// of that error. Worked example: errors 2.0 and 0.5 give weights 0.5 and 2.0, so the
        /// column that reduced more faithfully weighs more in the combined penalty. Null means an
        /// abort.
        /// </summary>
        private static double[] CalculateColumnWeights(HugeHistoryReader[] historyReaders,
            double[] shifts,
            HugeHistoryStepping[] steppings,
            ReductionSegment[] segments,
            int nWantedPoints,
            int nWantedPointsPerSection,
            double? timeExperimentStart,
            bool[] preserveIntegrals,
            IAbortQuerier abortQuerier,
            IProgressListener progressListener)
        {
            int nCols = historyReaders.Length;
            if (nCols == 1)
                return new double[] {1.0}; // No need to calculate weights when there is a single col

            double[] reductionErrors = new double[nCols];
            // The budget is split evenly with a floor of 2 per column. For example, 1000 points
            // over 3 columns give 333 each, and 5 points over 4 columns give 2 each.
            int approxPointsPerCol = Math.Max(nWantedPoints/nCols, 2);
            int approxPointsPerSectionPerCol = Math.Max(nWantedPointsPerSection/nCols, 2);
            // Each column reports into its own equal slice of this call's progress range.
            for (int iCol = 0; iCol < nCols; iCol++)
            {
                IProgressListener subProgressListener = progressListener.CreateSubJob((double) iCol/nCols, (iCol+1) / (double) nCols);

                HugeHistoryReader[] oneHistoryReader = new HugeHistoryReader[1] {historyReaders[iCol]};
                double[] oneColumnWeight = new double[1] {1.0};
                double[] oneShift = new double[] {shifts[iCol]};
                HugeHistoryStepping[] oneStepping = new HugeHistoryStepping[1] { steppings[iCol]};
                bool[] oneIntegrationPreservation = new bool[] { preserveIntegrals[iCol]};
                TableValue reducedColumn = ReduceHugeHistory(oneHistoryReader,
                    oneColumnWeight,
                    oneShift,
                    oneStepping,
                    segments,
                    approxPointsPerCol,
                    approxPointsPerSectionPerCol,
                    timeExperimentStart,
                    oneIntegrationPreservation,
                    abortQuerier,
                    subProgressListener);

                if (reducedColumn == null)
                    return null;

                double reductionError = CalculateReductionError(reducedColumn, historyReaders[iCol], shifts[iCol], steppings[iCol]);

                reductionErrors[iCol] = reductionError;
            }

            // The weights are only relative, because CalculateAreaError multiplies each column's
            // area by its weight before summing.
            double[] columnWeights = new double[nCols];
            for (int i = 0; i < nCols; i++)
            {
                columnWeights[i] = 1.0/reductionErrors[i];
            }
            return columnWeights;
        }

        /// <summary>
        /// Sums the absolute difference between every non-NaN source slot and the reduced polyline,
        /// linearly interpolated at the slot's time. The reader's SyncRoot is held for the whole
        /// walk, and StreamHugeHistory takes the same lock per read.
        /// </summary>
        private static double CalculateReductionError(TableValue reducedColumn, HugeHistoryReader historyReader, double shift, HugeHistoryStepping stepping)
        {
            lock (historyReader.SyncRoot)
            {
                int numData = historyReader.NumDataUpperLimit;
                double step = stepping.SlotWidth;
                double origo = stepping.TimeOrigin;

                IDoubleVector xColumn = reducedColumn.getTimeColumn("time");
                string[] keys = reducedColumn.GetKeys(false);
                // The values are taken from the column under the second key returned by
                // GetKeys(false). The time column is fetched by its name.
                IDoubleVector yColumn = reducedColumn.getDoubleColumn(keys[1]);
		        int nPoints = xColumn.Count;

                //hacks for efficiency, only find interpolated values for src points between
                //first and last reduced x coordinates. Assumes there are no source points outside the time-range of reduced data
                int indexCurrGreaterPoint = 1;

                double errorAccumulator = 0;
                // Slots are visited in ascending time, so indexCurrGreaterPoint only moves forward
                // and the whole walk is linear in the number of slots.
                for (int i = 0; i < numData; i++)
                {
                    ValueSlot slot = historyReader.ReadValueSlot(i);
                    double srcY = slot.val + shift;
                    if (Double.IsNaN(srcY))
                        continue;
                    // The shift is added to the value but not to the time. Time comes only from
                    // the stepping origin and the slot width, as in StreamHugeHistory.
                    double srcX = origo + i*step;

				    // Advances to the first reduced point whose time is not below srcX. Reaching
				    // the end means the source has run past the reduced data, and the walk stops.
				    while (indexCurrGreaterPoint < nPoints && xColumn[indexCurrGreaterPoint] < srcX)
                        indexCurrGreaterPoint++;

                    if (indexCurrGreaterPoint >= nPoints)
				        break;

                    // A source slot earlier than the reduced point at indexCurrGreaterPoint-1 lies
                    // before the reduced range and adds nothing.
                    double leftX =  xColumn[indexCurrGreaterPoint-1];
				    if (leftX > srcX)
					    continue; // We are ouside the reduced data

                    double leftY = yColumn[indexCurrGreaterPoint-1];
                    double rightX = xColumn[indexCurrGreaterPoint];
                    double rightY = yColumn[indexCurrGreaterPoint];
				    // Worked example: reduced points (0, 0) and (10, 10) give reducedY 4 at srcX
				    // 4. A source value of 5 then adds |5 - 4| = 1 to the sum.
				    double reducedY = leftY + (rightY-leftY)*(srcX-leftX)/(rightX-leftX);

                    double error = srcY - reducedY;
					errorAccumulator += Math.Abs(error);
                }

                return errorAccumulator;
            }
        }

        #endregion

        #region ReduceHugeHistort

        /// <summary>
        /// Runs the three stages in order. Streaming takes 0–0.2 of progress, reduction 0.2–0.95
        /// and loading the table 0.95–1.0. nWantedPointsPerSection becomes the per-segment target
        /// of the new instance. Both temporary files live inside using blocks, so they are disposed
        /// on every exit, including the abort returns.
        /// </summary>
        private static TableValue ReduceHugeHistory(HugeHistoryReader[] historyReaders,
            double[] columnWeights,
            double[] shifts,
            HugeHistoryStepping[] steppings,
            ReductionSegment[] segments,
            int nWantedPoints,
            int nWantedPointsPerSection,
            double? timeExperimentStart,
            bool[] preserveIntegrals,
            IAbortQuerier abortQuerier,
            IProgressListener progressListener)
        {
            // A single instance serves both StreamHugeHistory and Reduce, since both draw on its
            // abort querier and Reduce also draws on its weights, segments and integral flags.
            AdaptiveReducer adaptiveReducer = new AdaptiveReducer(segments, nWantedPointsPerSection, columnWeights, preserveIntegrals, abortQuerier);
            IProgressListener subListener = ProgressListener.CreateSubJob(progressListener, 0.0, 0.2);
            using (
                TemporaryFileName tempSrc = adaptiveReducer.StreamHugeHistory(historyReaders, shifts, steppings, timeExperimentStart, subListener))
            {
                // Checked after streaming, because StreamHugeHistory returns null on an abort. The
                // using block accepts a null value.
                if (abortQuerier != null && abortQuerier.ShouldAbort)
                {
                    return null;
                }
            
                IProgressListener reductionProgressListener = ProgressListener.CreateSubJob(progressListener, 0.2, 0.95);
                // Reduce returns null only after the abort querier has answered true.
                using (TemporaryFileName result = adaptiveReducer.Reduce(tempSrc.Filename, nWantedPoints, reductionProgressListener))
                {
                    // Once the reduction has produced its own output file, the streamed source is
                    // no longer needed and is disposed right away rather than at the end of the
                    // outer using.
                    tempSrc.Dispose();

                    if (abortQuerier != null && abortQuerier.ShouldAbort)
                    {
                        return null;
                    }

                    // The table is built from the final reduced file only, with its columns named
                    // by position rather than by source.
                    IProgressListener readResultListener = ProgressListener.CreateSubJob(progressListener, 0.95, 1.0);
                    TableValue tableResult = ReadToTable(result.Filename, readResultListener);
                    return tableResult;
                }
            }
        }

        /// <summary>
        /// Lines all readers up on one time grid and writes every row without NaN to a new
        /// temporary chunk file, in blocks of up to 10000 slots. Worked example: with step 1,
        /// origins 0 and 5 give common origin 5 and offsets 5 and 0, so column 0 reads slot curr+5.
        /// The returned file belongs to the caller, and null means an abort.
        /// </summary>
        public TemporaryFileName StreamHugeHistory(HugeHistoryReader[] historyReaders, double[] shifts, HugeHistoryStepping[] steppings, double? timeExperimentStart, IProgressListener progressListener)
        {
            int nCols = historyReaders.Length;
            double commonOrigo = double.NegativeInfinity;
            // Find common time origo
            for (int i = 0; i < nCols; i++)
            {
                // The common origin is the latest start among the columns, so every column has
                // data from the first row onward. A given experiment start can only move it later.
                double origo = steppings[i].TimeOrigin;
                if (origo > commonOrigo)
                    commonOrigo = origo;
            }

            if (timeExperimentStart != null)
            {
                commonOrigo = Math.Max(commonOrigo, timeExperimentStart.Value);
            }
            
            // All columns must share the first column's slot width, which the next loop enforces
            // with an ArgumentException.
            double step = steppings[0].SlotWidth;
          
            // Find origo difference in index units
            int[] origoIndexDifficulties = new int[historyReaders.Length];
            for (int i = 0; i < historyReaders.Length; i++)
            {
                if (step != steppings[i].SlotWidth)
                    throw new ArgumentException("Stepping must equal for all columns");

                // origoDiff is zero or negative, because commonOrigo is at least every column's
                // origin. The negation makes each offset a non-negative number of slots to skip in
                // that column.
                double origoDiff = steppings[i].TimeOrigin - commonOrigo;
                // Offsets are time differences divided by the slot width and rounded to whole
                // slots.
                origoIndexDifficulties[i] = -(int) Math.Round(origoDiff/step);
            }

            // Find index upper limit
            int sampleLimit = int.MaxValue;
            // The row count is the smallest value of "upper limit minus offset" over all columns,
            // so no column is read past its own limit.
            for (int i = 0; i < historyReaders.Length; i++)
            {
                int limit = historyReaders[i].NumDataUpperLimit - origoIndexDifficulties[i];
                if (limit < sampleLimit)
                    sampleLimit = limit;
            }
            TemporaryFileName tmp = AllocateDestFilename();
            FileStream ostream = new FileStream(tmp.Filename, FileMode.Create, FileAccess.ReadWrite);
            ChunkWriter writer = new ChunkWriter(ostream, historyReaders.Length);

            // The buffers are allocated once and reused for every block. Only the first chunkDatas
            // rows of each block are written.
            const int chunkSize = 10000;
            double[] timing = new double[chunkSize];
            double[][] data = new double[nCols][];
            for (int i = 0; i < nCols; i++)
                data[i] = new double[chunkSize];
            bool[] connecting = new bool[chunkSize];
            try
            {
                int remainingDatas = sampleLimit;
                int curr = 0;
                bool hasNaN = false;
                double chunkProgress = 0;
                // Each slot advances progress by 1/sampleLimit. For example, 20000 slots report
                // 0.00005 per slot, and progress reaches 1 after the last slot.
                double totalProgress = 1.0/sampleLimit;
                while (remainingDatas > 0)
                {
                    // The final block is shorter when fewer than 10000 slots remain.
                    int stepping = remainingDatas;
                    if (stepping > chunkSize)
                        stepping = chunkSize;

                    int chunkDatas = 0;
                    for (int j = 0; j < stepping; j++)
                    {
                        // Time increases by one slot width per slot.
                        timing[chunkDatas] = curr*step+commonOrigo; // Its the same for all columns, so OK
                        // A row directly after one or more dropped NaN rows starts unconnected, so
                        // the gap shows as a break. hasNaN is kept across blocks, so this also
                        // holds at block borders.
                        bool connectValue = !hasNaN;
                        bool containsNaN = false;
                        for (int i = 0; i < nCols; i++)
                        {
                            if (ShouldAbort)
                                return null;

                            HugeHistoryReader reader = historyReaders[i];
                            // Every single slot read takes the reader's SyncRoot, which
                            // CalculateReductionError also takes for its whole walk.
                            lock (reader.SyncRoot)
                            {
                                // The column offset maps the common row index back to the column's
                                // own slot index.
                                ValueSlot slot = reader.ReadValueSlot(curr + origoIndexDifficulties[i]);
                                double val = slot.val;
                                if (Double.IsNaN(val))
                                {
                                    containsNaN = true;
                                    hasNaN = true;
                                }

                                // A null shifts array means no shift, as used by the
                                // VirtualFolderReader overload.
                                if (shifts != null)
                                    val += shifts[i];

                                data[i][chunkDatas] = val;

                                // A row is connected only if every column's slot says it connects
                                // with the previous one.
                                if (!slot.ConnectWithPrevious)
                                    connectValue = false;
                            }
                        }
                        // This is written even for a row about to be dropped. Since chunkDatas
                        // does not advance in that case, the next row overwrites it.
                        connecting[chunkDatas] = connectValue;
                        // A row is kept only when no column is NaN. Keeping it clears hasNaN, so
                        // the following row may connect again.
                        if (!containsNaN)
                        {
                            hasNaN = false;
                            chunkDatas++;
                        }

                        curr++;
                        if (progressListener != null)
                        {
                            chunkProgress += totalProgress;
                            progressListener.ReportProgress(chunkProgress);
                        }
                    }

                    int actuallyUsedPoints = chunkDatas;
                    Chunk chunk = new Chunk(timing, data, connecting);
                    // Only the rows kept in this block are written. A block of all-NaN rows writes
                    // nothing.
                    writer.WriteChunk(chunk, 0, actuallyUsedPoints);
                    remainingDatas -= stepping;
                }
            }
            finally
            {
                // Close must come first so the header gets the true row count before the stream
                // closes. The file itself stays on disk for the caller.
                writer.Close();
                ostream.Close();
            }
            return tmp;
        }

        /// <summary>
        /// Wraps each folder in a HugeHistoryReader and streams without shifts.
        /// </summary>
        public TemporaryFileName StreamHugeHistory(VirtualFolderReader[] folderReaders, HugeHistoryStepping[] steppings, double? timeExperimentStart, IProgressListener progressListener)
        {
            HugeHistoryReader[] historyReaders = new HugeHistoryReader[folderReaders.Length];
            for (int i = 0; i < historyReaders.Length; i++)
            {
                historyReaders[i] = new HugeHistoryReader(folderReaders[i]);
            }
            return StreamHugeHistory(historyReaders, null, steppings, timeExperimentStart, progressListener);
        }

        /// <summary>
        /// Uses no segments and a per-section target of 0, which the constructor turns into -1 so
        /// that no segment is ever halted.
        /// </summary>
        public static TableValue ReduceHugeHistory(HugeHistoryReader[] historyReaders, double[] shifts, HugeHistoryStepping[] steppings, int nWantedPoints, double? timeExperimentStart, bool[] preserveIntegrals, IAbortQuerier abortQuerier, IProgressListener progressListener)
        {
            return ReduceHugeHistory(historyReaders, shifts, steppings, new ReductionSegment[0], nWantedPoints, 0, timeExperimentStart, preserveIntegrals, abortQuerier, progressListener);
        }

        /// <summary>
        /// Uses zero shifts for every column.
        /// </summary>
        public static TableValue ReduceHugeHistory(VirtualFolderReader[] folderReaders, HugeHistoryStepping[] steppings, int nWantedPoints, double? timeExperimentStart, bool[] preserveIntegrals, IAbortQuerier abortQuerier, IProgressListener progressListener)
        {
            HugeHistoryReader[] historyReaders = new HugeHistoryReader[folderReaders.Length];
            for (int i = 0; i < historyReaders.Length; i++)
            {
                historyReaders[i] = new HugeHistoryReader(folderReaders[i]);
            }
            // A new double array is all zeros, so the values pass through unshifted.
            double[] shifts = new double[historyReaders.Length];
            return ReduceHugeHistory(historyReaders, shifts, steppings, nWantedPoints, timeExperimentStart, preserveIntegrals, abortQuerier, progressListener);
        }

        /// <summary>
        /// Reads each folder's stepping through HugeHistoryAppender before reducing.
        /// </summary>
        public static TableValue ReduceHugeHistory(VirtualFolderReader[] folderReaders, int nWantedPoints, double? timeExperimentStart, bool[] preserveIntegrals, IAbortQuerier abortQuerier, IProgressListener progressListener)
        {
            HugeHistoryStepping[] steppings = new HugeHistoryStepping[folderReaders.Length];
            for (int i = 0; i < folderReaders.Length; i++)
            {
                steppings[i] = HugeHistoryAppender.ReadStepping(folderReaders[i]);
            }

            return ReduceHugeHistory(folderReaders, steppings, nWantedPoints, timeExperimentStart, preserveIntegrals, abortQuerier, progressListener);
        }

        /// <summary>
        /// Opens each path with DiskFolderWriter in the reader role and reduces with no experiment
        /// start, no abort querier and no progress listener.
        /// </summary>
        public static TableValue ReduceHugeHistory(string[] paths, int numWantedPoints, bool[] preserveIntegrals)
        {
            VirtualFolderReader[] folderReaders = new VirtualFolderReader[paths.Length];
            for (int i = 0; i < folderReaders.Length; i++)
            {
                folderReaders[i] = new DiskFolderWriter(paths[i], false);
            }
            return ReduceHugeHistory(folderReaders, numWantedPoints, null, preserveIntegrals, null, null);
        }

        /// <summary>
        /// Loads a whole chunk file into a new table with a "time" column, one double column per
        /// data column named "yColumn0", "yColumn1" and so on, and the table's connection column.
        /// All of this happens under a non-recursive write lock on the table.
        /// </summary>
        private static TableValue ReadToTable(string fileName, IProgressListener progressListener)
        {
            using (FileStream stream = new FileStream(fileName, FileMode.Open, FileAccess.Read))
            {
                try
                {
                    ChunkReader chunkReader = new ChunkReader(stream);
                    int nDatas = chunkReader.NumData;
                    int nColumns = chunkReader.NumColumns;


                    TableValue table = new TableValue();
                    // The returned table is built entirely inside the lock and is returned while
                    // the lock's using block disposes.
                    using (AcquiredLock acq = table.lockNonRecursive(LockType.WRITE))
                    {
                        IDoubleVector timeVector = table.addTimeColumn("time", "Time");
                        IDoubleVector[] DoubleVectors = new IDoubleVector[nColumns];
                        for (int i = 0; i < nColumns; i++)
                        {
                            DoubleVectors[i] = table.addDoubleColumn("yColumn" + i, "YColumn" + i);
                        }
                        IBoolVector connectVector = table.getConnectionColumn();

                        Chunk chunk = chunkReader.ReadChunk(0, nDatas);
                        timeVector.Set(chunk.timeData, 0, nDatas);
                        for (int i = 0; i < nColumns; i++)
                        {
                            DoubleVectors[i].Set(chunk.yDatas[i], 0, nDatas);
                        }

                        // The file stores, for each row, whether it connects with the previous
                        // row. The copy below shifts the flags one row earlier, so row i receives
                        // the flag that row i+1 had, and the last row is set to true. Worked
                        // example: [a, T, F] becomes [T, F, T].
                        bool[] connectData = chunk.connectData;
                        if (nDatas > 0)
                        {
                            // Array.Copy handles an overlapping copy within one array correctly,
                            // so this in-place shift needs no temporary array.
                            Array.Copy(connectData, 1, connectData, 0, nDatas-1);
                            connectData[connectData.Length-1] = true;
                        }
                        connectVector.Set(connectData, 0, nDatas);

                        return table;
                    }
                }
                finally
                {
                    stream.Close();
                }
            }
        }

        #endregion

        #region Test stuff

        private void Test(double[] xArray, double[] yArray, bool[] connectArray)
        {
            Chunk chunk = new Chunk(xArray, new double[][] {yArray}, connectArray);
            ActualReducer reducer = new ActualReducer(this, chunk);
            int size = xArray.Length/2;
            reducer.Reduce(size, null);
        }

        /// <summary>
        /// Each call hands out a new array. The matching Return method below has an empty body, so
        /// nothing is pooled.
        /// </summary>
        private static RatedCollapse[] GetCollapseArray(int maxSize)
        {
            return new RatedCollapse[maxSize];
        }

        static void ReturnCollapseArray(RatedCollapse[] collapseArray)
        {
        }

        private static TreeNode[] GetTreeNodeArray(int maxSize)
        {
            return new TreeNode[maxSize];
        }

        static void ReturnTreeNodeArray(TreeNode[] treeNodeArray)
        {
        }
        #endregion

        /// <summary>
        /// Shrinks one chunk by repeatedly merging the two points of the cheapest "collapse" into
        /// one new point. A collapse is the link between two neighbouring points. Points and
        /// collapses form a doubly linked chain in time order. Collapses are also kept in a second
        /// doubly linked list sorted by penalty, closed by two plug entries with penalties of minus
        /// and plus infinity. A binary tree over that sorted list locates where a re-rated collapse
        /// goes. The instance is used for a single Reduce call.
        /// </summary>
        private class ActualReducer
		{
			internal ActualReducer(AdaptiveReducer owner, Chunk chunk)
			{
				this.owner = owner;
				this.srcChunk = chunk;
				this.timeColumn = chunk.timeData;
				this.yColumns = chunk.yDatas;
				this.connectColumn = chunk.connectData;
				this.nYColumns = yColumns.Length;
			}

            /// <summary>
            /// Sizes the per-run buffers for a chunk of currentSize points. There are at most
            /// currentSize-1 collapses plus the two plugs. There are the original points plus at
            /// most one new point per collapse, so point and record storage is twice the size.
            /// </summary>
            private void BeginReduce(int currentSize)
			{
				// Each collapse appends a new point and a new record without reusing old ones, so
				// up to 2n of each may be needed.
				int nBufferedChunks = currentSize*2;
				// Up to n-1 collapses plus the two plug entries fit in n+2 slots.
				activeCollapseSet = GetCollapseArray(currentSize+2);
				treeNodes = GetTreeNodeArray(currentSize+4);
				freeTreeNodeIndices = new int[treeNodes.Length];
				activePoints = new DataPoint[nBufferedChunks];
				chunkDoubleCount = nYColumns+1;
				chunkDoubleData = new double[nBufferedChunks*chunkDoubleCount];  // The x-value + nYColumns y-values
				chunkBoolData = new bool[nBufferedChunks];       // Tells if datablock is connected with the last
				nAllocatedChunks = 0;
				segmentStates = new SegmentState[owner.segments.Length];
				tmpMergeData = new DataPointData();
				tmpLeftData = new DataPointData();
				tmpRightData = new DataPointData();
			}

			/// <summary>
			/// Runs from Reduce's finally, so buffers are released on normal ends, on aborts and on
			/// exceptions alike.
			/// </summary>
			private void EndReduce()
			{
				ReturnCollapseArray(activeCollapseSet);
				ReturnTreeNodeArray(treeNodes);
				this.freeTreeNodeIndices = null;
				this.activePoints = null;
				this.activeCollapseSet = null;
				this.treeNodes = null;
				this.chunkDoubleData = null;
				this.chunkBoolData = null;
				this.segmentStates = null;
				this.tmpMergeData = null;
				this.tmpLeftData = null;
				this.tmpRightData = null;
			}

			/// <summary>
			/// Appends the values of source row index as the next record. Records are never freed
			/// or reused, so a collapsed point's old values stay where they are.
			/// </summary>
			private int AllocateChunk(double[] xColumn, double[][] yColumns, bool[] connectData, int index)
			{
				int indexChunk = nAllocatedChunks;
				int offset = indexChunk*chunkDoubleCount;
				chunkDoubleData[offset++] = xColumn[index];
				for (int i = 0; i < yColumns.Length; i++)
				{
					chunkDoubleData[offset++] = yColumns[i][index];
				}
				chunkBoolData[indexChunk] = connectData[index];
				nAllocatedChunks++;
				return indexChunk;
			}

			/// <summary>
			/// Appends a computed merged point as the next record in the same layout as source
			/// rows: time first, then one value per column.
			/// </summary>
			private int AllocateChunk(DataPointData data)
			{
				int indexChunk = nAllocatedChunks;
				int offset = indexChunk*chunkDoubleCount;
				chunkDoubleData[offset++] = data.time;
				for (int i = 0; i < nYColumns; i++)
				{
					chunkDoubleData[offset++] = data.yData[i];
				}
				chunkBoolData[indexChunk] = data.connect;
				nAllocatedChunks++;
				return indexChunk;
			}

			/// <summary>
			/// Reads the connect flag from the point's record. True means the point is joined by a
			/// line to the point before it.
			/// </summary>
			private bool IsPointConnectedWithLast(int indexPoint)
			{
				DataPoint point = activePoints[indexPoint];
				int indexChunk = point.indexDataChunk;
				bool connect = chunkBoolData[indexChunk];
				return connect;
			}

			private double GetTimeOfPoint(int indexPoint)
			{
				int indexChunk = activePoints[indexPoint].indexDataChunk;
				int offset = indexChunk*chunkDoubleCount;
				double result = chunkDoubleData[offset];
				return result;
			}

			/// <summary>
			/// Expects the segments sorted by end time. It returns the first segment whose end is
			/// not before the time, or -1 when the time falls before that segment's start or after
			/// all segments. Worked example: with segments [0,10] and [20,30], time 15 gives -1,
			/// time 25 gives 1 and time 35 gives -1.
			/// </summary>
			private int LookupSegment(double time)
			{
				ReductionSegment[] segments = owner.segments;
				for (int i = 0; i < segments.Length; i++)
				{
					ReductionSegment segment = segments[i];
					if (time <= segment.end)
					{
						if (time < segment.start)
							return -1;
						return i;
					}
				}
				return -1;
			}

			/// <summary>
			/// Copies a point's record into the caller's buffer. The callers pass the shared
			/// tmpLeftData, tmpRightData or tmpMergeData objects, so a result stays valid only
			/// until the next call that uses the same buffer.
			/// </summary>
			private DataPointData GetDataPoint(int indexPoint, DataPointData dataOut)
			{
				dataOut.EnsureSize(nYColumns);
				dataOut.dontReduceMe = false;

				DataPoint dp = activePoints[indexPoint];
				int indexChunk = dp.indexDataChunk;
				int offset = indexChunk*chunkDoubleCount;
				dataOut.time = chunkDoubleData[offset++];                // This is a x value
				for (int i = 0; i < nYColumns; i++)
				{
					dataOut.yData[i] = chunkDoubleData[offset++];                      // This is a yValue
				}
				dataOut.connect = chunkBoolData[indexChunk];
				dataOut.approxIndexSourceData = dp.approxIndexSourceData;
				dataOut.indexSegment = dp.indexSegment;
				return dataOut;
			}

			/// <summary>
			/// Handles a single-column merge when a segment boundary falls among the four points
			/// L2, L, R and R2 around the collapse. The boundary time becomes separationX. The
			/// polyline's area on each side of it is measured, and up to two candidate points are
			/// solved from those areas. Whatever is found, dontReduceMe is set, so CalculatePenalty
			/// rates such a merge as infinite and it is never chosen.
			/// </summary>
			private bool CalculateCrossSegmentCollapsedLine(int indexCollapse, DataPointData dataOut)
			{
				RatedCollapse centerCollapse = activeCollapseSet[indexCollapse];
				int indexPointLeft = centerCollapse.indexPointLeft;
				int indexPointRight = centerCollapse.indexPointRight;
				DataPoint pLeft = activePoints[indexPointLeft];
				DataPoint pRight = activePoints[indexPointRight];

				int indexPointLeftChunk = pLeft.indexDataChunk;
				int indexPointRightChunk = pRight.indexDataChunk;
				int indexPointLeftTimeOffset = indexPointLeftChunk*chunkDoubleCount;
				int indexPointRightTimeOffset = indexPointRightChunk*chunkDoubleCount;
				double xPointLeft = chunkDoubleData[indexPointLeftTimeOffset++];    // This is a x value
				double xPointRight = chunkDoubleData[indexPointRightTimeOffset++];    // This is a x value

				// L2 is the left point of L's left collapse, and R2 is the right point of R's
				// right collapse.
				int indexNextCollapseLeft = pLeft.indexCollapseLeft;
				int indexNextCollapseRight = pRight.indexCollapseRight;

				int indexLeftLeftPointInChunk = activeCollapseSet[indexNextCollapseLeft].indexPointLeft;
				int indexRightRightPointInChunk = activeCollapseSet[indexNextCollapseRight].indexPointRight;
				int indexLeftLeftPointChunk = activePoints[indexLeftLeftPointInChunk].indexDataChunk;
				int indexRightRightPointChunk = activePoints[indexRightRightPointInChunk].indexDataChunk;
				int indexLastTimeOffset = indexLeftLeftPointChunk*chunkDoubleCount;
				int indexNextTimeOffset = indexRightRightPointChunk*chunkDoubleCount;
				double xLastPoint = chunkDoubleData[indexLastTimeOffset++];    // This is a x value
				double xNextPoint = chunkDoubleData[indexNextTimeOffset++];    // This is a x value

				// The boundary is found in this order. If L and R lie in different segments, it is
				// between them. Otherwise, if L2 differs from L, it is between L2 and L. Otherwise
				// it is between R and R2. Each time the edge of whichever side is in a segment is
				// used.
				double separationX = double.NaN;
				if (pLeft.indexSegment != pRight.indexSegment)
				{
					// Middle collapse is across boundary.
					if (pLeft.indexSegment >= 0)
						separationX = owner.segments[pLeft.indexSegment].End;
					else
						separationX = owner.segments[pRight.indexSegment].Start;
				}
				else
				{
					int segLeft = activePoints[indexLeftLeftPointInChunk].indexSegment;
					if (segLeft != pLeft.indexSegment)
					{
						if (pLeft.indexSegment >= 0)
							separationX = owner.segments[pLeft.indexSegment].Start;
						else
							separationX = owner.segments[segLeft].End;
					}
					else
					{
						int segRight = activePoints[indexRightRightPointInChunk].indexSegment;
						if (pRight.indexSegment >= 0)
							separationX = owner.segments[pRight.indexSegment].End;
						else
							separationX = owner.segments[segRight].Start;
					}
				}

				// The offsets were each advanced past their time values above, so these reads
				// return each point's first y value.
				double yLastPoint = chunkDoubleData[indexLastTimeOffset++];    // This is a y value
				double yPointLeft = chunkDoubleData[indexPointLeftTimeOffset++];    // This is a y value
				double yPointRight = chunkDoubleData[indexPointRightTimeOffset++];    // This is a y value
				double yNextPoint = chunkDoubleData[indexNextTimeOffset++];    // This is a y value

				double areaLeft, areaRight, ySeparation;
				// Each area is a sum of width * (y1 + y2), which is twice the trapezoid area. The
				// three branches split the L2–L, L–R or R–R2 section at separationX, depending on
				// where the boundary lies.
				if (separationX < xPointLeft)
				{
					ySeparation = yLastPoint + (yPointLeft - yLastPoint) * (separationX - xLastPoint) / (xPointLeft - xLastPoint);
					areaLeft = (separationX - xLastPoint) * (yLastPoint + ySeparation);
					areaRight =
						(xPointLeft - separationX) * (ySeparation + yPointLeft) +
						(xPointRight - xPointLeft) * (yPointLeft + yPointRight) +
						(xNextPoint - xPointRight) * (yPointRight + yNextPoint);
				}
				else if (separationX > xPointRight)
				{
					ySeparation = yPointRight + (yNextPoint - yPointRight) * (separationX - xPointRight) / (xNextPoint - xPointRight);
					areaLeft =
						(xPointLeft - xLastPoint) * (yLastPoint + yPointLeft) +
						(xPointRight - xPointLeft) * (yPointLeft + yPointRight) +
						(separationX - xPointRight) * (yPointRight + ySeparation);
					areaRight = (xNextPoint - separationX) * (ySeparation + yNextPoint);
				}
				else
				{
					ySeparation = yPointLeft + (yPointRight - yPointLeft) * (separationX - xPointLeft) / (xPointRight - xPointLeft);
					areaLeft =
						(xPointLeft - xLastPoint) * (yLastPoint + yPointLeft) +
						(separationX - xPointLeft) * (yPointLeft + ySeparation);
					areaRight =
						(xPointRight - separationX) * (ySeparation + yPointRight) +
						(xNextPoint - xPointRight) * (yPointRight + yNextPoint);
				}

				// Two candidates are tried. One extends a line from L2 and must land between
				// separationX and R2. The other extends a line from R2 and must land between L2
				// and separationX.
				ArrayList points = new ArrayList();

				double f1c = areaLeft/(separationX - xLastPoint) - yLastPoint;
				double f1d = (f1c - yLastPoint)/(separationX - xLastPoint);
				double f1n = (xLastPoint - separationX) * (f1c + yLastPoint) + (xNextPoint - xLastPoint) * (yLastPoint + yNextPoint) - areaRight;
				double f1c2 = f1c + yLastPoint + (xLastPoint - separationX) * f1d - (yLastPoint + yNextPoint) + (xNextPoint - xLastPoint) * f1d;
				double f1deltax = -f1n / f1c2;
				double XMid = xLastPoint + f1deltax;
				if (XMid > separationX && XMid < xNextPoint)
				{
					double f1c1 = yLastPoint + f1d * (XMid - xLastPoint);
					points.Add(new GaltaVan.Util.Point2d(XMid, f1c1));
				}

				double f2c = areaRight/(xNextPoint - separationX) - yNextPoint;
				double f2d = (yNextPoint - f2c)/(xNextPoint - separationX);
				double f2n = (xNextPoint - xLastPoint) * (yLastPoint + yNextPoint) + (separationX - xNextPoint) * (f2c + yNextPoint) - areaLeft;
				double f2c2 = yLastPoint + yNextPoint + (xNextPoint - xLastPoint) * f2d - (f2c + yNextPoint) + (separationX - xNextPoint) * f2d;
				double f2deltax = -f2n / f2c2;
				double XMid2 = xNextPoint + f2deltax;
				if (XMid2 > xLastPoint && XMid2 < separationX)
				{
					double f2c1 = yNextPoint + f2d * (XMid2 - xNextPoint);
					points.Add(new GaltaVan.Util.Point2d(XMid2, f2c1));
				}

				// With two candidates, the one whose time is closer to the midpoint of L and R is
				// kept. Only the first column's value is written.
				if (points.Count > 0)
				{
					int bestIndex = -1;
					if (points.Count == 1)
						bestIndex = 0;
					else
					{
						double xmid = (xPointLeft + xPointRight) * 0.5;
						double smallestDelta = double.PositiveInfinity;
						for (int i = 0; i < points.Count; i++)
						{
							GaltaVan.Util.Point2d point = (GaltaVan.Util.Point2d) points[i];
							double delta = Math.Abs(point.x - xmid);
							if (delta < smallestDelta)
							{
								bestIndex = i;
								smallestDelta = delta;
							}
						}
					}

					GaltaVan.Util.Point2d p = (GaltaVan.Util.Point2d) points[bestIndex];
					dataOut.time = p.x;
					dataOut.yData[0] = p.y;
				}

				// The false return leaves CalculateCollapsedLine's normal per-column path running.
				// That path overwrites yData and may have to look up the segment again.
				dataOut.dontReduceMe = true;
				return false;
			}

            /// <summary>
            /// Builds the point that would replace L and R, placed at their time midpoint. Without
            /// integral preservation each value is the mean of L and R. With preservation for a
            /// column, the value is chosen so that the trapezoid area over L2..R2 is unchanged.
            /// Used both for rating (CalculatePenalty) and for the real merge (Collapse).
            /// </summary>
            private DataPointData CalculateCollapsedLine(int indexCollapse, DataPointData dataOut)
			{
				dataOut.EnsureSize(nYColumns);
				dataOut.dontReduceMe = false;

				RatedCollapse centerCollapse = activeCollapseSet[indexCollapse];
				int indexPointLeft = centerCollapse.indexPointLeft;
				int indexPointRight = centerCollapse.indexPointRight;
				DataPoint pLeft = activePoints[indexPointLeft];
				DataPoint pRight = activePoints[indexPointRight];
				int indexPointLeftChunk = pLeft.indexDataChunk;
				int indexPointRightChunk = pRight.indexDataChunk;
				int indexPointLeftOffset = indexPointLeftChunk*chunkDoubleCount;
				int indexPointRightOffset = indexPointRightChunk*chunkDoubleCount;
				double xPointLeft = chunkDoubleData[indexPointLeftOffset++];    // This is a x value
				double xPointRight = chunkDoubleData[indexPointRightOffset++];    // This is a x value
				// The new time is always the midpoint unless CalculateCrossSegmentCollapsedLine
				// has replaced it.
				double xMid = (xPointLeft+xPointRight)*0.5;
				dataOut.time = xMid;

				// The segment must be looked up again only when the merged point may have crossed
				// a boundary. Otherwise it inherits L's segment.
				bool calcPointSegment = false;
				if (owner.preserveAnyIntegral)
				{
					int indexNextCollapseLeft = pLeft.indexCollapseLeft;
					int indexNextCollapseRight = pRight.indexCollapseRight;
					int indexLeftLeftPointInChunk = activeCollapseSet[indexNextCollapseLeft].indexPointLeft;
					int indexRightRightPointInChunk = activeCollapseSet[indexNextCollapseRight].indexPointRight;
					int indexLeftLeftPointChunk = activePoints[indexLeftLeftPointInChunk].indexDataChunk;
					int indexRightRightPointChunk = activePoints[indexRightRightPointInChunk].indexDataChunk;
					int xLastIndex = indexLeftLeftPointChunk*chunkDoubleCount;
					int xNextIndex = indexRightRightPointChunk*chunkDoubleCount;
					double xLastPoint = chunkDoubleData[xLastIndex++];    // This is a x value
					double xNextPoint = chunkDoubleData[xNextIndex++];    // This is a x value

					bool isCrossSegment = false;
					// Only for a single column with preserved integral. Any segment change among
					// L2, L, R and R2 sends the merge to the cross-segment calculation.
					if (owner.containSectionIntegrals)
					{
						// Check if there is any boundary in this middle point
						if ((pLeft.indexSegment != pRight.indexSegment) || activePoints[indexLeftLeftPointInChunk].indexSegment != pLeft.indexSegment || (pRight.indexSegment != activePoints[indexRightRightPointInChunk].indexSegment))
						{
							// There is a boundary
							calcPointSegment = true;
							isCrossSegment = CalculateCrossSegmentCollapsedLine(indexCollapse, dataOut);
						}
					}

					if (!isCrossSegment)
					{
						// Reached on every path, because CalculateCrossSegmentCollapsedLine
						// returns false. Segment lookup is then needed only if L and R differ.
						calcPointSegment = pLeft.indexSegment != pRight.indexSegment;
						for (int i = 0; i < nYColumns; i++)
						{
							if (owner.preserveIntegrals[i])
							{
								double yColLastPoint = chunkDoubleData[xLastIndex + i];    // This is a y value
								double yColPointLeft = chunkDoubleData[indexPointLeftOffset + i];    // This is a y value
								double yColPointRight = chunkDoubleData[indexPointRightOffset + i];    // This is a y value
								double yColNextPoint = chunkDoubleData[xNextIndex + i];    // This is a y value
								// Twice the trapezoid area of L2–L–R–R2. The factor 2 also appears
								// on the new polyline's side below, so it cancels out.
								double area = (yColLastPoint + yColPointLeft)*(xPointLeft-xLastPoint) + (yColPointLeft+yColPointRight)*(xPointRight-xPointLeft) + (yColPointRight+yColNextPoint)*(xNextPoint-xPointRight);
								// Twice the area of L2–M–R2 is yL2*(xMid-xL2) + yR2*(xR2-xMid) +
								// y*(xR2-xL2), solved for y. Worked example: four points at x 0,
								// 1, 2, 3 with all y = 1 give area 6, xMid 1.5 and y = (6 - 1.5 -
								// 1.5)/3 = 1.
								double newYColPoint = (area - yColLastPoint*(xMid-xLastPoint) - yColNextPoint*(xNextPoint-xMid))/(xNextPoint-xLastPoint);
								dataOut.yData[i] = newYColPoint;
							}
							else
							{
								// Columns without integral preservation are averaged even when
								// others in the same merge preserve theirs.
								int lastOffset = indexPointLeftOffset+i;
								dataOut.yData[i] = (chunkDoubleData[lastOffset] + chunkDoubleData[indexPointRightOffset+i]) * 0.5;
							}
						}
					}
				}
				else
				{
					calcPointSegment = pLeft.indexSegment != pRight.indexSegment;
					for (int i = 0; i < nYColumns; i++)
					{
						int offset = indexPointLeftOffset + i;
						dataOut.yData[i] = (chunkDoubleData[offset] + chunkDoubleData[indexPointRightOffset+i])*0.5;
					}
				}

				// The merged point takes R's connect flag. CalculatePenalty only rates a merge
				// finitely when R, L and R2 are each connected to their predecessors.
				dataOut.connect = chunkBoolData[indexPointRightChunk];
				// The left point's source index stays a valid lower-bound hint for
				// CalculateAreaError's search.
				dataOut.approxIndexSourceData = pLeft.approxIndexSourceData;
				// Worked example: L in segment 0 and R outside any segment (-1) send the midpoint
				// time through LookupSegment, which may return 0 or -1.
				if (calcPointSegment)
				{
					dataOut.indexSegment = LookupSegment(dataOut.time);
				}
				else
				{
					dataOut.indexSegment = pLeft.indexSegment;
				}
				return dataOut;
			}

			/// <summary>
			/// Trapezoid area of width dt under a line from yLeft to yRight.
			/// </summary>
			private double IntegrateTrapez(double dt, double yLeft, double yRight)
			{
				double yMid = (yLeft+yRight)/2;
				double eh = yMid * dt;
				return eh;
			}

			/// <summary>
			/// Area between two lines over [tLeft, tRight], given both lines' values at each end.
			/// The ends' differences are dyLeft and dyRight. If they share a sign the area is one
			/// trapezoid. If not, the lines cross at tZeroCross = dt*dyLeft/(dyLeft-dyRight),
			/// measured from tLeft, and the two triangles are added. Worked example: dt 2, dyLeft
			/// 1, dyRight -1 give a crossing at 1 and an area of 0.5 + 0.5 = 1.
			/// </summary>
			private double CalculateAreaError(double tLeft, double yLeft1, double yLeft2, double tRight, double yRight1, double yRight2)
			{
				double dt = tRight-tLeft;
				double dyLeft = yLeft2-yLeft1;
				double dyRight = yRight2-yRight1;
				// Case when no zero-crossing occurs.
				if (dyLeft >= 0 && dyRight >= 0 || dyLeft <= 0 && dyRight <= 0)
					return Math.Abs(IntegrateTrapez(dt, dyLeft, dyRight));
				// Case with zero-crossing.
				double tZeroCross = - dt * dyLeft / (dyRight-dyLeft);
				double integral = Math.Abs(IntegrateTrapez(tZeroCross, dyLeft, 0)) + Math.Abs(IntegrateTrapez(dt-tZeroCross, 0, dyRight));
				return integral;
			}

			/// <summary>
			/// Linear interpolation on the line through (tLeft, yLeft) and (tRight, yRight). It
			/// also extrapolates when time lies outside that range.
			/// </summary>
			private double Intersect(double time, double tLeft, double yLeft, double tRight, double yRight)
			{
				return yLeft + (yRight-yLeft) * (time-tLeft) / (tRight-tLeft);
			}

			private double Intersect(double time, TimedYPoint left, TimedYPoint right)
			{
				return Intersect(time, left.time, left.y, right.time, right.y);
			}

			/// <summary>
			/// The callers pass the reduced endpoints as leftPoint1 and rightPoint1 and a source
			/// interval as leftPoint2 and rightPoint2. Both lines are evaluated at the clip bounds
			/// before the area between them is measured.
			/// </summary>
			private double ClipAndCalculateAreaError(double tLeft, double tRight, TimedYPoint leftPoint1, TimedYPoint leftPoint2, TimedYPoint rightPoint1, TimedYPoint rightPoint2)
			{
				double y1 = Intersect(tLeft, leftPoint1, rightPoint1);
				double y2 = Intersect(tRight, leftPoint1, rightPoint1);
				double y3 = Intersect(tLeft, leftPoint2, rightPoint2);
				double y4 = Intersect(tRight, leftPoint2, rightPoint2);
				return CalculateAreaError(tLeft, y1, y3, tRight, y2, y4);
			}

			private TimedYPoint GetSrcXY(int indexYColumn, int indexSrcPoint)
			{
				double[] columnData = yColumns[indexYColumn];
				return new TimedYPoint(timeColumn[indexSrcPoint], columnData[indexSrcPoint]);
			}

			/// <summary>
			/// Integrates the absolute gap between the reduced segment left–right and the source
			/// polyline of one column over [left.time, right.time]. It walks source intervals from
			/// the hint and clips the first and last partial intervals. The hint is first moved
			/// back until its time is not after left.time, then forward to the last sample not
			/// after it.
			/// </summary>
			private double CalculateAreaError(int indexYColumn, TimedYPoint left, TimedYPoint right, int indexSrcHint)
			{
				double[] columnData = yColumns[indexYColumn];

				int indexSrc = indexSrcHint;
				double tLeft = left.time;
				double tRight = right.time;

				// Stepping back from the hint relies on a source sample existing at or before
				// left.time.
				while (timeColumn[indexSrc] > tLeft)
				{
					--indexSrc;
				}
				int srcLength = timeColumn.Length;
				// After both loops, timeColumn[indexSrc] <= tLeft < timeColumn[indexSrc+1], unless
				// indexSrc is the last sample.
				while (indexSrc+1 < srcLength && timeColumn[indexSrc+1] <= tLeft)
				{
					++indexSrc;
				}

				// Now it has come to a point so that tLeft >= T(iSrc) && tLeft < T(iSrc+1)
				double area = 0;
				// A partial first interval from tLeft to the next sample. When tLeft falls exactly
				// on a sample, this step is skipped.
				if (timeColumn[indexSrc] < tLeft)
				{
					TimedYPoint point1 = GetSrcXY(indexYColumn, indexSrc);
					TimedYPoint point2 = GetSrcXY(indexYColumn, indexSrc+1);
					area += ClipAndCalculateAreaError(tLeft, timeColumn[indexSrc+1], left, point1, right, point2);
					indexSrc++;
				}
				// Full source intervals that lie completely within the reduced segment.
				while (indexSrc+1 < srcLength && timeColumn[indexSrc+1] <= tRight)
				{
					TimedYPoint point1 = GetSrcXY(indexYColumn, indexSrc);
					TimedYPoint point2 = GetSrcXY(indexYColumn, indexSrc+1);
					area += ClipAndCalculateAreaError(point1.time, point2.time, left, point1, right, point2);
					indexSrc++;
				}

				// A partial last interval from the last covered sample to tRight.
				if (timeColumn[indexSrc] < tRight)
				{
					TimedYPoint point1 = GetSrcXY(indexYColumn, indexSrc);
					TimedYPoint point2 = GetSrcXY(indexYColumn, indexSrc+1);
					area += ClipAndCalculateAreaError(point1.time, tRight, left, point1, right, point2);
				}
				return area;
			}

			/// <summary>
			/// The weighted sum of the per-column area errors. A zero weight skips the column's
			/// area walk entirely.
			/// </summary>
			private double CalculateAreaError(DataPointData leftPoint, DataPointData rightPoint)
			{
				double areaSum = 0;
				for (int i = 0; i < owner.m_columnWeights.Length; i++)
				{
					double weight = owner.m_columnWeights[i];
					if (weight == 0)
						continue;
					TimedYPoint left = leftPoint.GetTimedYPoint(i);
					TimedYPoint right = rightPoint.GetTimedYPoint(i);
					double area = CalculateAreaError(i, left, right, leftPoint.approxIndexSourceData);
					if (area != 0)
						areaSum += weight * area;
				}
				return areaSum;
			}

            /// <summary>
            /// Error of the current straight line between two active points against the source
            /// data.
            /// </summary>
            private double CalculateAreaError(int indexLeftPoint, int indexRightPoint)
			{
				DataPointData leftData = GetDataPoint(indexLeftPoint, tmpLeftData);
				DataPointData rightData = GetDataPoint(indexRightPoint, tmpRightData);
				return CalculateAreaError(leftData, rightData);
			}

            /// <summary>
            /// Rates merging collapse c's points L and R. The cost is the source error of the new
            /// lines L2–M and M–R2 minus the stored errors of the three current lines L2–L, L–R and
            /// R–R2. A negative cost means the merge fits the source better. Infinity blocks the
            /// merge: a broken line, a halted segment, a collapse at either border, or a
            /// cross-segment merge.
            /// </summary>
            private double CalculatePenalty(int indexCollapse)
			{
				RatedCollapse centerCollapse = activeCollapseSet[indexCollapse];
				int indexPointLeft = centerCollapse.indexPointLeft;
				int indexPointRight = centerCollapse.indexPointRight;
				DataPoint pLeft = activePoints[indexPointLeft];
				DataPoint pRight = activePoints[indexPointRight];
				// R must be joined to L for the two to be replaced by one point.
				if (!IsPointConnectedWithLast(indexPointRight))
				{
					// The area cannot be approximated if the line is broken.
					return double.PositiveInfinity;
				}
				// A halted segment already has no more points than wanted, so no merge may touch
				// it.
				if (pLeft.indexSegment >= 0 && segmentStates[pLeft.indexSegment].reductionHalted)
				{
					return double.PositiveInfinity;
				}
				if (pRight.indexSegment >= 0 && segmentStates[pRight.indexSegment].reductionHalted)
				{
					return double.PositiveInfinity;
				}
				// The first and last active points have no outer neighbour and are never merged,
				// which keeps the chunk's time range fixed.
				int indexNextCollapseLeft = pLeft.indexCollapseLeft;
				int indexNextCollapseRight = pRight.indexCollapseRight;
				if (indexNextCollapseLeft < 0 || indexNextCollapseRight < 0)
				{
					// No collapse is allowed if we are to the border
					return double.PositiveInfinity;
				}
				// L2 and R2 are the neighbours whose lines to M would replace the current three
				// lines.
				int indexLeftLeftPointInChunk = activeCollapseSet[indexNextCollapseLeft].indexPointLeft;
				int indexRightRightPointInChunk = activeCollapseSet[indexNextCollapseRight].indexPointRight;
				if (!IsPointConnectedWithLast(indexPointLeft) || !IsPointConnectedWithLast(indexRightRightPointInChunk))
				{
					// The area cannot be approximated if the line is broken.
					return double.PositiveInfinity;
				}

				// tmpMergeData stays valid through the two error calls below, because GetDataPoint
				// fills the other two buffers.
				DataPointData collapsedPoint = CalculateCollapsedLine(indexCollapse, tmpMergeData);

				// midLineCurrErr is 0 for lines between original source points. It becomes the
				// stored error of the new lines after each merge, so this sums the current error
				// of the three lines being replaced.
				double middleError = activeCollapseSet[indexNextCollapseLeft].midLineCurrErr+
					activeCollapseSet[indexCollapse].midLineCurrErr+
					activeCollapseSet[indexNextCollapseRight].midLineCurrErr;
				double leftError = CalculateAreaError(GetDataPoint(indexLeftLeftPointInChunk, tmpLeftData), collapsedPoint);
				double rightError = CalculateAreaError(collapsedPoint, GetDataPoint(indexRightRightPointInChunk, tmpRightData));
				// Both new-line errors are stored so that Collapse can hand them to the
				// neighbouring collapses as their new midLineCurrErr without measuring again.
				activeCollapseSet[indexCollapse].leftCollapsedErr = leftError;
				activeCollapseSet[indexCollapse].rightCollapsedErr = rightError;
				// Checked after the errors are stored, so a cross-segment merge still records its
				// errors but is never chosen.
				if (collapsedPoint.dontReduceMe)
					return double.PositiveInfinity;

				double leafError = leftError + rightError;
				// Worked example: new lines with errors 0.3 and 0.4 replacing lines with errors
				// 0.1, 0, 0.2 give a cost of 0.7 - 0.3 = 0.4.
				double costOfCollapse = leafError-middleError;
				if (pLeft.indexSegment == pRight.indexSegment && pLeft.indexSegment >= 0 && owner.segments[pLeft.indexSegment].ignore)
				{
					// Collapses within the segment gets an invisibly small penalty
					return costOfCollapse * 0.000001;
				}
				return costOfCollapse;
			}

            /// <summary>
            /// Only stores the penalty. The sorted list and the tree are updated by the caller, as
            /// in CalculatePenaltyAndReSort.
            /// </summary>
            private void CalculateAndSetPenalty(int indexCollapse)
            {
                double penalty = CalculatePenalty(indexCollapse);

                activeCollapseSet[indexCollapse].penalty = penalty;
            }

            private void Verify(int indexCollapse)
			{
				if (indexCollapse == indexLowPlug || indexCollapse == indexHighPlug)
				{
					return;
				}
				int indexLower = activeCollapseSet[indexCollapse].indexLowerPenalty;
				int indexHigher = activeCollapseSet[indexCollapse].indexHigherPenalty;
				int pl = activeCollapseSet[indexCollapse].indexPointLeft;
				int pr = activeCollapseSet[indexCollapse].indexPointRight;
				double timeLeft = GetTimeOfPoint(pl);
				double timeRight = GetTimeOfPoint(pr);
			}

            private void SwapCollapseOrder(int indexCollapse1, int indexCollapse2)
			{
				int toLower = activeCollapseSet[indexCollapse1].indexLowerPenalty;
				int toHigher = activeCollapseSet[indexCollapse2].indexHigherPenalty;
				activeCollapseSet[indexCollapse1].indexLowerPenalty = indexCollapse2;
				activeCollapseSet[indexCollapse2].indexHigherPenalty = indexCollapse1;
				activeCollapseSet[indexCollapse2].indexLowerPenalty = toLower;
				activeCollapseSet[indexCollapse1].indexHigherPenalty = toHigher;
				activeCollapseSet[toLower].indexHigherPenalty = indexCollapse2;
				activeCollapseSet[toHigher].indexLowerPenalty = indexCollapse1;
			}

			/// <summary>
			/// Frees a tree node and all internal nodes below it. A child index of 0 or more is a
			/// collapse leaf, whose parent link is cleared to -1. A negative child is the negated
			/// index of another tree node.
			/// </summary>
			private void RemoveBranch(int indexNode)
			{
				freeTreeNodeIndices[nFreeTreeNodeIndices++] = indexNode;
				int indexLower = treeNodes[indexNode].indexLower;
				if (indexLower >= 0)
				{
					activeCollapseSet[indexLower].indexParentTreeNode = -1;
				}
				else
				{
					RemoveBranch(-indexLower);
				}
				int indexHigher = treeNodes[indexNode].indexHigher;
				if (indexHigher >= 0)
				{
					activeCollapseSet[indexHigher].indexParentTreeNode = -1;
				}
				else
				{
					RemoveBranch(-indexHigher);
				}
			}

			private void VerifyCollapseCount(int indexLowCollapse, int indexHighCollapse, int numCollapses)
			{
				int numFound = 1;
				int indexIterCollapse = indexLowCollapse;
				double val1 = activeCollapseSet[indexIterCollapse].penalty;
				for (int i = 1; i < numCollapses; i++)
				{
					if (indexIterCollapse == indexHighCollapse)
						break;
					numFound++;
					int indexHigher = activeCollapseSet[indexIterCollapse].indexHigherPenalty;
					double val2 = activeCollapseSet[indexHigher].penalty;
					indexIterCollapse = indexHigher;
				}
				indexIterCollapse = 44;
			}

			/// <summary>
			/// Follows lower children down to the leftmost leaf under the node, which holds that
			/// subtree's smallest penalty in sorted order.
			/// </summary>
			private int GetLowmostLeaf(int indexNode)
			{
				int indexLower = treeNodes[indexNode].indexLower;
				while (indexLower < 0)
				{
					indexLower = treeNodes[-indexLower].indexLower;
				}
				return indexLower;
			}

			private int GetHighmostLeaf(int indexNode)
			{
				int indexHigher = treeNodes[indexNode].indexHigher;
				while (indexHigher < 0)
				{
					indexHigher = treeNodes[-indexHigher].indexHigher;
				}
				return indexHigher;
			}


			private void VerifyCollapseCount(int indexNode, int numCollapses)
			{
				int indexLow = GetLowmostLeaf(indexNode);
				int indexHigh = GetHighmostLeaf(indexNode);
				VerifyCollapseCount(indexLow, indexHigh, numCollapses);
			}

			private void VerifyNode(int indexNode)
			{
				int count = CountLeaves(indexNode);
				VerifyCollapseCount(indexNode, count);
			}

			/// <summary>
			/// Counts collapse leaves under a node, using the same sign encoding of children as
			/// RemoveBranch.
			/// </summary>
			private int CountLeaves(int indexNode)
			{
				int nLeaves;
				int indexLower = treeNodes[indexNode].indexLower;
				if (indexLower >= 0)
				{
					nLeaves = 1;
				}
				else
				{
					nLeaves = CountLeaves(-indexLower);
				}
				int indexHigher = treeNodes[indexNode].indexHigher;
				if (indexHigher >= 0)
				{
					nLeaves++;
				}
				else
				{
					nLeaves += CountLeaves(-indexHigher);
				}
				return nLeaves;
			}


			/// <summary>
			/// Called when an insertion reached depth maxTreeDepth. It climbs from the new leaf,
			/// counting leaves, until the node's depth plus the depth a balanced rebuild of its
			/// leaves would need is below rebalanceTreeDepth. It climbs further while the sibling
			/// is a single leaf. That branch is then freed and rebuilt balanced from its leftmost
			/// to its rightmost leaf, which are consecutive in the sorted list.
			/// </summary>
			private void ReBalanceBranch(int indexCollapse, int depth)
			{
				int indexParentNode = activeCollapseSet[indexCollapse].indexParentTreeNode;
				int fillSteps = 0;
				int totalNumLeaves = 1;
				int treeDepth = depth;

				int totalLeaves = 1;
				int indexCollapseIter = indexCollapse;
				while (true)
				{
					// indexOther is the sibling of the branch reached so far. Its leaves are added
					// to the running count.
					int indexLower = treeNodes[indexParentNode].indexLower;
					int indexOther = indexLower == indexCollapseIter ? treeNodes[indexParentNode].indexHigher : indexLower;

					if (indexOther >= 0)
					{
						totalLeaves++;
					}
					else
					{
						totalLeaves += CountLeaves(-indexOther);
					}

					// fillSteps is the depth a balanced tree over totalLeaves leaves needs,
					// rounded up. Worked example: 5 leaves give 8 slots and 3 steps.
					while (totalLeaves > totalNumLeaves)
					{
						fillSteps++;
						totalNumLeaves*=2;
					}
					// Worked example: a node at depth 15 whose subtree needs 3 levels stops the
					// climb, because 15 + 3 < 20.
					if (treeDepth+fillSteps < rebalanceTreeDepth)
						break;
					indexCollapseIter = -indexParentNode;
					indexParentNode = treeNodes[indexParentNode].indexParentNode;
					treeDepth--;
				}

				// While the parent's other child is a single leaf, that leaf joins the branch so
				// it is not left hanging as an odd child.
				while (true)
				{
					int indexParentParent = treeNodes[indexParentNode].indexParentNode;
					int indexLower = treeNodes[indexParentParent].indexLower;
					int indexOther = indexLower == -indexParentNode ? treeNodes[indexParentParent].indexHigher : indexLower;

					if (indexOther < 0)
					{
						break;
					}
					totalLeaves++;
					indexParentNode = indexParentParent;
					treeDepth--;
				}

				// The rebuild uses only the branch's lowest and highest leaves, plus the count,
				// because BuildInsertTreeNode walks the sorted list between them.
				int indexTmpLow = treeNodes[indexParentNode].indexLower;
				while (indexTmpLow < 0)
				{
					indexTmpLow = treeNodes[-indexTmpLow].indexLower;
				}
				int indexTmpHigh = treeNodes[indexParentNode].indexHigher;
				while (indexTmpHigh < 0)
				{
					indexTmpHigh = treeNodes[-indexTmpHigh].indexHigher;
				}

				int indexPar = treeNodes[indexParentNode].indexParentNode;
				VerifyNode(indexPar);
				// Frees the old branch's nodes so that BuildInsertTreeNode can reuse them through
				// the free list.
				RemoveBranch(indexParentNode);
				// The rebuilt subtree is hung in the parent's child slot that the old branch
				// occupied.
				int indexOfUpper = BuildInsertTreeNode(indexTmpLow, indexTmpHigh, totalLeaves);
				treeNodes[-indexOfUpper].indexParentNode = indexPar;
				if (treeNodes[indexPar].indexLower == -indexParentNode)
				{
					treeNodes[indexPar].indexLower = indexOfUpper;
				}
				else
				{
					treeNodes[indexPar].indexHigher = indexOfUpper;
				}
				VerifyNode(indexPar);
			}

			/// <summary>
			/// Takes a collapse out of the sorted list and the tree. In the tree its parent node is
			/// replaced by the sibling, which moves up one level, and the parent node is freed.
			/// This works because every internal node has exactly two children.
			/// </summary>
			private void RemoveCollapseFromTree(int indexCollapse)
			{
				// The plugs guarantee that the lower and higher neighbours both exist, so no end
				// checks are needed.
				int indexLower = activeCollapseSet[indexCollapse].indexLowerPenalty;
				int indexHigher = activeCollapseSet[indexCollapse].indexHigherPenalty;
				activeCollapseSet[indexLower].indexHigherPenalty = indexHigher;
				activeCollapseSet[indexHigher].indexLowerPenalty = indexLower;

				// This is the node where the collapse was inserted.
				int indexParentNode = activeCollapseSet[indexCollapse].indexParentTreeNode;
				// The sibling may be a collapse leaf or a negated node index. It keeps the same
				// encoding when moved up.
				int indexParentLower = treeNodes[indexParentNode].indexLower;
				int indexParentHigher;
				if (indexCollapse == indexParentLower)
				{
					indexParentHigher = treeNodes[indexParentNode].indexHigher;
				}
				else
				{
					indexParentHigher = indexParentLower;
				}
				// The grandparent's child slot that pointed at the removed node is found by
				// comparing with its negated index.
				int indexParentParent = treeNodes[indexParentNode].indexParentNode;
				if (treeNodes[indexParentParent].indexHigher == -indexParentNode)
				{
					treeNodes[indexParentParent].indexHigher = indexParentHigher;
				}
				else
				{
					treeNodes[indexParentParent].indexLower = indexParentHigher;
				}
				// The moved sibling's parent link must point to the grandparent, whether it is a
				// leaf or a node.
				if (indexParentHigher >= 0)
				{
					activeCollapseSet[indexParentHigher].indexParentTreeNode = indexParentParent;
				}
				else
				{
					treeNodes[-indexParentHigher].indexParentNode = indexParentParent;
				}

				// The freed node index is reused by the next insertion or rebuild before a new
				// index is taken.
				freeTreeNodeIndices[nFreeTreeNodeIndices++] = indexParentNode;
			}

		/// <summary>
		/// Descends from the top node to the leaf where the new penalty belongs, going lower when
		/// the penalty is below a node's value. That leaf is replaced with a new node whose two
		/// children are the new and old collapses in penalty order, and the new collapse is spliced
		/// into the sorted list next to the old one. The leaves of the tree, read left to right,
		/// therefore always match the sorted list.
		/// </summary>
		private void InsertCollapseIntoTree (int insertCollapse)
		{
			double penalty = activeCollapseSet[insertCollapse].penalty;
			// Node 0 is a sentinel whose indexHigher holds the negated index of the real top node.
			int indexParentNode = -treeNodes[0].indexHigher;
			int indexChild = 0;
			int depth = 0;
			while (true)
			{
				// Values equal to a node's value go to the higher side, matching the "lowest >=
				// highest" tie rule below.
				int nextChildForPath = penalty < treeNodes[indexParentNode].val ? treeNodes[indexParentNode].indexLower : treeNodes[indexParentNode].indexHigher;
				if (nextChildForPath >= 0)
				{
					indexChild = nextChildForPath;
					break;
				}
				indexParentNode = -nextChildForPath;
				depth++;
			}

			int indexChildNode;
			// Freed node indices are reused first. New indices are taken only when the free list
			// is empty.
			if (nFreeTreeNodeIndices > 0)
			{
				indexChildNode = freeTreeNodeIndices[--nFreeTreeNodeIndices];
			}
			else
			{
				indexChildNode = nTreeNodes++;
			}

			// Worked example: inserting penalty 2 next to a leaf with penalty 4 gives isHigh false
			// and node value 3. The new collapse becomes the lower child and is linked just before
			// the old one in the list.
			double otherValue = activeCollapseSet[indexChild].penalty;
			double lowest = penalty;
			double highest = otherValue;
			bool isHigh = lowest >= highest;
			if (!isHigh)
			{
				// Swap
				double tmp = lowest;
				lowest = highest;
				highest = tmp;
			}
			// The node's value lies midway between its two leaves, so later descents separate them
			// at 3 in the example.
			double middleVal = (lowest+highest)*0.5;
			treeNodes[indexChildNode].val = middleVal;
			if (isHigh)
			{
				treeNodes[indexChildNode].indexHigher = insertCollapse;
				treeNodes[indexChildNode].indexLower = indexChild;
			}
			else
			{
				treeNodes[indexChildNode].indexLower = insertCollapse;
				treeNodes[indexChildNode].indexHigher = indexChild;
			}
			activeCollapseSet[insertCollapse].indexParentTreeNode = indexChildNode;
			activeCollapseSet[indexChild].indexParentTreeNode = indexChildNode;
			// The new node takes the old leaf's place in the parent's child slot.
			if (treeNodes[indexParentNode].indexLower == indexChild)
			{
				treeNodes[indexParentNode].indexLower = -indexChildNode;
			}
			else
			{
				treeNodes[indexParentNode].indexHigher = -indexChildNode;
			}
			treeNodes[indexChildNode].indexParentNode = indexParentNode;

			// The list splice mirrors the tree position: after the old leaf for a higher penalty,
			// before it otherwise.
			if (isHigh)
			{
				int otherHigher = activeCollapseSet[indexChild].indexHigherPenalty;
				activeCollapseSet[insertCollapse].indexLowerPenalty = indexChild;
				activeCollapseSet[insertCollapse].indexHigherPenalty = otherHigher;
				activeCollapseSet[indexChild].indexHigherPenalty = insertCollapse;
				activeCollapseSet[otherHigher].indexLowerPenalty = insertCollapse;
			}
			else
			{
				int otherLower = activeCollapseSet[indexChild].indexLowerPenalty;
				activeCollapseSet[insertCollapse].indexLowerPenalty = otherLower;
				activeCollapseSet[insertCollapse].indexHigherPenalty = indexChild;
				activeCollapseSet[otherLower].indexHigherPenalty = insertCollapse;
				activeCollapseSet[indexChild].indexLowerPenalty = insertCollapse;
			}

			// Depth counts internal nodes passed on the way down. Reaching maxTreeDepth triggers a
			// local rebuild of the branch around the new leaf.
			if (depth >= maxTreeDepth)
			{
				ReBalanceBranch(insertCollapse, depth);
			}
		}

            private void ReSortCollapse(int indexCollapse)
			{
				double penalty = activeCollapseSet[indexCollapse].penalty;
				int prevIndex = activeCollapseSet[indexCollapse].indexLowerPenalty;
				int nextIndex = activeCollapseSet[indexCollapse].indexHigherPenalty;
				activeCollapseSet[prevIndex].indexHigherPenalty = nextIndex;
				activeCollapseSet[nextIndex].indexLowerPenalty = prevIndex;
				int indexParent;
				int indexChild;
				if (penalty > activeCollapseSet[nextIndex].penalty)
				{
					indexParent = nextIndex;
					indexChild = activeCollapseSet[indexParent].indexHigherPenalty;
					while (penalty > activeCollapseSet[indexChild].penalty)
					{
						indexParent = indexChild;
						indexChild = activeCollapseSet[indexParent].indexHigherPenalty;
					}
				}
				else
				{
					indexChild = nextIndex;
					indexParent = prevIndex;
					while (penalty < activeCollapseSet[indexParent].penalty)
					{
						indexChild = indexParent;
						indexParent = activeCollapseSet[indexChild].indexLowerPenalty;
					}
				}

				activeCollapseSet[indexCollapse].indexLowerPenalty = indexParent;
				activeCollapseSet[indexCollapse].indexHigherPenalty = indexChild;
				activeCollapseSet[indexParent].indexHigherPenalty = indexCollapse;
				activeCollapseSet[indexChild].indexLowerPenalty = indexCollapse;
			}

            /// <summary>
            /// An unchanged penalty keeps its place. Otherwise the collapse is removed and inserted
            /// again, so the list and the tree stay consistent.
            /// </summary>
            private void CalculatePenaltyAndReSort(int indexCollapse)
            {
                double oldPenalty = activeCollapseSet[indexCollapse].penalty;
                CalculateAndSetPenalty(indexCollapse);
                // Exact comparison is used, so any change at all leads to a reinsertion.
                if (oldPenalty != activeCollapseSet[indexCollapse].penalty)
                {
					RemoveCollapseFromTree(indexCollapse);
					InsertCollapseIntoTree(indexCollapse);
                }
            }

            /// <summary>
            /// Marks a segment as full and re-rates every collapse with at least one point in it.
            /// CalculatePenalty then returns infinity for them, which moves them to the high end of
            /// the order. It walks all nActivePoints-1 collapses from the first point along the
            /// chain.
            /// </summary>
            private void HaltSegmentReduction(int indexSegment)
            {
                segmentStates[indexSegment].reductionHalted = true;
                int nPoints = nActivePoints - 1;
                int indexPoint = indexFirstPoint;
                int indexCollapse = activePoints[indexPoint].indexCollapseRight;
                bool prevInSegment = activePoints[indexPoint].indexSegment == indexSegment;
                // Each step moves to the collapse right of the current right point. prevInSegment
                // carries the left point's membership over from the step before.
                for (int i = 0; i < nPoints; i++)
                {
                    int indexRightPoint = activeCollapseSet[indexCollapse].indexPointRight;
                    bool inSegment = activePoints[indexRightPoint].indexSegment == indexSegment;
                    if (prevInSegment || inSegment)
                    {
                        CalculatePenaltyAndReSort(indexCollapse);
                    }
                    indexCollapse = activePoints[indexRightPoint].indexCollapseRight;
                    prevInSegment = inSegment;
                }
            }

            /// <summary>
            /// Performs the merge of collapse c's points L and R. It appends the merged point,
            /// links L2's collapse to it on the left and R2's collapse on the right, and drops c.
            /// The four collapses whose rating depends on L or R are then re-rated. Finally, any
            /// segment that has dropped to its wanted count is halted. L and R stay in the arrays
            /// but are no longer reachable through the chain.
            /// </summary>
            private void Collapse(int indexCollapse)
			{
				DataPointData newData = CalculateCollapsedLine(indexCollapse, tmpMergeData);

				// The merged values are computed again rather than reused from rating.
				// tmpMergeData has since been refilled by other penalty calculations.
				int indexNewChunk = AllocateChunk(newData);

				int indexLeft = activeCollapseSet[indexCollapse].indexPointLeft;
				int indexRight = activeCollapseSet[indexCollapse].indexPointRight;
				int segmentLeft = activePoints[indexLeft].indexSegment;
				int segmentRight = activePoints[indexRight].indexSegment;
				// Each of L and R leaves its segment. The merged point is added back below, so two
				// points in one segment go from, say, 10 to 9.
				if (segmentLeft >= 0)
				{
					segmentStates[segmentLeft].numPointsInSegment--;
				}
				if (segmentRight >= 0)
				{
					segmentStates[segmentRight].numPointsInSegment--;
				}

				int indexLeftLeftCollapse = activePoints[indexLeft].indexCollapseLeft;
				int indexRightRightCollapse = activePoints[indexRight].indexCollapseRight;
				int prevLeftPoint = activeCollapseSet[indexLeftLeftCollapse].indexPointLeft;
				int nextRightPoint = activeCollapseSet[indexRightRightCollapse].indexPointRight;

				// New points are appended after the originals, within the 2n slots made by
				// BeginReduce.
				int indexNewDataPoint = nAllocatedPoints++;

				activePoints[indexNewDataPoint].indexDataChunk = indexNewChunk;
				activePoints[indexNewDataPoint].indexCollapseLeft = indexLeftLeftCollapse;
				activePoints[indexNewDataPoint].indexCollapseRight = indexRightRightCollapse;
				activePoints[indexNewDataPoint].approxIndexSourceData = newData.approxIndexSourceData;
				activePoints[indexNewDataPoint].indexSegment = newData.indexSegment;
				// The merged point counts toward the segment its time falls in. That may differ
				// from L's or R's segment.
				if (newData.indexSegment >= 0)
					segmentStates[newData.indexSegment].numPointsInSegment++;
				nActivePoints--;

				// Reduce never picks an infinite penalty, and border collapses are always
				// infinite, so both neighbour collapses exist whenever this runs.
				if (indexLeftLeftCollapse >= 0)
				{
					activeCollapseSet[indexLeftLeftCollapse].indexPointRight = indexNewDataPoint;
				}
				if (indexRightRightCollapse >= 0)
				{
					activeCollapseSet[indexRightRightCollapse].indexPointLeft = indexNewDataPoint;
				}

				// The errors measured for L2–M and M–R2 while rating c become the current errors
				// of those two lines.
				activeCollapseSet[indexLeftLeftCollapse].midLineCurrErr = activeCollapseSet[indexCollapse].leftCollapsedErr;
				activeCollapseSet[indexRightRightCollapse].midLineCurrErr = activeCollapseSet[indexCollapse].rightCollapsedErr;

				// Removed before re-rating the neighbours, so the neighbours' reinsertions do not
				// land next to a stale leaf.
				RemoveCollapseFromTree(indexCollapse);

				// The two collapses touching M changed their own points, so they are re-rated
				// first.
				CalculatePenaltyAndReSort(indexLeftLeftCollapse);
				CalculatePenaltyAndReSort(indexRightRightCollapse);
				// The collapses one step further out use M as their outer neighbour, L2 or R2, so
				// their ratings change as well.
				int indexPrevLeftCollapse = activePoints[prevLeftPoint].indexCollapseLeft;
				if (indexPrevLeftCollapse >= 0)
				{
					CalculatePenaltyAndReSort(indexPrevLeftCollapse);
				}
				int indexNextRightCollapse = activePoints[nextRightPoint].indexCollapseRight;
				if (indexNextRightCollapse >= 0)
				{
					CalculatePenaltyAndReSort(indexNextRightCollapse);
				}
				// Halting happens once per segment. Later merges skip it, because reductionHalted
				// is already set.
				if (segmentLeft >= 0 && segmentStates[segmentLeft].numPointsInSegment <= owner.nWantedDataPerSegment && !segmentStates[segmentLeft].reductionHalted)
				{
					HaltSegmentReduction(segmentLeft);
				}
				if (segmentRight >= 0 && segmentStates[segmentRight].numPointsInSegment <= owner.nWantedDataPerSegment && !segmentStates[segmentRight].reductionHalted)
				{
					HaltSegmentReduction(segmentRight);
				}
			}

            /// <summary>
            /// The low plug sits before every real collapse in the sorted list, so its higher
            /// neighbour is the cheapest merge.
            /// </summary>
            private int IndexLowestPenalty
            {
                get
                {
                    return activeCollapseSet[indexLowPlug].indexHigherPenalty;
                }
            }

            /// <summary>
            /// The high plug sits after every real collapse, so its lower neighbour has the highest
            /// penalty.
            /// </summary>
            private int IndexHighestPenalty
            {
                get
                {
                    return activeCollapseSet[indexHighPlug].indexLowerPenalty;
                }
            }

            private void VerifySortOrder()
            {
                int indexCurr = IndexLowestPenalty;
                int debugCount = 0;
                while (indexCurr != indexHighPlug)
                {
                    int higherPenalty = activeCollapseSet[indexCurr].indexHigherPenalty;
                    if (indexCurr != indexLowPlug)
                    {
                        double val1 = activeCollapseSet[indexCurr].penalty;
                        double val2 = activeCollapseSet[higherPenalty].penalty;
                    }
                    else
                    {
                        double val2 = activeCollapseSet[higherPenalty].penalty;
                    }
                    indexCurr = higherPenalty;
                    debugCount++;
                }
            }

            private void VerifySortOrder(int indexFirst, int indexLast)
            {
                int indexCurr = activeCollapseSet[indexFirst].indexHigherPenalty;
                while (true)
                {
                    double val1 = activeCollapseSet[indexCurr].penalty;
                    int indexLowerBegin = activeCollapseSet[indexCurr].indexLowerPenalty;
                    double val2 = activeCollapseSet[indexLowerBegin].penalty;

                    if (indexCurr == indexLast)
                        break;
                    indexCurr = activeCollapseSet[indexCurr].indexHigherPenalty;
                }
            }

		private void VerifyPartition(int indexFirst, int indexLast, double val, bool greater, bool equal, bool smaller)
		{
			if (activeCollapseSet[indexFirst].indexLowerPenalty == indexLast)
				return;
			{
				int indexCurr = indexFirst;
				while (true)
				{
					double currPenalty = activeCollapseSet[indexCurr].penalty;
					bool leftside = false;
					if (greater)
						leftside |= currPenalty > val;
					if (equal)
						leftside |= currPenalty == val;
					if (smaller)
						leftside |= currPenalty < val;

					if (indexCurr == indexLast)
						break;

					int nextCurr = activeCollapseSet[indexCurr].indexHigherPenalty;
					indexCurr = nextCurr;
				}
			}
		}

		/// <summary>
		/// Sorts the list range from indexLowest to indexHighest by insertion. Each element is
		/// moved back past all earlier elements with a larger penalty. The scan stops at the first
		/// element with a penalty that is not larger. Elements outside the range, such as a plug,
		/// bound that scan.
		/// </summary>
		private void BubbleSortPenalties(int indexLowest, int indexHighest)
		{
		    int indexPlugPrev = activeCollapseSet[indexLowest].indexLowerPenalty;
		    int indexPlugNext = activeCollapseSet[indexHighest].indexHigherPenalty;
		    int indexIter = activeCollapseSet[indexLowest].indexHigherPenalty;
		    while (indexIter != indexPlugNext)
			{
				double currPenalty = activeCollapseSet[indexIter].penalty;
				int indexNextIter = activeCollapseSet[indexIter].indexHigherPenalty;
				int indexCommenceSwap = activeCollapseSet[indexIter].indexLowerPenalty;
				int prevIndexTest = indexNextIter;
				// Elements with equal penalties keep their order, because only strictly larger
				// penalties are passed over.
				while (activeCollapseSet[indexCommenceSwap].penalty > currPenalty)
				{
					prevIndexTest = indexCommenceSwap;
					indexCommenceSwap = activeCollapseSet[prevIndexTest].indexLowerPenalty;
				}
				// prevIndexTest is unchanged only when no larger element was found, in which case
				// the element stays where it is.
				if (prevIndexTest != indexNextIter)
				{
					int indexPrevIter = activeCollapseSet[indexIter].indexLowerPenalty;
					activeCollapseSet[indexPrevIter].indexHigherPenalty = indexNextIter;
					activeCollapseSet[indexNextIter].indexLowerPenalty = indexPrevIter;
					activeCollapseSet[indexIter].indexLowerPenalty = indexCommenceSwap;
					activeCollapseSet[indexIter].indexHigherPenalty = prevIndexTest;
					activeCollapseSet[indexCommenceSwap].indexHigherPenalty = indexIter;
					activeCollapseSet[prevIndexTest].indexLowerPenalty = indexIter;
				}
				indexIter = indexNextIter;
			}
		}

            /// <summary>
            /// Recursively sorts the list range whose first and last elements are given. The split
            /// is at the midpoint of the finite penalties' range. Elements at or above it move to
            /// the end of the range and the rest stay in front, then both parts are sorted again.
            /// Small ranges (under 100 finite values) and ranges whose values are all equal use the
            /// insertion pass instead.
            /// </summary>
            private void QuickSortPenalties(int indexLowest, int indexHighest)
		{
			if (indexLowest == indexHighest)
				return;
		    // Covers a range that has become empty, where the first element directly follows the
		    // last.
		    if (activeCollapseSet[indexLowest].indexLowerPenalty == indexHighest)
		        return;
			int indexIter = indexLowest;
			double minValue = double.PositiveInfinity;
			double maxValue = double.NegativeInfinity;
            int nFinite = 0;
            // Infinite penalties are left out of the minimum, the maximum and the count, so they
            // do not stretch the midpoint. Worked example: finite values from 1 to 9 split at 5.
            while (true)
			{
				double val = activeCollapseSet[indexIter].penalty;
				if (!double.IsInfinity(val)) 
				{
					if (val < minValue)
						minValue = val;
					if (val > maxValue)
						maxValue = val;
					nFinite++;
				}
                if (indexIter == indexHighest)
                    break;
				indexIter = activeCollapseSet[indexIter].indexHigherPenalty;
			}

			// A range of only infinite values needs no sorting.
			if (nFinite == 0)
				return;
			if (nFinite < 100)
			{
				BubbleSortPenalties(indexLowest, indexHighest);
				return;
			}
			// The midpoint of the finite range serves as the pivot value. Values equal to it go to
			// the upper part.
			double center = (minValue + maxValue) * 0.5;
			if (minValue == maxValue)
			{
				BubbleSortPenalties(indexLowest, indexHighest);
				return;
			}

			// The elements just outside the range stay fixed and mark its borders while elements
			// move.
			int indexLeftmostOld = activeCollapseSet[indexLowest].indexLowerPenalty;
			int indexRightmostOld = activeCollapseSet[indexHighest].indexHigherPenalty;
			int indexPivot = indexRightmostOld;
			double maxLeft = double.NegativeInfinity;
			indexIter = indexLowest;
			while (true)
			{
				if (indexIter == indexPivot)
					break;
				int indexHigher = activeCollapseSet[indexIter].indexHigherPenalty;
				double currPenalty = activeCollapseSet[indexIter].penalty;
				// Elements below the midpoint stay in place, forming the lower part.
				if (currPenalty < center)	// Should be left side
				{
					indexIter = indexHigher;
					continue;
				}
				int indexWhereToInsert;
				// A value at or above the running maximum goes to the very end of the range. Any
				// other value goes to the front of the upper part. The last element therefore
				// always holds the largest moved value.
				if (currPenalty >= maxLeft)
				{
					indexWhereToInsert = indexRightmostOld;
					maxLeft = currPenalty;
				}
				else
				{
					indexWhereToInsert = indexPivot;
				}

				// An element already sitting just before its target ends the scan instead of being
				// moved onto itself.
				int indexMaybeCorrectSwapPos = activeCollapseSet[indexWhereToInsert].indexLowerPenalty;
				if (indexMaybeCorrectSwapPos == indexIter)	// This means it's in correct swap position
				{
					if (indexWhereToInsert != indexPivot)
						break;

					indexPivot = indexIter;
					break;
				}

				// Take out
				int indexCurrPrev = activeCollapseSet[indexIter].indexLowerPenalty;
				// The element is unlinked from its place before being linked in front of its
				// target.
				int indexCurrNext = indexHigher;
				activeCollapseSet[indexCurrPrev].indexHigherPenalty = indexCurrNext;
				activeCollapseSet[indexCurrNext].indexLowerPenalty = indexCurrPrev;

				// Insert in new place
				activeCollapseSet[indexIter].indexLowerPenalty = indexMaybeCorrectSwapPos;
				activeCollapseSet[indexIter].indexHigherPenalty = indexWhereToInsert;
				activeCollapseSet[indexWhereToInsert].indexLowerPenalty = indexIter;
				activeCollapseSet[indexMaybeCorrectSwapPos].indexHigherPenalty = indexIter;
				if (indexWhereToInsert == indexPivot)
					indexPivot = indexIter;	// Make it new pivot for efficent inserting

				indexIter = indexHigher;
			}

            // The lower part runs from the first element inside the range up to the element just
            // before the pivot.
            int indexLeftmostToLeft = activeCollapseSet[indexLeftmostOld].indexHigherPenalty;
			int indexRightmostToLeft = activeCollapseSet[indexPivot].indexLowerPenalty;
            int indexLowerBegin = indexPivot;
            // The upper part's last element is the largest moved value, already in place, so the
            // recursion stops one element before it.
            int indexUpperBegin = activeCollapseSet[indexRightmostOld].indexLowerPenalty;
            if (indexUpperBegin != indexLowerBegin)
            { 
                indexUpperBegin = activeCollapseSet[indexUpperBegin].indexLowerPenalty;
            }
            else
            {
                indexUpperBegin = indexLowerBegin;
            }

			// Each part is sorted only if it has more than one element.
			if (indexLeftmostToLeft != indexRightmostToLeft)
			{
				QuickSortPenalties(indexLeftmostToLeft, indexRightmostToLeft);
			}
			if (indexLowerBegin != indexUpperBegin)
			{
				QuickSortPenalties(indexLowerBegin, indexUpperBegin);
			}
		}

		/// <summary>
		/// Sorts the initial list. It runs from collapse 0 to collapse n-2, because
		/// CreateInitialCollapseSet links the collapses in index order.
		/// </summary>
		private void QuickSortPenalties()
		{
			int indexSortLow = 0;
			int indexSortHigh = timeColumn.Length-1;
			int tmp = indexSortHigh-1;
			QuickSortPenalties(indexSortLow, tmp);
		}

		/// <summary>
		/// Builds a balanced subtree over numCollapses consecutive list elements starting at
		/// indexLowCollapse. The split point gets half of them. Each node's value is the midpoint
		/// of the penalties on either side of the split. The return value is the collapse index
		/// when only one element remains, otherwise the new node's negated index. Worked example:
		/// penalties 1,2,3,4,5 split 2|3 with value 2.5.
		/// </summary>
		private int BuildInsertTreeNode(int indexLowCollapse, int indexHighCollapse, int numCollapses)
		{
			if (numCollapses == 1)
			{
				// In this case the lowCollapse and the highCollapse must refer to the same collapse
				return indexLowCollapse;
			}

			// The lower half takes the smaller share, numCollapses/2, and the higher half takes
			// the rest.
			int leftBranch = numCollapses/2;
			int iter = indexLowCollapse;
			for (int i = 1; i < leftBranch; i++)
			{
				iter = activeCollapseSet[iter].indexHigherPenalty;
			}

			int indexLower = iter;
			int indexHigher = activeCollapseSet[iter].indexHigherPenalty;
			int myNodeIndex;
			if (nFreeTreeNodeIndices > 0)
			{
				myNodeIndex = freeTreeNodeIndices[--nFreeTreeNodeIndices];
			}
			else
			{
				myNodeIndex = nTreeNodes++;
			}
			// Relies on the range being sorted, so every leaf on the lower side is at or below the
			// value and every leaf on the higher side at or above it.
			treeNodes[myNodeIndex].val = (activeCollapseSet[indexLower].penalty + activeCollapseSet[indexHigher].penalty)*0.5;
			int lowerIndex = BuildInsertTreeNode(indexLowCollapse, indexLower, leftBranch);
			if (lowerIndex >= 0)
			{
				activeCollapseSet[lowerIndex].indexParentTreeNode = myNodeIndex;
			}
			else
			{
				treeNodes[-lowerIndex].indexParentNode = myNodeIndex;
			}

			treeNodes[myNodeIndex].indexLower = lowerIndex;
			int higherIndex = BuildInsertTreeNode(indexHigher, indexHighCollapse, numCollapses-leftBranch);
			if (higherIndex >= 0)
			{
				activeCollapseSet[higherIndex].indexParentTreeNode = myNodeIndex;
			}
			else
			{
				treeNodes[-higherIndex].indexParentNode = myNodeIndex;
			}
			treeNodes[myNodeIndex].indexHigher = higherIndex;

			// Return the negative index of our newly built node
			return -myNodeIndex;
		}

            /// <summary>
            /// Builds the whole tree from the sorted list after the initial sort. Node 0 becomes
            /// the sentinel above the real top.
            /// </summary>
            private void BuildInsertTree(int numCollapses)
			{
				// Node 0 is reserved, so numbering starts at 1 and the free list starts empty.
				nTreeNodes = 1;
				nFreeTreeNodeIndices = 0;

				int indexLowestPenalty = IndexLowestPenalty;
				int indexHighestPenalty = IndexHighestPenalty;
				int gimmeMyTop = BuildInsertTreeNode(indexLowestPenalty, indexHighestPenalty, numCollapses);
        		treeNodes[0].indexHigher = gimmeMyTop;
				treeNodes[0].indexLower = 87654321;
				treeNodes[-gimmeMyTop].indexParentNode = 0;
			}

            /// <summary>
            /// Gives every source row i its own record and point i. Collapse i links point i to
            /// point i+1, so the first point has no left collapse and the last has no right
            /// collapse.
            /// </summary>
            private void AllocatePoints()
			{
				int nPoints = timeColumn.Length;
				indexFirstPoint = nPoints >= 0 ? 0 : -1;
				for (int i = 0; i < nPoints; i++)
				{
					int indexChunk = AllocateChunk(timeColumn, yColumns, connectColumn, i);
					DataPoint dataPoint = new DataPoint();
					dataPoint.indexDataChunk = indexChunk;
					dataPoint.approxIndexSourceData = i;
					dataPoint.indexSegment = -1;
					dataPoint.indexCollapseLeft = i-1; // -1 for first
					dataPoint.indexCollapseRight = i+1 < nPoints ? i : -1; // -1 for last
					activePoints[i] = dataPoint;
				}
				nActivePoints = nPoints;
				nAllocatedPoints = nPoints;
			}

			/// <summary>
			/// Assigns each point to the segment whose [start, end] contains its time, in one pass
			/// over points and segments together. Both must be in ascending time order. Points
			/// outside every segment keep -1. Segments that already hold no more points than wanted
			/// are halted before any merge.
			/// </summary>
			private void PartitionPointIntoSegments()
			{
				if (owner.segments.Length == 0)
					return;
				int nPoints = timeColumn.Length;
				int indexSeg = 0;
				ReductionSegment seg = owner.segments[indexSeg];
				double start = seg.start;
				double stop = seg.end;
				// Points are read in chain order, which is time order at this stage, so the
				// segment index only ever increases.
				for (int i = 0; i < nPoints; i++)
				{
					double currTime = GetTimeOfPoint(i);
					if (currTime < start)
					{
						continue;
					}
					// Skips segments that end before this point. Running out of segments leaves
					// the remaining points with -1.
					while (currTime > stop)
					{
						indexSeg++;
						if (indexSeg >= owner.segments.Length)
							return;
						seg = owner.segments[indexSeg];
						start = seg.start;
						stop = seg.end;
					}

					// A point in the gap between two segments fails this test and stays outside
					// any segment.
					if (currTime <= stop)
					{
						activePoints[i].indexSegment = indexSeg;
						segmentStates[indexSeg].numPointsInSegment++;
					}
				}

				// Segment counts are compared with the target only after all points are assigned.
				for (int i = 0; i < segmentStates.Length; i++)
				{
					int nPointsInSegment = segmentStates[i].numPointsInSegment;
					if (nPointsInSegment <= owner.nWantedDataPerSegment)
						segmentStates[i].reductionHalted = true;
				}
			}

            /// <summary>
            /// Creates collapse i for points i and i+1 and links the collapses into the penalty
            /// list in plain index order. QuickSortPenalties sorts them once their penalties are
            /// known. Worked example: 5 points give collapses 0–3, high plug 4 and low plug 5,
            /// linked as 5, 0, 1, 2, 3, 4.
            /// </summary>
            private void CreateInitialCollapseSet()
			{
				int nPoints = timeColumn.Length;
				int lastIndex = nPoints-1;
				for (int i = 0; i < lastIndex; i++)
				{
					RatedCollapse collapse = new RatedCollapse();
					collapse.indexPointLeft = i;
					collapse.indexPointRight = i+1;
					// Collapse 0's lower link and the last collapse's higher link are pointed at
					// the plugs below.
					collapse.indexLowerPenalty = i-1;
					collapse.indexHigherPenalty = i+1;
					activeCollapseSet[i] = collapse;
				}
				nAllocatedCollapses = lastIndex;

				// Allocate the plug collapses for highest and lowest.
				int lastInd = lastIndex-1;
				// The plugs take the two slots after the real collapses, which the buffer of size
				// n+2 provides for.
				indexHighPlug = nAllocatedCollapses++;
				// Constructor argument order: left point, right point, penalty, higher link, lower
				// link. The high plug has infinite penalty and sits after the last real collapse.
				activeCollapseSet[indexHighPlug] = new RatedCollapse(nPoints-1, -1, double.PositiveInfinity, -1, lastInd);
				activeCollapseSet[lastIndex-1].indexHigherPenalty = indexHighPlug;
				indexLowPlug = nAllocatedCollapses++;
				activeCollapseSet[indexLowPlug] = new RatedCollapse(-1, 0, double.NegativeInfinity, 0, -1);
				activeCollapseSet[0].indexLowerPenalty = indexLowPlug;
			}

			/// <summary>
			/// Returns the chunk unchanged when it already has at most the requested number of
			/// points, or null after an abort. Otherwise it returns a new chunk read along the
			/// surviving chain. Merging continues while the cheapest penalty is finite and either
			/// the count is above the target or the merge has a zero or negative cost. The result
			/// can therefore end up below the target, or above it when only infinite penalties
			/// remain.
			/// </summary>
			internal Chunk Reduce(int nRequestedDatas, IProgressListener progressListener)
			{
				int currentSize = timeColumn.Length;
				// The same object is returned, so callers must not assume the returned chunk is a
				// fresh one.
				if (currentSize <= nRequestedDatas)
				{
					return srcChunk;
				}
			
				this.BeginReduce(currentSize);
				try
				{
					AllocatePoints();
					PartitionPointIntoSegments();
					CreateInitialCollapseSet();
					// n points are linked by n-1 collapses, and all of them are rated before the
					// first sort.
					int nCollapses = currentSize-1;
					for (int i = 0; i < nCollapses; i++)
					{
                        CalculateAndSetPenalty(i);
					}
					// The order must be sorted before BuildInsertTree, which splits the tree by
					// position in the list.
					QuickSortPenalties();
					BuildInsertTree(nCollapses);

					double progressVal = 0;
					// Worked example: 1000 points with a target of 200 advance progress by 1/800
					// per merge. The value is clamped at 1 when extra zero-cost merges continue
					// past the target.
					double progressInc = 1.0 / (nActivePoints - nRequestedDatas);
					while (true)
					{
						if (owner.ShouldAbort)
						{
							return null;
						}
						// The cheapest collapse is taken straight from the list's low end, so
						// picking one costs constant time.
						int indexOfBestCollapse = IndexLowestPenalty;
						double penalty = activeCollapseSet[indexOfBestCollapse].penalty;
						// Once the cheapest penalty is infinite, every remaining collapse is
						// blocked and no further merge is possible.
						if (double.IsPositiveInfinity(penalty))
							break;
						// "!(penalty <= 0)" is also true for NaN, so a NaN penalty stops merging
						// once the target is reached.
						if (nActivePoints <= nRequestedDatas && (nActivePoints <= 0 || !(penalty <= 0)))
							break;

                        Collapse(indexOfBestCollapse);
						if (progressListener != null)
						{
							progressVal += progressInc;
							if (progressVal > 1)
								progressVal = 1;
							progressListener.ReportProgress(progressVal);
						}
					}

					if (progressListener != null)
						progressListener.ReportProgress(1);

					// Sized by nActivePoints, which Collapse lowers by one per merge.
					double[] newTiming = new double[nActivePoints];
					double[][] newYData = new double[nYColumns][];
					for (int i = 0; i < nYColumns; i++)
					{
						newYData[i] = new double[nActivePoints];
					}
					bool[] newConnecting = new bool[nActivePoints];
					// The first point can never be merged, so the chain always starts at index 0
					// and is followed through each point's right collapse.
					int indexIterPoints = indexFirstPoint;
					for (int i = 0; i < nActivePoints; i++)
					{
						int indexChunk = activePoints[indexIterPoints].indexDataChunk;
						int indexOffset = indexChunk*chunkDoubleCount;
						newTiming[i] = chunkDoubleData[indexOffset++];
						for (int iY = 0; iY < nYColumns; iY++)
						{
							newYData[iY][i] = chunkDoubleData[indexOffset++];
						}
                        newConnecting[i] = chunkBoolData[indexChunk];
						// The last point has no right collapse, which ends the walk even if the
						// count and the chain disagree.
						int indexRightCollapse = activePoints[indexIterPoints].indexCollapseRight;
						if (indexRightCollapse < 0)
						{
							break; // Stop if it is last
						}
						indexIterPoints = activeCollapseSet[indexRightCollapse].indexPointRight;
					}
					return new Chunk(newTiming, newYData, newConnecting);
				}
				finally
				{
					EndReduce();
				}
			}

            /// <summary>
            /// Target depth for subtrees rebuilt by ReBalanceBranch, kept well below the depth that
            /// triggers a rebuild.
            /// </summary>
            private readonly int rebalanceTreeDepth = 20;
            private readonly int maxTreeDepth = 60;
            private AdaptiveReducer owner;
			private Chunk srcChunk;
			private double[] timeColumn;
			private double[][] yColumns;
			private bool[] connectColumn;
			/// <summary>
			/// Holds n-1 real collapses followed by the high and low plugs. A merged collapse stays
			/// in the array but is unlinked from both the list and the tree.
			/// </summary>
			private RatedCollapse[] activeCollapseSet;
			private int nAllocatedCollapses;
			private int indexHighPlug;
			private int indexLowPlug;
			/// <summary>
			/// Original points take indices 0 to n-1 and merged points are appended after them.
			/// nActivePoints counts those still on the chain.
			/// </summary>
			private DataPoint[] activePoints;
			private int nActivePoints;
			private int nAllocatedPoints;
			private int indexFirstPoint;
			/// <summary>
			/// One record per stored point at offset index * chunkDoubleCount. Records are only
			/// ever appended.
			/// </summary>
			private double[] chunkDoubleData;
			private bool[] chunkBoolData;
			private int nAllocatedChunks;
			private int nYColumns;
			private int chunkDoubleCount;
			/// <summary>
			/// Internal tree nodes. Node 0 is the sentinel, and children use the sign encoding: a
			/// collapse index when 0 or more, a negated node index otherwise.
			/// </summary>
			private TreeNode[] treeNodes;
			private int nTreeNodes;
			/// <summary>
			/// A stack of node indices freed by removals and rebuilds, reused before new nodes are
			/// taken.
			/// </summary>
			private int[] freeTreeNodeIndices;
			private int nFreeTreeNodeIndices;
			/// <summary>
			/// One entry per owner segment, with the live point count and whether merges inside the
			/// segment are blocked.
			/// </summary>
			private SegmentState[] segmentStates;
			private DataPointData tmpMergeData;
			private DataPointData tmpLeftData;
			private DataPointData tmpRightData;
		}

		/// <summary>
		/// A time and one column's value, passed by value between the area helpers.
		/// </summary>
		private struct TimedYPoint
		{
			internal TimedYPoint(double time, double y)
			{
				this.time = time;
				this.y = y;
			}
			internal double time;
			internal double y;
		}

		/// <summary>
		/// A reusable buffer for one point's values and bookkeeping. ActualReducer keeps three such
		/// buffers and refills them instead of allocating per calculation.
		/// </summary>
		private class DataPointData
		{
			internal double time;
			internal double[] yData;
			internal bool connect;
			internal bool dontReduceMe;
			internal int approxIndexSourceData;
			internal int indexSegment;

			/// <summary>
			/// Only grows, so a buffer may keep more slots than nYColumns. Every reader indexes
			/// only up to nYColumns.
			/// </summary>
			internal void EnsureSize(int nYColumns)
			{
				if (yData == null || nYColumns > yData.Length)
				{
					yData = new double[nYColumns];
				}
			}

			internal TimedYPoint GetTimedYPoint(int indexYColumn)
			{
				return new TimedYPoint(time, yData[indexYColumn]);
			}
		}
	
		/// <summary>
		/// A link between two neighbouring active points. It carries its current penalty, its
		/// neighbours in the sorted list, its parent tree node, and the error of the current line
		/// plus the errors of the two lines its merge would create.
		/// </summary>
		private struct RatedCollapse
		{
			internal RatedCollapse(int indexPointLeft, int indexPointRight, double penalty, int indexHigherPenalty, int indexLowerPenalty)
			{
				this.indexPointLeft = indexPointLeft;
				this.indexPointRight = indexPointRight;
				this.penalty = penalty;
				this.indexHigherPenalty = indexHigherPenalty;
				this.indexLowerPenalty = indexLowerPenalty;
				midLineCurrErr = 0;
				// Infinite until CalculatePenalty stores real values, so the plugs never offer
				// finite new-line errors.
				leftCollapsedErr = double.PositiveInfinity;
				rightCollapsedErr = double.PositiveInfinity;
				indexParentTreeNode = 0;
			}

			internal int indexPointLeft;
			internal int indexPointRight;
			internal double penalty;
			internal int indexHigherPenalty;
			internal int indexLowerPenalty;
			internal double midLineCurrErr;
			internal double leftCollapsedErr;
			internal double rightCollapsedErr;
			internal int indexParentTreeNode;
		}

		/// <summary>
		/// Reads the binary chunk file format. The header holds two 32-bit integers, the row count
		/// and the column count. Each row holds a time double, one double per column and a one-byte
		/// connect flag. Rows are read at random positions by seeking.
		/// </summary>
		private class ChunkReader
		{
			private const int HeaderSize = 8;//2*sizeof(Int);

			internal ChunkReader(FileStream inputStream)
			{
				this.inputStream = inputStream;
				this.reader = new BinaryReader(this.inputStream);
				nData = reader.ReadInt32();
				nColumns = reader.ReadInt32();
				// Worked example: 2 columns give rows of (1+2)*8+1 = 25 bytes, so row 10 begins at
				// 8 + 250 = 258.
				entrySize = (1+nColumns)*8+1;
			}

			internal int NumData
			{
				get
				{
					return nData;
				}
			}

			internal int NumColumns
			{
				get
				{
					return nColumns;
				}
			}

			/// <summary>
			/// Seeks to row start and reads length rows into new arrays. The caller must keep
			/// start+length within the row count.
			/// </summary>
			internal Chunk ReadChunk(int start, int length)
			{
				double[]	timeData = new double[length];
				double[][] yDatas = new double[nColumns][];
    			for (int i = 0; i < nColumns; i++)
					yDatas[i] = new double[length];
				bool[] connectData = new bool[length];

				// The multiplication is done in long so large files do not overflow int before the
				// seek.
				long offset = start*(long)entrySize + HeaderSize;
				inputStream.Seek(offset, SeekOrigin.Begin);
				for (int i = 0; i < length; i++)
				{
					timeData[i] = reader.ReadDouble();
					for (int j = 0; j < nColumns; j++)
					{
						yDatas[j][i] = reader.ReadDouble();
					}
					connectData[i] = reader.ReadBoolean();
				}
				return new Chunk(timeData, yDatas, connectData);
			}

			private FileStream inputStream;
			private BinaryReader reader;
			private int nData;
			private int nColumns;
			private int entrySize;
		}

		/// <summary>
		/// Writes the same format ChunkReader reads. The row count is unknown until the end, so a
		/// placeholder is written first and patched in by Close.
		/// </summary>
		private class ChunkWriter
		{
			internal ChunkWriter(FileStream outputStream, int nColumns)
			{
				this.outputStream = outputStream;
				this.nColumns = nColumns;
				this.writer = new BinaryWriter(outputStream);
				// The header's row count starts as 0 and is replaced by Close.
				writer.Write(0);
				writer.Write(nColumns);
			}

			internal void WriteChunk(Chunk chunk, int start, int length)
			{
				for (int i = 0; i < length; i++)
				{
					writer.Write(chunk.timeData[start+i]);
					for (int j = 0; j < nColumns; j++)
					{
						writer.Write(chunk.yDatas[j][start+i]);
					}
					writer.Write(chunk.connectData[start+i]);
					nData++;
				}
			}

			internal int NumWrittenPoints
			{
				get
				{
					return nData;
				}
			}

			/// <summary>
			/// Seeks back to the start to store the number of rows written so far. Closing the
			/// underlying stream is left to the caller, who must call this first.
			/// </summary>
			internal void Close()
			{
				outputStream.Seek(0, SeekOrigin.Begin);
				writer.Write(nData);
			}

			private FileStream outputStream;
			private BinaryWriter writer;
			private int nColumns;
			private int nData;
		}

		/// <summary>
		/// Parallel arrays of times, values per column and connect flags for a run of rows. All
		/// arrays share one length.
		/// </summary>
		private class Chunk
		{
			internal Chunk(double[] timeData, double[][] yDatas, bool[] connectData)
			{
				this.timeData = timeData;
				this.yDatas = yDatas;
				this.connectData = connectData;
			}

			/// <summary>
			/// Copies rows start to start+length-1 into new arrays, so the result does not share
			/// storage with this chunk.
			/// </summary>
			internal Chunk SubChunk(int start, int length)
			{
				double[] newTiming = new double[length];
				double[][] newYData = new double[yDatas.Length][];
				for (int j = 0; j < newYData.Length; j++)
				{
					newYData[j] = new double[length];
				}
				bool[] newConnecting = new bool[length];
				for (int j = 0; j < length; j++)
				{
					newTiming[j] = timeData[start+j];
					for (int i = 0; i < newYData.Length; i++)
					{
						newYData[i][j] = yDatas[i][start+j];
					}
					newConnecting[j] = connectData[start+j];
				}
				return new Chunk(newTiming, newYData, newConnecting);
			}

			internal double[] timeData;
			internal double[][] yDatas;
			internal bool[] connectData;
		}

		/// <summary>
		/// A point on the active chain. Its record holds the values, its approximate source row
		/// seeds the area search, its segment is -1 when it lies in none, and its collapse links
		/// are -1 at the chain's ends.
		/// </summary>
		private struct DataPoint
		{
			internal int indexDataChunk;
			internal int approxIndexSourceData;
			internal int indexSegment;
			internal int indexCollapseLeft;
			internal int indexCollapseRight;
		}

		/// <summary>
		/// Live point count and halt flag of one reduction segment.
		/// </summary>
		private struct SegmentState
		{
			internal int numPointsInSegment;
			internal bool reductionHalted;
		}

		/// <summary>
		/// An internal tree node. val separates the lower and higher subtrees by penalty, and each
		/// child is a collapse index when 0 or more and a negated node index otherwise.
		/// </summary>
		private struct TreeNode
		{
			internal double val;
			internal int indexParentNode;
			internal int indexLower;
			internal int indexHigher;
		}
		/// <summary>
		/// Shared by all instances and threads. It may be set once from outside or created lazily
		/// on a server inside AllocateDestFilename's type lock.
		/// </summary>
		private static TemporaryFileNameManager temporaryFileNameManager;

		/// <summary>
		/// The segments must be sorted and non-overlapping in time, as LookupSegment and
		/// PartitionPointIntoSegments both expect.
		/// </summary>
		private ReductionSegment[] segments;
		/// <summary>
		/// The point count at which a segment stops being reduced. It is -1 when the caller asked
		/// for 0, which disables halting.
		/// </summary>
		int nWantedDataPerSegment;
		private IAbortQuerier abortQuerier;
		private double[] m_columnWeights;
		private bool[] preserveIntegrals;
		private bool preserveAnyIntegral;
		private bool containSectionIntegrals;
    }
}
