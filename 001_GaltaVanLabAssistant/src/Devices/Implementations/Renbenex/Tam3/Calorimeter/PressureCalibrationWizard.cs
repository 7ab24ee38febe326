/*
 * Runs a wizard dialog that calibrates a calorimeter or ampoule pressure sensor on a TAM3
 * calorimeter device by fitting a straight line through two pressure/voltage points. The points
 * come from one of two sources. The user can type them from the sensor's sheet, or enter two
 * applied pressures, each paired with the average of ten voltage rows read from the device cache's
 * history table. A nested listener sums appended rows under a lock, a poll timer checks the count
 * and advances pages, and the Start/Next/Previous/Finish overrides with the enabled-state
 * properties drive the page flow. On finish the fitted coefficients are written to the device.
 */
using System;
using System.ComponentModel;
using System.Text;
using System.Windows.Forms;
using GaltaVan.Util;
using GaltaVan.DataSets;
using GaltaVan.LabAssistant.Devices;
using GaltaVan.LabAssistant.UI;

namespace GaltaVan.LabAssistant.Devices.Implementations.Renbenex.Tam3.Calorimeter
{
	/// <summary>
	/// All pages sit at the same location and are shown one at a time through ShowPage. This class
	/// supplies the page order and the button states that WizardForm asks for.
	/// </summary>
	public class PressureCalibrationWizard : WizardForm
	{
		private System.ComponentModel.IContainer components;
		private GaltaVan.LabAssistant.UI.WizardPage pageEnterP0;
		internal GaltaVan.UI.FormattedEdit editP0;
		private System.Windows.Forms.Label label1;
		private System.Windows.Forms.Label label2;
		private GaltaVan.LabAssistant.UI.WizardPage pageMeasureP0;
		private System.Windows.Forms.Label label3;
		private GaltaVan.LabAssistant.UI.WizardPage pageEnterP1;
		private GaltaVan.LabAssistant.UI.WizardPage pageMeasureP1;
		private System.Windows.Forms.Label label5;
		internal GaltaVan.UI.FormattedEdit editP1;
		private System.Windows.Forms.Label label4;
		private System.Windows.Forms.Timer timerPoll;
        /// <summary>
        /// Number of voltage rows that must arrive after a measure page opens before their average
        /// is taken and the wizard moves on.
        /// </summary>
        private const int NumRequiredReadouts = 10;
        private System.Windows.Forms.Label label6;
        private System.Windows.Forms.Label labelRemainingReadoutsP0;
        private System.Windows.Forms.Label labelRemainingReadoutsP1;
        private System.Windows.Forms.Label label8;
        private System.Windows.Forms.Label label9;
        private WizardPage pageSensorId;
        private WizardPage pageCalibrationType;
        private WizardPage pageEnterSheetData;
        private Label label10;
        private Label label7;
        private TextBox editSensorId;
        private RadioButton radioMeasureVoltages;
        private RadioButton radioSpecifyVoltages;
        private Label label11;
        private Label label17;
        private Label label16;
        internal GaltaVan.UI.FormattedEdit editSheetUB;
        private Label label15;
        internal GaltaVan.UI.FormattedEdit editSheetUA;
        private Label label14;
        internal GaltaVan.UI.FormattedEdit editSheetPB;
        private Label label13;
        private Label label12;
        internal GaltaVan.UI.FormattedEdit editSheetPA;
        private Label label18;
        /// <summary>
        /// Selects which sensor is calibrated. It picks the history table key, the first page and
        /// which device settings are written.
        /// </summary>
        public enum PressureSensor
        {
            Calorimeter,
            Ampoule
        }
		private enum CalibrationType
		{
			MeasureVoltages,
			EnterSheetData
		}
		/// <summary>
		/// These values are assigned to the WizardPage Id properties in the constructor, so GoPage
		/// can show a page by casting one of them.
		/// </summary>
		private enum PageId
		{
			EnterIds,
			PickCalibrationType,
			EnterP0,
			MeasureP0,
			EnterP1,
			MeasureP1,
			EnterSheetData,
		}
		/// <summary>
		/// Accumulates potential readings appended to the owner's voltage history table between
		/// BeginMeasure and EndMeasure. The sum and count are touched by the table's change event
		/// and by the timer-driven poll, so every access takes the lock on this instance.
		/// </summary>
		private class TableListener
		{
			readonly private PressureCalibrationWizard m_owner;

			private double m_sumUPressureReadount;
			private int m_countUPressureReadouts;

			internal TableListener(PressureCalibrationWizard owner)
			{
				m_owner = owner;
			}

			internal void Subscribe()
			{
				m_owner.m_uPressureHistory.ValueChanged += new ValueChangedEventHandler(history_ValueChanged);
			}

			internal void Unsubscribe()
			{
				// A new delegate for the same method and target compares equal, so this removes
				// the handler added in Subscribe.
				m_owner.m_uPressureHistory.ValueChanged -= new ValueChangedEventHandler(history_ValueChanged);
			}

			/// <summary>
			/// Resets the running sum and count so that only rows appended after the measure page
			/// opened are averaged.
			/// </summary>
			internal void BeginMeasure()
			{
				lock(this)
				{
					m_sumUPressureReadount = 0;
					m_countUPressureReadouts = 0;
				}
			}

			internal int NumReadouts
			{
				get
				{
					int result;

					lock(this)
					{
						result = m_countUPressureReadouts;
					}

					return result;
				}
			}

			/// <summary>
			/// Returns the mean voltage, e.g. a sum of 5.0 over 10 rows gives 0.5. It is only
			/// called once NumReadouts has reached NumRequiredReadouts, so the count is non-zero
			/// there.
			/// </summary>
			internal double EndMeasure()
			{
				double result;

				lock(this)
				{
					result = m_sumUPressureReadount / m_countUPressureReadouts;
				}

				return result;
			}

			private void history_ValueChanged(object sender, ValueChangedEventArgs e)
			{
				// Ignores changes raised for any other value and any change that is not a row
				// append.
				if(e.Value != m_owner.m_uPressureHistory)
					return;

				TableValue.TableAppendChange appendChange = e.ValueChange as TableValue.TableAppendChange;
				if(appendChange == null)
					return;

				TableValue tableValue = m_owner.m_uPressureHistory;

				IDoubleVector timeColumn = tableValue.getDoubleColumn( "time" );
				IDoubleVector uColumn = tableValue.getDoubleColumn( "potential" );

				// Every row from the first appended index up to the current table height is added,
				// so an append of several rows counts each one. For example, first index 40 and
				// height 43 add rows 40, 41 and 42.
				int indexFirst = appendChange.getIndexFirstAppendedValue();
				int count = tableValue.getHeight();

				lock(this)
				{
					for(int i = indexFirst; i < count; i++)
					{
						double value = uColumn[i];
						m_sumUPressureReadount += value;
						m_countUPressureReadouts++;
					}
				}
			}
		}

		readonly private TAM3CalorimeterDevice m_device;
		readonly private CalorimeterDeviceCache m_deviceCache;
		readonly private PressureSensor m_pressureSensor;
		/// <summary>
		/// History table of sensor voltages taken from the device cache. Its key depends on the
		/// chosen sensor.
		/// </summary>
		private TableValue m_uPressureHistory;
		private TableListener m_tableListener;
		private CalibrationType m_calibrationType;

		/// <summary>
		/// Start overwrites this inside the constructor, so the initial value only matters before
		/// then.
		/// </summary>
		private PageId m_idCurrentPage = PageId.EnterP0;
		/// <summary>
		/// Averaged measured voltages at the first and second applied pressures, filled in by
		/// UpdateReadoutPoll.
		/// </summary>
		double m_uP0, m_uP1;

		#region Windows Form Designer generated code
		private void InitializeComponent()
		{
			this.components = new System.ComponentModel.Container();
			System.ComponentModel.ComponentResourceManager resources = new System.ComponentModel.ComponentResourceManager(typeof(PressureCalibrationWizard));
			this.pageEnterP0 = new GaltaVan.LabAssistant.UI.WizardPage();
			this.editP0 = new GaltaVan.UI.FormattedEdit();
			this.label1 = new System.Windows.Forms.Label();
			this.label2 = new System.Windows.Forms.Label();
			this.pageMeasureP0 = new GaltaVan.LabAssistant.UI.WizardPage();
			this.labelRemainingReadoutsP0 = new System.Windows.Forms.Label();
			this.label6 = new System.Windows.Forms.Label();
			this.label3 = new System.Windows.Forms.Label();
			this.pageEnterP1 = new GaltaVan.LabAssistant.UI.WizardPage();
			this.label5 = new System.Windows.Forms.Label();
			this.editP1 = new GaltaVan.UI.FormattedEdit();
			this.label4 = new System.Windows.Forms.Label();
			this.pageMeasureP1 = new GaltaVan.LabAssistant.UI.WizardPage();
			this.labelRemainingReadoutsP1 = new System.Windows.Forms.Label();
			this.label8 = new System.Windows.Forms.Label();
			this.label9 = new System.Windows.Forms.Label();
			this.timerPoll = new System.Windows.Forms.Timer(this.components);
			this.pageSensorId = new GaltaVan.LabAssistant.UI.WizardPage();
			this.label10 = new System.Windows.Forms.Label();
			this.label7 = new System.Windows.Forms.Label();
			this.editSensorId = new System.Windows.Forms.TextBox();
			this.pageCalibrationType = new GaltaVan.LabAssistant.UI.WizardPage();
			this.radioMeasureVoltages = new System.Windows.Forms.RadioButton();
			this.radioSpecifyVoltages = new System.Windows.Forms.RadioButton();
			this.label11 = new System.Windows.Forms.Label();
			this.pageEnterSheetData = new GaltaVan.LabAssistant.UI.WizardPage();
			this.label17 = new System.Windows.Forms.Label();
			this.label16 = new System.Windows.Forms.Label();
			this.editSheetUB = new GaltaVan.UI.FormattedEdit();
			this.label15 = new System.Windows.Forms.Label();
			this.editSheetUA = new GaltaVan.UI.FormattedEdit();
			this.label14 = new System.Windows.Forms.Label();
			this.editSheetPB = new GaltaVan.UI.FormattedEdit();
			this.label13 = new System.Windows.Forms.Label();
			this.label12 = new System.Windows.Forms.Label();
			this.editSheetPA = new GaltaVan.UI.FormattedEdit();
			this.label18 = new System.Windows.Forms.Label();
			this.pageEnterP0.SuspendLayout();
			this.pageMeasureP0.SuspendLayout();
			this.pageEnterP1.SuspendLayout();
			this.pageMeasureP1.SuspendLayout();
			this.pageSensorId.SuspendLayout();
			this.pageCalibrationType.SuspendLayout();
			this.pageEnterSheetData.SuspendLayout();
			this.SuspendLayout();
			// 
			// pageEnterP0
			// 
			this.pageEnterP0.Controls.Add(this.editP0);
			this.pageEnterP0.Controls.Add(this.label1);
			this.pageEnterP0.Controls.Add(this.label2);
			this.pageEnterP0.Location = new System.Drawing.Point(0, 0);
			this.pageEnterP0.Name = "pageEnterP0";
			this.pageEnterP0.Size = new System.Drawing.Size(414, 194);
			this.pageEnterP0.TabIndex = 4;
			this.pageEnterP0.Visible = false;
			// 
			// editP0
			// 
			this.editP0.BackColor = System.Drawing.Color.Transparent;
			this.editP0.EditColor = System.Drawing.SystemColors.Window;
			this.editP0.Format = "#.#####";
			this.editP0.Location = new System.Drawing.Point(133, 62);
			this.editP0.Name = "editP0";
			this.editP0.Size = new System.Drawing.Size(54, 20);
			this.editP0.TabIndex = 9;
			this.editP0.UsePrefix = true;
			this.editP0.Value = 0;
			this.editP0.WantedUnit = "bar";
			this.editP0.TextChanged += new System.EventHandler(this.edit_TextChanged);
			// 
			// label1
			// 
			this.label1.Anchor = ((System.Windows.Forms.AnchorStyles)(((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Left) 
            | System.Windows.Forms.AnchorStyles.Right)));
			this.label1.Location = new System.Drawing.Point(12, 9);
			this.label1.Name = "label1";
			this.label1.Size = new System.Drawing.Size(390, 55);
			this.label1.TabIndex = 7;
			this.label1.Text = "In order to calibrate the pressure signal, you will need to apply two different l" +
				"evels of pressure and measure them. Please set the first level of pressure, meas" +
				"ure it and enter the value.";
			// 
			// label2
			// 
			this.label2.AutoSize = true;
			this.label2.Location = new System.Drawing.Point(24, 64);
			this.label2.Name = "label2";
			this.label2.Size = new System.Drawing.Size(100, 13);
			this.label2.TabIndex = 8;
			this.label2.Text = "Measured pressure:";
			// 
			// pageMeasureP0
			// 
			this.pageMeasureP0.Controls.Add(this.labelRemainingReadoutsP0);
			this.pageMeasureP0.Controls.Add(this.label6);
			this.pageMeasureP0.Controls.Add(this.label3);
			this.pageMeasureP0.Location = new System.Drawing.Point(0, 0);
			this.pageMeasureP0.Name = "pageMeasureP0";
			this.pageMeasureP0.Size = new System.Drawing.Size(414, 194);
			this.pageMeasureP0.TabIndex = 5;
			this.pageMeasureP0.Visible = false;
			// 
			// labelRemainingReadoutsP0
			// 
			this.labelRemainingReadoutsP0.AutoSize = true;
			this.labelRemainingReadoutsP0.Location = new System.Drawing.Point(134, 64);
			this.labelRemainingReadoutsP0.Name = "labelRemainingReadoutsP0";
			this.labelRemainingReadoutsP0.Size = new System.Drawing.Size(10, 13);
			this.labelRemainingReadoutsP0.TabIndex = 2;
			this.labelRemainingReadoutsP0.Text = "-";
			// 
			// label6
			// 
			this.label6.AutoSize = true;
			this.label6.Location = new System.Drawing.Point(24, 64);
			this.label6.Name = "label6";
			this.label6.Size = new System.Drawing.Size(104, 13);
			this.label6.TabIndex = 1;
			this.label6.Text = "Remaining readouts:";
			// 
			// label3
			// 
			this.label3.Anchor = ((System.Windows.Forms.AnchorStyles)(((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Left) 
            | System.Windows.Forms.AnchorStyles.Right)));
			this.label3.Location = new System.Drawing.Point(12, 9);
			this.label3.Name = "label3";
			this.label3.Size = new System.Drawing.Size(390, 115);
			this.label3.TabIndex = 0;
			this.label3.Text = "Please wait while the sensor voltage is being measured.";
			// 
			// pageEnterP1
			// 
			this.pageEnterP1.Controls.Add(this.label5);
			this.pageEnterP1.Controls.Add(this.editP1);
			this.pageEnterP1.Controls.Add(this.label4);
			this.pageEnterP1.Location = new System.Drawing.Point(0, 0);
			this.pageEnterP1.Name = "pageEnterP1";
			this.pageEnterP1.Size = new System.Drawing.Size(414, 194);
			this.pageEnterP1.TabIndex = 6;
			this.pageEnterP1.Visible = false;
			// 
			// label5
			// 
			this.label5.Anchor = ((System.Windows.Forms.AnchorStyles)(((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Left) 
            | System.Windows.Forms.AnchorStyles.Right)));
			this.label5.Location = new System.Drawing.Point(12, 9);
			this.label5.Name = "label5";
			this.label5.Size = new System.Drawing.Size(390, 39);
			this.label5.TabIndex = 12;
			this.label5.Text = "Please set a second level of pressure, measure it and enter the value.";
			// 
			// editP1
			// 
			this.editP1.BackColor = System.Drawing.Color.Transparent;
			this.editP1.EditColor = System.Drawing.SystemColors.Window;
			this.editP1.Format = "#.#####";
			this.editP1.Location = new System.Drawing.Point(133, 62);
			this.editP1.Name = "editP1";
			this.editP1.Size = new System.Drawing.Size(54, 20);
			this.editP1.TabIndex = 11;
			this.editP1.UsePrefix = true;
			this.editP1.Value = 0;
			this.editP1.WantedUnit = "bar";
			this.editP1.TextChanged += new System.EventHandler(this.edit_TextChanged);
			// 
			// label4
			// 
			this.label4.AutoSize = true;
			this.label4.Location = new System.Drawing.Point(24, 64);
			this.label4.Name = "label4";
			this.label4.Size = new System.Drawing.Size(100, 13);
			this.label4.TabIndex = 10;
			this.label4.Text = "Measured pressure:";
			// 
			// pageMeasureP1
			// 
			this.pageMeasureP1.Controls.Add(this.labelRemainingReadoutsP1);
			this.pageMeasureP1.Controls.Add(this.label8);
			this.pageMeasureP1.Controls.Add(this.label9);
			this.pageMeasureP1.Location = new System.Drawing.Point(0, 0);
			this.pageMeasureP1.Name = "pageMeasureP1";
			this.pageMeasureP1.Size = new System.Drawing.Size(414, 194);
			this.pageMeasureP1.TabIndex = 7;
			this.pageMeasureP1.Visible = false;
			// 
			// labelRemainingReadoutsP1
			// 
			this.labelRemainingReadoutsP1.AutoSize = true;
			this.labelRemainingReadoutsP1.Location = new System.Drawing.Point(134, 64);
			this.labelRemainingReadoutsP1.Name = "labelRemainingReadoutsP1";
			this.labelRemainingReadoutsP1.Size = new System.Drawing.Size(10, 13);
			this.labelRemainingReadoutsP1.TabIndex = 4;
			this.labelRemainingReadoutsP1.Text = "-";
			// 
			// label8
			// 
			this.label8.AutoSize = true;
			this.label8.Location = new System.Drawing.Point(24, 64);
			this.label8.Name = "label8";
			this.label8.Size = new System.Drawing.Size(104, 13);
			this.label8.TabIndex = 3;
			this.label8.Text = "Remaining readouts:";
			// 
			// label9
			// 
			this.label9.Anchor = ((System.Windows.Forms.AnchorStyles)(((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Left) 
            | System.Windows.Forms.AnchorStyles.Right)));
			this.label9.Location = new System.Drawing.Point(12, 9);
			this.label9.Name = "label9";
			this.label9.Size = new System.Drawing.Size(390, 115);
			this.label9.TabIndex = 5;
			this.label9.Text = "Please wait while the sensor voltage is being measured.";
			// 
			// timerPoll
			// 
			this.timerPoll.Tick += new System.EventHandler(this.timerPoll_Tick);
			// 
			// pageSensorId
			// 
			this.pageSensorId.Controls.Add(this.label10);
			this.pageSensorId.Controls.Add(this.label7);
			this.pageSensorId.Controls.Add(this.editSensorId);
			this.pageSensorId.Location = new System.Drawing.Point(0, 0);
			this.pageSensorId.Name = "pageSensorId";
			this.pageSensorId.Size = new System.Drawing.Size(414, 194);
			this.pageSensorId.TabIndex = 8;
			this.pageSensorId.Visible = false;
			// 
			// label10
			// 
			this.label10.AutoSize = true;
			this.label10.Location = new System.Drawing.Point(33, 33);
			this.label10.Name = "label10";
			this.label10.Size = new System.Drawing.Size(54, 13);
			this.label10.TabIndex = 10;
			this.label10.Text = "Sensor id:";
			// 
			// label7
			// 
			this.label7.AutoSize = true;
			this.label7.Location = new System.Drawing.Point(12, 9);
			this.label7.Name = "label7";
			this.label7.Size = new System.Drawing.Size(184, 13);
			this.label7.TabIndex = 8;
			this.label7.Text = "Please specify the pressure sensor id.";
			// 
			// editSensorId
			// 
			this.editSensorId.Location = new System.Drawing.Point(105, 30);
			this.editSensorId.Name = "editSensorId";
			this.editSensorId.Size = new System.Drawing.Size(82, 20);
			this.editSensorId.TabIndex = 1;
			this.editSensorId.TextChanged += new System.EventHandler(this.edit_TextChanged);
			// 
			// pageCalibrationType
			// 
			this.pageCalibrationType.Controls.Add(this.radioMeasureVoltages);
			this.pageCalibrationType.Controls.Add(this.radioSpecifyVoltages);
			this.pageCalibrationType.Controls.Add(this.label11);
			this.pageCalibrationType.Location = new System.Drawing.Point(0, 0);
			this.pageCalibrationType.Name = "pageCalibrationType";
			this.pageCalibrationType.Size = new System.Drawing.Size(414, 194);
			this.pageCalibrationType.TabIndex = 9;
			this.pageCalibrationType.Visible = false;
			// 
			// radioMeasureVoltages
			// 
			this.radioMeasureVoltages.AutoSize = true;
			this.radioMeasureVoltages.Location = new System.Drawing.Point(31, 56);
			this.radioMeasureVoltages.Name = "radioMeasureVoltages";
			this.radioMeasureVoltages.Size = new System.Drawing.Size(289, 17);
			this.radioMeasureVoltages.TabIndex = 5;
			this.radioMeasureVoltages.Text = "Apply pressures and have the system measure voltages.";
			this.radioMeasureVoltages.UseVisualStyleBackColor = true;
			this.radioMeasureVoltages.CheckedChanged += new System.EventHandler(this.radio_CheckedChanged);
			// 
			// radioSpecifyVoltages
			// 
			this.radioSpecifyVoltages.AutoSize = true;
			this.radioSpecifyVoltages.Checked = true;
			this.radioSpecifyVoltages.Location = new System.Drawing.Point(31, 33);
			this.radioSpecifyVoltages.Name = "radioSpecifyVoltages";
			this.radioSpecifyVoltages.Size = new System.Drawing.Size(297, 17);
			this.radioSpecifyVoltages.TabIndex = 4;
			this.radioSpecifyVoltages.TabStop = true;
			this.radioSpecifyVoltages.Text = "Enter calibration values supplied with the pressure sensor.";
			this.radioSpecifyVoltages.UseVisualStyleBackColor = true;
			this.radioSpecifyVoltages.CheckedChanged += new System.EventHandler(this.radio_CheckedChanged);
			// 
			// label11
			// 
			this.label11.AutoSize = true;
			this.label11.Location = new System.Drawing.Point(12, 9);
			this.label11.Name = "label11";
			this.label11.Size = new System.Drawing.Size(185, 13);
			this.label11.TabIndex = 3;
			this.label11.Text = "Please specify the type of calibration. ";
			// 
			// pageEnterSheetData
			// 
			this.pageEnterSheetData.Controls.Add(this.label17);
			this.pageEnterSheetData.Controls.Add(this.label16);
			this.pageEnterSheetData.Controls.Add(this.editSheetUB);
			this.pageEnterSheetData.Controls.Add(this.label15);
			this.pageEnterSheetData.Controls.Add(this.editSheetUA);
			this.pageEnterSheetData.Controls.Add(this.label14);
			this.pageEnterSheetData.Controls.Add(this.editSheetPB);
			this.pageEnterSheetData.Controls.Add(this.label13);
			this.pageEnterSheetData.Controls.Add(this.label12);
			this.pageEnterSheetData.Controls.Add(this.editSheetPA);
			this.pageEnterSheetData.Controls.Add(this.label18);
			this.pageEnterSheetData.Location = new System.Drawing.Point(0, 0);
			this.pageEnterSheetData.Name = "pageEnterSheetData";
			this.pageEnterSheetData.Size = new System.Drawing.Size(414, 194);
			this.pageEnterSheetData.TabIndex = 10;
			this.pageEnterSheetData.Visible = false;
			// 
			// label17
			// 
			this.label17.AutoSize = true;
			this.label17.Location = new System.Drawing.Point(12, 131);
			this.label17.Name = "label17";
			this.label17.Size = new System.Drawing.Size(208, 13);
			this.label17.TabIndex = 37;
			this.label17.Text = "Data point 2 (e.g. above ambient pressure)";
			// 
			// label16
			// 
			this.label16.AutoSize = true;
			this.label16.Location = new System.Drawing.Point(12, 82);
			this.label16.Name = "label16";
			this.label16.Size = new System.Drawing.Size(157, 13);
			this.label16.TabIndex = 36;
			this.label16.Text = "Data point 1 (e.g. near vacuum)";
			// 
			// editSheetUB
			// 
			this.editSheetUB.BackColor = System.Drawing.Color.Transparent;
			this.editSheetUB.EditColor = System.Drawing.SystemColors.Window;
			this.editSheetUB.Format = "#.#####";
			this.editSheetUB.Location = new System.Drawing.Point(289, 150);
			this.editSheetUB.Name = "editSheetUB";
			this.editSheetUB.Size = new System.Drawing.Size(54, 20);
			this.editSheetUB.TabIndex = 31;
			this.editSheetUB.UsePrefix = true;
			this.editSheetUB.Value = 0;
			this.editSheetUB.WantedUnit = "V";
			this.editSheetUB.TextChanged += new System.EventHandler(this.edit_TextChanged);
			// 
			// label15
			// 
			this.label15.AutoSize = true;
			this.label15.Location = new System.Drawing.Point(202, 152);
			this.label15.Name = "label15";
			this.label15.Size = new System.Drawing.Size(81, 13);
			this.label15.TabIndex = 34;
			this.label15.Text = "Sensor voltage:";
			// 
			// editSheetUA
			// 
			this.editSheetUA.BackColor = System.Drawing.Color.Transparent;
			this.editSheetUA.EditColor = System.Drawing.SystemColors.Window;
			this.editSheetUA.Format = "#.#####";
			this.editSheetUA.Location = new System.Drawing.Point(289, 101);
			this.editSheetUA.Name = "editSheetUA";
			this.editSheetUA.Size = new System.Drawing.Size(54, 20);
			this.editSheetUA.TabIndex = 29;
			this.editSheetUA.UsePrefix = true;
			this.editSheetUA.Value = 0;
			this.editSheetUA.WantedUnit = "V";
			this.editSheetUA.TextChanged += new System.EventHandler(this.edit_TextChanged);
			// 
			// label14
			// 
			this.label14.AutoSize = true;
			this.label14.Location = new System.Drawing.Point(202, 103);
			this.label14.Name = "label14";
			this.label14.Size = new System.Drawing.Size(81, 13);
			this.label14.TabIndex = 32;
			this.label14.Text = "Sensor voltage:";
			// 
			// editSheetPB
			// 
			this.editSheetPB.BackColor = System.Drawing.Color.Transparent;
			this.editSheetPB.EditColor = System.Drawing.SystemColors.Window;
			this.editSheetPB.Format = "#.#####";
			this.editSheetPB.Location = new System.Drawing.Point(81, 150);
			this.editSheetPB.Name = "editSheetPB";
			this.editSheetPB.Size = new System.Drawing.Size(54, 20);
			this.editSheetPB.TabIndex = 30;
			this.editSheetPB.UsePrefix = true;
			this.editSheetPB.Value = 0;
			this.editSheetPB.WantedUnit = "bar";
			this.editSheetPB.TextChanged += new System.EventHandler(this.edit_TextChanged);
			// 
			// label13
			// 
			this.label13.AutoSize = true;
			this.label13.Location = new System.Drawing.Point(24, 152);
			this.label13.Name = "label13";
			this.label13.Size = new System.Drawing.Size(51, 13);
			this.label13.TabIndex = 30;
			this.label13.Text = "Pressure:";
			// 
			// label12
			// 
			this.label12.Anchor = ((System.Windows.Forms.AnchorStyles)(((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Left) 
            | System.Windows.Forms.AnchorStyles.Right)));
			this.label12.Location = new System.Drawing.Point(12, 9);
			this.label12.Name = "label12";
			this.label12.Size = new System.Drawing.Size(390, 73);
			this.label12.TabIndex = 29;
			this.label12.Text = resources.GetString("label12.Text");
			// 
			// editSheetPA
			// 
			this.editSheetPA.BackColor = System.Drawing.Color.Transparent;
			this.editSheetPA.EditColor = System.Drawing.SystemColors.Window;
			this.editSheetPA.Format = "#.#####";
			this.editSheetPA.Location = new System.Drawing.Point(81, 101);
			this.editSheetPA.Name = "editSheetPA";
			this.editSheetPA.Size = new System.Drawing.Size(54, 20);
			this.editSheetPA.TabIndex = 28;
			this.editSheetPA.UsePrefix = true;
			this.editSheetPA.Value = 0;
			this.editSheetPA.WantedUnit = "bar";
			this.editSheetPA.TextChanged += new System.EventHandler(this.edit_TextChanged);
			// 
			// label18
			// 
			this.label18.AutoSize = true;
			this.label18.Location = new System.Drawing.Point(24, 103);
			this.label18.Name = "label18";
			this.label18.Size = new System.Drawing.Size(51, 13);
			this.label18.TabIndex = 27;
			this.label18.Text = "Pressure:";
			// 
			// PressureCalibrationWizard
			// 
			this.AutoScaleDimensions = new System.Drawing.SizeF(6F, 13F);
			this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
			this.ClientSize = new System.Drawing.Size(414, 234);
			this.Controls.Add(this.pageSensorId);
			this.Controls.Add(this.pageCalibrationType);
			this.Controls.Add(this.pageEnterP0);
			this.Controls.Add(this.pageMeasureP0);
			this.Controls.Add(this.pageEnterP1);
			this.Controls.Add(this.pageMeasureP1);
			this.Controls.Add(this.pageEnterSheetData);
			this.MaximizeBox = false;
			this.MinimizeBox = false;
			this.Name = "PressureCalibrationWizard";
			this.ShowIcon = false;
			this.ShowInTaskbar = false;
			this.StartPosition = System.Windows.Forms.FormStartPosition.CenterScreen;
			this.Text = "Pressure Calibration";
			this.Controls.SetChildIndex(this.pageEnterSheetData, 0);
			this.Controls.SetChildIndex(this.pageMeasureP1, 0);
			this.Controls.SetChildIndex(this.pageEnterP1, 0);
			this.Controls.SetChildIndex(this.pageMeasureP0, 0);
			this.Controls.SetChildIndex(this.pageEnterP0, 0);
			this.Controls.SetChildIndex(this.pageCalibrationType, 0);
			this.Controls.SetChildIndex(this.pageSensorId, 0);
			this.pageEnterP0.ResumeLayout(false);
			this.pageEnterP0.PerformLayout();
			this.pageMeasureP0.ResumeLayout(false);
			this.pageMeasureP0.PerformLayout();
			this.pageEnterP1.ResumeLayout(false);
			this.pageEnterP1.PerformLayout();
			this.pageMeasureP1.ResumeLayout(false);
			this.pageMeasureP1.PerformLayout();
			this.pageSensorId.ResumeLayout(false);
			this.pageSensorId.PerformLayout();
			this.pageCalibrationType.ResumeLayout(false);
			this.pageCalibrationType.PerformLayout();
			this.pageEnterSheetData.ResumeLayout(false);
			this.pageEnterSheetData.PerformLayout();
			this.ResumeLayout(false);

		}
		#endregion

		public PressureCalibrationWizard(TAM3CalorimeterDevice device, PressureSensor pressureSensor)
		{
			m_device = device;
			// The cast throws InvalidCastException if the cache returned for this device is not a
			// CalorimeterDeviceCache.
			m_deviceCache = (CalorimeterDeviceCache)DeviceCacheManager.GetDeviceCache(device);
			m_pressureSensor = pressureSensor;

			InitializeComponent();

			// Page ids must be set before Start runs, because GoPage shows pages by these ids.
			pageSensorId.Id = (int)PageId.EnterIds;
			pageCalibrationType.Id = (int)PageId.PickCalibrationType;
			pageEnterP0.Id = (int)PageId.EnterP0;
			pageMeasureP0.Id = (int)PageId.MeasureP0;
			pageEnterP1.Id = (int)PageId.EnterP1;
			pageMeasureP1.Id = (int)PageId.MeasureP1;
			pageEnterSheetData.Id = (int)PageId.EnterSheetData;

			string uPressureHistoryKey = (pressureSensor == PressureSensor.Ampoule) ? "uAmpoulePressureSensor" : "uPressureSensor";
			m_uPressureHistory = m_deviceCache.GetHistory(uPressureHistoryKey);
			m_tableListener = new TableListener(this);

			// Undefined values leave the fields empty, so NextEnabled and FinishEnabled stay false
			// until the user types a value.
			editP0.ValueEx = DoubleEx.Undefined;
			editP1.ValueEx = DoubleEx.Undefined;
			editSheetPA.ValueEx = editSheetPB.ValueEx = DoubleEx.Undefined;
			editSheetUA.ValueEx = editSheetUB.ValueEx = DoubleEx.Undefined;

			// The listener is attached before the first page is shown, and the timer runs for the
			// dialog's whole life. Rows counted earlier are discarded by BeginMeasure when a
			// measure page opens.
			this.Subscribe();
			Start();

			timerPoll.Enabled = true;
		}

		private void Subscribe()
		{
			m_tableListener.Subscribe();
		}

		private void Unsubscribe()
		{
			m_tableListener.Unsubscribe();
		}

		protected override void Dispose( bool disposing )
		{
			if( disposing )
			{
				// Stopping the timer and detaching the table handler first keeps ticks and table
				// events from reaching a disposed form.
				timerPoll.Enabled = false;
				Unsubscribe();
			}

			if( disposing && (components != null) )
			{
				components.Dispose();
			}

			base.Dispose( disposing );
		}

		/// <summary>
		/// Records the page before showing it, since the enabled-state properties and
		/// UpdateReadoutPoll read m_idCurrentPage. Entering a measure page resets the listener and
		/// runs one poll at once, so the remaining-readouts label shows the full count straight
		/// away.
		/// </summary>
		private void GoPage(PageId idPage, WizardDirection dir)
		{
			m_idCurrentPage = idPage;
			ShowPage((int)idPage, dir);

			if(idPage == PageId.MeasureP0 || idPage == PageId.MeasureP1)
			{
				m_tableListener.BeginMeasure();
				UpdateReadoutPoll();
			}
		}

		override public void Start()
		{
            if (m_pressureSensor == PressureSensor.Calorimeter)
            {
                GoPage(PageId.PickCalibrationType, WizardDirection.Forward);
            }
            else
            {
                GoPage(PageId.EnterIds, WizardDirection.Forward);
            }
		}

		/// <summary>
		/// EnterP1, MeasureP1 and the sheet page have no case here. EnterP1 moves on through
		/// Finish, and MeasureP0 is normally left when UpdateReadoutPoll calls Next.
		/// </summary>
		override public void Next()
		{
			switch(m_idCurrentPage)
			{

                case PageId.EnterIds:
                    GoPage(PageId.PickCalibrationType, WizardDirection.Forward);
					break;
                case PageId.PickCalibrationType:
                    // The calibration type is fixed here and later decides which coefficient
                    // routine runs on finish.
                    m_calibrationType = radioMeasureVoltages.Checked ? CalibrationType.MeasureVoltages : CalibrationType.EnterSheetData;
                    if (m_calibrationType == CalibrationType.MeasureVoltages)
                        GoPage(PageId.EnterP0, WizardDirection.Forward);
                    else
                        GoPage(PageId.EnterSheetData, WizardDirection.Forward);
					break;
				case PageId.EnterP0:
					GoPage(PageId.MeasureP0, WizardDirection.Forward);
					break;
				case PageId.MeasureP0:
					GoPage(PageId.EnterP1, WizardDirection.Forward);
					break;
				case PageId.EnterP1:
					GoPage(PageId.MeasureP1, WizardDirection.Forward);
					break;
			}
		}

		override public void Previous()
		{
			switch(m_idCurrentPage)
			{
                case PageId.PickCalibrationType:
                    GoPage(PageId.EnterIds, WizardDirection.Backward);
                    break;
				case PageId.EnterP0:
					GoPage(PageId.PickCalibrationType, WizardDirection.Backward);
					break;
				case PageId.MeasureP0:
				// Going back from EnterP1 returns to EnterP0, so the first point is entered and
				// measured again.
				case PageId.EnterP1:
					GoPage(PageId.EnterP0, WizardDirection.Backward);
					break;
				case PageId.MeasureP1:
					GoPage(PageId.EnterP1, WizardDirection.Backward);
					break;
                case PageId.EnterSheetData:
                    GoPage(PageId.PickCalibrationType, WizardDirection.Backward);
                    break;
			}
		}

		private void CalculateAndSetCoeffs_Measured()
		{
			double p0 = editP0.Value;
			double p1 = editP1.Value;
			double u0 = m_uP0;
			double u1 = m_uP1;

			// Fits u = a*p + b through both points, and c is the fitted voltage at p = 1. For
			// example, p0 = 0, u0 = 0.1, p1 = 2, u1 = 0.5 gives a = 0.2, b = 0.1 and c = 0.3.
			double a = (u1 - u0) / (p1 - p0);
			double b = u0 - p0 * a;
			double c = b + a;

            if (m_pressureSensor == PressureSensor.Ampoule)
            {
                // Only the ampoule branch stores the typed sensor id on the device.
                string sensorId = editSensorId.Text;
                m_device.SetAmpoulePressureSensorSettings(PressureCalibrationType.TwoPoint, b, c, p0, p1);
                m_device.AmpoulePressureSensorId = sensorId;
                m_device.HasAmpoulePressureSensor = true;
            }
            else
            {
                m_device.SetPressureSensorSettings(PressureCalibrationType.TwoPoint, b, c, p0, p1);
                m_device.HasPressureSensor = true;
            }
		}

		// Recalculate from the supplied voltage value to the formatted voltage format, on
		// which the CoDe solution is built.
		private double CalculateADVoltageFromSensorVoltage(double uSensor)
		{
            // For example, a sheet voltage of 2.0 V becomes 1.0.
            return uSensor * 0.5;
		}

		private void CalculateAndSetCoeffs_Sheet()
		{
            double p0 = editSheetPA.Value;
            // Sheet voltages are halved before fitting so that the same line formula as the
            // measured path applies. Unlike that path, the result is recorded as UserDefined
            // rather than TwoPoint.
            double u0 = CalculateADVoltageFromSensorVoltage(editSheetUA.Value);
            double p1 = editSheetPB.Value;
            double u1 = CalculateADVoltageFromSensorVoltage(editSheetUB.Value);
            
            double a = (u1 - u0) / (p1 - p0);
            double b = u0 - p0 * a;
            double c = b + a;

            if (m_pressureSensor == PressureSensor.Ampoule)
            {
                string sensorId = editSensorId.Text;
                m_device.SetAmpoulePressureSensorSettings(PressureCalibrationType.UserDefined, b, c, p0, p1);
                m_device.AmpoulePressureSensorId = sensorId;
                m_device.HasAmpoulePressureSensor = true;
            }
            else
            {
                m_device.SetPressureSensorSettings(PressureCalibrationType.UserDefined, b, c, p0, p1);
                m_device.HasPressureSensor = true;
            }
		}

		private void CalculateAndSetCoeffs()
		{
			// Any exception from the fit or the device setters is passed to DeviceExceptionManager
			// instead of propagating. Finish still sets DialogResult to OK and closes afterwards.
			try
			{
				if(m_calibrationType == CalibrationType.MeasureVoltages)
				{
					CalculateAndSetCoeffs_Measured();
				}
				else
				{
					CalculateAndSetCoeffs_Sheet();
				}
			}
			catch(Exception ex)
			{
                DeviceExceptionManager.ActionFailed(ex);
			}
		}

		override public void Finish()
		{
			switch(m_idCurrentPage)
			{
				// On EnterP1 the Finish button starts the second measurement rather than ending
				// the wizard. MeasureP1 reaches Finish again from UpdateReadoutPoll once enough
				// rows have arrived.
				case PageId.EnterP1:
					GoPage(PageId.MeasureP1, WizardDirection.Forward);
					break;

				case PageId.MeasureP1:
					CalculateAndSetCoeffs();
					this.DialogResult = DialogResult.OK;
					this.Close();
					break;

                case PageId.EnterSheetData:
                    CalculateAndSetCoeffs();
                    this.DialogResult = DialogResult.OK;
                    this.Close();
                    break;
			}
		}

        [Browsable(false)]
        [DesignerSerializationVisibility(DesignerSerializationVisibility.Hidden)]
        public override bool IsFirstPage
        {
            get
            {
                // Matches Start: the ampoule sensor begins at the id page, and the calorimeter
                // sensor begins at the calibration type page.
                if (m_pressureSensor == PressureSensor.Ampoule)
                {
                    return m_idCurrentPage == PageId.EnterIds;
                }
                else
                {
                    return m_idCurrentPage == PageId.PickCalibrationType;
                }
            }
        }

		[Browsable(false)]
        [DesignerSerializationVisibility(DesignerSerializationVisibility.Hidden)]
		override public bool IsLastPage
		{
			get { return m_idCurrentPage == PageId.MeasureP1 || m_idCurrentPage == PageId.EnterSheetData; }
		}

        [Browsable(false)]
        [DesignerSerializationVisibility(DesignerSerializationVisibility.Hidden)]
		override public bool NextEnabled
		{
			get
			{
				switch(m_idCurrentPage)
				{
                    case PageId.EnterIds:
                        return (editSensorId.Text.Length != 0);
                    case PageId.PickCalibrationType:
                        return radioMeasureVoltages.Checked || radioSpecifyVoltages.Checked; // Check not needed, but GUI-indication.
					case PageId.EnterP0:
						return !editP0.Undefined;
					// Measure pages are left by the poll, so their Next buttons stay disabled.
					case PageId.MeasureP0:
						return false;
					case PageId.EnterP1:
						// EnterP1 moves forward through the Finish button instead, so Next stays
						// disabled here.
						return false;
					case PageId.MeasureP1:
						return false;
					default:
						return false;
				}
			}
		}

        [Browsable(false)]
        [DesignerSerializationVisibility(DesignerSerializationVisibility.Hidden)]
		override public bool PreviousEnabled
		{
			get
			{
				switch(m_idCurrentPage)
				{
                    case PageId.EnterIds:
                        return false;
				    case PageId.PickCalibrationType:
				        return true;
				    case PageId.EnterP0:
						return true;
					case PageId.MeasureP0:
					case PageId.EnterP1:
					case PageId.MeasureP1:
						return true;
					case PageId.EnterSheetData:
						return true;
					default:
						return false;
				}
			}
		}

        [Browsable(false)]
        [DesignerSerializationVisibility(DesignerSerializationVisibility.Hidden)]
		override public bool FinishEnabled
		{
			get
			{
				switch(m_idCurrentPage)
				{
					case PageId.EnterP1:
						// The two pressures must differ, because the fitted slope divides by their
						// difference.
						return !editP1.Undefined && editP1.Value != editP0.Value;

					case PageId.EnterSheetData:
						// All four sheet values are needed, since each point needs both a pressure
						// and a voltage; the two pressures must differ.
						return !editSheetPA.Undefined && !editSheetUA.Undefined && !editSheetPB.Undefined && !editSheetUB.Undefined
							&& editSheetPB.Value != editSheetPA.Value;

					default:
						return false;
				}
			}
		}

		/// <summary>
		/// Each edit change re-evaluates the enabled-state properties through UpdateWizardButtons.
		/// </summary>
		private void edit_TextChanged(object sender, System.EventArgs e)
		{
			UpdateWizardButtons();
		}

		/// <summary>
		/// Has no effect outside the measure pages, so ticks while an entry page is shown change
		/// nothing.
		/// </summary>
		private void UpdateReadoutPoll()
		{
			if(m_idCurrentPage == PageId.MeasureP0 || m_idCurrentPage == PageId.MeasureP1)
			{
				int numReadouts = m_tableListener.NumReadouts;

				// Once ten or more rows are counted, the mean is stored for the current point and
				// the page advances. MeasureP0 moves to EnterP1 via Next, and MeasureP1 computes
				// the coefficients and closes via Finish.
				if(numReadouts >= NumRequiredReadouts)
				{
					double u = m_tableListener.EndMeasure();
					
					if(m_idCurrentPage == PageId.MeasureP0)
					{
						m_uP0 = u;
					}
					else
					{
						m_uP1 = u;
					}

					switch(m_idCurrentPage)
					{
						case PageId.MeasureP0:
							Next();
							break;

						case PageId.MeasureP1:
							Finish();
							break;
					}
				}
				else
				{
					// For example, 3 rows counted so far shows 7 remaining.
					string remainingReadouts = Convert.ToString(NumRequiredReadouts - numReadouts);

					switch(m_idCurrentPage)
					{
						case PageId.MeasureP0:
							labelRemainingReadoutsP0.Text = remainingReadouts;
							break;

						case PageId.MeasureP1:
							labelRemainingReadoutsP1.Text = remainingReadouts;
							break;
					}
				}
			}
		}

		/// <summary>
		/// No interval is set on this timer, so the Windows Forms default applies. Each tick
		/// re-checks the row count.
		/// </summary>
		private void timerPoll_Tick(object sender, System.EventArgs e)
		{
			UpdateReadoutPoll();
		}

        private void radio_CheckedChanged(object sender, EventArgs e)
        {
            // Switching the calibration type refreshes the buttons in the same way as an edit
            // change.
            UpdateWizardButtons();
        }
	}
}
