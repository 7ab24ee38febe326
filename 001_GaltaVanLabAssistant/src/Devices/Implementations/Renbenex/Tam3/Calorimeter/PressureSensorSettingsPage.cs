/*
 * Shows and edits the calibration of two pressure sensors on a TAM3 calorimeter device: the
 * calorimeter sensor and the ampoule sensor. The left-hand edits and checkboxes feed the two "->"
 * buttons, which push the sensor flag and the two voltages to the device. Calibration info labels
 * are rebuilt from the device cache's pressure-sensor datasets. OnShow subscribes to changes of
 * both datasets and OnHide removes those same handlers, so the two calls are meant to be paired.
 * GetValue answers path lookups from the same cache.
 */
using System;
using System.Windows.Forms;
using System.Text;
using System.Collections.Generic;

using GaltaVan;
using GaltaVan.DataSets;
using GaltaVan.Util;
using GaltaVan.UI;

using GaltaVan.LabAssistant.Devices;
using GaltaVan.LabAssistant;
using GaltaVan.LabAssistant.Core;
using GaltaVan.LabAssistant.UI;

namespace GaltaVan.LabAssistant.Devices.Implementations.Renbenex.Tam3.Calorimeter {
    public partial class PressureSensorSettingsPage : Form, IValueProvider, GaltaVan.UI.IDisplayStateListener {
        private TAM3CalorimeterDevice device;

        private CalorimeterDeviceCache deviceCache;

        public PressureSensorSettingsPage( TAM3CalorimeterDevice device ) {
            this.device = device;
            // The cast throws if the cache registered for this device is not a
            // CalorimeterDeviceCache, so construction fails before any control exists.
            this.deviceCache = (CalorimeterDeviceCache )DeviceCacheManager.GetDeviceCache( device );

            InitializeComponent();
        }

        /// <summary>
        /// Enable states are set first, then the change handlers are attached, then the labels are
        /// filled once. Any exception goes to OnShowFailed; if it is thrown midway, only the
        /// handlers added before it stay attached.
        /// </summary>
        public void OnShow() {
            try {
                UpdatePressureSensorSettings();
                deviceCache.GetValue( "persistentData.publicData.pressureSensor" ).ValueChanged.AddMainThread( pressureData_ValueChanged );
                deviceCache.GetValue( "persistentData.publicData.ampoulePressureSensor" ).ValueChanged.AddMainThread( pressureData_ValueChanged );
                UpdatePressureInfo();
            } catch ( Exception x ) {
                DeviceExceptionManager.OnShowFailed( x );
            }
        }

        public void OnHide() {
            try {
                deviceCache.GetValue( "persistentData.publicData.pressureSensor" ).ValueChanged.Remove( pressureData_ValueChanged );
                deviceCache.GetValue( "persistentData.publicData.ampoulePressureSensor" ).ValueChanged.Remove( pressureData_ValueChanged );
            } catch ( Exception x ) {
                DeviceExceptionManager.OnHideFailed( x );
            }
        }

        #region IValueProvider Members


        /// <summary>
        /// An unknown path yields null rather than calling GetValue on the cache for a missing key.
        /// </summary>
        public Value GetValue( string path ) {
            if( !deviceCache.HasValue( path ) ) {
                return null;
            }
            return deviceCache.GetValue( path );
        }

        #endregion

        /// <summary>
        /// CheckBox.Checked is true for both the Checked and Indeterminate states, so an
        /// indeterminate three-state box still enables its group. The checkboxes themselves are
        /// forced enabled so the user can always toggle them back.
        /// </summary>
        private void UpdatePressureSensorSettings() {
            bool hasSensor = checkboxPressureSensor.Checked;
            UIUtil.setEnabledRecursive( groupBoxPressureSensor, hasSensor );
            checkboxPressureSensor.Enabled = true;

            bool hasAmpouleSensor = checkBoxAmpoulePressureSensor.Checked;
            UIUtil.setEnabledRecursive( groupBoxSetAmpoulePressureSensorData, hasAmpouleSensor );
            checkBoxAmpoulePressureSensor.Enabled = true;
        }

        /// <summary>
        /// Linear two-point interpolation between the 0 bar and 1 bar voltages. For example, U0 =
        /// 0.5, U1 = 1.5 and P = 2 give U = 0.5 + 1.0 × 2 = 2.5 V, shown as "5 V at sensor". Each
        /// call appends exactly one line to both builders, or nothing if either voltage is invalid,
        /// so the label and data columns stay line-aligned.
        /// </summary>
        private void GenerateCalibrationPointInfo( DataSet pressureSensorData, double P, StringBuilder labelDest, StringBuilder dataDest ) {
            DoubleEx U0 = pressureSensorData.GetFloat( "uZeroBar" );
            DoubleEx U1 = pressureSensorData.GetFloat( "uOneBar" );
            if( !U0.Valid || !U1.Valid )
                return;

            double U = U0.Value + (U1.Value - U0.Value) * P;

            labelDest.Append( string.Format( "U(P={0}bar):\n", NumberConvert.DoubleToString( P, "####.p", Unit.BAR ) ) );
            dataDest.Append( NumberConvert.DoubleToString( U, "####.p", Unit.VOLT ) + "V " );
            dataDest.Append( "(" + NumberConvert.DoubleToString( U * 2, "####.p", Unit.VOLT ) + "V at sensor)" );
            dataDest.Append( "\n" );
        }

        /// <summary>
        /// Each valid calibration pressure P_A or P_B adds one line. If neither is valid, both
        /// labels become empty.
        /// </summary>
        private void UpdateCalorimeterPressureInfo() {
            DataSet pressureSensorData = (DataSet)deviceCache.GetValue( "persistentData.publicData.pressureSensor" );

            DoubleEx P_A = pressureSensorData.GetFloat( "P_A" );
            DoubleEx P_B = pressureSensorData.GetFloat( "P_B" );

            StringBuilder labelText = new StringBuilder();
            StringBuilder dataText = new StringBuilder();
            if( P_A.Valid )
                GenerateCalibrationPointInfo( pressureSensorData, P_A.Value, labelText, dataText );
            if( P_B.Valid )
                GenerateCalibrationPointInfo( pressureSensorData, P_B.Value, labelText, dataText );

            labelPressureInfo.Text = labelText.ToString();
            labelPressureInfoData.Text = dataText.ToString();
        }

        /// <summary>
        /// A sensor id line always comes first, so this label is never empty, unlike the
        /// calorimeter one.
        /// </summary>
        private void UpdateAmpoulePressureInfo() {
            string ampouleSensorId = device.AmpoulePressureSensorId;

            DataSet pressureSensorData = (DataSet)deviceCache.GetValue( "persistentData.publicData.ampoulePressureSensor" );

            DoubleEx P_A = pressureSensorData.GetFloat( "P_A" );
            DoubleEx P_B = pressureSensorData.GetFloat( "P_B" );

            StringBuilder labelText = new StringBuilder();
            StringBuilder dataText = new StringBuilder();

            labelText.Append( "Sensor id:\n" );
            dataText.Append( ampouleSensorId + "\n" );

            if( P_A.Valid )
                GenerateCalibrationPointInfo( pressureSensorData, P_A.Value, labelText, dataText );
            if( P_B.Valid )
                GenerateCalibrationPointInfo( pressureSensorData, P_B.Value, labelText, dataText );

            labelAmpoulePressureInfo.Text = labelText.ToString();
            labelAmpoulePressureInfoData.Text = dataText.ToString();
        }

        /// <summary>
        /// Both sensors are refreshed together, so a change to either dataset redraws both labels.
        /// </summary>
        private void UpdatePressureInfo() {
            UpdateCalorimeterPressureInfo();
            UpdateAmpoulePressureInfo();
        }

        private void checkboxPressureSensor_CheckedChanged( object sender, EventArgs e ) {
            UpdatePressureSensorSettings();
        }

        /// <summary>
        /// If either voltage field is undefined, the click does nothing and gives no feedback. The
        /// sensor flag is written before the two-point settings; the remaining two arguments are
        /// passed as null.
        /// </summary>
        private void buttonSetPressureSensor_Click( object sender, EventArgs e ) {
            if ( editZeroBar.Undefined || editOneBar.Undefined ) {
                return;
            }

            bool hasSensor = checkboxPressureSensor.Checked;

            double zeroBar = editZeroBar.Value;
            double oneBar = editOneBar.Value;

            device.HasPressureSensor = hasSensor;
            device.SetPressureSensorSettings( PressureCalibrationType.TwoPoints, zeroBar, oneBar, null, null );
        }

        private void buttonSetAmpoulePressureSensor_Click( object sender, EventArgs e ) {
            if ( editAmpouleZeroBar.Undefined || editAmpouleOneBar.Undefined ) {
                return;
            }

            bool hasSensor = checkBoxAmpoulePressureSensor.Checked;

            double zeroBar = editAmpouleZeroBar.Value;
            double oneBar = editAmpouleOneBar.Value;

            device.HasAmpoulePressureSensor = hasSensor;
            device.SetAmpoulePressureSensorSettings( PressureCalibrationType.TwoPoints, zeroBar, oneBar, null, null );
        }

        private void checkBoxAmpoulePressureSensor_CheckedChanged( object sender, EventArgs e ) {
            UpdatePressureSensorSettings();
        }

        /// <summary>
        /// The wizard is shown modally and disposed by the using block once it closes.
        /// </summary>
        private void buttonCalibrateCalorimeterPressure_Click( object sender, EventArgs e ) {
            using ( PressureCalibrationWizard cw = new PressureCalibrationWizard( device, PressureCalibrationWizard.PressureSensor.Calorimeter ) ) {
                cw.ShowDialog( this );
            }
        }

        private void buttonCalibrateAmpoulePressure_Click( object sender, EventArgs e ) {
            using( PressureCalibrationWizard cw = new PressureCalibrationWizard( device, PressureCalibrationWizard.PressureSensor.Ampoule ) ) {
                cw.ShowDialog( this );
            }
        }

        /// <summary>
        /// One handler serves both datasets, so the sender is not inspected.
        /// </summary>
        private void pressureData_ValueChanged( object sender, ValueChangedEventArgs e ) {
            UpdatePressureInfo();
        }
    }
}
