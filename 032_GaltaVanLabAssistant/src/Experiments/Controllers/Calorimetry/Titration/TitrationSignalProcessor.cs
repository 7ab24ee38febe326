using GaltaVan;
using GaltaVan.DataSets;
using GaltaVan.UI;
using GaltaVan.Text;
using GaltaVan.Util;
using GaltaVan.LabAssistant.UI;
using GaltaVan.LabAssistant.Experiments.Actions;
using GaltaVan.LabAssistant.Experiments.Controllers;
using GaltaVan.LabAssistant.Experiments.Controllers.Calorimetry;
using GaltaVan.LabAssistant.Devices.Common;

namespace GaltaVan.LabAssistant.Experiments.Controllers.Calorimetry.Titration {
	/// <summary>
	/// Has no members beyond an empty constructor.
	/// </summary>
	internal class TitrationSignalProcessor   {
	
		public TitrationSignalProcessor( ) {

		}
	}
}
