/*
 * Provides the property dialog for line/scatter plots, with Data, Column/Axes, Line, Symbol and
 * Baseline tabs, each hosting a control that edits the same shared data sets. setDataSet hands the
 * data sets to every page. When exactly one plot is being edited and it has a "source" value,
 * setDataSet also resolves the referenced value for the column page before passing the source to
 * the data page. Afterwards, each source change on the data page is forwarded to the column page
 * by the handler wired in the constructor. setGraphManipulator should come before setDataSet,
 * because the symbol page receives the manipulator during setDataSet.
 */
using System;
using System.Drawing;
using System.ComponentModel;
using System.Windows.Forms;
using GaltaVan.Util;
using GaltaVan.UI;
using GaltaVan.LabAssistant.UI;
using GaltaVan.LabAssistant.DataSets;
using GaltaVan.LabAssistant.Core;
using GaltaVan.LabAssistant.Analysis;
using GaltaVan.LabAssistant.AnalysisCore;
using GaltaVan.DataSets;
using GaltaVan.LabAssistant.Report;

namespace GaltaVan.LabAssistant.Report.Graph
{
	/// <summary>
	/// Property dialog for line/scatter plots.
	/// </summary>
	public class LineScatterPropertiesForm : Form, SubPropertiesEditor, IMultiDataSetProvider
	{

		private System.Windows.Forms.TabPage baselinePage;
		private GaltaVan.LabAssistant.Report.Graph.GraphManipulator graphManipulator;
		GaltaVan.DataSets.DataSet[] dataSets;

		private System.Windows.Forms.TabControl tabControl;
		private System.Windows.Forms.TabPage dataPage;
		private DataPropertiesControl dataPropertiesControl;
		private System.Windows.Forms.TabPage linePage;
		private LinePropertiesControl linePropertiesControl;
		private System.Windows.Forms.TabPage symbolPage;
		private SymbolPropertiesControl symbolPropertiesControl;
		private System.Windows.Forms.TabPage columnAxesPage;
		private ColumnAxesPropertiesControl columnAxesProperties;
		private BaselinePropertiesControl baselineProperties;
		private NonSectionizedLinePropertiesControl nonSectionizedLinePropertiesControl1;

		/// <summary>
		/// Required designer variable.
		/// </summary>
		private System.ComponentModel.Container components = new System.ComponentModel.Container();

		public LineScatterPropertiesForm()
		{
			//
			// Required for Win Form Designer support
			//
			InitializeComponent();

			// Wired after InitializeComponent, because the control exists only from that point on.
			dataPropertiesControl.SourceValueChanged += new System.EventHandler(dataPropertiesControl_SourceValueChanged);
		}

		public void setDataSet(GaltaVan.DataSets.DataSet[] data, string[] ids)
		{
			dataSets = data;

			try {
				GaltaVan.DataSets.ExternalValue sourceValue = null;
				// A source is only taken when exactly one data set is edited; with several,
				// sourceValue stays null and the column page receives a null referenced value.
				if (dataSets.Length == 1 && dataSets[0].exists("source")) {
					sourceValue = (GaltaVan.DataSets.ExternalValue) (dataSets[0].getValue("source"));
				}
				linePropertiesControl.setDataSet(dataSets);
				// Passes the graphManipulator field, so that field holds whatever
				// setGraphManipulator stored before this call, or null if it was never called.
				symbolPropertiesControl.SetDataSet(graphManipulator, dataSets);
				baselineProperties.setDataSet(dataSets);

				GaltaVan.DataSets.Value referedValue = null;
				if (sourceValue != null) {
					referedValue = sourceValue.GetReferencedValue(false);
				}
				columnAxesProperties.SetDataSetAndSource(dataSets, ids, referedValue);
				// After the column page holds these plots: the data page's source change hands its
				// table to the column page, which sets the columns of the plots that it holds.
				dataPropertiesControl.setSourceValue(sourceValue);
			} catch (DataSetException e) {
				// A DataSetException is reported here, and any pages after the failing call are
				// left without their data.
				Unexpected.exception(e);
			}
		}

		public void setGraphManipulator(GraphManipulator graphManipulator)
		{
			this.graphManipulator = graphManipulator;
			// The column page needs the manipulator as well, so it is forwarded here as well as
			// stored.
			columnAxesProperties.setGraphManipulator(graphManipulator);
		}

		public DataSet[] GetDataSets()
		{
			return dataSets;
		}

		public void setInternalRootReference(RootReference internalReference)
		{
			// Only the data page receives the internal reference.
			dataPropertiesControl.setInternalReference(internalReference);
		}

		public int getSubPropertiesIndex(int subProperties)
		{
			switch (subProperties)
			{
				case 0:
					return 2;
				case 2:
					return 0;
				case 3:
					return 1;
				case 4:
					return 2;
				case 5:
					return 3;
				case 6:
					return 4;
				default:
					return -1;
			}
		}

		/// <summary>
		/// Clean up any resources being used.
		/// </summary>
		protected override void Dispose( bool disposing )
		{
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
		private void tabControl_selectedIndexChanged(object source, EventArgs e)
		{
		}

		private void linePropertiesControl1_click(object source, EventArgs e)
		{
		}

		private void nonSectionizedLinePropertiesControl1_click(object source, EventArgs e)
		{
		}

		private void InitializeComponent()
		{
			this.tabControl = new System.Windows.Forms.TabControl();
			this.dataPage = new System.Windows.Forms.TabPage();
			this.dataPropertiesControl = new GaltaVan.LabAssistant.Report.Graph.DataPropertiesControl();
			this.columnAxesPage = new System.Windows.Forms.TabPage();
			this.columnAxesProperties = new GaltaVan.LabAssistant.Report.Graph.ColumnAxesPropertiesControl();
			this.linePage = new System.Windows.Forms.TabPage();
			this.linePropertiesControl = new GaltaVan.LabAssistant.Report.Graph.LinePropertiesControl();
			this.nonSectionizedLinePropertiesControl1 = new GaltaVan.LabAssistant.Report.Graph.NonSectionizedLinePropertiesControl();
			this.symbolPage = new System.Windows.Forms.TabPage();
			this.symbolPropertiesControl = new GaltaVan.LabAssistant.Report.Graph.SymbolPropertiesControl();
			this.baselinePage = new System.Windows.Forms.TabPage();
			this.baselineProperties = new GaltaVan.LabAssistant.Report.Graph.BaselinePropertiesControl();
			this.tabControl.SuspendLayout();
			this.dataPage.SuspendLayout();
			this.columnAxesPage.SuspendLayout();
			this.linePage.SuspendLayout();
			this.symbolPage.SuspendLayout();
			this.baselinePage.SuspendLayout();
			this.SuspendLayout();
			// 
			// tabControl
			// 
			this.tabControl.Controls.Add(this.dataPage);
			this.tabControl.Controls.Add(this.columnAxesPage);
			this.tabControl.Controls.Add(this.linePage);
			this.tabControl.Controls.Add(this.symbolPage);
			this.tabControl.Controls.Add(this.baselinePage);
			this.tabControl.Dock = System.Windows.Forms.DockStyle.Fill;
			this.tabControl.Location = new System.Drawing.Point(0, 0);
			this.tabControl.Name = "tabControl";
			this.tabControl.SelectedIndex = 2;
			this.tabControl.Size = new System.Drawing.Size(512, 322);
			this.tabControl.TabIndex = 0;
			this.tabControl.Text = "tabControl1";
			this.tabControl.SelectedIndexChanged += new System.EventHandler(this.tabControl_selectedIndexChanged);
			// 
			// dataPage
			// 
			this.dataPage.Controls.Add(this.dataPropertiesControl);
			this.dataPage.Location = new System.Drawing.Point(4, 22);
			this.dataPage.Name = "dataPage";
			this.dataPage.Size = new System.Drawing.Size(504, 296);
			this.dataPage.TabIndex = 0;
			this.dataPage.Text = "Data";
			// 
			// dataPropertiesControl
			// 
			this.dataPropertiesControl.Dock = System.Windows.Forms.DockStyle.Fill;
			this.dataPropertiesControl.Location = new System.Drawing.Point(0, 0);
			this.dataPropertiesControl.Name = "dataPropertiesControl";
			this.dataPropertiesControl.Size = new System.Drawing.Size(504, 296);
			this.dataPropertiesControl.TabIndex = 0;
			// 
			// columnAxesPage
			// 
			this.columnAxesPage.Controls.Add(this.columnAxesProperties);
			this.columnAxesPage.Location = new System.Drawing.Point(4, 22);
			this.columnAxesPage.Name = "columnAxesPage";
			this.columnAxesPage.Size = new System.Drawing.Size(504, 296);
			this.columnAxesPage.TabIndex = 1;
			this.columnAxesPage.Text = "Column/Axes";
			// 
			// columnAxesProperties
			// 
			this.columnAxesProperties.Dock = System.Windows.Forms.DockStyle.Fill;
			this.columnAxesProperties.Location = new System.Drawing.Point(0, 0);
			this.columnAxesProperties.Name = "columnAxesProperties";
			this.columnAxesProperties.Size = new System.Drawing.Size(504, 296);
			this.columnAxesProperties.TabIndex = 0;
			// 
			// linePage
			// 
			this.linePage.Controls.Add(this.linePropertiesControl);
			this.linePage.Controls.Add(this.nonSectionizedLinePropertiesControl1);
			this.linePage.Location = new System.Drawing.Point(4, 22);
			this.linePage.Name = "linePage";
			this.linePage.Size = new System.Drawing.Size(504, 296);
			this.linePage.TabIndex = 2;
			this.linePage.Text = "Line";
			// 
			// linePropertiesControl
			// 
			this.linePropertiesControl.Dock = System.Windows.Forms.DockStyle.Fill;
			this.linePropertiesControl.Location = new System.Drawing.Point(0, 0);
			this.linePropertiesControl.Name = "linePropertiesControl";
			this.linePropertiesControl.Size = new System.Drawing.Size(504, 296);
			this.linePropertiesControl.TabIndex = 0;
			this.linePropertiesControl.Click += new System.EventHandler(this.linePropertiesControl1_click);
			// 
			// nonSectionizedLinePropertiesControl1
			// 
			this.nonSectionizedLinePropertiesControl1.Dock = System.Windows.Forms.DockStyle.Fill;
			this.nonSectionizedLinePropertiesControl1.Location = new System.Drawing.Point(0, 0);
			this.nonSectionizedLinePropertiesControl1.Name = "nonSectionizedLinePropertiesControl1";
			this.nonSectionizedLinePropertiesControl1.Size = new System.Drawing.Size(504, 296);
			this.nonSectionizedLinePropertiesControl1.TabIndex = 1;
			this.nonSectionizedLinePropertiesControl1.Click += new System.EventHandler(this.nonSectionizedLinePropertiesControl1_click);
			// 
			// symbolPage
			// 
			this.symbolPage.Controls.Add(this.symbolPropertiesControl);
			this.symbolPage.Location = new System.Drawing.Point(4, 22);
			this.symbolPage.Name = "symbolPage";
			this.symbolPage.Size = new System.Drawing.Size(504, 296);
			this.symbolPage.TabIndex = 3;
			this.symbolPage.Text = "Symbol";
			// 
			// symbolPropertiesControl
			// 
			this.symbolPropertiesControl.Dock = System.Windows.Forms.DockStyle.Fill;
			this.symbolPropertiesControl.Location = new System.Drawing.Point(0, 0);
			this.symbolPropertiesControl.Name = "symbolPropertiesControl1";
			this.symbolPropertiesControl.Size = new System.Drawing.Size(504, 296);
			this.symbolPropertiesControl.TabIndex = 0;
			// 
			// baselinePage
			// 
			this.baselinePage.Controls.Add(this.baselineProperties);
			this.baselinePage.Location = new System.Drawing.Point(4, 22);
			this.baselinePage.Name = "baselinePage";
			this.baselinePage.Size = new System.Drawing.Size(504, 296);
			this.baselinePage.TabIndex = 4;
			this.baselinePage.Text = "Baseline";
			// 
			// baselineProperties
			// 
			this.baselineProperties.Dock = System.Windows.Forms.DockStyle.Fill;
			this.baselineProperties.Location = new System.Drawing.Point(0, 0);
			this.baselineProperties.Name = "baselineProperties";
			this.baselineProperties.Size = new System.Drawing.Size(504, 296);
			this.baselineProperties.TabIndex = 0;
			// 
			// LineScatterPropertiesForm
			// 
			this.AutoScaleBaseSize = new System.Drawing.Size(5, 13);
			this.ClientSize = new System.Drawing.Size(512, 322);
			this.Controls.Add(this.tabControl);
			this.Name = "LineScatterPropertiesForm";
			this.Text = "LineScatterPropertiesForm";
			this.tabControl.ResumeLayout(false);
			this.dataPage.ResumeLayout(false);
			this.columnAxesPage.ResumeLayout(false);
			this.linePage.ResumeLayout(false);
			this.symbolPage.ResumeLayout(false);
			this.baselinePage.ResumeLayout(false);
			this.ResumeLayout(false);

		}
		#endregion

		private void dataPropertiesControl_SourceValueChanged(object sender, System.EventArgs e)
		{
			// Resolves the new source's referenced value with false, as setDataSet does, so the
			// column page works on the same value the data page now points to.
			columnAxesProperties.setSourceValue(dataPropertiesControl.getSourceValue().GetReferencedValue(false));
		}
	}
}
