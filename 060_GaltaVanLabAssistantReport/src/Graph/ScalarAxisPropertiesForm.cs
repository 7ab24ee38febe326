/*
 * Edits the settings of one or more scalar graph axes at once by binding subscriber controls on
 * six tab pages to the axis DataSets given to setDataSet. Each control reads and writes the key
 * named by its DataSetKey. setGraphManipulator must be called before setDataSet. setDataSet
 * installs the rescale and scaling choices, then runs update methods that show, hide, enable and
 * refill controls from the values all axes hold in common. Change handlers rerun those methods so
 * scaling type, unit type, rescale mode, log base and tick format stay consistent, and the ticks
 * page switches its value provider between each axis's majorTicks and minorTicks sub-DataSets.
 */
using System;
using System.Drawing;
using System.Windows.Forms;

using GaltaVan.DataSets;
using GaltaVan.LabAssistant.Core;
using GaltaVan.LabAssistant.DataSets;
using GaltaVan.LabAssistant.UI;
using GaltaVan.UI;
using GaltaVan.UI.Plots;
using GaltaVan.Util;

namespace GaltaVan.LabAssistant.Report.Graph {
    /// <summary>   A SubPropertiesForm used to control scalar axis settings.
    /// 
    ///             Uses the ScalarAxisData dataset. </summary>
    /// 
    /// <seealso cref="GaltaVan.LabAssistant.Report.Graph.SubPropertiesForm" />
    public class ScalarAxisPropertiesForm : Form, SubPropertiesEditor, IMultiDataSetProvider {

        /// <summary>
        /// Positions of "Major ticks" and "Minor ticks" in ticksComboBox's item list, in that
        /// order; updateTicksPage switches on them and getSubPropertiesIndex returns them.
        /// </summary>
        private const int MAJOR_TICKS_INDEX = 0;
        private const int MINOR_TICKS_INDEX = 1;

        // Scaling type constants
        static readonly EnumConstant STC_LINEAR         = new EnumConstant((int)ScalingType.LINEAR      , LabAssistantResources.GetDefaultString( "linear" ));
        static readonly EnumConstant STC_LOGARITHMIC    = new EnumConstant((int)ScalingType.LOGARITHMIC , LabAssistantResources.GetDefaultString( "logarithmic" ));

        /// <summary>
        /// Every scaling type; setDataSet installs this full list on scalingTypeComboBox whatever
        /// the axis type.
        /// </summary>
        static readonly EnumConstant [] allScalingConstants = new EnumConstant[] {
            STC_LINEAR,
            STC_LOGARITHMIC
        };

        // Unit type constants
        static readonly EnumConstant AUT_STANDARD           = new EnumConstant((int)AxisUnitType.STANDARD           , "Standard");
        static readonly EnumConstant AUT_STANDARD_NO_PREFIX = new EnumConstant((int)AxisUnitType.STANDARD_NO_PREFIX , "No prefix");
        static readonly EnumConstant AUT_ABSOLUTE           = new EnumConstant((int)AxisUnitType.ABSOLUTE           , LabAssistantResources.GetDefaultString("absoluteTime"));
        static readonly EnumConstant AUT_RELATIVE           = new EnumConstant((int)AxisUnitType.RELATIVE           , LabAssistantResources.GetDefaultString("relativeTime"));

        /// <summary>
        /// Full list, offered when time units are allowed; UpdateUnitType chooses between this
        /// array and unitTypeConstantsNoTime and compares them by reference, so both must stay
        /// distinct instances.
        /// </summary>
        static readonly EnumConstant [] allUnitTypeConstants = new EnumConstant[] {
            AUT_STANDARD,
            AUT_STANDARD_NO_PREFIX,
            AUT_ABSOLUTE,
            AUT_RELATIVE
        };
        /// <summary>
        /// Used when a plot uses the axis and the common unit is not exactly "s", so the absolute
        /// and relative time types cannot be picked.
        /// </summary>
        static readonly EnumConstant [] unitTypeConstantsNoTime = new EnumConstant[] {
            AUT_STANDARD,
            AUT_STANDARD_NO_PREFIX
        };

        // Rescale constants: stored as the auto scale mode less one, as the graph's axes keep it
        static readonly EnumConstant RC_MIN_MAX_SCREEN  = new EnumConstant((int)StandardAutoscale.MIN_MAX_SCREEN - 1, LabAssistantResources.GetDefaultString("auto"));
        /// <summary>
        /// Has the same label as RC_MIN_MAX_SCREEN but a different stored value; updateScalingType
        /// adds one to the stored value before switching on StandardAutoscale, so both land in the
        /// same auto case.
        /// </summary>
        static readonly EnumConstant RC_MIN_MAX_ALL     = new EnumConstant((int)StandardAutoscale.MIN_MAX_ALL - 1, LabAssistantResources.GetDefaultString("auto"));
        static readonly EnumConstant RC_LOCKED_X        = new EnumConstant((int)StandardAutoscale.LOCKED_X - 1, LabAssistantResources.GetDefaultString("autoscaleXLocked"));
        static readonly EnumConstant RC_MAX_X           = new EnumConstant((int)StandardAutoscale.MAX_X - 1, LabAssistantResources.GetDefaultString("autoscaleXMax"));
        static readonly EnumConstant RC_NONE            = new EnumConstant((int)StandardAutoscale.NONE - 1, LabAssistantResources.GetDefaultString("manual"));

        /// <summary>
        /// Choices for an X axis: every rescale mode except the screen-based auto mode.
        /// </summary>
        static readonly EnumConstant [] xRescale = new EnumConstant[] {
            RC_MIN_MAX_ALL,
            RC_LOCKED_X,
            RC_MAX_X,
            RC_NONE
        };
        /// <summary>
        /// Choices for a Y axis: screen-based auto scaling or manual only.
        /// </summary>
        static readonly EnumConstant [] yRescale = new EnumConstant[] {
            RC_MIN_MAX_SCREEN,
            RC_NONE
        };
        /// <summary>
        /// Fallback when the axes disagree on axisType, leaving manual rescale as the only choice.
        /// </summary>
        static readonly EnumConstant [] xyRescale = new EnumConstant[] {
            RC_NONE
        };

        // Tick label type constants, pt 1
        static readonly EnumConstant TL_NORMAL                  = new EnumConstant((int)TickLabelFormat.NORMAL                      , LabAssistantResources.GetDefaultString("normal"));
        static readonly EnumConstant TL_SCIENTIFIC_WHEN_NEEDED  = new EnumConstant((int)TickLabelFormat.SCIENTIFIC_WHEN_NEEDED     , LabAssistantResources.GetDefaultString("scientificForLargeAndSmall"));
        static readonly EnumConstant TL_SCIENTIFIC_ALWAYS       = new EnumConstant((int)TickLabelFormat.SCIENTIFIC_ALWAYS           , LabAssistantResources.GetDefaultString("scientificAlways"));
        static readonly EnumConstant TL_FACTOR_BASE_EXPONENT    = new EnumConstant((int)TickLabelFormat.FACTOR_BASE_EXPONENT        , LabAssistantResources.GetDefaultString("factorBaseAndExponent"));
        static readonly EnumConstant TL_BASE_EXPONENT           = new EnumConstant((int)TickLabelFormat.BASE_EXPONENT               , LabAssistantResources.GetDefaultString("baseAndExponent"));
        static readonly EnumConstant TL_EXPONENT                = new EnumConstant((int)TickLabelFormat.EXPONENT                    , LabAssistantResources.GetDefaultString("exponentOnly"));

        /// <summary>
        /// Only list for scaling types other than linear and logarithmic, and for axes that
        /// disagree on scaling type; updateTickFormat moves any other format to NORMAL to match.
        /// </summary>
        static readonly EnumConstant [] tickLabelFormatNormal = new EnumConstant[] {
            TL_NORMAL
        };
        /// <summary>
        /// Linear list lacks the base/exponent formats, so updateTickFormat moves any of those to
        /// SCIENTIFIC_WHEN_NEEDED.
        /// </summary>
        static readonly EnumConstant [] tickLabelFormat = new EnumConstant[] {
            TL_NORMAL,
            TL_SCIENTIFIC_WHEN_NEEDED,
            TL_SCIENTIFIC_ALWAYS
        };
        /// <summary>
        /// Logarithmic list for a base other than e; it lacks the scientific formats, so
        /// updateTickFormat moves those to FACTOR_BASE_EXPONENT.
        /// </summary>
        static readonly EnumConstant [] tickLabelFormatLog = new EnumConstant[] {
            TL_NORMAL,
            TL_FACTOR_BASE_EXPONENT,
            TL_BASE_EXPONENT,
            TL_EXPONENT
        };
        /// <summary>
        /// Natural-log list without NORMAL; updateTickFormat moves a NORMAL format to
        /// FACTOR_BASE_EXPONENT when the common base is e.
        /// </summary>
        static readonly EnumConstant [] tickLabelFormatLn = new EnumConstant[] {
            TL_FACTOR_BASE_EXPONENT,
            TL_BASE_EXPONENT,
            TL_EXPONENT
        };
        /// <summary>
        /// Refers to the same array instance as tickLabelFormatLn, not a copy.
        /// </summary>
        static readonly EnumConstant [] tickLabelFormatLogLn = tickLabelFormatLn;

        // Quantity and unit formats
        static readonly EnumConstant [] quantityAndUnitFormats = new EnumConstant[] {
            new EnumConstant( 0, LabAssistantResources.GetDefaultString( "quantity(unit)" ) ),
            new EnumConstant( 1, LabAssistantResources.GetDefaultString( "quantity/unit" ) ),
            new EnumConstant( 2, LabAssistantResources.GetDefaultString( "quantity,unit" ) ),
        };

        // Merge type constants
        static readonly EnumConstant MT_NONE          = new EnumConstant((int)AxisMergeType.NONE          , "None");
        static readonly EnumConstant MT_MULTIOFFSET   = new EnumConstant((int)AxisMergeType.MULITPLEOFFSET , "Multiple Offsets");
        static readonly EnumConstant MT_MULTISCALE    = new EnumConstant((int)AxisMergeType.MULTISCALE    , "Multiple Scales");

        /// <summary>
        /// Installed on mergeTypeComboBox once by the constructor; UpdateMergeType changes only
        /// whether the combo and its label are visible.
        /// </summary>
        static readonly EnumConstant [] allMergeTypeConstants = new EnumConstant[] {
            MT_NONE,
            MT_MULTIOFFSET,
            MT_MULTISCALE
        };
    
        // Tick directions
        static readonly EnumConstant [] tickDirections = new EnumConstant[] {
            new EnumConstant( 0, LabAssistantResources.GetDefaultString( "none" ) ),
            new EnumConstant( 1, LabAssistantResources.GetDefaultString( "inward" ) ),
            new EnumConstant( 2, LabAssistantResources.GetDefaultString( "outward" ) ),
            new EnumConstant( 3, LabAssistantResources.GetDefaultString( "cross" ) ),
        };

        // Tick labels
        static readonly EnumConstant [] tickLabels = new EnumConstant[] {
            new EnumConstant( 0, LabAssistantResources.GetDefaultString( "none" ) ),
            new EnumConstant( 1, LabAssistantResources.GetDefaultString( "ticksOnly" ) ),
            new EnumConstant( 2, LabAssistantResources.GetDefaultString( "ticksAndOffset" ) ),
        };

        // Log base
        static readonly EnumConstant [] logBases = new EnumConstant[] {
            new EnumConstant( 0, "2" ),
            new EnumConstant( 1, "e" ),
            new EnumConstant( 2, "10" ),
        };

        /// <summary>
        /// Axis DataSets being edited; every read and write goes across all of them through
        /// DataSetUtil, and GetDataSets returns this same array.
        /// </summary>
        private DataSet[] axisDatas;
        /// <summary>
        /// Axis identifiers passed with the DataSets; used only to ask graphManipulator whether any
        /// plot uses these axes.
        /// </summary>
        private string[] axisIds;
        private System.Windows.Forms.Label label8;
        private GaltaVan.LabAssistant.UI.SubscriberComboBox unitTypeComboBox;
        /// <summary>
        /// Set by setGraphManipulator; setDataSet and UpdateUnitType call into it, so it must be
        /// set before setDataSet runs.
        /// </summary>
        private GraphManipulator graphManipulator;
        /// <summary>
        /// Last list installed on unitTypeComboBox; null until the first UpdateUnitType call, so
        /// that first call always installs a list.
        /// </summary>
        private EnumConstant[] currentUnitTypeConstantSet;
        private System.Windows.Forms.Label mergeTypeLabel;
        private GaltaVan.LabAssistant.UI.SubscriberComboBox mergeTypeComboBox;
        /// <summary>
        /// True only while UpdateUnitType replaces the unit type list, so
        /// unitTypeComboBox_SelectedIndexChanged ignores any index change this causes.
        /// </summary>
        private bool isSettingUnitType;
        private System.Windows.Forms.TabControl tabControl;
        private System.Windows.Forms.TabPage scalingPage;
        private System.Windows.Forms.Label label6;
        private GaltaVan.LabAssistant.UI.SubscriberComboBox scalingTypeComboBox;
        private System.Windows.Forms.GroupBox groupBox4;
        private GaltaVan.LabAssistant.UI.SubscriberEdit range2Edit;
        private System.Windows.Forms.Label label7;
        private GaltaVan.LabAssistant.UI.SubscriberComboBox rescaleComboBox;
        private System.Windows.Forms.Label range1Label;
        /// <summary>
        /// Shared by three rescale modes: updateScalingType rebinds its DataSetKey between
        /// scaling.rangeLength and scaling.rangeFrom and switches its Format between duration and
        /// numeric.
        /// </summary>
        private GaltaVan.LabAssistant.UI.SubscriberEdit range1Edit;
        private System.Windows.Forms.Label range2Label;
        private System.Windows.Forms.TabPage quantityAndUnitPage;
        private System.Windows.Forms.GroupBox groupBox34;
        private System.Windows.Forms.GroupBox groupBox8;
        private GaltaVan.LabAssistant.UI.SubscriberCheckbox checkBox50;
        private GaltaVan.LabAssistant.UI.SubscriberCheckbox checkBox49;
        private GaltaVan.LabAssistant.UI.SubscriberCheckbox checkBox48;
        private GaltaVan.LabAssistant.UI.SubscriberGroup quantityAndUnitGroup;
        private GaltaVan.UI.TaggedRadioButton obtainButton;
        private GaltaVan.LabAssistant.UI.SubscriberTextEdit quantityEdit;
        private System.Windows.Forms.Label unitLabel;
        private GaltaVan.LabAssistant.UI.SubscriberTextEdit unitEdit;
        private GaltaVan.UI.TaggedRadioButton dontUseButton;
        private GaltaVan.UI.TaggedRadioButton useSpecifiedButton;
        private System.Windows.Forms.Label quantityLabel;
        private System.Windows.Forms.TabPage axisLinesPage;
        private System.Windows.Forms.GroupBox groupBox33;
        private System.Windows.Forms.Label label43;
        private GaltaVan.LabAssistant.UI.SubscriberColorPicker axisLineColorPicker;
        private GaltaVan.LabAssistant.UI.LineWidthPicker lineWidthPicker1;
        private System.Windows.Forms.Label label42;
        private System.Windows.Forms.GroupBox groupBox6;
        private GaltaVan.LabAssistant.UI.SubscriberCheckbox checkBox37;
        private GaltaVan.LabAssistant.UI.SubscriberCheckbox checkBox36;
        private GaltaVan.LabAssistant.UI.SubscriberCheckbox checkBox22;
        private System.Windows.Forms.GroupBox groupBox35;
        private System.Windows.Forms.RadioButton radioButton2;
        private GaltaVan.LabAssistant.UI.SubscriberEdit subscriberEdit5;
        private System.Windows.Forms.RadioButton radioButton3;
        private GaltaVan.LabAssistant.UI.SubscriberEdit subscriberEdit6;
        private System.Windows.Forms.Label label44;
        private System.Windows.Forms.ComboBox comboBox58;
        private System.Windows.Forms.TabPage axisLabelPage;
        private System.Windows.Forms.GroupBox groupBox32;
        private GaltaVan.LabAssistant.UI.SubscriberCheckbox checkBox43;
        private GaltaVan.LabAssistant.UI.SubscriberCheckbox checkBox41;
        private System.Windows.Forms.GroupBox groupBox31;
        private GaltaVan.LabAssistant.UI.FontSelectorPanel fontSelectorPanel2;
        private GaltaVan.LabAssistant.UI.SubscriberRadioButton useSpecifiedLabelButton;
        private GaltaVan.LabAssistant.UI.SubscriberRadioButton useQUAsLabelButton;
        private GaltaVan.LabAssistant.UI.SubscriberTextEdit axisLabelEdit;
        private GaltaVan.LabAssistant.UI.SubscriberComboBox axisLabelFormatComboBox;
        private System.Windows.Forms.Label axisLabelFormatLabel;
        private System.Windows.Forms.Button button11;
        private System.Windows.Forms.TabPage ticksPage;
        private System.Windows.Forms.ComboBox ticksComboBox;
        /// <summary>
        /// Its subscriber controls use keys relative to a single tick DataSet, such as numTicks and
        /// gridLine.color; updateTicksPage points them at majorTicks or minorTicks.
        /// </summary>
        private System.Windows.Forms.GroupBox stdTicksGroup;
        private System.Windows.Forms.Label label13;
        private GaltaVan.LabAssistant.UI.SubscriberEdit subscriberEdit1;
        private System.Windows.Forms.Label label4;
        private System.Windows.Forms.Label label19;
        private System.Windows.Forms.GroupBox groupBox3;
        private System.Windows.Forms.Label label9;
        private GaltaVan.LabAssistant.UI.SubscriberComboBox stdTickRightTopDir;
        private GaltaVan.LabAssistant.UI.SubscriberComboBox stdTickMiddleDir;
        private System.Windows.Forms.Label label12;
        private GaltaVan.LabAssistant.UI.SubscriberComboBox stdTickLeftBottomDir;
        private System.Windows.Forms.Label label1;
        private System.Windows.Forms.GroupBox gridLineGroup;
        private GaltaVan.LabAssistant.UI.LineWidthPicker gridThicknessPicker;
        private System.Windows.Forms.Label gridThicknessLabel;
        private System.Windows.Forms.Label label3;
        private System.Windows.Forms.Label gridColorLabel;
        private GaltaVan.LabAssistant.UI.SubscriberColorPicker gridColorPicker;
        private GaltaVan.LabAssistant.UI.SubscriberCheckbox drawGridLinesCheckbox;
        private System.Windows.Forms.ComboBox comboBox15;
        private System.Windows.Forms.Label label2;
        private GaltaVan.LabAssistant.UI.SubscriberEdit subscriberEdit2;
        private System.Windows.Forms.GroupBox customTicksGroup;
        private System.Windows.Forms.GroupBox groupBox38;
        private System.Windows.Forms.Label label62;
        private System.Windows.Forms.ComboBox comboBox67;
        private System.Windows.Forms.Label label56;
        private System.Windows.Forms.ComboBox comboBox66;
        private System.Windows.Forms.ComboBox comboBox65;
        private System.Windows.Forms.Label label50;
        private System.Windows.Forms.Label label20;
        private System.Windows.Forms.ComboBox comboBox40;
        private System.Windows.Forms.Label label18;
        private System.Windows.Forms.GroupBox groupBox7;
        private System.Windows.Forms.Label label16;
        private System.Windows.Forms.ComboBox comboBox2;
        private System.Windows.Forms.TabPage tickLabelsPage;
        private System.Windows.Forms.ComboBox comboBox52;
        private System.Windows.Forms.GroupBox groupBox14;
        private System.Windows.Forms.GroupBox groupBox22;
        private GaltaVan.LabAssistant.UI.SubscriberComboBox offsetOrientation;
        private GaltaVan.LabAssistant.UI.SubscriberCheckbox differentOffsetOrientationCheckBox;
        private GaltaVan.LabAssistant.UI.FontSelectorPanel fontSelectorPanel3;
        private GaltaVan.LabAssistant.UI.SubscriberCheckbox usePrefixCheckbox;
        private System.Windows.Forms.Button button1;
        private System.Windows.Forms.GroupBox groupBox21;
        private System.Windows.Forms.Label label41;
        private GaltaVan.LabAssistant.UI.SubscriberComboBox tickLabelsLeftBottomCombo;
        private System.Windows.Forms.Label label40;
        private GaltaVan.LabAssistant.UI.SubscriberComboBox tickLabelsMiddleCombo;
        private GaltaVan.LabAssistant.UI.SubscriberComboBox tickLabelsRightTopCombo;
        private System.Windows.Forms.Label label27;
        private GaltaVan.LabAssistant.UI.SubscriberCheckbox useOffsetCheckBox;
        private System.Windows.Forms.Label label23;
        private GaltaVan.LabAssistant.UI.SubscriberComboBox tickFormatComboBox;
        /// <summary>
        /// Shown in place of range1Edit for absolute time axes and bound to scaling.rangeFrom by
        /// updateScalingType.
        /// </summary>
        private GaltaVan.LabAssistant.UI.SubscriberDateTimePicker range1DTPicker;
        private GaltaVan.LabAssistant.UI.SubscriberDateTimePicker range2DTPicker;
        private GaltaVan.LabAssistant.UI.SubscriberCheckbox subscriberCheckbox1;
        private GaltaVan.LabAssistant.UI.FontSelectorPanel fontSelectorPanel1;
        private GaltaVan.LabAssistant.UI.LineWidthPicker lineWidthPicker2;
        private GaltaVan.LabAssistant.UI.SubscriberCheckbox hideFactorCheckbox;
        private GaltaVan.LabAssistant.UI.SubscriberCheckbox hideExponentCheckbox;
        private System.Windows.Forms.Label label5;
        private GaltaVan.LabAssistant.UI.SubscriberEdit subscriberEdit3;
        private GaltaVan.LabAssistant.UI.SubscriberCheckbox useIndividualCheckbox;
        private System.Windows.Forms.Label logBaseLabel;
        private GaltaVan.LabAssistant.UI.SubscriberComboBox logBaseComboBox;
        /// <summary>
        /// Container released by Dispose when disposing is true.
        /// </summary>
        private System.ComponentModel.Container components = new System.ComponentModel.Container();

        /// <summary>
        /// Fills only the combo boxes whose choices never depend on the axes; the rescale, scaling,
        /// unit type and tick format lists are installed later by setDataSet and the update
        /// methods.
        /// </summary>
        public ScalarAxisPropertiesForm() {
            // Must run first, since the setEnumConstants calls below use the controls it creates.
            InitializeComponent();

            //format axisLable
            axisLabelFormatComboBox.setEnumConstants(quantityAndUnitFormats);

            // Log base
            logBaseComboBox.setEnumConstants(logBases);

            // Tick directions
            stdTickLeftBottomDir.setEnumConstants(tickDirections);
            stdTickMiddleDir.setEnumConstants(tickDirections);
            stdTickRightTopDir.setEnumConstants(tickDirections);

            // Tick labels
            tickLabelsLeftBottomCombo.setEnumConstants(tickLabels);
            tickLabelsMiddleCombo.setEnumConstants(tickLabels);
            tickLabelsRightTopCombo.setEnumConstants(tickLabels);

            // Merge
            mergeTypeComboBox.setEnumConstants(allMergeTypeConstants);
        }

        /// <summary>   Releases the unmanaged resources used by the Form and optionally releases the managed
        ///             resources. </summary>
        /// 
        /// <param name="disposing">    true to release both managed and unmanaged resources; false to release 
        ///                             only unmanaged resources. </param>
        protected override void Dispose( bool disposing ) {
            // Managed components are freed only when disposing; the base call runs in both cases.
            if (disposing) {
                components.Dispose();
            }
            base.Dispose( disposing );
        }


        /// <summary>   Sets a provider recursive. </summary>
        /// 
        /// <param name="ctrl">     The control. </param>
        /// <param name="provider"> The provider. </param>
        private void SetProviderRecursive(Control ctrl, IMultiValueProvider provider) {
            // Walks the control tree depth first, root included, so subscriber controls nested
            // inside group boxes are reached too; containers that are not subscribers are
            // descended into but not assigned.
            if( ctrl is ISubscriberControl ) {
                ((ISubscriberControl)ctrl).MultiValueProvider = provider;
            }
            for(int i = 0; i < ctrl.Controls.Count; i++) {
                SetProviderRecursive( ctrl.Controls[i], provider );
            }
        }

        /// <summary>   Updates the merge type. </summary>
        private void UpdateMergeType() {
            // Starts true, so when the axes disagree on unit type the merge controls end up
            // hidden.
            bool showType = true;
            IntEx unitType = DataSetUtil.GetCommonIntWeak( axisDatas, "scaling.unitType" );
            if( unitType.Valid ) {
                AxisUnitType localType = (AxisUnitType)unitType.Value;
                // Only a unit type shared by all axes that is neither absolute nor relative clears
                // the flag.
                if( localType != AxisUnitType.ABSOLUTE && localType != AxisUnitType.RELATIVE ) {
                    showType = false;
                }
            }
            // Visibility is the inverse of the flag: for example STANDARD on every axis shows the
            // merge controls, while ABSOLUTE, RELATIVE or a mix of types hides them.
            mergeTypeLabel.Visible = !showType;
            mergeTypeComboBox.Visible = !showType;
        }

        /// <summary>   Updates the unit type. </summary>
        private void UpdateUnitType() {
            // Time types stay allowed when no plot uses the axis, so its unit type can be switched
            // freely.
            bool allowTime = true;
            
            bool axisIsUsed = graphManipulator.isPlotUsingAxis( axisIds );

            // Allow time if it is not used or the sub-unit is set to s
            if( axisIsUsed ) {
                // Any result other than exactly "s", including null, bars the time types; for
                // example a common unit "ms" gives the no-time list.
                string sub = DataSetUtil.GetCommonString( axisDatas, "quantityAndUnit.unit" );
                allowTime = string.Equals( sub, "s" );
            }
            
            // Update enabled on constants
            EnumConstant [] unitTypeConstants = allowTime ? allUnitTypeConstants : unitTypeConstantsNoTime;

            // Reference comparison; the combo is refilled only when the chosen set actually
            // switches, so repeated calls with the same outcome leave the current list and
            // selection alone.
            if( unitTypeConstants != currentUnitTypeConstantSet ) {
                currentUnitTypeConstantSet = unitTypeConstants;
                // Raised around setEnumConstants so the unit type handler returns at once instead
                // of acting on this list change.
                isSettingUnitType = true;
                unitTypeComboBox.setEnumConstants( unitTypeConstants );
                isSettingUnitType = false;
            }
        }

        /// <summary>   Updates the scaling type controls. </summary>
        private void updateScalingType() {
            // Reads the common scaling type, unit type and rescale mode and lays out the range
            // controls: auto modes or mixed rescale values hide them all, LOCKED_X shows one
            // length field, MAX_X a start field, NONE a start and an end field. Absolute time
            // swaps the edits for date-time pickers and relative time gives the edits a
            // days/hours/minutes/seconds format.
            try {
                // wanted defaults
                bool showBase = false;
                bool drawExponent = false;
                bool useLogBase = false;

                // Log base controls appear only when every axis is logarithmic; a mix of scaling
                // types keeps useLogBase false.
                IntEx rescawType = DataSetUtil.GetCommonInt( axisDatas, "scaling.scalingType" );
                if( rescawType.Valid ) {
                    ScalingType localScaling = (ScalingType)rescawType.Value;
                    useLogBase = (localScaling == ScalingType.LOGARITHMIC);
                }

                // showBase marks absolute time (date pickers) and drawExponent relative time
                // (duration format); a mixed unit type leaves both false, giving plain numeric
                // edits.
                IntEx unitType = DataSetUtil.GetCommonIntWeak( axisDatas, "scaling.unitType" );
                if( unitType.Valid ) {
                    AxisUnitType localScaling = (AxisUnitType)unitType.Value;
                    if( localScaling == AxisUnitType.ABSOLUTE ) {
                        showBase = true;
                    }
                    if( localScaling == AxisUnitType.RELATIVE ) {
                        drawExponent = true;
                    }
                }

                
                bool rescaleNone = false;
                IntEx rescaleType = DataSetUtil.GetCommonInt( axisDatas, "scaling.rescale" );
                if( rescaleType.Valid ) {
                    // Stored values sit one below StandardAutoscale, so one is added back; for
                    // example a stored value of NONE minus one selects the NONE case.
                    switch((StandardAutoscale)(rescaleType.Value + 1)){
                        case StandardAutoscale.MIN_MAX_SCREEN:
                        case StandardAutoscale.MIN_MAX_ALL:
                            rescaleNone = true;
                            break;
                        case StandardAutoscale.LOCKED_X:
                            range1Label.Text = LabAssistantResources.GetDefaultString( "range:" );
                            range1Label.Visible = true;

                            range1DTPicker.Visible = false;
                            range1Edit.Visible = true;
                            // A range length is a duration for both time types, so even an
                            // absolute-time axis uses the edit with the duration format rather
                            // than a date picker.
                            if( showBase || drawExponent ) {
                                range1Edit.Format = "##d ##h ##m ##s";
                            } else {
                                range1Edit.Format = "######e";
                            }
                            // Rebinding the key makes this one edit write scaling.rangeLength in
                            // this mode but scaling.rangeFrom in the MAX_X and NONE modes.
                            range1Edit.DataSetKey = "scaling.rangeLength";

                            range2Label.Visible = false;
                            range2Edit.Visible = false;
                            range2DTPicker.Visible = false;
                            break;
                        case StandardAutoscale.MAX_X:
                            range1Label.Text = LabAssistantResources.GetDefaultString( "from:" );
                            range1Label.Visible = true;

                            range2Label.Visible = false;
                            range2Edit.Visible = false;
                            range2DTPicker.Visible = false;

                            // Absolute axes enter the start as a calendar time in range1DTPicker;
                            // all others type it into range1Edit.
                            if( showBase ) {
                                range1Edit.Visible = false;

                                range1DTPicker.DataSetKey = "scaling.rangeFrom";
                                range1DTPicker.Visible = true;
                            } else {
                                if( drawExponent ) {
                                    range1Edit.Format = "##d ##h ##m ##s";
                                } else {
                                    range1Edit.Format = "######e";
                                }
                                range1Edit.DataSetKey = "scaling.rangeFrom";
                                range1Edit.Visible = true;
                                range1DTPicker.Visible = false;
                            }
                            break;
                        case StandardAutoscale.NONE:
                            range1Label.Text = LabAssistantResources.GetDefaultString( "from:" );
                            range1Label.Visible = true;
                            range2Label.Text = LabAssistantResources.GetDefaultString( "to:" );
                            range2Label.Visible = true;

                            if( showBase ) {
                                range1Edit.Visible = false;
                                range2Edit.Visible = false;

                                range1DTPicker.DataSetKey = "scaling.rangeFrom";
                                range2DTPicker.DataSetKey = "scaling.rangeTo";

                                range1DTPicker.Visible = true;
                                range2DTPicker.Visible = true;
                            } else {
                                if( drawExponent ) {
                                    range1Edit.Format = "##d ##h ##m ##s";
                                    range2Edit.Format = "##d ##h ##m ##s";
                                } else {
                                    range1Edit.Format = "######e";
                                    range2Edit.Format = "######e";
                                }
                                // Both keys are set again here because a previous LOCKED_X layout
                                // may have left range1Edit bound to scaling.rangeLength.
                                range1Edit.DataSetKey = "scaling.rangeFrom";
                                range2Edit.DataSetKey = "scaling.rangeTo";

                                range1Edit.Visible = true;
                                range2Edit.Visible = true;

                                range1DTPicker.Visible = false;
                                range2DTPicker.Visible = false;
                            }
                            break;
                    }
                } else {
                    // Axes that disagree on rescale mode get no range controls at all.
                    rescaleNone = true;
                }

                if( rescaleNone ) {
                    range1Label.Visible = false;
                    range1Edit.Visible = false;
                    range1DTPicker.Visible = false;

                    range2Label.Visible = false;
                    range2Edit.Visible = false;
                    range2DTPicker.Visible = false;
                }

                logBaseLabel.Visible = useLogBase;
                logBaseComboBox.Visible = useLogBase;

            } catch( DataSetException e ) {
                // A DataSetException from any read is handed to Unexpected.exception, leaving the
                // controls as far as the layout had reached.
                Unexpected.exception( e );
            }
        }

        /// <summary>   Updates the quantity and unit. </summary>
        /// <remarks>
        /// axisIsUsed is true if any of the plots currently are using this axis.
        /// </remarks>
        /// <param name="axisIsUsed">   True if the axis we are editing is used. </param>
        private void updateQuantityAndUnit(bool axisIsUsed) {
            // default wanted values
            bool allowUseSpecified = true;
            bool allowObtain = true;
            bool allowNone = true;
            bool allowQuantity = true;
            bool allowUnit = true;

            // An axis no plot uses keeps all five controls enabled; once a plot uses it, obtaining
            // from the first plot can no longer be chosen.
            if( axisIsUsed ) {
                allowObtain = false;

                AxisUse axisUse = graphManipulator.getAxisUse();
                // With AxisUse.ALWAYS the remaining controls stay enabled; other uses restrict
                // them according to the axes' common quantity-and-unit setting.
                if( axisUse != AxisUse.ALWAYS ) {
                    IntEx quantityUse = DataSetUtil.GetCommonInt( axisDatas, "quantityAndUnit.quantityAndUnit" );
                    if( quantityUse.Valid ) {
                        QuantityAndUnitSetting quant = (QuantityAndUnitSetting)quantityUse.Value;
                        // While obtained from a plot the unit stays locked; the quantity may still
                        // be edited unless the axis must keep the same quantity and unit.
                        if( quant == QuantityAndUnitSetting.OBTAIN_FROM_FIRST_PLOT ) {
                            allowNone = false;

                            allowUnit = false;
                            if( axisUse == AxisUse.SAME_QUANTITY_AND_UNIT ) {
                                allowQuantity = false;
                            }
                        } else {
                            // Any setting other than obtain-from-first-plot disables every choice
                            // and both fields, so the current setting cannot be changed while a
                            // plot uses the axis.
                            allowUseSpecified = false;

                            allowNone = false;
                            allowUnit = false;
                            allowQuantity = false;
                        }
                    } else {
                        // Axes that disagree on the setting get every control disabled.
                        allowUseSpecified = false;
                        allowObtain = false;
                        allowNone = false;
                        allowQuantity = false;
                        allowUnit = false;
                    }
                }
            }

            // Update controls
            useSpecifiedButton.Enabled = allowUseSpecified;
            obtainButton.Enabled = allowObtain;
            dontUseButton.Enabled = allowNone;
            quantityLabel.Enabled = allowQuantity;
            quantityEdit.Enabled = allowQuantity;
            unitLabel.Enabled = allowUnit;
            unitEdit.Enabled = allowUnit;
        }

        /// <summary>   Updates the q u label. </summary>
        private void updateQULabel() {
            try {
                // A common true enables the format combo for the generated label and disables the
                // free-text label, a common false does the reverse, and axes that disagree get all
                // three disabled.
                BooleanEx useQuantityAndUnit = DataSetUtil.GetCommonBool( axisDatas, "axisLabel.useQuantityAndUnitAsLabel" );
                if( useQuantityAndUnit.Valid ) {
                    bool wantQU = useQuantityAndUnit.Value;
                    axisLabelFormatComboBox.Enabled = wantQU;
                    axisLabelFormatLabel.Enabled = wantQU;
                    axisLabelEdit.Enabled = !wantQU;
                } else {
                    axisLabelFormatComboBox.Enabled = false;
                    axisLabelFormatLabel.Enabled = false;
                    axisLabelEdit.Enabled = false;
                }
            } catch( DataSetException e ) {
                Unexpected.exception( e );
            }
        }

        /// <summary>   Updates the grid lines by enabling/disabling controls. </summary>
        private void updateTicksPage() {
            // With nothing selected, setting the index to 0 raises SelectedIndexChanged, whose
            // handler calls this method again with a valid index, so this pass returns at once.
            if( ticksComboBox.SelectedIndex < 0 ) {
                ticksComboBox.SelectedIndex = 0;
                return;
            }
            try {
                bool gridWanted = false;
                switch( ticksComboBox.SelectedIndex ) {
                    case MAJOR_TICKS_INDEX:
                        // Collects each axis's majorTicks sub-DataSet in axis order so a single
                        // provider writes to all axes at once.
                        DataSet[] dataSets = new DataSet[ axisDatas.Length ];

                        for( int i = 0; i < axisDatas.Length; i++ ) {
                            dataSets[ i ] = axisDatas[ i ].getDataSet( "majorTicks" );
                        }
                        // Rebinds every subscriber control in stdTicksGroup, so relative keys such
                        // as numTicks and gridLine.color now resolve inside majorTicks.
                        SetProviderRecursive( stdTicksGroup, new MultiDataSetValueProvider( dataSets ) );
                        // Read through the full axis DataSets with a prefixed key; the grid
                        // controls are enabled only when every axis draws major grid lines, and a
                        // mix disables them.
                        BooleanEx draw = DataSetUtil.GetCommonBool( axisDatas, "majorTicks.drawGridLines" );
                        gridWanted = draw.Valid && draw.Value;
                        break;
                    case MINOR_TICKS_INDEX:
                        DataSet[] dataSets2 = new DataSet[ axisDatas.Length ];
                        
                        for( int i = 0; i < axisDatas.Length; i++ ) {
                            dataSets2[ i ] = axisDatas[ i ].getDataSet( "minorTicks" );
                        }
                        // Same rebinding for minor ticks; the controls then edit each axis's
                        // minorTicks sub-DataSet.
                        SetProviderRecursive( stdTicksGroup, new MultiDataSetValueProvider( dataSets2 ) );
                        BooleanEx draw2 = DataSetUtil.GetCommonBool( axisDatas, "minorTicks.drawGridLines" );
                        gridWanted = draw2.Valid && draw2.Value;
                        break;
                }
                gridColorLabel.Enabled = gridWanted;
                gridColorPicker.Enabled = gridWanted;
                gridThicknessLabel.Enabled = gridWanted;
                gridThicknessPicker.Enabled = gridWanted;
            } catch( DataSetException e ) {
                Unexpected.exception( e );
            }
        }

        /// <summary>   Updates the tick format. </summary>
        private void updateTickFormat() {
            // Nothing to evaluate before setDataSet has run or when there are no axes.
            if( axisDatas == null || axisDatas.Length == 0 ) {
                return;
            }
            try {
                // default wanted values
                bool wantHideFactorOne = true;
                bool wantHideExponentZero = true;
                bool wantPrefix = true;
                bool wantOffset = true;
                bool wantIndividualOffsetPrefix = true;

                // -1 marks that the current format fits the offered list; any other value is a
                // format the combo must be switched to.
                TickLabelFormat newFormat = unchecked( (TickLabelFormat)(-1) );
                IntEx scalingTypeEX = DataSetUtil.GetCommonInt( axisDatas, "scaling.scalingType" );
                IntEx tickLabelFormatEX = DataSetUtil.GetCommonInt( axisDatas, "majorTickLabels.format" );

                // Both the scaling type and the major tick format must be common to all axes;
                // otherwise every option checkbox is disabled.
                if( scalingTypeEX.Valid && tickLabelFormatEX.Valid ) {
                    ScalingType localScaling = (ScalingType)scalingTypeEX.Value;
                    TickLabelFormat localFormat = (TickLabelFormat)tickLabelFormatEX.Value;
                    switch( localScaling ) {
                        case ScalingType.LINEAR:
                            switch( localFormat ) {
                                case TickLabelFormat.NORMAL:
                                    // Plain numbers have no factor or exponent to hide, so both
                                    // hide options are disabled.
                                    wantHideFactorOne = false;
                                    wantHideExponentZero = false;
                                    break;
                                case TickLabelFormat.FACTOR_BASE_EXPONENT:
                                case TickLabelFormat.BASE_EXPONENT:
                                case TickLabelFormat.EXPONENT:
                                    // Base/exponent formats are not in the linear list, so the
                                    // format is moved to SCIENTIFIC_WHEN_NEEDED.
                                    newFormat = TickLabelFormat.SCIENTIFIC_WHEN_NEEDED;
                                    break;
                            }
                            break;
                        case ScalingType.LOGARITHMIC:
                            switch( localFormat ) {
                                case TickLabelFormat.NORMAL:
                                    IntEx logBaseEX = DataSetUtil.GetCommonInt( axisDatas, "scaling.logBase" );
                                    if( logBaseEX.Valid ) {
                                        // For base e NORMAL is not in the list, so the format is
                                        // moved to FACTOR_BASE_EXPONENT; the break leaves the
                                        // inner switch before the checkbox flags are changed.
                                        bool lnBase = (logBaseEX.Value == (int)LogBase.E);
                                        if( lnBase ) {
                                            newFormat = TickLabelFormat.FACTOR_BASE_EXPONENT;
                                            break;
                                        }
                                        wantHideFactorOne = false;
                                        wantHideExponentZero = false;
                                    } else {
                                        wantHideFactorOne = false;
                                        wantHideExponentZero = false;
                                    }
                                    break;
                                case TickLabelFormat.SCIENTIFIC_WHEN_NEEDED:
                                case TickLabelFormat.SCIENTIFIC_ALWAYS:
                                    // Scientific formats are in neither logarithmic list.
                                    newFormat = TickLabelFormat.FACTOR_BASE_EXPONENT;
                                    break;
                                case TickLabelFormat.EXPONENT:
                                    wantHideFactorOne = false;
                                    wantHideExponentZero = false;
                                    break;
                                // Only hide-factor is disabled for this format; hide-exponent,
                                // prefix, offset and individual offset stay enabled.
                                case TickLabelFormat.BASE_EXPONENT:
                                    wantHideFactorOne = false;
                                    break;
                            }
                            break;
                        default:
                            // Other scaling types offer only NORMAL; any other format is moved to
                            // it, and for NORMAL every option is disabled.
                            if( localFormat != TickLabelFormat.NORMAL ) {
                                newFormat = TickLabelFormat.NORMAL;
                                break;
                            }
                            wantHideFactorOne = false;
                            wantHideExponentZero = false;
                            wantPrefix = false;
                            wantOffset = false;
                            wantIndividualOffsetPrefix = false;
                            break;
                    }
                } else {
                    wantHideFactorOne = false;
                    wantHideExponentZero = false;
                    wantPrefix = false;
                    wantOffset = false;
                    wantIndividualOffsetPrefix = false;
                }

                // When a switch is needed only the combo value is written and the checkbox
                // enablement is left as it was on this pass; a later call, such as the one
                // tickFormatComboBox_selectedIndexChanged makes, sets it for the new format. For
                // example LINEAR with EXPONENT writes SCIENTIFIC_WHEN_NEEDED here.
                if( newFormat >= TickLabelFormat.NORMAL ) {
                    tickFormatComboBox.IntValue = (int)newFormat;
                } else {
                    // For example LOGARITHMIC with BASE_EXPONENT disables only hide-factor, while
                    // LINEAR with SCIENTIFIC_ALWAYS leaves all five enabled.
                    hideFactorCheckbox.Enabled = wantHideFactorOne;
                    hideExponentCheckbox.Enabled = wantHideExponentZero;
                    usePrefixCheckbox.Enabled = wantPrefix;
                    useOffsetCheckBox.Enabled = wantOffset;
                    useIndividualCheckbox.Enabled = wantIndividualOffsetPrefix;
                }
            } catch( DataSetException e ) {
                Unexpected.exception( e );
            }
        }

        /// <summary>   Updates the tick labels. </summary>
        private void updateTickLabels() {
            if( axisDatas == null || axisDatas.Length == 0 ) {
                return;
            }
            try {
                // Picks the tick format list that matches the scaling type and log base, then
                // calls updateTickFormat so a stored format outside that list is moved into it.
                IntEx scalingTypeEX = DataSetUtil.GetCommonInt( axisDatas, "scaling.scalingType" );
                if( scalingTypeEX.Valid ) {
                    ScalingType localScaling = (ScalingType)scalingTypeEX.Value;
                    switch( localScaling ) {
                        case ScalingType.LINEAR:
                            tickFormatComboBox.setEnumConstants( tickLabelFormat );
                            break;
                        case ScalingType.LOGARITHMIC:
                            IntEx logBaseEX = DataSetUtil.GetCommonInt( axisDatas, "scaling.logBase" );
                            // With a mixed log base the list already installed is kept unchanged.
                            if( logBaseEX.Valid ) {
                                LogBase localBase = (LogBase)logBaseEX.Value;
                                if( localBase == LogBase.E ) {
                                    tickFormatComboBox.setEnumConstants( tickLabelFormatLogLn );
                                } else {
                                    tickFormatComboBox.setEnumConstants( tickLabelFormatLog );
                                }
                            }
                            break;
                        default:
                            tickFormatComboBox.setEnumConstants( tickLabelFormatNormal );
                            break;
                    }
                } else {
                    // Axes that disagree on scaling type get only NORMAL.
                    tickFormatComboBox.setEnumConstants( tickLabelFormatNormal );
                }

                updateTickFormat();
            } catch( DataSetException e ) {
                Unexpected.exception( e );
            }
        }

        /// <summary>   Sets the data set. </summary>
        /// 
        /// <param name="axisDatas">    The axis datas. </param>
        /// <param name="axisIds">      The axis ids. </param>
        public void setDataSet(DataSet[] axisDatas, string[] axisIds) {
            // Stored first because every update method below reads these fields.
            this.axisDatas = axisDatas;
            this.axisIds = axisIds;
            try {
                IntEx axisType = DataSetUtil.GetCommonInt( axisDatas, "axisType" );
                // Axes that disagree on axisType get only the manual rescale choice.
                if( axisType.Valid ) {
                    AxisType axis = (AxisType)axisType.Value;
                    if( axis == AxisType.X ) {
                        rescaleComboBox.setEnumConstants( xRescale );
                    } else {
                        rescaleComboBox.setEnumConstants( yRescale );
                    }
                } else {
                    rescaleComboBox.setEnumConstants( xyRescale ); // error
                }

                // Uses graphManipulator, so setGraphManipulator must have been called before this
                // method.
                bool axisIsUsed = graphManipulator.isPlotUsingAxis( axisIds );
                scalingTypeComboBox.setEnumConstants( allScalingConstants );
                // Scaling-page and quantity updates come first; updateTickLabels runs last and
                // ends in updateTickFormat, which may write a new format value to the axes.
                UpdateUnitType();
                updateScalingType();
                updateQuantityAndUnit( axisIsUsed );
                UpdateMergeType();

                updateQULabel();
                updateTicksPage();
                updateTickLabels();


            } catch( DataSetException e ) {
                Unexpected.exception( e );
            }
        }

        /// <summary>   Gets the data sets. </summary>
        /// 
        /// <returns>   The axis data sets. </returns>
        public DataSet[] GetDataSets() {
            // Returns the stored array itself, so callers see the same DataSets the controls write
            // to.
            return axisDatas;
        }

        /// <summary>   Sets the graph manipulator. </summary>
        /// 
        /// <param name="graphManipulator"> The graph manipulator. </param>
        public void setGraphManipulator(GraphManipulator graphManipulator) {
            this.graphManipulator = graphManipulator;
        }
        /// <summary>   Gets the sub properties index. </summary>
        /// 
        /// <param name="subProperties">    The sub properties. </param>
        /// <returns>   The sub properties index. </returns>
        public int getSubPropertiesIndex(int subProperties) {
            // Maps a sub-properties number to an index: 0 and 1 give MAJOR_TICKS_INDEX, 2 gives
            // MINOR_TICKS_INDEX, 3 through 6 give 2 through 5, and anything else -1; for example 4
            // returns 3.
            int extreme = subProperties;
            switch(extreme){
                case 0:
                case 1:
                    return MAJOR_TICKS_INDEX;
                case 2:
                    return MINOR_TICKS_INDEX;
                case 3:
                    return 2;
                case 4:
                    return 3;
                case 5:
                    return 4;
                case 6:
                    return 5;
            }
            return -1;
        }
        /// <summary>   Sets an internal document or project root reference. </summary>
        /// 
        /// <param name="internalReference">    The new internal reference. Can be null if no internal
        ///                                     reference is available. </param>
        public void setInternalRootReference(RootReference internalReference) {
            // Not used, but must be implemented
        }
        /// <summary>   Executes the 'index changed' action on the scalingType control. </summary>
        /// 
        /// <param name="source">   Source for the. </param>
        /// <param name="e">        Event information to send to registered event handlers. </param>
        private void scalingTypeComboBox_selectedIndexChanged(object source, EventArgs e) {
            // Scaling type decides log base visibility and the tick format list, so both the
            // scaling page and the tick format list are refreshed.
            UpdateUnitType();
            updateScalingType();
            updateTickLabels();
        }

        /// <summary>   Executes the 'index changed' action on the rescale control. </summary>
        /// 
        /// <param name="source">   Source for the. </param>
        /// <param name="e">        Event information to send to registered event handlers. </param>
        private void rescaleComboBox_selectedIndexChanged(object source, EventArgs e) {
            // The range fields depend on the rescale mode; the remaining calls refresh the unit
            // list, tick formats and merge visibility as well.
            UpdateUnitType();
            updateScalingType();
            updateTickLabels();
            UpdateMergeType();
        }
        /// <summary>   Executes the 'checked changed' action on the use label buttons. </summary>
        /// 
        /// <param name="source">   Source for the. </param>
        /// <param name="e">        Event information to send to registered event handlers. </param>
        private void useLabelButtons_checkedChanged(object source, EventArgs e) {
            // Both radio buttons share axisLabel.useQuantityAndUnitAsLabel, so either change
            // rereads the common value.
            updateQULabel();
        }

        /// <summary>   Executes the 'index changed' action on the ticks control. </summary>
        /// 
        /// <param name="source">   Source for the. </param>
        /// <param name="e">        Event information to send to registered event handlers. </param>
        private void ticksComboBox_selectedIndexChanged(object source, EventArgs e) {
            // Rebinds the tick controls to majorTicks or minorTicks for the newly chosen entry.
            updateTicksPage();
        }

        /// <summary>   Executes the 'check state changed' action on the drawGridLines checkbox. </summary>
        /// 
        /// <param name="source">   Source for the. </param>
        /// <param name="e">        Event information to send to registered event handlers. </param>
        private void drawGridLinesCheckbox_checkStateChanged(object source, EventArgs e) {
            // Rebuilds the provider and rereads drawGridLines, so the grid colour and thickness
            // controls follow the checkbox.
            updateTicksPage();
        }

        /// <summary>   Executes the 'index changed' action on the logBase control. </summary>
        /// 
        /// <param name="source">   Source for the. </param>
        /// <param name="e">        Event information to send to registered event handlers. </param>
        private void logBaseComboBox_selectedIndexChanged(object source, EventArgs e) {
            // Switching between base e and another base swaps the tick format list and may move
            // the stored format.
            updateTickLabels();
        }

        /// <summary>   Executes the 'index changed' action on the tickFormat control. </summary>
        /// 
        /// <param name="source">   Source for the. </param>
        /// <param name="e">        Event information to send to registered event handlers. </param>
        private void tickFormatComboBox_selectedIndexChanged(object source, EventArgs e) {
            // Rechecks the new format and updates the option checkboxes or moves the format into
            // the offered list.
            updateTickFormat();
        }

        /// <summary>   Perform handling of a check state changed event of the
        ///             differentOffsetOrientation checkbox. </summary>
        /// 
        /// <param name="source">   Source for the. </param>
        /// <param name="e">        Event information to send to registered event handlers. </param>
        private void differentOffsetOrientationCheckBox_checkStateChanged(object source, EventArgs e) {
            // Follows Checked, which WinForms reports as true for both the Checked and
            // Indeterminate states of this three-state box.
            offsetOrientation.Enabled = differentOffsetOrientationCheckBox.Checked;
        }

        /// <summary>
        /// Creates the controls of the six tab pages, sets their DataSetKey bindings and wires the
        /// change handlers; the tab control opens on index 2, the axis lines page. Controls inside
        /// stdTicksGroup use relative keys resolved through the provider set by updateTicksPage,
        /// and the range edits and pickers start with null keys until updateScalingType binds them.
        /// </summary>
        private void InitializeComponent() {
            this.tabControl = new System.Windows.Forms.TabControl();
            this.scalingPage = new System.Windows.Forms.TabPage();
            this.mergeTypeComboBox = new GaltaVan.LabAssistant.UI.SubscriberComboBox();
            this.mergeTypeLabel = new System.Windows.Forms.Label();
            this.unitTypeComboBox = new GaltaVan.LabAssistant.UI.SubscriberComboBox();
            this.label8 = new System.Windows.Forms.Label();
            this.logBaseComboBox = new GaltaVan.LabAssistant.UI.SubscriberComboBox();
            this.logBaseLabel = new System.Windows.Forms.Label();
            this.groupBox4 = new System.Windows.Forms.GroupBox();
            this.subscriberCheckbox1 = new GaltaVan.LabAssistant.UI.SubscriberCheckbox();
            this.range2Label = new System.Windows.Forms.Label();
            this.range1Edit = new GaltaVan.LabAssistant.UI.SubscriberEdit();
            this.range1Label = new System.Windows.Forms.Label();
            this.rescaleComboBox = new GaltaVan.LabAssistant.UI.SubscriberComboBox();
            this.label7 = new System.Windows.Forms.Label();
            this.range2Edit = new GaltaVan.LabAssistant.UI.SubscriberEdit();
            this.range2DTPicker = new GaltaVan.LabAssistant.UI.SubscriberDateTimePicker();
            this.range1DTPicker = new GaltaVan.LabAssistant.UI.SubscriberDateTimePicker();
            this.scalingTypeComboBox = new GaltaVan.LabAssistant.UI.SubscriberComboBox();
            this.label6 = new System.Windows.Forms.Label();
            this.quantityAndUnitPage = new System.Windows.Forms.TabPage();
            this.quantityAndUnitGroup = new GaltaVan.LabAssistant.UI.SubscriberGroup();
            this.quantityLabel = new System.Windows.Forms.Label();
            this.useSpecifiedButton = new GaltaVan.UI.TaggedRadioButton();
            this.dontUseButton = new GaltaVan.UI.TaggedRadioButton();
            this.unitEdit = new GaltaVan.LabAssistant.UI.SubscriberTextEdit();
            this.unitLabel = new System.Windows.Forms.Label();
            this.quantityEdit = new GaltaVan.LabAssistant.UI.SubscriberTextEdit();
            this.obtainButton = new GaltaVan.UI.TaggedRadioButton();
            this.groupBox8 = new System.Windows.Forms.GroupBox();
            this.checkBox48 = new GaltaVan.LabAssistant.UI.SubscriberCheckbox();
            this.checkBox49 = new GaltaVan.LabAssistant.UI.SubscriberCheckbox();
            this.checkBox50 = new GaltaVan.LabAssistant.UI.SubscriberCheckbox();
            this.groupBox34 = new System.Windows.Forms.GroupBox();
            this.fontSelectorPanel1 = new GaltaVan.LabAssistant.UI.FontSelectorPanel();
            this.axisLinesPage = new System.Windows.Forms.TabPage();
            this.groupBox35 = new System.Windows.Forms.GroupBox();
            this.comboBox58 = new System.Windows.Forms.ComboBox();
            this.label44 = new System.Windows.Forms.Label();
            this.subscriberEdit6 = new GaltaVan.LabAssistant.UI.SubscriberEdit();
            this.radioButton3 = new System.Windows.Forms.RadioButton();
            this.subscriberEdit5 = new GaltaVan.LabAssistant.UI.SubscriberEdit();
            this.radioButton2 = new System.Windows.Forms.RadioButton();
            this.groupBox6 = new System.Windows.Forms.GroupBox();
            this.checkBox22 = new GaltaVan.LabAssistant.UI.SubscriberCheckbox();
            this.checkBox36 = new GaltaVan.LabAssistant.UI.SubscriberCheckbox();
            this.checkBox37 = new GaltaVan.LabAssistant.UI.SubscriberCheckbox();
            this.groupBox33 = new System.Windows.Forms.GroupBox();
            this.lineWidthPicker1 = new GaltaVan.LabAssistant.UI.LineWidthPicker();
            this.label42 = new System.Windows.Forms.Label();
            this.axisLineColorPicker = new GaltaVan.LabAssistant.UI.SubscriberColorPicker();
            this.label43 = new System.Windows.Forms.Label();
            this.axisLabelPage = new System.Windows.Forms.TabPage();
            this.button11 = new System.Windows.Forms.Button();
            this.axisLabelFormatLabel = new System.Windows.Forms.Label();
            this.axisLabelFormatComboBox = new GaltaVan.LabAssistant.UI.SubscriberComboBox();
            this.axisLabelEdit = new GaltaVan.LabAssistant.UI.SubscriberTextEdit();
            this.useQUAsLabelButton = new GaltaVan.LabAssistant.UI.SubscriberRadioButton();
            this.useSpecifiedLabelButton = new GaltaVan.LabAssistant.UI.SubscriberRadioButton();
            this.groupBox31 = new System.Windows.Forms.GroupBox();
            this.fontSelectorPanel2 = new GaltaVan.LabAssistant.UI.FontSelectorPanel();
            this.groupBox32 = new System.Windows.Forms.GroupBox();
            this.checkBox41 = new GaltaVan.LabAssistant.UI.SubscriberCheckbox();
            this.checkBox43 = new GaltaVan.LabAssistant.UI.SubscriberCheckbox();
            this.ticksPage = new System.Windows.Forms.TabPage();
            this.ticksComboBox = new System.Windows.Forms.ComboBox();
            this.stdTicksGroup = new System.Windows.Forms.GroupBox();
            this.label4 = new System.Windows.Forms.Label();
            this.lineWidthPicker2 = new GaltaVan.LabAssistant.UI.LineWidthPicker();
            this.subscriberEdit2 = new GaltaVan.LabAssistant.UI.SubscriberEdit();
            this.label2 = new System.Windows.Forms.Label();
            this.gridLineGroup = new System.Windows.Forms.GroupBox();
            this.gridThicknessPicker = new GaltaVan.LabAssistant.UI.LineWidthPicker();
            this.comboBox15 = new System.Windows.Forms.ComboBox();
            this.drawGridLinesCheckbox = new GaltaVan.LabAssistant.UI.SubscriberCheckbox();
            this.gridColorPicker = new GaltaVan.LabAssistant.UI.SubscriberColorPicker();
            this.gridColorLabel = new System.Windows.Forms.Label();
            this.label3 = new System.Windows.Forms.Label();
            this.gridThicknessLabel = new System.Windows.Forms.Label();
            this.groupBox3 = new System.Windows.Forms.GroupBox();
            this.label1 = new System.Windows.Forms.Label();
            this.stdTickLeftBottomDir = new GaltaVan.LabAssistant.UI.SubscriberComboBox();
            this.label12 = new System.Windows.Forms.Label();
            this.stdTickMiddleDir = new GaltaVan.LabAssistant.UI.SubscriberComboBox();
            this.stdTickRightTopDir = new GaltaVan.LabAssistant.UI.SubscriberComboBox();
            this.label9 = new System.Windows.Forms.Label();
            this.label19 = new System.Windows.Forms.Label();
            this.subscriberEdit1 = new GaltaVan.LabAssistant.UI.SubscriberEdit();
            this.label13 = new System.Windows.Forms.Label();
            this.customTicksGroup = new System.Windows.Forms.GroupBox();
            this.comboBox2 = new System.Windows.Forms.ComboBox();
            this.label16 = new System.Windows.Forms.Label();
            this.groupBox7 = new System.Windows.Forms.GroupBox();
            this.label18 = new System.Windows.Forms.Label();
            this.comboBox40 = new System.Windows.Forms.ComboBox();
            this.label20 = new System.Windows.Forms.Label();
            this.groupBox38 = new System.Windows.Forms.GroupBox();
            this.label50 = new System.Windows.Forms.Label();
            this.comboBox65 = new System.Windows.Forms.ComboBox();
            this.comboBox66 = new System.Windows.Forms.ComboBox();
            this.label56 = new System.Windows.Forms.Label();
            this.comboBox67 = new System.Windows.Forms.ComboBox();
            this.label62 = new System.Windows.Forms.Label();
            this.tickLabelsPage = new System.Windows.Forms.TabPage();
            this.comboBox52 = new System.Windows.Forms.ComboBox();
            this.groupBox14 = new System.Windows.Forms.GroupBox();
            this.useIndividualCheckbox = new GaltaVan.LabAssistant.UI.SubscriberCheckbox();
            this.subscriberEdit3 = new GaltaVan.LabAssistant.UI.SubscriberEdit();
            this.label5 = new System.Windows.Forms.Label();
            this.hideExponentCheckbox = new GaltaVan.LabAssistant.UI.SubscriberCheckbox();
            this.hideFactorCheckbox = new GaltaVan.LabAssistant.UI.SubscriberCheckbox();
            this.tickFormatComboBox = new GaltaVan.LabAssistant.UI.SubscriberComboBox();
            this.label23 = new System.Windows.Forms.Label();
            this.useOffsetCheckBox = new GaltaVan.LabAssistant.UI.SubscriberCheckbox();
            this.groupBox21 = new System.Windows.Forms.GroupBox();
            this.label27 = new System.Windows.Forms.Label();
            this.tickLabelsRightTopCombo = new GaltaVan.LabAssistant.UI.SubscriberComboBox();
            this.tickLabelsMiddleCombo = new GaltaVan.LabAssistant.UI.SubscriberComboBox();
            this.label40 = new System.Windows.Forms.Label();
            this.tickLabelsLeftBottomCombo = new GaltaVan.LabAssistant.UI.SubscriberComboBox();
            this.label41 = new System.Windows.Forms.Label();
            this.groupBox22 = new System.Windows.Forms.GroupBox();
            this.differentOffsetOrientationCheckBox = new GaltaVan.LabAssistant.UI.SubscriberCheckbox();
            this.offsetOrientation = new GaltaVan.LabAssistant.UI.SubscriberComboBox();
            this.fontSelectorPanel3 = new GaltaVan.LabAssistant.UI.FontSelectorPanel();
            this.usePrefixCheckbox = new GaltaVan.LabAssistant.UI.SubscriberCheckbox();
            this.button1 = new System.Windows.Forms.Button();
            this.tabControl.SuspendLayout();
            this.scalingPage.SuspendLayout();
            this.groupBox4.SuspendLayout();
            this.quantityAndUnitPage.SuspendLayout();
            this.quantityAndUnitGroup.SuspendLayout();
            this.groupBox8.SuspendLayout();
            this.groupBox34.SuspendLayout();
            this.axisLinesPage.SuspendLayout();
            this.groupBox35.SuspendLayout();
            this.groupBox6.SuspendLayout();
            this.groupBox33.SuspendLayout();
            this.axisLabelPage.SuspendLayout();
            this.groupBox31.SuspendLayout();
            this.groupBox32.SuspendLayout();
            this.ticksPage.SuspendLayout();
            this.stdTicksGroup.SuspendLayout();
            this.gridLineGroup.SuspendLayout();
            this.groupBox3.SuspendLayout();
            this.customTicksGroup.SuspendLayout();
            this.groupBox38.SuspendLayout();
            this.tickLabelsPage.SuspendLayout();
            this.groupBox14.SuspendLayout();
            this.groupBox21.SuspendLayout();
            this.groupBox22.SuspendLayout();
            this.SuspendLayout();
            // 
            // tabControl
            // 
            this.tabControl.Controls.Add(this.scalingPage);
            this.tabControl.Controls.Add(this.quantityAndUnitPage);
            this.tabControl.Controls.Add(this.axisLinesPage);
            this.tabControl.Controls.Add(this.axisLabelPage);
            this.tabControl.Controls.Add(this.ticksPage);
            this.tabControl.Controls.Add(this.tickLabelsPage);
            this.tabControl.Dock = System.Windows.Forms.DockStyle.Fill;
            this.tabControl.Location = new System.Drawing.Point(0, 0);
            this.tabControl.Name = "tabControl";
            this.tabControl.SelectedIndex = 2;
            this.tabControl.Size = new System.Drawing.Size(514, 248);
            this.tabControl.TabIndex = 0;
            this.tabControl.Text = "tabControl1";
            // 
            // scalingPage
            // 
            this.scalingPage.Controls.Add(this.mergeTypeComboBox);
            this.scalingPage.Controls.Add(this.mergeTypeLabel);
            this.scalingPage.Controls.Add(this.unitTypeComboBox);
            this.scalingPage.Controls.Add(this.label8);
            this.scalingPage.Controls.Add(this.logBaseComboBox);
            this.scalingPage.Controls.Add(this.logBaseLabel);
            this.scalingPage.Controls.Add(this.groupBox4);
            this.scalingPage.Controls.Add(this.scalingTypeComboBox);
            this.scalingPage.Controls.Add(this.label6);
            this.scalingPage.Location = new System.Drawing.Point(4, 22);
            this.scalingPage.Name = "scalingPage";
            this.scalingPage.Size = new System.Drawing.Size(506, 222);
            this.scalingPage.TabIndex = 0;
            this.scalingPage.Text = "Scaling";
            // 
            // mergeTypeComboBox
            // 
            this.mergeTypeComboBox.DataSetKey = "scaling.mergeType";
            this.mergeTypeComboBox.IntValue = -1;
            this.mergeTypeComboBox.Location = new System.Drawing.Point(300, 40);
            this.mergeTypeComboBox.Name = "mergeTypeComboBox";
            this.mergeTypeComboBox.ReadOnlyDefault = false;
            this.mergeTypeComboBox.Size = new System.Drawing.Size(121, 21);
            this.mergeTypeComboBox.TabIndex = 8;
            this.mergeTypeComboBox.Text = "-1";
            this.mergeTypeComboBox.Undefined = false;
            this.mergeTypeComboBox.Value = "-1";
            this.mergeTypeComboBox.ValueTransfer = GaltaVan.LabAssistant.UI.ValueTransfer.NONE;
            this.mergeTypeComboBox.WantReturn = false;
            // 
            // mergeTypeLabel
            // 
            this.mergeTypeLabel.Location = new System.Drawing.Point(242, 44);
            this.mergeTypeLabel.Name = "mergeTypeLabel";
            this.mergeTypeLabel.Size = new System.Drawing.Size(48, 16);
            this.mergeTypeLabel.TabIndex = 7;
            this.mergeTypeLabel.Text = "Merge:";
            // 
            // unitTypeComboBox
            // 
            this.unitTypeComboBox.DataSetKey = "scaling.unitType";
            this.unitTypeComboBox.DropDownStyle = System.Windows.Forms.ComboBoxStyle.DropDownList;
            this.unitTypeComboBox.IntValue = -1;
            this.unitTypeComboBox.Location = new System.Drawing.Point(300, 10);
            this.unitTypeComboBox.Name = "unitTypeComboBox";
            this.unitTypeComboBox.ReadOnlyDefault = false;
            this.unitTypeComboBox.Size = new System.Drawing.Size(122, 21);
            this.unitTypeComboBox.TabIndex = 6;
            this.unitTypeComboBox.Undefined = false;
            this.unitTypeComboBox.Value = "-1";
            this.unitTypeComboBox.ValueTransfer = GaltaVan.LabAssistant.UI.ValueTransfer.NONE;
            this.unitTypeComboBox.WantReturn = false;
            this.unitTypeComboBox.SelectedIndexChanged += new System.EventHandler(this.unitTypeComboBox_SelectedIndexChanged);
            // 
            // label8
            // 
            this.label8.Location = new System.Drawing.Point(242, 12);
            this.label8.Name = "label8";
            this.label8.Size = new System.Drawing.Size(56, 16);
            this.label8.TabIndex = 5;
            this.label8.Text = "Unit type:";
            // 
            // logBaseComboBox
            // 
            this.logBaseComboBox.DataSetKey = "scaling.logBase";
            this.logBaseComboBox.IntValue = -1;
            this.logBaseComboBox.Location = new System.Drawing.Point(94, 40);
            this.logBaseComboBox.Name = "logBaseComboBox";
            this.logBaseComboBox.ReadOnlyDefault = false;
            this.logBaseComboBox.Size = new System.Drawing.Size(121, 21);
            this.logBaseComboBox.TabIndex = 4;
            this.logBaseComboBox.Undefined = false;
            this.logBaseComboBox.Value = "-1";
            this.logBaseComboBox.ValueTransfer = GaltaVan.LabAssistant.UI.ValueTransfer.NONE;
            this.logBaseComboBox.WantReturn = false;
            this.logBaseComboBox.SelectedIndexChanged += new System.EventHandler(this.logBaseComboBox_selectedIndexChanged);
            // 
            // logBaseLabel
            // 
            this.logBaseLabel.Location = new System.Drawing.Point(18, 44);
            this.logBaseLabel.Name = "logBaseLabel";
            this.logBaseLabel.Size = new System.Drawing.Size(62, 16);
            this.logBaseLabel.TabIndex = 3;
            this.logBaseLabel.Text = "Log base:";
            // 
            // groupBox4
            // 
            this.groupBox4.Controls.Add(this.subscriberCheckbox1);
            this.groupBox4.Controls.Add(this.range2Label);
            this.groupBox4.Controls.Add(this.range1Edit);
            this.groupBox4.Controls.Add(this.range1Label);
            this.groupBox4.Controls.Add(this.rescaleComboBox);
            this.groupBox4.Controls.Add(this.label7);
            this.groupBox4.Controls.Add(this.range2Edit);
            this.groupBox4.Controls.Add(this.range2DTPicker);
            this.groupBox4.Controls.Add(this.range1DTPicker);
            this.groupBox4.Location = new System.Drawing.Point(8, 74);
            this.groupBox4.Name = "groupBox4";
            this.groupBox4.Size = new System.Drawing.Size(468, 100);
            this.groupBox4.TabIndex = 2;
            this.groupBox4.TabStop = false;
            this.groupBox4.Text = "Scaling";
            // 
            // subscriberCheckbox1
            // 
            this.subscriberCheckbox1.DataSetKey = "scaling.allowInteractiveRescale";
            this.subscriberCheckbox1.Location = new System.Drawing.Point(86, 70);
            this.subscriberCheckbox1.Name = "subscriberCheckbox1";
            this.subscriberCheckbox1.ReadOnlyDefault = false;
            this.subscriberCheckbox1.Size = new System.Drawing.Size(170, 23);
            this.subscriberCheckbox1.TabIndex = 8;
            this.subscriberCheckbox1.Text = "Allow interactive rescale";
            this.subscriberCheckbox1.ThreeState = true;
            this.subscriberCheckbox1.ValueTransfer = GaltaVan.LabAssistant.UI.ValueTransfer.NONE;
            // 
            // range2Label
            // 
            this.range2Label.Location = new System.Drawing.Point(250, 48);
            this.range2Label.Name = "range2Label";
            this.range2Label.Size = new System.Drawing.Size(22, 14);
            this.range2Label.TabIndex = 1;
            this.range2Label.Text = "To:";
            // 
            // range1Edit
            // 
            this.range1Edit.BackColor = System.Drawing.Color.Transparent;
            this.range1Edit.DataSetKey = null;
            this.range1Edit.EditColor = System.Drawing.SystemColors.Window;
            this.range1Edit.Location = new System.Drawing.Point(86, 45);
            this.range1Edit.Name = "range1Edit";
            this.range1Edit.ParsePrefix = false;
            this.range1Edit.ReadOnlyDefault = false;
            this.range1Edit.Size = new System.Drawing.Size(154, 20);
            this.range1Edit.TabIndex = 0;
            this.range1Edit.TabStop = false;
            this.range1Edit.ValueTransfer = GaltaVan.LabAssistant.UI.ValueTransfer.NONE;
            // 
            // range1Label
            // 
            this.range1Label.Location = new System.Drawing.Point(12, 48);
            this.range1Label.Name = "range1Label";
            this.range1Label.Size = new System.Drawing.Size(44, 14);
            this.range1Label.TabIndex = 3;
            this.range1Label.Text = "From:";
            // 
            // rescaleComboBox
            // 
            this.rescaleComboBox.DataSetKey = "scaling.rescale";
            this.rescaleComboBox.IntValue = -1;
            this.rescaleComboBox.Location = new System.Drawing.Point(86, 18);
            this.rescaleComboBox.Name = "rescaleComboBox";
            this.rescaleComboBox.ReadOnlyDefault = false;
            this.rescaleComboBox.Size = new System.Drawing.Size(154, 21);
            this.rescaleComboBox.TabIndex = 4;
            this.rescaleComboBox.Undefined = false;
            this.rescaleComboBox.Value = "-1";
            this.rescaleComboBox.ValueTransfer = GaltaVan.LabAssistant.UI.ValueTransfer.NONE;
            this.rescaleComboBox.WantReturn = false;
            this.rescaleComboBox.SelectedIndexChanged += new System.EventHandler(this.rescaleComboBox_selectedIndexChanged);
            // 
            // label7
            // 
            this.label7.Location = new System.Drawing.Point(12, 22);
            this.label7.Name = "label7";
            this.label7.Size = new System.Drawing.Size(50, 16);
            this.label7.TabIndex = 5;
            this.label7.Text = "Rescale:";
            // 
            // range2Edit
            // 
            this.range2Edit.BackColor = System.Drawing.Color.Transparent;
            this.range2Edit.DataSetKey = null;
            this.range2Edit.EditColor = System.Drawing.SystemColors.Window;
            this.range2Edit.Location = new System.Drawing.Point(274, 45);
            this.range2Edit.Name = "range2Edit";
            this.range2Edit.ParsePrefix = false;
            this.range2Edit.ReadOnlyDefault = false;
            this.range2Edit.Size = new System.Drawing.Size(154, 20);
            this.range2Edit.TabIndex = 2;
            this.range2Edit.TabStop = false;
            this.range2Edit.ValueTransfer = GaltaVan.LabAssistant.UI.ValueTransfer.NONE;
            // 
            // range2DTPicker
            // 
            this.range2DTPicker.CustomFormat = "MMM dd, yyyy H:mm:ss";
            this.range2DTPicker.DataSetKey = null;
            this.range2DTPicker.Format = System.Windows.Forms.DateTimePickerFormat.Custom;
            this.range2DTPicker.Location = new System.Drawing.Point(274, 45);
            this.range2DTPicker.Modified = false;
            this.range2DTPicker.Name = "range2DTPicker";
            this.range2DTPicker.ReadOnlyDefault = false;
            this.range2DTPicker.Size = new System.Drawing.Size(154, 20);
            this.range2DTPicker.TabIndex = 6;
            this.range2DTPicker.ValueTransfer = GaltaVan.LabAssistant.UI.ValueTransfer.NONE;
            // 
            // range1DTPicker
            // 
            this.range1DTPicker.CustomFormat = "MMM dd, yyyy H:mm:ss";
            this.range1DTPicker.DataSetKey = null;
            this.range1DTPicker.Format = System.Windows.Forms.DateTimePickerFormat.Custom;
            this.range1DTPicker.Location = new System.Drawing.Point(86, 45);
            this.range1DTPicker.Modified = false;
            this.range1DTPicker.Name = "range1DTPicker";
            this.range1DTPicker.ReadOnlyDefault = false;
            this.range1DTPicker.Size = new System.Drawing.Size(154, 20);
            this.range1DTPicker.TabIndex = 7;
            this.range1DTPicker.ValueTransfer = GaltaVan.LabAssistant.UI.ValueTransfer.NONE;
            // 
            // scalingTypeComboBox
            // 
            this.scalingTypeComboBox.DataSetKey = "scaling.scalingType";
            this.scalingTypeComboBox.DropDownStyle = System.Windows.Forms.ComboBoxStyle.DropDownList;
            this.scalingTypeComboBox.IntValue = -1;
            this.scalingTypeComboBox.Location = new System.Drawing.Point(94, 10);
            this.scalingTypeComboBox.Name = "scalingTypeComboBox";
            this.scalingTypeComboBox.ReadOnlyDefault = false;
            this.scalingTypeComboBox.Size = new System.Drawing.Size(122, 21);
            this.scalingTypeComboBox.TabIndex = 1;
            this.scalingTypeComboBox.Undefined = false;
            this.scalingTypeComboBox.Value = "-1";
            this.scalingTypeComboBox.ValueTransfer = GaltaVan.LabAssistant.UI.ValueTransfer.NONE;
            this.scalingTypeComboBox.WantReturn = false;
            this.scalingTypeComboBox.SelectedIndexChanged += new System.EventHandler(this.scalingTypeComboBox_selectedIndexChanged);
            // 
            // label6
            // 
            this.label6.Location = new System.Drawing.Point(18, 14);
            this.label6.Name = "label6";
            this.label6.Size = new System.Drawing.Size(76, 16);
            this.label6.TabIndex = 0;
            this.label6.Text = "Scaling type:";
            // 
            // quantityAndUnitPage
            // 
            this.quantityAndUnitPage.Controls.Add(this.quantityAndUnitGroup);
            this.quantityAndUnitPage.Controls.Add(this.groupBox8);
            this.quantityAndUnitPage.Controls.Add(this.groupBox34);
            this.quantityAndUnitPage.Location = new System.Drawing.Point(4, 22);
            this.quantityAndUnitPage.Name = "quantityAndUnitPage";
            this.quantityAndUnitPage.Size = new System.Drawing.Size(506, 222);
            this.quantityAndUnitPage.TabIndex = 1;
            this.quantityAndUnitPage.Text = "Quantity and unit";
            // 
            // quantityAndUnitGroup
            // 
            this.quantityAndUnitGroup.Controls.Add(this.quantityLabel);
            this.quantityAndUnitGroup.Controls.Add(this.useSpecifiedButton);
            this.quantityAndUnitGroup.Controls.Add(this.dontUseButton);
            this.quantityAndUnitGroup.Controls.Add(this.unitEdit);
            this.quantityAndUnitGroup.Controls.Add(this.unitLabel);
            this.quantityAndUnitGroup.Controls.Add(this.quantityEdit);
            this.quantityAndUnitGroup.Controls.Add(this.obtainButton);
            this.quantityAndUnitGroup.DataSetKey = "quantityAndUnit.quantityAndUnit";
            this.quantityAndUnitGroup.Location = new System.Drawing.Point(8, 10);
            this.quantityAndUnitGroup.Name = "quantityAndUnitGroup";
            this.quantityAndUnitGroup.ReadOnlyDefault = false;
            this.quantityAndUnitGroup.Size = new System.Drawing.Size(302, 132);
            this.quantityAndUnitGroup.TabIndex = 0;
            this.quantityAndUnitGroup.TabStop = false;
            this.quantityAndUnitGroup.Text = "Quantity and unit";
            this.quantityAndUnitGroup.Undefined = false;
            this.quantityAndUnitGroup.Value = 0;
            this.quantityAndUnitGroup.ValueTransfer = GaltaVan.LabAssistant.UI.ValueTransfer.NONE;
            // 
            // quantityLabel
            // 
            this.quantityLabel.Location = new System.Drawing.Point(28, 42);
            this.quantityLabel.Name = "quantityLabel";
            this.quantityLabel.Size = new System.Drawing.Size(50, 14);
            this.quantityLabel.TabIndex = 1;
            this.quantityLabel.Text = "Quantity:";
            // 
            // useSpecifiedButton
            // 
            this.useSpecifiedButton.AutoCheck = false;
            this.useSpecifiedButton.Checked = true;
            this.useSpecifiedButton.Location = new System.Drawing.Point(8, 18);
            this.useSpecifiedButton.Name = "useSpecifiedButton";
            this.useSpecifiedButton.Readonly = false;
            this.useSpecifiedButton.Size = new System.Drawing.Size(214, 20);
            this.useSpecifiedButton.TabIndex = 4;
            this.useSpecifiedButton.TabStop = true;
            this.useSpecifiedButton.Tag = 0;
            this.useSpecifiedButton.Text = "Use specified quantity and unit";
            // 
            // dontUseButton
            // 
            this.dontUseButton.AutoCheck = false;
            this.dontUseButton.Location = new System.Drawing.Point(8, 92);
            this.dontUseButton.Name = "dontUseButton";
            this.dontUseButton.Readonly = false;
            this.dontUseButton.Size = new System.Drawing.Size(262, 23);
            this.dontUseButton.TabIndex = 0;
            this.dontUseButton.Tag = 2;
            this.dontUseButton.Text = "Don\'t use quantity and unit";
            // 
            // unitEdit
            // 
            this.unitEdit.DataSetKey = "quantityAndUnit.unit";
            this.unitEdit.Location = new System.Drawing.Point(200, 40);
            this.unitEdit.Name = "unitEdit";
            this.unitEdit.Size = new System.Drawing.Size(82, 20);
            this.unitEdit.TabIndex = 6;
            this.unitEdit.Value = null;
            this.unitEdit.ValueTransfer = GaltaVan.LabAssistant.UI.ValueTransfer.NONE;
            // 
            // unitLabel
            // 
            this.unitLabel.Location = new System.Drawing.Point(170, 44);
            this.unitLabel.Name = "unitLabel";
            this.unitLabel.Size = new System.Drawing.Size(28, 14);
            this.unitLabel.TabIndex = 5;
            this.unitLabel.Text = "Unit:";
            // 
            // quantityEdit
            // 
            this.quantityEdit.DataSetKey = "quantityAndUnit.quantity";
            this.quantityEdit.Location = new System.Drawing.Point(80, 40);
            this.quantityEdit.Name = "quantityEdit";
            this.quantityEdit.Size = new System.Drawing.Size(82, 20);
            this.quantityEdit.TabIndex = 3;
            this.quantityEdit.Value = null;
            this.quantityEdit.ValueTransfer = GaltaVan.LabAssistant.UI.ValueTransfer.NONE;
            // 
            // obtainButton
            // 
            this.obtainButton.AutoCheck = false;
            this.obtainButton.Location = new System.Drawing.Point(8, 64);
            this.obtainButton.Name = "obtainButton";
            this.obtainButton.Readonly = false;
            this.obtainButton.Size = new System.Drawing.Size(276, 23);
            this.obtainButton.TabIndex = 2;
            this.obtainButton.Tag = 1;
            this.obtainButton.Text = "Obtain quantity and unit from the first added plot";
            // 
            // groupBox8
            // 
            this.groupBox8.Controls.Add(this.checkBox48);
            this.groupBox8.Controls.Add(this.checkBox49);
            this.groupBox8.Controls.Add(this.checkBox50);
            this.groupBox8.Location = new System.Drawing.Point(316, 10);
            this.groupBox8.Name = "groupBox8";
            this.groupBox8.Size = new System.Drawing.Size(166, 132);
            this.groupBox8.TabIndex = 1;
            this.groupBox8.TabStop = false;
            this.groupBox8.Text = "Show quantity and unit";
            // 
            // checkBox48
            // 
            this.checkBox48.DataSetKey = "quantityAndUnit.showMiddle";
            this.checkBox48.Enabled = false;
            this.checkBox48.Location = new System.Drawing.Point(12, 38);
            this.checkBox48.Name = "checkBox48";
            this.checkBox48.ReadOnlyDefault = false;
            this.checkBox48.Size = new System.Drawing.Size(110, 23);
            this.checkBox48.TabIndex = 0;
            this.checkBox48.Text = "Middle axis line";
            this.checkBox48.ThreeState = true;
            this.checkBox48.ValueTransfer = GaltaVan.LabAssistant.UI.ValueTransfer.NONE;
            // 
            // checkBox49
            // 
            this.checkBox49.DataSetKey = "quantityAndUnit.showRightTop";
            this.checkBox49.Location = new System.Drawing.Point(12, 58);
            this.checkBox49.Name = "checkBox49";
            this.checkBox49.ReadOnlyDefault = false;
            this.checkBox49.Size = new System.Drawing.Size(122, 23);
            this.checkBox49.TabIndex = 1;
            this.checkBox49.Text = "Right/top axis line";
            this.checkBox49.ThreeState = true;
            this.checkBox49.ValueTransfer = GaltaVan.LabAssistant.UI.ValueTransfer.NONE;
            // 
            // checkBox50
            // 
            this.checkBox50.DataSetKey = "quantityAndUnit.showLeftBottom";
            this.checkBox50.Location = new System.Drawing.Point(12, 18);
            this.checkBox50.Name = "checkBox50";
            this.checkBox50.ReadOnlyDefault = false;
            this.checkBox50.Size = new System.Drawing.Size(136, 23);
            this.checkBox50.TabIndex = 2;
            this.checkBox50.Text = "Left/bottom axis line";
            this.checkBox50.ThreeState = true;
            this.checkBox50.ValueTransfer = GaltaVan.LabAssistant.UI.ValueTransfer.NONE;
            // 
            // groupBox34
            // 
            this.groupBox34.Controls.Add(this.fontSelectorPanel1);
            this.groupBox34.Location = new System.Drawing.Point(8, 148);
            this.groupBox34.Name = "groupBox34";
            this.groupBox34.Size = new System.Drawing.Size(474, 48);
            this.groupBox34.TabIndex = 2;
            this.groupBox34.TabStop = false;
            this.groupBox34.Text = "Quantity and unit font";
            // 
            // fontSelectorPanel1
            // 
            this.fontSelectorPanel1.DataSetKey = "quantityAndUnit.font";
            this.fontSelectorPanel1.DefaultFont = new System.Drawing.Font("Times New Roman", 12F);
            this.fontSelectorPanel1.EditColor = true;
            this.fontSelectorPanel1.EditOrientation = false;
            this.fontSelectorPanel1.Location = new System.Drawing.Point(8, 18);
            this.fontSelectorPanel1.Name = "fontSelectorPanel1";
            this.fontSelectorPanel1.ReadOnlyDefault = false;
            this.fontSelectorPanel1.Size = new System.Drawing.Size(460, 21);
            this.fontSelectorPanel1.Subscribe = false;
            this.fontSelectorPanel1.TabIndex = 0;
            this.fontSelectorPanel1.ValueTransfer = GaltaVan.LabAssistant.UI.ValueTransfer.NONE;
            // 
            // axisLinesPage
            // 
            this.axisLinesPage.Controls.Add(this.groupBox35);
            this.axisLinesPage.Controls.Add(this.groupBox6);
            this.axisLinesPage.Controls.Add(this.groupBox33);
            this.axisLinesPage.Location = new System.Drawing.Point(4, 22);
            this.axisLinesPage.Name = "axisLinesPage";
            this.axisLinesPage.Size = new System.Drawing.Size(506, 222);
            this.axisLinesPage.TabIndex = 2;
            this.axisLinesPage.Text = "Axis lines";
            // 
            // groupBox35
            // 
            this.groupBox35.Controls.Add(this.comboBox58);
            this.groupBox35.Controls.Add(this.label44);
            this.groupBox35.Controls.Add(this.subscriberEdit6);
            this.groupBox35.Controls.Add(this.radioButton3);
            this.groupBox35.Controls.Add(this.subscriberEdit5);
            this.groupBox35.Controls.Add(this.radioButton2);
            this.groupBox35.Enabled = false;
            this.groupBox35.Location = new System.Drawing.Point(12, 110);
            this.groupBox35.Name = "groupBox35";
            this.groupBox35.Size = new System.Drawing.Size(414, 76);
            this.groupBox35.TabIndex = 2;
            this.groupBox35.TabStop = false;
            this.groupBox35.Text = "Middle axis line placement";
            // 
            // comboBox58
            // 
            this.comboBox58.Enabled = false;
            this.comboBox58.Location = new System.Drawing.Point(240, 44);
            this.comboBox58.Name = "comboBox58";
            this.comboBox58.Size = new System.Drawing.Size(120, 21);
            this.comboBox58.TabIndex = 5;
            // 
            // label44
            // 
            this.label44.Enabled = false;
            this.label44.Location = new System.Drawing.Point(190, 48);
            this.label44.Name = "label44";
            this.label44.Size = new System.Drawing.Size(44, 14);
            this.label44.TabIndex = 4;
            this.label44.Text = "on axis";
            // 
            // subscriberEdit6
            // 
            this.subscriberEdit6.AllowFocus = false;
            this.subscriberEdit6.BackColor = System.Drawing.Color.Transparent;
            this.subscriberEdit6.DataSetKey = null;
            this.subscriberEdit6.EditColor = System.Drawing.SystemColors.Window;
            this.subscriberEdit6.Enabled = false;
            this.subscriberEdit6.Location = new System.Drawing.Point(120, 44);
            this.subscriberEdit6.Name = "subscriberEdit6";
            this.subscriberEdit6.ParsePrefix = false;
            this.subscriberEdit6.ReadOnlyDefault = false;
            this.subscriberEdit6.Size = new System.Drawing.Size(62, 20);
            this.subscriberEdit6.TabIndex = 3;
            this.subscriberEdit6.TabStop = false;
            this.subscriberEdit6.ValueTransfer = GaltaVan.LabAssistant.UI.ValueTransfer.NONE;
            // 
            // radioButton3
            // 
            this.radioButton3.Enabled = false;
            this.radioButton3.Location = new System.Drawing.Point(10, 46);
            this.radioButton3.Name = "radioButton3";
            this.radioButton3.Size = new System.Drawing.Size(88, 18);
            this.radioButton3.TabIndex = 2;
            this.radioButton3.Text = "At position";
            // 
            // subscriberEdit5
            // 
            this.subscriberEdit5.AllowFocus = false;
            this.subscriberEdit5.BackColor = System.Drawing.Color.Transparent;
            this.subscriberEdit5.DataSetKey = null;
            this.subscriberEdit5.EditColor = System.Drawing.SystemColors.Window;
            this.subscriberEdit5.Enabled = false;
            this.subscriberEdit5.Location = new System.Drawing.Point(120, 22);
            this.subscriberEdit5.Name = "subscriberEdit5";
            this.subscriberEdit5.ParsePrefix = false;
            this.subscriberEdit5.ReadOnlyDefault = false;
            this.subscriberEdit5.Size = new System.Drawing.Size(62, 20);
            this.subscriberEdit5.TabIndex = 1;
            this.subscriberEdit5.TabStop = false;
            this.subscriberEdit5.ValueTransfer = GaltaVan.LabAssistant.UI.ValueTransfer.NONE;
            // 
            // radioButton2
            // 
            this.radioButton2.Enabled = false;
            this.radioButton2.Location = new System.Drawing.Point(10, 22);
            this.radioButton2.Name = "radioButton2";
            this.radioButton2.Size = new System.Drawing.Size(104, 18);
            this.radioButton2.TabIndex = 0;
            this.radioButton2.Text = "At fixed percent";
            // 
            // groupBox6
            // 
            this.groupBox6.Controls.Add(this.checkBox22);
            this.groupBox6.Controls.Add(this.checkBox36);
            this.groupBox6.Controls.Add(this.checkBox37);
            this.groupBox6.Location = new System.Drawing.Point(12, 10);
            this.groupBox6.Name = "groupBox6";
            this.groupBox6.Size = new System.Drawing.Size(192, 92);
            this.groupBox6.TabIndex = 0;
            this.groupBox6.TabStop = false;
            this.groupBox6.Text = "Show axis line";
            // 
            // checkBox22
            // 
            this.checkBox22.DataSetKey = "axisLines.showLeftBottom";
            this.checkBox22.Location = new System.Drawing.Point(10, 16);
            this.checkBox22.Name = "checkBox22";
            this.checkBox22.ReadOnlyDefault = false;
            this.checkBox22.Size = new System.Drawing.Size(122, 23);
            this.checkBox22.TabIndex = 2;
            this.checkBox22.Text = "Left/bottom";
            this.checkBox22.ThreeState = true;
            this.checkBox22.ValueTransfer = GaltaVan.LabAssistant.UI.ValueTransfer.NONE;
            // 
            // checkBox36
            // 
            this.checkBox36.DataSetKey = "axisLines.showMiddle";
            this.checkBox36.Enabled = false;
            this.checkBox36.Location = new System.Drawing.Point(10, 38);
            this.checkBox36.Name = "checkBox36";
            this.checkBox36.ReadOnlyDefault = false;
            this.checkBox36.Size = new System.Drawing.Size(122, 23);
            this.checkBox36.TabIndex = 1;
            this.checkBox36.Text = "Middle";
            this.checkBox36.ThreeState = true;
            this.checkBox36.ValueTransfer = GaltaVan.LabAssistant.UI.ValueTransfer.NONE;
            // 
            // checkBox37
            // 
            this.checkBox37.DataSetKey = "axisLines.showRightTop";
            this.checkBox37.Location = new System.Drawing.Point(10, 60);
            this.checkBox37.Name = "checkBox37";
            this.checkBox37.ReadOnlyDefault = false;
            this.checkBox37.Size = new System.Drawing.Size(116, 22);
            this.checkBox37.TabIndex = 0;
            this.checkBox37.Text = "Right/top";
            this.checkBox37.ThreeState = true;
            this.checkBox37.ValueTransfer = GaltaVan.LabAssistant.UI.ValueTransfer.NONE;
            // 
            // groupBox33
            // 
            this.groupBox33.Controls.Add(this.lineWidthPicker1);
            this.groupBox33.Controls.Add(this.label42);
            this.groupBox33.Controls.Add(this.axisLineColorPicker);
            this.groupBox33.Controls.Add(this.label43);
            this.groupBox33.Location = new System.Drawing.Point(218, 10);
            this.groupBox33.Name = "groupBox33";
            this.groupBox33.Size = new System.Drawing.Size(208, 92);
            this.groupBox33.TabIndex = 1;
            this.groupBox33.TabStop = false;
            this.groupBox33.Text = "Line appearance";
            // 
            // lineWidthPicker1
            // 
            this.lineWidthPicker1.DataSetKey = "axisLines.line.width";
            this.lineWidthPicker1.Location = new System.Drawing.Point(72, 46);
            this.lineWidthPicker1.Name = "lineWidthPicker1";
            this.lineWidthPicker1.ReadOnlyDefault = false;
            this.lineWidthPicker1.Size = new System.Drawing.Size(124, 21);
            this.lineWidthPicker1.Subscribe = false;
            this.lineWidthPicker1.TabIndex = 3;
            this.lineWidthPicker1.ValueTransfer = GaltaVan.LabAssistant.UI.ValueTransfer.NONE;
            this.lineWidthPicker1.WidthDataUnit = GaltaVan.LabAssistant.UI.LengthUnit.PT;
            // 
            // label42
            // 
            this.label42.Location = new System.Drawing.Point(10, 48);
            this.label42.Name = "label42";
            this.label42.Size = new System.Drawing.Size(58, 14);
            this.label42.TabIndex = 1;
            this.label42.Text = "Thickness:";
            // 
            // axisLineColorPicker
            // 
            this.axisLineColorPicker.BackColor = System.Drawing.SystemColors.Window;
            this.axisLineColorPicker.BorderStyle = GaltaVan.UI.ControlBorderStyle.FLAT_DARK;
            this.axisLineColorPicker.Color = System.Drawing.Color.Black;
            this.axisLineColorPicker.DataSetKey = "axisLines.line.color";
            this.axisLineColorPicker.Location = new System.Drawing.Point(72, 18);
            this.axisLineColorPicker.Name = "axisLineColorPicker";
            this.axisLineColorPicker.ReadOnlyDefault = false;
            this.axisLineColorPicker.Size = new System.Drawing.Size(122, 21);
            this.axisLineColorPicker.TabIndex = 2;
            this.axisLineColorPicker.Text = "subscriberColorPicker3";
            this.axisLineColorPicker.Undefined = false;
            this.axisLineColorPicker.ValueTransfer = GaltaVan.LabAssistant.UI.ValueTransfer.NONE;
            // 
            // label43
            // 
            this.label43.Location = new System.Drawing.Point(10, 22);
            this.label43.Name = "label43";
            this.label43.Size = new System.Drawing.Size(34, 14);
            this.label43.TabIndex = 0;
            this.label43.Text = "Color:";
            // 
            // axisLabelPage
            // 
            this.axisLabelPage.Controls.Add(this.button11);
            this.axisLabelPage.Controls.Add(this.axisLabelFormatLabel);
            this.axisLabelPage.Controls.Add(this.axisLabelFormatComboBox);
            this.axisLabelPage.Controls.Add(this.axisLabelEdit);
            this.axisLabelPage.Controls.Add(this.useQUAsLabelButton);
            this.axisLabelPage.Controls.Add(this.useSpecifiedLabelButton);
            this.axisLabelPage.Controls.Add(this.groupBox31);
            this.axisLabelPage.Controls.Add(this.groupBox32);
            this.axisLabelPage.Location = new System.Drawing.Point(4, 22);
            this.axisLabelPage.Name = "axisLabelPage";
            this.axisLabelPage.Size = new System.Drawing.Size(506, 222);
            this.axisLabelPage.TabIndex = 3;
            this.axisLabelPage.Text = "Axis label";
            // 
            // button11
            // 
            this.button11.Enabled = false;
            this.button11.Location = new System.Drawing.Point(274, 72);
            this.button11.Name = "button11";
            this.button11.Size = new System.Drawing.Size(66, 23);
            this.button11.TabIndex = 3;
            this.button11.Text = "TextBox richtext";
            // 
            // axisLabelFormatLabel
            // 
            this.axisLabelFormatLabel.Location = new System.Drawing.Point(28, 34);
            this.axisLabelFormatLabel.Name = "axisLabelFormatLabel";
            this.axisLabelFormatLabel.Size = new System.Drawing.Size(40, 14);
            this.axisLabelFormatLabel.TabIndex = 1;
            this.axisLabelFormatLabel.Text = "Format:";
            // 
            // axisLabelFormatComboBox
            // 
            this.axisLabelFormatComboBox.DataSetKey = "axisLabel.quantityAndUnitFormat";
            this.axisLabelFormatComboBox.IntValue = -1;
            this.axisLabelFormatComboBox.Location = new System.Drawing.Point(80, 33);
            this.axisLabelFormatComboBox.Name = "axisLabelFormatComboBox";
            this.axisLabelFormatComboBox.ReadOnlyDefault = false;
            this.axisLabelFormatComboBox.Size = new System.Drawing.Size(186, 21);
            this.axisLabelFormatComboBox.TabIndex = 7;
            this.axisLabelFormatComboBox.Undefined = false;
            this.axisLabelFormatComboBox.Value = "-1";
            this.axisLabelFormatComboBox.ValueTransfer = GaltaVan.LabAssistant.UI.ValueTransfer.NONE;
            this.axisLabelFormatComboBox.WantReturn = false;
            // 
            // axisLabelEdit
            // 
            this.axisLabelEdit.DataSetKey = "axisLabel.specifiedAxisLabel";
            this.axisLabelEdit.Location = new System.Drawing.Point(28, 74);
            this.axisLabelEdit.Name = "axisLabelEdit";
            this.axisLabelEdit.Size = new System.Drawing.Size(238, 20);
            this.axisLabelEdit.TabIndex = 5;
            this.axisLabelEdit.Value = null;
            this.axisLabelEdit.ValueTransfer = GaltaVan.LabAssistant.UI.ValueTransfer.NONE;
            // 
            // useQUAsLabelButton
            // 
            this.useQUAsLabelButton.DataSetKey = "axisLabel.useQuantityAndUnitAsLabel";
            this.useQUAsLabelButton.Location = new System.Drawing.Point(10, 12);
            this.useQUAsLabelButton.Name = "useQUAsLabelButton";
            this.useQUAsLabelButton.ReadOnlyDefault = false;
            this.useQUAsLabelButton.Size = new System.Drawing.Size(262, 20);
            this.useQUAsLabelButton.TabIndex = 2;
            this.useQUAsLabelButton.Tag = 1;
            this.useQUAsLabelButton.Text = "Use quantity and unit as axis label";
            this.useQUAsLabelButton.ValueTransfer = GaltaVan.LabAssistant.UI.ValueTransfer.NONE;
            this.useQUAsLabelButton.CheckedChanged += new System.EventHandler(this.useLabelButtons_checkedChanged);
            // 
            // useSpecifiedLabelButton
            // 
            this.useSpecifiedLabelButton.DataSetKey = "axisLabel.useQuantityAndUnitAsLabel";
            this.useSpecifiedLabelButton.Location = new System.Drawing.Point(10, 56);
            this.useSpecifiedLabelButton.Name = "useSpecifiedLabelButton";
            this.useSpecifiedLabelButton.ReadOnlyDefault = false;
            this.useSpecifiedLabelButton.Size = new System.Drawing.Size(262, 16);
            this.useSpecifiedLabelButton.TabIndex = 0;
            this.useSpecifiedLabelButton.Tag = 0;
            this.useSpecifiedLabelButton.Text = "Use specified axis label";
            this.useSpecifiedLabelButton.ValueTransfer = GaltaVan.LabAssistant.UI.ValueTransfer.NONE;
            this.useSpecifiedLabelButton.CheckedChanged += new System.EventHandler(this.useLabelButtons_checkedChanged);
            // 
            // groupBox31
            // 
            this.groupBox31.Controls.Add(this.fontSelectorPanel2);
            this.groupBox31.Location = new System.Drawing.Point(8, 100);
            this.groupBox31.Name = "groupBox31";
            this.groupBox31.Size = new System.Drawing.Size(484, 48);
            this.groupBox31.TabIndex = 4;
            this.groupBox31.TabStop = false;
            this.groupBox31.Text = "Axis label font";
            // 
            // fontSelectorPanel2
            // 
            this.fontSelectorPanel2.DataSetKey = "axisLabel.font";
            this.fontSelectorPanel2.DefaultFont = new System.Drawing.Font("Times New Roman", 12F);
            this.fontSelectorPanel2.EditColor = true;
            this.fontSelectorPanel2.EditOrientation = false;
            this.fontSelectorPanel2.Location = new System.Drawing.Point(8, 18);
            this.fontSelectorPanel2.Name = "fontSelectorPanel2";
            this.fontSelectorPanel2.ReadOnlyDefault = false;
            this.fontSelectorPanel2.Size = new System.Drawing.Size(458, 24);
            this.fontSelectorPanel2.Subscribe = false;
            this.fontSelectorPanel2.TabIndex = 0;
            this.fontSelectorPanel2.ValueTransfer = GaltaVan.LabAssistant.UI.ValueTransfer.NONE;
            // 
            // groupBox32
            // 
            this.groupBox32.Controls.Add(this.checkBox41);
            this.groupBox32.Controls.Add(this.checkBox43);
            this.groupBox32.Location = new System.Drawing.Point(346, 10);
            this.groupBox32.Name = "groupBox32";
            this.groupBox32.Size = new System.Drawing.Size(146, 88);
            this.groupBox32.TabIndex = 6;
            this.groupBox32.TabStop = false;
            this.groupBox32.Text = "Show axis label at";
            // 
            // checkBox41
            // 
            this.checkBox41.DataSetKey = "axisLabel.showRightTop";
            this.checkBox41.Location = new System.Drawing.Point(10, 38);
            this.checkBox41.Name = "checkBox41";
            this.checkBox41.ReadOnlyDefault = false;
            this.checkBox41.Size = new System.Drawing.Size(122, 23);
            this.checkBox41.TabIndex = 0;
            this.checkBox41.Text = "Right/top axis line";
            this.checkBox41.ThreeState = true;
            this.checkBox41.ValueTransfer = GaltaVan.LabAssistant.UI.ValueTransfer.NONE;
            // 
            // checkBox43
            // 
            this.checkBox43.DataSetKey = "axisLabel.showLeftBottom";
            this.checkBox43.Location = new System.Drawing.Point(10, 16);
            this.checkBox43.Name = "checkBox43";
            this.checkBox43.ReadOnlyDefault = false;
            this.checkBox43.Size = new System.Drawing.Size(128, 23);
            this.checkBox43.TabIndex = 1;
            this.checkBox43.Text = "Left/bottom axis line";
            this.checkBox43.ThreeState = true;
            this.checkBox43.ValueTransfer = GaltaVan.LabAssistant.UI.ValueTransfer.NONE;
            // 
            // ticksPage
            // 
            this.ticksPage.Controls.Add(this.ticksComboBox);
            this.ticksPage.Controls.Add(this.stdTicksGroup);
            this.ticksPage.Controls.Add(this.customTicksGroup);
            this.ticksPage.Location = new System.Drawing.Point(4, 22);
            this.ticksPage.Name = "ticksPage";
            this.ticksPage.Size = new System.Drawing.Size(506, 222);
            this.ticksPage.TabIndex = 4;
            this.ticksPage.Text = "Ticks";
            // 
            // ticksComboBox
            // 
            this.ticksComboBox.DropDownStyle = System.Windows.Forms.ComboBoxStyle.DropDownList;
            this.ticksComboBox.Items.AddRange(new object[] {
                                                               "Major ticks",
                                                               "Minor ticks"});
            this.ticksComboBox.Location = new System.Drawing.Point(108, 6);
            this.ticksComboBox.Name = "ticksComboBox";
            this.ticksComboBox.Size = new System.Drawing.Size(130, 21);
            this.ticksComboBox.TabIndex = 1;
            this.ticksComboBox.SelectedIndexChanged += new System.EventHandler(this.ticksComboBox_selectedIndexChanged);
            // 
            // stdTicksGroup
            // 
            this.stdTicksGroup.Controls.Add(this.label4);
            this.stdTicksGroup.Controls.Add(this.lineWidthPicker2);
            this.stdTicksGroup.Controls.Add(this.subscriberEdit2);
            this.stdTicksGroup.Controls.Add(this.label2);
            this.stdTicksGroup.Controls.Add(this.gridLineGroup);
            this.stdTicksGroup.Controls.Add(this.groupBox3);
            this.stdTicksGroup.Controls.Add(this.label19);
            this.stdTicksGroup.Controls.Add(this.subscriberEdit1);
            this.stdTicksGroup.Controls.Add(this.label13);
            this.stdTicksGroup.Location = new System.Drawing.Point(8, 10);
            this.stdTicksGroup.Name = "stdTicksGroup";
            this.stdTicksGroup.Size = new System.Drawing.Size(460, 236);
            this.stdTicksGroup.TabIndex = 0;
            this.stdTicksGroup.TabStop = false;
            this.stdTicksGroup.Text = "Tick settings for";
            // 
            // label4
            // 
            this.label4.Location = new System.Drawing.Point(154, 70);
            this.label4.Name = "label4";
            this.label4.Size = new System.Drawing.Size(18, 16);
            this.label4.TabIndex = 8;
            this.label4.Text = "pt";
            // 
            // lineWidthPicker2
            // 
            this.lineWidthPicker2.DataSetKey = "thickness";
            this.lineWidthPicker2.Location = new System.Drawing.Point(108, 38);
            this.lineWidthPicker2.Name = "lineWidthPicker2";
            this.lineWidthPicker2.ReadOnlyDefault = false;
            this.lineWidthPicker2.Size = new System.Drawing.Size(130, 21);
            this.lineWidthPicker2.Subscribe = false;
            this.lineWidthPicker2.TabIndex = 7;
            this.lineWidthPicker2.ValueTransfer = GaltaVan.LabAssistant.UI.ValueTransfer.NONE;
            this.lineWidthPicker2.WidthDataUnit = GaltaVan.LabAssistant.UI.LengthUnit.PT;
            // 
            // subscriberEdit2
            // 
            this.subscriberEdit2.AllowFocus = false;
            this.subscriberEdit2.BackColor = System.Drawing.Color.Transparent;
            this.subscriberEdit2.DataSetKey = "numTicks";
            this.subscriberEdit2.EditColor = System.Drawing.SystemColors.Window;
            this.subscriberEdit2.Format = "#";
            this.subscriberEdit2.Location = new System.Drawing.Point(108, 88);
            this.subscriberEdit2.Name = "subscriberEdit2";
            this.subscriberEdit2.ParsePrefix = false;
            this.subscriberEdit2.ReadOnlyDefault = false;
            this.subscriberEdit2.Size = new System.Drawing.Size(44, 20);
            this.subscriberEdit2.TabIndex = 4;
            this.subscriberEdit2.TabStop = false;
            this.subscriberEdit2.ValueTransfer = GaltaVan.LabAssistant.UI.ValueTransfer.NONE;
            // 
            // label2
            // 
            this.label2.Location = new System.Drawing.Point(12, 92);
            this.label2.Name = "label2";
            this.label2.Size = new System.Drawing.Size(88, 16);
            this.label2.TabIndex = 3;
            this.label2.Text = "Number of ticks:";
            // 
            // gridLineGroup
            // 
            this.gridLineGroup.Controls.Add(this.gridThicknessPicker);
            this.gridLineGroup.Controls.Add(this.comboBox15);
            this.gridLineGroup.Controls.Add(this.drawGridLinesCheckbox);
            this.gridLineGroup.Controls.Add(this.gridColorPicker);
            this.gridLineGroup.Controls.Add(this.gridColorLabel);
            this.gridLineGroup.Controls.Add(this.label3);
            this.gridLineGroup.Controls.Add(this.gridThicknessLabel);
            this.gridLineGroup.Location = new System.Drawing.Point(8, 124);
            this.gridLineGroup.Name = "gridLineGroup";
            this.gridLineGroup.Size = new System.Drawing.Size(434, 48);
            this.gridLineGroup.TabIndex = 1;
            this.gridLineGroup.TabStop = false;
            // 
            // gridThicknessPicker
            // 
            this.gridThicknessPicker.DataSetKey = "gridLine.width";
            this.gridThicknessPicker.Enabled = false;
            this.gridThicknessPicker.Location = new System.Drawing.Point(310, 18);
            this.gridThicknessPicker.Name = "gridThicknessPicker";
            this.gridThicknessPicker.ReadOnlyDefault = false;
            this.gridThicknessPicker.Size = new System.Drawing.Size(118, 21);
            this.gridThicknessPicker.Subscribe = false;
            this.gridThicknessPicker.TabIndex = 6;
            this.gridThicknessPicker.ValueTransfer = GaltaVan.LabAssistant.UI.ValueTransfer.NONE;
            this.gridThicknessPicker.WidthDataUnit = GaltaVan.LabAssistant.UI.LengthUnit.PT;
            // 
            // comboBox15
            // 
            this.comboBox15.Enabled = false;
            this.comboBox15.Location = new System.Drawing.Point(148, 18);
            this.comboBox15.Name = "comboBox15";
            this.comboBox15.Size = new System.Drawing.Size(100, 21);
            this.comboBox15.TabIndex = 5;
            // 
            // drawGridLinesCheckbox
            // 
            this.drawGridLinesCheckbox.DataSetKey = "drawGridLines";
            this.drawGridLinesCheckbox.Location = new System.Drawing.Point(10, 0);
            this.drawGridLinesCheckbox.Name = "drawGridLinesCheckbox";
            this.drawGridLinesCheckbox.ReadOnlyDefault = false;
            this.drawGridLinesCheckbox.Size = new System.Drawing.Size(98, 18);
            this.drawGridLinesCheckbox.TabIndex = 2;
            this.drawGridLinesCheckbox.Text = "Draw gridlines";
            this.drawGridLinesCheckbox.Undefined = false;
            this.drawGridLinesCheckbox.ValueTransfer = GaltaVan.LabAssistant.UI.ValueTransfer.NONE;
            this.drawGridLinesCheckbox.CheckStateChanged += new System.EventHandler(this.drawGridLinesCheckbox_checkStateChanged);
            // 
            // gridColorPicker
            // 
            this.gridColorPicker.BackColor = System.Drawing.SystemColors.Window;
            this.gridColorPicker.BorderStyle = GaltaVan.UI.ControlBorderStyle.FLAT_DARK;
            this.gridColorPicker.Color = System.Drawing.Color.Red;
            this.gridColorPicker.DataSetKey = "gridLine.color";
            this.gridColorPicker.Enabled = false;
            this.gridColorPicker.Location = new System.Drawing.Point(50, 18);
            this.gridColorPicker.Name = "gridColorPicker";
            this.gridColorPicker.ReadOnlyDefault = false;
            this.gridColorPicker.Size = new System.Drawing.Size(60, 21);
            this.gridColorPicker.TabIndex = 1;
            this.gridColorPicker.Text = "subscriberColorPicker5";
            this.gridColorPicker.Undefined = false;
            this.gridColorPicker.ValueTransfer = GaltaVan.LabAssistant.UI.ValueTransfer.NONE;
            // 
            // gridColorLabel
            // 
            this.gridColorLabel.Enabled = false;
            this.gridColorLabel.Location = new System.Drawing.Point(8, 22);
            this.gridColorLabel.Name = "gridColorLabel";
            this.gridColorLabel.Size = new System.Drawing.Size(32, 16);
            this.gridColorLabel.TabIndex = 0;
            this.gridColorLabel.Text = "Color:";
            // 
            // label3
            // 
            this.label3.Enabled = false;
            this.label3.Location = new System.Drawing.Point(114, 22);
            this.label3.Name = "label3";
            this.label3.Size = new System.Drawing.Size(30, 14);
            this.label3.TabIndex = 3;
            this.label3.Text = "Style:";
            // 
            // gridThicknessLabel
            // 
            this.gridThicknessLabel.Enabled = false;
            this.gridThicknessLabel.Location = new System.Drawing.Point(254, 22);
            this.gridThicknessLabel.Name = "gridThicknessLabel";
            this.gridThicknessLabel.Size = new System.Drawing.Size(56, 14);
            this.gridThicknessLabel.TabIndex = 4;
            this.gridThicknessLabel.Text = "Thickness:";
            // 
            // groupBox3
            // 
            this.groupBox3.Controls.Add(this.label1);
            this.groupBox3.Controls.Add(this.stdTickLeftBottomDir);
            this.groupBox3.Controls.Add(this.label12);
            this.groupBox3.Controls.Add(this.stdTickMiddleDir);
            this.groupBox3.Controls.Add(this.stdTickRightTopDir);
            this.groupBox3.Controls.Add(this.label9);
            this.groupBox3.Location = new System.Drawing.Point(260, 20);
            this.groupBox3.Name = "groupBox3";
            this.groupBox3.Size = new System.Drawing.Size(190, 96);
            this.groupBox3.TabIndex = 6;
            this.groupBox3.TabStop = false;
            this.groupBox3.Text = "Direction";
            // 
            // label1
            // 
            this.label1.Location = new System.Drawing.Point(10, 20);
            this.label1.Name = "label1";
            this.label1.Size = new System.Drawing.Size(86, 16);
            this.label1.TabIndex = 0;
            this.label1.Text = "Left/bottom line:";
            // 
            // stdTickLeftBottomDir
            // 
            this.stdTickLeftBottomDir.DataSetKey = "leftBottomDirection";
            this.stdTickLeftBottomDir.IntValue = -1;
            this.stdTickLeftBottomDir.Location = new System.Drawing.Point(100, 16);
            this.stdTickLeftBottomDir.Name = "stdTickLeftBottomDir";
            this.stdTickLeftBottomDir.ReadOnlyDefault = false;
            this.stdTickLeftBottomDir.Size = new System.Drawing.Size(82, 21);
            this.stdTickLeftBottomDir.TabIndex = 3;
            this.stdTickLeftBottomDir.Undefined = false;
            this.stdTickLeftBottomDir.Value = "-1";
            this.stdTickLeftBottomDir.ValueTransfer = GaltaVan.LabAssistant.UI.ValueTransfer.NONE;
            this.stdTickLeftBottomDir.WantReturn = false;
            // 
            // label12
            // 
            this.label12.Location = new System.Drawing.Point(10, 44);
            this.label12.Name = "label12";
            this.label12.Size = new System.Drawing.Size(72, 16);
            this.label12.TabIndex = 2;
            this.label12.Text = "Middle line:";
            // 
            // stdTickMiddleDir
            // 
            this.stdTickMiddleDir.DataSetKey = "middleDirection";
            this.stdTickMiddleDir.IntValue = -1;
            this.stdTickMiddleDir.Location = new System.Drawing.Point(100, 40);
            this.stdTickMiddleDir.Name = "stdTickMiddleDir";
            this.stdTickMiddleDir.ReadOnlyDefault = false;
            this.stdTickMiddleDir.Size = new System.Drawing.Size(82, 21);
            this.stdTickMiddleDir.TabIndex = 5;
            this.stdTickMiddleDir.Undefined = false;
            this.stdTickMiddleDir.Value = "-1";
            this.stdTickMiddleDir.ValueTransfer = GaltaVan.LabAssistant.UI.ValueTransfer.NONE;
            this.stdTickMiddleDir.WantReturn = false;
            // 
            // stdTickRightTopDir
            // 
            this.stdTickRightTopDir.DataSetKey = "rightTopDirection";
            this.stdTickRightTopDir.IntValue = -1;
            this.stdTickRightTopDir.Location = new System.Drawing.Point(100, 64);
            this.stdTickRightTopDir.Name = "stdTickRightTopDir";
            this.stdTickRightTopDir.ReadOnlyDefault = false;
            this.stdTickRightTopDir.Size = new System.Drawing.Size(82, 21);
            this.stdTickRightTopDir.TabIndex = 4;
            this.stdTickRightTopDir.Undefined = false;
            this.stdTickRightTopDir.Value = "-1";
            this.stdTickRightTopDir.ValueTransfer = GaltaVan.LabAssistant.UI.ValueTransfer.NONE;
            this.stdTickRightTopDir.WantReturn = false;
            // 
            // label9
            // 
            this.label9.Location = new System.Drawing.Point(10, 68);
            this.label9.Name = "label9";
            this.label9.Size = new System.Drawing.Size(84, 16);
            this.label9.TabIndex = 1;
            this.label9.Text = "Right/top line:";
            // 
            // label19
            // 
            this.label19.Location = new System.Drawing.Point(12, 38);
            this.label19.Name = "label19";
            this.label19.Size = new System.Drawing.Size(60, 14);
            this.label19.TabIndex = 5;
            this.label19.Text = "Thickness:";
            // 
            // subscriberEdit1
            // 
            this.subscriberEdit1.AllowFocus = false;
            this.subscriberEdit1.BackColor = System.Drawing.Color.Transparent;
            this.subscriberEdit1.DataSetKey = "length";
            this.subscriberEdit1.EditColor = System.Drawing.SystemColors.Window;
            this.subscriberEdit1.Format = "#.#";
            this.subscriberEdit1.Location = new System.Drawing.Point(108, 64);
            this.subscriberEdit1.Multiplier = 20;
            this.subscriberEdit1.Name = "subscriberEdit1";
            this.subscriberEdit1.ParsePrefix = false;
            this.subscriberEdit1.ReadOnlyDefault = false;
            this.subscriberEdit1.Size = new System.Drawing.Size(44, 20);
            this.subscriberEdit1.TabIndex = 0;
            this.subscriberEdit1.TabStop = false;
            this.subscriberEdit1.ValueTransfer = GaltaVan.LabAssistant.UI.ValueTransfer.NONE;
            // 
            // label13
            // 
            this.label13.Location = new System.Drawing.Point(12, 68);
            this.label13.Name = "label13";
            this.label13.Size = new System.Drawing.Size(42, 14);
            this.label13.TabIndex = 2;
            this.label13.Text = "Length:";
            // 
            // customTicksGroup
            // 
            this.customTicksGroup.Controls.Add(this.comboBox2);
            this.customTicksGroup.Controls.Add(this.label16);
            this.customTicksGroup.Controls.Add(this.groupBox7);
            this.customTicksGroup.Controls.Add(this.label18);
            this.customTicksGroup.Controls.Add(this.comboBox40);
            this.customTicksGroup.Controls.Add(this.label20);
            this.customTicksGroup.Controls.Add(this.groupBox38);
            this.customTicksGroup.Location = new System.Drawing.Point(8, 10);
            this.customTicksGroup.Name = "customTicksGroup";
            this.customTicksGroup.Size = new System.Drawing.Size(460, 236);
            this.customTicksGroup.TabIndex = 2;
            this.customTicksGroup.TabStop = false;
            this.customTicksGroup.Text = "Tick settings for";
            // 
            // comboBox2
            // 
            this.comboBox2.Items.AddRange(new object[] {
                                                           "Series",
                                                           "From table"});
            this.comboBox2.Location = new System.Drawing.Point(100, 26);
            this.comboBox2.Name = "comboBox2";
            this.comboBox2.Size = new System.Drawing.Size(98, 21);
            this.comboBox2.TabIndex = 0;
            this.comboBox2.Text = "Series";
            // 
            // label16
            // 
            this.label16.Location = new System.Drawing.Point(10, 28);
            this.label16.Name = "label16";
            this.label16.Size = new System.Drawing.Size(48, 14);
            this.label16.TabIndex = 1;
            this.label16.Text = "Type:";
            // 
            // groupBox7
            // 
            this.groupBox7.Location = new System.Drawing.Point(0, 120);
            this.groupBox7.Name = "groupBox7";
            this.groupBox7.Size = new System.Drawing.Size(462, 2);
            this.groupBox7.TabIndex = 2;
            this.groupBox7.TabStop = false;
            // 
            // label18
            // 
            this.label18.Location = new System.Drawing.Point(8, 130);
            this.label18.Name = "label18";
            this.label18.Size = new System.Drawing.Size(66, 18);
            this.label18.TabIndex = 3;
            this.label18.Text = "Series:";
            // 
            // comboBox40
            // 
            this.comboBox40.Location = new System.Drawing.Point(100, 128);
            this.comboBox40.Name = "comboBox40";
            this.comboBox40.Size = new System.Drawing.Size(98, 21);
            this.comboBox40.TabIndex = 4;
            this.comboBox40.Text = "Months";
            // 
            // label20
            // 
            this.label20.Location = new System.Drawing.Point(8, 160);
            this.label20.Name = "label20";
            this.label20.Size = new System.Drawing.Size(100, 23);
            this.label20.TabIndex = 5;
            this.label20.Text = "etc.";
            // 
            // groupBox38
            // 
            this.groupBox38.Controls.Add(this.label50);
            this.groupBox38.Controls.Add(this.comboBox65);
            this.groupBox38.Controls.Add(this.comboBox66);
            this.groupBox38.Controls.Add(this.label56);
            this.groupBox38.Controls.Add(this.comboBox67);
            this.groupBox38.Controls.Add(this.label62);
            this.groupBox38.Location = new System.Drawing.Point(260, 20);
            this.groupBox38.Name = "groupBox38";
            this.groupBox38.Size = new System.Drawing.Size(182, 92);
            this.groupBox38.TabIndex = 6;
            this.groupBox38.TabStop = false;
            this.groupBox38.Text = "Direction";
            // 
            // label50
            // 
            this.label50.Location = new System.Drawing.Point(10, 68);
            this.label50.Name = "label50";
            this.label50.Size = new System.Drawing.Size(82, 16);
            this.label50.TabIndex = 1;
            this.label50.Text = "Top/right line:";
            // 
            // comboBox65
            // 
            this.comboBox65.Location = new System.Drawing.Point(96, 64);
            this.comboBox65.Name = "comboBox65";
            this.comboBox65.Size = new System.Drawing.Size(78, 21);
            this.comboBox65.TabIndex = 4;
            this.comboBox65.Text = "None";
            // 
            // comboBox66
            // 
            this.comboBox66.Location = new System.Drawing.Point(96, 40);
            this.comboBox66.Name = "comboBox66";
            this.comboBox66.Size = new System.Drawing.Size(78, 21);
            this.comboBox66.TabIndex = 5;
            this.comboBox66.Text = "None";
            // 
            // label56
            // 
            this.label56.Location = new System.Drawing.Point(10, 44);
            this.label56.Name = "label56";
            this.label56.Size = new System.Drawing.Size(60, 16);
            this.label56.TabIndex = 2;
            this.label56.Text = "Middle line:";
            // 
            // comboBox67
            // 
            this.comboBox67.Location = new System.Drawing.Point(96, 16);
            this.comboBox67.Name = "comboBox67";
            this.comboBox67.Size = new System.Drawing.Size(78, 21);
            this.comboBox67.TabIndex = 3;
            this.comboBox67.Text = "Inward";
            // 
            // label62
            // 
            this.label62.Location = new System.Drawing.Point(10, 20);
            this.label62.Name = "label62";
            this.label62.Size = new System.Drawing.Size(80, 16);
            this.label62.TabIndex = 0;
            this.label62.Text = "Left/bottom line:";
            // 
            // tickLabelsPage
            // 
            this.tickLabelsPage.Controls.Add(this.comboBox52);
            this.tickLabelsPage.Controls.Add(this.groupBox14);
            this.tickLabelsPage.Location = new System.Drawing.Point(4, 22);
            this.tickLabelsPage.Name = "tickLabelsPage";
            this.tickLabelsPage.Size = new System.Drawing.Size(506, 222);
            this.tickLabelsPage.TabIndex = 5;
            this.tickLabelsPage.Text = "Tick labels";
            // 
            // comboBox52
            // 
            this.comboBox52.Location = new System.Drawing.Point(102, 4);
            this.comboBox52.Name = "comboBox52";
            this.comboBox52.Size = new System.Drawing.Size(98, 21);
            this.comboBox52.TabIndex = 1;
            this.comboBox52.Text = "Major ticks";
            this.comboBox52.Visible = false;
            // 
            // groupBox14
            // 
            this.groupBox14.Controls.Add(this.useIndividualCheckbox);
            this.groupBox14.Controls.Add(this.subscriberEdit3);
            this.groupBox14.Controls.Add(this.label5);
            this.groupBox14.Controls.Add(this.hideExponentCheckbox);
            this.groupBox14.Controls.Add(this.hideFactorCheckbox);
            this.groupBox14.Controls.Add(this.tickFormatComboBox);
            this.groupBox14.Controls.Add(this.label23);
            this.groupBox14.Controls.Add(this.useOffsetCheckBox);
            this.groupBox14.Controls.Add(this.groupBox21);
            this.groupBox14.Controls.Add(this.groupBox22);
            this.groupBox14.Controls.Add(this.usePrefixCheckbox);
            this.groupBox14.Controls.Add(this.button1);
            this.groupBox14.Location = new System.Drawing.Point(8, 8);
            this.groupBox14.Name = "groupBox14";
            this.groupBox14.Size = new System.Drawing.Size(490, 240);
            this.groupBox14.TabIndex = 0;
            this.groupBox14.TabStop = false;
            this.groupBox14.Text = "Label settings for major ticks";
            // 
            // useIndividualCheckbox
            // 
            this.useIndividualCheckbox.DataSetKey = "majorTickLabels.individualOffsetPrefix";
            this.useIndividualCheckbox.Location = new System.Drawing.Point(66, 136);
            this.useIndividualCheckbox.Name = "useIndividualCheckbox";
            this.useIndividualCheckbox.ReadOnlyDefault = false;
            this.useIndividualCheckbox.Size = new System.Drawing.Size(256, 23);
            this.useIndividualCheckbox.TabIndex = 7;
            this.useIndividualCheckbox.Text = "Use individual prefix and/or exponent for offset";
            this.useIndividualCheckbox.ThreeState = true;
            this.useIndividualCheckbox.ValueTransfer = GaltaVan.LabAssistant.UI.ValueTransfer.NONE;
            // 
            // subscriberEdit3
            // 
            this.subscriberEdit3.BackColor = System.Drawing.Color.Transparent;
            this.subscriberEdit3.DataSetKey = "majorTickLabels.maxDigits";
            this.subscriberEdit3.EditColor = System.Drawing.SystemColors.Window;
            this.subscriberEdit3.Format = "#";
            this.subscriberEdit3.Location = new System.Drawing.Point(438, 118);
            this.subscriberEdit3.Name = "subscriberEdit3";
            this.subscriberEdit3.ParsePrefix = false;
            this.subscriberEdit3.ReadOnlyDefault = false;
            this.subscriberEdit3.Size = new System.Drawing.Size(42, 20);
            this.subscriberEdit3.TabIndex = 11;
            this.subscriberEdit3.TabStop = false;
            this.subscriberEdit3.ValueTransfer = GaltaVan.LabAssistant.UI.ValueTransfer.NONE;
            // 
            // label5
            // 
            this.label5.Location = new System.Drawing.Point(276, 122);
            this.label5.Name = "label5";
            this.label5.Size = new System.Drawing.Size(142, 16);
            this.label5.TabIndex = 10;
            this.label5.Text = "Maximum number of digits:";
            // 
            // hideExponentCheckbox
            // 
            this.hideExponentCheckbox.DataSetKey = "majorTickLabels.hideExponentZero";
            this.hideExponentCheckbox.Location = new System.Drawing.Point(66, 76);
            this.hideExponentCheckbox.Name = "hideExponentCheckbox";
            this.hideExponentCheckbox.ReadOnlyDefault = false;
            this.hideExponentCheckbox.Size = new System.Drawing.Size(128, 16);
            this.hideExponentCheckbox.TabIndex = 8;
            this.hideExponentCheckbox.Text = "Hide zero exponent";
            this.hideExponentCheckbox.ThreeState = true;
            this.hideExponentCheckbox.ValueTransfer = GaltaVan.LabAssistant.UI.ValueTransfer.NONE;
            // 
            // hideFactorCheckbox
            // 
            this.hideFactorCheckbox.DataSetKey = "majorTickLabels.hideFactorOne";
            this.hideFactorCheckbox.Location = new System.Drawing.Point(66, 50);
            this.hideFactorCheckbox.Name = "hideFactorCheckbox";
            this.hideFactorCheckbox.ReadOnlyDefault = false;
            this.hideFactorCheckbox.Size = new System.Drawing.Size(172, 23);
            this.hideFactorCheckbox.TabIndex = 9;
            this.hideFactorCheckbox.Text = "Hide factor when it is one";
            this.hideFactorCheckbox.ThreeState = true;
            this.hideFactorCheckbox.ValueTransfer = GaltaVan.LabAssistant.UI.ValueTransfer.NONE;
            // 
            // tickFormatComboBox
            // 
            this.tickFormatComboBox.DataSetKey = "majorTickLabels.format";
            this.tickFormatComboBox.IntValue = -1;
            this.tickFormatComboBox.Location = new System.Drawing.Point(66, 24);
            this.tickFormatComboBox.Name = "tickFormatComboBox";
            this.tickFormatComboBox.ReadOnlyDefault = false;
            this.tickFormatComboBox.Size = new System.Drawing.Size(202, 21);
            this.tickFormatComboBox.TabIndex = 1;
            this.tickFormatComboBox.Undefined = false;
            this.tickFormatComboBox.Value = "-1";
            this.tickFormatComboBox.ValueTransfer = GaltaVan.LabAssistant.UI.ValueTransfer.NONE;
            this.tickFormatComboBox.WantReturn = false;
            this.tickFormatComboBox.SelectedIndexChanged += new System.EventHandler(this.tickFormatComboBox_selectedIndexChanged);
            // 
            // label23
            // 
            this.label23.Location = new System.Drawing.Point(10, 28);
            this.label23.Name = "label23";
            this.label23.Size = new System.Drawing.Size(46, 16);
            this.label23.TabIndex = 0;
            this.label23.Text = "Format:";
            // 
            // useOffsetCheckBox
            // 
            this.useOffsetCheckBox.DataSetKey = "majorTickLabels.useOffset";
            this.useOffsetCheckBox.Location = new System.Drawing.Point(66, 118);
            this.useOffsetCheckBox.Name = "useOffsetCheckBox";
            this.useOffsetCheckBox.ReadOnlyDefault = false;
            this.useOffsetCheckBox.Size = new System.Drawing.Size(164, 20);
            this.useOffsetCheckBox.TabIndex = 2;
            this.useOffsetCheckBox.Text = "Use offset when appropriate";
            this.useOffsetCheckBox.ThreeState = true;
            this.useOffsetCheckBox.ValueTransfer = GaltaVan.LabAssistant.UI.ValueTransfer.NONE;
            // 
            // groupBox21
            // 
            this.groupBox21.Controls.Add(this.label27);
            this.groupBox21.Controls.Add(this.tickLabelsRightTopCombo);
            this.groupBox21.Controls.Add(this.tickLabelsMiddleCombo);
            this.groupBox21.Controls.Add(this.label40);
            this.groupBox21.Controls.Add(this.tickLabelsLeftBottomCombo);
            this.groupBox21.Controls.Add(this.label41);
            this.groupBox21.Location = new System.Drawing.Point(278, 18);
            this.groupBox21.Name = "groupBox21";
            this.groupBox21.Size = new System.Drawing.Size(202, 96);
            this.groupBox21.TabIndex = 3;
            this.groupBox21.TabStop = false;
            this.groupBox21.Text = "Show labels";
            // 
            // label27
            // 
            this.label27.Location = new System.Drawing.Point(10, 68);
            this.label27.Name = "label27";
            this.label27.Size = new System.Drawing.Size(74, 16);
            this.label27.TabIndex = 1;
            this.label27.Text = "Right/top line:";
            // 
            // tickLabelsRightTopCombo
            // 
            this.tickLabelsRightTopCombo.DataSetKey = "majorTickLabels.showRightTop";
            this.tickLabelsRightTopCombo.IntValue = -1;
            this.tickLabelsRightTopCombo.Location = new System.Drawing.Point(90, 64);
            this.tickLabelsRightTopCombo.Name = "tickLabelsRightTopCombo";
            this.tickLabelsRightTopCombo.ReadOnlyDefault = false;
            this.tickLabelsRightTopCombo.Size = new System.Drawing.Size(106, 21);
            this.tickLabelsRightTopCombo.TabIndex = 4;
            this.tickLabelsRightTopCombo.Undefined = false;
            this.tickLabelsRightTopCombo.Value = "-1";
            this.tickLabelsRightTopCombo.ValueTransfer = GaltaVan.LabAssistant.UI.ValueTransfer.NONE;
            this.tickLabelsRightTopCombo.WantReturn = false;
            // 
            // tickLabelsMiddleCombo
            // 
            this.tickLabelsMiddleCombo.DataSetKey = "majorTickLabels.showMiddle";
            this.tickLabelsMiddleCombo.IntValue = -1;
            this.tickLabelsMiddleCombo.Location = new System.Drawing.Point(90, 40);
            this.tickLabelsMiddleCombo.Name = "tickLabelsMiddleCombo";
            this.tickLabelsMiddleCombo.ReadOnlyDefault = false;
            this.tickLabelsMiddleCombo.Size = new System.Drawing.Size(106, 21);
            this.tickLabelsMiddleCombo.TabIndex = 5;
            this.tickLabelsMiddleCombo.Undefined = false;
            this.tickLabelsMiddleCombo.Value = "-1";
            this.tickLabelsMiddleCombo.ValueTransfer = GaltaVan.LabAssistant.UI.ValueTransfer.NONE;
            this.tickLabelsMiddleCombo.WantReturn = false;
            // 
            // label40
            // 
            this.label40.Location = new System.Drawing.Point(10, 44);
            this.label40.Name = "label40";
            this.label40.Size = new System.Drawing.Size(72, 16);
            this.label40.TabIndex = 2;
            this.label40.Text = "Middle line:";
            // 
            // tickLabelsLeftBottomCombo
            // 
            this.tickLabelsLeftBottomCombo.DataSetKey = "majorTickLabels.showLeftBottom";
            this.tickLabelsLeftBottomCombo.IntValue = -1;
            this.tickLabelsLeftBottomCombo.Location = new System.Drawing.Point(90, 16);
            this.tickLabelsLeftBottomCombo.Name = "tickLabelsLeftBottomCombo";
            this.tickLabelsLeftBottomCombo.ReadOnlyDefault = false;
            this.tickLabelsLeftBottomCombo.Size = new System.Drawing.Size(106, 21);
            this.tickLabelsLeftBottomCombo.TabIndex = 3;
            this.tickLabelsLeftBottomCombo.Undefined = false;
            this.tickLabelsLeftBottomCombo.Value = "-1";
            this.tickLabelsLeftBottomCombo.ValueTransfer = GaltaVan.LabAssistant.UI.ValueTransfer.NONE;
            this.tickLabelsLeftBottomCombo.WantReturn = false;
            // 
            // label41
            // 
            this.label41.Location = new System.Drawing.Point(10, 20);
            this.label41.Name = "label41";
            this.label41.Size = new System.Drawing.Size(88, 16);
            this.label41.TabIndex = 0;
            this.label41.Text = "Left/bottom line:";
            // 
            // groupBox22
            // 
            this.groupBox22.Controls.Add(this.differentOffsetOrientationCheckBox);
            this.groupBox22.Controls.Add(this.offsetOrientation);
            this.groupBox22.Controls.Add(this.fontSelectorPanel3);
            this.groupBox22.Location = new System.Drawing.Point(8, 158);
            this.groupBox22.Name = "groupBox22";
            this.groupBox22.Size = new System.Drawing.Size(474, 53);
            this.groupBox22.TabIndex = 4;
            this.groupBox22.TabStop = false;
            this.groupBox22.Text = "Tick label font";
            // 
            // differentOffsetOrientationCheckBox
            // 
            this.differentOffsetOrientationCheckBox.DataSetKey = "majorTickLabels.useDifferentOffsetOrientation";
            this.differentOffsetOrientationCheckBox.Location = new System.Drawing.Point(174, 46);
            this.differentOffsetOrientationCheckBox.Name = "differentOffsetOrientationCheckBox";
            this.differentOffsetOrientationCheckBox.ReadOnlyDefault = false;
            this.differentOffsetOrientationCheckBox.Size = new System.Drawing.Size(158, 20);
            this.differentOffsetOrientationCheckBox.TabIndex = 0;
            this.differentOffsetOrientationCheckBox.Text = "Different offset orientation:";
            this.differentOffsetOrientationCheckBox.ThreeState = true;
            this.differentOffsetOrientationCheckBox.ValueTransfer = GaltaVan.LabAssistant.UI.ValueTransfer.NONE;
            this.differentOffsetOrientationCheckBox.Visible = false;
            this.differentOffsetOrientationCheckBox.CheckStateChanged += new System.EventHandler(this.differentOffsetOrientationCheckBox_checkStateChanged);
            // 
            // offsetOrientation
            // 
            this.offsetOrientation.DataSetKey = "majorTickLabels.offsetOrientation";
            this.offsetOrientation.Enabled = false;
            this.offsetOrientation.IntValue = -1;
            this.offsetOrientation.Location = new System.Drawing.Point(338, 46);
            this.offsetOrientation.Name = "offsetOrientation";
            this.offsetOrientation.ReadOnlyDefault = false;
            this.offsetOrientation.Size = new System.Drawing.Size(48, 21);
            this.offsetOrientation.TabIndex = 1;
            this.offsetOrientation.Undefined = false;
            this.offsetOrientation.Value = "-1";
            this.offsetOrientation.ValueTransfer = GaltaVan.LabAssistant.UI.ValueTransfer.NONE;
            this.offsetOrientation.Visible = false;
            this.offsetOrientation.WantReturn = false;
            // 
            // fontSelectorPanel3
            // 
            this.fontSelectorPanel3.DataSetKey = "majorTickLabels.font";
            this.fontSelectorPanel3.DefaultFont = new System.Drawing.Font("Times New Roman", 12F);
            this.fontSelectorPanel3.EditColor = true;
            this.fontSelectorPanel3.EditOrientation = false;
            this.fontSelectorPanel3.Location = new System.Drawing.Point(8, 18);
            this.fontSelectorPanel3.Name = "fontSelectorPanel3";
            this.fontSelectorPanel3.ReadOnlyDefault = false;
            this.fontSelectorPanel3.Size = new System.Drawing.Size(458, 22);
            this.fontSelectorPanel3.Subscribe = false;
            this.fontSelectorPanel3.TabIndex = 2;
            this.fontSelectorPanel3.ValueTransfer = GaltaVan.LabAssistant.UI.ValueTransfer.NONE;
            // 
            // usePrefixCheckbox
            // 
            this.usePrefixCheckbox.DataSetKey = "majorTickLabels.usePrefix";
            this.usePrefixCheckbox.Location = new System.Drawing.Point(66, 94);
            this.usePrefixCheckbox.Name = "usePrefixCheckbox";
            this.usePrefixCheckbox.ReadOnlyDefault = false;
            this.usePrefixCheckbox.Size = new System.Drawing.Size(74, 23);
            this.usePrefixCheckbox.TabIndex = 5;
            this.usePrefixCheckbox.Text = "Use prefix";
            this.usePrefixCheckbox.ThreeState = true;
            this.usePrefixCheckbox.ValueTransfer = GaltaVan.LabAssistant.UI.ValueTransfer.NONE;
            // 
            // button1
            // 
            this.button1.Enabled = false;
            this.button1.Location = new System.Drawing.Point(144, 94);
            this.button1.Name = "button1";
            this.button1.Size = new System.Drawing.Size(75, 23);
            this.button1.TabIndex = 6;
            this.button1.Text = "Advanced...";
            // 
            // ScalarAxisPropertiesForm
            // 
            this.AutoScaleBaseSize = new System.Drawing.Size(5, 13);
            this.ClientSize = new System.Drawing.Size(514, 248);
            this.Controls.Add(this.tabControl);
            this.Name = "ScalarAxisPropertiesForm";
            this.tabControl.ResumeLayout(false);
            this.scalingPage.ResumeLayout(false);
            this.groupBox4.ResumeLayout(false);
            this.quantityAndUnitPage.ResumeLayout(false);
            this.quantityAndUnitGroup.ResumeLayout(false);
            this.quantityAndUnitGroup.PerformLayout();
            this.groupBox8.ResumeLayout(false);
            this.groupBox34.ResumeLayout(false);
            this.axisLinesPage.ResumeLayout(false);
            this.groupBox35.ResumeLayout(false);
            this.groupBox6.ResumeLayout(false);
            this.groupBox33.ResumeLayout(false);
            this.axisLabelPage.ResumeLayout(false);
            this.axisLabelPage.PerformLayout();
            this.groupBox31.ResumeLayout(false);
            this.groupBox32.ResumeLayout(false);
            this.ticksPage.ResumeLayout(false);
            this.stdTicksGroup.ResumeLayout(false);
            this.gridLineGroup.ResumeLayout(false);
            this.groupBox3.ResumeLayout(false);
            this.customTicksGroup.ResumeLayout(false);
            this.groupBox38.ResumeLayout(false);
            this.tickLabelsPage.ResumeLayout(false);
            this.groupBox14.ResumeLayout(false);
            this.groupBox21.ResumeLayout(false);
            this.groupBox22.ResumeLayout(false);
            this.ResumeLayout(false);

        }

        /// <summary>   Executes the 'selected index changed' action on the 'unit type' combo box. </summary>
        /// 
        /// <param name="sender">   source of the event. </param>
        /// <param name="e">        Event information to send to registered event handlers. </param>
        private void unitTypeComboBox_SelectedIndexChanged(object sender, EventArgs e) {
            // Ignores the index change UpdateUnitType causes while swapping lists.
            if( isSettingUnitType ) {
                return;
            }
            if( unitTypeComboBox.Undefined ) {
                return; // Wait until proper val set
            }
            // Special case, time is specified, then the SI unit must also be time.
            AxisUnitType selectedType = (AxisUnitType)unitTypeComboBox.IntValue;
            // Selecting a time type forces the unit on every axis to "s" before UpdateUnitType
            // runs; with a unit such as "m" left on a used axis, UpdateUnitType would switch to
            // the no-time list and drop the type just picked.
            if( selectedType == AxisUnitType.RELATIVE || selectedType == AxisUnitType.ABSOLUTE ) {
                string baseUnit = DataSetUtil.GetCommonString( axisDatas, "quantityAndUnit.unit" );
                if( !string.Equals( baseUnit, "s" ) ) {
                    DataSetUtil.SetCommonString( axisDatas, "quantityAndUnit.unit", "s" );
                }
            }
            // Refreshes the unit list, range layout and merge visibility for the new unit type.
            UpdateUnitType();
            updateScalingType();
            UpdateMergeType();
        }
    }
}
