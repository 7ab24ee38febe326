/*
 * Summarises an ampoule experiment's sample on a Windows Forms page and edits it. When the
 * experiment's "samples" data set holds exactly one sample, every subscriber control in the
 * summary panel is bound to that sample, and editors are shown for one or two components;
 * otherwise a notice panel is shown instead. OnShow subscribes to the sample's "components" vector
 * so that each change re-runs updateAmpouleInfoPage, and OnHide drops that subscription. The
 * component-count up-down adds or removes vector entries after checkout, or snaps back to the real
 * count when read-only.
 */
using System;
using System.Drawing;
using System.ComponentModel;
using System.Windows.Forms;

using GaltaVan.DataSets;

using GaltaVan.UI;
using GaltaVan.Util;
using GaltaVan.Util.Event;
using GaltaVan.LabAssistant.UI;


namespace GaltaVan.LabAssistant.Experiments.Controllers.Calorimetry.Ampoule
{
	public class AmpouleExperimentInfoForm : Form, IDisplayStateListener
	{
		
		public AmpouleExperimentInfoForm () {
			
			InitializeComponent();
		}
		
		
		protected GaltaVan.UI.RichTextLabel infoTitle;
		private System.Windows.Forms.Panel sampleSummaryPanel;


		private bool isReadonly;
		private GaltaVan.LabAssistant.UI.AcceptEventHandler checkoutHandler;
		private GaltaVan.LabAssistant.Results.ExperimentInfoForm expInfoForm;
		private GaltaVan.DataSets.DataSet dataSet;
		private System.ComponentModel.Container components = null;
		private SubscriberEdit subscriberEdit2;
		/// <summary>
		/// Listens to one components vector through a MainThreadListener wrapper and refreshes the
		/// owner page; only valueChanged acts. Stop must be called before the subscriber is
		/// discarded, which OnHide does.
		/// </summary>
		sealed class ComponentsSubscriber : ValueSubscriber, IEventListener {
			AmpouleExperimentInfoForm owner;
			internal VectorValue components;
			
			internal ComponentsSubscriber (AmpouleExperimentInfoForm owner, VectorValue components) {
				this.owner = owner;
				this.components = components;
				components.subscribe (new MainThreadListener (this));
			}
			
			
			internal void Stop () {
				components.unSubscribe (this);
			}

			
			public void initialValue (Value value) {
				
			}

			public void valueChangedWriteLocked (
				Value value,
			    ValueChange change,
			    AbsTime time
			    ) {
				
			}

			public void valueChanged (
				Value value,
			    ValueChange change,
			    AbsTime time
			    ) {
				// Notifications about any other value are ignored.
				if (value == components) 
					owner.updateAmpouleInfoPage ();
			}
		}
		ComponentsSubscriber componentsSubscriber = null;
		System.Windows.Forms.Panel noComponentEditPanel;
		RichTextLabel richTextLabel13;
		System.Windows.Forms.Label label6;
		System.Windows.Forms.Label label10;
		private SubscriberComboBox subscriberComboBox1;
		System.Windows.Forms.Label label9;
		System.Windows.Forms.Label label8;
		System.Windows.Forms.GroupBox secondComponentGroup;
		System.Windows.Forms.Label label1;
		System.Windows.Forms.Label label2;
		private SubscriberComboBox comboBox1;
		System.Windows.Forms.Label label4;
		System.Windows.Forms.Label label5;
		System.Windows.Forms.Label label7;
		private SubscriberEdit subscriberEdit1;
		private SubscriberTextEdit subscriberTextEdit2;
		private SubscriberTextEdit subscriberTextEdit3;
		private SubscriberTextEdit subscriberTextEdit4;
		System.Windows.Forms.GroupBox firstComponentGroup;
		SubscriberEdit subscriberEdit4;
		System.Windows.Forms.Label label15;
		SubscriberTextEdit subscriberTextEdit1;
		System.Windows.Forms.Label label14;
		SubscriberTextEdit subscriberTextEdit5;
		SubscriberTextEdit subscriberTextEdit6;
		System.Windows.Forms.NumericUpDown numComponentsUpDown;
		private SubscriberTextEdit subscriberTextEdit8;
		private System.Windows.Forms.Label label13;
		private System.Windows.Forms.Label label11;
		private System.Windows.Forms.Panel noSampleSummaryPanel;
		RichTextLabel richTextLabel1;
		/// <summary>
		/// Guards OnShow and OnHide so a repeated call neither subscribes twice nor stops a
		/// subscriber that was never started.
		/// </summary>
		bool shown = false;


		public AmpouleExperimentInfoForm (GaltaVan.DataSets.RootedValue rv,
		                                  bool isReadonly,
		                                  GaltaVan.LabAssistant.UI.AcceptEventHandler checkoutHandler
		                                  )
			: this () {
			
			this.isReadonly = isReadonly;
			this.checkoutHandler = checkoutHandler;
			
			expInfoForm =
				GaltaVan.LabAssistant.Results.ExperimentInfoForm.appendDefaultPages
				(this, isReadonly, checkoutHandler); 
			// The summary panel's controls, with all their children, get a read-only default of
			// false and the same checkout handler.
			GaltaVan.LabAssistant.UI.SubscriberUIUtil.SetIsReadonlyDefaultRecursive (sampleSummaryPanel, false);
			GaltaVan.LabAssistant.UI.SubscriberUIUtil.SetCheckoutRecursive (sampleSummaryPanel, checkoutHandler);
			numComponentsUpDown.ReadOnly = isReadonly;
			
			// Runs last because SetDataSet calls expInfoForm, which is assigned above.
			SetDataSet (rv);
		}
		
		
		private void SetDataSet (RootedValue rv) {
			dataSet = rv.Value as DataSet;
			
			
			expInfoForm.SetDataSet (rv);
			DataSet sampleDataSet = GetSingleSample ();
			// With zero or several samples the panel's controls get no value provider, and
			// updateAmpouleInfoPage hides the panel.
			if (sampleDataSet != null) {
				DataSetValueProvider valueProvider =
					sampleDataSet == null ?  null :
					new DataSetValueProvider (sampleDataSet);
				
				SetMultiValueProvider (valueProvider, sampleSummaryPanel);
			}
		}
		
		
		/// <summary>
		/// Walks the control tree depth-first, so nested group boxes inside the panel are bound
		/// too.
		/// </summary>
		void SetMultiValueProvider (DataSetValueProvider valueProvider,
		                            Control ctrl) {
			ISubscriberControl subscriberCtrl = ctrl as ISubscriberControl;
			if (subscriberCtrl != null)
				subscriberCtrl.MultiValueProvider = valueProvider;
			for (int i = 0; i < ctrl.Controls.Count; i ++)
				SetMultiValueProvider (valueProvider, ctrl.Controls [i]);
		}
		

		/// <summary>
		/// Returns the sample only when "samples" has exactly one key; for example, two samples
		/// give null.
		/// </summary>
		DataSet GetSingleSample () {
			
			using (dataSet.Lock (1)) {
				DataSet samples = dataSet.getValueWeak ("samples") as DataSet;
				if (samples != null && samples.Count == 1) {
					string key = samples.getKeys () [0];
					return samples.getValueWeak (key) as DataSet;
				}
			}
			return null;
		}
		
		
		VectorValue GetSingleComponents () {
			using (dataSet.Lock (1)) {
				DataSet sample = GetSingleSample();
				if (sample != null) {
					return sample.getValueWeak ("components") as VectorValue;
				}
			}
			return null;
		}
		
		
		/// <summary>
		/// Chooses which panels show from the component count. Example: 1 shows only the first
		/// group; 2 shows both groups; 3 shows the notice panel and sets the up-down to 3. With 0,
		/// all three are hidden and the up-down is left alone.
		/// </summary>
		protected void updateAmpouleInfoPage () {
			try {
				DataSet sample = GetSingleSample();
				if (sample != null) {
					sampleSummaryPanel.Visible = true;
					noSampleSummaryPanel.Visible = false;
					VectorValue components = sample.getValueWeak ("components") as VectorValue;
					if (components != null) {
						int numComponents =  components.Count;
						// The up-down's Minimum is 1, so a count of 0 is skipped rather than
						// assigned. Assigning a new value raises ValueChanged. The handler then
						// finds the count already equal and changes nothing.
						if (numComponents >= numComponentsUpDown.Minimum)
							numComponentsUpDown.Value = numComponents;
						noComponentEditPanel.Visible = (numComponents > 2);
						if (numComponents == 1 || numComponents == 2) {
							firstComponentGroup.Visible = true;
						} else {     	
							firstComponentGroup.Visible = false;
						}
						if (numComponents == 2) {
							secondComponentGroup.Visible = true;
						} else {
							secondComponentGroup.Visible = false;
						}
					} else {
						// A sample without a components vector gets the notice panel and no
						// component editors.
						noComponentEditPanel.Visible = true;
						firstComponentGroup.Visible = false;
						secondComponentGroup.Visible = false;
					}
				} else {
					sampleSummaryPanel.Visible = false;
					noSampleSummaryPanel.Visible = true;
				}
			} catch (DataSetException e) {
				Unexpected.exception (e);
			}
		}
		
		
		void IDisplayStateListener.OnShow () {
			
			if (shown)
				return;
			shown = true;
			
			try {
				VectorValue components = GetSingleComponents();
				// Only one subscriber exists at a time; it is created only when a single sample
				// with a components vector exists at show time.
				if (components != null && componentsSubscriber == null) {
					componentsSubscriber = new ComponentsSubscriber (this, components);
				}
				
				updateAmpouleInfoPage();
			} catch (DataSetException e) {
				Unexpected.exception (e);
			}
		}
		
		
		void IDisplayStateListener.OnHide () {
			if (!shown)
				return;
			shown = false;
			
			if (componentsSubscriber != null) {
				componentsSubscriber.Stop();
				componentsSubscriber = null;
			}
		}


		protected override void Dispose( bool disposing ) {
			if( disposing ) {
				// Detaches the handler added in InitializeComponent before the controls are
				// disposed.
				numComponentsUpDown.ValueChanged -= 
					new EventHandler (numComponentsUpDown_upDownChanged);
				if (components != null)
					components.Dispose ();
			}
			
			base.Dispose( disposing );
		}
		
		
		void numComponentsUpDown_upDownChanged (object source, EventArgs e) {
			try {
				VectorValue components = GetSingleComponents();
				// In read-only mode any user change is undone by writing back the vector's actual
				// count.
				if (isReadonly) {
					// Reset value since this is read-only
					if (components != null) {
						int numComponents =  components.Count;
						if (numComponents >= numComponentsUpDown.Minimum)
							numComponentsUpDown.Value = numComponents;
					}
				} else {
					if (checkoutHandler != null) {
						// Checkout runs before the first edit. After it succeeds, the handler is
						// cleared, so later changes go straight to the vector.
						bool ok = checkoutHandler (this, EventArgs.Empty);
						if (!ok)
							return;
						checkoutHandler = null;
					}
					if (components != null) {
						// Example: with 1 entry and the up-down at 3, addVectorEntry runs twice.
						if (components.Count < numComponentsUpDown.Value) {
							for (int i = components.Count; i < numComponentsUpDown.Value; i ++)
								InfoCollectionManager.addVectorEntry (components);
						} else {
							while (components.Count > numComponentsUpDown.Value) {
								// Stops as soon as a removal fails, so the loop cannot spin when
								// the count will not drop.
								if (!InfoCollectionManager.removeVectorEntry (components))
									break;
							}
						}
					}
				}
			} catch (DataSetException ex) {
				Unexpected.exception (ex);
			}
		}
        
		
		void AmpouleExperimentInfoForm_click (object source, EventArgs e) {
			
		}
		
		
		#region Designer generated code

		/// <summary>
		/// Each subscriber control reads and writes the sample field named by its DataSetKey, such
		/// as "components[1].mass". The first group and the notice panel share one location, so
		/// visibility decides which of them appears. The no-sample panel starts hidden.
		/// </summary>
		private void InitializeComponent()
		{
            this.richTextLabel13 = new GaltaVan.UI.RichTextLabel();
            this.label15 = new System.Windows.Forms.Label();
            this.label14 = new System.Windows.Forms.Label();
            this.subscriberTextEdit1 = new GaltaVan.LabAssistant.UI.SubscriberTextEdit();
            this.label10 = new System.Windows.Forms.Label();
            this.subscriberTextEdit3 = new GaltaVan.LabAssistant.UI.SubscriberTextEdit();
            this.subscriberTextEdit2 = new GaltaVan.LabAssistant.UI.SubscriberTextEdit();
            this.subscriberTextEdit5 = new GaltaVan.LabAssistant.UI.SubscriberTextEdit();
            this.subscriberTextEdit4 = new GaltaVan.LabAssistant.UI.SubscriberTextEdit();
            this.subscriberTextEdit6 = new GaltaVan.LabAssistant.UI.SubscriberTextEdit();
            this.subscriberComboBox1 = new GaltaVan.LabAssistant.UI.SubscriberComboBox();
            this.subscriberTextEdit8 = new GaltaVan.LabAssistant.UI.SubscriberTextEdit();
            this.noComponentEditPanel = new System.Windows.Forms.Panel();
            this.noSampleSummaryPanel = new System.Windows.Forms.Panel();
            this.richTextLabel1 = new GaltaVan.UI.RichTextLabel();
            this.label13 = new System.Windows.Forms.Label();
            this.secondComponentGroup = new System.Windows.Forms.GroupBox();
            this.subscriberEdit2 = new GaltaVan.LabAssistant.UI.SubscriberEdit();
            this.label11 = new System.Windows.Forms.Label();
            this.label9 = new System.Windows.Forms.Label();
            this.label8 = new System.Windows.Forms.Label();
            this.comboBox1 = new GaltaVan.LabAssistant.UI.SubscriberComboBox();
            this.firstComponentGroup = new System.Windows.Forms.GroupBox();
            this.label1 = new System.Windows.Forms.Label();
            this.label2 = new System.Windows.Forms.Label();
            this.label4 = new System.Windows.Forms.Label();
            this.label5 = new System.Windows.Forms.Label();
            this.label6 = new System.Windows.Forms.Label();
            this.subscriberEdit1 = new GaltaVan.LabAssistant.UI.SubscriberEdit();
            this.numComponentsUpDown = new System.Windows.Forms.NumericUpDown();
            this.subscriberEdit4 = new GaltaVan.LabAssistant.UI.SubscriberEdit();
            this.infoTitle = new GaltaVan.UI.RichTextLabel();
            this.label7 = new System.Windows.Forms.Label();
            this.sampleSummaryPanel = new System.Windows.Forms.Panel();
            this.noComponentEditPanel.SuspendLayout();
            this.noSampleSummaryPanel.SuspendLayout();
            this.secondComponentGroup.SuspendLayout();
            this.firstComponentGroup.SuspendLayout();
            ((System.ComponentModel.ISupportInitialize)(this.numComponentsUpDown)).BeginInit();
            this.sampleSummaryPanel.SuspendLayout();
            this.SuspendLayout();
            // 
            // richTextLabel13
            // 
            this.richTextLabel13.Location = new System.Drawing.Point(4, 10);
            this.richTextLabel13.Name = "richTextLabel13";
            this.richTextLabel13.RTF = "This page cannot be used to edit more than two components. \\line\r\nTo enter information for the components use the fields \r\nunder the \"Sample\" tab";
            this.richTextLabel13.Size = new System.Drawing.Size(368, 42);
            this.richTextLabel13.TabIndex = 0;
            this.richTextLabel13.WordWrap = true;
            // 
            // label15
            // 
            this.label15.Location = new System.Drawing.Point(0, 58);
            this.label15.Name = "label15";
            this.label15.Size = new System.Drawing.Size(104, 16);
            this.label15.TabIndex = 4;
            this.label15.Text = "Total sample mass:";
            // 
            // label14
            // 
            this.label14.Location = new System.Drawing.Point(0, 33);
            this.label14.Name = "label14";
            this.label14.Size = new System.Drawing.Size(84, 14);
            this.label14.TabIndex = 2;
            this.label14.Text = "Sample name:";
            // 
            // subscriberTextEdit1
            // 
            this.subscriberTextEdit1.DataSetKey = "name";
            this.subscriberTextEdit1.Location = new System.Drawing.Point(106, 30);
            this.subscriberTextEdit1.Name = "subscriberTextEdit1";
            this.subscriberTextEdit1.Size = new System.Drawing.Size(172, 20);
            this.subscriberTextEdit1.Subscribe = true;
            this.subscriberTextEdit1.TabIndex = 3;
            this.subscriberTextEdit1.Value = null;
            this.subscriberTextEdit1.ValueTransfer = GaltaVan.LabAssistant.UI.ValueTransfer.ToFromForm;
            // 
            // label10
            // 
            this.label10.Location = new System.Drawing.Point(8, 72);
            this.label10.Name = "label10";
            this.label10.Size = new System.Drawing.Size(100, 16);
            this.label10.TabIndex = 4;
            this.label10.Text = "Preparation:";
            // 
            // subscriberTextEdit3
            // 
            this.subscriberTextEdit3.DataSetKey = "components[0].name";
            this.subscriberTextEdit3.Location = new System.Drawing.Point(108, 94);
            this.subscriberTextEdit3.Name = "subscriberTextEdit3";
            this.subscriberTextEdit3.Size = new System.Drawing.Size(170, 20);
            this.subscriberTextEdit3.Subscribe = true;
            this.subscriberTextEdit3.TabIndex = 7;
            this.subscriberTextEdit3.Value = null;
            this.subscriberTextEdit3.ValueTransfer = GaltaVan.LabAssistant.UI.ValueTransfer.ToFromForm;
            // 
            // subscriberTextEdit2
            // 
            this.subscriberTextEdit2.DataSetKey = "components[0].preparation";
            this.subscriberTextEdit2.Location = new System.Drawing.Point(108, 70);
            this.subscriberTextEdit2.Name = "subscriberTextEdit2";
            this.subscriberTextEdit2.Size = new System.Drawing.Size(170, 20);
            this.subscriberTextEdit2.Subscribe = true;
            this.subscriberTextEdit2.TabIndex = 5;
            this.subscriberTextEdit2.Value = null;
            this.subscriberTextEdit2.ValueTransfer = GaltaVan.LabAssistant.UI.ValueTransfer.ToFromForm;
            // 
            // subscriberTextEdit5
            // 
            this.subscriberTextEdit5.DataSetKey = "components[1].name";
            this.subscriberTextEdit5.Location = new System.Drawing.Point(108, 94);
            this.subscriberTextEdit5.Name = "subscriberTextEdit5";
            this.subscriberTextEdit5.Size = new System.Drawing.Size(170, 20);
            this.subscriberTextEdit5.Subscribe = true;
            this.subscriberTextEdit5.TabIndex = 7;
            this.subscriberTextEdit5.Value = null;
            this.subscriberTextEdit5.ValueTransfer = GaltaVan.LabAssistant.UI.ValueTransfer.ToFromForm;
            // 
            // subscriberTextEdit4
            // 
            this.subscriberTextEdit4.DataSetKey = "components[0].id";
            this.subscriberTextEdit4.Location = new System.Drawing.Point(108, 118);
            this.subscriberTextEdit4.Name = "subscriberTextEdit4";
            this.subscriberTextEdit4.Size = new System.Drawing.Size(170, 20);
            this.subscriberTextEdit4.Subscribe = true;
            this.subscriberTextEdit4.TabIndex = 9;
            this.subscriberTextEdit4.Value = null;
            this.subscriberTextEdit4.ValueTransfer = GaltaVan.LabAssistant.UI.ValueTransfer.ToFromForm;
            // 
            // subscriberTextEdit6
            // 
            this.subscriberTextEdit6.DataSetKey = "components[1].id";
            this.subscriberTextEdit6.Location = new System.Drawing.Point(108, 118);
            this.subscriberTextEdit6.Name = "subscriberTextEdit6";
            this.subscriberTextEdit6.Size = new System.Drawing.Size(170, 20);
            this.subscriberTextEdit6.Subscribe = true;
            this.subscriberTextEdit6.TabIndex = 9;
            this.subscriberTextEdit6.Value = null;
            this.subscriberTextEdit6.ValueTransfer = GaltaVan.LabAssistant.UI.ValueTransfer.ToFromForm;
            // 
            // subscriberComboBox1
            // 
            this.subscriberComboBox1.DataSetKey = "components[1].physicalShape";
            this.subscriberComboBox1.DropDownWidth = 170;
            this.subscriberComboBox1.IntValue = -1;
            this.subscriberComboBox1.Location = new System.Drawing.Point(108, 44);
            this.subscriberComboBox1.Name = "subscriberComboBox1";
            this.subscriberComboBox1.ReadOnlyDefault = false;
            this.subscriberComboBox1.Size = new System.Drawing.Size(170, 21);
            this.subscriberComboBox1.Subscribe = true;
            this.subscriberComboBox1.TabIndex = 3;
            this.subscriberComboBox1.Text = "-1";
            this.subscriberComboBox1.Undefined = false;
            this.subscriberComboBox1.Value = "-1";
            this.subscriberComboBox1.ValueTransfer = GaltaVan.LabAssistant.UI.ValueTransfer.ToFromForm;
            this.subscriberComboBox1.WantReturn = false;
            // 
            // subscriberTextEdit8
            // 
            this.subscriberTextEdit8.DataSetKey = "components[1].preparation";
            this.subscriberTextEdit8.Location = new System.Drawing.Point(108, 70);
            this.subscriberTextEdit8.Name = "subscriberTextEdit8";
            this.subscriberTextEdit8.Size = new System.Drawing.Size(170, 20);
            this.subscriberTextEdit8.Subscribe = true;
            this.subscriberTextEdit8.TabIndex = 5;
            this.subscriberTextEdit8.Value = null;
            this.subscriberTextEdit8.ValueTransfer = GaltaVan.LabAssistant.UI.ValueTransfer.ToFromForm;
            // 
            // noComponentEditPanel
            // 
            this.noComponentEditPanel.Controls.Add(this.richTextLabel13);
            this.noComponentEditPanel.Location = new System.Drawing.Point(0, 80);
            this.noComponentEditPanel.Name = "noComponentEditPanel";
            this.noComponentEditPanel.Size = new System.Drawing.Size(584, 156);
            this.noComponentEditPanel.TabIndex = 2;
            this.noComponentEditPanel.Text = "panel1";
            // 
            // noSampleSummaryPanel
            // 
            this.noSampleSummaryPanel.Controls.Add(this.richTextLabel1);
            this.noSampleSummaryPanel.Location = new System.Drawing.Point(8, 58);
            this.noSampleSummaryPanel.Name = "noSampleSummaryPanel";
            this.noSampleSummaryPanel.Size = new System.Drawing.Size(580, 156);
            this.noSampleSummaryPanel.TabIndex = 1;
            this.noSampleSummaryPanel.Text = "panel1";
            this.noSampleSummaryPanel.Visible = false;
            // 
            // richTextLabel1
            // 
            this.richTextLabel1.Location = new System.Drawing.Point(2, 8);
            this.richTextLabel1.Name = "richTextLabel1";
            this.richTextLabel1.RTF = "No summary information of the samples can be presented when \r\nthere are more than one sample in the experiment. \r\nUse the \"Sample\" tabs to edit sample information.";
            this.richTextLabel1.Size = new System.Drawing.Size(368, 42);
            this.richTextLabel1.TabIndex = 0;
            this.richTextLabel1.WordWrap = true;
            // 
            // label13
            // 
            this.label13.Location = new System.Drawing.Point(8, 122);
            this.label13.Name = "label13";
            this.label13.Size = new System.Drawing.Size(100, 16);
            this.label13.TabIndex = 8;
            this.label13.Text = "Id:";
            // 
            // secondComponentGroup
            // 
            this.secondComponentGroup.Controls.Add(this.subscriberTextEdit6);
            this.secondComponentGroup.Controls.Add(this.subscriberTextEdit5);
            this.secondComponentGroup.Controls.Add(this.subscriberTextEdit8);
            this.secondComponentGroup.Controls.Add(this.subscriberEdit2);
            this.secondComponentGroup.Controls.Add(this.label13);
            this.secondComponentGroup.Controls.Add(this.label11);
            this.secondComponentGroup.Controls.Add(this.label10);
            this.secondComponentGroup.Controls.Add(this.subscriberComboBox1);
            this.secondComponentGroup.Controls.Add(this.label9);
            this.secondComponentGroup.Controls.Add(this.label8);
            this.secondComponentGroup.Location = new System.Drawing.Point(296, 78);
            this.secondComponentGroup.Name = "secondComponentGroup";
            this.secondComponentGroup.Size = new System.Drawing.Size(284, 152);
            this.secondComponentGroup.TabIndex = 7;
            this.secondComponentGroup.TabStop = false;
            this.secondComponentGroup.Text = "Second component";
            // 
            // subscriberEdit2
            // 
            this.subscriberEdit2.AllowFocus = false;
            this.subscriberEdit2.BackColor = System.Drawing.Color.Transparent;
            this.subscriberEdit2.DataSetKey = "components[1].mass";
            this.subscriberEdit2.EditColor = System.Drawing.SystemColors.Window;
            this.subscriberEdit2.Format = "000##.";
            this.subscriberEdit2.Location = new System.Drawing.Point(108, 20);
            this.subscriberEdit2.Name = "subscriberEdit2";
            this.subscriberEdit2.ReadOnlyDefault = false;
            this.subscriberEdit2.Size = new System.Drawing.Size(64, 20);
            this.subscriberEdit2.Subscribe = true;
            this.subscriberEdit2.TabIndex = 1;
            this.subscriberEdit2.TabStop = false;
            this.subscriberEdit2.UsePrefix = true;
            this.subscriberEdit2.ValueTransfer = GaltaVan.LabAssistant.UI.ValueTransfer.ToFromForm;
            // 
            // label11
            // 
            this.label11.Location = new System.Drawing.Point(8, 98);
            this.label11.Name = "label11";
            this.label11.Size = new System.Drawing.Size(78, 18);
            this.label11.TabIndex = 6;
            this.label11.Text = "Name:";
            // 
            // label9
            // 
            this.label9.Location = new System.Drawing.Point(8, 48);
            this.label9.Name = "label9";
            this.label9.Size = new System.Drawing.Size(92, 16);
            this.label9.TabIndex = 2;
            this.label9.Text = "Physical shape:";
            // 
            // label8
            // 
            this.label8.Location = new System.Drawing.Point(8, 22);
            this.label8.Name = "label8";
            this.label8.Size = new System.Drawing.Size(46, 16);
            this.label8.TabIndex = 0;
            this.label8.Text = "Mass:";
            // 
            // comboBox1
            // 
            this.comboBox1.DataSetKey = "components[0].physicalShape";
            this.comboBox1.DropDownWidth = 170;
            this.comboBox1.IntValue = -1;
            this.comboBox1.Location = new System.Drawing.Point(108, 44);
            this.comboBox1.Name = "comboBox1";
            this.comboBox1.ReadOnlyDefault = false;
            this.comboBox1.Size = new System.Drawing.Size(170, 21);
            this.comboBox1.Subscribe = true;
            this.comboBox1.TabIndex = 3;
            this.comboBox1.Text = "-1";
            this.comboBox1.Undefined = false;
            this.comboBox1.Value = "-1";
            this.comboBox1.ValueTransfer = GaltaVan.LabAssistant.UI.ValueTransfer.ToFromForm;
            this.comboBox1.WantReturn = false;
            // 
            // firstComponentGroup
            // 
            this.firstComponentGroup.Controls.Add(this.label1);
            this.firstComponentGroup.Controls.Add(this.label2);
            this.firstComponentGroup.Controls.Add(this.comboBox1);
            this.firstComponentGroup.Controls.Add(this.label4);
            this.firstComponentGroup.Controls.Add(this.label5);
            this.firstComponentGroup.Controls.Add(this.label6);
            this.firstComponentGroup.Controls.Add(this.subscriberEdit1);
            this.firstComponentGroup.Controls.Add(this.subscriberTextEdit2);
            this.firstComponentGroup.Controls.Add(this.subscriberTextEdit3);
            this.firstComponentGroup.Controls.Add(this.subscriberTextEdit4);
            this.firstComponentGroup.Location = new System.Drawing.Point(0, 80);
            this.firstComponentGroup.Name = "firstComponentGroup";
            this.firstComponentGroup.Size = new System.Drawing.Size(284, 152);
            this.firstComponentGroup.TabIndex = 6;
            this.firstComponentGroup.TabStop = false;
            this.firstComponentGroup.Text = "First component";
            // 
            // label1
            // 
            this.label1.Location = new System.Drawing.Point(8, 22);
            this.label1.Name = "label1";
            this.label1.Size = new System.Drawing.Size(46, 16);
            this.label1.TabIndex = 0;
            this.label1.Text = "Mass:";
            // 
            // label2
            // 
            this.label2.Location = new System.Drawing.Point(8, 48);
            this.label2.Name = "label2";
            this.label2.Size = new System.Drawing.Size(86, 16);
            this.label2.TabIndex = 2;
            this.label2.Text = "Physical shape:";
            // 
            // label4
            // 
            this.label4.Location = new System.Drawing.Point(8, 72);
            this.label4.Name = "label4";
            this.label4.Size = new System.Drawing.Size(100, 16);
            this.label4.TabIndex = 4;
            this.label4.Text = "Preparation:";
            // 
            // label5
            // 
            this.label5.Location = new System.Drawing.Point(8, 98);
            this.label5.Name = "label5";
            this.label5.Size = new System.Drawing.Size(78, 18);
            this.label5.TabIndex = 6;
            this.label5.Text = "Name:";
            // 
            // label6
            // 
            this.label6.Location = new System.Drawing.Point(8, 122);
            this.label6.Name = "label6";
            this.label6.Size = new System.Drawing.Size(100, 16);
            this.label6.TabIndex = 8;
            this.label6.Text = "Id:";
            // 
            // subscriberEdit1
            // 
            this.subscriberEdit1.AllowFocus = false;
            this.subscriberEdit1.BackColor = System.Drawing.Color.Transparent;
            this.subscriberEdit1.DataSetKey = "components[0].mass";
            this.subscriberEdit1.EditColor = System.Drawing.SystemColors.Window;
            this.subscriberEdit1.Format = "000##.";
            this.subscriberEdit1.Location = new System.Drawing.Point(108, 20);
            this.subscriberEdit1.Name = "subscriberEdit1";
            this.subscriberEdit1.ReadOnlyDefault = false;
            this.subscriberEdit1.Size = new System.Drawing.Size(64, 20);
            this.subscriberEdit1.Subscribe = true;
            this.subscriberEdit1.TabIndex = 1;
            this.subscriberEdit1.TabStop = false;
            this.subscriberEdit1.UsePrefix = true;
            this.subscriberEdit1.ValueTransfer = GaltaVan.LabAssistant.UI.ValueTransfer.ToFromForm;
            // 
            // numComponentsUpDown
            // 
            this.numComponentsUpDown.Location = new System.Drawing.Point(202, 4);
            this.numComponentsUpDown.Minimum = new decimal(new int[] {
            1,
            0,
            0,
            0});
            this.numComponentsUpDown.Name = "numComponentsUpDown";
            this.numComponentsUpDown.Size = new System.Drawing.Size(78, 20);
            this.numComponentsUpDown.TabIndex = 1;
            this.numComponentsUpDown.Value = new decimal(new int[] {
            1,
            0,
            0,
            0});
            this.numComponentsUpDown.ValueChanged += new System.EventHandler(this.numComponentsUpDown_upDownChanged);
            // 
            // subscriberEdit4
            // 
            this.subscriberEdit4.AllowFocus = false;
            this.subscriberEdit4.BackColor = System.Drawing.Color.Transparent;
            this.subscriberEdit4.DataSetKey = "mass";
            this.subscriberEdit4.DefaultPrefix = "m";
            this.subscriberEdit4.EditColor = System.Drawing.SystemColors.Window;
            this.subscriberEdit4.Format = "000##.";
            this.subscriberEdit4.Location = new System.Drawing.Point(106, 56);
            this.subscriberEdit4.Name = "subscriberEdit4";
            this.subscriberEdit4.ReadOnlyDefault = false;
            this.subscriberEdit4.Size = new System.Drawing.Size(64, 20);
            this.subscriberEdit4.Subscribe = true;
            this.subscriberEdit4.TabIndex = 5;
            this.subscriberEdit4.TabStop = false;
            this.subscriberEdit4.UsePrefix = true;
            this.subscriberEdit4.ValueTransfer = GaltaVan.LabAssistant.UI.ValueTransfer.ToFromForm;
            // 
            // infoTitle
            // 
            this.infoTitle.Anchor = ((System.Windows.Forms.AnchorStyles)(((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Left) 
            | System.Windows.Forms.AnchorStyles.Right)));
            this.infoTitle.Font = new System.Drawing.Font("Times New Roman", 11F);
            this.infoTitle.Location = new System.Drawing.Point(10, 10);
            this.infoTitle.Name = "infoTitle";
            this.infoTitle.RTF = "{\\b Ampoule experiment}";
            this.infoTitle.Size = new System.Drawing.Size(584, 38);
            this.infoTitle.TabIndex = 0;
            this.infoTitle.WordWrap = true;
            // 
            // label7
            // 
            this.label7.Location = new System.Drawing.Point(-2, 8);
            this.label7.Name = "label7";
            this.label7.Size = new System.Drawing.Size(182, 14);
            this.label7.TabIndex = 0;
            this.label7.Text = "Number of components in sample:";
            // 
            // sampleSummaryPanel
            // 
            this.sampleSummaryPanel.Controls.Add(this.numComponentsUpDown);
            this.sampleSummaryPanel.Controls.Add(this.secondComponentGroup);
            this.sampleSummaryPanel.Controls.Add(this.firstComponentGroup);
            this.sampleSummaryPanel.Controls.Add(this.subscriberEdit4);
            this.sampleSummaryPanel.Controls.Add(this.label15);
            this.sampleSummaryPanel.Controls.Add(this.subscriberTextEdit1);
            this.sampleSummaryPanel.Controls.Add(this.label14);
            this.sampleSummaryPanel.Controls.Add(this.label7);
            this.sampleSummaryPanel.Controls.Add(this.noComponentEditPanel);
            this.sampleSummaryPanel.Location = new System.Drawing.Point(10, 58);
            this.sampleSummaryPanel.Name = "sampleSummaryPanel";
            this.sampleSummaryPanel.Size = new System.Drawing.Size(588, 246);
            this.sampleSummaryPanel.TabIndex = 2;
            this.sampleSummaryPanel.Text = "panel1";
            // 
            // AmpouleExperimentInfoForm
            // 
            this.AutoScaleBaseSize = new System.Drawing.Size(5, 13);
            this.ClientSize = new System.Drawing.Size(599, 351);
            this.Controls.Add(this.infoTitle);
            this.Controls.Add(this.sampleSummaryPanel);
            this.Controls.Add(this.noSampleSummaryPanel);
            this.Name = "AmpouleExperimentInfoForm";
            this.Text = "AmpouleExperimentInfoFomr";
            this.Click += new System.EventHandler(this.AmpouleExperimentInfoForm_click);
            this.noComponentEditPanel.ResumeLayout(false);
            this.noSampleSummaryPanel.ResumeLayout(false);
            this.secondComponentGroup.ResumeLayout(false);
            this.secondComponentGroup.PerformLayout();
            this.firstComponentGroup.ResumeLayout(false);
            this.firstComponentGroup.PerformLayout();
            ((System.ComponentModel.ISupportInitialize)(this.numComponentsUpDown)).EndInit();
            this.sampleSummaryPanel.ResumeLayout(false);
            this.sampleSummaryPanel.PerformLayout();
            this.ResumeLayout(false);

		}
		
		#endregion
	}
}
