/*
 * Shows the temperature calibration points held by an ICalibrationPointsInterface and lets the
 * user remove the selected ones. The interface is the only store: the list view is rebuilt from
 * GetCalibrationPoints on construction and after every removal, and each row carries its point
 * object in Tag so removal hands that same object back. The constructor stores the interface
 * first, then builds the designer controls, then overrides the caption and the value column header
 * before filling the list.
 */
using System;
using System.Collections.Generic;
using System.Windows.Forms;
using System.ComponentModel;
using GaltaVan.UI;
using GaltaVan.LabAssistant.Devices;
using GaltaVan.LabAssistant.Devices.Implementations.Renbenex;
using GaltaVan.Util;

namespace GaltaVan.LabAssistant.Devices.Implementations.Renbenex.Tam3.Calorimeter
{
	/// <summary>
	/// Summary description for ManageCalibrationPointsForm.
	/// </summary>
	internal class ManageCalibrationPointsForm : GaltaVan.UI.TopLevelForm
	{
		/// <summary>
		/// Source of the listed points and target of removals, fixed for the form's lifetime.
		/// </summary>
		private ICalibrationPointsInterface calPointIf;
		private System.Windows.Forms.ColumnHeader columnHeader1;
		private System.Windows.Forms.ColumnHeader columnHeader2;
		private System.Windows.Forms.Button button2;
		private System.Windows.Forms.Button buttonRemove;
		private System.ComponentModel.Container components = null;
		private System.Windows.Forms.ListView listViewPoints;

		internal ManageCalibrationPointsForm( string caption, string columnHeader, ICalibrationPointsInterface calPointIf )
		{
			this.calPointIf = calPointIf;
			
			InitializeComponent();

			this.Text = caption;
			// Index 1 is the second of the two columns added in InitializeComponent, so this line
			// must come after that call.
			listViewPoints.Columns[1].Text = columnHeader;

			// Replaces the two sample rows that InitializeComponent puts in the list.
			UpdateList();
		}

		/// <summary>
		/// Clean up any resources being used.
		/// </summary>
		protected override void Dispose( bool disposing )
		{
			if( disposing )
			{
				if (components != null) 
				{
					components.Dispose();
				}
			}
			base.Dispose( disposing );
		}

		private void UpdateList()
		{
			// Clearing first lets the method be called repeatedly without duplicating rows; the
			// first call also drops the designer's sample rows.
			listViewPoints.Items.Clear();

			foreach( TemperatureCalibrationPoint point in calPointIf.GetCalibrationPoints() )
			{
				ListViewItem item = new ListViewItem( new string[] { 
					DoubleUtilities.toString( point.Temperature ),
					DoubleUtilities.toString( point.Value ) } );

				// Kept so buttonRemove_Click can pass the original point object back to the
				// interface.
				item.Tag = point;
				listViewPoints.Items.Add( item );
			}
		}

		#region Windows Form Designer generated code
		/// <summary>
		/// Required method for Designer support - do not modify
		/// the contents of this method with the code editor.
		/// </summary>
		private void InitializeComponent()
		{
			System.Windows.Forms.ListViewItem listViewItem1 = new System.Windows.Forms.ListViewItem(new string[] {
																													 "25",
																													 ".93"}, -1, System.Drawing.SystemColors.WindowText, System.Drawing.SystemColors.Window, new System.Drawing.Font("Microsoft Sans Serif", 8.25F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, 0));
			System.Windows.Forms.ListViewItem listViewItem2 = new System.Windows.Forms.ListViewItem(new string[] {
																													 "150"}, -1, System.Drawing.SystemColors.WindowText, System.Drawing.SystemColors.Window, new System.Drawing.Font("Microsoft Sans Serif", 8.25F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, 0));
			this.listViewPoints = new System.Windows.Forms.ListView();
			this.columnHeader1 = new System.Windows.Forms.ColumnHeader();
			this.columnHeader2 = new System.Windows.Forms.ColumnHeader();
			this.buttonRemove = new System.Windows.Forms.Button();
			this.button2 = new System.Windows.Forms.Button();
			this.SuspendLayout();
			// 
			// listViewPoints
			// 
			this.listViewPoints.Columns.AddRange(new System.Windows.Forms.ColumnHeader[] {
																							 this.columnHeader1,
																							 this.columnHeader2});
			this.listViewPoints.FullRowSelect = true;
			this.listViewPoints.Items.AddRange(new System.Windows.Forms.ListViewItem[] {
																						   listViewItem1,
																						   listViewItem2});
			this.listViewPoints.Location = new System.Drawing.Point(6, 12);
			this.listViewPoints.Name = "listViewPoints";
			this.listViewPoints.Size = new System.Drawing.Size(234, 136);
			this.listViewPoints.TabIndex = 0;
			this.listViewPoints.View = System.Windows.Forms.View.Details;
			// 
			// columnHeader1
			// 
			this.columnHeader1.Text = "Temperature";
			this.columnHeader1.Width = 90;
			// 
			// columnHeader2
			// 
			this.columnHeader2.Text = "AD";
			this.columnHeader2.Width = 140;
			// 
			// buttonRemove
			// 
			this.buttonRemove.Location = new System.Drawing.Point(262, 70);
			this.buttonRemove.Name = "buttonRemove";
			this.buttonRemove.TabIndex = 1;
			this.buttonRemove.Text = "Remove";
			this.buttonRemove.Click += new System.EventHandler(this.buttonRemove_Click);
			// 
			// button2
			// 
			this.button2.DialogResult = System.Windows.Forms.DialogResult.OK;
			this.button2.Location = new System.Drawing.Point(262, 192);
			this.button2.Name = "button2";
			this.button2.TabIndex = 2;
			this.button2.Text = "Done";
			// 
			// ManageCalibrationPointsForm
			// 
			this.AutoScaleBaseSize = new System.Drawing.Size(5, 13);
			this.ClientSize = new System.Drawing.Size(354, 225);
			this.Controls.Add(this.button2);
			this.Controls.Add(this.buttonRemove);
			this.Controls.Add(this.listViewPoints);
			this.FormBorderStyle = System.Windows.Forms.FormBorderStyle.FixedDialog;
			this.MaximizeBox = false;
			this.MinimizeBox = false;
			this.Name = "ManageCalibrationPointsForm";
			this.ShowInTaskbar = false;
			this.StartPosition = System.Windows.Forms.FormStartPosition.CenterScreen;
			this.Text = "Platinum Calibration Points";
			this.ResumeLayout(false);

		}
		#endregion

		private void buttonRemove_Click( object sender, System.EventArgs e )
		{
			ListView.SelectedListViewItemCollection selectedItems = listViewPoints.SelectedItems;
			// The list is not rebuilt inside the loop, so SelectedItems stays stable while each
			// selected point is removed; with nothing selected the loop does nothing.
			for( int i = 0; i < selectedItems.Count; i++ )
			{
				TemperatureCalibrationPoint point = ( TemperatureCalibrationPoint ) selectedItems[i].Tag;
				calPointIf.RemoveCalibrationPoint( point );
			}

			// Rebuilt from the interface so the view shows what the interface now holds.
			UpdateList();
		}
	}
}
