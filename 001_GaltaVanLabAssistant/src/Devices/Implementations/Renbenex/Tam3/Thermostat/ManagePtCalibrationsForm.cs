/*
 * Lists a thermostat's platinum calibration points (temperature and primary and secondary AD
 * readings) and lets the user remove the selected ones. updateList rebuilds the rows from the
 * device when the form is built and after each removal. Each row carries its
 * FullPtCalibrationPoint in Tag, so removal hands that same object back to the device. Errors from
 * reading or removing go to DeviceExceptionManager rather than out of the handlers.
 */
namespace GaltaVan.LabAssistant.Devices.Implementations.Renbenex.Tam3.Thermostat
{
	using System;
	using System.Drawing;
	using System.ComponentModel;
	using System.Windows.Forms;

	using GaltaVan.LabAssistant.Devices;
	using GaltaVan.Util;
	using GaltaVan.UI;

	public class ManagePtCalibrationsForm : GaltaVan.UI.TopLevelForm
	{
		private System.Windows.Forms.ListView listViewPtPoints;
		private System.Windows.Forms.ColumnHeader columnHeader1;
		private System.Windows.Forms.ColumnHeader columnHeader2;
		private System.Windows.Forms.Button button2;
		private System.Windows.Forms.Button buttonRemove;
		/// <summary>
		/// Required designer variable.
		/// </summary>
		private System.ComponentModel.Container components = null;

        private System.Windows.Forms.ColumnHeader columnHeader3;
        private TAM3ThermostatDevice device;

		public ManagePtCalibrationsForm(TAM3ThermostatDevice device)
		{
			//
			// Required for Windows Form Designer support
			//
			InitializeComponent();

			this.device = device;
			updateList();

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

        /// <summary>
        /// An invalid value shows as an empty cell.
        /// </summary>
        static string DoubleToString( DoubleEx val )
        {
            if (!val.Valid)
            {
                return "";
            }
            return DoubleUtilities.toString(val.Value);
        }
        void updateList(  )
        {
            // Clearing first drops the designer's sample rows and any stale rows. If reading fails
            // partway, the rows added before the failure stay.
            listViewPtPoints.Items.Clear();
            try
            {
                foreach (FullPtCalibrationPoint fullPoint in device.GetPtCalibrationPoints(true))
                {
                    ListViewItem lItem = new ListViewItem(new string[] { DoubleToString(fullPoint.Temperature), DoubleToString(fullPoint.ADPrimary), DoubleToString(fullPoint.ADSecondary) });
                    lItem.Tag = fullPoint;
                    listViewPtPoints.Items.Add(lItem);
                }
            }
            catch (Exception ex)
            {
                DeviceExceptionManager.UpdateFailed(ex);
            }

        }

		#region Windows Form Designer generated code
		/// <summary>
		/// Required method for Designer support - do not modify
		/// the contents of this method with the code editor.
		/// </summary>
		private void InitializeComponent()
		{
			listViewPtPoints = new System.Windows.Forms.ListView();
			columnHeader1 = new System.Windows.Forms.ColumnHeader();
			columnHeader2 = new System.Windows.Forms.ColumnHeader();
			buttonRemove = new System.Windows.Forms.Button();
			button2 = new System.Windows.Forms.Button();
			columnHeader3 = new System.Windows.Forms.ColumnHeader();
			this.SuspendLayout();
			// 
			// listViewPtPoints
			// 
			this.listViewPtPoints.Columns.AddRange(new System.Windows.Forms.ColumnHeader[] {
																								columnHeader1,
																								columnHeader2,
																								columnHeader3});
			this.listViewPtPoints.FullRowSelect = true;
			this.listViewPtPoints.Items.AddRange(new System.Windows.Forms.ListViewItem[] {
																							 new System.Windows.Forms.ListViewItem(new string[] {
																																					 "25",
																																					 ".93",
																																					 ".94"}, -1, System.Drawing.SystemColors.WindowText, System.Drawing.SystemColors.Window, new System.Drawing.Font("Microsoft Sans Serif", 8.25F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((System.Byte)(0)))),
																							 new System.Windows.Forms.ListViewItem(new string[] {
																																					 "150"}, -1, System.Drawing.SystemColors.WindowText, System.Drawing.SystemColors.Window, new System.Drawing.Font("Microsoft Sans Serif", 8.25F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((System.Byte)(0))))});
			this.listViewPtPoints.Location = new System.Drawing.Point(6, 12);
			this.listViewPtPoints.Name = "listViewPtPoints";
			this.listViewPtPoints.Size = new System.Drawing.Size(264, 136);
			this.listViewPtPoints.TabIndex = 0;
			this.listViewPtPoints.UseCompatibleStateImageBehavior = false;
			this.listViewPtPoints.View = System.Windows.Forms.View.Details;
			// 
			// columnHeader1
			// 
			this.columnHeader1.Text = "Temperature";
			this.columnHeader1.Width = 80;
			// 
			// columnHeader2
			// 
			this.columnHeader2.Text = "AD Primary";
			this.columnHeader2.Width = 90;
			// 
			// buttonRemove
			// 
			this.buttonRemove.Location = new System.Drawing.Point(276, 70);
			this.buttonRemove.Name = "buttonRemove";
			this.buttonRemove.Size = new System.Drawing.Size(75, 23);
			this.buttonRemove.TabIndex = 1;
			this.buttonRemove.Text = "Remove";
			this.buttonRemove.Click += new System.EventHandler(this.buttonRemove_Click);
			// 
			// button2
			// 
			this.button2.DialogResult = System.Windows.Forms.DialogResult.OK;
			this.button2.Location = new System.Drawing.Point(276, 190);
			this.button2.Name = "button2";
			this.button2.Size = new System.Drawing.Size(75, 23);
			this.button2.TabIndex = 2;
			this.button2.Text = "Done";
			// 
			// columnHeader3
			// 
			this.columnHeader3.Text = "AD Secondary";
			this.columnHeader3.Width = 90;
			// 
			// ManagePtCalibrationsForm
			//
			this.AutoScaleBaseSize = new System.Drawing.Size(5, 13);
			this.ClientSize = new System.Drawing.Size(361, 225);
			this.Controls.Add(this.button2);
			this.Controls.Add(this.buttonRemove);
			this.Controls.Add(this.listViewPtPoints);
			this.FormBorderStyle = System.Windows.Forms.FormBorderStyle.FixedDialog;
			this.MaximizeBox = false;
			this.MinimizeBox = false;
			this.Name = "ManagePtCalibrationsForm";
			this.ShowInTaskbar = false;
			this.StartPosition = System.Windows.Forms.FormStartPosition.CenterScreen;
			this.Text = "Platinum Calibration Points";
			this.Load += new System.EventHandler(this.ManagePtCalibrationsForm_Load);
			this.ResumeLayout(false);

		}
		#endregion

		/// <summary>
		/// Removes the selected points one at a time. An exception stops the rest of the loop, but
		/// the list is still reloaded afterwards to show what the device now holds.
		/// </summary>
		private void buttonRemove_Click(object sender, System.EventArgs e)
		{
			try
			{
				ListView.SelectedListViewItemCollection items = this.listViewPtPoints.SelectedItems;
				for (int i = 0; i < items.Count; i++)
				{
					FullPtCalibrationPoint fullPoint = 
						(FullPtCalibrationPoint)items[i].Tag;
					device.RemovePtCalibrationPoint(fullPoint);
				}
			} 
			catch (Exception ex)
			{
				DeviceExceptionManager.ActionFailed(ex);
			}
			updateList();
		}

		private void ManagePtCalibrationsForm_Load(object sender, System.EventArgs e)
		{
		
		}
	}
}
