/*
 * Provides a baseline property page whose three subscriber controls are bound by DataSetKey to
 * baseline.show, baseline.color and baseline.subtract. setDataSet stores the data sets and
 * GetDataSets returns that same array.
 */
namespace GaltaVan.LabAssistant.Report.Graph {
	using System.Drawing;
	using System.ComponentModel;
	using System.Windows.Forms;
	using GaltaVan.DataSets;
	using GaltaVan.UI;
	using GaltaVan.LabAssistant.UI;
	using GaltaVan.UI.Plots;


	internal class BaselinePropertiesControl : UserControl, IMultiDataSetProvider {
		private GaltaVan.LabAssistant.UI.SubscriberCheckbox subscriberCheckbox2;
		private GaltaVan.LabAssistant.UI.SubscriberColorPicker subscriberColorPicker26;
		private GaltaVan.LabAssistant.UI.SubscriberCheckbox subscriberCheckbox1;

		/// <summary>
		/// Starts as an empty array, so GetDataSets does not return null before setDataSet is first
		/// called.
		/// </summary>
		private DataSet[] dataSets = new DataSet[0];

        private System.ComponentModel.Container components = new System.ComponentModel.Container();

		public BaselinePropertiesControl()
		{
			InitializeComponent();
		}

		public void setDataSet(DataSet[] dataSets) {
			this.dataSets = dataSets;
		}

		public DataSet[] GetDataSets() {
			return dataSets;
		}

		void InitializeComponent()
		{
            this.subscriberCheckbox2 = new GaltaVan.LabAssistant.UI.SubscriberCheckbox();
            this.subscriberColorPicker26 = new GaltaVan.LabAssistant.UI.SubscriberColorPicker();
            this.subscriberCheckbox1 = new GaltaVan.LabAssistant.UI.SubscriberCheckbox();
            this.SuspendLayout();
            // 
            // subscriberCheckbox2
            // 
            this.subscriberCheckbox2.DataSetKey = "baseline.show";
            this.subscriberCheckbox2.Location = new System.Drawing.Point(10, 12);
            this.subscriberCheckbox2.Name = "subscriberCheckbox2";
            this.subscriberCheckbox2.Size = new System.Drawing.Size(188, 16);
            this.subscriberCheckbox2.TabIndex = 1;
            this.subscriberCheckbox2.Text = "Show fitted baseline using color:";
            this.subscriberCheckbox2.ThreeState = true;
            this.subscriberCheckbox2.ValueTransfer = GaltaVan.LabAssistant.UI.ValueTransfer.IntBoolean;
            // 
            // subscriberColorPicker26
            // 
            this.subscriberColorPicker26.BackColor = System.Drawing.SystemColors.Window;
            this.subscriberColorPicker26.BorderStyle = GaltaVan.UI.ControlBorderStyle.Etched;
            this.subscriberColorPicker26.Color = System.Drawing.Color.FromArgb(0, 128, 0);
            this.subscriberColorPicker26.DataSetKey = "baseline.color";
            this.subscriberColorPicker26.Location = new System.Drawing.Point(222, 10);
            this.subscriberColorPicker26.Name = "subscriberColorPicker26";
            this.subscriberColorPicker26.Size = new System.Drawing.Size(92, 21);
            this.subscriberColorPicker26.TabIndex = 0;
            this.subscriberColorPicker26.Text = "subscriberColorPicker3";
            this.subscriberColorPicker26.Undefined = false;
            this.subscriberColorPicker26.ValueTransfer = GaltaVan.LabAssistant.UI.ValueTransfer.IntColor;
            // 
            // subscriberCheckbox1
            // 
            this.subscriberCheckbox1.DataSetKey = "baseline.subtract";
            this.subscriberCheckbox1.Location = new System.Drawing.Point(10, 40);
            this.subscriberCheckbox1.Name = "subscriberCheckbox1";
            this.subscriberCheckbox1.Size = new System.Drawing.Size(204, 16);
            this.subscriberCheckbox1.TabIndex = 2;
            this.subscriberCheckbox1.Text = "Subtract fitted baseline from data";
            this.subscriberCheckbox1.ThreeState = true;
            this.subscriberCheckbox1.ValueTransfer = GaltaVan.LabAssistant.UI.ValueTransfer.IntBoolean;
            // 
            // BaselinePropertiesControl
            // 
            this.Controls.AddRange(new System.Windows.Forms.Control[] {
                                                          this.subscriberCheckbox2,
                                                          this.subscriberCheckbox1,
                                                          this.subscriberColorPicker26});
            this.Name = "BaselinePropertiesControl";
            this.Size = new System.Drawing.Size(504, 250);
            this.ResumeLayout(false);
        }
	}

}
