/*
 * Keeps a running bank of exponential moving averages of a timed signal, one per time constant,
 * starting at MaxTimeConstant and dividing by Interval at each step. It also keeps a time-weighted
 * full integral and a short raw history. Input updates all of these in one pass.
 * CalculateExpAverage then answers for any time constant by interpolating within the bank,
 * blending with the full average above it, or convolving the raw history below it.
 * PastIntegralMethod decides how the time before the first input counts.
 * RecallingApproxLaplaceIntegrator also snapshots every average after each input so past values
 * can be recalled by age.
 */
using System;
using GaltaVan;
using GaltaVan.Util;

namespace GaltaVan.LabAssistant.Util.Dynamics {
   public class ApproximateLaplaceIntegrator {

      #region approx exp data
      public const double DefaultInterval = 2.0;
      #endregion


      #region fields

      public readonly ApproxExpData ApproxExpData;
      private double m_maxTimeConstant;
      private double m_interval;
      private PastIntegralMethod  m_method;
      
      private double   ooInterval;
      private double   logInterval;

      private double fullIntegral;
      private double [] convolutions;
      private double sumDeltaTimes;
      
      // to store the past if PastIntegralMethod.Guess*
      private const int      HistoryLength = 20;
      /// <summary>
      /// Holds the last HistoryLength raw (time, signal) points, used by CalculateExpAverage for
      /// time constants shorter than the bank covers.
      /// </summary>
      private FixSizeHistory history;
      private bool           hasFirstValue = false;
      private double         firstValue;
      
      // These fields added to simplify save/retrieve functions
  
      private AbsTime              timeLastInput;
      private double               lastInput = double.NaN; 
      #endregion


      #region ctor
      public ApproximateLaplaceIntegrator( ApproxExpData approxExpData, 
                                           PastIntegralMethod method )
      {
         // Rejects numeric casts that match no PastIntegralMethod member, so PastValue's default
         // branch is not reached from a valid construction.
         if (!Enum.IsDefined(typeof(PastIntegralMethod), method))
         {
            throw new ArgumentException("Not a valid method");
         }

         this.ApproxExpData = approxExpData;
         m_maxTimeConstant = approxExpData.MaxTimeConstant;
         m_interval        = approxExpData.Interval;
         m_method          = method;

         ooInterval        = 1 / m_interval;
         logInterval       = Math.Log(m_interval);

         history           = new FixSizeHistory(HistoryLength);
         convolutions      = new double[approxExpData.NumActualTimeConstants];
      }

      public ApproximateLaplaceIntegrator( double maxTimeConstant,
                                           PastIntegralMethod method ):
         this( ApproxExpData.FromRange(maxTimeConstant, 1.0, DefaultInterval),
               method )
      {}

      public ApproximateLaplaceIntegrator( double maxTimeConstant ) :
         this( ApproxExpData.FromRange(maxTimeConstant, 1.0, DefaultInterval),
               PastIntegralMethod.Zero )
      {}
      #endregion


      #region views of the fields
      public double MaxTimeConstant  { get { return this.m_maxTimeConstant; } }
      public double Interval         { get { return this.m_interval;  } }
  
      private bool spline = true;
         public bool Spline { get { return spline; } set { spline = value; } }
      #endregion


      #region PastIntegralMethod method and PastValue get
      // Accessor 'set' is not defined for a reason

      public PastIntegralMethod PastIntegralMethod {
         get { return this.m_method; }
      }

      /// <summary>
      /// Guesstimate uses the time-weighted mean of everything seen, and PickFirstValue uses the
      /// first input. Both throw until an input has arrived or Wipe has run. Zero always answers
      /// 0.0.
      /// </summary>
      public double PastValue {
         get { 
            switch( m_method )
            {
            case PastIntegralMethod.Guesstimate:

               if (!hasFirstValue) {
                  throw new InvalidOperationException("We have no past yet");
               }

               return fullIntegral/sumDeltaTimes;

            case PastIntegralMethod.PickFirstValue:

               if (!hasFirstValue) {
                  throw new InvalidOperationException("We have no past yet");
               }

               return firstValue;

            case PastIntegralMethod.Zero:

               return 0.0;

            default:
               throw new InternalErrorException("Unknown method");
            }
         }
      }
      #endregion


      #region getting of the other fields -- for saving and restoring
      internal AbsTime TimeLastInput
         { get { return timeLastInput; } } 

      internal double LastInput
         { get { return this.lastInput; } }
      #endregion


      #region initialization and shifting
      /// <summary>
      /// Clears the integrals and the time base but leaves the raw history, the first value and the
      /// last input as they were.
      /// </summary>
      public void Reset()
      {
         fullIntegral    = 0.0;

         for (int i=0;  i<convolutions.Length;  i++) {
            convolutions[i] = 0.0;
         }

         sumDeltaTimes   = 0.0;
         deltaTimer.reset();
      }

      /// <summary>
      /// Stretches the accumulated time by scale while keeping the normalised averages unchanged.
      /// The full mean keeps integral over time, and each convolution is multiplied by (1 −
      /// e^(−new/τ))/(1 − e^(−old/τ)), the same factor GetExpAverage divides by in Guesstimate
      /// mode. sumDeltaTimes must be above zero beforehand, otherwise the old factor is 0.
      /// </summary>
      public void Scale( double scale ) {
         double oldTime = sumDeltaTimes;
         sumDeltaTimes *= scale;
         fullIntegral  *= scale;

         for (int i=0;  i<convolutions.Length;  i++) {
            double timeConstant = GetTimeConstant(i);
            double inexponentOld = 1.0 - Math.Exp(-oldTime/timeConstant);
            double inexponentNew = 1.0 - Math.Exp(-sumDeltaTimes/timeConstant);
            convolutions[i] *= inexponentNew/inexponentOld;
         }
      }
      #endregion


      #region Input

      public event AbsTimedSingleDataHandler OnInput;

      private DoubleDelta deltaTimer = new DoubleDelta();

      /// <summary>
      /// Advances every average by the time since the previous Input. It then records the raw
      /// point, the first value if there is none yet, and the last input, and raises OnInput.
      /// </summary>
      public virtual void Input( AbsTime time,  double signal )
      {
         double deltaTime = deltaTimer.delta(time.ToDouble());
         fullIntegral += deltaTime*signal;
         sumDeltaTimes += deltaTime;
   
         double ooTimeConstant = 1.0/m_maxTimeConstant;

         double inexponent;
         double e;

         for (int i=0; i<convolutions.Length; i++) {
            // ooTimeConstant starts at 1/MaxTimeConstant and is multiplied by Interval for each
            // slot, so slot i uses 1/GetTimeConstant(i).
            inexponent = deltaTime*ooTimeConstant;

            // How to convolve a constant signal (see convolve.mws file)
            if (inexponent >= 0.1) {
               e = Math.Exp(-inexponent);
            } else {
               // Below 0.1, the first-order term 1 − x stands in for e^(−x); at x = 0.05 that
               // gives 0.95 against 0.9512.
               e = 1.0 - inexponent;
            }

            // This is an exponential smoothing step. With dt = 1, τ = 10 and a prior value of 0, a
            // signal of 1 lifts the slot to 1 − e^(−0.1) ≈ 0.095.
            convolutions[i] = (convolutions[i] * e +
                               signal * (1 - e) );

            ooTimeConstant *= m_interval;
         }

         history.AddPoint(time.ToDouble(), signal);
         if (!hasFirstValue)
         {
            firstValue = signal;
            hasFirstValue = true;
         }

         // These fields added to simplify save/retrieve functions

         timeLastInput = time;
         lastInput = signal;
  
         if (this.OnInput != null)
            OnInput(time, signal);
      }
      #endregion


      #region time constants
      // Whether greater or lesr time constants are nearer does not matter
      public double GetClosestExactTimeConstant( double timeConst )
      {
         if (timeConst < 0.0)
            throw new ArgumentException( "Time constant must be greater than or equal to zero" );

         // Counts how many Interval steps timeConst lies below the maximum, measured in log space.
         // With max 64, Interval 2 and timeConst 12, this is log2(5.33) ≈ 2.42, which rounds to 2
         // and gives 16. With Interval above 1, a timeConst of 0 makes this infinite, and 0 is
         // returned unchanged.
         double possInterval = Math.Log(m_maxTimeConstant/timeConst)/logInterval;

         if (possInterval < 0.0) // exceed maxTimeConstant is the closest
            return m_maxTimeConstant;
         if (possInterval > convolutions.Length - 1)
            return timeConst;
         int nearestInterval = (int)Math.Round(possInterval);
         double result = m_maxTimeConstant * Math.Exp(-nearestInterval*logInterval);
         return result;
      }

      // Returns (ln timeConst1 - ln timeConst2)
      //    as if all time constants were truncated at m_maxTimeConstant;
      public double CalculateDistance( double timeConst1, double timeConst2 )
      {
         if (timeConst1 <= 0.0 || timeConst2 <= 0.0)
            throw new ArgumentException( "Time constants must be greater than zero" );

         // Each logarithm is capped at one unit above log(MaxTimeConstant). With max 10, the
         // constants 100 and 10 give 3.30 − 2.30 = 1.0 rather than 2.30.
         double logTC1 = Math.Min(Math.Log(timeConst1),
                                  Math.Log(m_maxTimeConstant) + 1.0);
         double logTC2 = Math.Min(Math.Log(timeConst2),
                                  Math.Log(m_maxTimeConstant) + 1.0);
         return logTC1 - logTC2;
      }
      #endregion


      #region views of convolutions, time constants and averages

      internal int NumTimeConstants
      {
         get { return convolutions.Length; }
      }

      internal double GetTimeConstant( int index )
      {
         return m_maxTimeConstant * Math.Exp(-index*logInterval);
      }

      /// <summary>
      /// Guesstimate returns the time-weighted mean. The other methods return the raw integral,
      /// which CalculateExpAverage divides by the requested time constant.
      /// </summary>
      internal double GetFullAverage()
      {
         if (m_method == PastIntegralMethod.Guesstimate) {
            return fullIntegral/sumDeltaTimes;
         } else {
            return fullIntegral;
         }
      }

      /// <summary>
      /// An index equal to the slot count returns the last raw input. In Guesstimate mode, a slot
      /// is divided by 1 − e^(−elapsed/τ), the weight it has gathered since starting from zero, so
      /// early readings are not pulled toward zero. Otherwise the raw slot is returned, which
      /// counts the time before the first input as a zero signal.
      /// </summary>
      internal double GetExpAverage( int index )
      {
         if (index == convolutions.Length)
         { 
            return lastInput; // Specially for latest history
         } else if (m_method == PastIntegralMethod.Guesstimate) {
            double timeConst = GetTimeConstant(index);
            double exponent  = Math.Exp(-sumDeltaTimes/timeConst);
            return convolutions[index]/(1.0 - exponent);
         } else {
            return convolutions[index];
         }
      }

      public double CalculateExpAverage( double timeConst )
      {
         if (timeConst < 0.0)
            throw new ArgumentException( "Time constant must be greater than or equal to zero" );

         double possInterval = Math.Log(m_maxTimeConstant/timeConst)/logInterval;

         if (possInterval < 0.0) { // exceed maxTimeConstant is the closest
            // This branch handles time constants above the largest one, where ratio =
            // max/timeConst is below 1. In Guesstimate mode with max 10 and timeConst 20, the
            // answer is half the slowest average plus half the full mean. Other modes divide the
            // full integral by timeConst.
            double ratio = m_maxTimeConstant/timeConst;
            double latestResult = GetExpAverage(0);
            if (m_method == PastIntegralMethod.Guesstimate) {
               double fullAverage = GetFullAverage();
               return ratio*latestResult + (1.0 - ratio)*fullAverage;
            } else {
               double pastIntegral    = GetFullAverage();
               return pastIntegral/timeConst;
            }
         } else if (possInterval > convolutions.Length - 1) {
            // Below the smallest time constant, the raw history is convolved directly; an empty
            // history gives 0.0.
            int	fullHistory = history.Count;
            if (fullHistory == 0) {
               return 0.0; // valid way to write it
            }

            double	convolutionOld = 0.0;
            DataPoint nextPoint = history.GetPoint(0);
            double oldAlpha = 1.0;

            double oldTime = nextPoint.Time;
            double ooTimeConst = 1.0/timeConst;

            for (int i=1;  i<fullHistory;  i++) {
               DataPoint	point = history.GetPoint(i);

               // alpha is measured from the time of point 0. Each point i ≥ 1 gets weight
               // (previous alpha − alpha), and the last point also gets the remaining alpha, so
               // the weights add up to 1. With one point the loop is skipped and that point's
               // value is returned.
               double	 alpha   = Math.Exp((point.Time-oldTime)*ooTimeConst);

               convolutionOld += point.Y*(oldAlpha - alpha);
               nextPoint = point;
               oldAlpha = alpha;
            }
            convolutionOld += nextPoint.Y*oldAlpha;

            return convolutionOld;
         }

         // This handles values between two slots. For example, possInterval 2.3 uses slots 2 and 3
         // with coefAverg 0.3, giving 0.7·avg2 + 0.3·avg3 in the linear case. The spline also
         // needs slots e−1 and e+2, so it is used only away from both ends of the bank.
         int e = (int)Math.Floor(possInterval);
         if (e == possInterval) {
            return GetExpAverage(e);
         }
         int e1 = e + 1;
         double coefAverg  = possInterval - e;

         double averg0 = GetExpAverage(e);
         double averg1 = GetExpAverage(e1);

         double result;

         if (spline && e > 0 &&
                       e + 2 < convolutions.Length)
         {      // Spline
            double avergBefore    = GetExpAverage(e - 1);
            double avergAfterpost = GetExpAverage(e + 2);
            result = SplineUtil.Spline(coefAverg, 
                                       avergBefore, averg0, averg1, avergAfterpost);
         } else {
            result = coefAverg*averg1 + (1-coefAverg)*averg0;
         }

         return result;
      }
      #endregion


      #region Wiping, copying and resetting the state
      public virtual void Wipe( AbsTime time, double sumDeltaTime )
      {
         // Called only for its effect on deltaTimer; the returned delta is discarded.
         deltaTimer.delta(time.ToDouble());

         fullIntegral    = 0.0;

         for (int i=0;  i<convolutions.Length;  i++) {
            convolutions[i] = 0.0;
         }

         // Storing the given span, with zeroed integrals, makes Guesstimate averages treat that
         // span as a zero past. Marking a first value of 0.0 below stops PastValue from throwing.
         sumDeltaTimes = sumDeltaTime;

         history.Clear();
         hasFirstValue = true;
         firstValue = 0.0;

         timeLastInput = time;
         lastInput     = 0.0;
      }

      /// <summary>
      /// Copies the running state, including the delta timer and raw history, but not the
      /// configuration or OnInput subscribers. The target's slot array must be at least as long as
      /// the source's.
      /// </summary>
      public virtual void CopyState( ApproximateLaplaceIntegrator src )
      {
         deltaTimer.Set(src.deltaTimer);

         fullIntegral = src.fullIntegral;
         Array.Copy(src.convolutions, convolutions, src.convolutions.Length);
         sumDeltaTimes = src.sumDeltaTimes;

         FixSizeHistory.CopyState(src.history, history);
         hasFirstValue = src.hasFirstValue;
         firstValue = src.firstValue;

         timeLastInput = src.timeLastInput;
         lastInput     = src.lastInput;
      }
      #endregion

      // End of fields copy/restore
   }


   #region RecallingApproxLaplaceIntegrator
   public class RecallingApproxLaplaceIntegrator : ApproximateLaplaceIntegrator {
      #region Action-afterwards stuff

      #region fields
      /// <summary>
      /// Holds per-input snapshots: element 0 is GetFullAverage and element k + 1 is
      /// GetExpAverage(k).
      /// </summary>
      private FiniteFadingHistory<double[]> expAvgHistory = new FiniteFadingHistory<double[]>(10);
      public readonly IHistory SourceHistory;
      #endregion


      #region constructor
      public RecallingApproxLaplaceIntegrator( ApproxExpData approxExpData,
                                               PastIntegralMethod method,
                                               IHistory sourceHistory) :
         base(approxExpData, method)
                                             {
         if (sourceHistory == null) {
            throw new ArgumentException("sourceHistory must not be null");
      }
         SourceHistory = sourceHistory;
                                             }
      #endregion


      #region input

      public override void Input( AbsTime time, double signal )
         {
         base.Input(time, signal);

         int numValues = NumTimeConstants;
         double[] history = new double[numValues+1];

         history[0] = GetFullAverage();
         for (int i = 0;  i < numValues;  i++) {
            history[i+1] = GetExpAverage(i);
         }

         expAvgHistory.Input(history);
      }
      #endregion


      #region recall

      /// <summary>
      /// index 0 recalls the full average, 1 to NumTimeConstants recall the slots, and
      /// NumTimeConstants + 1 recalls the raw source value. age 0 is the newest source point. The
      /// snapshot returned by GetPrevious is rolled forward through later source points with the
      /// same update that Input uses.
      /// </summary>
      public double RecallExpAverage( int index, int age )
      {
         if (index == NumTimeConstants+1)
         {
            return SourceHistory.GetPoint(age).Y;
         }

         int sourceCount = SourceHistory.Count;
         // Converts age into a position counted from the oldest source point.
         // SourceHistory.GetPoint takes the reverse, hence the sourceCount − 1 − i conversions
         // below.
         int wantedPointIndex = SourceHistory.Count - 1 - age;
         IndexedValue<double[]> previousResult     = expAvgHistory.GetPrevious(wantedPointIndex);
         int previousResultPointIndex              = previousResult.Index;
         double result                             = previousResult.Value[index];

         if (previousResultPointIndex != wantedPointIndex)
         {
            double previousResultTime = SourceHistory.GetPoint(
               sourceCount - 1 - Math.Max(0, previousResultPointIndex)).Time;
            if (index > 0)
            {
               // Uses index − 1 because snapshot element 0 holds the full average.
               double ooTimeConstant = 1d/GetTimeConstant(index-1);
               for (int i=previousResultPointIndex+1; i<=wantedPointIndex; i++) {
                  DataPoint convPoint       = SourceHistory.GetPoint(
                     sourceCount - 1 - i);
                  double sourceTimeElapsed  = convPoint.Time - previousResultTime;
                  double arg                = sourceTimeElapsed*ooTimeConstant;
                  double	 alpha              = arg >= 0.1
                     ? Math.Exp(-arg)
                     : 1.0 - arg;
                  result                   *= alpha;
                  result                   += convPoint.Y * (1.0 - alpha);

                  previousResultTime        = convPoint.Time;
               }
            } else {
               for (int i=previousResultPointIndex+1; i<=wantedPointIndex; i++) {
                  DataPoint convPoint       = SourceHistory.GetPoint(
                     sourceCount - 1 - i);
                  double sourceTimeElapsed  = convPoint.Time - previousResultTime;
                  // The full-average element is advanced as an integral, adding value × elapsed
                  // time.
                  result                   += convPoint.Y * sourceTimeElapsed;

                  previousResultTime        = convPoint.Time;
               }
            }
         }

         return result;
      }
      #endregion


      private int? blehWiped;
      private int? blehCopied;

      #region Wipe and CopyState
      public override void Wipe( AbsTime time, double sumDeltaTime )
      {
         base.Wipe(time, sumDeltaTime);

         blehWiped = SourceHistory.Count;
         int numValues = NumTimeConstants;
         double[] dummy = new double[numValues+1];
         // Resets the snapshot history to an all-zero snapshot with the current source count,
         // matching the zeroed state that base.Wipe leaves.
         expAvgHistory.Wipe(dummy, SourceHistory.Count);
      }

      public override void CopyState( ApproximateLaplaceIntegrator src )
      {
         // Only another recalling integrator has a snapshot history to copy, and this check runs
         // before any state is changed.
         if (!(src is RecallingApproxLaplaceIntegrator))
         {
            throw new ArgumentException("Source is not the same type");
         }

         base.CopyState(src);

         blehCopied = SourceHistory.Count;
         RecallingApproxLaplaceIntegrator srcSpecial = (RecallingApproxLaplaceIntegrator) src;
         expAvgHistory.CopyState(srcSpecial.expAvgHistory);
      }
      #endregion

      #endregion
   }
   #endregion
}
