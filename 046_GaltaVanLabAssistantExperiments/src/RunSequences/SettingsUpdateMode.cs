using GaltaVan.DataSets;
using GaltaVan.Exceptions;
using GaltaVan.LabAssistant.Experiments.ExperimentsService;
using GaltaVan.LabAssistant.Experiments.RunSequences;

namespace GaltaVan.LabAssistant.Experiments.RunSequences
{
	/// <summary>
	/// Mode for updating settings in a run sequence.
	/// </summary>
	public enum SettingsUpdateMode
	{
		/// <summary>
		/// All changes to settings are applied immediately
		/// </summary>
		Immediate,

		/// <summary>
		/// Changes to settings shall first be applied, using method <see cref="RunSequenceSettings.applySettings" />
		/// </summary>
		Apply
	}
}
