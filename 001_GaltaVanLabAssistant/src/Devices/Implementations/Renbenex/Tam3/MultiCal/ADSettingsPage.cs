/*
 * A form for viewing and setting the measurement selection of one or more calorimeter channels
 * chosen in a multi-selection control. Both radio groups are bound to one local IntegerValue,
 * which updateSelectedADData sets to the selection shared by every chosen channel. The arrow
 * button writes the left group's value into each chosen channel's measurementSelection in the
 * device cache. A main-thread handler on the cache's settings value refreshes the display when
 * settings change, and Dispose removes that handler.
 */
using System;
using System.ComponentModel;
using System.Drawing;
using System.Windows.Forms;

using GaltaVan;
using GaltaVan.DataSets;
using GaltaVan.LabAssistant;
using GaltaVan.LabAssistant.UI;
using GaltaVan.LabAssistant.Devices;
using GaltaVan.LabAssistant.Devices.DeviceTypes.Multical;
using GaltaVan.UI;
using GaltaVan.Util;

namespace GaltaVan.LabAssistant.Devices.Implementations.Renbenex.Tam3.MultiCal
{
	public class ADSettingsPage : Form, IValueProvider
	{
		private Container components = null;
		
		private MultiCalorimeterDevice device;
		private MultiCalorimeterDeviceCache deviceCache;
		private MultiCalControl calorimeterADSelector;
		private System.Windows.Forms.Label label20;
		private System.Windows.Forms.GroupBox groupBox7;
		private System.Windows.Forms.Button bnSetDifferentialMeasurement;
		private GaltaVan.LabAssistant.UI.SubscriberGroup groupSetDifferentialMeasurement;
		private GaltaVan.UI.TaggedRadioButton taggedRadioButton5;
		private GaltaVan.UI.TaggedRadioButton taggedRadioButton1;
		private GaltaVan.UI.TaggedRadioButton taggedRadioButton2;
		private GaltaVan.LabAssistant.UI.SubscriberGroup groupIsSetDifferentialMeasurement;
		private GaltaVan.UI.TaggedRadioButton taggedRadioButton3;
		private GaltaVan.UI.TaggedRadioButton taggedRadioButton4;
		private GaltaVan.UI.TaggedRadioButton taggedRadioButton6;

		/// <summary>
		/// Shared by both radio groups. The initial 1 is overwritten by updateSelectedADData in the
		/// constructor.
		/// </summary>
		private IntegerValue measurementSelectionValue = new IntegerValue( 1 );

		public ADSettingsPage(MultiCalorimeterDevice device)
		{
			this.device = device;
			deviceCache = ( MultiCalorimeterDeviceCache ) GaltaVan.LabAssistant.Devices.DeviceCacheManager.GetDeviceCache( device );

			//
			// Required for Windows Form Designer support
			//
			InitializeComponent();
            
			calorimeterADSelector.MulticalorimeterDevice = device;

            // Default measurement
			groupSetDifferentialMeasurement.SetDataSetValue( measurementSelectionValue );
			groupIsSetDifferentialMeasurement.SetDataSetValue( measurementSelectionValue );

			deviceCache.GetValue( "persistentData.publicData.settings" ).ValueChanged.AddMainThread(new ValueChangedEventHandler(settings_ValueChanged));

			updateSelectedADData();

			updateADDataEnable();
		}
		
		/// <summary>
		/// Clean up any resources being used.
		/// </summary>
		protected override void Dispose( bool disposing )
		{
			// Failures while unsubscribing are reported to DeviceExceptionManager, so base.Dispose
			// still runs.
			try {
                if( disposing )	{
				    deviceCache.GetValue( "persistentData.publicData.settings" ).ValueChanged.Remove(new ValueChangedEventHandler(settings_ValueChanged));

					if (components != null) 
					{
						components.Dispose();
					}
				}
			} catch (Exception ex)
			{
				DeviceExceptionManager.DisposeFailed(ex);
			}
			base.Dispose( disposing );
		}

		/// <summary>
		/// Returns null for paths the cache does not hold instead of asking the cache for them.
		/// </summary>
		public Value GetValue( string path )
		{
			if( ! deviceCache.HasValue( path ) )
				return null;
			return deviceCache.GetValue( path );
		}


		#region Component Designer generated code
		/// <summary> 
		/// Required method for Designer support - do not modify 
		/// the contents of this method with the code editor.
		/// </summary>
		private void InitializeComponent()
		{
			this.calorimeterADSelector = new MultiCalControl();
			this.label20 = new System.Windows.Forms.Label();
			this.groupBox7 = new System.Windows.Forms.GroupBox();
			this.groupIsSetDifferentialMeasurement = new GaltaVan.LabAssistant.UI.SubscriberGroup();
			this.taggedRadioButton3 = new GaltaVan.UI.TaggedRadioButton();
			this.taggedRadioButton4 = new GaltaVan.UI.TaggedRadioButton();
			this.taggedRadioButton6 = new GaltaVan.UI.TaggedRadioButton();
			this.bnSetDifferentialMeasurement = new System.Windows.Forms.Button();
			this.groupSetDifferentialMeasurement = new GaltaVan.LabAssistant.UI.SubscriberGroup();
			this.taggedRadioButton5 = new GaltaVan.UI.TaggedRadioButton();
			this.taggedRadioButton1 = new GaltaVan.UI.TaggedRadioButton();
			this.taggedRadioButton2 = new GaltaVan.UI.TaggedRadioButton();
			this.groupBox7.SuspendLayout();
			this.groupIsSetDifferentialMeasurement.SuspendLayout();
			this.groupSetDifferentialMeasurement.SuspendLayout();
			this.SuspendLayout();
			// 
			// calorimeterADSelector
			// 
			this.calorimeterADSelector.SelectabilityCriterion = SelectabilityCriterion.Always;
			this.calorimeterADSelector.BackColor = System.Drawing.SystemColors.Window;
			this.calorimeterADSelector.BorderStyle = GaltaVan.UI.ControlBorderStyle.FixedSingle;
			this.calorimeterADSelector.DisableDisabledChannels = true;
			this.calorimeterADSelector.Location = new System.Drawing.Point(84, 6);
			this.calorimeterADSelector.Name = "calorimeterADSelector";
			this.calorimeterADSelector.SelectedIndex = -1;
			this.calorimeterADSelector.SelectionMode = GaltaVan.UI.ElementSelectionMode.Multiple;
			this.calorimeterADSelector.Size = new System.Drawing.Size(82, 21);
			this.calorimeterADSelector.TabIndex = 5;
			this.calorimeterADSelector.Text = "multiCalControl1";
			this.calorimeterADSelector.SelectionChanged += new System.EventHandler(this.calorimeterADSelector_SelectionChanged);
			// 
			// label20
			// 
			this.label20.Location = new System.Drawing.Point(18, 10);
			this.label20.Name = "label20";
			this.label20.Size = new System.Drawing.Size(80, 16);
			this.label20.TabIndex = 4;
			this.label20.Text = "Calorimeter";
			// 
			// groupBox7
			// 
			this.groupBox7.Controls.Add(this.groupIsSetDifferentialMeasurement);
			this.groupBox7.Controls.Add(this.bnSetDifferentialMeasurement);
			this.groupBox7.Controls.Add(this.groupSetDifferentialMeasurement);
			this.groupBox7.Location = new System.Drawing.Point(10, 10);
			this.groupBox7.Name = "groupBox7";
			this.groupBox7.Size = new System.Drawing.Size(472, 128);
			this.groupBox7.TabIndex = 3;
			this.groupBox7.TabStop = false;
			// 
			// groupIsSetDifferentialMeasurement
			// 
			this.groupIsSetDifferentialMeasurement.Controls.Add(this.taggedRadioButton3);
			this.groupIsSetDifferentialMeasurement.Controls.Add(this.taggedRadioButton4);
			this.groupIsSetDifferentialMeasurement.Controls.Add(this.taggedRadioButton6);
			this.groupIsSetDifferentialMeasurement.DataSetKey = null;
			this.groupIsSetDifferentialMeasurement.Location = new System.Drawing.Point(248, 24);
			this.groupIsSetDifferentialMeasurement.Name = "groupIsSetDifferentialMeasurement";
			this.groupIsSetDifferentialMeasurement.ReadOnlyDefault = false;
			this.groupIsSetDifferentialMeasurement.Size = new System.Drawing.Size(190, 90);
			this.groupIsSetDifferentialMeasurement.Subscribe = true;
			this.groupIsSetDifferentialMeasurement.TabIndex = 5;
			this.groupIsSetDifferentialMeasurement.TabStop = false;
			this.groupIsSetDifferentialMeasurement.Text = "Current differential measurement";
			this.groupIsSetDifferentialMeasurement.Undefined = false;
			this.groupIsSetDifferentialMeasurement.Value = 0;
			// 
			// taggedRadioButton3
			// 
			this.taggedRadioButton3.AutoCheck = false;
			this.taggedRadioButton3.Location = new System.Drawing.Point(10, 64);
			this.taggedRadioButton3.Name = "taggedRadioButton3";
			this.taggedRadioButton3.Readonly = true;
			this.taggedRadioButton3.Size = new System.Drawing.Size(168, 16);
			this.taggedRadioButton3.TabIndex = 2;
			this.taggedRadioButton3.Tag = 2;
			this.taggedRadioButton3.Text = "Short circuit";
			// 
			// taggedRadioButton4
			// 
			this.taggedRadioButton4.AutoCheck = false;
			this.taggedRadioButton4.Checked = true;
			this.taggedRadioButton4.Location = new System.Drawing.Point(10, 40);
			this.taggedRadioButton4.Name = "taggedRadioButton4";
			this.taggedRadioButton4.Readonly = true;
			this.taggedRadioButton4.Size = new System.Drawing.Size(168, 16);
			this.taggedRadioButton4.TabIndex = 1;
			this.taggedRadioButton4.TabStop = true;
			this.taggedRadioButton4.Tag = 0;
			this.taggedRadioButton4.Text = "Measure A and B separately";
			// 
			// taggedRadioButton6
			// 
			this.taggedRadioButton6.AutoCheck = false;
			this.taggedRadioButton6.Location = new System.Drawing.Point(10, 18);
			this.taggedRadioButton6.Name = "taggedRadioButton6";
			this.taggedRadioButton6.Readonly = true;
			this.taggedRadioButton6.Size = new System.Drawing.Size(90, 16);
			this.taggedRadioButton6.TabIndex = 0;
			this.taggedRadioButton6.Tag = 1;
			this.taggedRadioButton6.Text = "Measure A-B";
			// 
			// bnSetDifferentialMeasurement
			// 
			this.bnSetDifferentialMeasurement.Location = new System.Drawing.Point(200, 48);
			this.bnSetDifferentialMeasurement.Name = "bnSetDifferentialMeasurement";
			this.bnSetDifferentialMeasurement.Size = new System.Drawing.Size(34, 26);
			this.bnSetDifferentialMeasurement.TabIndex = 4;
			this.bnSetDifferentialMeasurement.Text = "->";
			this.bnSetDifferentialMeasurement.Click += new System.EventHandler(this.bnSetDifferentialMeasurement_Click);
			// 
			// groupSetDifferentialMeasurement
			// 
			this.groupSetDifferentialMeasurement.Controls.Add(this.taggedRadioButton5);
			this.groupSetDifferentialMeasurement.Controls.Add(this.taggedRadioButton1);
			this.groupSetDifferentialMeasurement.Controls.Add(this.taggedRadioButton2);
			this.groupSetDifferentialMeasurement.DataSetKey = null;
			this.groupSetDifferentialMeasurement.Location = new System.Drawing.Point(8, 24);
			this.groupSetDifferentialMeasurement.Name = "groupSetDifferentialMeasurement";
			this.groupSetDifferentialMeasurement.ReadOnlyDefault = false;
			this.groupSetDifferentialMeasurement.Size = new System.Drawing.Size(182, 90);
			this.groupSetDifferentialMeasurement.Subscribe = true;
			this.groupSetDifferentialMeasurement.TabIndex = 3;
			this.groupSetDifferentialMeasurement.TabStop = false;
			this.groupSetDifferentialMeasurement.Text = "Set differential measurement";
			this.groupSetDifferentialMeasurement.Undefined = false;
			this.groupSetDifferentialMeasurement.Value = 0;
			// 
			// taggedRadioButton5
			// 
			this.taggedRadioButton5.AutoCheck = false;
			this.taggedRadioButton5.Location = new System.Drawing.Point(10, 64);
			this.taggedRadioButton5.Name = "taggedRadioButton5";
			this.taggedRadioButton5.Readonly = false;
			this.taggedRadioButton5.Size = new System.Drawing.Size(168, 16);
			this.taggedRadioButton5.TabIndex = 2;
			this.taggedRadioButton5.Tag = 2;
			this.taggedRadioButton5.Text = "Short circuit";
			// 
			// taggedRadioButton1
			// 
			this.taggedRadioButton1.AutoCheck = false;
			this.taggedRadioButton1.Checked = true;
			this.taggedRadioButton1.Location = new System.Drawing.Point(10, 40);
			this.taggedRadioButton1.Name = "taggedRadioButton1";
			this.taggedRadioButton1.Readonly = false;
			this.taggedRadioButton1.Size = new System.Drawing.Size(168, 16);
			this.taggedRadioButton1.TabIndex = 1;
			this.taggedRadioButton1.TabStop = true;
			this.taggedRadioButton1.Tag = 0;
			this.taggedRadioButton1.Text = "Measure A and B separately";
			// 
			// taggedRadioButton2
			// 
			this.taggedRadioButton2.AutoCheck = false;
			this.taggedRadioButton2.Location = new System.Drawing.Point(10, 18);
			this.taggedRadioButton2.Name = "taggedRadioButton2";
			this.taggedRadioButton2.Readonly = false;
			this.taggedRadioButton2.Size = new System.Drawing.Size(90, 16);
			this.taggedRadioButton2.TabIndex = 0;
			this.taggedRadioButton2.Tag = 1;
			this.taggedRadioButton2.Text = "Measure A-B";
			// 
			// ADSettingsPage
			// 
			this.AutoScaleBaseSize = new System.Drawing.Size(5, 13);
			this.ClientSize = new System.Drawing.Size(656, 440);
			this.Controls.Add(this.calorimeterADSelector);
			this.Controls.Add(this.label20);
			this.Controls.Add(this.groupBox7);
			this.Name = "ADSettingsPage";
			this.Text = "ADSettingsPage";
			this.groupBox7.ResumeLayout(false);
			this.groupIsSetDifferentialMeasurement.ResumeLayout(false);
			this.groupSetDifferentialMeasurement.ResumeLayout(false);
			this.ResumeLayout(false);

		}
		#endregion



		/// <summary>
		/// Reduces the chosen channels to one common selection, with -1 meaning none. Channels
		/// holding 1 and 1 give 1; 1 and 2 give -1; an empty selection gives -1.
		/// </summary>
		private void updateSelectedADData()
		{
			try {
				int[] indices = calorimeterADSelector.getSelectedIndices();

				MultiMeasurementSelection selection = (MultiMeasurementSelection)(-1);
				for (int i = 0; i < indices.Length; ++i)
				{
					int index = indices[i];
					IntegerValue measurementSelection = (IntegerValue)
						deviceCache.GetValue("persistentData.publicData.settings[" + index + "].measurementSelection" );
					MultiMeasurementSelection currentSelection =
						(MultiMeasurementSelection)measurementSelection.GetRaw();
					// -1 marks that no channel has been read yet, so the first channel's value is
					// taken as the candidate.
					if (selection == (MultiMeasurementSelection)(-1)) {
						selection = currentSelection;
					} else if (!selection.Equals(currentSelection)) {
						selection = (MultiMeasurementSelection)(-1);
						break;
					}
				}

				// The -1 from a mixed or empty selection leaves the radio groups with no matching
				// tag.
				measurementSelectionValue.Set((int)selection);
            
			} catch ( DataSetException e ) {
				Unexpected.exception(e);
			}
		}

		/// <summary>
		/// Only the editable group is enabled or disabled; the read-only current-value group stays
		/// as it is.
		/// </summary>
		private void updateADDataEnable()
		{
			int[] indices = calorimeterADSelector.getSelectedIndices();

			bool enabled = indices.Length > 0;


			UIUtil.setEnabledRecursive(groupSetDifferentialMeasurement, enabled);
		}

		private void bnSetDifferentialMeasurement_Click(object sender, System.EventArgs e)
		{
			int[] indices = calorimeterADSelector.getSelectedIndices();

			MultiMeasurementSelection selection = (MultiMeasurementSelection)groupSetDifferentialMeasurement.Value;
			// -1 means no radio button is chosen, so nothing is written.
			if (selection == (MultiMeasurementSelection)(-1))
				return;

			try {
				for (int i = 0; i < indices.Length; ++i)
				{
					int index = indices[i];
					// Every chosen channel gets the same value; an empty selection writes nothing.
					IntegerValue measurementSelection = (IntegerValue)
						deviceCache.GetValue("persistentData.publicData.settings[" + index + "].measurementSelection" );
					measurementSelection.Set((int)selection);
				}
            
			} catch ( DataSetException ex ) {
				Unexpected.exception(ex);
			}
		}


		private void settings_ValueChanged(object source, ValueChangedEventArgs e)
		{
			updateSelectedADData();
		}

		/// <summary>
		/// A new channel selection changes both the shown common value and whether editing is
		/// possible.
		/// </summary>
		private void calorimeterADSelector_SelectionChanged(object sender, System.EventArgs e)
		{
			updateSelectedADData();
			updateADDataEnable();

		}


	}
}
