/*
 * Ampoule experiment info form for the flow mix calorimeter. Its only change from the base form is
 * the title text and the form size.
 */
using System.Drawing;
using System.Windows.Forms;
using GaltaVan.DataSets;
using GaltaVan.LabAssistant.Core;
using GaltaVan.LabAssistant.Experiments.Controllers.Calorimetry.Ampoule;
using GaltaVan.LabAssistant.UI;
using GaltaVan.UI;

namespace GaltaVan.LabAssistant.Experiments.Controllers.Calorimetry.FlowControl.Ampoule {
	public class FlowAmpouleExperimentInfoForm : AmpouleExperimentInfoForm, IDisplayStateListener {
		public FlowAmpouleExperimentInfoForm() {
			InitializeComponent();
		}

		public FlowAmpouleExperimentInfoForm( RootedValue rv, bool isReadonly, AcceptEventHandler checkoutHandler )
			: base( rv, isReadonly, checkoutHandler ) {
			InitializeComponent();
		}

		#region Designer Method

		/// <summary>
		/// This runs after the base constructor, so it overrides the infoTitle that the base form
		/// set up.
		/// </summary>
		private void InitializeComponent() {
			infoTitle.Name = "infoTitle";
			infoTitle.RTF = "{\\b Flow mix calorimeter experiment}";
			infoTitle.Size = new Size( 607, 38 );

			AutoScaleBaseSize = new Size( 5, 13 );
			ClientSize = new Size( 622, 352 );
			Name = "FlowAmpouleExperimentInfoForm";
		}

		#endregion
	}
}
