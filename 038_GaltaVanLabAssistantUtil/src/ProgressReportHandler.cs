namespace GaltaVan.LabAssistant.Util {
	/// <summary>
	/// Instances of this delegate type can receive progress reports
	/// during arbitrary tasks.
	/// </summary>
	/// <param name="progress">The proportion of completion as a percentage
	/// value between 0. and 1.</param>
	public delegate void ProgressReportHandler(double progress);
}
