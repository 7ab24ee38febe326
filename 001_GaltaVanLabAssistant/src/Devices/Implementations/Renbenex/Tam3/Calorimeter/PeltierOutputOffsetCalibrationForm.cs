/*
 * A wizard that calibrates the Peltier cooler's output offset from two multimeter readings. The
 * constructor turns off cooler regulation over RPC and starts the wizard, and a one-second timer
 * then keeps re-sending the DA level for the current phase. The user picks volt or ampere
 * measurement, enters a reading at DA level 0 and another at DA1. Finish turns both readings into
 * an offset and a span and writes them to the device, together with the other stored regulation
 * parameters. Dispose sets the DA back to zero and disables it.
 */
using System;
using System.ComponentModel;
using System.Windows.Forms;

using GaltaVan.Collections;
using GaltaVan.DataSets;
using GaltaVan.LabAssistant.Core;
using GaltaVan.LabAssistant.Devices;
using GaltaVan.LabAssistant.Devices.Com.Rpc;
using GaltaVan.LabAssistant.UI;
using GaltaVan.UI;
using GaltaVan.Util;

namespace GaltaVan.LabAssistant.Devices.Implementations.Renbenex.Tam3.Calorimeter
{
    public partial class PeltierOutputOffsetCalibrationForm : WizardForm
    {
        /// <summary>
        /// The phases run in order: the measurement choice, then the reading at DA 0, then the
        /// reading at DA1. The default value, SelectMeasurementType, is also the phase before Start
        /// runs.
        /// </summary>
        private enum Phase { SelectMeasurementType, DA0, DA1 };

        /// <summary>
        /// This is the second DA level, in the same -1..1 float scale that ToIntDA takes.
        /// </summary>
        private const double DA1 = 0.1;

        public PeltierOutputOffsetCalibrationForm( TAM3CalorimeterDevice device )
        {
            this.m_device = device;
            // The cache holds the stored regulation data that Finish reads back.
            this.m_deviceCache = (CalorimeterDeviceCache)DeviceCacheManager.GetDeviceCache( device );
            InitializeComponent();
            this.m_rpcCommander = this.m_device.GetCalorimeterRPCCommander();
            // Regulation is switched off before any output is set, so the DA level that the wizard
            // sends is not overridden while it is being measured.
            this.m_rpcCommander.Execute( "SetCoolerRegModeEnable( false )" );
            Start();
            // The timer is enabled only after Start, so its first tick already sees a valid phase.
            timerOutputSetter.Enabled = true;
        }

        private void RawSetCoolerDA( double value )
        {
        this.m_rpcCommander.Execute( "setCoolerDA( " + DoubleUtilities.toString( value ) + " )" );
        }

        private void RawEnableCoolerDA( bool enable )
        {
        // The bool is joined through its ToString, which gives "True" or "False" in the command
        // text.
        this.m_rpcCommander.Execute( "enableCoolerDA( " + enable + " )" );
        }

        /// <summary>
        /// This is true only when the ampere option is chosen. With neither option chosen it reads
        /// as volt mode, but the first page cannot be left in that state.
        /// </summary>
        private bool IsMeasuringAmpere
        {
            get
            {
                return this.radioAmpere.Checked;
            }
        }

        /// <summary>
        /// The output is 0 in the first two phases and DA1 in the last. The timer calls this every
        /// 1000 ms, so the device keeps getting the level and the enable. A failure is reported and
        /// does not stop the wizard.
        /// </summary>
        private void SetOutput()
        {
            double value = 0;
            if ( this.m_currentPhase == Phase.DA1 )
            {
                value = DA1;
            }
            try
            {
                RawSetCoolerDA( value );
                RawEnableCoolerDA( true );
            }
            catch ( Exception ex )
            {
                DeviceExceptionManager.ActionFailed( ex );
            }
        }

		protected override void Dispose( bool disposing )
		{
			if ( disposing )
			{
				try
				{
					// The DA is zeroed before it is disabled, so the hardware is left at rest even
					// after a calibration that was cancelled.
					RawSetCoolerDA(0);
					RawEnableCoolerDA(false);
				}
				catch ( Exception ex )
				{
					DeviceExceptionManager.DisposeFailed( ex );
				}
			}
			
			if ( disposing && this.components != null )
			{
				this.components.Dispose();
			}
			base.Dispose( disposing );
		}

        /// <summary>
        /// This returns the input box for the current phase and measurement type, or null on the
        /// selection page.
        /// </summary>
        private FormattedEdit GetRelevantEdit()
        {
            switch ( this.m_currentPhase )
            {
                case Phase.DA0:
                    if ( IsMeasuringAmpere )
                    {
                        return this.editI0;
                    }
                    else
                    {
                        return this.editU0;
                    }
                case Phase.DA1:
                    if ( IsMeasuringAmpere )
                    {
                        return this.editI1;
                    }
                    else
                    {
                        return this.editU1;
                    }
            }
            return null;
        }

        private void GoPhase( Phase phase )
        {
            // The phase is stored first, because GetRelevantEdit and SetOutput both read it.
            this.m_currentPhase = phase;
            switch ( phase )
            {
                case Phase.SelectMeasurementType:
                    ShowPage( pageMeasurementSelection, false );
                    break;
                case Phase.DA0:
                    if ( IsMeasuringAmpere )
                    {
                        ShowPage( pageI0, false );
                    }
                    else
                    {
                        ShowPage( pageU0, false );
                    }
                    break;
                case Phase.DA1:
                    if ( IsMeasuringAmpere )
                    {
                        ShowPage( pageI1, false );
                    }
                    else
                    {
                        ShowPage( pageU1, false );
                    }
                    break;
            }
            FormattedEdit edit = GetRelevantEdit();
            if ( edit != null )
            {
                edit.Focus();
            }
            // The new level is sent at once, without waiting for the next timer tick.
            SetOutput();

            UpdateWizardButtons();
        }

        public override void Start()
        {
            base.Start();
            GoPhase( Phase.SelectMeasurementType );
        }

        public override void Next()
        {
            // On DA1 this does nothing, since Finish is the way forward from there.
            switch ( this.m_currentPhase )
            {
                case Phase.SelectMeasurementType:
                    GoPhase( Phase.DA0 );
                    break;
                case Phase.DA0:
                    GoPhase( Phase.DA1 );
                    break;
            }
        }

        public override void Previous()
        {
            base.Previous();
            switch ( this.m_currentPhase )
            {
                case Phase.DA0:
                    GoPhase( Phase.SelectMeasurementType );
                    break;
                case Phase.DA1:
                    GoPhase( Phase.DA0 );
                    break;
            }
        }

        /// <summary>
        /// This maps a -1..1 value onto a 12-bit code, clamped to 0..4095. For 0: (0.5)*4095 =
        /// 2047.5, which floors to 2047. For 0.1: 0.55*4095 = 2252.25, which floors to 2252.
        /// </summary>
        private int ToIntDA( double daOutput ) 
        {
	        int retVal = (int)Math.Floor( (daOutput*0.5 + 0.5)*4095 );
	        retVal = IntUtilities.clamp( retVal, 0, 4095 );
	        return retVal;
        }

        /// <summary>
        /// This is the inverse about the midpoint 2047.5. Code 2047 gives about -0.000244 and code
        /// 2252 gives about 0.09988, which are the levels the hardware actually reaches.
        /// </summary>
        private double ToFloatDA( int intDAOutput )
        {
   	        double center = 2047.5;
	        return (intDAOutput - center)/center;
        }

        public override void Finish()
        {
            GaltaVan.DataSets.DataSet peltierRegulationData = (GaltaVan.DataSets.DataSet)this.m_deviceCache.GetValue(
                    "persistentData.publicData.peltierRegulationData" );

            // Round-tripping through the integer code makes the calculation use the quantised
            // levels rather than the ideal 0 and 0.1.
            double floatDA0 = ToFloatDA(ToIntDA(0));
            double floatDA1 = ToFloatDA(ToIntDA(DA1));

            double outputCheckValue0;
            double outputCheckValue1;

            if ( this.IsMeasuringAmpere )
            {
                outputCheckValue0 = this.editI0.Value;
                outputCheckValue1 = this.editI1.Value;
                // When the DA1 reading is negative, both readings are negated, so the DA1 value
                // ends up positive and the slope keeps its sign.
                if ( outputCheckValue1 < 0 )
                {
                    outputCheckValue0 = -outputCheckValue0;
                    outputCheckValue1 = -outputCheckValue1;
                }
            }
            else
            {
                double input0 = this.editU0.Value;
                double input1 = this.editU1.Value;
                if ( input1 < 0 )
                {
                    input0 = -input0;
                    input1 = -input1;
                }
                // This is the output that the stored span predicts at DA1. The voltages are scaled
                // by it, so the U0/U1 ratio becomes current-like values. Because of that,
                // iPeltierDASpan below comes out equal to the stored span in volt mode.
                double deducedShuntResistance = (peltierRegulationData.getRawFloat( "iPeltierDASpan"))*floatDA1;
                // U1 is not zero here: IsPhaseComplete refuses a zero U1.
                outputCheckValue0 = (input0)*deducedShuntResistance / input1;
                outputCheckValue1 = deducedShuntResistance;
            }

            // In ampere mode the span is re-derived from the measured output at DA1.
            double iPeltierDASpan = outputCheckValue1 / floatDA1;

            int intDA0 = ToIntDA(0);
            int intDA1 = ToIntDA(DA1);

            double slope = (outputCheckValue1 - outputCheckValue0)/(floatDA1 - floatDA0);
            // This reduces to (out1 - out0) / (2252 - 2047), which is the output change per DA
            // count.
            double ohmHelp = slope*(floatDA1 - floatDA0)/(intDA1 - intDA0);

            // This extrapolates to the DA code where the output would be zero. With out0 = 0, the
            // result is 2047 itself.
            double idaOffsetDownOut = intDA0 - outputCheckValue0/ohmHelp;
            // The zero-output code is mapped back onto a ±span scale. A code of 2047 gives
            // 2*span*(2047/4095 - 0.5), which is about -0.000244*span.
            double iOutOffset = 2*iPeltierDASpan*(idaOffsetDownOut / 4095.0 - 0.5);

            // The remaining parameters are read and passed through unchanged, so only the offset
            // and span are replaced.
            double heatsinkIntrinsicTimeConstant = peltierRegulationData.getRawFloat(
                    "heatsinkIntrinsicTimeConstant" );
            double heatsinkUnregulatedTimeConstant= peltierRegulationData.getRawFloat( 
                    "heatsinkUnregulatedTimeConstant" );
            double goPeltierSeebeck= peltierRegulationData.getRawFloat( 
                    "peltierSeebeck" );
            double goPeltierUOffset= peltierRegulationData.getRawFloat( 
                    "peltierUOffset" );
            double goIPeltierToDTDt= peltierRegulationData.getRawFloat( 
                    "iPeltierToDTDt" );
            double goIPeltierPlateau= peltierRegulationData.getRawFloat( 
                    "iPeltierPlateau" );
            double goSlackerTimeConstant = peltierRegulationData.getRawFloat(
                    "slackerTimeConstant" );

            try
            {
                this.m_device.SetPeltierHardwareParameters( heatsinkIntrinsicTimeConstant,
                        heatsinkUnregulatedTimeConstant, goPeltierSeebeck, goPeltierUOffset,
                        goIPeltierToDTDt, goIPeltierPlateau, iOutOffset, iPeltierDASpan,
                        goSlackerTimeConstant );
            }
            catch ( Exception ex )
            {
                DeviceExceptionManager.ActionFailed( ex );
            }

            // The form closes even when writing the parameters fails, after the failure has been
            // reported.
            Close();
        }

        /// <summary>
        /// This gates the Next and Finish buttons. The selection page needs one option chosen, and
        /// each reading page needs its input defined. U1 must also be nonzero, because Finish
        /// divides by it.
        /// </summary>
        private bool IsPhaseComplete
        {
            get
            {
                switch ( this.m_currentPhase )
                {
                    case Phase.SelectMeasurementType:
                        return radioAmpere.Checked || radioVolt.Checked;
                    case Phase.DA0:
                        if ( IsMeasuringAmpere )
                        {
                            return !this.editI0.Undefined;
                        }
                        else
                        {
                            return !this.editU0.Undefined;
                        }
                    case Phase.DA1:
                        if ( IsMeasuringAmpere )
                        {
                            return !this.editI1.Undefined;
                        }
                        else
                        {
                            return !this.editU1.Undefined && this.editU1.Value != 0;
                        }
                }
                return false;
            }
        }

        [DesignerSerializationVisibility( DesignerSerializationVisibility.Hidden )]
        [Browsable( false )]
        public override bool IsFirstPage
        {
            get
            {
                return this.m_currentPhase == Phase.SelectMeasurementType;
            }
        }

        [DesignerSerializationVisibility( DesignerSerializationVisibility.Hidden )]
        [Browsable( false )]
        public override bool IsLastPage
        {
            get
            {
                return this.m_currentPhase == Phase.DA1;
            }
        }

        [DesignerSerializationVisibility( DesignerSerializationVisibility.Hidden )]
        [Browsable( false )]
        public override bool NextEnabled
        {
            get
            {
                return !this.IsLastPage && IsPhaseComplete;
            }
        }

        [DesignerSerializationVisibility( DesignerSerializationVisibility.Hidden )]
        [Browsable( false )]
        public override bool PreviousEnabled
        {
            get
            {
                return !this.IsFirstPage;
            }
        }

        [DesignerSerializationVisibility( DesignerSerializationVisibility.Hidden )]
        [Browsable( false )]
        public override bool FinishEnabled
        {
            get
            {
                return IsLastPage && IsPhaseComplete;
            }
        }

        /// <summary>
        /// Each edit or radio change re-evaluates IsPhaseComplete through the button state.
        /// </summary>
        private void edit_TextChanged( object sender, EventArgs e )
        {
            UpdateWizardButtons();
        }

        private void timerOutputSetter_Tick( object sender, EventArgs e )
        {
            SetOutput();
        }

        private void radio_CheckedChanged( object sender, EventArgs e )
        {
            UpdateWizardButtons();
        }

        readonly TAM3CalorimeterDevice m_device;
        readonly CalorimeterDeviceCache m_deviceCache;
        readonly RPCCommander m_rpcCommander;

        /// <summary>
        /// This is changed only by GoPhase. It is read by the output, the edit lookup and the
        /// button logic.
        /// </summary>
        Phase m_currentPhase;
    }
}
