/*
 * A tool window for an interactive curve fit. The left panel shows the fitting function and a
 * label per fit parameter. The right settings panel holds an optional caller-supplied control, a
 * checked drop-down choosing which parameters are included, a color picker and report/graph
 * checkboxes. Callers register parameters with SetFitParameters, which creates labels and include
 * items keyed by parameter Id, choose the shown labels with SetLessParameters/SetMoreParameters,
 * and refresh label text with SetFitResults. Toggling settings or More/Less resizes the window
 * through UpdateShownControls.
 */
using System;
using System.Drawing;
using System.Collections;
using System.ComponentModel;
using System.Windows.Forms;
using GaltaVan.Util;
using GaltaVan.UI;
using GaltaVan.UI.Layouts;
using GaltaVan.LabAssistant.UI;
using GaltaVan.LabAssistant.UI.Plots;
using GaltaVan.LabAssistant.Core;

namespace GaltaVan.LabAssistant.Report.Graph {
	internal class InteractiveFitForm : GaltaVan.UI.TopLevelForm {
		private System.Windows.Forms.Panel stdPanel;
		internal System.Windows.Forms.Button settingsButton;
		private System.Windows.Forms.Label label1;
		internal System.Windows.Forms.Button bnMoreLess;
		internal System.Windows.Forms.GroupBox resultsGroup;
		internal System.Windows.Forms.Label msgLabel;
		private System.Windows.Forms.Panel settingsPanel;
		private System.Windows.Forms.Label label5;
		private GaltaVan.UI.Layouts.GridFlowLayout gridFlowLayout;

		internal GaltaVan.UI.RichTextLabel lblNdf;

		private bool settingsShown;
		private bool moreShown;
		private bool includedParametersChanged;

		private string[] moreParameters;
		private string[] lessParameters;
		private int orgSettingsHeight;
		private int resultsMargin;

		private GaltaVan.UI.RichTextLabel lblStdDev;
		private GaltaVan.UI.RichTextLabel lblFitFunction;

		private System.Windows.Forms.Panel customSettingsPanel;

		private InteractiveGraphFitterMode interactiveFitter;
		private Hashtable parameterLabels = new Hashtable();
		private Hashtable includeItems = new Hashtable();
		private GaltaVan.LabAssistant.UI.Plots.InteractiveFitParameter[] fitParameters;

		private GaltaVan.Util.Unit stdDevUnit;

		/// <summary>
		/// Required designer variable.
		/// </summary>
		private System.ComponentModel.IContainer components = new System.ComponentModel.Container();

		internal GaltaVan.UI.ColorPicker fitColorPicker;
		internal System.Windows.Forms.CheckBox cbAddToReport;
		internal System.Windows.Forms.CheckBox cbAddToGraph;
		
		private GaltaVan.LabAssistant.UI.DropDownCheckedListBox ddAddResults;
		/// <summary>
		/// resultsMargin is the designer gap below resultsGroup and is reused whenever the window
		/// height is recomputed. When a settings control is given, the window and
		/// customSettingsPanel are resized by its height difference (which may be negative) before
		/// the control is added.
		/// </summary>
		internal InteractiveFitForm(InteractiveGraphFitterMode interactiveFitter, Control settingsControl) {

			InitializeComponent();
			this.interactiveFitter = interactiveFitter;

			resultsMargin = ClientSize.Height - resultsGroup.Bottom;

			Size currSize = this.ClientSize;

			if(settingsControl != null) {
				int dWidth = settingsControl.Width - customSettingsPanel.Width;
				if(dWidth > 0) {
					currSize.Width += dWidth;
				} else {
					customSettingsPanel.Width -= dWidth;
				}

				int dHeight = settingsControl.Height - customSettingsPanel.Height;

				currSize.Height += dHeight;
				this.ClientSize = currSize;

				customSettingsPanel.Height += dHeight;
				this.customSettingsPanel.Controls.Add(settingsControl);
				
			}

			// The size is saved before undocking so settingsPanel keeps its Fill-computed size
			// instead of changing when the window width later changes.
			Size tmpSize = settingsPanel.Size;
			settingsPanel.Dock = DockStyle.None;
			settingsPanel.Size = tmpSize;

			orgSettingsHeight = settingsPanel.Height;

			// Setting the client width to settingsPanel.Left clips the settings panel out of view,
			// which matches settingsShown starting false.
			ClientSize = new Size(settingsPanel.Left, ClientSize.Height);
		}

		/// <summary>
		/// Copies each item's Included flag onto its check box. If this raises ItemCheck, the
		/// handler finds no difference and leaves includedParametersChanged unset.
		/// </summary>
		private void UpdateIncludeChecks() {
			for(int i = 0; i < ddAddResults.Items.Count;i++) {
				IncludeItem item = ddAddResults.Items[i] as IncludeItem;
				ddAddResults.SetItemChecked(i, item.Included);
			}
		}


		/// <summary>
		/// Existing items and labels are reused by Id, so an Included flag survives repeated calls.
		/// Each label's text is reset to the parameter name plus a colon until SetFitResults
		/// overwrites it. The drop-down is rebuilt in the order of the given array.
		/// </summary>
		internal void SetFitParameters(GaltaVan.LabAssistant.UI.Plots.InteractiveFitParameter[] fitParameters) {
			this.fitParameters = fitParameters;

																	 
			object[] includedItems = new object[fitParameters.Length];
			for(int i = 0; i < fitParameters.Length; i++) {
				GaltaVan.LabAssistant.UI.Plots.InteractiveFitParameter fitParameter = fitParameters[i];

				IncludeItem item = includeItems[fitParameter.Id] as IncludeItem;
				if(item == null) {
					item = new IncludeItem(fitParameter);
					includeItems[fitParameter.Id] = item;
				}
				includedItems[i] = item;

				RichTextLabel localLabel = parameterLabels[fitParameter.Id] as RichTextLabel;
				if(localLabel == null) {
					localLabel = new RichTextLabel();
					parameterLabels[fitParameter.Id] = localLabel;
				}

				localLabel.RTF = fitParameter.Name.Rtf + ":";
				
			}

			ddAddResults.Items.Clear();
			ddAddResults.Items.AddRange(includedItems);
			UpdateIncludeChecks();
		}

		/// <summary>
		/// Re-layout happens only when the "more" list is the one currently displayed.
		/// </summary>
		internal void SetMoreParameters(string[] parameters) {
			moreParameters = parameters;
			if(moreShown) {
				UpdateShownControls();
			}
		}

		internal void SetLessParameters(string[] parameters) {
			lessParameters = parameters;
			if(!moreShown) {
				UpdateShownControls();
			}
		}

		/// <summary>
		/// Clears every flag, then sets those whose Id is listed. Unknown Ids are ignored.
		/// includedParametersChanged is reset, so the state set here counts as the unchanged
		/// baseline.
		/// </summary>
		internal void SetIncludedParameters(string[] parameters) {
			foreach(IncludeItem item in includeItems.Values) {
				item.Included = false;
			}

			for(int i = 0; i < parameters.Length; i++) {
				IncludeItem item = includeItems[parameters[i]] as IncludeItem;
				if(item != null) {
					item.Included = true;
				}
			}

			includedParametersChanged = false;
			UpdateIncludeChecks();
		}

		internal bool IncludedParametersChanged {
			get {
				return includedParametersChanged;
			}
		}

		/// <summary>
		/// Reads the drop-down's check state, not the Included flags, and returns Ids in drop-down
		/// order.
		/// </summary>
		internal string[] GetIncludedParameters() {
			ArrayList ret = new ArrayList();
			for(int i = 0; i < ddAddResults.Items.Count;i++) {
				if(ddAddResults.GetItemChecked(i)) {
					ret.Add(((IncludeItem)ddAddResults.Items[i]).FitParameter.Id);
				}
			}

			return (string[])ret.ToArray(typeof(string));
		}

		internal void SetFunctionString(RichTextString functionString) {
			lblFitFunction.RTF = functionString.Rtf;
		}

		internal void SetFunctionUnit(Unit unit) {
			this.stdDevUnit = unit;
		}

		internal System.Drawing.Color FittedColor {
			get {
				return fitColorPicker.Color;
			}
		}



		/// <summary>
		/// A null list is treated as empty, which leaves resultsGroup with no children.
		/// </summary>
		private void UpdateShownControls() {
			string[] parameters;
			if(moreShown) {
				parameters = moreParameters;
			} else {
				parameters = lessParameters;
			}

			if(parameters == null) {
				parameters = new string[0];
			}

			int numParams = parameters.Length;

			Control[] shownLabels = new Control[numParams];
			int controlIndex = 0;
			// Labels are looked up by Id, so only Ids registered by SetFitParameters have labels.
			for(int i = 0; i < parameters.Length; i++) {
				string param = parameters[i];
				shownLabels[controlIndex++] = parameterLabels[param] as RichTextLabel;
			}

			resultsGroup.SuspendLayout();
			// Clearing also removes the designer's std. dev and NDF labels from the group.
			resultsGroup.Controls.Clear();
			resultsGroup.Controls.AddRange(shownLabels);
			resultsGroup.ResumeLayout(true);
																		  
			// Read after ResumeLayout so any resize of resultsGroup during layout counts. Example:
			// with the designer layout, Bottom 143 plus margin 47 gives 190.
			int bottom = resultsGroup.Bottom + resultsMargin;

			// While settings are visible the window is kept at least as tall as the settings panel
			// was initially.
			if(settingsShown) {
				bottom = Math.Max(orgSettingsHeight, bottom);
			}

			int dHeight = bottom - ClientSize.Height;

			ClientSize = new Size(ClientSize.Width, bottom);
			// settingsPanel is undocked, so its height is moved by the same delta to stay level
			// with the window.
			settingsPanel.Height += dHeight;
		}

		/// <summary>
		/// Returns false for an Id that SetFitParameters never registered.
		/// </summary>
		internal bool IncludeParameter(string id) {
			IncludeItem item = includeItems[id] as IncludeItem;
			return item != null && item.Included;
		}

		/// <summary>
		/// Requires a prior SetFitParameters call, because it walks fitParameters and each one's
		/// label from parameterLabels.
		/// </summary>
		internal void SetFitResults(GaltaVan.LabAssistant.UI.Plots.InteractiveFitResults results) {
			
			System.Text.StringBuilder sb = new System.Text.StringBuilder();
			for(int i = 0; i < fitParameters.Length;i++) {
				GaltaVan.LabAssistant.UI.Plots.InteractiveFitParameter fitParameter = 
					fitParameters[i];

				RichTextLabel localLabel = parameterLabels[fitParameter.Id] as RichTextLabel;

				// The label text is replaced by the fitter's formatted result for this parameter.
				localLabel.RTF = interactiveFitter.CreateParameterResult(results, 
					fitParameter,
					true, 
					true);

				sb.Length = 0;
			}
		}

		/// <summary>
		/// Clean up any resources being used.
		/// </summary>
		protected override void Dispose( bool disposing ) {
			if(disposing && components != null) {
				components.Dispose();
			}
			base.Dispose( disposing );
		}

		#region Windows Form Designer generated code
		/// <summary>
		/// Required method for Designer support - do not modify
		/// the contents of this method with the code editor.
		/// </summary>
		private void InitializeComponent()
		{
			this.lblFitFunction = new GaltaVan.UI.RichTextLabel();
			this.stdPanel = new System.Windows.Forms.Panel();
			this.bnMoreLess = new System.Windows.Forms.Button();
			this.label1 = new System.Windows.Forms.Label();
			this.settingsButton = new System.Windows.Forms.Button();
			this.resultsGroup = new System.Windows.Forms.GroupBox();
			this.lblStdDev = new GaltaVan.UI.RichTextLabel();
			this.lblNdf = new GaltaVan.UI.RichTextLabel();
			this.msgLabel = new System.Windows.Forms.Label();
			this.settingsPanel = new System.Windows.Forms.Panel();
			this.ddAddResults = new GaltaVan.LabAssistant.UI.DropDownCheckedListBox();
			this.customSettingsPanel = new System.Windows.Forms.Panel();
			this.label5 = new System.Windows.Forms.Label();
			this.fitColorPicker = new GaltaVan.UI.ColorPicker();
			this.cbAddToGraph = new System.Windows.Forms.CheckBox();
			this.cbAddToReport = new System.Windows.Forms.CheckBox();
			this.gridFlowLayout = new GaltaVan.UI.Layouts.GridFlowLayout();
			this.stdPanel.SuspendLayout();
			this.resultsGroup.SuspendLayout();
			this.settingsPanel.SuspendLayout();
			this.SuspendLayout();

			this.lblFitFunction.Font = new System.Drawing.Font("Times New Roman", 14.25F);
			this.lblFitFunction.HorizontalVisible = GaltaVan.UI.ScrollBarVisible.Never;
			this.lblFitFunction.Location = new System.Drawing.Point(14, 38);
			this.lblFitFunction.Name = "lblFitFunction";
			this.lblFitFunction.RTF = "y = A·e{\\super -(x-x{\\sub 0})/{\\f1 t}} + C";
			this.lblFitFunction.Size = new System.Drawing.Size(172, 23);
			this.lblFitFunction.TabIndex = 0;
			this.lblFitFunction.VerticalVisible = GaltaVan.UI.ScrollBarVisible.Never;
			// 
			// stdPanel
			// 
			this.stdPanel.Controls.Add(this.bnMoreLess);
			this.stdPanel.Controls.Add(this.label1);
			this.stdPanel.Controls.Add(this.settingsButton);
			this.stdPanel.Controls.Add(this.lblFitFunction);
			this.stdPanel.Controls.Add(this.resultsGroup);
			this.stdPanel.Controls.Add(this.msgLabel);
			this.stdPanel.Dock = System.Windows.Forms.DockStyle.Left;
			this.stdPanel.Location = new System.Drawing.Point(0, 0);
			this.stdPanel.Name = "stdPanel";
			this.stdPanel.Size = new System.Drawing.Size(198, 190);
			this.stdPanel.TabIndex = 2;
			this.stdPanel.Text = "panel1";
			// 
			// bnMoreLess
			// 
			this.bnMoreLess.Location = new System.Drawing.Point(140, 88);
			this.bnMoreLess.Name = "bnMoreLess";
			this.bnMoreLess.Size = new System.Drawing.Size(42, 18);
			this.bnMoreLess.TabIndex = 11;
			this.bnMoreLess.Text = "More";
			this.bnMoreLess.Click += new System.EventHandler(this.bnMoreLess_Click);
			// 
			// label1
			// 
			this.label1.Location = new System.Drawing.Point(10, 10);
			this.label1.Name = "label1";
			this.label1.Size = new System.Drawing.Size(100, 14);
			this.label1.TabIndex = 2;
			this.label1.Text = "Fitting function:";
			this.label1.Click += new System.EventHandler(this.label1_Click);
			// 
			// settingsButton

			this.settingsButton.Anchor = ((System.Windows.Forms.AnchorStyles)((System.Windows.Forms.AnchorStyles.Bottom | System.Windows.Forms.AnchorStyles.Left)));
			this.settingsButton.Location = new System.Drawing.Point(118, 160);
			this.settingsButton.Name = "settingsButton";
			this.settingsButton.Size = new System.Drawing.Size(70, 23);
			this.settingsButton.TabIndex = 0;
			this.settingsButton.Text = "Settings >>";
			this.settingsButton.Click += new System.EventHandler(this.settingsButton_Click);
			// 
			// resultsGroup
			// 
			this.resultsGroup.Controls.Add(this.lblStdDev);
			this.resultsGroup.Controls.Add(this.lblNdf);
			this.resultsGroup.Location = new System.Drawing.Point(10, 92);
			this.resultsGroup.Name = "resultsGroup";
			this.resultsGroup.Size = new System.Drawing.Size(180, 51);
			this.resultsGroup.TabIndex = 1;
			this.resultsGroup.TabStop = false;
			this.resultsGroup.Text = "Fit results";
			this.resultsGroup.Visible = false;
			this.resultsGroup.Enter += new System.EventHandler(this.integralGroup_Enter);
			// 
			// lblStdDev
			// 
			this.lblStdDev.HorizontalVisible = GaltaVan.UI.ScrollBarVisible.Never;
			this.lblStdDev.Location = new System.Drawing.Point(8, 16);
			this.lblStdDev.Name = "lblStdDev";
			this.lblStdDev.RTF = "Std. dev:";
			this.lblStdDev.Size = new System.Drawing.Size(164, 13);
			this.lblStdDev.TabIndex = 5;
			this.lblStdDev.VerticalVisible = GaltaVan.UI.ScrollBarVisible.Never;
			// 
			// lblNdf
			// 
			this.lblNdf.HorizontalVisible = GaltaVan.UI.ScrollBarVisible.Never;
			this.lblNdf.Location = new System.Drawing.Point(8, 30);
			this.lblNdf.Name = "lblNdf";
			this.lblNdf.RTF = "NDF:";
			this.lblNdf.Size = new System.Drawing.Size(164, 13);
			this.lblNdf.TabIndex = 15;
			this.lblNdf.VerticalVisible = GaltaVan.UI.ScrollBarVisible.Never;
			// 
			// msgLabel
			// 
			this.msgLabel.Font = new System.Drawing.Font("Arial", 12F, System.Drawing.FontStyle.Bold, System.Drawing.GraphicsUnit.Point, ((System.Byte)(0)));
			this.msgLabel.Location = new System.Drawing.Point(16, 88);
			this.msgLabel.Name = "msgLabel";
			this.msgLabel.Size = new System.Drawing.Size(166, 34);
			this.msgLabel.TabIndex = 12;
			this.msgLabel.Text = "Choose curve to fit";
			this.msgLabel.Visible = false;
			// 
			// settingsPanel
			// 
			this.settingsPanel.BorderStyle = System.Windows.Forms.BorderStyle.Fixed3D;
			this.settingsPanel.Controls.Add(this.ddAddResults);
			this.settingsPanel.Controls.Add(this.customSettingsPanel);
			this.settingsPanel.Controls.Add(this.label5);
			this.settingsPanel.Controls.Add(this.fitColorPicker);
			this.settingsPanel.Controls.Add(this.cbAddToGraph);
			this.settingsPanel.Controls.Add(this.cbAddToReport);
			this.settingsPanel.Dock = System.Windows.Forms.DockStyle.Fill;
			this.settingsPanel.Location = new System.Drawing.Point(198, 0);
			this.settingsPanel.Name = "settingsPanel";
			this.settingsPanel.Size = new System.Drawing.Size(156, 190);
			this.settingsPanel.TabIndex = 21;
			// 
			// ddAddResults
			// 
			this.ddAddResults.Anchor = ((System.Windows.Forms.AnchorStyles)((System.Windows.Forms.AnchorStyles.Bottom | System.Windows.Forms.AnchorStyles.Left)));
			this.ddAddResults.BackColor = System.Drawing.SystemColors.Window;
			this.ddAddResults.BorderStyle = GaltaVan.UI.ControlBorderStyle.SingleThin;
			this.ddAddResults.Location = new System.Drawing.Point(30, 120);
			this.ddAddResults.Name = "ddAddResults";
			this.ddAddResults.Size = new System.Drawing.Size(120, 23);
			this.ddAddResults.TabIndex = 30;
			this.ddAddResults.ItemCheck += new System.Windows.Forms.ItemCheckEventHandler(this.ddAddResults_ItemCheck);
			// 
			// customSettingsPanel
			// 
			this.customSettingsPanel.Dock = System.Windows.Forms.DockStyle.Top;
			this.customSettingsPanel.Location = new System.Drawing.Point(0, 0);
			this.customSettingsPanel.Name = "customSettingsPanel";
			this.customSettingsPanel.Size = new System.Drawing.Size(152, 100);
			this.customSettingsPanel.TabIndex = 28;
			// 
			// label5
			// 
			this.label5.Anchor = ((System.Windows.Forms.AnchorStyles)((System.Windows.Forms.AnchorStyles.Bottom | System.Windows.Forms.AnchorStyles.Left)));
			this.label5.Location = new System.Drawing.Point(32, 166);
			this.label5.Name = "label5";
			this.label5.Size = new System.Drawing.Size(36, 16);
			this.label5.TabIndex = 27;
			this.label5.Text = "Color:";
			// 
			// fitColorPicker
			// 
			this.fitColorPicker.Anchor = ((System.Windows.Forms.AnchorStyles)((System.Windows.Forms.AnchorStyles.Bottom | System.Windows.Forms.AnchorStyles.Left)));
			this.fitColorPicker.BackColor = System.Drawing.SystemColors.Window;
			this.fitColorPicker.BorderStyle = GaltaVan.UI.ControlBorderStyle.SingleThin;
			this.fitColorPicker.Color = System.Drawing.Color.Blue;
			this.fitColorPicker.Location = new System.Drawing.Point(74, 164);
			this.fitColorPicker.Name = "fitColorPicker";
			this.fitColorPicker.Size = new System.Drawing.Size(52, 21);
			this.fitColorPicker.TabIndex = 26;
			// 
			// cbAddToGraph
			// 
			this.cbAddToGraph.Anchor = ((System.Windows.Forms.AnchorStyles)((System.Windows.Forms.AnchorStyles.Bottom | System.Windows.Forms.AnchorStyles.Left)));
			this.cbAddToGraph.Checked = true;
			this.cbAddToGraph.CheckState = System.Windows.Forms.CheckState.Checked;
			this.cbAddToGraph.Location = new System.Drawing.Point(14, 146);
			this.cbAddToGraph.Name = "cbAddToGraph";
			this.cbAddToGraph.Size = new System.Drawing.Size(126, 16);
			this.cbAddToGraph.TabIndex = 25;
			this.cbAddToGraph.Text = "Add curve to graph";
			this.cbAddToGraph.CheckedChanged += new System.EventHandler(this.checkBox1_CheckedChanged);
			// 
			// cbAddToReport
			// 
			this.cbAddToReport.Anchor = ((System.Windows.Forms.AnchorStyles)((System.Windows.Forms.AnchorStyles.Bottom | System.Windows.Forms.AnchorStyles.Left)));
			this.cbAddToReport.Checked = true;
			this.cbAddToReport.CheckState = System.Windows.Forms.CheckState.Checked;
			this.cbAddToReport.Location = new System.Drawing.Point(14, 102);
			this.cbAddToReport.Name = "cbAddToReport";
			this.cbAddToReport.Size = new System.Drawing.Size(126, 16);
			this.cbAddToReport.TabIndex = 22;
			this.cbAddToReport.Text = "Add results to report";
			//
			// gridFlowLayout

			this.gridFlowLayout.AutoResizeTarget = ((GaltaVan.UI.AutoResize)(GaltaVan.UI.AutoResize.Both));
			this.gridFlowLayout.BottomMargin = 8;
			this.gridFlowLayout.Columns = new GaltaVan.UI.Layouts.GridColumn[0];
			this.gridFlowLayout.FillColumns = false;
			this.gridFlowLayout.FillRows = true;
			this.gridFlowLayout.FixedHeight = false;
			this.gridFlowLayout.FixedWidth = false;
			this.gridFlowLayout.FlowDirection = GaltaVan.UI.FlowDirection.LeftToRight;
			this.gridFlowLayout.HorizontalAlignment = System.Windows.Forms.HorizontalAlignment.Left;
			this.gridFlowLayout.HorizontalGap = 4;
			this.gridFlowLayout.HorizontalMargin = 8;
			this.gridFlowLayout.MaxColumns = 1;
			this.gridFlowLayout.MaxRows = 0;
			this.gridFlowLayout.MinColumns = 2;
			this.gridFlowLayout.MinRows = 1;
			this.gridFlowLayout.Rows = new GaltaVan.UI.Layouts.GridRow[] {
																			new GaltaVan.UI.Layouts.GridRow(GaltaVan.UI.VerticalAlignment.Center, true)};
			this.gridFlowLayout.Target = this.resultsGroup;
			this.gridFlowLayout.TopMargin = 16;
			this.gridFlowLayout.TrimChildren = true;
			this.gridFlowLayout.VerticalAlignment = GaltaVan.UI.VerticalAlignment.Top;
			this.gridFlowLayout.VerticalGap = 1;
			// 
			// InteractiveFitForm
			// 
			this.AutoScaleBaseSize = new System.Drawing.Size(5, 13);
			this.ClientSize = new System.Drawing.Size(354, 190);
			this.Controls.Add(this.settingsPanel);
			this.Controls.Add(this.stdPanel);
			this.FormBorderStyle = System.Windows.Forms.FormBorderStyle.FixedToolWindow;
			this.Name = "InteractiveFitForm";
			this.ShowInTaskbar = false;
			this.StartPosition = System.Windows.Forms.FormStartPosition.Manual;
			this.Text = "Exponential Fit";
			this.stdPanel.ResumeLayout(false);
			this.resultsGroup.ResumeLayout(false);
			this.settingsPanel.ResumeLayout(false);
			this.ResumeLayout(false);

		}
		#endregion

		private void integralGroup_Enter(object sender, System.EventArgs e) {
		
		}

		private void label1_Click(object sender, System.EventArgs e) {
		
		}

		private void groupBox2_Enter(object sender, System.EventArgs e) {
		
		}

		/// <summary>
		/// Because settingsPanel is undocked, showing or hiding it means adding or removing its
		/// width from the window. UpdateShownControls then applies the minimum-height rule for the
		/// new state.
		/// </summary>
		private void settingsButton_Click(object sender, System.EventArgs e) {
			if(settingsShown) {
				Width -= settingsPanel.Width;
				settingsShown = false;
				settingsButton.Text = LabAssistantResources.GetDefaultString("btn_showSettings");
			} else {
				Width += settingsPanel.Width;
				settingsShown = true;
				settingsButton.Text = LabAssistantResources.GetDefaultString("btn_hideSettings");
			}
			UpdateShownControls();
		}

		/// <summary>
		/// Flips between the "more" and "less" lists and sets the button caption from resources.
		/// </summary>
		private void bnMoreLess_Click(object sender, System.EventArgs e) {
			moreShown = !moreShown;
			bnMoreLess.Text = LabAssistantResources.GetDefaultString(moreShown ? "less" : "more");
			UpdateShownControls();
		}

		private void checkBox1_CheckedChanged(object sender, System.EventArgs e) {
		
		}

		/// <summary>
		/// e.NewValue is the state about to be applied. The changed flag is set only when the check
		/// actually differs from the item's flag.
		/// </summary>
		private void ddAddResults_ItemCheck(object sender, System.Windows.Forms.ItemCheckEventArgs e) {
			IncludeItem item = (IncludeItem)ddAddResults.Items[e.Index];
			if(item.Included != (e.NewValue == CheckState.Checked)) {
				item.Included = e.NewValue == CheckState.Checked;
				includedParametersChanged = true;
			}
		}

		/// <summary>
		/// Pairs a fit parameter with its include flag. ToString supplies the plain-text parameter
		/// name, which is the text a list shows for an object by default.
		/// </summary>
		private class IncludeItem {
			internal GaltaVan.LabAssistant.UI.Plots.InteractiveFitParameter FitParameter;
			internal bool Included;

			internal IncludeItem(GaltaVan.LabAssistant.UI.Plots.InteractiveFitParameter fitParameter) {
				FitParameter = fitParameter;
			}

			public override string ToString() {
				return FitParameter.Name.PlainText;
			}
		}
	}
}
