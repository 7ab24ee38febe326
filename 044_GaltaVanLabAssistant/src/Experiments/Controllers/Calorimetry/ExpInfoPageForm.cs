/*
 * A form page that shows the experiment information of an experiment root in an embedded viewer,
 * or a text note when there is no root. The constructor builds the designer layout first. It then
 * either fills expInfoPanel with a viewer for the root's "experimentInfo" dataset, or hides the
 * panel and replaces the label's default text.
 */
using System.Drawing;
using System.ComponentModel;
using System.Windows.Forms;
using GaltaVan.DataSets;
using GaltaVan.UI;

using GaltaVan.LabAssistant.Results;
using GaltaVan.LabAssistant.Experiments;
using GaltaVan.LabAssistant.UI;
using GaltaVan.LabAssistant.UI.Localization;
using GaltaVan.LabAssistant.UI.DataSets;

namespace GaltaVan.LabAssistant.Experiments.Controllers.Calorimetry
{
    public class ExpInfoPageForm : System.Windows.Forms.Form
    {
        private GaltaVan.UI.RichTextLabel richTextLabel26;
        private GaltaVan.UI.RichTextLabel expInfoLabel;
        /// <summary>
        /// Internal rather than private, so other code in the assembly can reach the panel.
        /// </summary>
        internal System.Windows.Forms.Panel expInfoPanel;


        public ExpInfoPageForm(ExperimentRootReference rootReference)
        {
            // Must run first, because it creates expInfoPanel and expInfoLabel, which both
            // branches below use.
            InitializeComponent();

            if (rootReference != null)
            {
                DataSet rootData = rootReference.RootData;
                DataSet infoSet = rootData.getDataSet("experimentInfo");
                // Wraps the info dataset together with the root reference, the key
                // "experimentInfo" and that key's localized name.
                RootedValue rootedValue = new RootedValue(infoSet, rootReference, 
                    "experimentInfo", 
                    rootData.getLocalizedName("experimentInfo"));
                Control expInfoControl = ResultsDataSetFactory.Instance.CreateViewer(rootedValue, true, false, 
                    null, null);
                UIUtil.SetFilledChild(expInfoPanel, expInfoControl);
            }
            else
            {
                // With no root, the panel is hidden and the designer's label text is overwritten.
                expInfoPanel.Visible = false;
                expInfoLabel.RTF = "Now is a good time to enter experiment and sample information.  " + 
                    "However, in the current version you cannot enter this information using the wizard. " + 
                    "To enter experiment and sample information use \"Experiment info\" under the "
                    + "\"Results\" tabs.";
            }
        }

        /// <summary>
        /// Clean up any resources being used.
        /// </summary>
        protected override void Dispose(bool disposing )
        {
            if (disposing && components != null)
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        private System.ComponentModel.Container components = null;

        #region Windows Form Designer generated code
        /// <summary>
        /// Required method for Designer support - do not modify
        /// the contents of this method with the code editor.
        /// </summary>
        private void InitializeComponent()
        {
            this.expInfoPanel = new System.Windows.Forms.Panel();
            this.expInfoLabel = new GaltaVan.UI.RichTextLabel();
            this.richTextLabel26 = new GaltaVan.UI.RichTextLabel();
            this.SuspendLayout();
            // 
            // expInfoPanel
            // 
            this.expInfoPanel.Anchor = ((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Bottom) 
                | System.Windows.Forms.AnchorStyles.Left) 
                | System.Windows.Forms.AnchorStyles.Right;
            this.expInfoPanel.Location = new System.Drawing.Point(10, 76);
            this.expInfoPanel.Name = "expInfoPanel";
            this.expInfoPanel.Size = new System.Drawing.Size(856, 380);
            this.expInfoPanel.TabIndex = 20;
            // 
            // expInfoLabel
            // 
            this.expInfoLabel.AutoTrimDirection = GaltaVan.UI.TrimDirection.Vertical;
            this.expInfoLabel.Location = new System.Drawing.Point(10, 36);
            this.expInfoLabel.Name = "expInfoLabel";
            this.expInfoLabel.RTF = "Now is a good time to enter experiment and sample information.  However, this inf" +
                "ormation can be entered at any time during the experiment by selecting \"Experime" +
                "nt info\" under the \"Results\" tab.";
            this.expInfoLabel.Size = new System.Drawing.Size(488, 26);
            this.expInfoLabel.TabIndex = 19;
            this.expInfoLabel.WordWrap = true;
            // 
            // richTextLabel26
            // 
            this.richTextLabel26.Font = new System.Drawing.Font("Arial", 10F, System.Drawing.FontStyle.Bold);
            this.richTextLabel26.Location = new System.Drawing.Point(10, 6);
            this.richTextLabel26.Name = "richTextLabel26";
            this.richTextLabel26.RTF = "Enter experiment and sample information";
            this.richTextLabel26.Size = new System.Drawing.Size(522, 16);
            this.richTextLabel26.TabIndex = 18;
            this.richTextLabel26.WordWrap = true;
            // 
            // ExpInfoPageForm
            // 
            this.AutoScaleBaseSize = new System.Drawing.Size(5, 13);
            this.ClientSize = new System.Drawing.Size(876, 466);
            this.Controls.Add(this.expInfoPanel);
            this.Controls.Add(this.expInfoLabel);
            this.Controls.Add(this.richTextLabel26);
            this.Name = "ExpInfoPageForm";
            this.Text = "AwExpInfoPageForm";
            this.ResumeLayout(false);

        }
        #endregion

    }
}
