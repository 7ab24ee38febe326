/*
 * Shows and edits the calorimeter type, the reference type and the peltier element type of the
 * calorimeter channels picked in the selector, for one multi-calorimeter device. Each setting has
 * a writable "Set" control and a read-only "Current" control. When the selection changes,
 * UpdateValues reads that setting's hardware values from the device cache and hands them to both
 * controls. The reference-type choices depend on the calorimeter type of the selection, so that
 * table is rebuilt before the values are pushed. The "->" buttons write the "Set" control's value
 * back through TransferToDataSet.
 */
using System;
using System.Windows.Forms;
using GaltaVan;
using GaltaVan.DataSets;
using GaltaVan.Diagnostics;
using GaltaVan.UI;
using GaltaVan.UI.Plots;
using GaltaVan.LabAssistant.UI;

namespace GaltaVan.LabAssistant.Devices.Implementations.Renbenex.Tam3.MultiCal {
    /// <summary>
    /// This control is used for managing calorimeter channel types.
    /// 
    /// NOTE: This class was originally called "ReferenceTypePage".
    /// </summary>
    public class CalorimeterTypePage: Form, IDisplayStateListener
    {
        /// <summary>
        /// Device whose channels the selector lists; it is also asked to guess each channel's
        /// calorimeter type.
        /// </summary>
        MultiCalorimeterDevice device;
        /// <summary>
        /// Cache that supplies each channel's hardware data path and the values below it.
        /// </summary>
        MultiCalorimeterDeviceCache deviceCache;

        private Label label4;
        private MultiCalControl calorimeterSelector;
        private Button buttonSetReferenceType;
        private SubscriberGroup groupCurrentCalorimeterType;
        private TaggedRadioButton radioFlowThroughCurr;
        private TaggedRadioButton radioAmpouleCurr;
        private Button buttonSetCalorimeterType;
        private SubscriberGroup groupSetCalorimeterType;
        private TaggedRadioButton radioFlowThrough;
        private TaggedRadioButton radioAmpoule;
        private SubscriberGroup groupCurrentPeltierType;
        private TaggedRadioButton radioPeltierRussianCurr;
        private TaggedRadioButton radioPeltierStandardCurr;
        private TaggedRadioButton radioPeltierUnknownCurr;
        private Button buttonSetPeltierType;
        private SubscriberGroup groupSetPeltierType;
        private TaggedRadioButton radioPeltierRussian;
        private TaggedRadioButton radioPeltierStandard;
        private TaggedRadioButton radioPeltierUnknown;
        private TaggedRadioButton radioFlowMixCurr;
        private TaggedRadioButton radioFlowMix;
        private TaggedRadioButton radio20mlAmpouleCurr;
        private TaggedRadioButton radio20mlAmpoule;
        private SubscriberComboBox comboSetReferenceType;
        private SubscriberComboBox comboCurrentReferenceType;
        private Label label2;
        private Label labelSetReferenceType;
        private TaggedRadioButton radioPeltierRussian127Curr;
        private TaggedRadioButton radioPeltierRussian127;
        private System.ComponentModel.Container components;

        /// <summary>
        /// Empty table, used when the selection has no single known calorimeter type; with it the
        /// set-reference button does nothing.
        /// </summary>
        static readonly EnumConstant[] s_refTypesUnknownType = new EnumConstant[]
        {
        };

        /// <summary>
        /// Reference choices for every calorimeter type except the 20ml ampoule; the numbers are
        /// what the combos show and store.
        /// </summary>
        static readonly EnumConstant[] s_refTypes4ml = new EnumConstant[]
        {
            new EnumConstant(1, "3ml glass ampoule, 2g sample (-1/4)"),
            new EnumConstant(2, "4ml steel ampoule, 2g sample (-2)"),
            new EnumConstant(3, "4ml glass ampoule, 2g sample (-3)"),
            new EnumConstant(5, "3ml glass ampoule, 0.2g sample (-5)"),
            new EnumConstant(6, "3ml glass ampoule, 3g sample (-6)"),
            new EnumConstant(7, "4ml glass ampoule, 2.8g propellant (-7)"),
            new EnumConstant(8, "4ml steel ampoule, 0.5g sample (-8, 3320)"),
        };

        /// <summary>
        /// Reference choices used only when every selected channel is a 20ml ampoule calorimeter.
        /// </summary>
        static readonly EnumConstant[] s_refTypes20ml = new EnumConstant[]
        {
            new EnumConstant(1, "Reference 1"),
            new EnumConstant(2, "Reference 2"),
            new EnumConstant(3, "Reference 3"),
            new EnumConstant(4, "Reference 4"),
            new EnumConstant(5, "Reference 5"),
            new EnumConstant(6, "Reference 6"),
            new EnumConstant(7, "Reference 7"),
        };

        /// <summary>
        /// InitializeComponent must run first, because the tag assignments and UpdateValues use the
        /// controls it creates.
        /// </summary>
        public CalorimeterTypePage(MultiCalorimeterDevice device)
        {
            this.device = device;
            deviceCache = (MultiCalorimeterDeviceCache)DeviceCacheManager.GetDeviceCache(device);
            InitializeComponent();

            calorimeterSelector.MulticalorimeterDevice = device;

            // Calorimeter types
            radioAmpoule.Tag = radioAmpouleCurr.Tag = 0;
            // Each "Set" radio and its "Current" twin get the same tag, so both groups map one
            // stored number to the same button.
            radioFlowThrough.Tag = radioFlowThroughCurr.Tag = 1;
            radioFlowMix.Tag = radioFlowMixCurr.Tag = 2;
            radio20mlAmpoule.Tag = radio20mlAmpouleCurr.Tag = 3;

            // Reference types
            InitializeReferenceTypeCombo();

            // Peltier types
            radioPeltierUnknown.Tag = radioPeltierUnknownCurr.Tag = 0;
            // Peltier tags are 0, 2, 3 and 4; no radio carries 1.
            radioPeltierStandard.Tag = radioPeltierStandardCurr.Tag = 2;
            radioPeltierRussian.Tag = radioPeltierRussianCurr.Tag = 3;
            radioPeltierRussian127.Tag = radioPeltierRussian127Curr.Tag = 4;
            

            // The reference table is set inside UpdateValues, before the combos fetch their
            // values.
            UpdateValues();

            comboSetReferenceType.FetchValues();
            comboCurrentReferenceType.FetchValues();
        }

        /// <summary>
        /// Returns the one calorimeter type shared by all selected channels, or null. For example,
        /// two channels both guessed as Ampoule20ml give Ampoule20ml. One Ampoule20ml and one
        /// FlowThrough give null, as does an empty selection or any channel whose type can't be
        /// guessed.
        /// </summary>
        MultiCalCalorimeterType? GetSelectedCalorimeterType()
        {
            int[] indices = calorimeterSelector.SelectedIndices;

            MultiCalCalorimeterType? calorType = null;
            for (int i = 0; i < indices.Length; i++) {
                MultiCalCalorimeterType? curType =
                    device.GuessCalorimeterType(indices[i]);
                if (curType == null) {
                    return null;
                }
                if (calorType!= null && curType.Value != calorType.Value) {
                    return null;
                }

                calorType = curType;

            }
            return calorType;
        }

        private void InitializeReferenceTypeCombo()
        {
            EnumConstant[] refTypes;

            MultiCalCalorimeterType? calorType = GetSelectedCalorimeterType();

            // Null covers both an unknown type and a mixed selection, and both give the empty
            // table.
            if (calorType == null) {
                refTypes = s_refTypesUnknownType;
            }
            else {
                switch (calorType.Value) {
                    case MultiCalCalorimeterType.Ampoule20ml:
                        refTypes = s_refTypes20ml;
                        break;
                    default:
                        refTypes = s_refTypes4ml;
                        break;
                }
            }

            // Compares array references, so when the same static table is already set the combos
            // are left untouched.
            if (comboSetReferenceType.getEnumConstants() == refTypes)
                return;

            comboSetReferenceType.setEnumConstants(refTypes);
            comboCurrentReferenceType.setEnumConstants(refTypes);
        }

        protected override void Dispose( bool disposing )
        {
            if( disposing && components != null)
                components.Dispose();
            base.Dispose( disposing );
        }

        #region IDisplayStateListener Members

        /// <summary>
        /// Rebuilds the reference table each time the page is shown, since channel types may have
        /// changed while it was hidden.
        /// </summary>
        public void OnShow() {
            InitializeReferenceTypeCombo();
        }

        public void OnHide() {
            
        }
        #endregion

        /// <summary>
        /// Builds one value per selected channel from its hardware data path plus the given member,
        /// e.g. path + ".referenceType". If any selected channel has no hardware data path, it
        /// returns an empty array, so the callers disable their "Set" controls.
        /// </summary>
        private Value[] GetHardwareValues(string path)
        {
            int[] indices = calorimeterSelector.SelectedIndices;
            Value[] resultValues = new Value[indices.Length];
            for (int i = 0; i < resultValues.Length; i++) {
                int index = indices[i];
                string hardwareDataPath =
                    deviceCache.GetPathPublicADHardwareData(index);
                if (hardwareDataPath == null) {
                    return new Value[0];
                }
                Value val = deviceCache.GetValue(
                    hardwareDataPath + "." + path);
                resultValues[i] = val;
            }

            return resultValues;
        }

        private void UpdateReferenceValue()
        {
            Value[] values = this.GetHardwareValues("referenceType");
            comboSetReferenceType.SetDataSetValues(values);
            comboCurrentReferenceType.SetDataSetValues(values);

            // An empty array means nothing can be written, so the set combo and its label are
            // disabled.
            bool enabled = values.Length > 0;
            comboSetReferenceType.Enabled = enabled;
            labelSetReferenceType.Enabled = enabled;
        }

        private void UpdatePeltierValue()
        {
            Value[] values = this.GetHardwareValues("ampoulePeltierType");
            groupSetPeltierType.SetDataSetValues(values);
            groupCurrentPeltierType.SetDataSetValues(values);
            bool enabled = values.Length > 0;
            // The whole "Set" group, its radios included, is switched on or off together.
            UIUtil.setEnabledRecursive(groupSetPeltierType, enabled);
        }

        private void UpdateCalorimeterTypeValue()
        {
            Value[] values = this.GetHardwareValues("calorimeterType");
            groupSetCalorimeterType.SetDataSetValues(values);
            groupCurrentCalorimeterType.SetDataSetValues(values);
            bool enabled = values.Length > 0;
            UIUtil.setEnabledRecursive(groupSetCalorimeterType, enabled);
        }

        /// <summary>
        /// The reference table is chosen before the reference values are pushed, so the values meet
        /// the matching list of choices.
        /// </summary>
        private void UpdateValues() {
            InitializeReferenceTypeCombo();
            UpdateReferenceValue();
            UpdatePeltierValue();
            UpdateCalorimeterTypeValue();
        }

        private void InitializeComponent() {
            this.calorimeterSelector = new GaltaVan.LabAssistant.Devices.Implementations.Renbenex.Tam3.MultiCal.MultiCalControl();
            this.label4 = new System.Windows.Forms.Label();
            this.label2 = new System.Windows.Forms.Label();
            this.comboCurrentReferenceType = new GaltaVan.LabAssistant.UI.SubscriberComboBox();
            this.labelSetReferenceType = new System.Windows.Forms.Label();
            this.comboSetReferenceType = new GaltaVan.LabAssistant.UI.SubscriberComboBox();
            this.groupCurrentPeltierType = new GaltaVan.LabAssistant.UI.SubscriberGroup();
            this.radioPeltierRussian127Curr = new GaltaVan.UI.TaggedRadioButton();
            this.radioPeltierRussianCurr = new GaltaVan.UI.TaggedRadioButton();
            this.radioPeltierStandardCurr = new GaltaVan.UI.TaggedRadioButton();
            this.radioPeltierUnknownCurr = new GaltaVan.UI.TaggedRadioButton();
            this.buttonSetPeltierType = new System.Windows.Forms.Button();
            this.groupSetPeltierType = new GaltaVan.LabAssistant.UI.SubscriberGroup();
            this.radioPeltierRussian127 = new GaltaVan.UI.TaggedRadioButton();
            this.radioPeltierRussian = new GaltaVan.UI.TaggedRadioButton();
            this.radioPeltierStandard = new GaltaVan.UI.TaggedRadioButton();
            this.radioPeltierUnknown = new GaltaVan.UI.TaggedRadioButton();
            this.groupCurrentCalorimeterType = new GaltaVan.LabAssistant.UI.SubscriberGroup();
            this.radio20mlAmpouleCurr = new GaltaVan.UI.TaggedRadioButton();
            this.radioFlowMixCurr = new GaltaVan.UI.TaggedRadioButton();
            this.radioFlowThroughCurr = new GaltaVan.UI.TaggedRadioButton();
            this.radioAmpouleCurr = new GaltaVan.UI.TaggedRadioButton();
            this.buttonSetCalorimeterType = new System.Windows.Forms.Button();
            this.groupSetCalorimeterType = new GaltaVan.LabAssistant.UI.SubscriberGroup();
            this.radio20mlAmpoule = new GaltaVan.UI.TaggedRadioButton();
            this.radioFlowMix = new GaltaVan.UI.TaggedRadioButton();
            this.radioFlowThrough = new GaltaVan.UI.TaggedRadioButton();
            this.radioAmpoule = new GaltaVan.UI.TaggedRadioButton();
            this.buttonSetReferenceType = new System.Windows.Forms.Button();
            this.groupCurrentPeltierType.SuspendLayout();
            this.groupSetPeltierType.SuspendLayout();
            this.groupCurrentCalorimeterType.SuspendLayout();
            this.groupSetCalorimeterType.SuspendLayout();
            this.SuspendLayout();
            // 
            // calorimeterSelector
            // 
            this.calorimeterSelector.BackColor = System.Drawing.SystemColors.Window;
            this.calorimeterSelector.BorderStyle = GaltaVan.UI.ControlBorderStyle.BlackSolid;
            this.calorimeterSelector.DisableDisabledChannels = true;
            this.calorimeterSelector.Location = new System.Drawing.Point(108, 12);
            this.calorimeterSelector.Name = "calorimeterSelector";
            this.calorimeterSelector.SelectabilityCriterion = GaltaVan.LabAssistant.Devices.Implementations.Renbenex.Tam3.MultiCal.SelectabilityCriterion.Always;
            this.calorimeterSelector.SelectedIndex = -1;
            this.calorimeterSelector.SelectionMode = GaltaVan.UI.ElementSelectionMode.SelectOne;
            this.calorimeterSelector.Size = new System.Drawing.Size(119, 21);
            this.calorimeterSelector.TabIndex = 14;
            this.calorimeterSelector.Text = "multiCalControl1";
            this.calorimeterSelector.SelectionChanged += new System.EventHandler(this.calorimeterSelector_SelectionChanged);
            // 
            // label4
            // 
            this.label4.AutoSize = true;
            this.label4.Location = new System.Drawing.Point(12, 15);
            this.label4.Name = "label4";
            this.label4.Size = new System.Drawing.Size(73, 13);
            this.label4.TabIndex = 13;
            this.label4.Text = "Calorimeter(s):";
            // 
            // label2
            // 
            this.label2.AutoSize = true;
            this.label2.Location = new System.Drawing.Point(346, 165);
            this.label2.Name = "label2";
            this.label2.Size = new System.Drawing.Size(112, 13);
            this.label2.TabIndex = 26;
            this.label2.Text = "Current reference type";
            // 
            // comboCurrentReferenceType
            // 
            this.comboCurrentReferenceType.DataSetKey = null;
            this.comboCurrentReferenceType.FormattingEnabled = true;
            this.comboCurrentReferenceType.IntValue = -1;
            this.comboCurrentReferenceType.Location = new System.Drawing.Point(357, 183);
            this.comboCurrentReferenceType.Name = "comboCurrentReferenceType";
            this.comboCurrentReferenceType.ReadOnlyDefault = true;
            this.comboCurrentReferenceType.Size = new System.Drawing.Size(250, 21);
            this.comboCurrentReferenceType.Subscribe = true;
            this.comboCurrentReferenceType.TabIndex = 16;
            this.comboCurrentReferenceType.Undefined = false;
            this.comboCurrentReferenceType.Value = "-1";
            this.comboCurrentReferenceType.WantReturn = false;
            // 
            // labelSetReferenceType
            // 
            this.labelSetReferenceType.AutoSize = true;
            this.labelSetReferenceType.Location = new System.Drawing.Point(28, 165);
            this.labelSetReferenceType.Name = "labelSetReferenceType";
            this.labelSetReferenceType.Size = new System.Drawing.Size(94, 13);
            this.labelSetReferenceType.TabIndex = 17;
            this.labelSetReferenceType.Text = "Set reference type";
            // 
            // comboSetReferenceType
            // 
            this.comboSetReferenceType.DataSetKey = null;
            this.comboSetReferenceType.FormattingEnabled = true;
            this.comboSetReferenceType.IntValue = -1;
            this.comboSetReferenceType.Location = new System.Drawing.Point(39, 183);
            this.comboSetReferenceType.Name = "comboSetReferenceType";
            this.comboSetReferenceType.ReadOnlyDefault = false;
            this.comboSetReferenceType.Size = new System.Drawing.Size(250, 21);
            this.comboSetReferenceType.TabIndex = 15;
            this.comboSetReferenceType.Undefined = false;
            this.comboSetReferenceType.Value = "-1";
            this.comboSetReferenceType.WantReturn = false;
            // 
            // groupCurrentPeltierType
            // 
            this.groupCurrentPeltierType.Controls.Add(this.radioPeltierRussian127Curr);
            this.groupCurrentPeltierType.Controls.Add(this.radioPeltierRussianCurr);
            this.groupCurrentPeltierType.Controls.Add(this.radioPeltierStandardCurr);
            this.groupCurrentPeltierType.Controls.Add(this.radioPeltierUnknownCurr);
            this.groupCurrentPeltierType.DataSetKey = null;
            this.groupCurrentPeltierType.Location = new System.Drawing.Point(346, 211);
            this.groupCurrentPeltierType.Name = "groupCurrentPeltierType";
            this.groupCurrentPeltierType.ReadOnlyDefault = true;
            this.groupCurrentPeltierType.Size = new System.Drawing.Size(269, 116);
            this.groupCurrentPeltierType.Subscribe = true;
            this.groupCurrentPeltierType.TabIndex = 25;
            this.groupCurrentPeltierType.TabStop = false;
            this.groupCurrentPeltierType.Text = "Current peltier element type";
            this.groupCurrentPeltierType.Undefined = false;
            this.groupCurrentPeltierType.Value = 0;
            // 
            // radioPeltierRussianCurr
            // 
            this.radioPeltierRussianCurr.AutoCheck = false;
            this.radioPeltierRussianCurr.AutoSize = true;
            this.radioPeltierRussianCurr.Checked = true;
            this.radioPeltierRussianCurr.Location = new System.Drawing.Point(12, 64);
            this.radioPeltierRussianCurr.Name = "radioPeltierRussianCurr";
            this.radioPeltierRussianCurr.Readonly = true;
            this.radioPeltierRussianCurr.Size = new System.Drawing.Size(138, 17);
            this.radioPeltierRussianCurr.TabIndex = 2;
            this.radioPeltierRussianCurr.Text = "High sensitive, 128 rods";
            // 
            // radioPeltierStandardCurr
            // 
            this.radioPeltierStandardCurr.AutoCheck = false;
            this.radioPeltierStandardCurr.AutoSize = true;
            this.radioPeltierStandardCurr.Checked = true;
            this.radioPeltierStandardCurr.Location = new System.Drawing.Point(12, 42);
            this.radioPeltierStandardCurr.Name = "radioPeltierStandardCurr";
            this.radioPeltierStandardCurr.Readonly = true;
            this.radioPeltierStandardCurr.Size = new System.Drawing.Size(68, 17);
            this.radioPeltierStandardCurr.TabIndex = 1;
            this.radioPeltierStandardCurr.Text = "Standard";
            // 
            // radioPeltierUnknownCurr
            // 
            this.radioPeltierUnknownCurr.AutoCheck = false;
            this.radioPeltierUnknownCurr.AutoSize = true;
            this.radioPeltierUnknownCurr.Checked = true;
            this.radioPeltierUnknownCurr.Location = new System.Drawing.Point(12, 20);
            this.radioPeltierUnknownCurr.Name = "radioPeltierUnknownCurr";
            this.radioPeltierUnknownCurr.Readonly = true;
            this.radioPeltierUnknownCurr.Size = new System.Drawing.Size(71, 17);
            this.radioPeltierUnknownCurr.TabIndex = 0;
            this.radioPeltierUnknownCurr.Text = "Unknown";
            // 
            // buttonSetPeltierType
            // 
            this.buttonSetPeltierType.Location = new System.Drawing.Point(304, 259);
            this.buttonSetPeltierType.Name = "buttonSetPeltierType";
            this.buttonSetPeltierType.Size = new System.Drawing.Size(34, 23);
            this.buttonSetPeltierType.TabIndex = 24;
            this.buttonSetPeltierType.Text = "->";
            this.buttonSetPeltierType.Click += new System.EventHandler(this.buttonSetPeltierType_Click);
            // 
            // groupSetPeltierType
            // 
            this.groupSetPeltierType.Controls.Add(this.radioPeltierRussian127);
            this.groupSetPeltierType.Controls.Add(this.radioPeltierRussian);
            this.groupSetPeltierType.Controls.Add(this.radioPeltierStandard);
            this.groupSetPeltierType.Controls.Add(this.radioPeltierUnknown);
            this.groupSetPeltierType.DataSetKey = null;
            this.groupSetPeltierType.Location = new System.Drawing.Point(28, 211);
            this.groupSetPeltierType.Name = "groupSetPeltierType";
            this.groupSetPeltierType.ReadOnlyDefault = false;
            this.groupSetPeltierType.Size = new System.Drawing.Size(269, 116);
            this.groupSetPeltierType.TabIndex = 23;
            this.groupSetPeltierType.TabStop = false;
            this.groupSetPeltierType.Text = "Set peltier element type";
            this.groupSetPeltierType.Undefined = false;
            this.groupSetPeltierType.Value = 0;
            // 
            // radioPeltierRussian
            // 
            this.radioPeltierRussian.AutoCheck = false;
            this.radioPeltierRussian.AutoSize = true;
            this.radioPeltierRussian.Checked = true;
            this.radioPeltierRussian.Location = new System.Drawing.Point(12, 64);
            this.radioPeltierRussian.Name = "radioPeltierRussian";
            this.radioPeltierRussian.Readonly = false;
            this.radioPeltierRussian.Size = new System.Drawing.Size(138, 17);
            this.radioPeltierRussian.TabIndex = 2;
            this.radioPeltierRussian.Text = "High sensitive, 128 rods";
            // 
            // radioPeltierStandard
            // 
            this.radioPeltierStandard.AutoCheck = false;
            this.radioPeltierStandard.AutoSize = true;
            this.radioPeltierStandard.Checked = true;
            this.radioPeltierStandard.Location = new System.Drawing.Point(12, 42);
            this.radioPeltierStandard.Name = "radioPeltierStandard";
            this.radioPeltierStandard.Readonly = false;
            this.radioPeltierStandard.Size = new System.Drawing.Size(68, 17);
            this.radioPeltierStandard.TabIndex = 1;
            this.radioPeltierStandard.Text = "Standard";
            // 
            // radioPeltierUnknown
            // 
            this.radioPeltierUnknown.AutoCheck = false;
            this.radioPeltierUnknown.AutoSize = true;
            this.radioPeltierUnknown.Checked = true;
            this.radioPeltierUnknown.Location = new System.Drawing.Point(12, 20);
            this.radioPeltierUnknown.Name = "radioPeltierUnknown";
            this.radioPeltierUnknown.Readonly = false;
            this.radioPeltierUnknown.Size = new System.Drawing.Size(71, 17);
            this.radioPeltierUnknown.TabIndex = 0;
            this.radioPeltierUnknown.Text = "Unknown";
            // 
            // groupCurrentCalorimeterType
            // 
            this.groupCurrentCalorimeterType.Controls.Add(this.radio20mlAmpouleCurr);
            this.groupCurrentCalorimeterType.Controls.Add(this.radioFlowMixCurr);
            this.groupCurrentCalorimeterType.Controls.Add(this.radioFlowThroughCurr);
            this.groupCurrentCalorimeterType.Controls.Add(this.radioAmpouleCurr);
            this.groupCurrentCalorimeterType.DataSetKey = null;
            this.groupCurrentCalorimeterType.Location = new System.Drawing.Point(346, 39);
            this.groupCurrentCalorimeterType.Name = "groupCurrentCalorimeterType";
            this.groupCurrentCalorimeterType.ReadOnlyDefault = true;
            this.groupCurrentCalorimeterType.Size = new System.Drawing.Size(269, 114);
            this.groupCurrentCalorimeterType.Subscribe = true;
            this.groupCurrentCalorimeterType.TabIndex = 22;
            this.groupCurrentCalorimeterType.TabStop = false;
            this.groupCurrentCalorimeterType.Text = "Current calorimeter type";
            this.groupCurrentCalorimeterType.Undefined = false;
            this.groupCurrentCalorimeterType.Value = 0;
            // 
            // radio20mlAmpouleCurr
            // 
            this.radio20mlAmpouleCurr.AutoCheck = false;
            this.radio20mlAmpouleCurr.AutoSize = true;
            this.radio20mlAmpouleCurr.Checked = true;
            this.radio20mlAmpouleCurr.Location = new System.Drawing.Point(11, 89);
            this.radio20mlAmpouleCurr.Name = "radio20mlAmpouleCurr";
            this.radio20mlAmpouleCurr.Readonly = true;
            this.radio20mlAmpouleCurr.Size = new System.Drawing.Size(178, 17);
            this.radio20mlAmpouleCurr.TabIndex = 4;
            this.radio20mlAmpouleCurr.Text = "3226 - 20ml Ampoule calorimeter";
            // 
            // radioFlowMixCurr
            // 
            this.radioFlowMixCurr.AutoCheck = false;
            this.radioFlowMixCurr.AutoSize = true;
            this.radioFlowMixCurr.Checked = true;
            this.radioFlowMixCurr.Location = new System.Drawing.Point(12, 66);
            this.radioFlowMixCurr.Name = "radioFlowMixCurr";
            this.radioFlowMixCurr.Readonly = true;
            this.radioFlowMixCurr.Size = new System.Drawing.Size(152, 17);
            this.radioFlowMixCurr.TabIndex = 2;
            this.radioFlowMixCurr.Text = "3211 - Flow mix calorimeter";
            // 
            // radioFlowThroughCurr
            // 
            this.radioFlowThroughCurr.AutoCheck = false;
            this.radioFlowThroughCurr.AutoSize = true;
            this.radioFlowThroughCurr.Checked = true;
            this.radioFlowThroughCurr.Location = new System.Drawing.Point(12, 43);
            this.radioFlowThroughCurr.Name = "radioFlowThroughCurr";
            this.radioFlowThroughCurr.Readonly = true;
            this.radioFlowThroughCurr.Size = new System.Drawing.Size(173, 17);
            this.radioFlowThroughCurr.TabIndex = 1;
            this.radioFlowThroughCurr.Text = "3210 - Flow through calorimeter";
            // 
            // radioAmpouleCurr
            // 
            this.radioAmpouleCurr.AutoCheck = false;
            this.radioAmpouleCurr.AutoSize = true;
            this.radioAmpouleCurr.Checked = true;
            this.radioAmpouleCurr.Location = new System.Drawing.Point(12, 20);
            this.radioAmpouleCurr.Name = "radioAmpouleCurr";
            this.radioAmpouleCurr.Readonly = true;
            this.radioAmpouleCurr.Size = new System.Drawing.Size(153, 17);
            this.radioAmpouleCurr.TabIndex = 0;
            this.radioAmpouleCurr.Text = "3206 - Ampoule calorimeter";
            // 
            // buttonSetCalorimeterType
            // 
            this.buttonSetCalorimeterType.Location = new System.Drawing.Point(304, 108);
            this.buttonSetCalorimeterType.Name = "buttonSetCalorimeterType";
            this.buttonSetCalorimeterType.Size = new System.Drawing.Size(34, 23);
            this.buttonSetCalorimeterType.TabIndex = 21;
            this.buttonSetCalorimeterType.Text = "->";
            this.buttonSetCalorimeterType.Click += new System.EventHandler(this.buttonSetCalorimeterType_Click);
            // 
            // groupSetCalorimeterType
            // 
            this.groupSetCalorimeterType.Controls.Add(this.radio20mlAmpoule);
            this.groupSetCalorimeterType.Controls.Add(this.radioFlowMix);
            this.groupSetCalorimeterType.Controls.Add(this.radioFlowThrough);
            this.groupSetCalorimeterType.Controls.Add(this.radioAmpoule);
            this.groupSetCalorimeterType.DataSetKey = null;
            this.groupSetCalorimeterType.Location = new System.Drawing.Point(28, 39);
            this.groupSetCalorimeterType.Name = "groupSetCalorimeterType";
            this.groupSetCalorimeterType.ReadOnlyDefault = false;
            this.groupSetCalorimeterType.Size = new System.Drawing.Size(269, 114);
            this.groupSetCalorimeterType.TabIndex = 20;
            this.groupSetCalorimeterType.TabStop = false;
            this.groupSetCalorimeterType.Text = "Set calorimeter type";
            this.groupSetCalorimeterType.Undefined = false;
            this.groupSetCalorimeterType.Value = 0;
            // 
            // radio20mlAmpoule
            // 
            this.radio20mlAmpoule.AutoCheck = false;
            this.radio20mlAmpoule.AutoSize = true;
            this.radio20mlAmpoule.Checked = true;
            this.radio20mlAmpoule.Location = new System.Drawing.Point(11, 89);
            this.radio20mlAmpoule.Name = "radio20mlAmpoule";
            this.radio20mlAmpoule.Readonly = false;
            this.radio20mlAmpoule.Size = new System.Drawing.Size(178, 17);
            this.radio20mlAmpoule.TabIndex = 3;
            this.radio20mlAmpoule.Text = "3226 - 20ml Ampoule calorimeter";
            // 
            // radioFlowMix
            // 
            this.radioFlowMix.AutoCheck = false;
            this.radioFlowMix.AutoSize = true;
            this.radioFlowMix.Checked = true;
            this.radioFlowMix.Location = new System.Drawing.Point(12, 66);
            this.radioFlowMix.Name = "radioFlowMix";
            this.radioFlowMix.Readonly = false;
            this.radioFlowMix.Size = new System.Drawing.Size(152, 17);
            this.radioFlowMix.TabIndex = 2;
            this.radioFlowMix.Text = "3211 - Flow mix calorimeter";
            // 
            // radioFlowThrough
            // 
            this.radioFlowThrough.AutoCheck = false;
            this.radioFlowThrough.AutoSize = true;
            this.radioFlowThrough.Checked = true;
            this.radioFlowThrough.Location = new System.Drawing.Point(12, 43);
            this.radioFlowThrough.Name = "radioFlowThrough";
            this.radioFlowThrough.Readonly = false;
            this.radioFlowThrough.Size = new System.Drawing.Size(173, 17);
            this.radioFlowThrough.TabIndex = 1;
            this.radioFlowThrough.Text = "3210 - Flow through calorimeter";
            // 
            // radioAmpoule
            // 
            this.radioAmpoule.AutoCheck = false;
            this.radioAmpoule.AutoSize = true;
            this.radioAmpoule.Checked = true;
            this.radioAmpoule.Location = new System.Drawing.Point(12, 20);
            this.radioAmpoule.Name = "radioAmpoule";
            this.radioAmpoule.Readonly = false;
            this.radioAmpoule.Size = new System.Drawing.Size(153, 17);
            this.radioAmpoule.TabIndex = 0;
            this.radioAmpoule.Text = "3206 - Ampoule calorimeter";
            // 
            // buttonSetReferenceType
            // 
            this.buttonSetReferenceType.Location = new System.Drawing.Point(304, 182);
            this.buttonSetReferenceType.Name = "buttonSetReferenceType";
            this.buttonSetReferenceType.Size = new System.Drawing.Size(34, 23);
            this.buttonSetReferenceType.TabIndex = 18;
            this.buttonSetReferenceType.Text = "->";
            this.buttonSetReferenceType.Click += new System.EventHandler(this.buttonSetReferenceType_Click);
            // 
            // radioPeltierRussian127
            // 
            this.radioPeltierRussian127.AutoCheck = false;
            this.radioPeltierRussian127.AutoSize = true;
            this.radioPeltierRussian127.Checked = true;
            this.radioPeltierRussian127.Location = new System.Drawing.Point(11, 87);
            this.radioPeltierRussian127.Name = "radioPeltierRussian127";
            this.radioPeltierRussian127.Readonly = false;
            this.radioPeltierRussian127.Size = new System.Drawing.Size(138, 17);
            this.radioPeltierRussian127.TabIndex = 3;
            this.radioPeltierRussian127.Text = "High sensitive, 127 rods";
            // 
            // radioPeltierRussian127Curr
            // 
            this.radioPeltierRussian127Curr.AutoCheck = false;
            this.radioPeltierRussian127Curr.AutoSize = true;
            this.radioPeltierRussian127Curr.Checked = true;
            this.radioPeltierRussian127Curr.Location = new System.Drawing.Point(12, 87);
            this.radioPeltierRussian127Curr.Name = "radioPeltierRussian127Curr";
            this.radioPeltierRussian127Curr.Readonly = true;
            this.radioPeltierRussian127Curr.Size = new System.Drawing.Size(138, 17);
            this.radioPeltierRussian127Curr.TabIndex = 3;
            this.radioPeltierRussian127Curr.Text = "High sensitive, 127 rods";
            // 
            // CalorimeterTypePage
            // 
            this.AutoScaleBaseSize = new System.Drawing.Size(5, 13);
            this.ClientSize = new System.Drawing.Size(776, 394);
            this.Controls.Add(this.label2);
            this.Controls.Add(this.calorimeterSelector);
            this.Controls.Add(this.comboCurrentReferenceType);
            this.Controls.Add(this.label4);
            this.Controls.Add(this.labelSetReferenceType);
            this.Controls.Add(this.comboSetReferenceType);
            this.Controls.Add(this.groupSetCalorimeterType);
            this.Controls.Add(this.groupCurrentPeltierType);
            this.Controls.Add(this.buttonSetReferenceType);
            this.Controls.Add(this.buttonSetPeltierType);
            this.Controls.Add(this.buttonSetCalorimeterType);
            this.Controls.Add(this.groupSetPeltierType);
            this.Controls.Add(this.groupCurrentCalorimeterType);
            this.Name = "CalorimeterTypePage";
            this.Text = "ReferenceTypePage";
            this.groupCurrentPeltierType.ResumeLayout(false);
            this.groupCurrentPeltierType.PerformLayout();
            this.groupSetPeltierType.ResumeLayout(false);
            this.groupSetPeltierType.PerformLayout();
            this.groupCurrentCalorimeterType.ResumeLayout(false);
            this.groupCurrentCalorimeterType.PerformLayout();
            this.groupSetCalorimeterType.ResumeLayout(false);
            this.groupSetCalorimeterType.PerformLayout();
            this.ResumeLayout(false);
            this.PerformLayout();

        }

        /// <summary>
        /// An empty table means the selection has no single calorimeter type, so no reference type
        /// is written.
        /// </summary>
        private void buttonSetReferenceType_Click(object sender, EventArgs e) {
            if (comboSetReferenceType.getEnumConstants().Length == 0)
                return;

            comboSetReferenceType.TransferToDataSet();
        }

        private void calorimeterSelector_SelectionChanged(object sender, EventArgs e) {
            // Reloads all three settings and the reference table for the newly selected channels.
            UpdateValues();
        }

        private void buttonSetCalorimeterType_Click(object sender, EventArgs e) {

            groupSetCalorimeterType.TransferToDataSet();
            // Rerun after writing because a new calorimeter type can switch the reference table
            // between the 4ml and 20ml lists.
            UpdateValues();
        }

        private void buttonSetPeltierType_Click(object sender, EventArgs e) {

            groupSetPeltierType.TransferToDataSet();
        }
    }
}
