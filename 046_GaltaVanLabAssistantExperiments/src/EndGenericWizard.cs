/*
 * Runs a modal wizard that asks how to end an experiment and keeps the answer in Response for the
 * caller. The constructor builds the query page, shows a warning when the experiment's actual
 * start is later than its original start, and opens the Query page. The discard and end-now
 * choices record the response and close from the Query page. The reduction choice ends the
 * experiment at once, prepares the controller data and moves to a HugeReductionPage, where Finish
 * starts the reducer. While shown, the wizard listens for removed experiments and closes itself
 * once its experiment is no longer active.
 */
using System;
using System.Drawing;
using System.ComponentModel;
using System.Windows.Forms;
using GaltaVan;
using GaltaVan.LabAssistant.UI;

using GaltaVan.LabAssistant.Experiments;
using GaltaVan.LabAssistant.Experiments.Controllers;

namespace GaltaVan.LabAssistant.Experiments
{
    /// <summary>
    /// Experiment wizards </summary>
    public class EndGenericWizard : WizardForm
    {
        private System.ComponentModel.IContainer components;
        private WizardPage wizardPageQuery;
        private RadioButton radioButtonHugeReduce;
        private RadioButton radioButtonEndNow;
        private RadioButton radioButtonDiscard;
        private Label label1;
        private Label label2;
        private Label labelModifiedStart;

        /// <summary>
        /// Gives access to the experiment and controller data that each step acts on, and is also
        /// handed to the reduction page.
        /// </summary>
        private ExperimentControllerClientCache m_clientCache;

        /// <summary>
        /// Built on the first visit to the reduction step, then the same instance is shown again on
        /// later visits.
        /// </summary>
        private HugeReductionPage m_pageHugeReduction;

        private enum PageId
        {
            Query,
            HugeReductionSettings
        }

        /// <summary>
        /// Next, Previous and the button-state properties all branch on this value.
        /// </summary>
        private PageId m_idCurrentPage;

        /// <summary>
        /// The caller reads this after the dialog closes; if no choice was recorded, it keeps the
        /// enum's default value.
        /// </summary>
        private EndExperimentResponse m_response;


        /// <summary> 
        /// Clean up any resources being used.
        /// </summary>
        protected override void Dispose(bool disposing)
        {
            if (disposing && components != null)
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }
        #region Windows Form Designer generated code
        /// <summary>
        /// This handles the initialization of all the various pages.
        /// </summary>
        private void InitializeComponent()
        {
            System.ComponentModel.ComponentResourceManager resources = new System.ComponentModel.ComponentResourceManager(typeof(EndGenericWizard));
            this.wizardPageQuery = new GaltaVan.LabAssistant.UI.WizardPage();
            this.label2 = new System.Windows.Forms.Label();
            this.radioButtonHugeReduce = new System.Windows.Forms.RadioButton();
            this.radioButtonEndNow = new System.Windows.Forms.RadioButton();
            this.radioButtonDiscard = new System.Windows.Forms.RadioButton();
            this.label1 = new System.Windows.Forms.Label();
            this.labelModifiedStart = new System.Windows.Forms.Label();
            this.wizardPageQuery.SuspendLayout();
            this.SuspendLayout();
            // 
            // wizardPageQuery
            // 
            this.wizardPageQuery.Controls.Add(this.labelModifiedStart);
            this.wizardPageQuery.Controls.Add(this.label2);
            this.wizardPageQuery.Controls.Add(this.radioButtonHugeReduce);
            this.wizardPageQuery.Controls.Add(this.radioButtonEndNow);
            this.wizardPageQuery.Controls.Add(this.radioButtonDiscard);
            this.wizardPageQuery.Controls.Add(this.label1);
            this.wizardPageQuery.Location = new System.Drawing.Point(0, 0);
            this.wizardPageQuery.Name = "wizardPageQuery";
            this.wizardPageQuery.Size = new System.Drawing.Size(796, 472);
            this.wizardPageQuery.TabIndex = 4;
            this.wizardPageQuery.Visible = false;
            this.wizardPageQuery.Paint += new System.Windows.Forms.PaintEventHandler(this.wizardPageQuery_Paint);
            // 
            // label2
            // 
            this.label2.AutoSize = true;
            this.label2.Location = new System.Drawing.Point(49, 99);
            this.label2.Name = "label2";
            this.label2.Size = new System.Drawing.Size(268, 13);
            this.label2.TabIndex = 13;
            this.label2.Text = "Note: Pressing Next will irrevokably end the experiment.";
            // 
            // radioButtonHugeReduce
            // 
            this.radioButtonHugeReduce.AutoSize = true;
            this.radioButtonHugeReduce.Location = new System.Drawing.Point(32, 78);
            this.radioButtonHugeReduce.Name = "radioButtonHugeReduce";
            this.radioButtonHugeReduce.Size = new System.Drawing.Size(548, 17);
            this.radioButtonHugeReduce.TabIndex = 12;
            this.radioButtonHugeReduce.TabStop = true;
            this.radioButtonHugeReduce.Text = "End the experiment and perform a configurable reduction of the results data befor" +
                "e creating a results document.";
            this.radioButtonHugeReduce.UseVisualStyleBackColor = true;
            this.radioButtonHugeReduce.CheckedChanged += new System.EventHandler(this.radioButton_CheckedChanged);
            // 
            // radioButtonEndNow
            // 
            this.radioButtonEndNow.AutoSize = true;
            this.radioButtonEndNow.Checked = true;
            this.radioButtonEndNow.Location = new System.Drawing.Point(32, 55);
            this.radioButtonEndNow.Name = "radioButtonEndNow";
            this.radioButtonEndNow.Size = new System.Drawing.Size(265, 17);
            this.radioButtonEndNow.TabIndex = 11;
            this.radioButtonEndNow.TabStop = true;
            this.radioButtonEndNow.Text = "End the experiment and create a results document(reduced to 6000 datapoints).";
            this.radioButtonEndNow.UseVisualStyleBackColor = true;
            this.radioButtonEndNow.CheckedChanged += new System.EventHandler(this.radioButton_CheckedChanged);
            // 
            // radioButtonDiscard
            // 
            this.radioButtonDiscard.AutoSize = true;
            this.radioButtonDiscard.Location = new System.Drawing.Point(32, 32);
            this.radioButtonDiscard.Name = "radioButtonDiscard";
            this.radioButtonDiscard.Size = new System.Drawing.Size(228, 17);
            this.radioButtonDiscard.TabIndex = 10;
            this.radioButtonDiscard.TabStop = true;
            this.radioButtonDiscard.Text = "End the experiment and discard the results.";
            this.radioButtonDiscard.UseVisualStyleBackColor = true;
            this.radioButtonDiscard.CheckedChanged += new System.EventHandler(this.radioButton_CheckedChanged);
            // 
            // label1
            // 
            this.label1.Anchor = System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Left | System.Windows.Forms.AnchorStyles.Right;
            this.label1.Location = new System.Drawing.Point(12, 9);
            this.label1.Name = "label1";
            this.label1.Size = new System.Drawing.Size(772, 20);
            this.label1.TabIndex = 9;
            this.label1.Text = "If you do want to end this experiment, select one of the choices below and press " +
                "Next/Finish. Otherwise, press Cancel.";
            // 
            // labelModifiedStart
            // 
            this.labelModifiedStart.Anchor = System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Left | System.Windows.Forms.AnchorStyles.Right;
            this.labelModifiedStart.Font = new System.Drawing.Font("Microsoft Sans Serif", 8.25F, System.Drawing.FontStyle.Bold, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
            this.labelModifiedStart.Location = new System.Drawing.Point(49, 119);
            this.labelModifiedStart.Name = "labelModifiedStart";
            this.labelModifiedStart.Size = new System.Drawing.Size(735, 33);
            this.labelModifiedStart.TabIndex = 14;
            this.labelModifiedStart.Text = resources.GetString("labelModifiedStart.Text");
            // 
            // EndGenericWizard
            // 
            this.AllowCancel = true;
            this.AutoScaleDimensions = new System.Drawing.SizeF(6F, 13F);
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
            this.ClientSize = new System.Drawing.Size(796, 512);
            this.Controls.Add(this.wizardPageQuery);
            this.MaximizeBox = false;
            this.MinimizeBox = false;
            this.Name = "EndGenericWizard";
            this.ShowIcon = false;
            this.ShowInTaskbar = false;
            this.StartPosition = System.Windows.Forms.FormStartPosition.CenterParent;
            this.Text = "End experiment";
            this.Controls.SetChildIndex(this.wizardPageQuery, 0);
            this.wizardPageQuery.ResumeLayout(false);
            this.wizardPageQuery.PerformLayout();
            this.ResumeLayout(false);

        }
        #endregion

        #region Public Methods

        public EndGenericWizard(ExperimentControllerClientCache clientCache)
        {
            m_clientCache = clientCache;

            InitializeComponent();

            GaltaVan.UI.DisplayStateTracker.TrackForm(this);
            
            
            bool somethingModified = false;
            double originalStart = clientCache.Experiment.getExperimentStart();
            double currentStart = clientCache.Experiment.getActualExperimentStart();
            // Example: an original start of 100 and an actual start of 150 show the bold warning,
            // while equal values or a later original start hide it.
            if (currentStart > originalStart)
                somethingModified = true;

            labelModifiedStart.Visible = somethingModified;
            
            
            GoPage(PageId.Query);
        }

        internal EndExperimentResponse Response
        {
            get { return m_response; }
        }

        
        /// <summary>
        /// Runs on show and on each ExperimentRemoved event, so the dialog closes if its experiment
        /// is inactive when it opens or stops being active while it is open.
        /// </summary>
        private void CheckExperimentActive()
        {
            if(!m_clientCache.Experiment.IsActive)
                this.Close();
        }
        
        public override void OnShow()
        {
            base.OnShow();
            // Subscribed here and removed in OnHide, so the global tracker stops calling this
            // wizard once it is hidden.
            ExperimentTracker.Current.ExperimentRemoved += new ExperimentEventHandler(experimentTracker_ExperimentRemoved);
            CheckExperimentActive();
        }

        public override void OnHide()
        {
            base.OnHide();
            
            // A new delegate for the same instance and method compares equal to the old one, so
            // this removes the handler that OnShow added.
            ExperimentTracker.Current.ExperimentRemoved -= new ExperimentEventHandler(experimentTracker_ExperimentRemoved);
        }

        private void experimentTracker_ExperimentRemoved(object sender, ExperimentEventArgs e)
        {
            CheckExperimentActive();
        }

        #endregion


        private void GoPage(PageId idPage)
        {
            m_idCurrentPage = idPage;

            Control nextPage = null;
            switch (idPage)
            {
                case PageId.Query:
                    nextPage = wizardPageQuery;
                    break;
                case PageId.HugeReductionSettings:
                    if (m_pageHugeReduction == null)
                    {
                        m_pageHugeReduction = new HugeReductionPage(m_clientCache);
                    }
                    nextPage = m_pageHugeReduction;
                    break;
            }

            if (nextPage != null)
                ShowPage(nextPage, false);
        }

        public override void Next()
        {
            switch (m_idCurrentPage)
            {
                case PageId.Query:
                    // The three radio buttons share one page, so only one branch matches; the
                    // first two close with OK and fall through to break.
                    if(radioButtonDiscard.Checked)
                    {
                        m_response = EndExperimentResponse.Discard;
                        DialogResult = DialogResult.OK;
                        Close();
                    }
                    if(radioButtonEndNow.Checked)
                    {
                        m_response = EndExperimentResponse.End;
                        DialogResult = DialogResult.OK;
                        Close();
                    }
                    if(radioButtonHugeReduce.Checked)
                    {
                        // The experiment is ended here, before the settings page appears, and the
                        // response becomes End. If the user cancels on the next page, the
                        // experiment stays ended and Response stays End.
                        m_clientCache.Experiment.EndExperiment(true);
                        HugeReducer.InitControllerData(m_clientCache.ControllerData);
                        m_response = EndExperimentResponse.End;
                        GoPage(PageId.HugeReductionSettings);
                        return;
                    }

                    break;
                case PageId.HugeReductionSettings:
                    // The experiment was already ended on the Query step, so AlreadyEnded is
                    // reported; setting DialogResult on the modal form closes it.
                    m_response = EndExperimentResponse.AlreadyEnded;
                    m_clientCache.Controller.Experiment.StartHugeReducer();
                    DialogResult = DialogResult.OK;
                    break;
            }
        }

        public override void Finish()
        {
            // Finish and Next share one path, and the current page plus the checked radio button
            // decide what happens.
            Next();
        }

        public override void Previous()
        {
            // Only the reduction page has a previous page, yet PreviousEnabled always returns
            // false.
            switch (m_idCurrentPage)
            {
                case PageId.HugeReductionSettings:
                    GoPage(PageId.Query);
                    break;
            }
        }

        [Browsable(false), DesignerSerializationVisibility(DesignerSerializationVisibility.Hidden)]
        public override bool IsFirstPage
        {
            get
            {
                return (m_idCurrentPage == PageId.Query);
            }
        }

        [Browsable(false), DesignerSerializationVisibility(DesignerSerializationVisibility.Hidden)]
        public override bool IsLastPage
        {
            get
            {
                return (m_idCurrentPage == PageId.HugeReductionSettings);
            }
        }

        [Browsable(false), DesignerSerializationVisibility(DesignerSerializationVisibility.Hidden)]
        public override bool NextEnabled
        {
            get
            {
                switch (m_idCurrentPage)
                {
                    case PageId.Query:
                        // On Query, Next is enabled only for the reduction choice, because it has
                        // a further page; the other two choices end through Finish instead.
                        if (radioButtonDiscard.Checked || radioButtonEndNow.Checked)
                            return false;
                            
                        return true;
                     case PageId.HugeReductionSettings:
                        return false;

                    default:
                        return false;
                }
            }
        }

        [Browsable(false), DesignerSerializationVisibility(DesignerSerializationVisibility.Hidden)]
        public override bool PreviousEnabled
        {
            get
            {
                return false;
            }
        }

        [Browsable(false), DesignerSerializationVisibility(DesignerSerializationVisibility.Hidden)]
        public override bool FinishEnabled
        {
            get
            {
                // On Query this is the opposite of NextEnabled; on the reduction page only Finish
                // is available.
                switch (m_idCurrentPage)
                {
                    case PageId.Query:
                        if (radioButtonDiscard.Checked || radioButtonEndNow.Checked)
                            return true;
                        else
                            return false;

                    case PageId.HugeReductionSettings:
                        return true;
                    default:
                        return false;
                }
            }
        }

        private void radioButton_CheckedChanged(object sender, EventArgs e)
        {
            // Fires for the button being cleared and for the one being checked, so the Next and
            // Finish state follows each change of choice.
            UpdateWizardButtons();
        }

        private void wizardPageQuery_Paint(object sender, PaintEventArgs e)
        {

        }
    }
}
