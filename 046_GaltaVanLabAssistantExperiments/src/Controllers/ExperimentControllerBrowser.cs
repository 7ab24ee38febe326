using GaltaVan.DataSets;
using System;
using System.Windows.Forms;
using GaltaVan.UI;
using GaltaVan.LabAssistant.Devices;
using GaltaVan.LabAssistant.UI;
using GaltaVan.LabAssistant.Experiments;
using GaltaVan.LabAssistant.Documents;
using GaltaVan.DataSets.Indexing;


namespace GaltaVan.LabAssistant.Experiments.Controllers {
	/// <summary>
	/// Delegate for defining a call-back function for initialization by client.
	/// Should be used for opening the controller, connecting event-handlers etc.
	/// </summary>
	public delegate ExperimentController ClientSideInitializer(ExperimentController controller);

	public enum EndExperimentResponse {
		Cancel,
		End,
		AlreadyEnded,
		Discard
	}

	public interface  IExperimentControllerBrowser : IDisposable {
		DialogResult ShowDialog(IWin32Window topLevelWindow);
		string getOperator();
		ExperimentControllerInfo getSelectedController();
		GaltaVan.Documents.AbstractFile ExperimentFile { get; }
		bool getSkipAllPages();
	}
}
