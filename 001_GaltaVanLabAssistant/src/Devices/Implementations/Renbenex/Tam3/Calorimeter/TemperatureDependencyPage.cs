/*
 * Windows Forms page for a TAM3 calorimeter device with three actions: view its temperature
 * calibration data as text, sample steady-state offsets on the device, and manage the stored
 * calibration points for one of two steady-state constants. Each button handler calls the device
 * directly and reports failures through DeviceExceptionManager.ActionFailed. For calibration
 * points, the nested CalibrationPointInterface pairs this page's device with one
 * SteadyStateConstant. It serves as the data source that ManageCalibrationPointsForm uses to list
 * and remove points while the modal dialog is open.
 */
using System;
using System.Drawing;
using System.ComponentModel;
using System.Windows.Forms;
using GaltaVan;
using GaltaVan.Util;
using GaltaVan.UI;

using GaltaVan.LabAssistant.Devices;
using GaltaVan.LabAssistant.Devices.Implementations.Renbenex;
using GaltaVan.LabAssistant.UI;
using GaltaVan.LabAssistant.Security;

namespace GaltaVan.LabAssistant.Devices.Implementations.Renbenex.Tam3.Calorimeter
{
	/// <summary>
	/// Summary description for TemperatureDependencyPage.
	/// </summary>
	public class TemperatureDependencyPage : Form
	{
		private TAM3CalorimeterDevice device;
		private CalorimeterDeviceCache deviceCache;

		/// <summary>
		/// The cache lookup is cast to CalorimeterDeviceCache, so construction throws
		/// InvalidCastException if the cache manager returns a cache of another type for this
		/// device.
		/// </summary>
		public TemperatureDependencyPage(TAM3CalorimeterDevice device)
		{
			this.device = device;
			this.deviceCache = (CalorimeterDeviceCache)
				DeviceCacheManager.GetDeviceCache(device);

			//
			// Required for Windows Form Designer support
			//
			InitializeComponent();

		}

		/// <summary>
		/// Clean up any resources being used.
		/// </summary>
		protected override void Dispose( bool disposing )
		{
			// Designer components are released only on an explicit dispose; base.Dispose runs in
			// both cases.
			if( disposing )
			{
				if( components != null )
					components.Dispose();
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
            this.bnViewTemperatureCalibrationData = new System.Windows.Forms.Button();
            this.label1 = new System.Windows.Forms.Label();
            this.buttonSampleSteadyState = new System.Windows.Forms.Button();
            this.label2 = new System.Windows.Forms.Label();
            this.bnViewUHeatsinkOffset = new System.Windows.Forms.Button();
            this.bnViewADOffset = new System.Windows.Forms.Button();
            this.SuspendLayout();
            // 
            // bnViewTemperatureCalibrationData
            // 
            this.bnViewTemperatureCalibrationData.Location = new System.Drawing.Point(12, 34);
            this.bnViewTemperatureCalibrationData.Name = "bnViewTemperatureCalibrationData";
            this.bnViewTemperatureCalibrationData.Size = new System.Drawing.Size(200, 23);
            this.bnViewTemperatureCalibrationData.TabIndex = 10;
            this.bnViewTemperatureCalibrationData.Text = "View Temperature Calibration Data...";
            this.bnViewTemperatureCalibrationData.Click += new System.EventHandler(this.bnViewTemperatureCalibrationData_Click);
            // 
            // label1
            // 
            this.label1.Location = new System.Drawing.Point(12, 12);
            this.label1.Name = "label1";
            this.label1.Size = new System.Drawing.Size(666, 20);
            this.label1.TabIndex = 11;
            this.label1.Text = "Note: Non-static temperature dependency calibration is done by performing a \'Full " +
                "system calibration\' of the thermostat.";
            // 
            // buttonSampleSteadyState
            // 
            this.buttonSampleSteadyState.Location = new System.Drawing.Point(12, 124);
            this.buttonSampleSteadyState.Name = "buttonSampleSteadyState";
            this.buttonSampleSteadyState.Size = new System.Drawing.Size(168, 23);
            this.buttonSampleSteadyState.TabIndex = 12;
            this.buttonSampleSteadyState.Text = "Sample steady-state offsets";
            this.buttonSampleSteadyState.Click += new System.EventHandler(this.buttonSampleSteadyState_Click);
            // 
            // label2
            // 
            this.label2.Location = new System.Drawing.Point(12, 100);
            this.label2.Name = "label2";
            this.label2.Size = new System.Drawing.Size(626, 23);
            this.label2.TabIndex = 13;
            this.label2.Text = "Steady-state offsets (uPeltier-offset and AD-offset) should be sampled when the c" +
                "alorimeter has reached a steady-state.";
            // 
            // bnViewUHeatsinkOffset
            // 
            this.bnViewUHeatsinkOffset.Location = new System.Drawing.Point(12, 154);
            this.bnViewUHeatsinkOffset.Name = "bnViewUHeatsinkOffset";
            this.bnViewUHeatsinkOffset.Size = new System.Drawing.Size(166, 23);
            this.bnViewUHeatsinkOffset.TabIndex = 14;
            this.bnViewUHeatsinkOffset.Text = "View uHeatsinkOffset data...";
            this.bnViewUHeatsinkOffset.Click += new System.EventHandler(this.bnViewUHeatsinkOffset_Click);
            // 
            // bnViewADOffset
            // 
            this.bnViewADOffset.Location = new System.Drawing.Point(186, 154);
            this.bnViewADOffset.Name = "bnViewADOffset";
            this.bnViewADOffset.Size = new System.Drawing.Size(166, 23);
            this.bnViewADOffset.TabIndex = 15;
            this.bnViewADOffset.Text = "View adOffset data...";
            this.bnViewADOffset.Click += new System.EventHandler(this.bnViewADOffset_Click);
            // 
            // TemperatureDependencyPage
            // 
            this.AutoScaleBaseSize = new System.Drawing.Size(5, 13);
            this.ClientSize = new System.Drawing.Size(694, 500);
            this.Controls.Add(this.bnViewADOffset);
            this.Controls.Add(this.bnViewUHeatsinkOffset);
            this.Controls.Add(this.label2);
            this.Controls.Add(this.buttonSampleSteadyState);
            this.Controls.Add(this.label1);
            this.Controls.Add(this.bnViewTemperatureCalibrationData);
            this.Name = "TemperatureDependencyPage";
            this.Text = "TemperatureDependencyPage";
            this.ResumeLayout(false);

		}
		#endregion

		private System.Windows.Forms.Button bnViewTemperatureCalibrationData;
		private System.Windows.Forms.Label label1;
		private System.Windows.Forms.Button buttonSampleSteadyState;
		private System.Windows.Forms.Label label2;
		private System.Windows.Forms.Button bnViewUHeatsinkOffset;
		private System.Windows.Forms.Button bnViewADOffset;
		/// <summary>
		/// Required designer variable.
		/// </summary>
		private System.ComponentModel.Container components = null;

		private void bnViewTemperatureCalibrationData_Click(object sender, System.EventArgs e)
		{
			try
			{
				string dataString = device.GetTemperatureCalibrationDataString();
				// The text is shown with this page as owner; any error from fetching or showing it
				// is reported rather than propagated to the event loop.
				TextViewerForm.Show(this, dataString);
			}
			catch(Exception ex)
			{
				DeviceExceptionManager.ActionFailed(ex);
			}

		}

		private void buttonSampleSteadyState_Click(object sender, System.EventArgs e)
		{
			try
			{
				device.SampleAndAddSteadyState();
			}
			catch(Exception ex)
			{
				DeviceExceptionManager.ActionFailed(ex);
			}
		}

		/// <summary>
		/// The dialog reads and removes points through the adapter, which calls the device live,
		/// and the using block disposes the form as soon as the modal dialog closes.
		/// </summary>
		private void ManageCalibrationPoints(
			SteadyStateConstant constant, string caption, string columnHeader)
		{
			TemperatureDependencyPage.CalibrationPointInterface calPtInterface = 
				new CalibrationPointInterface(this, constant);
			using (ManageCalibrationPointsForm form = 
					   new ManageCalibrationPointsForm(caption, columnHeader, calPtInterface))
			{
				BaseUIProvider.ShowDialog(form);
			}


		}

		private void bnViewUHeatsinkOffset_Click(object sender, System.EventArgs e)
		{
			ManageCalibrationPoints(SteadyStateConstant.UHeatsinkOffset, 
				"Manage uHeatsinkOffset",  "uHeatsinkOffset");
		}

		private void bnViewADOffset_Click(object sender, System.EventArgs e)
		{
			ManageCalibrationPoints(SteadyStateConstant.ADOffset, 
				"Manage adOffset",  "adOffset");
		}

		/// <summary>
		/// Adapter handed to ManageCalibrationPointsForm; as a nested class it may reach the
		/// owner's private device field.
		/// </summary>
		class CalibrationPointInterface : ICalibrationPointsInterface
		{

			internal CalibrationPointInterface(
				TemperatureDependencyPage owner, SteadyStateConstant constant)
			{
				this.owner = owner;
				this.constant = constant;
			}
			/// <summary>
			/// Access denial shows a security message and communication errors are swallowed, both
			/// yielding an empty array so the dialog still opens with no rows; any other exception
			/// is rethrown with its original stack trace.
			/// </summary>
			public TemperatureCalibrationPoint[] GetCalibrationPoints()
			{
				try
				{
					return owner.device.GetCalibrationPoints(constant);
				}
				catch (System.UnauthorizedAccessException e)
				{
					SecurityMessage.UnauthorizedAccess(e);
					return new TemperatureCalibrationPoint[0];
				}
				catch (Exception e)
				{
					if (ExceptionManager.IsCommunicationException(e))
					{
						return new TemperatureCalibrationPoint[0];
					}
					else
					{
						throw;
					}
				}

			}

			/// <summary>
			/// Failures are reported here and not rethrown, so the dialog's remove action returns
			/// normally even when the device rejected it.
			/// </summary>
			public void RemoveCalibrationPoint(TemperatureCalibrationPoint pt)
			{
				try
				{
					owner.device.RemoveCalibrationPoint(constant, pt);
				}
				catch (Exception e)
				{
					DeviceExceptionManager.ActionFailed(e);
				}
			}

			private TemperatureDependencyPage owner;
			private SteadyStateConstant constant;

		}

	}
}
