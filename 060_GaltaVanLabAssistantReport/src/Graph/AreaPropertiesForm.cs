/*
 * A settings dialog for an area plot, with one "Area" tab. The tab has pickers for the positive
 * color, the negative color and the transparency. Each picker is tied to a key under "appearance."
 * in the data sets. The host passes those data sets in through setDataSet and reads them back
 * through GetDataSets.
 */
using System;
using System.Drawing;
using System.Windows.Forms;
using GaltaVan.DataSets;
using GaltaVan.UI;
using GaltaVan.UI.Plots;
using GaltaVan.LabAssistant.Core;
using GaltaVan.LabAssistant.UI;

namespace GaltaVan.LabAssistant.Report.Graph
{
	public class AreaPropertiesForm : Form, SubPropertiesEditor, GaltaVan.DataSets.IMultiDataSetProvider
    {
        /// <summary>
        /// Holds the array exactly as setDataSet received it, and GetDataSets returns that same
        /// array.
        /// </summary>
        private GaltaVan.DataSets.DataSet[] dataSets;
        private System.Windows.Forms.TabPage appearancePage;
        private SubscriberColorPicker subscriberColorPicker5;
        private Label label10;
        private SubscriberColorPicker subscriberColorPicker1;
        private Label label1;
        private ColorComponentPicker colorComponentPicker1;
        private Label label2;
        private Label label3;
        private GraphManipulator graphManipulator;
        private TabControl tabControl;


        public AreaPropertiesForm()
		{
			InitializeComponent();
		}
        /// <summary>
        /// The ids argument is ignored; only the data sets are kept.
        /// </summary>
        public void setDataSet( DataSet[] data, string[] ids )
        {
            dataSets = data;
        }
        public void setGraphManipulator( GraphManipulator graphManipulator )
        {
            this.graphManipulator = graphManipulator;
        }
        public DataSet[] GetDataSets()
        {
            return dataSets;
        }
        /// <summary>
        /// Has no effect in this editor.
        /// </summary>
        public void setInternalRootReference( RootReference internalReference ) { }

        /// <summary>
        /// Sub-properties 0 and 1 both open the only tab, index 0; any other value yields -1.
        /// </summary>
        public int getSubPropertiesIndex( int subProperties )
        {            
            switch ( subProperties )
            {
                case 0:
                    return 0;
                case 1:
                    return 0;
                default:
                    return -1;
            }
        }

		#region Windows Form Designer generated code

        private System.ComponentModel.Container components = new System.ComponentModel.Container();

		/// <summary>
		/// Disposes the designer container's components before the base form cleans up.
		/// </summary>
		protected override void Dispose( bool disposing ) {
			if( disposing )
			{
				if (components != null) 
				{
					components.Dispose();
				}
			}
			base.Dispose( disposing );
		}

		#endregion

        private void tabControl_selectedIndexChanged(object source, EventArgs e)
        {

        }

        private void linePropertiesControl1_click(object source, EventArgs e)
        {

        }

		private void nonSectionizedLinePropertiesControl1_click(object source, EventArgs e)
		{

		}

		/// <summary>
		/// The alpha picker uses a flipped range and inverse transfer, while both color pickers
		/// push each change as it happens.
		/// </summary>
		private void InitializeComponent() {
			this.tabControl = new System.Windows.Forms.TabControl();
			this.appearancePage = new System.Windows.Forms.TabPage();
			this.label2 = new System.Windows.Forms.Label();
			this.colorComponentPicker1 = new GaltaVan.LabAssistant.UI.ColorComponentPicker();
			this.subscriberColorPicker1 = new GaltaVan.LabAssistant.UI.SubscriberColorPicker();
			this.label1 = new System.Windows.Forms.Label();
			this.subscriberColorPicker5 = new GaltaVan.LabAssistant.UI.SubscriberColorPicker();
			this.label10 = new System.Windows.Forms.Label();
			this.label3 = new System.Windows.Forms.Label();
			this.tabControl.SuspendLayout();
			this.appearancePage.SuspendLayout();
			this.SuspendLayout();
			// 
			// tabControl
			// 
			this.tabControl.Controls.Add(this.appearancePage);
			this.tabControl.Dock = System.Windows.Forms.DockStyle.Fill;
			this.tabControl.Location = new System.Drawing.Point(0, 0);
			this.tabControl.Name = "tabControl";
			this.tabControl.SelectedIndex = 2;
			this.tabControl.Size = new System.Drawing.Size(512, 322);
			this.tabControl.TabIndex = 0;
			this.tabControl.Text = "tabControl1";
			this.tabControl.SelectedIndexChanged += new System.EventHandler(this.tabControl_selectedIndexChanged);
			// 
			// appearancePage
			// 
			this.appearancePage.Controls.Add(this.label3);
			this.appearancePage.Controls.Add(this.colorComponentPicker1);
			this.appearancePage.Controls.Add(this.subscriberColorPicker1);
			this.appearancePage.Controls.Add(this.label1);
			this.appearancePage.Controls.Add(this.subscriberColorPicker5);
			this.appearancePage.Controls.Add(this.label10);
			this.appearancePage.Location = new System.Drawing.Point(4, 22);
			this.appearancePage.Name = "appearancePage";
			this.appearancePage.Size = new System.Drawing.Size(504, 296);
			this.appearancePage.TabIndex = 0;
			this.appearancePage.Text = "Area";
			// 
			// label2
			// 
			this.label2.Location = new System.Drawing.Point(20, 50);
			this.label2.Name = "label2";
			this.label2.TabIndex = 0;
			this.label2.Text = "Dsdfsdfsdf";
			// 
			// colorComponentPicker1
			// 
			this.colorComponentPicker1.DataSetKey = "appearance.alpha";
			this.colorComponentPicker1.FlipRange = true;
			this.colorComponentPicker1.Location = new System.Drawing.Point(144, 62);
			this.colorComponentPicker1.Name = "colorComponentPicker1";
			this.colorComponentPicker1.Size = new System.Drawing.Size(130, 30);
			this.colorComponentPicker1.Subscribe = false;
			this.colorComponentPicker1.TabIndex = 6;
			this.colorComponentPicker1.ValueTransfer = GaltaVan.LabAssistant.UI.ValueTransfer.Inverse;
			// 
			// subscriberColorPicker1
			// 
			this.subscriberColorPicker1.BackColor = System.Drawing.SystemColors.Window;
			this.subscriberColorPicker1.BorderStyle = GaltaVan.UI.ControlBorderStyle.Flat;
			this.subscriberColorPicker1.Color = System.Drawing.Color.Blue;
			this.subscriberColorPicker1.DataSetKey = "appearance.negativeColor";
			this.subscriberColorPicker1.Location = new System.Drawing.Point(144, 38);
			this.subscriberColorPicker1.Name = "subscriberColorPicker1";
			this.subscriberColorPicker1.Size = new System.Drawing.Size(122, 21);
			this.subscriberColorPicker1.TabIndex = 5;
			this.subscriberColorPicker1.Text = "subscriberColorPicker1";
			this.subscriberColorPicker1.Undefined = false;
			this.subscriberColorPicker1.ValueTransfer = GaltaVan.LabAssistant.UI.ValueTransfer.OnChange;
			// 
			// label1
			// 
			this.label1.Location = new System.Drawing.Point(10, 40);
			this.label1.Name = "label1";
			this.label1.Size = new System.Drawing.Size(82, 14);
			this.label1.TabIndex = 4;
			this.label1.Text = "Negative color:";
			// 
			// subscriberColorPicker5
			// 
			this.subscriberColorPicker5.BackColor = System.Drawing.SystemColors.Window;
			this.subscriberColorPicker5.BorderStyle = GaltaVan.UI.ControlBorderStyle.Flat;
			this.subscriberColorPicker5.Color = System.Drawing.Color.Red;
			this.subscriberColorPicker5.DataSetKey = "appearance.color";
			this.subscriberColorPicker5.Location = new System.Drawing.Point(144, 12);
			this.subscriberColorPicker5.Name = "subscriberColorPicker5";
			this.subscriberColorPicker5.Size = new System.Drawing.Size(122, 21);
			this.subscriberColorPicker5.TabIndex = 3;
			this.subscriberColorPicker5.Text = "subscriberColorPicker1";
			this.subscriberColorPicker5.Undefined = false;
			this.subscriberColorPicker5.ValueTransfer = GaltaVan.LabAssistant.UI.ValueTransfer.OnChange;
			// 
			// label10
			// 
			this.label10.Location = new System.Drawing.Point(10, 14);
			this.label10.Name = "label10";
			this.label10.Size = new System.Drawing.Size(82, 14);
			this.label10.TabIndex = 2;
			this.label10.Text = "Positive color:";
			// 
			// label3
			// 
			this.label3.Location = new System.Drawing.Point(10, 70);
			this.label3.Name = "label3";
			this.label3.Size = new System.Drawing.Size(82, 14);
			this.label3.TabIndex = 7;
			this.label3.Text = "Transparency:";
			// 
			// AreaPropertiesForm
			// 
			this.AutoScaleBaseSize = new System.Drawing.Size(5, 13);
			this.ClientSize = new System.Drawing.Size(512, 322);
			this.Controls.Add(this.tabControl);
			this.Name = "AreaPropertiesForm";
			this.Text = "LineScatterPropertiesForm";
			this.tabControl.ResumeLayout(false);
			this.appearancePage.ResumeLayout(false);
			this.ResumeLayout(false);

		}
	}
}
