using System ;

namespace GaltaVan.LabAssistant.Util 
{
	/// <summary>Base class for providing the progress events for a job</summary>
	public abstract class ProgressListener : IProgressListener
	{


		/// <summary>Sends a progress report in the interval [0;1]</summary>
		/// <remarks>Calls to this method with an double outside of the range [0;1] causes an ArgumentException</remarks>
		public abstract void ReportProgress(double fractionComplete);
		
		/// <summary>Constructs a sub progress listener, using this progress listener instance.
		/// The progress listener returned fills all the remaining fraction given by
		/// this progress listener instance.
		/// <example>
		/// <code>
		/// IProgressListener progressListener;
		/// IProgressListener halfJobProgressListner = progressListener.CreateSubJob(0.5, 1.0);
		/// // The sub job contribute with the last half of the total job
		/// </code>
		/// </example>
		/// </summary>
		/// <param name="progressListener">The progress listener that is extended (optional)</param>
		/// <param name="startFraction">The current start fraction from where to call progress</param>
		/// <param name="endFraction">The last progress to report (equals to end the job)</param>
		/// <remarks><para>The passed progress listener may be null in which this static method also returns null.  This
		/// allows for using one progress listener in a call chaing - possible through a large domain - with little overhead</para>
		/// <para>The sub jobs are useful to implement the progress report algorithms that are very straight forward for
		/// explicitly way too easy while not losing the control over the progress prossess</para>
		/// <example>
		/// <code>
		/// void function1(..., IProgressListener progressListener)
		/// {
		///   // Do 75 % of the job
		/// 
		///   function2(..., ProgressListener.CreateSubJob(progressListener, 0.75, 1.0));
		/// 
		///   // Complete
		/// 
		///   if (progressListener != null)
		///   {
		///     progressListener.ReportProgress(1.0);
		///   }
		/// }
		/// 
		/// void function2(..., IProgressListener progressListener)
		/// {
		///   // Do half the job
		///   
		///   function3(..., ProgressListener.CreateSubJob(progressListener, 0.5, 1.0));
		///   
		///   if (progressListener != null)
		///   {
		///      progressListener.ReportProgress(0.5);
		///   }
		///   
		///   function4(..., ProgressListener.CreateSubJob(progressListener, 0.75, 1.0));
		///   
		///   if (progressListener != null)
		///   {
		///     progressListener.ReportProgress(1.0);
		///   }
		/// }
		/// 
		/// void function3(..., IProgressListener progressListener)
		/// {
		///   // Do 50 % of the job
		///   
		///   if (progressListener != null)
		///   {
		///     progressListener.ReportProgress(1.0);
		///   }
		/// }
		/// 
		/// void function4(..., IProgressListener progressListener)
		/// {
		///    // Do 100 % of the job
		///   
		///    if (progressListener != null)
		///    {
		///      progressListener.ReportProgress(1.0);
		///    }
		/// }
		/// </code>
		/// </example>
		/// Without this class all the functions needed to agree on an progress-fraction that the function must use if
		/// it returns unfinished, should the function contains calls to other functions etc.
		/// </remarks>

		public static IProgressListener CreateSubJob(IProgressListener progressListener, double startFraction, double endFraction)
		{
			if (progressListener == null)
			{
				return null;
			}
			else
			{
				return progressListener.CreateSubJob(startFraction, endFraction);
			}
		}


		public IProgressListener CreateSubJob(double startFraction, double endFraction)
		{
			return new SubJobListener(this, startFraction, endFraction);
		}

		private class SubJobListener : IProgressListener
		{
			private ProgressListener owner;
			private double startFraction;
			private double endFraction;
			private double fractionSpan;
			
			internal SubJobListener(ProgressListener owner, double startFraction, double endFraction)
			{
				this.owner = owner;
				this.startFraction = startFraction;
				this.endFraction = endFraction;
				this.fractionSpan = endFraction - startFraction;
			}
		
			public void ReportProgress(double fractionComplete)
			{
				// A sub job over [0.5, 1.0] maps a reported 0.5 to 0.75 for the owner.
				double sentFraction = startFraction + fractionComplete * fractionSpan;
				owner.ReportProgress(sentFraction);
			}
			
			public IProgressListener CreateSubJob(double startSubFraction, double endSubFraction)
			{
				// Nested ranges are mapped through this span, so the new listener reports straight
				// to the root owner.
				double newStart = startFraction + startSubFraction * fractionSpan;
				double newEnd = startFraction + endSubFraction * fractionSpan;
				return new SubJobListener(owner, newStart, newEnd);
			}
		}
	}
	public class DelegateProgressListener : ProgressListener
	{
		private ProgressReportHandler handler;
		
		public DelegateProgressListener(ProgressReportHandler handler)
		{
			this.handler = handler;
		}
		
		public override void ReportProgress(double fractionComplete)
		{
			// handler must not be null; it is called without a check.
			handler(fractionComplete);
		}
	}

}
