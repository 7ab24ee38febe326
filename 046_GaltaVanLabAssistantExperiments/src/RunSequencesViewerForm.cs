/*
 * Displays run sequences read from a DataSet in a read-only sequences editor and keeps the display
 * current as that data changes. The constructor takes the DataSet from the rooted value,
 * subscribes to its ValueChanged on the main thread and loads once. On each change,
 * UpdateSequences deserializes the "data" value into an ExperimentRunSequenceSet, gives the editor
 * a new RunSequencesClientCache and disposes the old one. Dispose detaches and disposes the
 * editor's cache and unsubscribes from the DataSet.
 */
using System.Drawing;
using System.ComponentModel;
using System.Windows.Forms;


using GaltaVan.DataSets;
using GaltaVan.DataSets.Serialization;
using GaltaVan.LabAssistant.Devices.RunSequences;
using GaltaVan.LabAssistant.UI;
using GaltaVan.LabAssistant.Experiments.RunSequences;


namespace GaltaVan.LabAssistant.Experiments
{
	public class RunSequencesViewerForm : System.Windows.Forms.Form
	{
		#region Members
		private DataSet m_rootData;
		#endregion


		public RunSequencesViewerForm(RootedValue rv, bool isReadonly, AcceptEventHandler checkoutHandler)
		{
			//
			// Required for Windows Form Designer support
			//
			InitializeComponent();

			
			// If the value is not a DataSet, nothing is subscribed or loaded, and the editor stays
			// empty.
			m_rootData = rv.Value as DataSet;
			if (m_rootData != null) {
				m_rootData.ValueChanged.AddMainThread(new ValueChangedEventHandler(sequenceData_ValueChanged));

				UpdateSequences();
			}
		}

		protected override void Dispose( bool disposing )
		{
			if( disposing )
			{
				if (components != null) {
					components.Dispose();
				}

				RunSequencesClientCache clientCache = experimentSequencesEditor.SequencesCache;
				// The editor's reference is cleared before the cache is disposed, so the editor
				// never holds a disposed cache.
				experimentSequencesEditor.SequencesCache = null;

				if (clientCache != null) {
					clientCache.Dispose();

				}

				if (m_rootData != null) {
					m_rootData.ValueChanged.Remove(new ValueChangedEventHandler(sequenceData_ValueChanged));
					m_rootData = null;
				}
			}
			base.Dispose( disposing );
		}



		private void sequenceData_ValueChanged(object source, ValueChangedEventArgs e)
		{
			UpdateSequences();
		}


		private void UpdateSequences()
		{
			// Without a "data" value, the editor keeps its current cache.
			if (m_rootData != null && m_rootData.exists("data")) {
				// The old cache is captured here and disposed only after its replacement is
				// installed.
				RunSequencesClientCache cache = experimentSequencesEditor.SequencesCache;

				DataSetDeserializer ds = new DataSetDeserializer();
				RunSequenceSet sequences = ds.Deserialize<ExperimentRunSequenceSet>(m_rootData.getValue("data"));

				experimentSequencesEditor.SequencesCache = new RunSequencesClientCache(sequences);
				
				if (cache != null){
					cache.Dispose();
				} 
				
				
			}
		}

		#region Windows Form Designer generated code
		/// <summary>
		/// Required designer variable.
		/// </summary>
		private System.ComponentModel.IContainer components;
		private GaltaVan.LabAssistant.Experiments.RunSequences.ExperimentSequencesEditor experimentSequencesEditor;

		/// <summary>
		/// Required method for Designer support - do not modify
		/// the contents of this method with the code editor.
		/// </summary>
		private void InitializeComponent()
		{
			this.experimentSequencesEditor = new GaltaVan.LabAssistant.Experiments.RunSequences.ExperimentSequencesEditor();
			this.SuspendLayout();
			// 
			// experimentSequencesEditor
			// 
			this.experimentSequencesEditor.Dock = System.Windows.Forms.DockStyle.Fill;
			this.experimentSequencesEditor.IsReadOnly = true;
			this.experimentSequencesEditor.Location = new System.Drawing.Point(0, 0);
			this.experimentSequencesEditor.LookAndFeel.UseDefaultLookAndFeel = false;
			this.experimentSequencesEditor.LookAndFeel.UseWindowsXPTheme = true;
			this.experimentSequencesEditor.Name = "experimentSequencesEditor";
			this.experimentSequencesEditor.Padding = new System.Windows.Forms.Padding(0, 0, 0, 8);
			this.experimentSequencesEditor.Size = new System.Drawing.Size(795, 387);
			this.experimentSequencesEditor.TabIndex = 2;
			// 
			// RunSequencesViewerForm
			// 
			this.AutoScaleDimensions = new System.Drawing.SizeF(6F, 13F);
			this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
			this.ClientSize = new System.Drawing.Size(795, 387);
			this.Controls.Add(this.experimentSequencesEditor);
			this.Name = "RunSequencesViewerForm";
			this.Text = "RunSequencesViewerForm";
			this.ResumeLayout(false);

		}
		#endregion
	}
}
