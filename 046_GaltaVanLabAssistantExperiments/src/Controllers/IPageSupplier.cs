using System;
using System.Windows.Forms;

using GaltaVan.LabAssistant.Experiments.RunSequences;
using GaltaVan.LabAssistant.Experiments.Data;

namespace GaltaVan.LabAssistant.Experiments.Controllers
{
	/// <summary>
	/// Signals that this class can supply windows when requested with an int
	/// </summary>
	public interface IPageSupplier
	{
		/// <summary>
		/// Returns a control
		/// </summary>
		/// <param name="pageNo">An index at which to get the control.</param>
		/// <returns>The control.</returns>
		System.Windows.Forms.Control getPage(Int32 pageNo);
	}
}
