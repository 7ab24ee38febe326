/*
 * Shows a single "Name" tab holding a PlotNameControl. The form passes to that control the data
 * sets, their ids and the graph manipulator a caller supplies. It keeps only the data-set array,
 * returned by GetDataSets, and the manipulator for itself.
 */
using System;
using System.ComponentModel;
using System.Drawing;
using System.Windows.Forms;
using GaltaVan.Drawing;
using GaltaVan.DataSets;
using GaltaVan.LabAssistant.UI;
using GaltaVan.UI;
using GaltaVan.UI.RichTexts;
using GaltaVan.Util;

namespace GaltaVan.LabAssistant.Report.Graph
{
	public class NamePropertiesForm : Form, SubPropertiesEditor, IMultiDataSetProvider
	{
		GaltaVan.DataSets.DataSet[] dataSets = null;
		private TabPage namePage;
        private GraphManipulator graphManipulator;


		private Container components = new Container();
		private TabControl tabControl;
        private PlotNameControl nameProperties;

		public NamePropertiesForm()
		{
			//
			// Required for Windows Form Designer support
			//
			InitializeComponent();
		}

		/// <summary>
		/// The array is stored before it is forwarded, so GetDataSets returns it even when the
		/// control throws a DataSetException. That exception is reported through
		/// Unexpected.exception and not rethrown.
		/// </summary>
		public void setDataSet(GaltaVan.DataSets.DataSet[] data, string[] ids) {
			this.dataSets = data;
			try {
				nameProperties.SetDataSet(dataSets, ids);
			} catch (DataSetException e) {
				Unexpected.exception(e);
			}
		}

		public void setGraphManipulator(GraphManipulator graphManipulator)
		{
			this.graphManipulator=graphManipulator;
			nameProperties.GraphManipulator=(graphManipulator);
		}

		public DataSet[] GetDataSets() {
			return this.dataSets;
		}
        public void setInternalRootReference(GaltaVan.DataSets.RootReference internalReference)
        {
            // do nothing
        }

        /// <summary>
        /// Maps sub-properties index 1 to tab 0, and every other value, including 0, to -1.
        /// </summary>
        public int getSubPropertiesIndex(int subProperties) {
			switch(subProperties) {
				case 0:
					return -1;
				case 1:
					return 0;
				default:
					return -1;
			}
		}

		/// <summary>
		/// Clean up any resources being used.
		/// </summary>
		protected override void Dispose( bool disposing )
		{
			// Only the designer component container is disposed here; the controls are left to
			// base.Dispose.
			if( disposing )
			{
				if(components != null)
				{
					components.Dispose();
				}
			}
			base.Dispose( disposing );
		}

        #region Windows Form Designer generated code
        /// <summary>
		/// Required method for Designer support - do not modify
		/// the contents of this method with the code editor.
		/// </summary>
		private void InitializeComponent()
		{
            this.tabControl = new System.Windows.Forms.TabControl();
            this.namePage = new System.Windows.Forms.TabPage();
            this.nameProperties = new GaltaVan.LabAssistant.Report.Graph.PlotNameControl();
            this.tabControl.SuspendLayout();
            this.namePage.SuspendLayout();
            this.SuspendLayout();
            // 
            // tabControl
            // 
            this.tabControl.Controls.Add(this.namePage);
            this.tabControl.Dock = System.Windows.Forms.DockStyle.Fill;
            this.tabControl.Location = new System.Drawing.Point(0, 0);
            this.tabControl.Name = "tabControl";
            this.tabControl.SelectedIndex = 2;
            this.tabControl.Size = new System.Drawing.Size(512, 322);
            this.tabControl.TabIndex = 0;
            this.tabControl.Text = "tabControl1";
            this.tabControl.SelectedIndexChanged += new System.EventHandler(this.tabControl_selectedIndexChanged);
            // 
            // namePage
            // 
            this.namePage.Controls.Add(this.nameProperties);
            this.namePage.Location = new System.Drawing.Point(4, 22);
            this.namePage.Name = "namePage";
            this.namePage.Size = new System.Drawing.Size(504, 296);
            this.namePage.TabIndex = 5;
            this.namePage.Text = "Name";
            // 
            // nameProperties
            // 
            this.nameProperties.Dock = System.Windows.Forms.DockStyle.Fill;
            this.nameProperties.Location = new System.Drawing.Point(0, 0);
            this.nameProperties.Name = "nameProperties";
            this.nameProperties.Size = new System.Drawing.Size(504, 296);
            this.nameProperties.TabIndex = 0;
            // 
            // NamePropertiesForm
            // 
            this.AutoScaleBaseSize = new System.Drawing.Size(5, 13);
            this.ClientSize = new System.Drawing.Size(512, 322);
            this.Controls.Add(this.tabControl);
            this.Name = "AreaPropertiesForm";
            this.Text = "LineScatterPropertiesForm";
            this.tabControl.ResumeLayout(false);
            this.namePage.ResumeLayout(false);
            this.ResumeLayout(false);

        }
		#endregion

		private void tabControl_selectedIndexChanged(
			object source, 
			EventArgs e
		)
		{

		}

		private void linePropertiesControl1_click(
			object source, 
			EventArgs e
		)
		{

		}

		private void nonSectionizedLinePropertiesControl1_click(
			object source, 
			EventArgs e
		)
		{

		}

	}
}
