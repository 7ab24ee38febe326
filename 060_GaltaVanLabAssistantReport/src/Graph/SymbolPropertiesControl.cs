/*
 * A Windows Forms panel edits the data-point symbol settings of one or more data sets together and
 * draws a live preview of a plotted curve with that symbol. SetDataSet hands in the graph
 * manipulator and the data sets. The control listens for value changes only between OnShow and
 * OnHide, and each change redraws the preview. Values are read through the DataSetUtil "common"
 * helpers, so when the sets disagree a default is shown. The symbol type combo is written back
 * here by hand, while the pickers carry a DataSetKey and the size edit is bound to both width and
 * height.
 */
using System;
using System.ComponentModel;
using System.Drawing;
using System.Windows.Forms;

using GaltaVan.Util;

using GaltaVan.UI;
using GaltaVan.UI.Plots;
using GaltaVan.DataSets;
using GaltaVan.Documents;
using GaltaVan.Drawing;
using GaltaVan.LabAssistant.UI;
using GaltaVan.LabAssistant.DataSets;

namespace GaltaVan.LabAssistant.Report.Graph
{
	public class SymbolPropertiesControl : System.Windows.Forms.UserControl, GaltaVan.DataSets.IMultiDataSetProvider, GaltaVan.UI.IDisplayStateListener
	{
		/// <summary>
		/// Preview symbol used whenever "symbol.show" is not a common true value: type 0, 150x150,
		/// red 0.75 pt pen, transparent fill.
		/// </summary>
		private static readonly DataSymbol NullDataSymbol = new DataSymbol(0,
		     new Size(150, 150), new PenDescr(Color.Red, 0.75f, GraphicsUnit.Point), Color.Transparent);
		
		/// <summary>
		/// The up/down spinner rests on ItemMid, and upDownSize_SelectedItemChanged compares items
		/// by reference against these objects. A step to Up or Down becomes a size nudge and the
		/// spinner snaps back.
		/// </summary>
		private static readonly object ItemUp = "Up";
		private static readonly object ItemMid = "Mid";
		private static readonly object ItemDown = "Down";
		
		private GraphManipulator graphManipulator;
		private GaltaVan.LabAssistant.UI.SubscriberCheckbox checkboxDrawSymbol;
		private System.Windows.Forms.GroupBox groupBoxSymbol;
		private GaltaVan.LabAssistant.UI.LineWidthPicker widthPickerEdge;
		private GaltaVan.LabAssistant.UI.SubscriberColorPicker colorPickerFillColor;
		private GaltaVan.LabAssistant.UI.SubscriberColorPicker colorPickerEdgeColor;
		private SymbolPreviewControl symbolPreview;
		
		/// <summary>
		/// True while TransferToSymbolCombo sets the combo, so symbolComboBox_SelectedIndexChanged
		/// does not write that value back to the data sets.
		/// </summary>
		private bool isSettingSymbol;
		private System.Windows.Forms.DomainUpDown upDownSize;
		/// <summary>
		/// Starts empty rather than null, so the subscription loops and common lookups run over
		/// zero sets before SetDataSet is called.
		/// </summary>
		private DataSet[] dataSets = new DataSet[0];
		
		Container components = new Container();
		/// <summary>
		/// Records whether handlers are attached, so SetDataSet can move the subscription from the
		/// old sets to the new ones.
		/// </summary>
		private bool isSubscribing;
		private System.Windows.Forms.Label label6;
		private GaltaVan.LabAssistant.UI.SubscriberColorPicker subscriberColorPicker3;
		private System.Windows.Forms.Label label2;
		private System.Windows.Forms.Label label4;
		private System.Windows.Forms.GroupBox groupBox3;
		private GaltaVan.LabAssistant.UI.SubscriberColorPicker subscriberColorPicker1;
		private GaltaVan.LabAssistant.UI.LineWidthPicker lineWidthPicker1;
		private System.Windows.Forms.ComboBox comboBox1;
		private System.Windows.Forms.GroupBox groupBox2;
		private System.Windows.Forms.Label label1;
		private GaltaVan.LabAssistant.UI.SubscriberComboBox subscriberComboBox1;
		private System.Windows.Forms.Label label9;
		private System.Windows.Forms.GroupBox groupBox4;
		private System.Windows.Forms.Label label10;
		private System.Windows.Forms.GroupBox groupBox8;
		private System.Windows.Forms.Label label11;
		private System.Windows.Forms.Label label12;
		private System.Windows.Forms.Label label13;
		private System.Windows.Forms.Button button1;
		private System.Windows.Forms.Label label14;
		private GaltaVan.LabAssistant.UI.SubscriberEdit sizeEdit;
		private System.Windows.Forms.Label label15;
		private SymbolComboBox symbolComboBox;
		public SymbolPropertiesControl()
		{
			InitializeComponent();

			upDownSize.Items.Add( ItemUp );
			upDownSize.Items.Add( ItemMid );
			upDownSize.Items.Add( ItemDown );
			
			// Selecting ItemMid fires SelectedItemChanged, which returns at once because the item
			// is already ItemMid.
			upDownSize.SelectedItem = ItemMid;
			
			colorPickerFillColor.EnableTransparent = true;

		}
		protected override void Dispose( bool disposing )
		{
			if( disposing ) {
				if (components != null) {
					components.Dispose();
				}
			}
			base.Dispose( disposing );
		}
		
		#region MDI Provider

		void StartSubscription()
		{
			for(int i = 0; i < dataSets.Length; i++)
				dataSets[i].ValueChanged.AddMainThread(new ValueChangedEventHandler(dataSets_ValueChanged));
			
			isSubscribing = true;
		}
		void StopSubscription()
		{
			for(int i = 0; i < dataSets.Length; i++)
				dataSets[i].ValueChanged.Remove(new ValueChangedEventHandler(dataSets_ValueChanged));
			
			isSubscribing = false;
		}
		/// <summary>
		/// While shown, this detaches from the old sets, then refreshes the controls and preview
		/// from the new ones and re-attaches. While hidden, it only stores them and waits for
		/// OnShow. The size edit is rebound in both cases.
		/// </summary>
		public void SetDataSet( GraphManipulator graphManipulator, DataSet [] dataSets)
		{
			bool wasSubscribing = isSubscribing;
			if(isSubscribing)
				StopSubscription();
				
			this.graphManipulator = graphManipulator;
			this.dataSets = dataSets;
			
			if(wasSubscribing) {
				TransferToSymbolCombo();
				UpdateSymbolEnable();
				UpdatePreview();
				StartSubscription();
			}

			// Manually fixup SymbolSize, because width and height always come together
			Value[] widthValues = GaltaVan.LabAssistant.DataSets.DataSetUtil.GetValues( dataSets, "symbol.width" );
			Value[] heightValues = GaltaVan.LabAssistant.DataSets.DataSetUtil.GetValues( dataSets, "symbol.height" );
			Value[] valueSet = ArrayUtilities.AddRange( widthValues, heightValues );
			sizeEdit.SetDataSetValues( valueSet );
				
		}
		public DataSet [] GetDataSets()
		{
			return dataSets;
		}
		#endregion
		
		/// <summary>
		/// The controls and preview are refreshed from the data sets before subscribing, and again
		/// when SetDataSet gives new ones while shown; otherwise only value changes redraw it.
		/// </summary>
		void IDisplayStateListener.OnShow()
		{
			TransferToSymbolCombo();
			UpdateSymbolEnable();
			UpdatePreview();
			
			StartSubscription();
		}
		
		void IDisplayStateListener.OnHide()
		{
			StopSubscription();
		}

		/// <summary>
		/// Retrieves an int value from the set. If values differ or are invalid,
		/// the 'defaultVal' is returned
		/// </summary>
		int GetCommonInt( string path, int defaultVal )
		{
			IntEx intEx = DataSetUtil.GetCommonInt(dataSets, path );
			if( intEx.Valid == false ) {
				return defaultVal;
			}
			return intEx.Value;
		}

		/// <summary>
		/// Retrieves a bool value from the set. If values differ or are invalid,
		/// the 'defaultVal' is returned
		/// </summary>
		bool GetCommonBool( string path, bool defaultVal )
		{
			BooleanEx boolEx = DataSetUtil.GetCommonBool(dataSets, path );
			if( boolEx.Valid == false ) {
				return defaultVal;
			}
			return boolEx.Value;
		}
		
		void UpdatePreview()
		{
			// Colors are stored as ARGB ints, so a missing or mixed color falls back to black's
			// ARGB value.
			Color drawnColor = Color.FromArgb( GetCommonInt( "appearance.color", Color.Black.ToArgb() ) );
			symbolPreview.CurveColor = drawnColor;

			int thickness = GetCommonInt("appearance.thickness", 0);
			symbolPreview.CurveWidth = thickness;
			
			int lineType = GetCommonInt( "appearance.lineType", 1 );
			// A false "appearance.showLine" overrides the line type, so the preview draws no
			// connecting line.
			if( GetCommonBool( "appearance.showLine", true ) == false ) {
				lineType = 0;
			}
			symbolPreview.DataConnect = lineType;
			
			// Light grey is used only when there is no graph manipulator. Otherwise the plot area
			// fill color from its appearance data replaces it.
			Color backColor = Color.FromArgb( 0xE0, 0xE0, 0xE0 );
			
			if(graphManipulator != null) {
				DataSet appearance = graphManipulator.getAppearanceData();
				backColor = ReportDataSetUtil.parseColor(appearance.getValue("plotAreaFillColor"), false);
			}
			symbolPreview.BackgroundColor = backColor;
			
			bool useSymbol = GetCommonBool( "symbol.show", false );
			if( useSymbol == true ) {
				int symbolType = GetCommonInt("symbol.type", 0 );
				// Integer division also truncates: a width of 30 gives 1, and any width under 20
				// gives 0.
				int symbolSize = GetCommonInt("symbol.width", 80) / 20;  // This is a convenient way to obtain a size value (gives 4 for value of 80) 
				Color pencolor = Color.FromArgb( GetCommonInt("symbol.borderColor", Color.Black.ToArgb() ) );
				// Border width is stored in twentieths of a point, so 15 gives a 0.75 pt pen.
				float penwidth = GetCommonInt("symbol.borderWidth", 0) / 20.0f;
	
                PenDescr symbolstyle = new PenDescr(pencolor, penwidth, System.Drawing.GraphicsUnit.Point);
				// The fill color counts only if both the outer and inner values are valid. If
				// either is invalid, the fill stays transparent.
				IntExEx fillColorValue = DataSetUtil.GetCommonIntEx(dataSets, "symbol.fillColor");
				Color fillColor = Color.Transparent;
				
				if(fillColorValue.Valid) {
					IntEx fill = fillColorValue.Value;
					if(fill.Valid)
						fillColor = Color.FromArgb(fillColorValue.Value.Value);
				}
				
				// System.Drawing Color equality also compares known-color identity, so FromArgb(0)
				// never equals Color.Transparent. Replacing it here makes the check below choose
				// the constructor without a fill.
				if(fillColor.ToArgb() == 0)
					fillColor = Color.Transparent;
								
				DataSymbol dataSymbol;

				if(fillColor == Color.Transparent)
					dataSymbol = new DataSymbol(symbolType, new Size(symbolSize, symbolSize),symbolstyle);
				else
					dataSymbol = new DataSymbol(symbolType, new Size(symbolSize, symbolSize),symbolstyle, fillColor);

				symbolPreview.Symbol = dataSymbol;
			}
			else
				symbolPreview.Symbol = NullDataSymbol;
		}
		
		void UpdateSymbolEnable()
		{
			// The checkbox is three-state, so a mixed (indeterminate) value across the sets counts
			// as off and disables every symbol control.
			bool useSymbols = checkboxDrawSymbol.CheckState == CheckState.Checked;

			int symbolType = symbolComboBox.SelectedSymbolType;
 			// Only types 0, 5, 6 and 7 enable the fill color picker.
 			bool hasFillColor = symbolType == 5 || symbolType == 6 || symbolType == 7;
			if(symbolType == 0)hasFillColor = true;
			symbolComboBox.Enabled = useSymbols;
			sizeEdit.Enabled = useSymbols;
			colorPickerFillColor.Enabled = useSymbols && hasFillColor;
			colorPickerEdgeColor.Enabled = useSymbols;
			widthPickerEdge.Enabled = useSymbols;
		}

		/// <summary>
		/// A missing or mixed "symbol.type" shows type 0.
		/// </summary>
		void TransferToSymbolCombo()
		{
			GaltaVan.Util.IntEx symbolIntEx = DataSetUtil.GetCommonInt( dataSets, "symbol.type" );

			isSettingSymbol = true;

			if( symbolIntEx.Valid ) {
				symbolComboBox.SelectedSymbolType = symbolIntEx.Value;
			}
			else {
				symbolComboBox.SelectedSymbolType = 0;
			}
			isSettingSymbol = false;			
		}

		/// <summary>
		/// Writes only when the type differs from the common value or the sets disagree. A write
		/// therefore also makes a mixed selection uniform.
		/// </summary>
		void TransformFromSymbolCombo()
		{
			int newType = symbolComboBox.SelectedSymbolType;
			GaltaVan.Util.IntEx oldType = DataSetUtil.GetCommonInt( dataSets, "symbol.type" );
			
			if( oldType.Valid && oldType.Value == newType ) {
				return;
			}
			
			DataSetUtil.SetCommonInt( dataSets, "symbol.type", newType );			
		}

		private void lineWidthPicker1_click(object source, System.EventArgs e)
		{
		
		}

		private void checkBox2_click(object source, System.EventArgs e)
		{
		
		}

		private void groupBox1_enter( object source, System.EventArgs e )
		{
		
		}

		#region Designer generated code
		/// <summary>
		/// Required method for Designer support - do not modify
		/// the contents of this method with the code editor.
		/// </summary>
		void InitializeComponent()
		{
			this.groupBoxSymbol = new System.Windows.Forms.GroupBox();
			this.symbolComboBox = new GaltaVan.LabAssistant.Report.Graph.SymbolComboBox();
			this.upDownSize = new System.Windows.Forms.DomainUpDown();
			this.groupBox4 = new System.Windows.Forms.GroupBox();
			this.symbolPreview = new GaltaVan.LabAssistant.Report.Graph.SymbolPreviewControl();
			this.colorPickerFillColor = new GaltaVan.LabAssistant.UI.SubscriberColorPicker();
			this.label10 = new System.Windows.Forms.Label();
			this.label15 = new System.Windows.Forms.Label();
			this.sizeEdit = new GaltaVan.LabAssistant.UI.SubscriberEdit();
			this.label14 = new System.Windows.Forms.Label();
			this.button1 = new System.Windows.Forms.Button();
			this.label13 = new System.Windows.Forms.Label();
			this.subscriberComboBox1 = new GaltaVan.LabAssistant.UI.SubscriberComboBox();
			this.groupBox8 = new System.Windows.Forms.GroupBox();
			this.widthPickerEdge = new GaltaVan.LabAssistant.UI.LineWidthPicker();
			this.label12 = new System.Windows.Forms.Label();
			this.label11 = new System.Windows.Forms.Label();
			this.colorPickerEdgeColor = new GaltaVan.LabAssistant.UI.SubscriberColorPicker();
			this.label9 = new System.Windows.Forms.Label();
			this.label6 = new System.Windows.Forms.Label();
			this.subscriberColorPicker3 = new GaltaVan.LabAssistant.UI.SubscriberColorPicker();
			this.label2 = new System.Windows.Forms.Label();
			this.label4 = new System.Windows.Forms.Label();
			this.groupBox3 = new System.Windows.Forms.GroupBox();
			this.subscriberColorPicker1 = new GaltaVan.LabAssistant.UI.SubscriberColorPicker();
			this.lineWidthPicker1 = new GaltaVan.LabAssistant.UI.LineWidthPicker();
			this.comboBox1 = new System.Windows.Forms.ComboBox();
			this.groupBox2 = new System.Windows.Forms.GroupBox();
			this.label1 = new System.Windows.Forms.Label();
			this.checkboxDrawSymbol = new GaltaVan.LabAssistant.UI.SubscriberCheckbox();
			this.groupBoxSymbol.SuspendLayout();
			this.groupBox4.SuspendLayout();
			this.groupBox8.SuspendLayout();
			this.groupBox3.SuspendLayout();
			this.groupBox2.SuspendLayout();
			this.SuspendLayout();
			// 
			// groupBoxSymbol
			// 
			this.groupBoxSymbol.Controls.Add(this.symbolComboBox);
			this.groupBoxSymbol.Controls.Add(this.upDownSize);
			this.groupBoxSymbol.Controls.Add(this.groupBox4);
			this.groupBoxSymbol.Controls.Add(this.colorPickerFillColor);
			this.groupBoxSymbol.Controls.Add(this.label10);
			this.groupBoxSymbol.Controls.Add(this.label15);
			this.groupBoxSymbol.Controls.Add(this.sizeEdit);
			this.groupBoxSymbol.Controls.Add(this.label14);
			this.groupBoxSymbol.Controls.Add(this.button1);
			this.groupBoxSymbol.Controls.Add(this.label13);
			this.groupBoxSymbol.Controls.Add(this.subscriberComboBox1);
			this.groupBoxSymbol.Controls.Add(this.groupBox8);
			this.groupBoxSymbol.Controls.Add(this.label9);
			this.groupBoxSymbol.Location = new System.Drawing.Point(10, 12);
			this.groupBoxSymbol.Name = "groupBoxSymbol";
			this.groupBoxSymbol.Size = new System.Drawing.Size(484, 230);
			this.groupBoxSymbol.TabIndex = 4;
			this.groupBoxSymbol.TabStop = false;
			this.groupBoxSymbol.Enter += new System.EventHandler(this.groupBox1_enter);
			// 
			// symbolComboBox
			// 
			this.symbolComboBox.DrawMode = System.Windows.Forms.DrawMode.OwnerDrawFixed;
			this.symbolComboBox.DropDownStyle = System.Windows.Forms.ComboBoxStyle.DropDownList;
			this.symbolComboBox.Location = new System.Drawing.Point(88, 24);
			this.symbolComboBox.Name = "symbolComboBox";
			this.symbolComboBox.SelectedSymbolType = 0;
			this.symbolComboBox.Size = new System.Drawing.Size(121, 21);
			this.symbolComboBox.TabIndex = 13;
			this.symbolComboBox.SelectedIndexChanged += new System.EventHandler(this.symbolComboBox_SelectedIndexChanged);
			// 
			// upDownSize
			// 
			this.upDownSize.Location = new System.Drawing.Point(182, 56);
			this.upDownSize.Name = "upDownSize";
			this.upDownSize.Size = new System.Drawing.Size(16, 20);
			this.upDownSize.TabIndex = 12;
			this.upDownSize.SelectedItemChanged += new System.EventHandler(this.upDownSize_SelectedItemChanged);
			// 
			// groupBox4
			// 
			this.groupBox4.Controls.Add(this.symbolPreview);
			this.groupBox4.Location = new System.Drawing.Point(228, 50);
			this.groupBox4.Name = "groupBox4";
			this.groupBox4.Size = new System.Drawing.Size(142, 130);
			this.groupBox4.TabIndex = 11;
			this.groupBox4.TabStop = false;
			this.groupBox4.Text = "Preview";
			// 
			// symbolPreview
			// 
			this.symbolPreview.Location = new System.Drawing.Point(14, 22);
			this.symbolPreview.Name = "symbolPreview";
			this.symbolPreview.Size = new System.Drawing.Size(114, 90);
			this.symbolPreview.TabIndex = 0;
			// 
			// colorPickerFillColor
			// 
			this.colorPickerFillColor.BackColor = System.Drawing.SystemColors.Window;
			this.colorPickerFillColor.BorderStyle = GaltaVan.UI.ControlBorderStyle.BoxedFlat;
			this.colorPickerFillColor.Color = System.Drawing.Color.Red;
			this.colorPickerFillColor.DataSetKey = "symbol.fillColor";
			this.colorPickerFillColor.Location = new System.Drawing.Point(88, 80);
			this.colorPickerFillColor.Name = "colorPickerFillColor";
			this.colorPickerFillColor.Size = new System.Drawing.Size(112, 21);
			this.colorPickerFillColor.TabIndex = 1;
			this.colorPickerFillColor.Text = "colorPickerFillColor";
			this.colorPickerFillColor.Undefined = false;
			this.colorPickerFillColor.ValueTransfer = GaltaVan.LabAssistant.UI.ValueTransfer.Default;
			// 
			// label10
			// 
			this.label10.Location = new System.Drawing.Point(10, 83);
			this.label10.Name = "label10";
			this.label10.Size = new System.Drawing.Size(54, 14);
			this.label10.TabIndex = 0;
			this.label10.Text = "Fill color:";
			// 
			// label15
			// 
			this.label15.Location = new System.Drawing.Point(204, 59);
			this.label15.Name = "label15";
			this.label15.Size = new System.Drawing.Size(16, 14);
			this.label15.TabIndex = 10;
			this.label15.Text = "pt";
			// 
			// sizeEdit
			// 
			this.sizeEdit.DataSetKey = "";
			this.sizeEdit.Format = "#";
			this.sizeEdit.Location = new System.Drawing.Point(88, 56);
			this.sizeEdit.Name = "sizeEdit";
			this.sizeEdit.ParsePrefix = false;
			this.sizeEdit.Size = new System.Drawing.Size(94, 20);
			this.sizeEdit.TabIndex = 9;
			this.sizeEdit.TabStop = false;
			this.sizeEdit.ValueTransfer = GaltaVan.LabAssistant.UI.ValueTransfer.Default;
			// 
			// label14
			// 
			this.label14.Location = new System.Drawing.Point(10, 59);
			this.label14.Name = "label14";
			this.label14.Size = new System.Drawing.Size(32, 14);
			this.label14.TabIndex = 8;
			this.label14.Text = "Size:";
			// 
			// button1
			// 
			this.button1.Enabled = false;
			this.button1.Location = new System.Drawing.Point(294, 194);
			this.button1.Name = "button1";
			this.button1.TabIndex = 7;
			this.button1.Text = "Settings...";
			// 
			// label13
			// 
			this.label13.Enabled = false;
			this.label13.Location = new System.Drawing.Point(10, 200);
			this.label13.Name = "label13";
			this.label13.Size = new System.Drawing.Size(72, 16);
			this.label13.TabIndex = 6;
			this.label13.Text = "Ignored data:";
			// 
			// subscriberComboBox1
			// 
			this.subscriberComboBox1.DataSetKey = null;
			this.subscriberComboBox1.Enabled = false;
			this.subscriberComboBox1.IntValue = -1;
			this.subscriberComboBox1.Items.AddRange(new object[] {
																	 "Use same settings as normal data",
																	 "Don\'t draw symbol",
																	 "Draw symbol using different settings"});
			this.subscriberComboBox1.Location = new System.Drawing.Point(82, 196);
			this.subscriberComboBox1.Name = "subscriberComboBox1";
			this.subscriberComboBox1.Size = new System.Drawing.Size(208, 21);
			this.subscriberComboBox1.TabIndex = 5;
			this.subscriberComboBox1.Undefined = false;
			this.subscriberComboBox1.Value = "-1";
			this.subscriberComboBox1.WantReturn = false;
			// 
			// groupBox8
			// 
			this.groupBox8.Controls.Add(this.widthPickerEdge);
			this.groupBox8.Controls.Add(this.label12);
			this.groupBox8.Controls.Add(this.label11);
			this.groupBox8.Controls.Add(this.colorPickerEdgeColor);
			this.groupBox8.Location = new System.Drawing.Point(10, 108);
			this.groupBox8.Name = "groupBox8";
			this.groupBox8.Size = new System.Drawing.Size(202, 70);
			this.groupBox8.TabIndex = 4;
			this.groupBox8.TabStop = false;
			this.groupBox8.Text = "Edge";
			// 
			// widthPickerEdge
			// 
			this.widthPickerEdge.DataSetKey = "symbol.borderWidth";
			this.widthPickerEdge.Location = new System.Drawing.Point(78, 44);
			this.widthPickerEdge.Name = "widthPickerEdge";
			this.widthPickerEdge.Size = new System.Drawing.Size(112, 21);
			this.widthPickerEdge.Subscribe = false;
			this.widthPickerEdge.TabIndex = 3;
			this.widthPickerEdge.ValueTransfer = GaltaVan.LabAssistant.UI.ValueTransfer.Default;
			this.widthPickerEdge.Click += new System.EventHandler(this.lineWidthPicker1_click);
			// 
			// label12
			// 
			this.label12.Location = new System.Drawing.Point(10, 46);
			this.label12.Name = "label12";
			this.label12.Size = new System.Drawing.Size(68, 14);
			this.label12.TabIndex = 2;
			this.label12.Text = "Thickness:";
			// 
			// label11
			// 
			this.label11.Location = new System.Drawing.Point(10, 20);
			this.label11.Name = "label11";
			this.label11.Size = new System.Drawing.Size(38, 14);
			this.label11.TabIndex = 0;
			this.label11.Text = "Color:";
			// 
			// colorPickerEdgeColor
			// 
			this.colorPickerEdgeColor.BackColor = System.Drawing.SystemColors.Window;
			this.colorPickerEdgeColor.BorderStyle = GaltaVan.UI.ControlBorderStyle.BoxedFlat;
			this.colorPickerEdgeColor.Color = System.Drawing.Color.Red;
			this.colorPickerEdgeColor.DataSetKey = "symbol.borderColor";
			this.colorPickerEdgeColor.Location = new System.Drawing.Point(78, 18);
			this.colorPickerEdgeColor.Name = "colorPickerEdgeColor";
			this.colorPickerEdgeColor.Size = new System.Drawing.Size(112, 21);
			this.colorPickerEdgeColor.TabIndex = 1;
			this.colorPickerEdgeColor.Text = "colorPickerEdgeColor";
			this.colorPickerEdgeColor.Undefined = false;
			this.colorPickerEdgeColor.ValueTransfer = GaltaVan.LabAssistant.UI.ValueTransfer.Default;
			// 
			// label9
			// 
			this.label9.Location = new System.Drawing.Point(10, 28);
			this.label9.Name = "label9";
			this.label9.Size = new System.Drawing.Size(44, 14);
			this.label9.TabIndex = 3;
			this.label9.Text = "Symbol:";
			// 
			// label6
			// 
			this.label6.Location = new System.Drawing.Point(10, 18);
			this.label6.Name = "label6";
			this.label6.Size = new System.Drawing.Size(54, 14);
			this.label6.TabIndex = 0;
			this.label6.Text = "Fill color:";
			// 
			// subscriberColorPicker3
			// 
			this.subscriberColorPicker3.BackColor = System.Drawing.SystemColors.Window;
			this.subscriberColorPicker3.BorderStyle = GaltaVan.UI.ControlBorderStyle.BoxedFlat;
			this.subscriberColorPicker3.Color = System.Drawing.Color.Red;
			this.subscriberColorPicker3.DataSetKey = null;
			this.subscriberColorPicker3.Location = new System.Drawing.Point(78, 16);
			this.subscriberColorPicker3.Name = "subscriberColorPicker3";
			this.subscriberColorPicker3.Size = new System.Drawing.Size(114, 21);
			this.subscriberColorPicker3.TabIndex = 1;
			this.subscriberColorPicker3.Text = "subscriberColorPicker1";
			this.subscriberColorPicker3.Undefined = false;
			// 
			// label2
			// 
			this.label2.Location = new System.Drawing.Point(10, 20);
			this.label2.Name = "label2";
			this.label2.Size = new System.Drawing.Size(38, 14);
			this.label2.TabIndex = 0;
			this.label2.Text = "Color:";
			// 
			// label4
			// 
			this.label4.Location = new System.Drawing.Point(10, 42);
			this.label4.Name = "label4";
			this.label4.Size = new System.Drawing.Size(68, 14);
			this.label4.TabIndex = 2;
			this.label4.Text = "Thickness:";
			// 
			// groupBox3
			// 
			this.groupBox3.Controls.Add(this.label6);
			this.groupBox3.Controls.Add(this.subscriberColorPicker3);
			this.groupBox3.Location = new System.Drawing.Point(256, 42);
			this.groupBox3.Name = "groupBox3";
			this.groupBox3.Size = new System.Drawing.Size(202, 68);
			this.groupBox3.TabIndex = 2;
			this.groupBox3.TabStop = false;
			this.groupBox3.Text = "Interior";
			// 
			// subscriberColorPicker1
			// 
			this.subscriberColorPicker1.BackColor = System.Drawing.SystemColors.Window;
			this.subscriberColorPicker1.BorderStyle = GaltaVan.UI.ControlBorderStyle.BoxedFlat;
			this.subscriberColorPicker1.Color = System.Drawing.Color.Red;
			this.subscriberColorPicker1.DataSetKey = null;
			this.subscriberColorPicker1.Location = new System.Drawing.Point(80, 18);
			this.subscriberColorPicker1.Name = "subscriberColorPicker1";
			this.subscriberColorPicker1.Size = new System.Drawing.Size(114, 21);
			this.subscriberColorPicker1.TabIndex = 1;
			this.subscriberColorPicker1.Text = "subscriberColorPicker1";
			this.subscriberColorPicker1.Undefined = false;
			// 
			// lineWidthPicker1
			// 
			this.lineWidthPicker1.DataSetKey = null;
			this.lineWidthPicker1.Location = new System.Drawing.Point(80, 40);
			this.lineWidthPicker1.Name = "lineWidthPicker1";
			this.lineWidthPicker1.Size = new System.Drawing.Size(114, 21);
			this.lineWidthPicker1.Subscribe = false;
			this.lineWidthPicker1.TabIndex = 3;
			this.lineWidthPicker1.ValueTransfer = GaltaVan.LabAssistant.UI.ValueTransfer.Default;
			this.lineWidthPicker1.Click += new System.EventHandler(this.lineWidthPicker1_click);
			// 
			// comboBox1
			// 
			this.comboBox1.Location = new System.Drawing.Point(100, 32);
			this.comboBox1.Name = "comboBox1";
			this.comboBox1.Size = new System.Drawing.Size(144, 21);
			this.comboBox1.TabIndex = 0;
			this.comboBox1.Text = "comboBox1";
			// 
			// groupBox2
			// 
			this.groupBox2.Controls.Add(this.subscriberColorPicker1);
			this.groupBox2.Controls.Add(this.label2);
			this.groupBox2.Controls.Add(this.label4);
			this.groupBox2.Controls.Add(this.lineWidthPicker1);
			this.groupBox2.Location = new System.Drawing.Point(50, 42);
			this.groupBox2.Name = "groupBox2";
			this.groupBox2.Size = new System.Drawing.Size(202, 68);
			this.groupBox2.TabIndex = 3;
			this.groupBox2.TabStop = false;
			this.groupBox2.Text = "Edge";
			// 
			// label1
			// 
			this.label1.Location = new System.Drawing.Point(50, 38);
			this.label1.Name = "label1";
			this.label1.Size = new System.Drawing.Size(44, 14);
			this.label1.TabIndex = 1;
			this.label1.Text = "Symbol:";
			// 
			// checkboxDrawSymbol
			// 
      this.checkboxDrawSymbol.DataSetKey = "symbol.show";
			this.checkboxDrawSymbol.Location = new System.Drawing.Point(20, 10);
			this.checkboxDrawSymbol.Name = "checkboxDrawSymbol";
			this.checkboxDrawSymbol.Size = new System.Drawing.Size(94, 18);
			this.checkboxDrawSymbol.TabIndex = 15;
			this.checkboxDrawSymbol.Text = "Draw symbol";
			this.checkboxDrawSymbol.ThreeState = true;
			this.checkboxDrawSymbol.CheckedChanged += new System.EventHandler(this.checkboxDrawSymbol_CheckedChanged);
			this.checkboxDrawSymbol.ValueTransfer = GaltaVan.LabAssistant.UI.ValueTransfer.Default;
			// 
			// SymbolPropertiesControl
			// 
			this.Controls.Add(this.checkboxDrawSymbol);
			this.Controls.Add(this.groupBoxSymbol);
			this.Controls.Add(this.groupBox3);
			this.Controls.Add(this.groupBox2);
			this.Controls.Add(this.label1);
			this.Controls.Add(this.comboBox1);
			this.Name = "SymbolPropertiesControl";
			this.Size = new System.Drawing.Size(504, 250);
			this.groupBoxSymbol.ResumeLayout(false);
			this.groupBox4.ResumeLayout(false);
			this.groupBox8.ResumeLayout(false);
			this.groupBox3.ResumeLayout(false);
			this.groupBox2.ResumeLayout(false);
			this.ResumeLayout(false);
		}
		#endregion
		
		/// <summary>
		/// Programmatic selections made by TransferToSymbolCombo are ignored. User choices are
		/// stored, and the enable state is updated.
		/// </summary>
		private void symbolComboBox_SelectedIndexChanged(object sender, System.EventArgs e)
		{
			if(isSettingSymbol)
				return;
				
			TransformFromSymbolCombo();
			UpdateSymbolEnable();
		}

		private void checkboxDrawSymbol_CheckedChanged(object sender, System.EventArgs e)
		{
			UpdateSymbolEnable();
		}

		/// <summary>
		/// Value changes refresh only the preview, not the enable state or the combo.
		/// </summary>
		private void dataSets_ValueChanged(object source, ValueChangedEventArgs e)
		{
			UpdatePreview();
		}

		/// <summary>
		/// Example: size 50 Up gives 20*ceil(2.5)=60, and 60 Up gives 60 then bumps to 80. Size 50
		/// Down gives 40, and 40 Down gives 20. Any size of 20 or less is left unchanged on Down.
		/// </summary>
		private void upDownSize_SelectedItemChanged(object sender, System.EventArgs e)
		{
			object item = upDownSize.SelectedItem;
			
			if(item == ItemMid)
				return;
							
			// Resetting first re-enters this handler, which exits at the ItemMid check, so the
			// spinner is ready for the next step.
			upDownSize.SelectedItem = ItemMid;
			DoubleEx currentValue = sizeEdit.ValueEx;
	    	
			// If the edit holds no valid number, nothing is stepped.
			if(currentValue.Valid == false)
	    		return;
	    	
	    	double value = currentValue.Value;
	    	double newValue = value;
	    	double increment = 20;
	    	
	    	if(item == ItemUp)
	    	{
	    		newValue = increment * System.Math.Ceiling(value / increment);
	    		if(newValue == value) newValue += increment;
	    	}
	    	
	    	if(item == ItemDown)
	    	{
	    		if(value > increment)
	    		{
	    			newValue = increment * System.Math.Floor(value / increment);
	    			if(newValue == value) newValue -= increment;
	    		}
	    	}
	    	
	    	if(newValue != value)
	    	{
	    		sizeEdit.Value = newValue;
	    		// The new size goes from the edit to its bound width and height values.
	    		sizeEdit.TransferToDataSet();
	    	}
		}
		
	}
}
