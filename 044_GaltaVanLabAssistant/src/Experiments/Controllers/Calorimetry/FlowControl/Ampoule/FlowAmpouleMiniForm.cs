/*
 * Mini form derived from ExperimentMiniForm whose designer setup creates only an empty component
 * container. That container is released when the form is disposed.
 */
using System.Windows.Forms;
using System.ComponentModel;

using GaltaVan.LabAssistant.Experiments.Controllers.Common.MiniForms;
using GaltaVan.LabAssistant.Experiments.Controllers;
using GaltaVan.LabAssistant.Experiments.Controllers.Common;
using GaltaVan.LabAssistant.UI.Wizards;
using GaltaVan.LabAssistant.UI;
using GaltaVan.LabAssistant.Results;
using GaltaVan.LabAssistant.ResultsDataSet;

namespace GaltaVan.LabAssistant.Experiments.Controllers.Calorimetry.FlowControl.Ampoule
{
    public class FlowAmpouleMiniForm : ExperimentMiniForm
    {
        /// <summary>
        /// Created in InitializeComponent. It is disposed only on explicit disposal.
        /// </summary>
        private IContainer components;
        public FlowAmpouleMiniForm(FlowAmpouleWizard wizard)
        {
            InitializeComponent();
        }

        
        protected override void Dispose(bool disposing)
        {
            // Runs only when disposing is true, not from a finalizer. The null check covers a
            // constructor that failed before InitializeComponent assigned the container.
            if (disposing && (components != null))
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }


		#region Windows Form Designer generated code
		/// <summary>
		/// Required method for Designer support - do not modify
		/// the contents of this method with the code editor.
		/// </summary>
		private void InitializeComponent()
		{
            this.components = new System.ComponentModel.Container();
		}
        #endregion


    }
}
