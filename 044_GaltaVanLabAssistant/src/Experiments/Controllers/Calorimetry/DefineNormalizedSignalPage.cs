/*
 * A wizard page that lets the user choose how each calorimeter signal is normalized. On
 * construction it reads the wizard's calorimeter signal tables. For every table that has a
 * normalizedHeatFlow function column, it copies the hidden designer group into a live group
 * holding a list, a value editor and a unit editor, driven by a started NormalizeEditor. While the
 * wizard is customizing, the panel is hidden and an explanatory label is shown instead. Disposing
 * the page stops every editor it started.
 */
using System.Drawing;
using System.ComponentModel;
using System.Windows.Forms;

using GaltaVan.Core;
using GaltaVan.Util;
using GaltaVan.UI;
using GaltaVan.DataSets;

using GaltaVan.LabAssistant.Experiments;
using GaltaVan.LabAssistant.Experiments.Controllers;
using GaltaVan.LabAssistant.Experiments.Controllers.Calorimetry;
using GaltaVan.LabAssistant.Experiments.Controllers.Calorimetry.Ampoule;
using GaltaVan.LabAssistant.UI;
using GaltaVan.LabAssistant.Core;

namespace GaltaVan.LabAssistant.Experiments.Controllers.Calorimetry
{
	/// <summary>
	/// Summary description for DefineNormalizedSignalPage.
	/// </summary>
	public class DefineNormalizedSignalPage : Form
	{
		private System.Windows.Forms.Label noNormalizeLabel;
		private GaltaVan.UI.RichTextLabel richTextLabel23;
		private GaltaVan.UI.RichTextLabel richTextLabel22;
		private System.Windows.Forms.Panel normalizePanel;
		/// <summary>
		/// Designer template: it stays hidden, and its bounds and texts, together with those of its
		/// child controls, are copied into each generated group.
		/// </summary>
		private System.Windows.Forms.GroupBox normalizeGroup;
		private System.Windows.Forms.Label normalizeLabel;
		private System.Windows.Forms.Label normalizeValueLabel;
		private System.Windows.Forms.ComboBox normalizeList;
		private System.Windows.Forms.Label normalizeUnitLabel;
		private GaltaVan.UI.FormattedEdit normalizeValueEdit;
		private System.Windows.Forms.TextBox normalizeUnitEdit;
		/// <summary>
		/// Required designer variable.
		/// </summary>
		private System.ComponentModel.Container components = null;

        private CalorimetricExperimentWizard wizard;
	    private GaltaVan.UI.Layouts.GridFlowLayout normalizeLayout;

        /// <summary>
        /// One slot per signal table, matching the tables by index; a slot stays null when its
        /// table has no normalization data. The field itself is null before InitNormalizePanel
        /// builds it, in customizing mode, and after cleanup.
        /// </summary>
        private NormalizeEditor[] normalizeEditors;

		public DefineNormalizedSignalPage(CalorimetricExperimentWizard wizard)
		{
			InitializeComponent();
            // Set before InitNormalizePanel, which reads it; InitializeComponent runs first so the
            // template controls exist.
            this.wizard = wizard;

            InitNormalizePanel();
		}

        /// <summary>
        /// Try to extract normalization information from the provided signal data.
        /// </summary>
        /// <param name="table"></param>
        /// <returns>The normalization information, or null if not available.</returns>
        private DataSet ExtractNormalizeData(TableValue table)
        {
            try
            {
                if (table.hasColumn("normalizedHeatFlow"))
                {
                    // Only DataSetException is caught; if the column is of another type, the cast
                    // throws InvalidCastException, which propagates to the caller.
                    AmpouleNormalizedDoubleColumn funcColumn = (AmpouleNormalizedDoubleColumn)
                        table.getFunctionColumn("normalizedHeatFlow");
                    return funcColumn.getNormalizeData();
                }
            }
            catch (DataSetException e)
            {
                // The exception is reported, then null is returned, just as for a table without
                // the column.
                Unexpected.exception(e);
            }

            return null;
        }

        /// <summary>
        /// Initializes the normalizePanel, which may contain one input panel for each calorimeter
        /// found in the ampoule.
        /// </summary>
        private void InitNormalizePanel()
        {
            // Customizing mode builds no groups and leaves normalizeEditors null.
            if (wizard.IsCustomizing)
            {
                normalizePanel.Visible = false;
                noNormalizeLabel.Visible = true;
            }
            else
            {
                normalizePanel.SuspendLayout();
                // Clearing also removes the template group from the panel, but the field keeps a
                // reference to it for copying.
                normalizePanel.Controls.Clear();

                IDeviceInterfaceDataAccessor[] accessors = wizard.getCalorimeterAccessors();
                GaltaVan.DataSets.TableValue[] signals = wizard.getCalorimeterSignalTables();

                normalizeEditors = new NormalizeEditor[signals.Length];

                string sTitle = LabAssistantResources.GetDefaultString("aw_normalizedSignal");
                for (int n = 0; n < signals.Length; n++)
                {
                    DataSet normalizeData = ExtractNormalizeData(signals[n]);
                    if (normalizeData != null)
                    {
                        GroupBox gb = new GroupBox();
                        gb.Bounds = normalizeGroup.Bounds;

                        // With several calorimeters, the title names the device from accessors[n],
                        // so accessors must line up with signals by index; when ShortName is null,
                        // Name is used instead.
                        if (accessors.Length > 1)
                        {
                            string sDevName = accessors[n].getInterface().ShortName;
                            if (sDevName == null)
                                sDevName = accessors[n].getInterface().Name;
                            gb.Text = string.Format(sTitle, sDevName);
                        }
                        else
                            gb.Text = normalizeGroup.Text;

                        Label l = new Label();
                        l.Bounds = normalizeLabel.Bounds;
                        l.Text = normalizeLabel.Text;
                        ComboBox cb = new ComboBox();
                        cb.Bounds = normalizeList.Bounds;
                        cb.DropDownStyle = ComboBoxStyle.DropDownList;

                        Label lNum = new Label();
                        lNum.Bounds = normalizeValueLabel.Bounds;
                        lNum.Text = normalizeValueLabel.Text;
                        FormattedEdit edNum = new FormattedEdit();
                        edNum.Bounds = normalizeValueEdit.Bounds;
                        // Both the display format and the edit format are copied from the template
                        // edit.
                        edNum.Format = normalizeValueEdit.Format;
                        edNum.EditFormat = normalizeValueEdit.EditFormat;

                        Label lUnit = new Label();
                        lUnit.Bounds = normalizeUnitLabel.Bounds;
                        lUnit.Text = normalizeUnitLabel.Text;
                        TextBox edUnit = new TextBox();
                        edUnit.Bounds = normalizeUnitEdit.Bounds;

                        gb.Controls.Clear();
                        gb.Controls.AddRange(new Control[] { l, cb, lNum, edNum, lUnit, edUnit });

                        normalizePanel.Controls.Add(gb);

                        // The editor starts once its controls are in place; CleanupNormalizePanel
                        // stops it.
                        normalizeEditors[n] = new NormalizeEditor(new NormalizeData(normalizeData),
                            cb, lNum, edNum, lUnit, edUnit);
                        normalizeEditors[n].Start();
                    }
                }
                normalizePanel.ResumeLayout();
            }
        }

        /// <summary>
        /// Cleans up the normalized signal panel.
        /// </summary>
        private void CleanupNormalizePanel()
        {
            // A second call finds the array null and does nothing; null slots are skipped.
            if (normalizeEditors != null)
            {
                for (int n = 0; n < normalizeEditors.Length; n++)
                {
                    if (normalizeEditors[n] != null)
                        normalizeEditors[n].Stop();
                }

                normalizeEditors = null;
            }
        }

		/// <summary>
		/// Clean up any resources being used.
		/// </summary>
		protected override void Dispose( bool disposing )
		{
			if ( disposing )
            {
                // Editors are stopped before the container's components are disposed.
                CleanupNormalizePanel();
				if (components != null) 
				{
					components.Dispose();
				}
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
            this.noNormalizeLabel = new System.Windows.Forms.Label();
            richTextLabel23 = new GaltaVan.UI.RichTextLabel();
            richTextLabel22 = new GaltaVan.UI.RichTextLabel();
            this.normalizePanel = new System.Windows.Forms.Panel();
            this.normalizeGroup = new System.Windows.Forms.GroupBox();
            this.normalizeLabel = new System.Windows.Forms.Label();
            this.normalizeValueLabel = new System.Windows.Forms.Label();
            this.normalizeList = new System.Windows.Forms.ComboBox();
            this.normalizeUnitLabel = new System.Windows.Forms.Label();
            this.normalizeValueEdit = new GaltaVan.UI.FormattedEdit();
            this.normalizeUnitEdit = new System.Windows.Forms.TextBox();
            this.normalizeLayout = new GaltaVan.UI.Layouts.GridFlowLayout();
            this.normalizePanel.SuspendLayout();
            this.normalizeGroup.SuspendLayout();
            this.SuspendLayout();
            // 
            // noNormalizeLabel
            // 
            this.noNormalizeLabel.Location = new System.Drawing.Point(10, 40);
            this.noNormalizeLabel.Name = "noNormalizeLabel";
            this.noNormalizeLabel.Size = new System.Drawing.Size(468, 23);
            this.noNormalizeLabel.TabIndex = 12;
            this.noNormalizeLabel.Text = "You cannot define normalized signals while customizing the experiment in this vers" +
                "ion.";
            this.noNormalizeLabel.Visible = false;
            // 
            // richTextLabel23
            // 
            richTextLabel23.Anchor = ((System.Windows.Forms.AnchorStyles)(System.Windows.Forms.AnchorStyles.Bottom | System.Windows.Forms.AnchorStyles.Left));
            richTextLabel23.HorizontalVisible = GaltaVan.UI.ScrollBarVisible.Never;
            richTextLabel23.Location = new System.Drawing.Point(10, 358);
            richTextLabel23.Name = "richTextLabel23";
            richTextLabel23.RTF = "{\\b NOTE!} The definition of the normalized \r\n" +
                "signal can be changed using the Calorimeter \r\n" +
                "signal settings. The Calorimeter signal can be found \r\n" +
                "under \"Data series\" under the \"Results\" tab(s).";
            richTextLabel23.Size = new System.Drawing.Size(584, 36);
            richTextLabel23.TabIndex = 9;
            richTextLabel23.VerticalVisible = GaltaVan.UI.ScrollBarVisible.Never;
            richTextLabel23.WordWrap = true;
            // 
            // richTextLabel22
            // 
            richTextLabel22.Font = new System.Drawing.Font("Arial", 10F, System.Drawing.FontStyle.Bold);
            richTextLabel22.Location = new System.Drawing.Point(10, 10);
            richTextLabel22.Name = "richTextLabel22";
            richTextLabel22.RTF = @"Define normalized signal";
            richTextLabel22.Size = new System.Drawing.Size(522, 16);
            richTextLabel22.TabIndex = 10;
            richTextLabel22.WordWrap = true;
            // 
            // normalizePanel
            // 
            this.normalizePanel.Anchor = ((System.Windows.Forms.AnchorStyles)((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Bottom) 
            | System.Windows.Forms.AnchorStyles.Left));
            this.normalizePanel.AutoScroll = true;
            this.normalizePanel.Controls.Add(this.normalizeGroup);
            this.normalizePanel.Location = new System.Drawing.Point(10, 40);
            this.normalizePanel.Name = "normalizePanel";
            this.normalizePanel.Size = new System.Drawing.Size(608, 308);
            this.normalizePanel.TabIndex = 11;
            this.normalizePanel.Text = "scrollPanel1";
            // 
            // normalizeGroup
            // 
            this.normalizeGroup.Controls.Add(this.normalizeLabel);
            this.normalizeGroup.Controls.Add(this.normalizeValueLabel);
            this.normalizeGroup.Controls.Add(this.normalizeList);
            this.normalizeGroup.Controls.Add(this.normalizeUnitLabel);
            this.normalizeGroup.Controls.Add(this.normalizeValueEdit);
            this.normalizeGroup.Controls.Add(this.normalizeUnitEdit);
            this.normalizeGroup.Location = new System.Drawing.Point(0, 8);
            this.normalizeGroup.Name = "normalizeGroup";
            this.normalizeGroup.Size = new System.Drawing.Size(580, 52);
            this.normalizeGroup.TabIndex = 0;
            this.normalizeGroup.TabStop = false;
            this.normalizeGroup.Text = "Normalized signal";
            this.normalizeGroup.Visible = false;
            // 
            // normalizeLabel
            // 
            this.normalizeLabel.Location = new System.Drawing.Point(10, 24);
            this.normalizeLabel.Name = "normalizeLabel";
            this.normalizeLabel.Size = new System.Drawing.Size(90, 14);
            this.normalizeLabel.TabIndex = 2;
            this.normalizeLabel.Text = "Normalize using:";
            // 
            // normalizeValueLabel
            // 
            this.normalizeValueLabel.Enabled = false;
            this.normalizeValueLabel.Location = new System.Drawing.Point(340, 23);
            this.normalizeValueLabel.Name = "normalizeValueLabel";
            this.normalizeValueLabel.Size = new System.Drawing.Size(50, 14);
            this.normalizeValueLabel.TabIndex = 0;
            this.normalizeValueLabel.Text = "Value:";
            this.normalizeValueLabel.TextAlign = System.Drawing.ContentAlignment.TopRight;
            // 
            // normalizeList
            // 
            this.normalizeList.DropDownStyle = System.Windows.Forms.ComboBoxStyle.DropDownList;
            this.normalizeList.DropDownWidth = 236;
            this.normalizeList.Items.AddRange(new object[] {
            "Total sample mass",
            "Mass of component - Unnamed component 1",
            "Mass of component - Rubber",
            "Volume of component - Oil ",
            "Specified value and unit"});
            this.normalizeList.Location = new System.Drawing.Point(104, 20);
            this.normalizeList.Name = "normalizeList";
            this.normalizeList.Size = new System.Drawing.Size(230, 21);
            this.normalizeList.TabIndex = 1;
            // 
            // normalizeUnitLabel
            // 
            this.normalizeUnitLabel.Enabled = false;
            this.normalizeUnitLabel.Location = new System.Drawing.Point(462, 23);
            this.normalizeUnitLabel.Name = "normalizeUnitLabel";
            this.normalizeUnitLabel.Size = new System.Drawing.Size(42, 14);
            this.normalizeUnitLabel.TabIndex = 3;
            this.normalizeUnitLabel.Text = "Unit:";
            this.normalizeUnitLabel.TextAlign = System.Drawing.ContentAlignment.TopRight;
            // 
            // normalizeValueEdit
            // 
            this.normalizeValueEdit.Location = new System.Drawing.Point(396, 20);
            this.normalizeValueEdit.Name = "normalizeValueEdit";
            this.normalizeValueEdit.ParsePrefix = false;
            this.normalizeValueEdit.Size = new System.Drawing.Size(50, 20);
            this.normalizeValueEdit.TabIndex = 4;
            this.normalizeValueEdit.Undefined = false;
            // 
            // normalizeUnitEdit
            // 
            this.normalizeUnitEdit.Location = new System.Drawing.Point(512, 20);
            this.normalizeUnitEdit.Name = "normalizeUnitEdit";
            this.normalizeUnitEdit.Size = new System.Drawing.Size(54, 20);
            this.normalizeUnitEdit.TabIndex = 5;
            this.normalizeUnitEdit.Text = "";
            // 
            // normalizeLayout
            // 
            this.normalizeLayout.BottomMargin = 10;
            this.normalizeLayout.Columns = new GaltaVan.UI.Layouts.GridColumn[0];
            this.normalizeLayout.FillColumns = false;
            this.normalizeLayout.FillRows = false;
            this.normalizeLayout.FixedHeight = false;
            this.normalizeLayout.FixedWidth = false;
            this.normalizeLayout.FlowDirection = GaltaVan.UI.FlowDirection.Horizontal;
            this.normalizeLayout.HorizontalAlignment = System.Windows.Forms.HorizontalAlignment.Left;
            this.normalizeLayout.HorizontalGap = 4;
            this.normalizeLayout.HorizontalMargin = 0;
            this.normalizeLayout.MaxColumns = 0;
            this.normalizeLayout.MaxRows = 0;
            this.normalizeLayout.MinColumns = 1;
            this.normalizeLayout.MinRows = 1;
            this.normalizeLayout.Rows = new GaltaVan.UI.Layouts.GridRow[0];
            this.normalizeLayout.Target = this.normalizePanel;
            this.normalizeLayout.TopMargin = 8;
            this.normalizeLayout.TrimChildren = false;
            this.normalizeLayout.VerticalAlignment = GaltaVan.UI.VerticalAlignment.Top;
            this.normalizeLayout.VerticalGap = 4;
            // 
            // DefineNormalizedSignalPage
            // 
            this.AutoScaleBaseSize = new System.Drawing.Size(5, 13);
            this.ClientSize = new System.Drawing.Size(632, 396);
            this.Controls.Add(this.noNormalizeLabel);
            this.Controls.Add(richTextLabel23);
            this.Controls.Add(richTextLabel22);
            this.Controls.Add(this.normalizePanel);
            this.Name = "DefineNormalizedSignalPage";
            this.Text = "DefineNormalizedSignalPage";
            this.normalizePanel.ResumeLayout(false);
            this.normalizeGroup.ResumeLayout(false);
            this.ResumeLayout(false);

        }
		#endregion
	}
}
