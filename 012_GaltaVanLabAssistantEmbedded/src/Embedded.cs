namespace GaltaVan.LabAssistant.Embedded {
	/// <summary>State of the embedded panel that its forms share.</summary>
	internal static class Embedded {
		/// <summary>The warning about the last shutdown is shown once a run, by whichever form sees it first.</summary>
		internal static bool ShutDownWarningShown;
	}
}
