namespace GaltaVan.LabAssistant.UI.Plots
{
	/// <summary>
	/// How an area under or between curves is integrated.
	/// </summary>
	public enum IntegrationType
	{
		/// <summary>One curve, against y = 0.</summary>
		Single,
		/// <summary>Between a positive and a negative curve.</summary>
		Double,
		/// <summary>One curve, against the straight baseline between the interval's ends.</summary>
		BaselinedSingle,
		/// <summary>One curve, against a fitted function.</summary>
		Fit,
		/// <summary>One curve, against an integral baseline.</summary>
		IntegralBaseline
	}
}
