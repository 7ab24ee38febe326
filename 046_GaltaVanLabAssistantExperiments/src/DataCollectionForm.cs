/*
 * Modal dialog that lists, for each device interface entry with histories, a checkable list of
 * those histories, pre-checked when already extracted. Check changes are recorded in each
 * HistoryItem. OK needs at least one checked row, then starts an Executor on a lowest-priority
 * thread, which extracts newly checked histories and removes unchecked ones while a progress
 * dialog is shown modally. After that dialog closes, the UI thread waits on the executor's event
 * before closing the form. Histories that are extracted but not removable are marked with an
 * asterisk and cannot be unchecked.
 */
using System;
using GaltaVan.UI;
using GaltaVan.LabAssistant.UI;
using GaltaVan.LabAssistant.Devices;

namespace GaltaVan.LabAssistant.Experiments {
	/// <summary>
	/// Modal dialog which is used to select which device histories the user wants to collect
	/// </summary>
	public class DataCollectionForm : System.Windows.Forms.Form {
		/// <summary>
		/// Thread for creating and sending the actual command to the devices.
		/// </summary>
		class Executor {
			readonly DataCollectionForm m_owner;
			readonly SimpleProgressForm m_progressForm;
			readonly HistoryItem[] m_items;
			/// <summary>
			/// Set from the progress form's Aborted event and read between items, so an abort takes
			/// effect before the next item, never within one.
			/// </summary>
			bool m_abort;
			/// <summary>
			/// Signalled in Execute's finally block, so the UI thread waiting in okButton_click is
			/// released even if an item throws something other than InvalidOperationException.
			/// </summary>
			internal readonly GaltaVan.Util.EventSemaphore m_eventDone = new GaltaVan.Util.EventSemaphore(false);

			internal Executor(DataCollectionForm owner, GaltaVan.LabAssistant.UI.SimpleProgressForm progressForm) {
				m_owner = owner;
				m_progressForm = progressForm;
				// Works on a snapshot of the rows taken when OK is pressed.
				m_items = owner.items.ToArray();
				m_progressForm.Aborted += new System.EventHandler(m_progressForm_Aborted);
			}

			/// <summary>
			/// Only rows whose checked state differs from alreadyExtracted are touched. Progress is
			/// 100*(i+1)/n, so 4 rows report 25, 50, 75 and 100.
			/// </summary>
			internal void Execute(){
				try {
					m_progressForm.setPercent(0f);
					for (int i = 0; i < m_items.Length; i++) {
						if (m_abort)
							break;
						HistoryItem item = m_items[i];
						bool @checked = item._checked;
						if (@checked != item.alreadyExtracted) {
							try {
								if (@checked) {
									// start to extract the history
									string heritage = (item.entry.DeviceInterface.GetHistoryHeritage(item.history));
									item.entry.Accessor.AddExtractedHistory(item.history, null, new ColumnExtractionSpecifier(item.history), heritage, GaltaVan.Util.AbsTime.Undefined, false, true, true);
								} else {
									// stop to extract the history
									item.entry.Accessor.RemoveHistory(item.history);
								}
							} catch (InvalidOperationException) {
								// A history toggling mismatches with the accessor.
								// The system itself might have modified the accessor's history list.
								// It does not matter - history list will be updated soon.
							}
						}
						m_progressForm.setPercent((float) (100d * (i + 1) / m_items.Length));
					}
				} finally {
					// Closing the progress form first lets the UI thread return from ShowDialog;
					// it then waits on m_eventDone.
					m_progressForm.ForceClose();
					m_eventDone.SetLasting();
				}
			}

			void m_progressForm_Aborted(object sender, EventArgs e){
				m_abort = true;
			}
		}
		/// <summary>
		/// One row in the form: a history which can be toggled on/off
		/// </summary>
		sealed class HistoryItem {
			internal Experiment.DeviceInterfaceEntry entry;
			internal string history;
			internal bool alreadyExtracted;
			/// <summary>
			/// Starts equal to alreadyExtracted, so a row the user never touches is skipped by
			/// Execute.
			/// </summary>
			internal bool _checked;

			internal HistoryItem(Experiment.DeviceInterfaceEntry entry, string history, bool alreadyExtracted){
				this.entry = entry;
				this.history = history;
				this.alreadyExtracted = alreadyExtracted;
				this._checked = alreadyExtracted;
			}

			/// <summary>
			/// This is the text the CheckedListBox shows: the localized name followed by the unique
			/// value name in brackets.
			/// </summary>
			public override string ToString() {
				DeviceInterface deviceInterface = entry.DeviceInterface;
				string localized = deviceInterface.getLocalizedHistoryName(history);
				string s = localized + " [" + Experiment.getUniqueValueName(localized, deviceInterface) + "]";
				if (alreadyExtracted && !entry.Accessor.IsHistoryRemovable(history))
					// an asterisk precedes names of histories which must not be removed
					return "*" + s;
				else
					return s;
			}
		}

		/// <summary>
		/// The list of <see cref="HistoryItem"/>.
		/// </summary>
		System.Collections.Generic.List<HistoryItem> items = new System.Collections.Generic.List<HistoryItem>();

		System.ComponentModel.Container components;
		System.Windows.Forms.GroupBox selectGroup;
		System.Windows.Forms.Button okButton;
		System.Windows.Forms.Button cancelButton;
		NonWeirdoScrollingPanel selectPanel;
		GaltaVan.UI.Layouts.GridFlowLayout gridFlowLayout;

		/// <summary>
		/// Entries whose history list is null or empty get no label or list. A history counts as
		/// already extracted when some ExtractedHistory Key equals its name.
		/// </summary>
		public DataCollectionForm(Controllers.ExperimentControllerClientCache controllerCache) : base(){
			InitializeComponent();

			// for each device with histories, create a subgroup with a label and a list
			// let the items in every list correspond to the histories
			Experiment.DeviceInterfaceEntry[] entries = controllerCache.GetDeviceInterfaceEntries();
			System.Drawing.Font boldFont = new System.Drawing.Font("Microsoft Sans Serif", 8.0f, System.Drawing.FontStyle.Bold);
			System.Windows.Forms.ItemCheckEventHandler itemCheck = new System.Windows.Forms.ItemCheckEventHandler(this.itemCheck);
			// Layout is suspended while labels and lists are added, then resumed once at the end.
			selectPanel.SuspendLayout();
			for (int i = 0; i < entries.Length; i++) {
				Experiment.DeviceInterfaceEntry entry = entries[i];
				DeviceInterface deviceInterface = entry.DeviceInterface;
				string[] histories = deviceInterface.getHistories();
				if (histories != null && histories.Length > 0) {
					RichTextLabel label = new RichTextLabel();
					label.Font = boldFont;
					label.Text = entry.Name;
					selectPanel.Controls.Add(label);
					System.Windows.Forms.CheckedListBox theList = new System.Windows.Forms.CheckedListBox();
					theList.CheckOnClick = true;
					theList.ItemCheck += itemCheck;

					// loop through the histories; add them to theList; check iff already extracted
					ExtractedHistory[] alreadyExtractedHistories = entry.Accessor.GetExtractedHistories();
					for(int j = 0; j < histories.Length; j++) {
						bool alreadyExtracted = false;
						if (alreadyExtractedHistories != null) {
							for (int k = 0; k < alreadyExtractedHistories.Length; k++) {
								if (alreadyExtractedHistories[k].Key.Equals(histories[j]))
									alreadyExtracted = true;
							}
						}
						var item = new HistoryItem(entry, histories[j], alreadyExtracted);
						items.Add(item);
						theList.Items.Add(item, alreadyExtracted);
					}
					selectPanel.Controls.Add(theList);
				}
			}
			selectPanel.ResumeLayout();
		}

		#region Windows Form Designer generated code
		/// <summary>
		/// Clean up any resources being used.
		/// </summary>
		protected override void Dispose( bool disposing ) {
			if(disposing)
				if(components != null)
					components.Dispose();
			base.Dispose(disposing);
		}

		#endregion

		/// <summary>
		/// Only HistoryItem objects are added to the lists, so the cast is valid. A non-removable
		/// extracted row is forced back to Checked before its state is recorded.
		/// </summary>
		void itemCheck(object source, System.Windows.Forms.ItemCheckEventArgs ice) {
			System.Windows.Forms.CheckedListBox checkedListBox = (System.Windows.Forms.CheckedListBox) source;
			HistoryItem item = (HistoryItem) checkedListBox.Items[ice.Index];
			if (item.alreadyExtracted && !item.entry.Accessor.IsHistoryRemovable(item.history))
				// if the history is already extracted and cannot be removed, let it remain checked
				ice.NewValue = System.Windows.Forms.CheckState.Checked;
			item._checked = (ice.NewValue == System.Windows.Forms.CheckState.Checked);
		}

		void okButton_click(Object source, EventArgs e) {
			//
			// Check if one ore more histories are selected
			//
			bool asSelected = false;
			for (int i = 0; i < items.Count; i++) {
				if (items[i]._checked) {
					asSelected= true;
					break;
				}
			}
			if (! asSelected) {
				System.Windows.Forms.MessageBox.Show("You must select at least 1 item.", "Error", System.Windows.Forms.MessageBoxButtons.OK, System.Windows.Forms.MessageBoxIcon.Hand);
				// The OK button carries DialogResult.OK, which would close the form; resetting it
				// to None keeps the dialog open.
				this.DialogResult = System.Windows.Forms.DialogResult.None;
				return;
			}


			//
			// Create the progress dialog
			//
			SimpleProgressForm progressForm = new SimpleProgressForm("Performing changes...");
			progressForm.Owner = this;
			progressForm.setContinuousProgress(true);

			//
			// Create the data collection executor and execute
			//
			Executor executor = new Executor(this, progressForm);
			// The worker starts before the progress dialog is shown; the dialog's ShowDialog
			// returns once the progress form closes.
			new GaltaVan.Util.ThreadEx(new System.Threading.ThreadStart(executor.Execute)) {Name = "DataCollection committer", Priority = System.Threading.ThreadPriority.Lowest}.Start();

			//
			// Display the progress dialog
			//
			using (progressForm) {
				BaseUIProvider.ShowDialog(progressForm);
			}

			//
			// Now wait for the executor to finish
			//
			using (GaltaVan.UI.LengthyOperation.Begin(this)) {
				// Ensures the executor has finished before the form closes. The busy indicator is
				// shown while waiting.
				executor.m_eventDone.await();
			}
			this.Close();
		}

		void InitializeComponent() {
			this.selectGroup = new System.Windows.Forms.GroupBox();
			this.selectPanel = new GaltaVan.LabAssistant.Experiments.NonWeirdoScrollingPanel();
			this.okButton = new System.Windows.Forms.Button();
			this.cancelButton = new System.Windows.Forms.Button();
			this.gridFlowLayout = new GaltaVan.UI.Layouts.GridFlowLayout();
			this.selectGroup.SuspendLayout();
			this.SuspendLayout();
			// 
			// selectGroup
			// 
			this.selectGroup.Controls.AddRange(new System.Windows.Forms.Control[] {
																					  this.selectPanel});
			this.selectGroup.Location = new System.Drawing.Point(10, 10);
			this.selectGroup.Name = "selectGroup";
			this.selectGroup.Size = new System.Drawing.Size(496, 362);
			this.selectGroup.TabIndex = 0;
			this.selectGroup.TabStop = false;
			this.selectGroup.Text = "Select data to collect";
			// 
			// selectPanel
			// 
			this.selectPanel.AutoScroll = true;
			this.selectPanel.AutoScrollMargin = new System.Drawing.Size(0, 10);
			this.selectPanel.Location = new System.Drawing.Point(2, 16);
			this.selectPanel.Name = "selectPanel";
			this.selectPanel.Size = new System.Drawing.Size(490, 342);
			this.selectPanel.TabIndex = 0;
			this.selectPanel.Text = "scrollPanel1";
			// 
			// okButton
			// 
			this.okButton.DialogResult = System.Windows.Forms.DialogResult.OK;
			this.okButton.Location = new System.Drawing.Point(354, 382);
			this.okButton.Name = "okButton";
			this.okButton.Size = new System.Drawing.Size(75, 23);
			this.okButton.TabIndex = 1;
			this.okButton.Text = "OK";
			this.okButton.Click += new System.EventHandler(this.okButton_click);
			// 
			// cancelButton
			// 
			this.cancelButton.DialogResult = System.Windows.Forms.DialogResult.Cancel;
			this.cancelButton.Location = new System.Drawing.Point(432, 382);
			this.cancelButton.Name = "cancelButton";
			this.cancelButton.Size = new System.Drawing.Size(75, 23);
			this.cancelButton.TabIndex = 2;
			this.cancelButton.Text = "Cancel";
			// 
			// gridFlowLayout
			// 
			this.gridFlowLayout.BottomMargin = 8;
			this.gridFlowLayout.Columns = new GaltaVan.UI.Layouts.GridColumn[0];
			this.gridFlowLayout.FillColumns = false;
			this.gridFlowLayout.FillRows = true;
			this.gridFlowLayout.FixedHeight = false;
			this.gridFlowLayout.FixedWidth = false;
			this.gridFlowLayout.FlowDirection = GaltaVan.UI.FlowDirection.LeftTopToRightBottom;
			this.gridFlowLayout.HorizontalAlignment = System.Windows.Forms.HorizontalAlignment.Left;
			this.gridFlowLayout.HorizontalGap = 4;
			this.gridFlowLayout.HorizontalMargin = 18;
			this.gridFlowLayout.MaxColumns = 1;
			this.gridFlowLayout.MaxRows = 0;
			this.gridFlowLayout.MinColumns = 1;
			this.gridFlowLayout.MinRows = 1;
			this.gridFlowLayout.Rows = new GaltaVan.UI.Layouts.GridRow[0];
			this.gridFlowLayout.Target = this.selectPanel;
			this.gridFlowLayout.TopMargin = 20;
			this.gridFlowLayout.TrimChildren = true;
			this.gridFlowLayout.VerticalAlignment = GaltaVan.UI.VerticalAlignment.TopToBottom;
			this.gridFlowLayout.VerticalGap = 4;
			// 
			// DataCollectionForm
			// 
			this.AutoScaleBaseSize = new System.Drawing.Size(5, 13);
			this.CancelButton = this.cancelButton;
			this.ClientSize = new System.Drawing.Size(516, 413);
			this.Controls.AddRange(new System.Windows.Forms.Control[] {
																		  this.cancelButton,
																		  this.okButton,
																		  this.selectGroup});
			this.FormBorderStyle = System.Windows.Forms.FormBorderStyle.FixedDialog;
			this.MaximizeBox = false;
			this.MinimizeBox = false;
			this.Name = "DataCollectionForm";
			this.ShowInTaskbar = false;
			this.StartPosition = System.Windows.Forms.FormStartPosition.CenterScreen;
			this.Text = "Select data to collect";
			this.selectGroup.ResumeLayout(false);
			this.ResumeLayout(false);
		}
	}

	/// <summary>
	/// Returning the current AutoScrollPosition stops the panel from jumping when a list inside it
	/// gets focus.
	/// </summary>
	class NonWeirdoScrollingPanel : System.Windows.Forms.Panel {
		protected override System.Drawing.Point ScrollToControl(System.Windows.Forms.Control activeControl) {
			 return this.AutoScrollPosition;
		}
	}
}
