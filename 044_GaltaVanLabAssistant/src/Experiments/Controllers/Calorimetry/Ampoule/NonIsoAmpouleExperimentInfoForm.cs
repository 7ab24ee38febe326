/*
 * Adapts the ampoule experiment information form for non-isothermal experiments; each constructor
 * runs InitializeComponent, which sets the title's bold rich text and the form's name and sizes.
 */
namespace GaltaVan.LabAssistant.Experiments.Controllers.Calorimetry.Ampoule {
    using System.Windows.Forms;
    using GaltaVan.UI;
    using GaltaVan.DataSets;
    using LabAssistant.Experiments.Common;
    using GaltaVan.LabAssistant.UI;
    using GaltaVan.UI.Plots;
    using LabAssistant.Util;
    using LabAssistant.Analysis;
    using System.Drawing;
    using LabAssistant.DataSets;
    using LabAssistant.Util.DataGrouping;

    #region NonIsoAmpouleExperimentInfoForm
    public class NonIsoAmpouleExperimentInfoForm : AmpouleExperimentInfoForm, IDisplayStateListener {

        public NonIsoAmpouleExperimentInfoForm()
        {
            InitializeComponent();
        }

        /// <summary>
        /// Hands the value, read-only flag and checkout handler to the base form before
        /// InitializeComponent applies this form's title and sizes.
        /// </summary>
        public NonIsoAmpouleExperimentInfoForm(
            RootedValue rv
            , bool isReadonly
            , AcceptEventHandler checkoutHandler
            ):base(rv,isReadonly,checkoutHandler)
        {
            InitializeComponent();
        }
        private void InitializeComponent()
        {

            //
            // infoTitle
            // 
            infoTitle.Name = "infoTitle";
            infoTitle.RTF = @"{\b Non-isothermal ampoule experiment}";
            infoTitle.Size = new System.Drawing.Size(607, 38);
            // 
            // NonIsoAmpouleExperimentInfoForm
            //
            this.AutoScaleBaseSize = new System.Drawing.Size(5, 13);
            this.ClientSize = new System.Drawing.Size(622, 352);
            this.Name = "NonIsoAmpouleExperimentInfoForm";

        }
    }
    #endregion

}
