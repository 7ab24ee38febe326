/*
 * A user control for editing the appearance of one or more layout boxes. It reads and writes the
 * "appearance.*" values that the given data sets share, and it draws a preview box from them.
 * SetDataSets installs the sets and refreshes the designer-bound subscriber controls, the enable
 * states, the preview and the two track bars. OnShow and OnHide attach and detach a ValueChanged
 * handler on every set. While the control is shown, each data change rebuilds the preview and
 * raises PropertyChanged. The track bars are not bound by the designer, so their values are
 * converted between ticks and data units by hand.
 */
using System;
using System.Drawing;
using System.ComponentModel;
using System.Windows.Forms;

using GaltaVan.Drawing;
using GaltaVan.DataSets;
using GaltaVan.LabAssistant.Core;
using GaltaVan.LabAssistant.UI;
using GaltaVan.LabAssistant.Analysis;
using GaltaVan.LabAssistant.DataSets;
using GaltaVan.UI;
using GaltaVan.Util;

namespace GaltaVan.LabAssistant.Report
{
    public class BoxPropertiesControl : System.Windows.Forms.UserControl, IMultiDataSetProvider, IDisplayStateListener
    {
        /// <summary>
        /// Millimetres of shadow per shadowOffsetPicker tick, so tick 6 writes a shadow length of
        /// 3.0.
        /// </summary>
        private const double ShadowLengthPerTick = 0.5;
        /// <summary>
        /// Corner-radius units per cornerRadiusPicker tick, so tick 4 writes a radius of 8.
        /// </summary>
        private const double CornerRadiusPerTick = 2;
        
        #region -- Event handling --

        /// <summary>
        /// Forwarded straight to the preview control, so handlers attach to boxPreviewControl
        /// rather than to this control.
        /// </summary>
        public event PaintInteriorHandler PaintInterior
        {
            add { this.boxPreviewControl.PaintInterior += value; }
            remove { this.boxPreviewControl.PaintInterior -= value; }
        }

        public event PaintInteriorShadowHandler PaintInteriorShadow
        {
            add { this.boxPreviewControl.PaintInteriorShadow += value; }
            remove { this.boxPreviewControl.PaintInteriorShadow -= value; }
        }

        /// <summary>
        /// Raised after any subscribed data set reports a value change, once the preview has been
        /// rebuilt.
        /// </summary>
        public event EventHandler PropertyChanged;
        #endregion

        /// <summary>
        /// Starts as an empty array so that the loops in the helpers do nothing before SetDataSets
        /// is called.
        /// </summary>
        private DataSet[] dataSets = new DataSet[0];
        private DataSet[] appearanceDataSets = new DataSet[0];
        LineWidthPicker edgeWidthPicker;
        Label label33;
        private Panel panel1;
        private SubscriberColorPicker backgroundColorPicker;
        private SubscriberCheckbox opaqueBackgroundCheckbox;
        private TrackBar cornerRadiusPicker;
        private SubscriberCheckbox hasRoundCornersCheckbox;
        private TrackBar shadowOffsetPicker;
        private SubscriberCheckbox hasShadowCheckbox;
        private SubscriberCheckbox drawEdgeCheckbox;
        private SubscriberColorPicker edgeColorPicker;
        BoxPreviewControl boxPreviewControl;
        private Container components;
        /// <summary>
        /// When Valid, replaces the interior width used for the preview. GetExtent adds the element
        /// margin on both sides.
        /// </summary>
        private DoubleEx interiorHorzExtentOverride;
        private DoubleEx interiorVertExtentOverride;
        /// <summary>
        /// True while the ValueChanged handler is attached. SetDataSets uses it to decide whether
        /// to move the subscription to the new sets.
        /// </summary>
        private bool isSubscribing;
        /// <summary>
        /// Set while TransferToControls writes track bar values. The Scroll handlers return early
        /// while it is set.
        /// </summary>
        private bool isSetting;
        
        public BoxPropertiesControl()
        {
            // This call is required by the Windows.Forms Designer.
            InitializeComponent();
            // The line width picker works in millimetres, which matches the extents and margins
            // used elsewhere in this control.
            edgeWidthPicker.WidthDataUnit = LengthUnit.Mm;
        }

        public static DataSet GetLayoutBoxData(LayoutBox layoutBox)
        {
            // The Info is detached for the conversion and then restored, so the returned data set
            // is built without it and the box ends up unchanged.
            LayoutObjectInfo info = layoutBox.Info;
            layoutBox.SetInfo(null);
            DataSet dataSet = ((DataSetStreamable)layoutBox).toDataSet();
            layoutBox.SetInfo(info);
            return dataSet;
        }

        public static void UpdateLayoutBox(LayoutBox layoutBox, DataSet newData)
        {
            // Only the appearance is replaced. The other properties of the box keep their current
            // values.
            layoutBox.appearance = BoxAppearance.parseBoxAppearance(newData.getDataSet("appearance"));
        }

        /// <summary>
        /// Invalidates the preview area.
        /// </summary>
        public void InvalidatePreview()
        {
            this.boxPreviewControl.Invalidate();
        }

        void UpdateEnable()
        {
            // Indeterminate, as with mixed values across sets, counts as off for enabling
            // purposes.
            bool bgEnable = opaqueBackgroundCheckbox.CheckState == CheckState.Checked;
            backgroundColorPicker.Enabled = bgEnable;

            bool drawEdge = drawEdgeCheckbox.CheckState == CheckState.Checked;
            edgeColorPicker.Enabled = drawEdge;
            edgeWidthPicker.Enabled = drawEdge;

            bool hasShadow = hasShadowCheckbox.CheckState == CheckState.Checked;
            shadowOffsetPicker.Enabled = hasShadow;

            // The rounded-corner option can be enabled only when a background or an edge is drawn.
            // Its slider also requires the option to be checked.
            bool roundCornersCanEnable = bgEnable || drawEdge;
            hasRoundCornersCheckbox.Enabled = roundCornersCanEnable;

            bool roundCornersEnable = 
                hasRoundCornersCheckbox.CheckState == CheckState.Checked && roundCornersCanEnable;
            cornerRadiusPicker.Enabled = roundCornersEnable;
        }

        void TransferToControls()
        {
            isSetting = true;

            DoubleEx shadowOffsetDE = DataSetUtil.GetCommonFloat(dataSets, "appearance.shadowLength");
            if (shadowOffsetDE.Valid)
            {
                // Inverse of shadowOffsetPicker_Scroll: a common shadow length of 3.0 gives 6
                // ticks. The result is clamped to the track bar range before it is rounded. When
                // the sets disagree, the slider is left where it was.
                double fShadowOffset = shadowOffsetDE.Value / 0.5;
                fShadowOffset = DoubleUtilities.clamp
                    (fShadowOffset, shadowOffsetPicker.Minimum, shadowOffsetPicker.Maximum);
                shadowOffsetPicker.Value = DoubleUtilities.Round (fShadowOffset);
            }

            IntEx cornerRadiusEx = DataSetUtil.GetCommonInt(dataSets, "appearance.cornerRadius");
            if (cornerRadiusEx.Valid)
            {
                // Inverse of cornerRadiusPicker_Scroll: a common radius of 8 gives tick 4. The
                // result is clamped to the slider range.
                double fCornerRadius = cornerRadiusEx.Value / 2.0;
                fCornerRadius = DoubleUtilities.clamp
                    (fCornerRadius, cornerRadiusPicker.Minimum, cornerRadiusPicker.Maximum);
                cornerRadiusPicker.Value = DoubleUtilities.Round (fCornerRadius);
            }
            isSetting = false;
        }
        
        enum BoxType { PaperSpace, PlotSpace, Undefined }
        /// <summary>
        /// Classifies a set by its heritage names. Any type other than these two is reported as
        /// Undefined.
        /// </summary>
        BoxType GetBoxType(DataSet dataSet)
        {
            Heritage heritage = dataSet.getHeritage();
            if (heritage.isInstanceOf("PaperSpaceLayoutBox"))
                return BoxType.PaperSpace;
            else if (heritage.isInstanceOf("PlotSpaceLayoutBox"))
                return BoxType.PlotSpace;
            else
                return BoxType.Undefined;
        }

        /// <summary>
        /// Returns the shared type, or Undefined if the sets differ or there are no sets.
        /// </summary>
        BoxType GetCommonBoxType()
        {
            BoxType commonBoxType = BoxType.Undefined;
            for (int i = 0; i<dataSets.Length; i++)
            {
                BoxType boxType = GetBoxType(dataSets[i]);
                if (i == 0)
                    commonBoxType = boxType;
                else if (commonBoxType != boxType)
                    return BoxType.Undefined;
            }
            return commonBoxType;
        }

        double GetElementMargin()
        {
            // The margin starts at the interactor's edge margin. Half the edge width is added when
            // every set has an edge of one common width, so width 1.0 adds 0.5. The radius times
            // CornerRadiusMargin is added when all sets have rounded corners with one common
            // radius.
            double margin = LayoutBoxInteractor.EdgeMargin;
            BooleanEx hasEdge = DataSetUtil.GetCommonBool(dataSets, "appearance.hasEdge");
            if (hasEdge.Valid && hasEdge.Value)
            {
                DoubleEx lineWidthEx = DataSetUtil.GetCommonFloat (dataSets, "appearance.edgePen.width");
                if (lineWidthEx.Valid)
                {
                    double lineWidth = lineWidthEx.Value;
                    margin += (lineWidth + 0) / 2;
                }
            }

            BooleanEx hasRoundedCorners =
                DataSetUtil.GetCommonBool(dataSets, "appearance.hasRoundedCorners");
            if (hasRoundedCorners.Valid && hasRoundedCorners.Value)
            {
                IntEx cornerRadiusEx =
                    DataSetUtil.GetCommonInt(dataSets, "appearance.cornerRadius");

                if (cornerRadiusEx.Valid)
                {
                    double cornerRadius = cornerRadiusEx.Value;
                    margin += cornerRadius * LayoutBoxInteractor.CornerRadiusMargin;
                }
            }
            return margin;
        }

        /// <summary>
        /// Sets an overriding horizontal interior extent (that is, not including margin.)
        ///  Used in Canvas tabs.
        /// </summary>
        /// <param name="interiorHorzExtent">Horizontal interior box extent, in mm.</param>
        internal void SetInteriorHorzExtentOverride(float interiorHorzExtent)
        {
            interiorHorzExtentOverride = interiorHorzExtent;
            UpdatePreview();
        }

        /// <summary>
        /// Sets an overriding vertical interior extent (that is, not including margin.)
        ///  Used in Canvas tabs.
        /// </summary>
        /// <param name="interiorVertExtent">Vertical interior box extent, in mm.</param>
        internal void SetInteriorVertExtentOverride(float interiorVertExtent)
        {
            interiorVertExtentOverride = interiorVertExtent;
            UpdatePreview();
        }

        /// <summary>
        /// Sets an overriding interior extent (that is, not including margin.)
        ///  Used in Canvas tabs.
        /// </summary>
        /// <param name="interiorExtent">Interior box extent, in mm.</param>
        internal void SetInteriorExtentOverride(SizeF interiorExtent)
        {
            SetInteriorHorzExtentOverride(interiorExtent.Width);
            SetInteriorVertExtentOverride(interiorExtent.Height);
        }

        /// <summary>
        /// Uses the first set that has a usable extent: the current extent of a paper-space box, or
        /// the logical extent of a plot-space box without its own plot-space extent. Plot-space
        /// boxes with their own extent are skipped. With no usable set, for example no sets at all,
        /// it falls back to 20 by 10. An Undefined type throws.
        /// </summary>
        private PointDEx GetExtent_()
        {
            for (int i = 0; i<dataSets.Length; i++)
            {
                DataSet dataSet = dataSets[i];
                BoxType type = GetBoxType(dataSet);
                switch (type)
                {
                    case BoxType.PaperSpace:
                        return ReportDataSetUtil.parsePoint(dataSet.getDataSet("currentExtent"));
                    case BoxType.PlotSpace:
                        if (!dataSet.getRawBoolean("hasPlotSpaceExtent"))
                        {
                            return ReportDataSetUtil.parsePoint(dataSet.getDataSet("logicalExtent"));
                        }
                        break;
                    default:
                        throw new InternalErrorException("Unknown BoxType?");
                }
            }
            return new PointDEx (20, 10);
        }

        private PointDEx GetExtent()
        {
            PointDEx extent = GetExtent_();

            // The override is an interior size, so the margin is added on both sides. An override
            // of 30 with a margin of 2 gives an outer width of 34.
            if (interiorHorzExtentOverride.Valid)
            {
                double margin = GetElementMargin();
                extent = new PointDEx(interiorHorzExtentOverride.Value + margin * 2, extent.Y);
            }

            if (interiorVertExtentOverride.Valid)
            {
                double margin = GetElementMargin();
                extent = new PointDEx(extent.X, interiorVertExtentOverride.Value + margin * 2);
            }
            return extent;
        }


        /// <summary>
        /// Builds a new paper-space box from the shared values only, whatever the real box type is,
        /// and hands it to the preview. Values that differ between sets fall back to the defaults
        /// of a new BoxAppearance or to the fallbacks below.
        /// </summary>
        void UpdatePreview()
        {
            PointDEx extent = GetExtent();

            PaperSpaceLayoutBox layoutBox = new PaperSpaceLayoutBox();
            layoutBox.currentExtent = new PointD(extent.X, extent.Y);

            layoutBox.appearance = new BoxAppearance();

            BooleanEx hasFillColorEx =
                DataSetUtil.GetCommonBool(dataSets, "appearance.isOpaque");
            IntEx fillColorEx =
                DataSetUtil.GetCommonInt(dataSets, "appearance.fillColor");

            // The preview is opaque only when every set is opaque and all sets share one fill
            // colour. White is used as the fill when the colours differ.
            layoutBox.appearance.isOpaque =
                hasFillColorEx.Valid && hasFillColorEx.Value && fillColorEx.Valid;

            layoutBox.appearance.fillColor = fillColorEx.Valid ?
                Color.FromArgb(fillColorEx.Value) : Color.White;

            DoubleEx edgePenWidthEx =
                DataSetUtil.GetCommonFloat(dataSets, "appearance.edgePen.width");
            IntEx  edgePenColorEx =
                (IntEx)
                DataSetUtil.GetCommonIntEx(dataSets, "appearance.edgePen.color");

            // An edge pen is built only when all sets share a width. Black is used when the
            // colours differ.
            if (edgePenWidthEx.Valid)
            {
                Color edgePenColor = Color.Black;
                if (edgePenColorEx.Valid)
                {
                    edgePenColor = Color.FromArgb(edgePenColorEx.Value);
                }
                layoutBox.appearance.edgePen = new PenInfo
                    (edgePenColor, (float)edgePenWidthEx.Value);
            }

            BooleanEx hasEdgeEx = DataSetUtil.GetCommonBool(dataSets, "appearance.hasEdge");
            layoutBox.appearance.hasEdge = hasEdgeEx.Valid && hasEdgeEx.Value;

            BooleanEx hasShadowEx = DataSetUtil.GetCommonBool(dataSets, "appearance.hasShadow");
            DoubleEx shadowLengthEx = DataSetUtil.GetCommonFloat(dataSets, "appearance.shadowLength");
            // The shadow and corner settings are copied only when both the flag and its size are
            // common to all sets. Otherwise the new appearance keeps its defaults.
            if (hasShadowEx.Valid && shadowLengthEx.Valid)
            {
                layoutBox.appearance.hasShadow = hasShadowEx.Value;
                layoutBox.appearance.shadowLength = shadowLengthEx.Value;
            }

            BooleanEx hasRoundedCornersEx =
                DataSetUtil.GetCommonBool(dataSets, "appearance.hasRoundedCorners");
            IntEx cornerRadiusEx =
                DataSetUtil.GetCommonInt(dataSets, "appearance.cornerRadius");

            if (hasRoundedCornersEx.Valid && cornerRadiusEx.Valid)
            {
                layoutBox.appearance.hasRoundedCorners = hasRoundedCornersEx.Value;
                layoutBox.appearance.cornerRadius = cornerRadiusEx.Value;
            }
            
            boxPreviewControl.LayoutBox = layoutBox;
        }

        /// <summary>
        /// Depth-first walk over the child controls, telling each subscriber control to re-read its
        /// value from the data sets.
        /// </summary>
        void UpdateDataSetsRecursive(Control ctrl)
        {
            if (ctrl is ISubscriberControl)
                ((ISubscriberControl)ctrl).FetchValues();

            for (int i = 0; i<ctrl.Controls.Count; i++)
            {
                UpdateDataSetsRecursive(ctrl.Controls[i]);
            }
        }

        /// <summary>
        /// The handler is removed from the old sets before the array is replaced, and attached to
        /// the new sets only if it was attached before. UpdateEnable runs after the subscriber
        /// controls have fetched their values, because it reads their check states.
        /// </summary>
        internal void SetDataSets(DataSet[] dataSets)
        {
            bool isSubscribed = this.isSubscribing;
            if (isSubscribed)
                Unsubscribe();
            this.dataSets = dataSets;
            UpdateDataSetsRecursive(this);
            
            UpdateEnable();            
            UpdatePreview();
            TransferToControls();

            if (isSubscribed)
                Subscribe();
        }

        public DataSet[] GetDataSets()
        {
            return dataSets;
        }

        void Subscribe()
        {
            for (int i = 0; i<this.dataSets.Length; i++)
            {
                // Each set gets the handler through AddMainThread, so every set's changes reach
                // dataSets_ValueChanged.
                this.dataSets[i].ValueChanged.AddMainThread
                    (new ValueChangedEventHandler(this.dataSets_ValueChanged));
            }
            this.isSubscribing = true;
        }

        void Unsubscribe()
        {
            for (int i = 0; i<this.dataSets.Length; i++)
            {
                // Removes the handler from the sets currently in the array. This is why
                // SetDataSets unsubscribes before it swaps the array.
                this.dataSets[i].ValueChanged.Remove
                    (new ValueChangedEventHandler(this.dataSets_ValueChanged));
            }
            this.isSubscribing = false;
        }

        /// <summary>
        /// Showing refreshes enable states, preview and sliders before subscribing. Changes made
        /// while the control was hidden therefore appear here.
        /// </summary>
        void IDisplayStateListener.OnShow()
        {
            UpdateEnable();
            UpdatePreview();
            TransferToControls();
            Subscribe();
        }

        /// <summary>
        /// While hidden, data changes no longer rebuild the preview or raise PropertyChanged.
        /// </summary>
        void IDisplayStateListener.OnHide()
        {
            Unsubscribe();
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

		#region Component Designer generated code
        /// <summary>
        /// Required method for Designer support - do not modify
        /// the contents of this method with the code editor.
        /// </summary>
        private void InitializeComponent()
        {
            this.edgeWidthPicker = new GaltaVan.LabAssistant.UI.LineWidthPicker();
            this.label33 = new System.Windows.Forms.Label();
            this.panel1 = new System.Windows.Forms.Panel();
            this.boxPreviewControl = new GaltaVan.LabAssistant.Report.BoxPreviewControl();
            this.backgroundColorPicker = new GaltaVan.LabAssistant.UI.SubscriberColorPicker();
            this.opaqueBackgroundCheckbox = new GaltaVan.LabAssistant.UI.SubscriberCheckbox();
            this.cornerRadiusPicker = new System.Windows.Forms.TrackBar();
            this.hasRoundCornersCheckbox = new GaltaVan.LabAssistant.UI.SubscriberCheckbox();
            this.shadowOffsetPicker = new System.Windows.Forms.TrackBar();
            this.hasShadowCheckbox = new GaltaVan.LabAssistant.UI.SubscriberCheckbox();
            this.drawEdgeCheckbox = new GaltaVan.LabAssistant.UI.SubscriberCheckbox();
            this.edgeColorPicker = new GaltaVan.LabAssistant.UI.SubscriberColorPicker();
            this.panel1.SuspendLayout();
            ((System.ComponentModel.ISupportInitialize)(this.cornerRadiusPicker)).BeginInit();
            ((System.ComponentModel.ISupportInitialize)(this.shadowOffsetPicker)).BeginInit();
            this.SuspendLayout();
            // 
            // edgeWidthPicker
            // 
            this.edgeWidthPicker.DataSetKey = "appearance.edgePen.width";
            this.edgeWidthPicker.Location = new System.Drawing.Point(174, 76);
            this.edgeWidthPicker.Name = "edgeWidthPicker";
            this.edgeWidthPicker.Size = new System.Drawing.Size(112, 21);
            this.edgeWidthPicker.Subscribe = true;
            this.edgeWidthPicker.TabIndex = 24;
            this.edgeWidthPicker.ValueTransfer = GaltaVan.LabAssistant.UI.ValueTransfer.Data;
            // 
            // label33
            // 
            this.label33.Location = new System.Drawing.Point(348, 16);
            this.label33.Name = "label33";
            this.label33.Size = new System.Drawing.Size(122, 14);
            this.label33.TabIndex = 23;
            this.label33.Text = "Preview:";
            // 
            // panel1
            // 
            this.panel1.Anchor = ((System.Windows.Forms.AnchorStyles)((((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Bottom) 
            | System.Windows.Forms.AnchorStyles.Left) 
            | System.Windows.Forms.AnchorStyles.Right)));
            this.panel1.BorderStyle = System.Windows.Forms.BorderStyle.Fixed3D;
            this.panel1.Controls.Add(this.boxPreviewControl);
            this.panel1.Location = new System.Drawing.Point(348, 34);
            this.panel1.Name = "panel1";
            this.panel1.Size = new System.Drawing.Size(142, 142);
            this.panel1.TabIndex = 22;
            this.panel1.Text = "panel1";
            // 
            // boxPreviewControl
            // 
            this.boxPreviewControl.Dock = System.Windows.Forms.DockStyle.Fill;
            this.boxPreviewControl.Location = new System.Drawing.Point(0, 0);
            this.boxPreviewControl.Name = "boxPreviewControl";
            this.boxPreviewControl.Size = new System.Drawing.Size(138, 138);
            this.boxPreviewControl.TabIndex = 0;
            // 
            // backgroundColorPicker
            // 
            this.backgroundColorPicker.BackColor = System.Drawing.SystemColors.Window;
            this.backgroundColorPicker.BorderStyle = GaltaVan.UI.ControlBorderStyle.AxisShaded;
            this.backgroundColorPicker.Color = System.Drawing.Color.White;
            this.backgroundColorPicker.DataSetKey = "appearance.fillColor";
            this.backgroundColorPicker.Location = new System.Drawing.Point(174, 14);
            this.backgroundColorPicker.Name = "backgroundColorPicker";
            this.backgroundColorPicker.Size = new System.Drawing.Size(112, 21);
            this.backgroundColorPicker.TabIndex = 21;
            this.backgroundColorPicker.Text = "subscriberColorPicker1";
            this.backgroundColorPicker.Undefined = false;
            this.backgroundColorPicker.ValueTransfer = GaltaVan.LabAssistant.UI.ValueTransfer.Data;
            // 
            // opaqueBackgroundCheckbox
            // 
            this.opaqueBackgroundCheckbox.DataSetKey = "appearance.isOpaque";
            this.opaqueBackgroundCheckbox.Location = new System.Drawing.Point(14, 14);
            this.opaqueBackgroundCheckbox.Name = "opaqueBackgroundCheckbox";
            this.opaqueBackgroundCheckbox.Size = new System.Drawing.Size(126, 23);
            this.opaqueBackgroundCheckbox.TabIndex = 20;
            this.opaqueBackgroundCheckbox.Text = "Opaque background";
            this.opaqueBackgroundCheckbox.Undefined = false;
            this.opaqueBackgroundCheckbox.ValueTransfer = GaltaVan.LabAssistant.UI.ValueTransfer.Data;
            this.opaqueBackgroundCheckbox.CheckedChanged += new System.EventHandler(this.opaqueBackgroundCheckbox_CheckedChanged);
            // 
            // cornerRadiusPicker
            // 
            this.cornerRadiusPicker.Location = new System.Drawing.Point(168, 142);
            this.cornerRadiusPicker.Name = "cornerRadiusPicker";
            this.cornerRadiusPicker.Size = new System.Drawing.Size(120, 45);
            this.cornerRadiusPicker.TabIndex = 19;
            this.cornerRadiusPicker.Text = "trackBar2";
            this.cornerRadiusPicker.Scroll += new System.EventHandler(this.cornerRadiusPicker_Scroll);
            // 
            // hasRoundCornersCheckbox
            // 
            this.hasRoundCornersCheckbox.DataSetKey = "appearance.hasRoundedCorners";
            this.hasRoundCornersCheckbox.Location = new System.Drawing.Point(14, 142);
            this.hasRoundCornersCheckbox.Name = "hasRoundCornersCheckbox";
            this.hasRoundCornersCheckbox.Size = new System.Drawing.Size(114, 23);
            this.hasRoundCornersCheckbox.TabIndex = 18;
            this.hasRoundCornersCheckbox.Text = "Rounded corners";
            this.hasRoundCornersCheckbox.Undefined = false;
            this.hasRoundCornersCheckbox.ValueTransfer = GaltaVan.LabAssistant.UI.ValueTransfer.Data;
            this.hasRoundCornersCheckbox.CheckedChanged += new System.EventHandler(this.hasRoundCornersCheckbox_CheckedChanged);
            // 
            // shadowOffsetPicker
            // 
            this.shadowOffsetPicker.Location = new System.Drawing.Point(168, 102);
            this.shadowOffsetPicker.Name = "shadowOffsetPicker";
            this.shadowOffsetPicker.Size = new System.Drawing.Size(120, 45);
            this.shadowOffsetPicker.TabIndex = 17;
            this.shadowOffsetPicker.Text = "trackBar1";
            this.shadowOffsetPicker.Scroll += new System.EventHandler(this.shadowOffsetPicker_Scroll);
            // 
            // hasShadowCheckbox
            // 
            this.hasShadowCheckbox.DataSetKey = "appearance.hasShadow";
            this.hasShadowCheckbox.Location = new System.Drawing.Point(14, 106);
            this.hasShadowCheckbox.Name = "hasShadowCheckbox";
            this.hasShadowCheckbox.Size = new System.Drawing.Size(92, 20);
            this.hasShadowCheckbox.TabIndex = 16;
            this.hasShadowCheckbox.Text = "Shadow";
            this.hasShadowCheckbox.Undefined = false;
            this.hasShadowCheckbox.ValueTransfer = GaltaVan.LabAssistant.UI.ValueTransfer.Data;
            this.hasShadowCheckbox.CheckedChanged += new System.EventHandler(this.hasShadowCheckbox_CheckedChanged);
            // 
            // drawEdgeCheckbox
            // 
            this.drawEdgeCheckbox.DataSetKey = "appearance.hasEdge";
            this.drawEdgeCheckbox.Location = new System.Drawing.Point(14, 48);
            this.drawEdgeCheckbox.Name = "drawEdgeCheckbox";
            this.drawEdgeCheckbox.Size = new System.Drawing.Size(72, 20);
            this.drawEdgeCheckbox.TabIndex = 15;
            this.drawEdgeCheckbox.Text = "Edge";
            this.drawEdgeCheckbox.Undefined = false;
            this.drawEdgeCheckbox.ValueTransfer = GaltaVan.LabAssistant.UI.ValueTransfer.Data;
            this.drawEdgeCheckbox.CheckedChanged += new System.EventHandler(this.drawEdgeCheckbox_CheckedChanged);
            // 
            // edgeColorPicker
            // 
            this.edgeColorPicker.BackColor = System.Drawing.SystemColors.Window;
            this.edgeColorPicker.BorderStyle = GaltaVan.UI.ControlBorderStyle.AxisShaded;
            this.edgeColorPicker.Color = System.Drawing.Color.Black;
            this.edgeColorPicker.DataSetKey = "appearance.edgePen.color";
            this.edgeColorPicker.Location = new System.Drawing.Point(174, 48);
            this.edgeColorPicker.Name = "edgeColorPicker";
            this.edgeColorPicker.Size = new System.Drawing.Size(112, 21);
            this.edgeColorPicker.TabIndex = 14;
            this.edgeColorPicker.Text = "subscriberColorPicker1";
            this.edgeColorPicker.Undefined = false;
            this.edgeColorPicker.ValueTransfer = GaltaVan.LabAssistant.UI.ValueTransfer.Data;
            // 
            // BoxPropertiesControl
            // 
            this.Controls.Add(this.edgeWidthPicker);
            this.Controls.Add(this.label33);
            this.Controls.Add(this.panel1);
            this.Controls.Add(this.backgroundColorPicker);
            this.Controls.Add(this.opaqueBackgroundCheckbox);
            this.Controls.Add(this.cornerRadiusPicker);
            this.Controls.Add(this.hasRoundCornersCheckbox);
            this.Controls.Add(this.shadowOffsetPicker);
            this.Controls.Add(this.hasShadowCheckbox);
            this.Controls.Add(this.drawEdgeCheckbox);
            this.Controls.Add(this.edgeColorPicker);
            this.Name = "BoxPropertiesControl";
            this.Size = new System.Drawing.Size(506, 190);
            this.panel1.ResumeLayout(false);
            ((System.ComponentModel.ISupportInitialize)(this.cornerRadiusPicker)).EndInit();
            ((System.ComponentModel.ISupportInitialize)(this.shadowOffsetPicker)).EndInit();
            this.ResumeLayout(false);

        }
		#endregion

        /// <summary>
        /// Converts the slider position to millimetres and writes it as one common value to every
        /// set. Changes made by TransferToControls are ignored through isSetting.
        /// </summary>
        private	void shadowOffsetPicker_Scroll
            (object sender, System.EventArgs e)
        {
            if (this.isSetting)
                return;
            int tick = shadowOffsetPicker.Value;
            double shadowLength = tick * ShadowLengthPerTick;
            DataSetUtil.SetCommonFloat(this.dataSets, "appearance.shadowLength", (DoubleEx)shadowLength);
        }

        /// <summary>
        /// Converts the tick to a whole-number radius, rounded through DoubleUtilities, and writes
        /// it to every set.
        /// </summary>
        private void cornerRadiusPicker_Scroll
            (object sender, System.EventArgs e)
        {
            if (this.isSetting)
                return;
            int tick = cornerRadiusPicker.Value;
            int cornerRadius = DoubleUtilities.Round(tick * CornerRadiusPerTick);
            DataSetUtil.SetCommonInt(this.dataSets, "appearance.cornerRadius", cornerRadius);        
        }

        /// <summary>
        /// The checkbox handlers only recompute enable states. The preview is rebuilt through
        /// dataSets_ValueChanged when the sets report the change.
        /// </summary>
        private void opaqueBackgroundCheckbox_CheckedChanged (object sender, System.EventArgs e)
        {
            UpdateEnable();
        }

        private void drawEdgeCheckbox_CheckedChanged (object sender, System.EventArgs e)
        {
            UpdateEnable();
        }

        private void hasShadowCheckbox_CheckedChanged (object sender, System.EventArgs e)
        {
            UpdateEnable();
        }

        private void hasRoundCornersCheckbox_CheckedChanged (object sender, System.EventArgs e)
        {
            UpdateEnable();
        }

        /// <summary>
        /// Fires for a change in any subscribed set. The preview is rebuilt before listeners are
        /// told, so they see it up to date.
        /// </summary>
        private void dataSets_ValueChanged (object sender, GaltaVan.DataSets.ValueChangedEventArgs e)
        {
            UpdatePreview();
            OnPropertyChanged();
        }

        /// <summary>
        /// Raises PropertyChanged with empty arguments when anyone is listening. Subclasses can
        /// override it to react first.
        /// </summary>
        protected virtual void OnPropertyChanged()
        {
            if (PropertyChanged != null)
                PropertyChanged(this, EventArgs.Empty);
        }

    }
}
