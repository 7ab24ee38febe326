/*
 * Hosts a Windows Forms editor for signal stability conditions: a level combo box, a maximum wait
 * edit and three advanced edits for slope, standard deviation and fit window length. The data set
 * being edited is either assigned directly through StabilityData or looked up under DataSetKey in
 * a base data set found by walking up the parent chain. AssignChildValues binds the controls to
 * the data set's values and chooses which are editable. It runs when the handle is created, on
 * show, when the level changes and whenever the data or key is set. For a preset level, the
 * advanced edits show read-only values from the conditions provider instead of the stored ones.
 * Changing Title re-measures the group box caption and shifts the combo box and edits to fit.
 */
using System;
using System.ComponentModel;
using System.Drawing;
using System.Windows.Forms;

namespace GaltaVan.LabAssistant.Experiments.Controllers
{
    public class SignalStabilityControl : System.Windows.Forms.UserControl, GaltaVan.UI.IDisplayStateListener
    {
        /// <summary>
        /// Data set assigned directly; when it is non-null, GetStabilityData returns it and ignores
        /// stabilityDataKey.
        /// </summary>
        private GaltaVan.DataSets.DataSet stabilityData;
        /// <summary>
        /// Key of a child data set inside the base data set; it is used only while stabilityData is
        /// null.
        /// </summary>
        private string stabilityDataKey;
        private const int IndexAdvanced = 3;
        /// <summary>
        /// Pixel width of Title at its last measurement, kept so UpdateControlBounds moves the
        /// combo box by the change in width rather than by the absolute width.
        /// </summary>
        private int currentTitleWidth;
        /// <summary>
        /// Left of maxWaitEdit in this control's coordinates as laid out by the designer;
        /// UpdateControlBounds compares the combo box position with it to choose left or right
        /// alignment of the edits.
        /// </summary>
        private int settingsLeft;
        private System.Windows.Forms.GroupBox groupBox;
        private System.Windows.Forms.Panel advancedPanel;
        private System.Windows.Forms.Label label42;
        private System.Windows.Forms.Label label43;
        private System.Windows.Forms.Label label46;
        /// <summary>
        /// Required designer variable.
        /// </summary>
        private System.ComponentModel.Container components = null;
        /// <summary>
        /// editCtrls and subKeys are parallel arrays, as are advEditCtrls and advSubKeys: control i
        /// is bound to the value under key i.
        /// </summary>
        private GaltaVan.LabAssistant.UI.ISubscriberControl[] editCtrls;
        private GaltaVan.LabAssistant.UI.ISubscriberControl[] advEditCtrls;
        private string[] subKeys;
        private string[] advSubKeys;
        private System.Windows.Forms.Label maxWaitLabel;
        private GaltaVan.LabAssistant.UI.SubscriberEdit advSlopeEdit;
        private GaltaVan.LabAssistant.UI.SubscriberEdit advStdEdit;
        private GaltaVan.LabAssistant.UI.SubscriberEdit advWindowLengthEdit;
        private GaltaVan.LabAssistant.UI.SubscriberComboBox levelComboBox;
        private GaltaVan.LabAssistant.UI.SubscriberEdit maxWaitEdit;

        /// <summary>
        /// Supplies the fixed settings shown for the preset levels; it may be null.
        /// </summary>
        private GaltaVan.LabAssistant.Devices.DeviceTypes.Common.ISignalConditionsProvider	signalConditionsProvider;

        /// <summary>
        /// Backing field for ReadOnly, also read by AssignChildValues to decide whether the
        /// advanced edits and maxWaitEdit are editable.
        /// </summary>
        private bool m_readOnly = false;

        public SignalStabilityControl()
        {
            // This call is required by the Windows.Forms Designer.
            InitializeComponent();

            // The advanced set holds all five controls and the simple set only level and max wait,
            // so both arrays start with levelComboBox; a control added here needs its key at the
            // same index in the matching key array.
            advEditCtrls = new GaltaVan.LabAssistant.UI.ISubscriberControl[5]{levelComboBox,advSlopeEdit,advStdEdit,
                advWindowLengthEdit, maxWaitEdit};
            advSubKeys = new string[5]{"level", "slopeLess", "stdDevLess", "windowLength", "maxWaitDuration"};

            editCtrls = new GaltaVan.LabAssistant.UI.ISubscriberControl[2]{levelComboBox,maxWaitEdit};
            subKeys = new string[2]{"level", "maxWaitDuration"};

            // Each entry pairs a SignalConditionsLevel value, as an int, with its localized text;
            // AssignChildValues casts the stored "level" integer back to that enum.
            levelComboBox.setEnumConstants(new GaltaVan.DataSets.EnumConstant[]{
                new GaltaVan.DataSets.EnumConstant((int) GaltaVan.LabAssistant.Devices.DeviceTypes.Common.SignalConditionsLevel.Loose,
                GaltaVan.LabAssistant.Core.LabAssistantResources.GetDefaultString("loose")),
                new GaltaVan.DataSets.EnumConstant((int) GaltaVan.LabAssistant.Devices.DeviceTypes.Common.SignalConditionsLevel.Medium,
                GaltaVan.LabAssistant.Core.LabAssistantResources.GetDefaultString("medium")),
                new GaltaVan.DataSets.EnumConstant((int) GaltaVan.LabAssistant.Devices.DeviceTypes.Common.SignalConditionsLevel.Tight,
                GaltaVan.LabAssistant.Core.LabAssistantResources.GetDefaultString("tight")),
                new GaltaVan.DataSets.EnumConstant((int) GaltaVan.LabAssistant.Devices.DeviceTypes.Common.SignalConditionsLevel.Advanced,
                GaltaVan.LabAssistant.Core.LabAssistantResources.GetDefaultString("advanced"))});

            // A Graphics for the desktop window (null hWnd) is used because the control has no
            // handle of its own yet during construction.
            Graphics g = Graphics.FromHwnd( IntPtr.Zero );
            try
            {
                // Trailing spaces are measured so this width matches the one UpdateControlBounds
                // measures later with the same format.
                System.Drawing.StringFormat format = new System.Drawing.StringFormat(System.Drawing.StringFormatFlags.MeasureTrailingSpaces);
                currentTitleWidth = (int) g.MeasureString(this.Title, this.Font, 0, format).Width;
                // With the designer layout, maxWaitEdit sits at 222 inside groupBox at 0, so
                // settingsLeft starts at 222.
                this.settingsLeft = GetControlLeft(maxWaitEdit);
            }
            finally
            {
                g.Dispose();
            }
        }

        /// <summary>
        /// Hidden from designer serialization and the property grid; when it is null, preset levels
        /// fall back to default-constructed settings.
        /// </summary>
        [DesignerSerializationVisibility(DesignerSerializationVisibility.Hidden),Browsable(false)]
        public GaltaVan.LabAssistant.Devices.DeviceTypes.Common.ISignalConditionsProvider      SignalConditionsProvider
        {
			get { return signalConditionsProvider; }
			set { signalConditionsProvider = value; }
        }

        /// <summary>
        /// The setter changes only ReadOnlyDefault on the five editors; the ReadOnly and EditColor
        /// values that AssignChildValues sets follow m_readOnly only when that method next runs.
        /// </summary>
        public bool ReadOnly
        {
            get
            {
                return m_readOnly;
            }

            set
            {
                // Setting the same value again does nothing.
                if (value == m_readOnly)
                    return;

                m_readOnly = value;

                this.advSlopeEdit.ReadOnlyDefault = m_readOnly;
                this.advStdEdit.ReadOnlyDefault = m_readOnly;
                this.advWindowLengthEdit.ReadOnlyDefault = m_readOnly;
                this.levelComboBox.ReadOnlyDefault = m_readOnly;
                this.maxWaitEdit.ReadOnlyDefault = m_readOnly;
            }

        }

        /// <summary>
        /// Walks the ancestors starting at the parent, not ctrl itself; for each one it checks the
        /// source controls the tracker reports for it before checking the ancestor itself. The
        /// first data set provider found decides the result and the search stops there: for
        /// example, a plain Panel parent is skipped and an IDataSetProvider grandparent's
        /// getDataSet is returned.
        /// </summary>
        private static GaltaVan.DataSets.DataSet GetBaseDataSet(System.Windows.Forms.Control ctrl)
        {
            for(System.Windows.Forms.Control parent = ctrl.Parent; parent != null; parent = parent.Parent )
            {
                System.Windows.Forms.Control [] sources = GaltaVan.UI.ExtractedControlsTracker.getControlSources( parent );
                if ( sources != null )
                {
                    for( int i = 0; i < sources.Length; i++)
                    {
                        if ( sources[i] is GaltaVan.DataSets.IMultiDataSetProvider)
                        {
                            GaltaVan.DataSets.DataSet[] dataSets = ((GaltaVan.DataSets.IMultiDataSetProvider) sources[i]).GetDataSets();
                            // A multi-provider must expose exactly one data set: more than one
                            // throws, and null or an empty array ends the search with null.
                            if ( dataSets != null && dataSets.Length > 1 )
                                throw new System.InvalidOperationException("Cannot have more than a single base dataset for SignalStabilityControl");
                            else if ( dataSets != null && dataSets.Length == 1 )
                                return dataSets[0];
                            else
                                return null;
                        }
                        else if ( sources[i] is GaltaVan.DataSets.IDataSetProvider)
                        {
                            return ((GaltaVan.DataSets.IDataSetProvider) sources[i]).getDataSet();

                        }
                    }
                }
                // Checked after the tracked sources, so a source control that is a provider takes
                // precedence over the ancestor itself.
                if ( parent is GaltaVan.DataSets.IMultiDataSetProvider)
                {
                    GaltaVan.DataSets.DataSet[] dataSets = ((GaltaVan.DataSets.IMultiDataSetProvider) parent).GetDataSets();
                    if ( dataSets != null && dataSets.Length > 1 )
                        throw new System.InvalidOperationException("Cannot have more than a single base dataset for SignalStabilityControl");
                    else if ( dataSets != null && dataSets.Length == 1 )
                        return dataSets[0];
                    else
                        return null;
                }
                else if ( parent is GaltaVan.DataSets.IDataSetProvider)
                {
                    return ((GaltaVan.DataSets.IDataSetProvider) parent).getDataSet();

                }
            }
            // Reached only when no ancestor, and no source of one, is a provider.
            return null;
        }

        /// <summary>
        /// Returns the directly assigned data set if there is one, otherwise the child under a
        /// non-empty key in the base data set. The result is null when there is no key, no base
        /// data set, or the lookup throws a DataSetException, which is reported through
        /// Unexpected.exception rather than propagated.
        /// </summary>
        private GaltaVan.DataSets.DataSet	GetStabilityData()
        {
            GaltaVan.DataSets.DataSet	result = this.stabilityData;
            if ( result == null && this.stabilityDataKey != null && this.stabilityDataKey.Length > 0 )
            {
                GaltaVan.DataSets.DataSet baseDataSet = SignalStabilityControl.GetBaseDataSet(this);
                if ( baseDataSet != null )
                {
                    try
                    {
                        result = baseDataSet.getDataSet(this.stabilityDataKey);
                    }
                    catch( GaltaVan.DataSets.DataSetException de)
                    {
                        GaltaVan.Util.Unexpected.exception(de);
                    }
                }

            }
            return result;
        }

        /// <summary>
        /// Returns null when the path has no value or the value is not a ReadOnlyFloatValue,
        /// because the as cast yields null.
        /// </summary>
        private string GetUnit(GaltaVan.DataSets.DataSet dataset, string path)
        {
            GaltaVan.DataSets.ReadOnlyFloatValue	f = dataset.getValueWeak(path) as GaltaVan.DataSets.ReadOnlyFloatValue;
            if ( f == null )
                return null;
            return f.Unit;
        }

		/// <summary>
		/// Skipped in the designer so no parent-chain lookup or data access runs at design time.
		/// </summary>
		private void AssignChildValues()
		{
			if (this.DesignMode)
				return;

            GaltaVan.DataSets.DataSet	stabilityDataSet = this.GetStabilityData();
            // Defaults to Advanced so that, with no data set, all five controls are the ones
            // cleared below.
            GaltaVan.LabAssistant.Devices.DeviceTypes.Common.SignalConditionsLevel level = GaltaVan.LabAssistant.Devices.DeviceTypes.Common.SignalConditionsLevel.Advanced;

            GaltaVan.LabAssistant.UI.ISubscriberControl[]	ctrls;
            string[]	keys;
            bool readOnly;
            System.Drawing.Color	advColor;

            if ( stabilityDataSet != null)
            {
                level = (GaltaVan.LabAssistant.Devices.DeviceTypes.Common.SignalConditionsLevel)
                    stabilityDataSet.getRawInteger("level");
                // A preset level binds only level and max wait; the advanced edits are greyed out
                // and filled further down from the provider's settings.
                if ( level != GaltaVan.LabAssistant.Devices.DeviceTypes.Common.SignalConditionsLevel.Advanced )
                {
                    ctrls = editCtrls;
                    keys = subKeys;
                    readOnly = true;
                    advColor = System.Drawing.SystemColors.Control;
                }
                else
                {
                    ctrls = advEditCtrls;
                    keys = advSubKeys;
                    // Under Advanced the three advanced edits are editable unless the whole
                    // control is read-only.
                    if ( this.m_readOnly )
                    {
                        readOnly = true;
                        advColor = System.Drawing.SystemColors.Control;
                    }
                    else
                    {
                        readOnly = false;
                        advColor = System.Drawing.SystemColors.Window;
                    }
                }
            }
            else
            {
                // With no data set, every control gets null values and the advanced edits are
                // read-only.
                ctrls = advEditCtrls;
                keys = advSubKeys;
                readOnly = true;
                advColor = System.Drawing.SystemColors.Control;
            }



            for(int i = 0; i < ctrls.Length; i++)
            {
                // Each control receives a one-element array holding the value under its matching
                // key.
                if ( stabilityDataSet != null )
                {
                    ctrls[i].SetDataSetValues( new GaltaVan.DataSets.Value[]{
                        stabilityDataSet.getValue(keys[i])} );
                }
                else
                {
                    ctrls[i].SetDataSetValues(null);
                }
            }

            this.advSlopeEdit.ReadOnly = readOnly;
            this.advSlopeEdit.EditColor = advColor;
            this.advStdEdit.ReadOnly = readOnly;
            this.advStdEdit.EditColor = advColor;
            this.advWindowLengthEdit.ReadOnly = readOnly;
            this.advWindowLengthEdit.EditColor = advColor;

            // Max wait is editable at every level, so it follows only the control's own read-only
            // flag.
            this.maxWaitEdit.ReadOnly = this.m_readOnly;
            this.maxWaitEdit.EditColor = this.m_readOnly ? System.Drawing.SystemColors.Control : System.Drawing.SystemColors.Window;

            // Builds fresh FloatValue objects from the provider's settings, so the advanced edits
            // display the preset's thresholds without being bound to the stored values. Each value
            // takes its unit from the matching stored value so it is shown in the same unit. For
            // example, at Medium the slope edit shows GetSignalConditionsSettings(Medium).MaxSlope
            // with the unit of "slopeLess".
            if ( stabilityDataSet != null && level != GaltaVan.LabAssistant.Devices.DeviceTypes.Common.SignalConditionsLevel.Advanced)
            {
                GaltaVan.LabAssistant.Devices.DeviceTypes.Common.SignalConditionsSettings	cs;
                if ( this.signalConditionsProvider != null)
                {
				    cs = this.signalConditionsProvider.GetSignalConditionsSettings(level);
                }
                else
                {
                    // Default-constructed settings stand in when no provider has been assigned.
                    cs = new GaltaVan.LabAssistant.Devices.DeviceTypes.Common.SignalConditionsSettings();
                }

				GaltaVan.DataSets.FloatValue	fv = new GaltaVan.DataSets.FloatValue(cs.MaxSlope);
                fv.Unit = this.GetUnit(stabilityDataSet, "slopeLess");
				advSlopeEdit.SetDataSetValue(fv);

				fv = new GaltaVan.DataSets.FloatValue(cs.MaxStdDeviation);
                fv.Unit = this.GetUnit(stabilityDataSet, "stdDevLess");
				advStdEdit.SetDataSetValue(fv);

				fv = new GaltaVan.DataSets.FloatValue(cs.FitWindowLength);
                fv.Unit = this.GetUnit(stabilityDataSet, "windowLength");
				advWindowLengthEdit.SetDataSetValue(fv);
            }
        }

        #region IDisplayStateListener Members

        /// <summary>
        /// Rebinds on show so that values changed while the control was hidden are displayed.
        /// </summary>
        void GaltaVan.UI.IDisplayStateListener.OnShow()
        {
			// Assign child values in case some data set has been changed since
			// we last showed.
            this.AssignChildValues();
        }

        void GaltaVan.UI.IDisplayStateListener.OnHide()
        {
            // Nothing to do.
        }

        #endregion

        /// <summary>
        /// Only the controls in editCtrls, level and max wait, are asked to transfer, whatever the
        /// current level.
        /// </summary>
        public void TransferToDataSet()
        {
            for(int i = 0; i < editCtrls.Length; i++)
            {
                editCtrls[i].TransferToDataSet();
            }
        }

        /// <summary>
        /// The getter returns "" for a null key. The setter rebinds immediately, but while
        /// StabilityData holds a data set the key has no effect.
        /// </summary>
        public string   DataSetKey
        {
            get
            {
                if ( this.stabilityDataKey == null )
                    return "";
                return this.stabilityDataKey;
            }
            set
            {
                this.stabilityDataKey = value;
                this.AssignChildValues();
            }
        }

        [DesignerSerializationVisibility(DesignerSerializationVisibility.Hidden),Browsable(false)]
        public GaltaVan.DataSets.Value    StabilityData
        {
            get
            {
                return this.stabilityData;
            }
            // Clears the key so that clearing StabilityData later does not revive an old lookup;
            // the value must be a DataSet or null, or the cast throws InvalidCastException.
            set
            {
                this.stabilityDataKey = null;
                this.stabilityData = (GaltaVan.DataSets.DataSet) value;
                this.AssignChildValues();
            }
        }

        /// <summary>
        /// Adds the Left of each container up to, but not including, this control; ctrl must be a
        /// descendant of this. For example, advSlopeEdit at 218 in advancedPanel at 4 in groupBox
        /// at 0 gives 222, while levelComboBox, a direct child, gives its own 140.
        /// </summary>
        private int     GetControlLeft(System.Windows.Forms.Control ctrl)
        {
            int	left = ctrl.Left;
            while( ctrl.Parent != this )
            {
                ctrl = ctrl.Parent;
                left += ctrl.Left;
            }

            return left;
        }

        /// <summary>
        /// Inverse of GetControlLeft: it subtracts each container's offset to turn a left in this
        /// control's coordinates into one relative to ctrl's own parent. For example, 222 for
        /// advSlopeEdit becomes 222 - 4 - 0 = 218.
        /// </summary>
        private void     SetControlLeft(System.Windows.Forms.Control ctrl, int left)
        {
            System.Windows.Forms.Control	baseCtrl = ctrl;
            while( ctrl.Parent != this )
            {
                ctrl = ctrl.Parent;
                left -= ctrl.Left;
            }
            baseCtrl.Left = left;
        }

        /// <summary>
        /// Does nothing without a handle; OnHandleCreated calls it again once one exists.
        /// </summary>
        private void  UpdateControlBounds()
        {
            if ( this.IsHandleCreated )
            {
                using( Graphics g = this.CreateGraphics() )
                {
                    System.Drawing.StringFormat	format = new System.Drawing.StringFormat(System.Drawing.StringFormatFlags.MeasureTrailingSpaces);
                    int	titleWidth = (int) g.MeasureString(this.Title, this.Font, 0, format).Width;
                    // The combo box moves right by the growth of the title and shrinks by the same
                    // amount, so its right edge stays put; a title 90 px wider moves it from 140
                    // to 230 and narrows it from 146 to 56.
                    int diff = titleWidth - this.currentTitleWidth;
                    this.levelComboBox.Left += diff;
                    this.levelComboBox.Width -= diff;
                    this.currentTitleWidth = titleWidth;

                    int left = GetControlLeft(levelComboBox);
                    // When the combo box starts at or right of the original settings column, such
                    // as 230 against 222, the edits line up with its left edge and anchor left.
                    if ( left >= this.settingsLeft )
                    {
                        SetControlLeft(advSlopeEdit, left);
                        SetControlLeft(advStdEdit, left);
                        SetControlLeft(advWindowLengthEdit, left);
                        SetControlLeft(maxWaitEdit, left);

                        advSlopeEdit.Anchor = AnchorStyles.Top | AnchorStyles.Left;
                        advStdEdit.Anchor =  AnchorStyles.Top | AnchorStyles.Left;
                        advWindowLengthEdit.Anchor =  AnchorStyles.Top | AnchorStyles.Left;
                        maxWaitEdit.Anchor =  AnchorStyles.Top | AnchorStyles.Left;
                    }
                    else
                    {
                        // Otherwise the edits line up with the combo box's right edge and anchor
                        // right; with the designer layout, baseLeft is 140 + 146 = 286, and each
                        // edit is placed at 286 minus its EditWidth.
                        int baseLeft = left + levelComboBox.Width;
                        SetControlLeft(advSlopeEdit, baseLeft - advSlopeEdit.EditWidth);
                        SetControlLeft(advStdEdit, baseLeft - advStdEdit.EditWidth);
                        SetControlLeft(advWindowLengthEdit, baseLeft- advWindowLengthEdit.EditWidth);
                        SetControlLeft(maxWaitEdit, baseLeft- maxWaitEdit.EditWidth);

                        advSlopeEdit.Anchor = AnchorStyles.Top | AnchorStyles.Right;
                        advStdEdit.Anchor = AnchorStyles.Top | AnchorStyles.Right;
                        advWindowLengthEdit.Anchor = AnchorStyles.Top | AnchorStyles.Right;
                        maxWaitEdit.Anchor = AnchorStyles.Top | AnchorStyles.Right;
                    }

                }
            }
        }

        /// <summary>
        /// Stored as the group box caption; only a real change triggers a new layout.
        /// </summary>
        public string Title
        {
            get
            {
                return this.groupBox.Text;
            }
            set
            {
                if (!string.Equals(value, this.groupBox.Text) )
                {
                    this.groupBox.Text = value;
                    this.UpdateControlBounds();
                }
            }
        }

        /// <summary>
        /// Forwarded to the slope editor and not stored on this control; the other unit and prefix
        /// properties below forward in the same way.
        /// </summary>
        [DefaultValue("")]
        public string WantedSlopeUnit
        {
            get
            {
                return this.advSlopeEdit.WantedUnit;
            }
            set
            {
                this.advSlopeEdit.WantedUnit = value;
            }
        }

        [DefaultValue("")]
        public string WantedStdDevUnit
        {
            get
            {
                return this.advStdEdit.WantedUnit;
            }
            set
            {
                this.advStdEdit.WantedUnit = value;
            }
        }

        [DefaultValue("")]
        public string DefaultSlopePrefix
        {
            get
            {
                return this.advSlopeEdit.DefaultPrefix;
            }
            set
            {
                this.advSlopeEdit.DefaultPrefix = value;
            }
        }

        [DefaultValue("")]
        public string DefaultStdDevPrefix
        {
            get
            {
                return this.advStdEdit.DefaultPrefix;
            }
            set
            {
                this.advStdEdit.DefaultPrefix = value;
            }
        }

        /// <summary>
        /// The base handler is called first, so handle-created event subscribers are raised.
        /// </summary>
        protected override void OnHandleCreated(EventArgs e)
        {
            // The base call runs first so handle-created subscribers are raised;
            // UpdateControlBounds needs the handle, and the values are bound after the layout.
            base.OnHandleCreated(e);
            this.UpdateControlBounds();
            this.AssignChildValues();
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

        #region Component Designer generated code
        /// <summary>
        /// Required method for Designer support - do not modify
        /// the contents of this method with the code editor.
        /// </summary>
        private void InitializeComponent()
        {
            this.groupBox = new System.Windows.Forms.GroupBox();
            this.maxWaitEdit = new GaltaVan.LabAssistant.UI.SubscriberEdit();
            this.advancedPanel = new System.Windows.Forms.Panel();
            this.label42 = new System.Windows.Forms.Label();
            this.label43 = new System.Windows.Forms.Label();
            this.label46 = new System.Windows.Forms.Label();
            this.advSlopeEdit = new GaltaVan.LabAssistant.UI.SubscriberEdit();
            this.advWindowLengthEdit = new GaltaVan.LabAssistant.UI.SubscriberEdit();
            this.advStdEdit = new GaltaVan.LabAssistant.UI.SubscriberEdit();
            this.maxWaitLabel = new System.Windows.Forms.Label();
            this.levelComboBox = new GaltaVan.LabAssistant.UI.SubscriberComboBox();
            this.groupBox.SuspendLayout();
            this.advancedPanel.SuspendLayout();
            this.SuspendLayout();
            this.groupBox.Anchor = ((AnchorStyles)(((AnchorStyles.Top | AnchorStyles.Left)
                | AnchorStyles.Right)));
            this.groupBox.Controls.Add(this.maxWaitEdit);
            this.groupBox.Controls.Add(this.advancedPanel);
            this.groupBox.Controls.Add(this.maxWaitLabel);
            this.groupBox.Location = new System.Drawing.Point(0, 4);
            this.groupBox.Name = "groupBox";
            this.groupBox.Size = new System.Drawing.Size(334, 134);
            this.groupBox.TabIndex = 46;
            this.groupBox.TabStop = false;
            this.groupBox.Text = "Signal stability conditions:";
            // 
            // maxWaitEdit
            // 
            this.maxWaitEdit.BackColor = System.Drawing.Color.Transparent;
            this.maxWaitEdit.DataSetKey = null;
            this.maxWaitEdit.Format = "## h ## m";
            this.maxWaitEdit.Location = new System.Drawing.Point(222, 106);
            this.maxWaitEdit.Name = "maxWaitEdit";
            this.maxWaitEdit.ReadOnlyDefault = false;
			this.maxWaitEdit.ParsePrefix = false;
			this.maxWaitEdit.ParseRelativeTime = true;
            this.maxWaitEdit.Size = new System.Drawing.Size(66, 20);
            this.maxWaitEdit.TabIndex = 46;
            this.maxWaitEdit.TabStop = false;
            this.maxWaitEdit.ValueTransfer = GaltaVan.LabAssistant.UI.ValueTransfer.OnValueChange;
            this.advancedPanel.Anchor = ((AnchorStyles)(((AnchorStyles.Top | AnchorStyles.Left)
                | AnchorStyles.Right)));
            this.advancedPanel.Controls.Add(this.label42);
            this.advancedPanel.Controls.Add(this.label43);
            this.advancedPanel.Controls.Add(this.label46);
            this.advancedPanel.Controls.Add(this.advSlopeEdit);
            this.advancedPanel.Controls.Add(this.advWindowLengthEdit);
            this.advancedPanel.Controls.Add(this.advStdEdit);
            this.advancedPanel.Location = new System.Drawing.Point(4, 22);
            this.advancedPanel.Name = "advancedPanel";
            this.advancedPanel.Size = new System.Drawing.Size(326, 78);
            this.advancedPanel.TabIndex = 45;
            this.label42.Location = new System.Drawing.Point(28, 31);
            this.label42.Name = "label42";
            this.label42.Size = new System.Drawing.Size(180, 23);
            this.label42.TabIndex = 55;
            this.label42.Text = "Standard dev. less than:";
            this.label43.Location = new System.Drawing.Point(28, 5);
            this.label43.Name = "label43";
            this.label43.Size = new System.Drawing.Size(184, 23);
            this.label43.TabIndex = 54;
            this.label43.Text = "Absolute value of slope is less than:";
            this.label46.Location = new System.Drawing.Point(28, 57);
            this.label46.Name = "label46";
            this.label46.Size = new System.Drawing.Size(176, 14);
            this.label46.TabIndex = 52;
            this.label46.Text = "Window length of linear fit:";
            // 
            // advSlopeEdit
            // 
            this.advSlopeEdit.BackColor = System.Drawing.Color.Transparent;
            this.advSlopeEdit.DataSetKey = null;
            this.advSlopeEdit.EditColor = System.Drawing.SystemColors.Window;
            this.advSlopeEdit.Format = "#.###";
            this.advSlopeEdit.Location = new System.Drawing.Point(218, 3);
            this.advSlopeEdit.Name = "advSlopeEdit";
            this.advSlopeEdit.ReadOnlyDefault = false;
            this.advSlopeEdit.Size = new System.Drawing.Size(66, 20);
            this.advSlopeEdit.TabIndex = 56;
            this.advSlopeEdit.TabStop = false;
            this.advSlopeEdit.UsePrefix = true;
            this.advSlopeEdit.ValueTransfer = GaltaVan.LabAssistant.UI.ValueTransfer.OnValueChange;
            // 
            // advWindowLengthEdit
            // 
            this.advWindowLengthEdit.BackColor = System.Drawing.Color.Transparent;
            this.advWindowLengthEdit.DataSetKey = null;
            this.advWindowLengthEdit.EditColor = System.Drawing.SystemColors.Window;
            this.advWindowLengthEdit.Format = "## h ## m ## s";
            this.advWindowLengthEdit.Location = new System.Drawing.Point(218, 54);
            this.advWindowLengthEdit.Name = "advWindowLengthEdit";
            this.advWindowLengthEdit.ReadOnlyDefault = false;
			this.advWindowLengthEdit.ParsePrefix = false;
			this.advWindowLengthEdit.ParseRelativeTime = true;
            this.advWindowLengthEdit.Size = new System.Drawing.Size(66, 20);
            this.advWindowLengthEdit.TabIndex = 61;
            this.advWindowLengthEdit.TabStop = false;
            this.advWindowLengthEdit.ValueTransfer = GaltaVan.LabAssistant.UI.ValueTransfer.OnValueChange;
            // 
            // advStdEdit
            // 
            this.advStdEdit.BackColor = System.Drawing.Color.Transparent;
            this.advStdEdit.DataSetKey = null;
            this.advStdEdit.EditColor = System.Drawing.SystemColors.Window;
            this.advStdEdit.Format = "#.###";
            this.advStdEdit.Location = new System.Drawing.Point(218, 28);
            this.advStdEdit.Name = "advStdEdit";
            this.advStdEdit.ReadOnlyDefault = false;
            this.advStdEdit.Size = new System.Drawing.Size(66, 20);
            this.advStdEdit.TabIndex = 57;
            this.advStdEdit.TabStop = false;
            this.advStdEdit.UsePrefix = true;
            this.advStdEdit.ValueTransfer = GaltaVan.LabAssistant.UI.ValueTransfer.OnValueChange;
            // 
            // maxWaitLabel
            // 
            this.maxWaitLabel.Location = new System.Drawing.Point(12, 106);
            this.maxWaitLabel.Name = "maxWaitLabel";
            this.maxWaitLabel.Size = new System.Drawing.Size(211, 23);
            this.maxWaitLabel.TabIndex = 43;
            this.maxWaitLabel.Text = "Maximum time to wait for signal stability:";
            // 
            // levelComboBox
            // 
            this.levelComboBox.Anchor = ((System.Windows.Forms.AnchorStyles)(((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Left) 
                        | System.Windows.Forms.AnchorStyles.Right)));
            this.levelComboBox.DataSetKey = null;
            this.levelComboBox.DropDownStyle = System.Windows.Forms.ComboBoxStyle.DropDownList;
            this.levelComboBox.IntValue = -1;
            this.levelComboBox.Location = new System.Drawing.Point(140, 0);
            this.levelComboBox.Name = "levelComboBox";
            this.levelComboBox.ReadOnlyDefault = false;
            this.levelComboBox.Size = new System.Drawing.Size(146, 21);
            this.levelComboBox.TabIndex = 46;
            this.levelComboBox.Undefined = false;
            this.levelComboBox.Value = "-1";
            this.levelComboBox.ValueTransfer = GaltaVan.LabAssistant.UI.ValueTransfer.Immediate;
            this.levelComboBox.WantReturn = false;
            this.levelComboBox.SelectedIndexChanged += new System.EventHandler(this.levelComboBox_SelectedIndexChanged);
            this.Controls.Add(this.levelComboBox);
            this.Controls.Add(this.groupBox);
            this.Name = "SignalStabilityControl";
            this.Size = new System.Drawing.Size(334, 138);
            this.groupBox.ResumeLayout(false);
            this.advancedPanel.ResumeLayout(false);
            this.ResumeLayout(false);

        }
		#endregion

		/// <summary>
		/// Rebinding on a level change switches between the simple and advanced control sets and
		/// their read-only state.
		/// </summary>
		private void levelComboBox_SelectedIndexChanged(object sender, System.EventArgs e)
		{
            this.AssignChildValues();
        }
    }
}
