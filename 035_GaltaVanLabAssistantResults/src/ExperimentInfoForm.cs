/*
 * Shows an experiment data set as tabs: General (start and end times plus a layout of the
 * "general" sub-data set), one tab per sample key, and Administrative (bound text fields and a
 * list of users who changed the experiment). SetDataSet drops any earlier subscription and layout,
 * subscribes a Subscriber through a MainThreadListener, builds an ExperimentInfo and starts the
 * general layout. Subscriber.valueChanged rebuilds the sample tabs when the samples data set
 * changes, and refreshes the modified-by text when the change-user list changes. Sample tab
 * rebuilds wait until IDisplayStateListener.OnShow has run, through the shown and
 * needSamplesUpdate flags. appendDefaultPages moves the form's tabs into another tab control or
 * form, and the form instance keeps driving them there.
 */
using System;
using System.Drawing;
using System.Collections;
using System.Globalization;
using System.Collections.Specialized;
using System.ComponentModel;
using System.Windows.Forms;
using System.Text;

using GaltaVan.Util;
using GaltaVan.Util.Event;
using GaltaVan.DataSets;
using GaltaVan.UI;
using GaltaVan.LabAssistant.UI;
using GaltaVan.LabAssistant.UI.DataSets;
using GaltaVan.LabAssistant.Experiments;
using GaltaVan.LabAssistant.Security;
using GaltaVan.LabAssistant.Core;

namespace GaltaVan.LabAssistant.Results
{
	/// <summary>
	/// Acts as a data set provider and reacts to show and hide notifications so that it subscribes
	/// to the data set only while visible.
	/// </summary>
	public class ExperimentInfoForm : Form, GaltaVan.DataSets.IDataSetProvider, IDisplayStateListener
	{
        /// <summary>
        /// Read-only default for the Administrative controls and the general layout; SetDataSet
        /// forces it to true for a completed experiment that has a document root.
        /// </summary>
        bool isReadonly;
        AcceptEventHandler checkoutHandler;
       
        DataSet dataSet;
        ExperimentInfo expInfo;
        Subscriber subscriber;
        SampleInfo[] sampleInfos = new SampleInfo[0];
        /// <summary>
        /// Position in infoPages where sample tabs are inserted; stays -1 until the first rebuild
        /// reads the placeholder's position.
        /// </summary>
        int samplePageIndex = -1;
        /// <summary>
        /// Maps each sample key to its tab, in insertion order; it starts with the designer's
        /// placeholder page so that the first rebuild counts it as one old sample tab and disposes
        /// it.
        /// </summary>
        ListDictionary samplePages = new ListDictionary();

        private TabPage samplePage;
        private SubscriberTextEdit subProjectEdit;
        private SubscriberTextEdit projectEdit;
        private Label subProjectLabel;
        private Panel advancedPanel;
        private SubscriberDateTimePicker subscriberDateTimePickerEnd;
        private SubscriberDateTimePicker subscriberDateTimePickerStart;
        private Label modifiedByLabel;
        private TextBox modifiedByEdit;
        private SubscriberTextEdit editOperator;
        private DropDownTabControl infoPages;
        private TabPage advancedPage;
        private TabPage admPage;
        private Label label5;
        private Label label6;
        private Label label7;
        private Label label8;
        private Label label9;
        private Label label10;
        private SubscriberTextEdit organisationEdit;
        private SubscriberTextEdit departmentEdit;
        private SubscriberTextEdit addressEdit;
        private SubscriberTextEdit phoneEdit;
        private SubscriberTextEdit faxEdit;
        private SubscriberTextEdit mailEdit;
        private Label label19;
        private Panel panel1;
        private GroupBox groupBox3;
        private Label label26;
        private Label label25;
        private Label label27;
        private GroupBox groupBox1;
        private System.ComponentModel.Container components = new System.ComponentModel.Container();

        public ExperimentInfoForm(bool isReadonly, AcceptEventHandler checkoutHandler)
        {
            this.isReadonly = isReadonly;
            this.checkoutHandler = checkoutHandler;

            InitializeComponent();

            // Registering the placeholder under a key no sample uses means it is never reused and
            // is always replaced on the first rebuild.
            samplePages["<dummy>"] = samplePage;

            // The sample placeholder always gets a read-only default of false, while the
            // Administrative page follows the isReadonly passed to the constructor.
            ApplySettingsRecursive(samplePage, false);
            ApplySettingsRecursive(admPage);

            // These fields stay read-only whatever isReadonly says.
            subscriberDateTimePickerStart.ReadOnlyDefault = true;
            subscriberDateTimePickerEnd.ReadOnlyDefault = true;
            editOperator.ReadOnlyDefault = true;
            modifiedByEdit.ReadOnly = true;
        }

        /// <summary>
        /// Binds the data set right after construction; see SetDataSet.
        /// </summary>
        public ExperimentInfoForm(RootedValue rv, bool isReadonly, AcceptEventHandler checkoutHandler)
            : this(isReadonly, checkoutHandler)
        {
            SetDataSet(rv);
        }

        private void ApplySettingsRecursive(Control ctrl)
        {
            SubscriberUIUtil.SetIsReadonlyDefaultRecursive(ctrl, isReadonly);
            SubscriberUIUtil.SetCheckoutRecursive(ctrl, checkoutHandler);
        }

        /// <summary>
        /// Same as the one-argument overload, but takes the read-only default from the caller
        /// instead of from isReadonly.
        /// </summary>
        private void ApplySettingsRecursive(Control ctrl, bool overrideReadOnly)
        {
            SubscriberUIUtil.SetIsReadonlyDefaultRecursive(ctrl, overrideReadOnly);
            SubscriberUIUtil.SetCheckoutRecursive(ctrl, checkoutHandler);
        }

        /// <summary>
        /// Unsubscribes and stops the general layout before the container's components are
        /// disposed, so that no data set notification reaches a disposed form.
        /// </summary>
        protected override void Dispose(bool disposing)
        {
            if (disposing)
            {
                if (dataSet != null && subscriber != null)
                {
                    dataSet.unSubscribe(subscriber);
                    subscriber = null;
                }

                if (generalLayout != null)
                {
                    generalLayout.Stop();
                }
                generalLayout = null;

                if (components != null)
                {
                    components.Dispose();
                }
            }

            base.Dispose(disposing);
        }
		
		/// <summary>
		/// List box item for one sample; ToString returns the name, so the drop-down list shows
		/// sample names.
		/// </summary>
		private class SampleInfo
		{
			internal DataSet dataSet;
			internal string name;
			internal string key;
			
			internal SampleInfo(string name, string key, DataSet dataSet)
			{
				this.name = name;
				this.key = key;
				this.dataSet = dataSet;
			}
			
			public override string ToString()
			{
				return name;
			}
		}
		
		/// <summary>
		/// Splits a data set walk at the "components" entry and keeps state between calls, so each
		/// instance serves one walk in one order.
		/// </summary>
		private class SampleFilter : GaltaVan.DataSets.IDataSetFilter
		{
			bool componentsFound = false;
			bool beforeComponents;
			
			internal SampleFilter(bool beforeComponents)
			{
				this.beforeComponents = beforeComponents;
			}
			
			public bool Filter(Value value, string path, DataSet dataSet)
			{
				if (path.Equals("components"))
				{
					this.componentsFound = true;
					return false;
				}
				
				// With beforeComponents true, values pass until "components" is seen and are
				// rejected after it; with false, the reverse. For example, the paths a,
				// components, b give a passes and b rejected when true, and the opposite when
				// false; "components" itself is always rejected.
				return (beforeComponents && !componentsFound) || (!beforeComponents && componentsFound);
			}
		}

        private SampleInfo createSampleInfo(string name, string key, DataSet dataSet)
        {
            SampleInfo info = new SampleInfo(name, key, dataSet);
            return info;
        }
		
		/// <summary>
		/// Rebuilds the sample tabs from ExperimentInfo, with one tab per sample key. Pages whose
		/// key still exists are reused, new keys get new pages, and the remaining old pages are
		/// disposed. The selected tab is then kept and the pages lay out their samples.
		/// </summary>
		private void UpdateSamplesPages()
		{
			if (IsDisposed)
			{
				return;
			}

			// While hidden, only remembers that a rebuild is due; OnShow runs it later.
			if (!shown)
			{
				needSamplesUpdate = true;
				return;
			}
			
			if (samplePageIndex < 0)
			{
				samplePageIndex = this.infoPages.Controls.GetChildIndex(samplePage);
			}

			try
			{
				int oldSampleCount = samplePages.Count;
				ListDictionary newSamplePages = new ListDictionary();
				
				// Holds a read lock while the sample keys, names and data sets are read, so they
				// come from one consistent state; the finally block releases it even when reading
				// throws.
				GaltaVan.DataSets.AcquiredLock l = expInfo != null ? expInfo.LockData(GaltaVan.DataSets.LockType.READ) : null;
				
				try
				{
					ExperimentInfo.KeyIdPair[] sampleIds = expInfo != null ? expInfo.GetSampleKeyAndIds() : new ExperimentInfo.KeyIdPair[0];
					
					for (int i = 0; i < sampleIds.Length; i++)
					{
						string key = sampleIds[i].Key;
						string id = sampleIds[i].Id;

                        // Samples whose name is null get no tab.
                        string name = expInfo.GetSampleName(key, id);
			
						if (name != null)
						{
							// Several ids can share one key; they are all added to the same page,
							// which then offers a list to choose among them.
							SamplePage sp = newSamplePages[key] as SamplePage;
							
							if (sp == null)
							{
                                sp = samplePages[key] as SamplePage;

								if (sp == null)
									sp = new SamplePage(this);
                                else
                                    samplePages.Remove(key);

								newSamplePages[key] = sp;
							}

							DataSet sampleDataSet = expInfo.GetSample(key, id);
							SampleInfo info = createSampleInfo(name, key, sampleDataSet);
							sp.AddSample(info);
						}
					}
				}
				finally
				{
					if (l != null)
					{
						l.Dispose();
					}
				}
						
                infoPages.SuspendLayout();
				// If the selection sits inside the old sample range but beyond the new one, it is
				// clamped to the last new sample tab. For example, with samplePageIndex = 1, one
				// old sample tab, no new ones and tab 1 selected, the selection becomes tab 0.
				int index = infoPages.SelectedIndex;
				
				// Keeps the user on the same tab across a rebuild. Take samplePageIndex = 1 with
				// the selection on tab 2, one old sample tab and three sample tabs to insert. The
				// selection then becomes tab 4, the same page shifted by the new tabs less the old
				// ones. Tabs before the sample slot keep their index.
				if (index >= samplePageIndex + oldSampleCount)
					index += newSamplePages.Count - oldSampleCount;
				else if (index >= samplePageIndex + newSamplePages.Count)
					index = samplePageIndex + newSamplePages.Count - 1;

				// Remove the old tabpages.
				foreach (TabPage tp in samplePages.Values)
				{
					// Disposing a control detaches it from its parent, so the stale pages leave
					// infoPages here.
					tp.Dispose();					
				}
						
				samplePages = newSamplePages;
					
				ArrayList newTabPages = new ArrayList();
				// After the reused pages are removed, this list holds only the non-sample tabs,
				// and the sample tabs are inserted at samplePageIndex in map order.
				newTabPages.AddRange(infoPages.TabPages);

				foreach (SamplePage reused in samplePages.Values)
					newTabPages.Remove(reused);
						
				int newIndex = samplePageIndex;
						
				foreach (SamplePage newPage in samplePages.Values)
				{
					newTabPages.Insert(newIndex++, newPage);
				}

				// Replacing the whole collection at once puts every tab in its final order in one
				// step.
				infoPages.TabPages.Clear();
				infoPages.TabPages.AddRange((TabPage[]) newTabPages.ToArray(typeof(TabPage)));
						
				infoPages.SelectedIndex = index;
                infoPages.ResumeLayout();
						
                // Layout the samples AFTER the samples have been added to 
                // the form.
                // This is necessary since the layout routine recalculates
                // the design tab order. This will not work if the samples
                // are not part of the form yet.
					
				foreach (SamplePage samplePage in samplePages.Values)
					samplePage.LayoutSamples();

                infoPages.ResumeLayout(true);

			}

			catch (DataSetException ex)
			{
				ExceptionManager.UnexpectedException(ex);
			}
			
			// Cleared even after a DataSetException, so a failed rebuild is not retried on the
			// next show.
			needSamplesUpdate = false;
		}
		
		/// <summary>
		/// Switches the form to another experiment value, or to none when rv is null or does not
		/// hold a data set. Any earlier subscription and general layout are released first, so
		/// notifications from the old data set stop.
		/// </summary>
		public void SetDataSet(RootedValue rv)
		{
            bool isComplete = false;
            
            if (dataSet != null && subscriber != null)
            {
                dataSet.unSubscribe(subscriber);
                subscriber = null;
            }

            if (generalLayout != null)
            {
                generalLayout.Stop();
                generalLayout = null;
            }
            
            expInfo = null;
            dataSet = rv != null ? rv.Value as DataSet : null;

            // The experiment counts as complete only when both startTime and endTime exist and are
            // non-null.
            if (dataSet != null
                && dataSet.exists("endTime") && dataSet.getTime("endTime") != null
                && dataSet.exists("startTime") && dataSet.getTime("startTime") != null)
            {
                isComplete = true;
            }

            DocumentRootReference root = rv != null ? rv.RootReference as DocumentRootReference : null;

            // A complete experiment with a document root becomes read-only; isReadonly is not set
            // back to false here for later data sets.
            if (root != null && isComplete != false)
            {
                isReadonly = true;

                projectEdit.ReadOnly = true;
            }
            else
            {
                projectEdit.ReadOnly = false;
            }

            if (dataSet != null)
            {
                try
                {
                    if (subscriber == null)
                    {
                        subscriber = new Subscriber(this);
                    }

                    // Subscribes while the form is hidden as well; OnShow only subscribes when no
                    // subscriber exists.
                    dataSet.subscribe(new MainThreadListener(subscriber));

                    expInfo = new ExperimentInfo(dataSet);

                    // Runs immediately if the form is shown, otherwise it is deferred until
                    // OnShow.
                    UpdateSamplesPages();

                    // The general layout is created only when a "general" entry exists and is a
                    // data set.
                    DataSet general = dataSet.getValueWeak("general") as DataSet;

                    if (general != null)
                    {
                        generalLayout = new DataSetLayout(dataSet.getDataSet("general"), advancedPanel);
                        generalLayout.IsReadonly = isReadonly;
                        generalLayout.SetCheckout(checkoutHandler);
                        generalLayout.Start();
                    }

                    // Kept so that Subscriber can recognise change-user notifications by
                    // reference.
                    changeUsers = dataSet.getValueWeak("administrative.changeUsers") as StringVectorValue;
                    
                    UpdateChangeUsers();
                    
                }
                catch (DataSetException)
                {
                    
                }
            }
            else
            {
                // With expInfo null, the rebuild finds no samples and leaves no sample tabs.
                UpdateSamplesPages();
            }
        }

        /// <summary>
        /// Fills the modified-by box with display names for the stored user ids, joined by the
        /// culture's list separator and a space, for example "Ann, Bob" where the separator is a
        /// comma. An id whose lookup fails or returns nothing is shown as an Unknown placeholder;
        /// communication errors are silent, while other errors are reported. An empty or missing
        /// list hides both the box and its label.
        /// </summary>
        private void UpdateChangeUsers()
        {
            if (changeUsers != null && changeUsers.Count > 0)
            {
                StringBuilder usersSB = new StringBuilder();

                foreach (string userStr in changeUsers)
                {
                    UserId userId = new UserId(userStr);
                    string userName = null;

                    try
                    {
                        DomainEntityInfo userInfo = UserManagerProxy.Current.GetDomainEntityInfo(userId);
                        if (userInfo != null)
                            userName = userInfo.Name;
                    }
                    catch (Exception ex)
                    {
                        if (!ExceptionManager.IsCommunicationException(ex))
                            ExceptionManager.UnexpectedException(ex, true);
                    }

                    if (userName == null)
                        userName = "<Unknown: " + userId.ToString() + ">";

                    if (usersSB.Length > 0)
                        usersSB.Append(CultureInfo.CurrentCulture.TextInfo.ListSeparator + " ");
                    
                    usersSB.Append(userName);
                }

                modifiedByEdit.Text = usersSB.ToString();
                
                modifiedByEdit.Visible = true;
                modifiedByLabel.Visible = true;
            }
            else
            {
                modifiedByEdit.Visible = false;
                modifiedByLabel.Visible = false;
            }
        }

        /// <summary>
        /// Exposes the bound data set; it is null until SetDataSet receives a data set.
        /// </summary>
        public DataSet getDataSet()
		{
			return dataSet;
		}
		
        /// <summary>
        /// Creates an instance whose tab pages are moved into control, and points its infoPages at
        /// the receiving tab control so that later rebuilds act there.
        /// </summary>
        public static ExperimentInfoForm appendDefaultPages(Control control, bool isReadonly, AcceptEventHandler checkoutHandler)
        {
            ExperimentInfoForm earform = new ExperimentInfoForm(isReadonly, checkoutHandler);

            // Current choice is: return null for unknown containers. This may not be the best choice
            // since there no guarantee that the container is disposed. However, since we might
            // want to distinguish between error and the case when nothing was appended.
            Control[] controlsToAdd = null;

            if (control is DropDownTabControl)
            {
                DropDownTabControl ddtc = (DropDownTabControl) control;
                
                // Copies into an array first, because adding a control to another parent removes
                // it from the source collection that would otherwise be walked.
                controlsToAdd = new Control[earform.infoPages.Controls.Count];
                earform.infoPages.Controls.CopyTo(controlsToAdd, 0);
                ddtc.Controls.AddRange(controlsToAdd);
                
                // samplePageIndex is still -1, so the first rebuild reads the sample slot from
                // this control, wherever the moved pages landed.
                earform.infoPages = ddtc;
            }
            else if (control is Form)
            {
                // For a form, its existing controls move onto a "summary" tab placed first, and
                // the experiment tabs follow it.
                DropDownTabControl ddtc = new DropDownTabControl();
                TabPage newPage = new TabPage();

                newPage.Text = LabAssistantResources.GetDefaultString("summary");
                control.ClientSize = newPage.ClientSize;

                controlsToAdd = new Control[control.Controls.Count];
                control.Controls.CopyTo(controlsToAdd, 0);
                newPage.Controls.AddRange(controlsToAdd);

                controlsToAdd = new Control[earform.infoPages.Controls.Count + 1];
                controlsToAdd[0] = newPage;
                earform.infoPages.Controls.CopyTo(controlsToAdd, 1);

                ddtc.Controls.AddRange(controlsToAdd);
                ddtc.Dock = DockStyle.Fill;
                control.Controls.Add(ddtc);
                
                earform.infoPages = ddtc;
                ddtc.SelectedTab = newPage;
            }
            else
            {
                return null;
            }

            GaltaVan.UI.ExtractedControlsTracker.controlsExtracted(earform, control);
            
            return earform;
            
		}

        /// <summary>
        /// On the first show after being hidden, this resubscribes if OnHide dropped the
        /// subscriber, runs any deferred sample rebuild and refreshes the subproject field state.
        /// </summary>
        void IDisplayStateListener.OnShow()
        {
            if (!shown)
            {
                shown = true;
                if (dataSet != null && subscriber == null)
                {
                    subscriber = new Subscriber(this);

                    dataSet.subscribe(new MainThreadListener(subscriber));
                }

                if (needSamplesUpdate)
                {
                    UpdateSamplesPages();
                }
                
                UpdateProjectEdits();
            }

        }

        /// <summary>
        /// Stops data set notifications while hidden; setting subscriber to null lets the next
        /// OnShow subscribe again.
        /// </summary>
        void IDisplayStateListener.OnHide()
        {
            if (shown)
            {
                if (dataSet != null && subscriber != null)
                {
                    dataSet.unSubscribe(subscriber);
                }
                subscriber = null;
                shown = false;
            }
        }

        /// <summary>
        /// Receives data set notifications for the form; only plain value changes are acted on.
        /// </summary>
        private sealed class Subscriber : ValueSubscriber
        {
            private ExperimentInfoForm owner;
            internal Subscriber(ExperimentInfoForm owner)
            {
                this.owner = owner;
            }
            
            public void initialValue(Value value)
            {
                
            }
            
            public void valueChangedWriteLocked(Value value, ValueChange change, GaltaVan.Util.AbsTime time)
            {
                
            }
            
            public void valueChanged(Value value, ValueChange change, GaltaVan.Util.AbsTime time)
            {
                // Changes are matched by reference: the samples data set triggers a tab rebuild,
                // the change-user list triggers a modified-by refresh, and anything else is
                // ignored.
                if (value == owner.expInfo.SampleInfosDataSet)
                    owner.UpdateSamplesPages();
                else if (value == owner.changeUsers)
                    owner.UpdateChangeUsers();
            }
        }

        /// <summary>
        /// Tab for one sample key. AddSample queues samples and LayoutSamples commits them. With
        /// several samples, a multi-select list becomes the tab's drop-down and the selected
        /// samples are shown together; with one, any list is removed and that sample is shown.
        /// </summary>
        private class SamplePage: TabPage
        {
            private ExperimentInfoForm owner;
            
            private DroppedDownMultiSelectListBox samplesListBox;
            private ExperimentInfoForm.SampleInfo[] sampleInfos;
            private Panel samplePanel;
            private DataSetLayout currentSamplesLayout;
            private bool updatingSamplesList;
            private ArrayList newSampleInfos = new ArrayList();
            
            internal SamplePage(ExperimentInfoForm owner)
            {
                this.owner = owner;
                samplePanel = new Panel();
                samplePanel.Dock = DockStyle.Fill;
                Controls.Add(samplePanel);
            }
            
            internal void AddSample(ExperimentInfoForm.SampleInfo sampleInfo)
            {
                newSampleInfos.Add(sampleInfo);
            }

            internal void LayoutSamples()
            {
                // Takes the queued samples and empties the queue, so the next rebuild starts from
                // nothing.
                sampleInfos = (ExperimentInfoForm.SampleInfo[])
                    newSampleInfos.ToArray(typeof(ExperimentInfoForm.SampleInfo));

                newSampleInfos.Clear();

                // UpdateSamplesPages creates a page only when it adds a sample, so from there the
                // count is at least one.
                if (sampleInfos.Length > 0)
                {
                    if (sampleInfos.Length > 1)
                    {
                        if (samplesListBox == null)
                        {
                            samplesListBox = new DroppedDownMultiSelectListBox();
                            samplesListBox.SelectedIndexChanged += new EventHandler(samplesListBox_SelectedIndexChanged);

                            // Parent is the tab control only once the page has been inserted,
                            // which is why LayoutSamples runs after the tabs are added.
                            DropDownTabControl ddtc = this.Parent as DropDownTabControl;

                            if (ddtc != null)
                            {
                                ddtc.SetDropDownControl(this, samplesListBox);
                            }
                        }

                        samplesListBox.Items.Clear();
                        samplesListBox.Items.AddRange(sampleInfos);
                        // Suppresses the selection handler while the selection is set in code, so
                        // the layout is rebuilt once below and not once per item.
                        updatingSamplesList = true;
                        samplesListBox.BeginUpdate();

                        for (int i = 0; i < samplesListBox.Items.Count; i++)
                            samplesListBox.SetSelected(i, i == 0);

                        samplesListBox.EndUpdate();
                        updatingSamplesList = false;

                        UpdateSamplesSelection();
                    }
                    else
                    {
                        if (samplesListBox != null)
                        {
                            DropDownTabControl ddtc = this.Parent as DropDownTabControl;
                            
                            if (ddtc != null)
                            {
                                ddtc.SetDropDownControl(this, null);
                            }
                            
                            samplesListBox.Dispose();
                            samplesListBox.SelectedIndexChanged -= new EventHandler(samplesListBox_SelectedIndexChanged);
                            samplesListBox = null;
                        }
                        
                        UpdateSamplesSelection();
                    }
                }
            }

            /// <summary>
            /// Without a list box (a single sample), every sample counts as selected.
            /// </summary>
            private ExperimentInfoForm.SampleInfo[] GetSelectedSamples()
            {
                if (samplesListBox == null)
                {
                    return sampleInfos;
                }
                
                ExperimentInfoForm.SampleInfo[] selectedSamplesInfos = 
                    new ExperimentInfoForm.SampleInfo[samplesListBox.SelectedItems.Count];
                samplesListBox.SelectedItems.CopyTo(selectedSamplesInfos, 0);
                return selectedSamplesInfos;
            }
            
            /// <summary>
            /// Replaces the panel contents with one DataSetLayout over all the given samples and
            /// sets the tab text from their names. An empty array leaves the panel empty.
            /// </summary>
            private void UpdateSamplesSelection(ExperimentInfoForm.SampleInfo[] samples)
            {
                if (currentSamplesLayout != null)
                {
                    currentSamplesLayout.Stop();
                    currentSamplesLayout = null;
                }

                samplePanel.Visible = false;
                samplePanel.SuspendLayout();

                int i = samplePanel.Controls.Count;

                // Walks backwards because each disposed control leaves samplePanel.Controls, which
                // shifts the later indices.
                while (--i >= 0)
                {
                    samplePanel.Controls[i].Dispose();
                }
                
                string[] sampleNames = new string[samples.Length];

                if (samples.Length > 0)
                {
                    DataSet[] sampleDataSets = new DataSet[samples.Length];
                    
                    for (int j = 0; j < samples.Length; j++)
                    {
                        sampleDataSets[j] = samples[j].dataSet;
                        sampleNames[j] = samples[j].name; 
                    }

                    currentSamplesLayout = new DataSetLayout(sampleDataSets, samplePanel);

                    // Set read only to false to allow sample to be edited
                    // even when the whole experiment is readonly.
                    currentSamplesLayout.IsReadonly = false;
                    currentSamplesLayout.SetCheckout(owner.checkoutHandler);
                    currentSamplesLayout.Start();
                }
                
                samplePanel.ResumeLayout();
                samplePanel.Visible = true;

                string title = NumericStringsMerger.MergeNumericStrings(sampleNames);
                
                // Assigns only on a real change, so an unchanged title does not trigger a text
                // update.
                if (Text != title)
                    Text = title;
            }

            private void UpdateSamplesSelection()
            {
                UpdateSamplesSelection(GetSelectedSamples());
            }

            private void samplesListBox_SelectedIndexChanged(object sender, EventArgs e)
            {
                if (updatingSamplesList)
                {
                    return;
                }

                DroppedDownMultiSelectListBox ddmslb = (DroppedDownMultiSelectListBox) sender;
                
                ExperimentInfoForm.SampleInfo[] selectedSamples = 
                    new ExperimentInfoForm.SampleInfo[ddmslb.SelectedItems.Count];
                ddmslb.SelectedItems.CopyTo(selectedSamples, 0);
                UpdateSamplesSelection(selectedSamples);
            }
            
            /// <summary>
            /// Stops the sample layout; the list box is detached and disposed only while the page
            /// still sits in a DropDownTabControl.
            /// </summary>
            protected override void Dispose(bool disposing)
            {
                if(disposing)
                {
                    if (currentSamplesLayout != null)
                    {
                        currentSamplesLayout.Stop();
                        currentSamplesLayout = null;
                    }

                    if (samplesListBox != null)
                    {
                        DropDownTabControl ddtc = this.Parent as DropDownTabControl;
                        
                        if (ddtc != null)
                        {
                            ddtc.SetDropDownControl(this, null);
                            samplesListBox.Dispose();
                            samplesListBox = null;
                        }
                    }
                }
                
                base.Dispose(disposing);
            }
        }

        /// <summary>
        /// Current change-user list from the data set, or null when it is missing or not a string
        /// vector.
        /// </summary>
        StringVectorValue changeUsers;

        /// <summary>
        /// Enables the subproject field once a project is entered. It disables the field again only
        /// when both project and subproject are empty, so an existing subproject stays editable.
        /// </summary>
        private void UpdateProjectEdits()
        {
            if (projectEdit.Text.Length > 0)
            {
                subProjectEdit.Enabled = true;
                subProjectLabel.Enabled = true;
            }
            else
            {
                if (subProjectEdit.Enabled && subProjectEdit.Text.Length == 0)
                {
                    subProjectEdit.Enabled = false;
                    subProjectLabel.Enabled = false;
                }
            }
        }

        /// <summary>
        /// Layout of the "general" sub-data set on the General tab; it is stopped and replaced by
        /// SetDataSet and stopped on Dispose.
        /// </summary>
        GaltaVan.LabAssistant.UI.DataSets.DataSetLayout generalLayout;
        /// <summary>
        /// True between OnShow and OnHide; sample rebuilds and subscriptions depend on it.
        /// </summary>
        bool shown = false;
        /// <summary>
        /// Set when a sample rebuild was requested while hidden.
        /// </summary>
        private bool needSamplesUpdate = false;

        /// <summary>
        /// Designer layout. Each subscriber edit binds through DataSetKey to a path in the
        /// experiment data set. The tabs are added as General, Sample, Administrative, so the
        /// sample slot starts at index 1.
        /// </summary>
        private void InitializeComponent()
        {
            this.mailEdit = new SubscriberTextEdit();
            this.subProjectEdit = new SubscriberTextEdit();
            this.samplePage = new TabPage();
            this.infoPages = new DropDownTabControl();
            this.advancedPage = new TabPage();
            this.advancedPanel = new Panel();
            this.panel1 = new Panel();
            this.subscriberDateTimePickerEnd = new SubscriberDateTimePicker();
            this.subscriberDateTimePickerStart = new SubscriberDateTimePicker();
            this.groupBox3 = new GroupBox();
            this.label26 = new Label();
            this.label25 = new Label();
            this.admPage = new TabPage();
            this.modifiedByLabel = new Label();
            this.modifiedByEdit = new TextBox();
            this.groupBox1 = new GroupBox();
            this.subProjectLabel = new Label();
            this.projectEdit = new SubscriberTextEdit();
            this.label27 = new Label();
            this.label19 = new Label();
            this.faxEdit = new SubscriberTextEdit();
            this.phoneEdit = new SubscriberTextEdit();
            this.addressEdit = new SubscriberTextEdit();
            this.departmentEdit = new SubscriberTextEdit();
            this.organisationEdit = new SubscriberTextEdit();
            this.label10 = new Label();
            this.label9 = new Label();
            this.label8 = new Label();
            this.label7 = new Label();
            this.label6 = new Label();
            this.label5 = new Label();
            this.editOperator = new SubscriberTextEdit();
            this.infoPages.SuspendLayout();
            this.advancedPage.SuspendLayout();
            this.panel1.SuspendLayout();
            this.admPage.SuspendLayout();
            this.SuspendLayout();
            // 
            // mailEdit
            // 
            this.mailEdit.DataSetKey = "administrative.eMail";
            this.mailEdit.Location = new Point(140, 302);
            this.mailEdit.Name = "mailEdit";
            this.mailEdit.Size = new Size(182, 20);
            this.mailEdit.Subscribe = true;
            this.mailEdit.TabIndex = 18;
            this.mailEdit.Text = "";
            this.mailEdit.Value = null;
            this.mailEdit.ValueTransfer = ValueTransfer.Immediate;
            // 
            // subProjectEdit
            // 
            this.subProjectEdit.DataSetKey = "administrative.subProject";
            this.subProjectEdit.Enabled = false;
            this.subProjectEdit.Location = new Point(138, 34);
            this.subProjectEdit.Name = "subProjectEdit";
            this.subProjectEdit.Size = new Size(226, 20);
            this.subProjectEdit.Subscribe = true;
            this.subProjectEdit.TabIndex = 3;
            this.subProjectEdit.Text = "";
            this.subProjectEdit.Value = null;
            this.subProjectEdit.ValueTransfer = ValueTransfer.Immediate;
            this.subProjectEdit.Visible = false;
            this.subProjectEdit.TextChanged += new EventHandler(this.subProjectEdit_TextChanged);
            // 
            // samplePage
            // 
            this.samplePage.Location = new Point(4, 22);
            this.samplePage.Name = "samplePage";
            this.samplePage.Size = new Size(601, 359);
            this.samplePage.TabIndex = 1;
            this.samplePage.Text = "Sample";
            // 
            // infoPages
            // 
            this.infoPages.Controls.Add(this.advancedPage);
            this.infoPages.Controls.Add(this.samplePage);
            this.infoPages.Controls.Add(this.admPage);
            this.infoPages.Dock = DockStyle.Fill;
            this.infoPages.Location = new Point(0, 0);
            this.infoPages.Name = "infoPages";
            this.infoPages.SelectedIndex = 0;
            this.infoPages.Size = new Size(609, 385);
            this.infoPages.TabIndex = 0;
            this.infoPages.Text = "tabControl1";
            // 
            // advancedPage
            // 
            this.advancedPage.Controls.Add(this.advancedPanel);
            this.advancedPage.Controls.Add(this.panel1);
            this.advancedPage.Location = new Point(4, 22);
            this.advancedPage.Name = "advancedPage";
            this.advancedPage.Size = new Size(601, 359);
            this.advancedPage.TabIndex = 0;
            this.advancedPage.Text = "General";
            // 
            // advancedPanel
            // 
            this.advancedPanel.Dock = DockStyle.Fill;
            this.advancedPanel.Location = new Point(0, 70);
            this.advancedPanel.Name = "advancedPanel";
            this.advancedPanel.Size = new Size(601, 289);
            this.advancedPanel.TabIndex = 1;
            // 
            // panel1
            // 
            this.panel1.Controls.Add(this.subscriberDateTimePickerEnd);
            this.panel1.Controls.Add(this.subscriberDateTimePickerStart);
            this.panel1.Controls.Add(this.groupBox3);
            this.panel1.Controls.Add(this.label26);
            this.panel1.Controls.Add(this.label25);
            this.panel1.Dock = DockStyle.Top;
            this.panel1.Location = new Point(0, 0);
            this.panel1.Name = "panel1";
            this.panel1.Size = new Size(601, 70);
            this.panel1.TabIndex = 0;
            this.panel1.Text = "panel1";
            // 
            // subscriberDateTimePickerEnd
            // 
            this.subscriberDateTimePickerEnd.CustomFormat = "MMM dd, yyyy H:mm:ss";
            this.subscriberDateTimePickerEnd.DataSetKey = "endTime";
            this.subscriberDateTimePickerEnd.Format = DateTimePickerFormat.Custom;
            this.subscriberDateTimePickerEnd.Location = new Point(108, 34);
            this.subscriberDateTimePickerEnd.Modified = false;
            this.subscriberDateTimePickerEnd.Name = "subscriberDateTimePickerEnd";
            this.subscriberDateTimePickerEnd.ReadOnly = true;
            this.subscriberDateTimePickerEnd.ReadOnlyDefault = false;
            this.subscriberDateTimePickerEnd.ShowCheckBox = true;
            this.subscriberDateTimePickerEnd.Size = new Size(226, 20);
            this.subscriberDateTimePickerEnd.Subscribe = true;
            this.subscriberDateTimePickerEnd.TabIndex = 3;
            this.subscriberDateTimePickerEnd.TabStop = false;
            // 
            // subscriberDateTimePickerStart
            // 
            this.subscriberDateTimePickerStart.CustomFormat = "MMM dd, yyyy H:mm:ss";
            this.subscriberDateTimePickerStart.DataSetKey = "startTime";
            this.subscriberDateTimePickerStart.Format = DateTimePickerFormat.Custom;
            this.subscriberDateTimePickerStart.Location = new Point(108, 10);
            this.subscriberDateTimePickerStart.Modified = false;
            this.subscriberDateTimePickerStart.Name = "subscriberDateTimePickerStart";
            this.subscriberDateTimePickerStart.ReadOnly = true;
            this.subscriberDateTimePickerStart.ReadOnlyDefault = false;
            this.subscriberDateTimePickerStart.ShowCheckBox = true;
            this.subscriberDateTimePickerStart.Size = new Size(226, 20);
            this.subscriberDateTimePickerStart.Subscribe = true;
            this.subscriberDateTimePickerStart.TabIndex = 1;
            this.subscriberDateTimePickerStart.TabStop = false;
            this.subscriberDateTimePickerStart.ValueTransfer = ValueTransfer.Immediate;
            // 
            // groupBox3
            // 
            this.groupBox3.Anchor = AnchorStyles.Top | AnchorStyles.Left | AnchorStyles.Right;
            this.groupBox3.Location = new Point(0, 62);
            this.groupBox3.Name = "groupBox3";
            this.groupBox3.Size = new Size(741, 2);
            this.groupBox3.TabIndex = 4;
            this.groupBox3.TabStop = false;
            // 
            // label26
            // 
            this.label26.Location = new Point(10, 36);
            this.label26.Name = "label26";
            this.label26.Size = new Size(90, 16);
            this.label26.TabIndex = 2;
            this.label26.Text = "Experiment end";
            // 
            // label25
            // 
            this.label25.Location = new Point(10, 14);
            this.label25.Name = "label25";
            this.label25.Size = new Size(100, 14);
            this.label25.TabIndex = 0;
            this.label25.Text = "Experiment start";
            // 
            // admPage
            // 
            this.admPage.Controls.Add(this.modifiedByLabel);
            this.admPage.Controls.Add(this.modifiedByEdit);
            this.admPage.Controls.Add(this.groupBox1);
            this.admPage.Controls.Add(this.subProjectLabel);
            this.admPage.Controls.Add(this.subProjectEdit);
            this.admPage.Controls.Add(this.projectEdit);
            this.admPage.Controls.Add(this.label27);
            this.admPage.Controls.Add(this.label19);
            this.admPage.Controls.Add(this.mailEdit);
            this.admPage.Controls.Add(this.faxEdit);
            this.admPage.Controls.Add(this.phoneEdit);
            this.admPage.Controls.Add(this.addressEdit);
            this.admPage.Controls.Add(this.departmentEdit);
            this.admPage.Controls.Add(this.organisationEdit);
            this.admPage.Controls.Add(this.label10);
            this.admPage.Controls.Add(this.label9);
            this.admPage.Controls.Add(this.label8);
            this.admPage.Controls.Add(this.label7);
            this.admPage.Controls.Add(this.label6);
            this.admPage.Controls.Add(this.label5);
            this.admPage.Controls.Add(this.editOperator);
            this.admPage.Location = new Point(4, 22);
            this.admPage.Name = "admPage";
            this.admPage.Size = new Size(601, 359);
            this.admPage.TabIndex = 2;
            this.admPage.Text = "Administrative";
            this.admPage.Click += new EventHandler(this.admPage_Click);
            // 
            // modifiedByLabel
            // 
            this.modifiedByLabel.Location = new Point(10, 94);
            this.modifiedByLabel.Name = "modifiedByLabel";
            this.modifiedByLabel.Size = new Size(128, 16);
            this.modifiedByLabel.TabIndex = 21;
            this.modifiedByLabel.Text = "Experiment modified by:";
            // 
            // modifiedByEdit
            // 
            this.modifiedByEdit.Anchor = AnchorStyles.Top | AnchorStyles.Left | AnchorStyles.Right;
            this.modifiedByEdit.Location = new Point(140, 94);
            this.modifiedByEdit.Name = "modifiedByEdit";
            this.modifiedByEdit.ReadOnly = true;
            this.modifiedByEdit.Size = new Size(456, 20);
            this.modifiedByEdit.TabIndex = 22;
            this.modifiedByEdit.Text = "";
            // 
            // groupBox1
            // 
            this.groupBox1.Anchor = AnchorStyles.Top | AnchorStyles.Left | AnchorStyles.Right;
            this.groupBox1.Location = new Point(0, 66);
            this.groupBox1.Name = "groupBox1";
            this.groupBox1.Size = new Size(761, 2);
            this.groupBox1.TabIndex = 4;
            this.groupBox1.TabStop = false;
            // 
            // subProjectLabel
            // 
            this.subProjectLabel.Enabled = false;
            this.subProjectLabel.Location = new Point(8, 38);
            this.subProjectLabel.Name = "subProjectLabel";
            this.subProjectLabel.Size = new Size(68, 16);
            this.subProjectLabel.TabIndex = 2;
            this.subProjectLabel.Text = "Subproject:";
            this.subProjectLabel.Visible = false;
            // 
            // projectEdit
            // 
            this.projectEdit.Anchor = AnchorStyles.Top | AnchorStyles.Left | AnchorStyles.Right;
            this.projectEdit.DataSetKey = "administrative.project";
            this.projectEdit.Location = new Point(138, 10);
            this.projectEdit.Name = "projectEdit";
            this.projectEdit.Size = new Size(456, 20);
            this.projectEdit.Subscribe = true;
            this.projectEdit.TabIndex = 1;
            this.projectEdit.Text = "";
            this.projectEdit.Value = null;
            this.projectEdit.ValueTransfer = ValueTransfer.Immediate;
            this.projectEdit.TextChanged += new EventHandler(this.projectEdit_TextChanged);
            // 
            // label27
            // 
            this.label27.Location = new Point(10, 14);
            this.label27.Name = "label27";
            this.label27.Size = new Size(44, 16);
            this.label27.TabIndex = 0;
            this.label27.Text = "Project:";
            // 
            // label19
            // 
            this.label19.Location = new Point(10, 70);
            this.label19.Name = "label19";
            this.label19.Size = new Size(70, 16);
            this.label19.TabIndex = 5;
            this.label19.Text = "Operator:";
            // 
            // faxEdit
            // 
            this.faxEdit.DataSetKey = "administrative.fax";
            this.faxEdit.Location = new Point(140, 278);
            this.faxEdit.Name = "faxEdit";
            this.faxEdit.Size = new Size(182, 20);
            this.faxEdit.Subscribe = true;
            this.faxEdit.TabIndex = 16;
            this.faxEdit.Text = "";
            this.faxEdit.Value = null;
            this.faxEdit.ValueTransfer = ValueTransfer.Immediate;
            // 
            // phoneEdit
            // 
            this.phoneEdit.DataSetKey = "administrative.phone";
            this.phoneEdit.Location = new Point(140, 254);
            this.phoneEdit.Name = "phoneEdit";
            this.phoneEdit.Size = new Size(182, 20);
            this.phoneEdit.Subscribe = true;
            this.phoneEdit.TabIndex = 14;
            this.phoneEdit.Text = "";
            this.phoneEdit.Value = null;
            this.phoneEdit.ValueTransfer = ValueTransfer.Immediate;
            // 
            // addressEdit
            // 
            this.addressEdit.DataSetKey = "administrative.address";
            this.addressEdit.Location = new Point(140, 174);
            this.addressEdit.Multiline = true;
            this.addressEdit.Name = "addressEdit";
            this.addressEdit.Size = new Size(182, 74);
            this.addressEdit.Subscribe = true;
            this.addressEdit.TabIndex = 12;
            this.addressEdit.Text = "";
            this.addressEdit.Value = null;
            this.addressEdit.ValueTransfer = ValueTransfer.Immediate;
            // 
            // departmentEdit
            // 
            this.departmentEdit.DataSetKey = "administrative.department";
            this.departmentEdit.Location = new Point(140, 148);
            this.departmentEdit.Name = "departmentEdit";
            this.departmentEdit.Size = new Size(182, 20);
            this.departmentEdit.Subscribe = true;
            this.departmentEdit.TabIndex = 10;
            this.departmentEdit.Text = "";
            this.departmentEdit.Value = null;
            this.departmentEdit.ValueTransfer = ValueTransfer.Immediate;
            // 
            // organisationEdit
            // 
            this.organisationEdit.DataSetKey = "administrative.organisation";
            this.organisationEdit.Location = new Point(140, 122);
            this.organisationEdit.Name = "organisationEdit";
            this.organisationEdit.Size = new Size(182, 20);
            this.organisationEdit.Subscribe = true;
            this.organisationEdit.TabIndex = 8;
            this.organisationEdit.Text = "";
            this.organisationEdit.Value = null;
            this.organisationEdit.ValueTransfer = ValueTransfer.Immediate;
            // 
            // label10
            // 
            this.label10.Location = new Point(10, 306);
            this.label10.Name = "label10";
            this.label10.Size = new Size(100, 14);
            this.label10.TabIndex = 17;
            this.label10.Text = "&E-mail:";
            // 
            // label9
            // 
            this.label9.Location = new Point(10, 282);
            this.label9.Name = "label9";
            this.label9.Size = new Size(100, 14);
            this.label9.TabIndex = 15;
            this.label9.Text = "&Fax:";
            // 
            // label8
            // 
            this.label8.Location = new Point(10, 258);
            this.label8.Name = "label8";
            this.label8.Size = new Size(100, 16);
            this.label8.TabIndex = 13;
            this.label8.Text = "&Phone:";
            // 
            // label7
            // 
            this.label7.Location = new Point(10, 150);
            this.label7.Name = "label7";
            this.label7.Size = new Size(100, 18);
            this.label7.TabIndex = 9;
            this.label7.Text = "&Department:";
            // 
            // label6
            // 
            this.label6.Location = new Point(10, 176);
            this.label6.Name = "label6";
            this.label6.Size = new Size(48, 16);
            this.label6.TabIndex = 11;
            this.label6.Text = "&Address:";
            // 
            // label5
            // 
            this.label5.Location = new Point(10, 124);
            this.label5.Name = "label5";
            this.label5.Size = new Size(126, 23);
            this.label5.TabIndex = 7;
            this.label5.Text = "&Organisation/company:";
            // 
            // editOperator
            // 
            this.editOperator.DataSetKey = "administrative.operator";
            this.editOperator.Location = new Point(140, 70);
            this.editOperator.Name = "editOperator";
            this.editOperator.ReadOnly = true;
            this.editOperator.ReadOnlyDefault = true;
            this.editOperator.Size = new Size(182, 20);
            this.editOperator.Subscribe = true;
            this.editOperator.TabIndex = 20;
            this.editOperator.Text = "";
            this.editOperator.ValueTransfer = ValueTransfer.Immediate;
            // 
            // ExperimentInfoForm
            // 
            this.AutoScaleBaseSize = new Size(5, 13);
            this.ClientSize = new Size(609, 385);
            this.Controls.Add(this.infoPages);
            this.MaximizeBox = false;
            this.MinimizeBox = false;
            this.Name = "ExperimentInfoForm";
            this.Text = "ExperimentInfoForm";
            this.infoPages.ResumeLayout(false);
            this.advancedPage.ResumeLayout(false);
            this.panel1.ResumeLayout(false);
            this.admPage.ResumeLayout(false);
            this.ResumeLayout(false);
        }

        /// <summary>
        /// Both project text handlers keep the subproject enabled state in step with the texts.
        /// </summary>
        private void projectEdit_TextChanged(object sender, System.EventArgs e)
        {
            UpdateProjectEdits();
        }

        private void subProjectEdit_TextChanged(object sender, System.EventArgs e)
        {
            UpdateProjectEdits();
        }

        private void admPage_Click(object sender, EventArgs e)
        {
           
        }
    
    }
}
