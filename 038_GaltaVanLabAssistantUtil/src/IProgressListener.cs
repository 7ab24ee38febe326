namespace GaltaVan.LabAssistant.Util {
	/// <summary>
	/// Represents an object which can listen for progress reports from
	/// arbitrary tasks.
	/// </summary>
	public interface IProgressListener {
	    /// <summary>
	    /// Reports the progress.
	    /// </summary>
	    /// <param name="fractionComplete">The proportion of completion as a percentage
	    /// value between 0. and 1.</param>
		void ReportProgress(double fractionComplete);

		/// <summary>
		/// Creates a sub progress listener that creates places its progress
		/// reports in a range much like the full ones.
		/// </summary>
		/// <param name="startFraction">The percentage at which
		/// this job should start reporting.</param>
		/// <param name="endFraction">The percentage at which
		/// this job should have finished, at least approximately.</param>
		IProgressListener CreateSubJob(
			double startFraction, double endFraction
		);
	}

}
