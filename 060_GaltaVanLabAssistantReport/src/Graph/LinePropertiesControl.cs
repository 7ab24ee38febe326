/*
 * A WinForms panel for editing how lines are drawn between data points, for one or more DataSet
 * objects at once. The caller hands the data sets in through setDataSet, and the control gives
 * them back through GetDataSets. Designer setup binds each subscriber checkbox, combo and color
 * picker to an "appearance.*" key. updateControls recomputes which controls are enabled or visible
 * and loads the color pickers from those keys. It runs when the control is shown and whenever the
 * draw-lines checkbox, the separate-colors checkbox or the ignored-data combo changes.
 */
using System;
using System.Drawing ;
using System.Windows.Forms;
using System.ComponentModel;
using GaltaVan.LabAssistant.DataSets;
using GaltaVan.LabAssistant.Core;
using GaltaVan.LabAssistant.UI;
using GaltaVan.UI ;
using GaltaVan.UI.Plots;
using GaltaVan.Drawing;
using GaltaVan.DataSets;
using GaltaVan.Util ;

namespace GaltaVan.LabAssistant.Report.Graph 
{
	public class LinePropertiesControl : UserControl, IMultiDataSetProvider, IDisplayStateListener
	{
		private System.Windows.Forms.Panel panel5;
		private System.Windows.Forms.GroupBox lineGroup;
		private System.Windows.Forms.GroupBox colorsGroup;
		private SubscriberColorPicker otherColorPicker;
		private System.Windows.Forms.Label otherLabel;
		private SubscriberColorPicker ignoredBaselineColorPicker;
		private SubscriberColorPicker mainColorPicker;
		private System.Windows.Forms.Label mainColorLabel;
		private SubscriberColorPicker baselineColorPicker;
		private System.Windows.Forms.Label baselineLabel;
		private SubscriberColorPicker ignoredOtherColorPicker;
		private System.Windows.Forms.GroupBox ignoredGroup;
		private System.Windows.Forms.ComboBox comboBox63;
		private System.Windows.Forms.Label thicknessLabel;
		private SubscriberCheckbox useSeparateColorsCheckbox;
		private System.Windows.Forms.Label label54;
		private System.Windows.Forms.ComboBox connectionComboBox;
		private System.Windows.Forms.Label connectionLabel;
		private SubscriberComboBox ignoredDataComboBox;
		private LineWidthPicker lineWidthPicker;
		private SubscriberColorPicker ignoredMainColorPicker;
		private SubscriberCheckbox drawLinesCheckbox;

		/// <summary>
		/// Starts as an empty array rather than null, so updateControls run before setDataSet loops
		/// zero times instead of failing on Length.
		/// </summary>
		private DataSet[] dataSets = new DataSet[ 0 ] ;
		private System.ComponentModel.Container components = new System.ComponentModel.Container();
		
		//---------------------------------------------------------------------


		public LinePropertiesControl()
		{
			InitializeComponent() ;

			// Must follow InitializeComponent, which creates the combo. The four entries map each
			// IgnoredData constant to a localized label, and the combo is bound to
			// "appearance.ignoredData".
			ignoredDataComboBox.setEnumConstants(
				new EnumConstant[ 4 ]
					{  
						new EnumConstant(  (int)IgnoredData.DRAW_NORMAL, 
						LabAssistantResources.GetDefaultString( "lp_drawNormal" ) ),
						new EnumConstant(  (int)IgnoredData.DRAW_WITH_DIFFERENT_COLORS, LabAssistantResources.GetDefaultString( "lp_drawWithDifferentColors" ) ),
						new EnumConstant(  (int)IgnoredData.SKIP_AND_CONNECT, LabAssistantResources.GetDefaultString( "lp_skipAndConnect" ) ),
						new EnumConstant(  (int)IgnoredData.SKIP_AND_DISCONNECT, LabAssistantResources.GetDefaultString( "lp_skipAndDisconnect" ) )
					} ) ;
		}
		
		//---------------------------------------------------------------------

		/// <summary> 
		/// Clean up any resources being used.
		/// </summary>
		protected override void Dispose(bool disposing)
		{
			if ( disposing && ( components != null ) )
			{
				components.Dispose();
			}
			base.Dispose(disposing);
		}

		//---------------------------------------------------------------------

		public void setDataSet( DataSet[] dataSets )
		{
			// Keeps the caller's array without refreshing the controls. The new sets are picked up
			// on the next OnShow or checkbox or combo event.
			this.dataSets = dataSets ; 
		}

		public DataSet[] GetDataSets() {
			return dataSets ; 
		}

		//---------------------------------------------------------------------

		void IDisplayStateListener.OnShow() {
			updateControls() ;
		}

		/// <summary>
		/// Nothing needs undoing when hidden; all refresh work happens on show.
		/// </summary>
		void IDisplayStateListener.OnHide() {
		}

		//---------------------------------------------------------------------

		private void updateControls()
		{
			// The checkbox is three-state, and Checked is true for both Checked and Indeterminate.
			// A mixed selection of data sets therefore counts as drawing lines.
			bool drawLines = drawLinesCheckbox.Checked ;

			// When lines are off, every nested child of lineGroup is disabled first. The drawLines
			// assignments below then only reassign false. When lines are on, nothing here
			// re-enables children recursively; the individual assignments do it.
			if ( !drawLines ) {
				UIUtil.setEnabledRecursive( lineGroup, false ) ; 
			}
		
			try
			{
				
				lineGroup.Enabled = drawLines ;
				colorsGroup.Enabled = drawLines ;
				useSeparateColorsCheckbox.Enabled = drawLines ;
				thicknessLabel.Enabled = drawLines ;
				lineWidthPicker.Enabled = drawLines ;

				
				// Also three-state, so an indeterminate value takes the separate-colors layout.
				if ( useSeparateColorsCheckbox.Checked ) 
				{
					mainColorLabel.Text = LabAssistantResources.GetDefaultString("mainColor:");

					Value[] values = DataSetUtil.GetValues( 
						dataSets, "appearance.mainColor") ;
				
					mainColorPicker.SetDataSetValues( values ) ;

					baselineLabel.Visible = true ;
					baselineColorPicker.Visible = true ;
					otherLabel   .Visible = true ;
					otherColorPicker   .Visible = true ;

					mainColorLabel		.Enabled = drawLines ;
					mainColorPicker		.Enabled = drawLines ;
					baselineLabel		.Enabled = drawLines ;
					baselineColorPicker	.Enabled = drawLines ;
					otherLabel			.Enabled = drawLines ;
					otherColorPicker	.Enabled = drawLines ;

					ignoredDataComboBox	.Enabled = drawLines ;
					ignoredGroup.Enabled = drawLines ;

					// Each data set lacking the key is given SKIP_AND_DISCONNECT before the common
					// value is read. Merely refreshing the panel therefore writes into the data
					// sets. The single-color branch does not do this.
					for (int i = 0 ; i < dataSets.Length ; i++ )
					{
						if ( !dataSets[ i ].exists( "appearance.ignoredData" ) )
						{
							dataSets[ i ].setInteger( 
								"appearance.ignoredData", 
								(int)IgnoredData.SKIP_AND_DISCONNECT ) ;
						}
					}

					IntEx commonData = DataSetUtil.GetCommonInt( 
						dataSets, 
						"appearance.ignoredData" ) ;

					// When Valid is false the switch is skipped. The ignored-data pickers then
					// keep whatever enabled state and values they had from the previous refresh.
					if ( commonData.Valid ) 
					{
						switch (  (IgnoredData)commonData.Value  ) 
						{
							// The three modes that draw no distinct ignored color share one path.
							// The pickers are disabled and show the normal main, baseline and
							// other colors instead of the ignored-color keys.
							case IgnoredData.DRAW_NORMAL:
								
							case IgnoredData.SKIP_AND_CONNECT:

							case IgnoredData.SKIP_AND_DISCONNECT:
							
								ignoredMainColorPicker.Enabled = false ;
								ignoredBaselineColorPicker.Enabled = false ;
								ignoredOtherColorPicker.Enabled = false ;

								ignoredMainColorPicker.SetDataSetValues( 
									DataSetUtil.GetValues(  
									dataSets, "appearance.mainColor") ) ;

								ignoredBaselineColorPicker.SetDataSetValues( 
									DataSetUtil.GetValues(  
									dataSets, "appearance.baselineColor") ) ;

								ignoredOtherColorPicker.SetDataSetValues( DataSetUtil.GetValues(  
									dataSets, "appearance.otherColor") ) ;
							
								break ;

							// Only this mode enables the ignored pickers (when drawLines is true)
							// and loads them from the ignored-color keys.
							case IgnoredData.DRAW_WITH_DIFFERENT_COLORS:

								UIUtil.setEnabledRecursive( ignoredGroup, drawLines ) ;

								ignoredMainColorPicker.SetDataSetValues( 
									DataSetUtil.GetValues(  
									dataSets, "appearance.ignoredMainColor") ) ;

								ignoredBaselineColorPicker.SetDataSetValues( 
									DataSetUtil.GetValues(  
									dataSets, "appearance.ignoredBaselineColor") ) ;

								ignoredOtherColorPicker.SetDataSetValues( DataSetUtil.GetValues(  
									dataSets, "appearance.ignoredOtherColor") ) ;

								break ;
						}			
					}

					// Both ignored baseline and other pickers stay visible in this layout
					// whichever mode is selected.
					ignoredBaselineColorPicker.Visible = true ;
					ignoredOtherColorPicker   .Visible = true ;

				}
				else 
				{
					// Single-color layout: the main picker reads "appearance.color", and the
					// baseline and other pickers are hidden.
					mainColorLabel.Text = LabAssistantResources.GetDefaultString( "color:" ) ;

					mainColorPicker.SetDataSetValues( 
						DataSetUtil.GetValues( 
						dataSets, "appearance.color" ) ) ;

					baselineLabel.Visible = false ;
					baselineColorPicker.Visible = false ;
					otherLabel   .Visible = false ;
					otherColorPicker   .Visible = false ;

					mainColorLabel		.Enabled = drawLines ;
					mainColorPicker		.Enabled = drawLines ;
	
					ignoredDataComboBox	.Enabled = drawLines ;
					ignoredGroup		.Enabled = drawLines ;

					// Missing keys are not filled in here, so data sets without
					// "appearance.ignoredData" reach GetCommonInt as they are.
					IntEx commonData = DataSetUtil.GetCommonInt( 
						dataSets, 
						"appearance.ignoredData" ) ;

					if ( commonData.Valid ) 
					{
						switch (  (IgnoredData)commonData.Value  ) 
						{
							case IgnoredData.DRAW_NORMAL:
								
							case IgnoredData.SKIP_AND_CONNECT:

							case IgnoredData.SKIP_AND_DISCONNECT:

								// The group stays enabled while its only visible picker is
								// disabled, which leaves the ignored-data combo usable.
								ignoredGroup.Enabled  = drawLines ;
								ignoredMainColorPicker.Enabled = false ;

								// In these modes the disabled picker shows the line color from
								// "appearance.color".
								ignoredMainColorPicker.SetDataSetValues(
									DataSetUtil.GetValues( 
									dataSets, "appearance.color" ) ) ;
							
								break ;

							case IgnoredData.DRAW_WITH_DIFFERENT_COLORS:

								UIUtil.setEnabledRecursive( ignoredGroup, drawLines ) ;

								ignoredMainColorPicker.SetDataSetValues( 
									DataSetUtil.GetValues(  
									dataSets, "appearance.ignoredColor") ) ;
							
								break ;
						}			
					}

					// Only the ignored main picker remains visible in single-color mode.
					ignoredBaselineColorPicker.Visible = false ;
					ignoredOtherColorPicker   .Visible = false ;
				}
			} catch ( DataSetException e ) {
				Unexpected.exception( e ) ; 
			}

		}
		
		//---------------------------------------------------------------------
		// EVENTS

		private void drawLinesCheckbox_checkedChanged(object source, System.EventArgs e)
		{
			// Each of the three handlers reruns the full refresh rather than adjusting only the
			// controls its change affects.
			updateControls() ; 
		}

		//---------------------------------------------------------------------

		private void useSeparateColorsCheckbox_checkedChanged(object source, System.EventArgs e)
		{
			updateControls() ;
		}

		//---------------------------------------------------------------------

		private void ignoredDataComboBox_selectedIndexChanged(object source, System.EventArgs e)
		{
			updateControls() ; 
		}

		//---------------------------------------------------------------------
		// CODE

		#region Code Generated by Visual Designer
		/// <summary> 
		/// Required method for Designer support - do not modify 
		/// the contents of this method with the code editor.
		/// </summary>
		private void InitializeComponent()
		{
			this.panel5 = new System.Windows.Forms.Panel();
			this.drawLinesCheckbox = new SubscriberCheckbox();
			this.lineGroup = new System.Windows.Forms.GroupBox();
			this.connectionLabel = new System.Windows.Forms.Label();
			this.lineWidthPicker = new GaltaVan.LabAssistant.UI.LineWidthPicker();
			this.label54 = new System.Windows.Forms.Label();
			this.thicknessLabel = new System.Windows.Forms.Label();
			this.comboBox63 = new System.Windows.Forms.ComboBox();
			this.useSeparateColorsCheckbox = new SubscriberCheckbox();
			this.colorsGroup = new System.Windows.Forms.GroupBox();
			this.baselineLabel = new System.Windows.Forms.Label();
			this.baselineColorPicker = new SubscriberColorPicker();
			this.mainColorLabel = new System.Windows.Forms.Label();
			this.otherLabel = new System.Windows.Forms.Label();
			this.otherColorPicker = new SubscriberColorPicker();
			this.mainColorPicker = new SubscriberColorPicker();
			this.connectionComboBox = new System.Windows.Forms.ComboBox();
			this.ignoredDataComboBox = new SubscriberComboBox();
			this.ignoredGroup = new System.Windows.Forms.GroupBox();
			this.ignoredMainColorPicker = new SubscriberColorPicker();
			this.ignoredOtherColorPicker = new SubscriberColorPicker();
			this.ignoredBaselineColorPicker = new SubscriberColorPicker();
			this.panel5.SuspendLayout();
			this.lineGroup.SuspendLayout();
			this.colorsGroup.SuspendLayout();
			this.ignoredGroup.SuspendLayout();
			this.SuspendLayout();
			// 
			// panel5
			// 
			this.panel5.Controls.AddRange(new System.Windows.Forms.Control[] {
																				 this.drawLinesCheckbox,
																				 this.lineGroup});
			this.panel5.Dock = System.Windows.Forms.DockStyle.Fill;
			this.panel5.Name = "panel5";
			this.panel5.Size = new System.Drawing.Size(504, 250);
			this.panel5.TabIndex = 0;
			this.panel5.Text = "panel5";
			// 
			// drawLinesCheckbox
			// 
			this.drawLinesCheckbox.DataSetKey = "appearance.showLine";
			this.drawLinesCheckbox.Location = new System.Drawing.Point(20, 8);
			this.drawLinesCheckbox.Name = "drawLinesCheckbox";
			this.drawLinesCheckbox.Size = new System.Drawing.Size(178, 18);
			this.drawLinesCheckbox.TabIndex = 1;
			this.drawLinesCheckbox.Text = "Draw lines between datapoints";
			this.drawLinesCheckbox.ThreeState = true;
			this.drawLinesCheckbox.ValueTransfer = GaltaVan.LabAssistant.UI.ValueTransfer.SET;
			this.drawLinesCheckbox.CheckedChanged += new System.EventHandler(this.drawLinesCheckbox_checkedChanged);
			// 
			// lineGroup
			// 
			this.lineGroup.Controls.AddRange(new System.Windows.Forms.Control[] {
																					this.connectionLabel,
																					this.lineWidthPicker,
																					this.label54,
																					this.thicknessLabel,
																					this.comboBox63,
																					this.useSeparateColorsCheckbox,
																					this.colorsGroup,
																					this.connectionComboBox,
																					this.ignoredDataComboBox,
																					this.ignoredGroup});
			this.lineGroup.Location = new System.Drawing.Point(10, 10);
			this.lineGroup.Name = "lineGroup";
			this.lineGroup.Size = new System.Drawing.Size(484, 204);
			this.lineGroup.TabIndex = 0;
			this.lineGroup.TabStop = false;
			// 
			// connectionLabel
			// 
			this.connectionLabel.Enabled = false;
			this.connectionLabel.Location = new System.Drawing.Point(10, 23);
			this.connectionLabel.Name = "connectionLabel";
			this.connectionLabel.Size = new System.Drawing.Size(68, 14);
			this.connectionLabel.TabIndex = 0;
			this.connectionLabel.Text = "Connection:";
			// 
			// lineWidthPicker
			// 
			this.lineWidthPicker.DataSetKey = "appearance.thickness";
			this.lineWidthPicker.Location = new System.Drawing.Point(304, 44);
			this.lineWidthPicker.Name = "lineWidthPicker";
			this.lineWidthPicker.Size = new System.Drawing.Size(128, 21);
			this.lineWidthPicker.Subscribe = false;
			this.lineWidthPicker.TabIndex = 5;
			this.lineWidthPicker.ValueTransfer = GaltaVan.LabAssistant.UI.ValueTransfer.SUBSCRIBE;
			// 
			// label54
			// 
			this.label54.Enabled = false;
			this.label54.Location = new System.Drawing.Point(242, 23);
			this.label54.Name = "label54";
			this.label54.Size = new System.Drawing.Size(42, 14);
			this.label54.TabIndex = 2;
			this.label54.Text = "Style:";
			// 
			// thicknessLabel
			// 
			this.thicknessLabel.Location = new System.Drawing.Point(242, 47);
			this.thicknessLabel.Name = "thicknessLabel";
			this.thicknessLabel.Size = new System.Drawing.Size(60, 14);
			this.thicknessLabel.TabIndex = 4;
			this.thicknessLabel.Text = "Thickness:";
			// 
			// comboBox63
			// 
			this.comboBox63.Enabled = false;
			this.comboBox63.Location = new System.Drawing.Point(304, 20);
			this.comboBox63.Name = "comboBox63";
			this.comboBox63.Size = new System.Drawing.Size(128, 21);
			this.comboBox63.TabIndex = 3;
			this.comboBox63.Text = "(not implemented)";
			// 
			// useSeparateColorsCheckbox
			// 
			this.useSeparateColorsCheckbox.DataSetKey = "appearance.useSectionColors";
			this.useSeparateColorsCheckbox.Location = new System.Drawing.Point(10, 45);
			this.useSeparateColorsCheckbox.Name = "useSeparateColorsCheckbox";
			this.useSeparateColorsCheckbox.Size = new System.Drawing.Size(232, 18);
			this.useSeparateColorsCheckbox.TabIndex = 7;
			this.useSeparateColorsCheckbox.Text = "Use separate colors for each section type";
			this.useSeparateColorsCheckbox.ThreeState = true;
			this.useSeparateColorsCheckbox.ValueTransfer = GaltaVan.LabAssistant.UI.ValueTransfer.SET;
			this.useSeparateColorsCheckbox.CheckedChanged += new System.EventHandler(this.useSeparateColorsCheckbox_checkedChanged);
			// 
			// colorsGroup
			// 
			this.colorsGroup.Controls.AddRange(new System.Windows.Forms.Control[] {
																					  this.baselineLabel,
																					  this.baselineColorPicker,
																					  this.mainColorLabel,
																					  this.otherLabel,
																					  this.otherColorPicker,
																					  this.mainColorPicker});
			this.colorsGroup.Location = new System.Drawing.Point(10, 68);
			this.colorsGroup.Name = "colorsGroup";
			this.colorsGroup.Size = new System.Drawing.Size(464, 68);
			this.colorsGroup.TabIndex = 6;
			this.colorsGroup.TabStop = false;
			this.colorsGroup.Text = "Line color(s)";
			// 
			// baselineLabel
			// 
			this.baselineLabel.Location = new System.Drawing.Point(112, 20);
			this.baselineLabel.Name = "baselineLabel";
			this.baselineLabel.Size = new System.Drawing.Size(82, 14);
			this.baselineLabel.TabIndex = 2;
			this.baselineLabel.Text = "Baseline color:";
			// 
			// baselineColorPicker
			// 
			this.baselineColorPicker.BackColor = System.Drawing.SystemColors.Window;
			this.baselineColorPicker.BorderStyle = GaltaVan.UI.ControlBorderStyle.Bordered;
			this.baselineColorPicker.Color = System.Drawing.Color.Green;
			this.baselineColorPicker.DataSetKey = "appearance.baselineColor";
			this.baselineColorPicker.Location = new System.Drawing.Point(112, 40);
			this.baselineColorPicker.Name = "baselineColorPicker";
			this.baselineColorPicker.Size = new System.Drawing.Size(92, 21);
			this.baselineColorPicker.TabIndex = 3;
			this.baselineColorPicker.Text = "subscriberColorPicker3";
			this.baselineColorPicker.Undefined = false;
			this.baselineColorPicker.ValueTransfer = GaltaVan.LabAssistant.UI.ValueTransfer.SET;
			// 
			// mainColorLabel
			// 
			this.mainColorLabel.Location = new System.Drawing.Point(10, 18);
			this.mainColorLabel.Name = "mainColorLabel";
			this.mainColorLabel.Size = new System.Drawing.Size(66, 14);
			this.mainColorLabel.TabIndex = 0;
			this.mainColorLabel.Text = "Main color:";
			// 
			// otherLabel
			// 
			this.otherLabel.Location = new System.Drawing.Point(214, 20);
			this.otherLabel.Name = "otherLabel";
			this.otherLabel.Size = new System.Drawing.Size(80, 14);
			this.otherLabel.TabIndex = 4;
			this.otherLabel.Text = "Default color:";
			// 
			// otherColorPicker
			// 
			this.otherColorPicker.BackColor = System.Drawing.SystemColors.Window;
			this.otherColorPicker.BorderStyle = GaltaVan.UI.ControlBorderStyle.Bordered;
			this.otherColorPicker.Color = System.Drawing.Color.Gray;
			this.otherColorPicker.DataSetKey = "appearance.otherColor";
			this.otherColorPicker.Location = new System.Drawing.Point(212, 40);
			this.otherColorPicker.Name = "otherColorPicker";
			this.otherColorPicker.Size = new System.Drawing.Size(92, 21);
			this.otherColorPicker.TabIndex = 5;
			this.otherColorPicker.Text = "subscriberColorPicker3";
			this.otherColorPicker.Undefined = false;
			this.otherColorPicker.ValueTransfer = GaltaVan.LabAssistant.UI.ValueTransfer.SET;
			// 
			// mainColorPicker
			// 
			this.mainColorPicker.BackColor = System.Drawing.SystemColors.Window;
			this.mainColorPicker.BorderStyle = GaltaVan.UI.ControlBorderStyle.Bordered;
			this.mainColorPicker.Color = System.Drawing.Color.Red;
			this.mainColorPicker.DataSetKey = "appearance.mainColor";
			this.mainColorPicker.Location = new System.Drawing.Point(10, 41);
			this.mainColorPicker.Name = "mainColorPicker";
			this.mainColorPicker.Size = new System.Drawing.Size(92, 21);
			this.mainColorPicker.TabIndex = 1;
			this.mainColorPicker.Text = "subscriberColorPicker3";
			this.mainColorPicker.Undefined = false;
			this.mainColorPicker.ValueTransfer = GaltaVan.LabAssistant.UI.ValueTransfer.SET;
			// 
			// connectionComboBox
			// 
			this.connectionComboBox.Enabled = false;
			this.connectionComboBox.Items.AddRange(new object[] {
																	"None",
																	"Straight",
																	"Spline",
																	"etc."});
			this.connectionComboBox.Location = new System.Drawing.Point(90, 20);
			this.connectionComboBox.Name = "connectionComboBox";
			this.connectionComboBox.Size = new System.Drawing.Size(118, 21);
			this.connectionComboBox.TabIndex = 1;
			this.connectionComboBox.Text = "Straight";
			// 
			// ignoredDataComboBox
			// 
			this.ignoredDataComboBox.DataSetKey = "appearance.ignoredData";
			this.ignoredDataComboBox.IntValue = 0;
			this.ignoredDataComboBox.Location = new System.Drawing.Point(122, 142);
			this.ignoredDataComboBox.Name = "ignoredDataComboBox";
			this.ignoredDataComboBox.Size = new System.Drawing.Size(192, 21);
			this.ignoredDataComboBox.TabIndex = 9;
			this.ignoredDataComboBox.Value = null;
			this.ignoredDataComboBox.ValueTransfer = GaltaVan.LabAssistant.UI.ValueTransfer.SET;
			this.ignoredDataComboBox.WantReturn = false;
			this.ignoredDataComboBox.SelectedIndexChanged += new System.EventHandler(this.ignoredDataComboBox_selectedIndexChanged);
			// 
			// ignoredGroup
			// 
			this.ignoredGroup.Controls.AddRange(new System.Windows.Forms.Control[] {
																					   this.ignoredMainColorPicker,
																					   this.ignoredOtherColorPicker,
																					   this.ignoredBaselineColorPicker});
			this.ignoredGroup.Location = new System.Drawing.Point(8, 144);
			this.ignoredGroup.Name = "ignoredGroup";
			this.ignoredGroup.Size = new System.Drawing.Size(464, 52);
			this.ignoredGroup.TabIndex = 8;
			this.ignoredGroup.TabStop = false;
			this.ignoredGroup.Text = "Ignored data:";
			// 
			// ignoredMainColorPicker
			// 
			this.ignoredMainColorPicker.BackColor = System.Drawing.SystemColors.Window;
			this.ignoredMainColorPicker.BorderStyle = GaltaVan.UI.ControlBorderStyle.Bordered;
			this.ignoredMainColorPicker.Color = System.Drawing.Color.LightGray;
			this.ignoredMainColorPicker.DataSetKey = "appearance.ignoredColor";
			this.ignoredMainColorPicker.Location = new System.Drawing.Point(12, 25);
			this.ignoredMainColorPicker.Name = "ignoredMainColorPicker";
			this.ignoredMainColorPicker.Size = new System.Drawing.Size(92, 21);
			this.ignoredMainColorPicker.TabIndex = 0;
			this.ignoredMainColorPicker.Text = "subscriberColorPicker3";
			this.ignoredMainColorPicker.Undefined = false;
			this.ignoredMainColorPicker.ValueTransfer = GaltaVan.LabAssistant.UI.ValueTransfer.SET;
			// 
			// ignoredOtherColorPicker
			// 
			this.ignoredOtherColorPicker.BackColor = System.Drawing.SystemColors.Window;
			this.ignoredOtherColorPicker.BorderStyle = GaltaVan.UI.ControlBorderStyle.Bordered;
			this.ignoredOtherColorPicker.Color = System.Drawing.Color.LightGray;
			this.ignoredOtherColorPicker.DataSetKey = "appearance.ignoredOtherColor";
			this.ignoredOtherColorPicker.Location = new System.Drawing.Point(214, 24);
			this.ignoredOtherColorPicker.Name = "ignoredOtherColorPicker";
			this.ignoredOtherColorPicker.Size = new System.Drawing.Size(92, 21);
			this.ignoredOtherColorPicker.TabIndex = 2;
			this.ignoredOtherColorPicker.Text = "subscriberColorPicker3";
			this.ignoredOtherColorPicker.Undefined = false;
			this.ignoredOtherColorPicker.ValueTransfer = GaltaVan.LabAssistant.UI.ValueTransfer.SET;
			// 
			// ignoredBaselineColorPicker
			// 
			this.ignoredBaselineColorPicker.BackColor = System.Drawing.SystemColors.Window;
			this.ignoredBaselineColorPicker.BorderStyle = GaltaVan.UI.ControlBorderStyle.Bordered;
			this.ignoredBaselineColorPicker.Color = System.Drawing.Color.LightGray;
			this.ignoredBaselineColorPicker.DataSetKey = "appearance.ignoredBaselineColor";
			this.ignoredBaselineColorPicker.Location = new System.Drawing.Point(114, 24);
			this.ignoredBaselineColorPicker.Name = "ignoredBaselineColorPicker";
			this.ignoredBaselineColorPicker.Size = new System.Drawing.Size(92, 21);
			this.ignoredBaselineColorPicker.TabIndex = 1;
			this.ignoredBaselineColorPicker.Text = "subscriberColorPicker3";
			this.ignoredBaselineColorPicker.Undefined = false;
			this.ignoredBaselineColorPicker.ValueTransfer = GaltaVan.LabAssistant.UI.ValueTransfer.SET;
			// 
			// LinePropertiesControl
			// 
			this.Controls.AddRange(new System.Windows.Forms.Control[] {
																		  this.panel5});
			this.Name = "LinePropertiesControl";
			this.Size = new System.Drawing.Size(504, 250);
			this.panel5.ResumeLayout(false);
			this.lineGroup.ResumeLayout(false);
			this.colorsGroup.ResumeLayout(false);
			this.ignoredGroup.ResumeLayout(false);
			this.ResumeLayout(false);

		}
		#endregion
 
	}
}
