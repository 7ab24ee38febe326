/*
 * Keeps a running straight-line least-squares fit for each of several signal tables. Each fit
 * covers either a trailing window of fixed length or every sample since a fixed start time. Each
 * index owns a WindowFitter that rebuild refills from the table's time and heatFlow columns. It
 * also owns a Subscriber that feeds newly appended rows into that fitter, or triggers a full
 * rebuild on other table changes. GetSignalFit solves the fitter lazily and caches the result as a
 * SignalFit until new data or a rebuild clears it. The instance's own monitor guards the per-index
 * arrays shared by setters, subscriber callbacks and getters.
 */
using System;
using GaltaVan.DataSets;
using GaltaVan.LabAssistant.Util;
using GaltaVan.Util;
using System.Diagnostics;
using LeastSquareFitter = GaltaVan.Util.StdMath.LeastSquareFitter;

namespace GaltaVan.LabAssistant.Devices
{
   /// <summary>
   /// New class for fitting signals with different window lengths and/or starts.
   /// A SignalFitHelper can track multiple signals simultaneously.  It keeps an
   /// array of WindowFitter objects internally.
   /// </summary>
   public class SignalFitHelper : ISignalFitDataProvider
   {
      /// <summary>
      /// Decides how windowLengthsOrStarts[i] is read: a trailing duration for Length, an absolute
      /// start time for Start, and nothing for None, in which case rebuild adds no points and
      /// GetSignalFit returns null.
      /// </summary>
      private enum EntryType { None, Start, Length }
      private TableValue[] signalTables;
      private SignalFit[] signalFits;
      /// <summary>
      /// One slot per table, interpreted through entryTypes at the same index.
      /// </summary>
      private double[] windowLengthsOrStarts;
      private EntryType[] entryTypes;
      private WindowFitter[] windowFitters;
      /// <summary>
      /// Per-table time zero for the fit's design matrix; reset to the current absolute time on
      /// every rebuild, so fitted intercepts are relative to the last rebuild.
      /// </summary>
      private double[] timeOrigins;
      private Subscriber[] subscribers;
      private bool isStarted;
      /// <summary>
      /// Stored once so every WindowFitter created by the setters shares the same evaluate
      /// delegate.
      /// </summary>
      private WindowFitter.EvalHandler evaluateHandler;

      private string timeColumnName = "time";
      private string yColumnName = "heatFlow";

      public SignalFitHelper(TableValue[] signalTables)
      {
         this.signalTables = signalTables;
         windowLengthsOrStarts = new double[signalTables.Length];
         entryTypes = new EntryType[signalTables.Length];
         signalFits = new SignalFit[signalTables.Length];
         windowFitters = new WindowFitter[signalTables.Length];
         timeOrigins = new double[signalTables.Length];
         evaluateHandler = evaluate;
         subscribers = new Subscriber[signalTables.Length];

         // All origins start at the same construction time; each is replaced when its index is
         // rebuilt.
         double now = AbsTime.GetDoubleAbsoluteTime();
         for (int i = 0; i < signalTables.Length; i++)
         {
            subscribers[i] = new Subscriber(this, i);
            timeOrigins[i] = now;
         }
      }

      /// <summary>
      /// Idempotent: a second call while started does nothing. Every index is rebuilt before its
      /// subscriber is enabled, so the fitter is filled from existing rows first and only later
      /// rows arrive through EntriesAppended.
      /// </summary>
      public void Start()
      {
         lock (this)
         {
            if (!isStarted)
            {
               isStarted = true;
               for (int i = 0; i < signalTables.Length; i++)
               {
                  rebuild(i);
                  subscribers[i].Enabled = true;
               }
               this.OnStarted();
            }
         }
      }

      /// <summary>
      /// Subscribers are disabled before taking the monitor, then OnStopped runs under the monitor
      /// only if Start had run.
      /// </summary>
      public void Stop()
      {
         for (int i = 0; i < signalTables.Length; i++)
         {
            subscribers[i].Enabled = false;
         }
         lock (this)
         {
            if (isStarted)
            {
               this.OnStopped();
               isStarted = false;
            }
         }
      }

      /// <summary>
      /// Clears and refills one fitter from the rows that belong to its window. The table write
      /// lock is taken before this instance's monitor.
      /// </summary>
      private void rebuild(int index)
      {
         TableValue signalTable = signalTables[index];
         using (AcquiredLock al = signalTable.lockNonRecursive(LockType.WRITE))
         {
            lock (this)
            {
               timeOrigins[index] = AbsTime.GetDoubleAbsoluteTime();
               // Invalidation happens even when no fitter exists yet, so a cached fit never
               // outlives a rebuild.
               InvalidateFit(index);
               WindowFitter windowFitter = windowFitters[index];
               if (windowFitter == null)
               {
                  return;
               }
               // The fitter is reset before the early returns below, so an empty table or
               // EntryType.None leaves it empty rather than holding stale points.
               windowFitter.reset();
               IDoubleVector yColumn = signalTable.getDoubleColumn(yColumnName);
               IDoubleVector timeColumn = signalTable.getTimeColumn(timeColumnName);
               IBoolVector connectionColumn = signalTable.getConnectionColumn();
               if (timeColumn.Count == 0)
                  return;
               double endTime;
               switch (entryTypes[index])
               {
                  case EntryType.Length:
                     // Example: times 0..10 step 1, all connected, length 3.5 gives endTime 6.5.
                     endTime = timeColumn[timeColumn.Count - 1] - windowLengthsOrStarts[index];
                     break;
                  case EntryType.Start:
                     // For a start entry the stored value is used directly as the earliest time to
                     // include.
                     endTime = windowLengthsOrStarts[index];
                     break;
                  default:
                     return;
               }
               int j = timeColumn.Count;
               // Walks back from the last row while rows are at or after endTime and connected.
               // With the example above it stops at j = 7 because time 6 is below 6.5. A
               // disconnected row also stops the walk, so only the latest connected run is used.
               for (; j - 1 >= 0 && (timeColumn[j - 1] >= endTime && connectionColumn[j - 1]); j--) ;
               // For length windows one more connected row before endTime is taken, so the points
               // span at least the full length. In the example j becomes 6, rows 6..10 are added
               // and they span 4 ≥ 3.5. Start windows skip this step.
               if (entryTypes[index] == EntryType.Length && j > 0 && connectionColumn[j - 1])
                  j--;
               int limit = timeColumn.Count;
               for (int i = j; i < limit; i++)
               {
                  windowFitter.addAbsolute(yColumn[i], timeColumn[i]);
               }
            }
         }
      }

      /// <summary>
      /// Hooks for subclasses, called under the monitor when Start and Stop change the started
      /// state.
      /// </summary>
      protected virtual void OnStarted()
      {
      }

      protected virtual void OnStopped()
      {
      }

      /// <summary>
      /// The count is checked before any change, but a non-positive entry throws only when reached,
      /// after earlier indices have already been replaced and rebuilt.
      /// </summary>
      public void SetWindowLengths(double[] windowLengths)
      {
         if (windowLengths.Length != this.windowLengthsOrStarts.Length)
         {
            throw new ArgumentException("Wrong number of window lengths supplied.");
         }
         lock (this)
         {
            for (int i = 0; i < windowLengths.Length; i++)
            {
               if (windowLengths[i] <= 0)
                  throw new ArgumentException("Window length must be greater than 0");
               this.windowLengthsOrStarts[i] = windowLengths[i];
               // Each call replaces the fitter, so all accumulated points are dropped and rebuild
               // refills it from the table.
               windowFitters[i] =
                  new WindowFitter(
                  windowLengthsOrStarts[i],
                     2, // Two parameter least square fit (i.e. straight line fit).
                  evaluateHandler, i);
               entryTypes[i] = EntryType.Length;
               rebuild(i);
            }
         }
      }

      /// <summary>
      /// Validates once, then gives every index its own fitter with the same length.
      /// </summary>
      public void SetAllWindowLengths(double windowLength)
      {
         if (windowLength <= 0)
            throw new ArgumentException("Window length must be greater than 0");
         lock (this)
         {
            for (int i = 0; i < windowLengthsOrStarts.Length; i++)
            {
               windowLengthsOrStarts[i] = windowLength;
               windowFitters[i] =
                  new WindowFitter(
                  windowLength,
                     2, // Two parameter least square fit (i.e. straight line fit).
                  evaluateHandler, i);
               entryTypes[i] = EntryType.Length;
               rebuild(i);
            }
         }
      }

      public void SetWindowLength(int index, double windowLength)
      {
         if (windowLength <= 0)
            throw new ArgumentException("Window length must be greater than 0");
         lock (this)
         {
            windowLengthsOrStarts[index] = windowLength;
            windowFitters[index] =
               new WindowFitter(
               windowLength,
                  2, // Two parameter least square fit (i.e. straight line fit).
               evaluateHandler, index);
            entryTypes[index] = EntryType.Length;
            rebuild(index);
         }
      }

      /// <summary>
      /// Start values are not range-checked; rows before the start are skipped by rebuild.
      /// </summary>
      public void SetWindowStarts(double[] windowStarts)
      {
         if (windowStarts.Length != this.windowLengthsOrStarts.Length)
         {
            throw new ArgumentException("Wrong number of window starts supplied.");
         }
         lock (this)
         {
            for (int i = 0; i < windowStarts.Length; i++)
            {
               windowLengthsOrStarts[i] = windowStarts[i];
               // Positive infinity is passed where the length setters pass the window length.
               windowFitters[i] =
                  new WindowFitter(
                  double.PositiveInfinity,
                     2, // Two parameter least square fit (i.e. straight line fit).
                  evaluateHandler, i);
               entryTypes[i] = EntryType.Start;
               rebuild(i);
            }
         }
      }

      public void SetAllWindowStarts(double windowStart)
      {
         lock (this)
         {
            for (int i = 0; i < windowLengthsOrStarts.Length; i++)
            {
               windowLengthsOrStarts[i] = windowStart;
               windowFitters[i] =
                  new WindowFitter(double.PositiveInfinity,
                     2, // Two parameter least square fit (i.e. straight line fit).
                  evaluateHandler, i);
               entryTypes[i] = EntryType.Start;
               rebuild(i);
            }
         }
      }

      public void SetWindowStart(int index, double windowStart)
      {
         lock (this)
         {
            windowLengthsOrStarts[index] = windowStart;
            windowFitters[index] =
               new WindowFitter(double.PositiveInfinity,
                  2, // Two parameter least square fit (i.e. straight line fit).
               evaluateHandler, index);
            entryTypes[index] = EntryType.Start;
            rebuild(index);
         }
      }

      /// <summary>
      /// Only the entry types are cleared; fitters and their points remain, but GetSignalFit
      /// returns null for every index until a setter runs again.
      /// </summary>
      public void ClearAllWindowStartsAndLengths()
      {
         lock (this)
         {
            for (int i = 0; i < signalTables.Length; i++)
            {
               entryTypes[i] = EntryType.None;
            }
         }
      }

      /// <summary>
      /// Throws for indices set by start or cleared, since the shared slot does not hold a length
      /// then.
      /// </summary>
      public double GetWindowLength(int index)
      {
         double result;
         lock (this)
         {
            if (entryTypes[index] == EntryType.Length)
            {
               result = windowLengthsOrStarts[index];
            }
            else
            {
               throw new InvalidOperationException("No window length assigned for index: " + index);
            }
         }
         return result;
      }

      /// <summary>
      /// Returns the cached fit if it is complete, otherwise solves the fitter and caches the new
      /// result. Returns null when no window is configured or the fitter yields no fit.
      /// </summary>
      public SignalFit GetSignalFit(int index)
      {
         SignalFit result;
         lock (this)
         {
            if (!(entryTypes[index] != EntryType.None && windowFitters[index] != null))
            {
               return null;
            }
            result = signalFits[index];
            if (result != null && result.initialized)
            {
               return result;
            }
            // A placeholder with initialized false is cached before solving. If solving yields
            // nothing, the placeholder stays cached and the next call solves again.
            result = new SignalFit();
            signalFits[index] = result;
            WindowFitter windowFitter = windowFitters[index];
            WindowFitter.Fit newFit = windowFitter.solveAndRate();
            if (newFit != null)
            {
               LeastSquareFitter.RatedFit ratedFit = newFit.ratedFit;
               // Residual standard deviation: squareError 8 with ndf 2 gives sqrt(4) = 2.
               double stdDev = Math.Sqrt(ratedFit.squareError / ratedFit.ndf);
               double newStdDev = stdDev;
               double slope = ratedFit.vector[1];
               // The intercept is at timeOrigins[index], so it is moved to the window start. With
               // origin 100, vector [2, 0.5] and startTime 104, offset = 2 + 0.5 × 4 = 4.
               double offset = ratedFit.vector[0] + slope * (newFit.startTime - timeOrigins[index]);
               result.Set(offset, slope, newStdDev,
                  newFit.startTime, newFit.endTime, newFit.isWindowFull);
            }
            else
            {
               result = null;
            }
         }
         return result;
      }

      /// <summary>
      /// Clearing the cache makes the next GetSignalFit solve again.
      /// </summary>
      protected void InvalidateFit(int index)
      {
         lock (this)
         {
            signalFits[index] = null;
         }
      }

      /// <summary>
      /// Builds one design row [1, t − origin] with y on the right-hand side, giving a
      /// straight-line fit in time relative to the per-index origin.
      /// </summary>
      private void evaluate(Object context, double time, double y, double[] line, out double rgt)
      {
         // The context is the index passed to the WindowFitter constructor.
         int index = (int)context;
         line[0] = 1.0;
         line[1] = time - timeOrigins[index];
         rgt = y;
      }

      /// <summary>
      /// Bridges table notifications for one index to the owner's fitter at that index.
      /// </summary>
      class Subscriber : ThreadPooledTableSubscriber
      {
         readonly SignalFitHelper m_owner;
         readonly int m_index;

         internal Subscriber(SignalFitHelper owner, int index)
            : base(owner.signalTables[index])
         {
            m_owner = owner;
            m_index = index;
         }

         /// <summary>
         /// Adds each newly appended row to the current fitter, then drops the cached fit. Returns
         /// early while no window has been configured for this index.
         /// </summary>
         protected override void EntriesAppended(int indexStart, int count)
         {
            base.EntriesAppended(indexStart, count);
            if (m_owner.windowFitters[m_index] == null)
            {
               return;
            }
            IDoubleVector yColumn = this.Table.getDoubleColumn(m_owner.yColumnName);
            IDoubleVector timeColumn = this.Table.getTimeColumn(m_owner.timeColumnName);
            
            for (int i = 0; i < count; i++)
            {
               m_owner.windowFitters[m_index].addAbsolute(
                  yColumn[indexStart + i],
                  timeColumn[indexStart + i]
                  );
            }
            m_owner.InvalidateFit(m_index);
         }

         /// <summary>
         /// Any non-append change refills the fitter from the whole table through rebuild.
         /// </summary>
         protected override void TableChanged(int entryCount)
         {
            base.TableChanged(entryCount);
            if (m_owner.windowFitters[m_index] == null)
            {
               return;
            }
            m_owner.rebuild(m_index);
            m_owner.InvalidateFit(m_index);
         }

         /// <summary>
         /// Base processing runs under the owner's monitor, the same one held by the setters and
         /// GetSignalFit.
         /// </summary>
         protected override void Process(bool full)
         {
            lock (m_owner)
            {
               base.Process(full);
            }
         }
      }

      /// <summary>
      /// Snapshot of one fit: the line's value at startTime (offset), its slope, residual standard
      /// deviation, time span, and whether the window was full.
      /// </summary>
      [Serializable]
      public sealed class SignalFit
      {
         /// <summary>
         /// False only for placeholders from the parameterless constructor; both the setting
         /// constructor and Set make it true.
         /// </summary>
         internal bool initialized;
         internal double offset;
         internal double slope;
         internal double stdDev;
         internal double startTime;
         internal double endTime;
         internal bool fullFit;

         internal SignalFit()
         {
         }

         internal SignalFit(double offset, double slope, double stdDev,
            double startTime, double endTime, bool fullFit)
         {
            this.offset = offset;
            this.slope = slope;
            this.stdDev = stdDev;
            this.startTime = startTime;
            this.endTime = endTime;
            this.fullFit = fullFit;
            this.initialized = true;
         }

         internal void Set(double offset, double slope, double stdDev,
            double startTime, double endTime, bool fullFit)
         {
            this.offset = offset;
            this.slope = slope;
            this.stdDev = stdDev;
            this.startTime = startTime;
            this.endTime = endTime;
            this.fullFit = fullFit;
            this.initialized = true;
         }

         public double getOffset()
         {
            return offset;
         }

         public double getSlope()
         {
            return slope;
         }

         public double getStdDev()
         {
            return stdDev;
         }

         public double getStartTime()
         {
            return startTime;
         }

         public double getEndTime()
         {
            return endTime;
         }

         public bool getFullFit()
         {
            return fullFit;
         }
      } ;
   }
}
