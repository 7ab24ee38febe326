/*
 * Shows one tab per run sequence from a RunSequencesClientCache, each tab holding a SequencePage,
 * and keeps the tabs in step with that cache. Assigning ControllerCache hooks the controller's
 * state, transfer and property events and passes on its SequencesCache. Assigning a sequences
 * cache throws away every page and rebuilds them. Later sequence-set changes match pages by
 * SequenceId and reuse the existing ones, while cursor and executor events only refresh cursors.
 * The experiment state decides the update mode pushed to all pages, and
 * AllowChangeDeviceInterfaceGroups controls the add-operand button and its dialog.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Drawing;
using System.Windows.Forms;
using DevExpress.XtraEditors;
using DevExpress.XtraTab;
using GaltaVan.LabAssistant.Experiments.Controllers;
using GaltaVan.LabAssistant.Devices.RunSequences;

namespace GaltaVan.LabAssistant.Experiments.RunSequences
{
	public class ExperimentSequencesEditor : DevExpress.XtraEditors.XtraUserControl
	{
		private IContainer components;
		private DevExpress.XtraEditors.SimpleButton simpleButton2;
		private DevExpress.XtraEditors.SimpleButton simpleButton1;
		private DevExpress.XtraTab.XtraTabControl runSequencesTabControl;
		private DevExpress.XtraTab.XtraTabPage sequencePage;
		private DevExpress.XtraTab.XtraTabPage xtraTabPage2;
		private ErrorProvider errorProvider;

		private ExperimentControllerClientCache m_controllerCache;
		/// <summary>
		/// Holds the live pages in tab order; UpdateRunSequencePages uses it as the pool of
		/// reusable pages and replaces it on each pass.
		/// </summary>
		private List<SequencePage> m_sequencePages = new List<SequencePage>();
        private RunSequencesClientCache m_sequencesCache;
        /// <summary>
        /// New pages copy this value when they are created, so it must be current before pages are
        /// built.
        /// </summary>
        private SettingsUpdateMode m_updateMode;
        private bool m_isReadOnly;

		public ExperimentSequencesEditor()
		{
			InitializeComponent();
		}
		
        private void UpdateRunSequencePages()
        {
            RunSequence[] sequences;
            
            // A missing cache counts as an empty sequence set, so every current page becomes a
            // leftover and is disposed.
            if (m_sequencesCache != null)
                sequences = m_sequencesCache.GetSequences();
            else
                sequences = new RunSequence[0];

            List<XtraTabPage> pages = new List<XtraTabPage>();
            List<SequencePage> newPages = new List<SequencePage>();
            bool changed = false;
            foreach (RunSequence sequence in sequences)
            {
                // A matched page is taken out of the old list, so whatever is left after the loop
                // belongs to sequences that no longer exist.
                SequencePage page = m_sequencePages.Find(delegate(SequencePage p)
                    {
                        return p.m_sequence.SequenceId == sequence.SequenceId;
                    });
                XtraTabPage pageTabPage;
                if (page == null)
                {
                    // A new page takes the editor's read-only flag, add-operand permission and
                    // update mode, so it matches the pages already shown.
                    page = new SequencePage(this, sequence);
                    page.IsReadOnly = m_isReadOnly;
                    page.AddOperandClick += page_AddOperandClick;

                    if(m_controllerCache != null)
                        page.EnableAddOperand = m_controllerCache.AllowChangeDeviceInterfaceGroups;
                    else
                        page.EnableAddOperand = false;
                    page.UpdateMode = m_updateMode;
                    pageTabPage = new XtraTabPage();
                    pageTabPage.Text = sequence.DisplayName;
                    pageTabPage.Controls.Add(page);
                    page.Dock = DockStyle.Fill;
                    changed = true;
                }
                else
                {
                    m_sequencePages.Remove(page);
                    // The page's parent is the tab created for it on an earlier pass, so that tab
                    // is reused.
                    pageTabPage = (XtraTabPage)page.Parent;
                }

                newPages.Add(page);
                pages.Add(pageTabPage);
            }

            // Example: with pages for ids 1 and 2 and a new set of 2 and 3, page 2 is reused, page
            // 3 is created, page 1 is left over, and the tabs become [2, 3].
            if (m_sequencePages.Count > 0)
                changed = true;

            // Tabs are replaced only when a page was added or left over. With no sequences and no
            // old pages, the tabs already in the control stay.
            if(changed)
            {

                runSequencesTabControl.SuspendLayout();
                runSequencesTabControl.TabPages.Clear();
                runSequencesTabControl.TabPages.AddRange(pages.ToArray());
                runSequencesTabControl.ResumeLayout(); 

                foreach (SequencePage page in m_sequencePages)
                {
                    // Disposing the tab also disposes the page inside it; a page with no tab is
                    // disposed directly.
                    if (page.Parent != null)
                        page.Parent.Dispose();
                    else
                        page.Dispose();
                }
            }
            m_sequencePages = newPages;

            // This runs whether or not the tabs changed, so reused pages are refreshed as well.
            UpdateSequenceCursors();
        }

        private void UpdateSequenceCursors()
        {
            foreach (SequencePage page in m_sequencePages)
            {
                page.UpdateSequenceCursors();
            }
        }
        
        public bool IsReadOnly
        {
            get
            {
                return m_isReadOnly;
            }
            set
            {
                // Only a real change is pushed to the existing pages.
                if (m_isReadOnly != value)
                {
                    m_isReadOnly = value;
                    foreach (SequencePage page in m_sequencePages)
                    {
                        page.IsReadOnly = value;
                    }
                }
            }
        }

        [Browsable(false)]
        [DesignerSerializationVisibility(DesignerSerializationVisibility.Hidden)]
        public ExperimentControllerClientCache ControllerCache
        {
            get { return m_controllerCache; }
            set
            {
                // Assigning the same cache again does nothing, so events are never hooked twice.
                if (m_controllerCache != value)
                {
                    if (m_controllerCache != null)
                    {
                        m_controllerCache.ExperimentStateChanged -= controllerCache_ExperimentStateChanged;
                        m_controllerCache.ExperimentTransferred -= controllerCache_ExperimentTransferred;
                        m_controllerCache.PropertyChanged -= controllerCache_PropertyChanged;
                    }
                    m_controllerCache = value;  
                    if(m_controllerCache != null)
                    {
                        m_controllerCache.ExperimentStateChanged += controllerCache_ExperimentStateChanged;
                        m_controllerCache.ExperimentTransferred += controllerCache_ExperimentTransferred;
                        m_controllerCache.PropertyChanged += controllerCache_PropertyChanged;
                        // The mode is set before the sequences cache, so the pages that assignment
                        // builds start with the right mode.
                        UpdateSettingsUpdateMode();
                        // This goes through the SequencesCache setter, which rebuilds every page.
                        this.SequencesCache = m_controllerCache.SequencesCache;
                    }
                    else
                        this.SequencesCache = null;
                }
            }
        }

        internal ErrorProvider ErrorProvider
        {
            get { return errorProvider; }
        }

        internal RunSequencesClientCache SequencesCache
        {
            get { return m_sequencesCache; }
            set
            {
                if (m_sequencesCache != value)
                {
                    if (m_sequencesCache != null)
                    {
                        m_sequencesCache.SequenceSetChanged -= sequencesCache_SequenceSetChanged;
                        m_sequencesCache.CursorChanged -= sequencesCache_CursorChanged;
                        m_sequencesCache.ExecutorsChanged -= sequencesCache_ExecutorsChanged;
                    }
                    m_sequencesCache = value;
                    if (m_sequencesCache != null)
                    {
                        m_sequencesCache.SequenceSetChanged += sequencesCache_SequenceSetChanged;
                        m_sequencesCache.CursorChanged += sequencesCache_CursorChanged;
                        m_sequencesCache.ExecutorsChanged += sequencesCache_ExecutorsChanged;
                    }

                    // The old cache's pages are all thrown away rather than matched, so no page
                    // carries over from one cache to the next.
                    foreach (SequencePage page in m_sequencePages)
                    {
                        if (page.Parent != null)
                            page.Parent.Dispose();
                        else
                            page.Dispose();
                    }
                    m_sequencePages.Clear();
                    UpdateRunSequencePages();
                }
            }
        }

        private void controllerCache_ExperimentStateChanged(object sender, EventArgs e)
        {
            UpdateSettingsUpdateMode();
        }

        private void controllerCache_ExperimentTransferred(object sender, EventArgs e)
        {
            UpdateSettingsUpdateMode();
        }

        private void controllerCache_PropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            // A change to any property, whatever its name, makes every page re-read
            // AllowChangeDeviceInterfaceGroups.
            foreach (SequencePage page in m_sequencePages)
            {
                page.EnableAddOperand = m_controllerCache.AllowChangeDeviceInterfaceGroups;
            }
        }

        private void UpdateSettingsUpdateMode()
        {
            // Example: Running or Initialised gives Apply, while any other state, or no controller
            // cache, gives Immediate.
            SettingsUpdateMode updateMode = SettingsUpdateMode.Immediate;
            if (m_controllerCache != null)
            {
                switch (m_controllerCache.ExperimentState)
                {
                    case ExperimentState.Running:
                    case ExperimentState.Initialised:
                        updateMode = SettingsUpdateMode.Apply;
                        break;
                }
            }

            if (m_updateMode != updateMode)
            {
                m_updateMode = updateMode;
                foreach (SequencePage page in m_sequencePages)
                {
                    page.UpdateMode = m_updateMode;
                }
            }
        }

		#region Component Designer generated code
		/// <summary> 
		/// Clean up any resources being used.
		/// </summary>
		protected override void Dispose( bool disposing )
		{
			if( disposing )
			{
				// Going through the setter unhooks both caches' events and disposes all sequence
				// pages.
				ControllerCache = null;

				if (components != null)
				{
					components.Dispose();
				}
			}
			
			base.Dispose( disposing );
		}

		/// <summary>
		/// Required method for Designer support.
		/// </summary>
		private void InitializeComponent()
		{
			this.components = new System.ComponentModel.Container();
			this.simpleButton2 = new DevExpress.XtraEditors.SimpleButton();
			this.simpleButton1 = new DevExpress.XtraEditors.SimpleButton();
			this.runSequencesTabControl = new DevExpress.XtraTab.XtraTabControl();
			this.sequencePage = new DevExpress.XtraTab.XtraTabPage();
			this.xtraTabPage2 = new DevExpress.XtraTab.XtraTabPage();
			this.errorProvider = new System.Windows.Forms.ErrorProvider(this.components);
			((System.ComponentModel.ISupportInitialize)(this.runSequencesTabControl)).BeginInit();
			this.runSequencesTabControl.SuspendLayout();
			((System.ComponentModel.ISupportInitialize)(this.errorProvider)).BeginInit();
			this.SuspendLayout();
			// 
			// simpleButton2
			// 
			this.simpleButton2.Anchor = System.Windows.Forms.AnchorStyles.Bottom | System.Windows.Forms.AnchorStyles.Right;
			this.simpleButton2.Location = new System.Drawing.Point(640, 379);
			this.simpleButton2.Name = "simpleButton2";
			this.simpleButton2.Size = new System.Drawing.Size(112, 22);
			this.simpleButton2.TabIndex = 7;
			this.simpleButton2.Text = "Remove sequence";
			this.simpleButton2.Visible = false;
			// 
			// simpleButton1
			// 
			this.simpleButton1.Anchor = System.Windows.Forms.AnchorStyles.Bottom | System.Windows.Forms.AnchorStyles.Right;
			this.simpleButton1.Location = new System.Drawing.Point(526, 379);
			this.simpleButton1.Name = "simpleButton1";
			this.simpleButton1.Size = new System.Drawing.Size(112, 22);
			this.simpleButton1.TabIndex = 5;
			this.simpleButton1.Text = "Add sequence...";
			this.simpleButton1.Visible = false;
			// 
			// runSequencesTabControl
			// 
			this.runSequencesTabControl.Dock = System.Windows.Forms.DockStyle.Fill;
			this.runSequencesTabControl.HeaderLocation = DevExpress.XtraTab.TabHeaderLocation.Right;
			this.runSequencesTabControl.Location = new System.Drawing.Point(0, 0);
			this.runSequencesTabControl.LookAndFeel.UseDefaultLookAndFeel = false;
			this.runSequencesTabControl.LookAndFeel.UseWindowsXPTheme = true;
			this.runSequencesTabControl.Name = "runSequencesTabControl";
			this.runSequencesTabControl.PaintStyleName = "PropertyView";
			this.runSequencesTabControl.SelectedTabPage = this.sequencePage;
			this.runSequencesTabControl.Size = new System.Drawing.Size(762, 396);
			this.runSequencesTabControl.TabIndex = 6;
			this.runSequencesTabControl.TabPages.AddRange(new DevExpress.XtraTab.XtraTabPage[] {
				this.sequencePage,
				this.xtraTabPage2});
			this.runSequencesTabControl.Text = "Main sections";
			// 
			// sequencePage
			// 
			this.sequencePage.Name = "sequencePage";
			this.sequencePage.Padding = new System.Windows.Forms.Padding(4);
			this.sequencePage.Size = new System.Drawing.Size(760, 375);
			this.sequencePage.Text = "Experiment";
			// 
			// xtraTabPage2
			// 
			this.xtraTabPage2.Name = "xtraTabPage2";
			this.xtraTabPage2.Size = new System.Drawing.Size(760, 375);
			this.xtraTabPage2.Text = "Main sections";
			// 
			// errorProvider
			// 
			this.errorProvider.ContainerControl = this;
			// 
			// ExperimentSequencesEditor
			// 
			this.AutoScaleDimensions = new System.Drawing.SizeF(6F, 13F);
			this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
			this.Controls.Add(this.simpleButton2);
			this.Controls.Add(this.simpleButton1);
			this.Controls.Add(this.runSequencesTabControl);
			this.LookAndFeel.UseDefaultLookAndFeel = false;
			this.LookAndFeel.UseWindowsXPTheme = true;
			this.Name = "ExperimentSequencesEditor";
			this.Padding = new System.Windows.Forms.Padding(0, 0, 0, 8);
			this.Size = new System.Drawing.Size(762, 404);
			((System.ComponentModel.ISupportInitialize)(this.runSequencesTabControl)).EndInit();
			this.runSequencesTabControl.ResumeLayout(false);
			((System.ComponentModel.ISupportInitialize)(this.errorProvider)).EndInit();
			this.ResumeLayout(false);

		}
        #endregion


        private void sequencesCache_SequenceSetChanged(object sender, EventArgs e)
        {
            UpdateRunSequencePages();
        }

        /// <summary>
        /// Cursor and executor changes only refresh cursors; only a change to the sequence set
        /// rebuilds the pages.
        /// </summary>
        private void sequencesCache_CursorChanged(object sender, SequenceCursorEventArgs e)
        {
            UpdateSequenceCursors();
        }

        private void sequencesCache_ExecutorsChanged(object sender, EventArgs e)
        {
            UpdateSequenceCursors();
        }

        

        void page_AddOperandClick(object sender, EventArgs e)
        {
            // This is checked again when the button is clicked, so the dialog opens only while the
            // controller allows group changes.
            if (m_controllerCache.AllowChangeDeviceInterfaceGroups)
            {
                using (AddDeviceGroupForm form = new AddDeviceGroupForm())
                {
                    // The dialog is modal over the top-level window, and only OK creates a group
                    // and adds it to the controller.
                    DialogResult result = form.ShowDialog(this.TopLevelControl);
                    if (result == DialogResult.OK)
                    {
                        DeviceInterfaceGroup group = new DeviceInterfaceGroup(
                            form.DeviceType.Identifier, form.DeviceDescription, form.AllowMultipleDevices,
                            form.WantedLock);

                        m_controllerCache.Controller.AddDeviceInterfaceGroup(group);
                    }
                }
            }
        }

    }
}
