namespace GaltaVan.LabAssistant.Report
{
	/// <summary>
	/// A context that ThreadContext keeps on its per-thread stack.
	/// </summary>
	public interface Context
	{
	}
}
