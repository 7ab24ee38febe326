/*
 * Walks the user through eight wizard pages for one calorimeter. Each page drives the calibration
 * heaters into a set state and asks for one typed reading. The readings then become a resistance
 * and a maximum voltage per side, which are stored on the device. The pages are taken from the tab
 * control of a HeaterCalibrationForms instance and placed in panels on this form; indexCurrentPage
 * picks the panel, the edit box and the heater setup. Every move to a page applies its heater
 * settings through executeCurrentPage before showing it, and closing the form returns the heaters
 * to zero.
 */
using System;
using System.Collections.Generic;
using System.Windows.Forms;
using GaltaVan.LabAssistant.Devices;
using GaltaVan.Util;
using GaltaVan.DataSets;
using GaltaVan.UI;

namespace GaltaVan.LabAssistant.Devices.Implementations.Renbenex.Tam3.MultiCal {
	// ////////////////////////////////////////////////////////////////////
	public class HeaterCalibrationForm : System.Windows.Forms.Form {
		private MultiCalorimeterDevice device;
		private MultiCalorimeterDeviceCache deviceCache;
		/// <summary>
		/// Calorimeter whose results are stored by calculateAndSetSide; the heater commands use an
		/// index recomputed from indexRPC and board instead.
		/// </summary>
		private int indexCalorimeter;
		/// <summary>
		/// Taken once at construction and passed with every stored result.
		/// </summary>
		private AbsTime absTimeStarted;
		/// <summary>
		/// Both come from the device cache; a negative value in either turns executeCurrentPage and
		/// reset into no-ops.
		/// </summary>
		private int indexRPC;
		private int board;
		/// <summary>
		/// One panel per tab page, in tab order; the array index is the page index that getEdit and
		/// executeCurrentPage decode.
		/// </summary>
		private System.Windows.Forms.Panel[] wizardPages;
		/// <summary>
		/// Also the divisor that turns readings into per-unit values in calculateAndSetSide, and
		/// the heater value forced on pages whose bit 1 is set.
		/// </summary>
		private int outputScale = 500;  // 500 microAmpere as measuring current
		private HeaterCalibrationForms calibrationForms = new HeaterCalibrationForms();

		private System.ComponentModel.Container components = null;
		private System.Windows.Forms.Panel panelActivePage;
		private System.Windows.Forms.Button buttonNext;
		private System.Windows.Forms.Button buttonPrevious;
		private System.Windows.Forms.GroupBox groupBox1;

		public HeaterCalibrationForm(MultiCalorimeterDevice device, int indexCalorimeter) {
			// Required for Windows Form Designer support
			InitializeComponent();

			this.device = device;
			deviceCache = (MultiCalorimeterDeviceCache)DeviceCacheManager.GetDeviceCache(device);
			this.indexCalorimeter = indexCalorimeter;
			this.absTimeStarted = AbsTime.Now;

			// Insert pages into arrray
			TabControl tabControl = calibrationForms.tabControl;
			TabPage[] pages = new TabPage[tabControl.Controls.Count];
			tabControl.Controls.CopyTo(pages, 0);
			wizardPages = new Panel[pages.Length];
			for (int i = 0; i < pages.Length; i++) {
				TabPage page = pages[i];
				// The controls are copied to an array first because adding them to the new panel
				// takes them out of page.Controls, which would otherwise shrink while being read.
				Control[] controls = new Control[page.Controls.Count];
				page.Controls.CopyTo(controls, 0);
				Panel panel = new Panel();
				panel.Visible = false;          // invisible to start with
				Controls.Add(panel);            // to let 'panel.Bounds' works
				// Each panel takes the place and size of the designer's placeholder panel, which
				// is removed once all pages are built.
				panel.Bounds = panelActivePage.Bounds;
				panel.Controls.AddRange(controls);
				wizardPages[i] = panel;

				// Connect every edit box on every page to onEditKeyPress
				FormattedEdit edit = getEdit(i);
				edit.KeyPress += new KeyPressEventHandler(onEditKeyPress);
			}
			Controls.Remove(panelActivePage);

			// The rest of the initialization
			indexRPC = deviceCache.GetIndexRPC(indexCalorimeter);
			board = deviceCache.GetBoard(indexCalorimeter);
			// A second pass wires TextChanged so that Next is re-checked as the user types.
			for (int i = 0; i < wizardPages.Length; i++) {
				FormattedEdit edit = getEdit(i);
				if (edit != null)
					edit.TextChanged += new EventHandler(editTextChanged);
			}
			// Applies page 0's heater setup before it is shown; since indexMaxPage starts at -1,
			// showCurrentPage also clears page 0's edit box.
			executeCurrentPage();
			showCurrentPage();
		}

		protected override void Dispose(bool disposing) {
			if (disposing && components != null)
				components.Dispose();
			base.Dispose(disposing);
		}

		protected override void OnClosed(EventArgs e) {
			base.OnClosed(e);
			reset();
		}

		/// <summary>
		/// Sets both heater sides to zero and switches the external measurement input back,
		/// whichever page the wizard ended on; failures are reported, not thrown.
		/// </summary>
		private void reset() {
			if (indexRPC < 0 || board < 0)
				return;
			try {
				int indexCalorimeter = device.GetIndexCalorimeter(indexRPC, board - 1);
				device.SetCalibrationHeaterDAOverride(indexCalorimeter, false, 0);
				device.SetCalibrationHeaterDAOverride(indexCalorimeter, true, 0);
				device.SelectExternalMeasurementInput(indexCalorimeter, false, 1);
			}
			catch (Exception e) {
				DeviceExceptionManager.UpdateFailed(e);
			}
		}

		private int indexCurrentPage = 0;
		/// <summary>
		/// Pages at or below this index keep their typed value when revisited.
		/// </summary>
		private int indexMaxPage = -1;      // maximum page with applied changes

		/// <summary>
		/// Decodes the page index bitwise: bit 1 picks the forced heater value (0 or outputScale)
		/// for both sides, bit 0 the outputUse flag, and pages 0–3 versus 4–7 the input number. For
		/// example, page 3 forces 500 on both sides with outputUse true and input 6, while page 4
		/// forces 0 with outputUse false and input 13.
		/// </summary>
		private void executeCurrentPage() {
			if (indexRPC < 0 || board < 0)
				return;
			try {
				bool side = (indexCurrentPage >> 1 & 1) != 0;
				bool outputUse = (indexCurrentPage & 1) != 0;
				bool i = indexCurrentPage < 4;
				int forceToBoard = 0;
				if (side)
					forceToBoard = outputScale;
				int indexCalorimeter = device.GetIndexCalorimeter(indexRPC, board - 1);
				device.SetCalibrationHeaterDAOverride(indexCalorimeter, false, forceToBoard);
				device.SetCalibrationHeaterDAOverride(indexCalorimeter, true, forceToBoard);
				device.SelectExternalMeasurementInput(indexCalorimeter, outputUse, i ? 6 : 13);
			}
			catch (Exception e) {
				DeviceExceptionManager.ActionFailed(e);
			}
		}

		/// <summary>
		/// The page order pairs with executeCurrentPage: bit 0 picks side A or B, bit 1 the 0 or 1
		/// reading, and pages 4 and up hold U readings instead of I.
		/// </summary>
		private FormattedEdit getEdit(int indexPage) {
			switch (indexPage) {
				case 0: return calibrationForms.editIA0;
				case 1: return calibrationForms.editIB0;
				case 2: return calibrationForms.editIA1;
				case 3: return calibrationForms.editIB1;
				case 4: return calibrationForms.editUA0;
				case 5: return calibrationForms.editUB0;
				case 6: return calibrationForms.editUA1;
				case 7: return calibrationForms.editUB1;
				default: return null;
			}
		}

		// Return true if something is filled on the current form 
		private bool isFormCompleted() {
			FormattedEdit edit = getEdit(indexCurrentPage);
			// A page without an edit box counts as complete.
			if (edit != null && edit.Undefined)
				return false; // something is missing on current page
			else
				return true;  
		}
		
		/// <summary>
		/// Previous is off on page 0, and Next stays disabled until the current page's edit holds a
		/// value.
		/// </summary>
		private void updateButtons() {
			buttonPrevious.Enabled = (indexCurrentPage > 0);
			bool enable = indexCurrentPage < wizardPages.Length;
			enable &= isFormCompleted();
			buttonNext.Enabled = enable;
		}

		private void showCurrentPage() {
			wizardPages[indexCurrentPage].Visible = true;   // show rectangle
			for (int i = 0; i < wizardPages.Length; i++) {  // hide other rectangles
				if (i != indexCurrentPage)
					wizardPages[i].Visible = false;
			}

			// Clearing only on the first visit lets the user move back and forth without losing
			// typed readings.
			if (indexCurrentPage > indexMaxPage) {
				// next page visited for the first time
				FormattedEdit edit = getEdit(indexCurrentPage);
				edit.setValue(new ExtDouble());
				edit.Undefined = true;
				edit.Text = "";
				edit.Focus();
				indexMaxPage = indexCurrentPage;
			}
			updateButtons();
			// On the last page Next acts as the finish button; see goNext.
			buttonNext.Text = Core.LabAssistantResources.GetDefaultString(
				indexCurrentPage < wizardPages.Length - 1 ? "next>>" : "finish");
		}

		/// <summary>
		/// Uses the two forced states of one side. For example, i0 = 0, i1 = 500, u0 = 0 and u1 =
		/// 1000 give uDiff 2, iDiff 1, resistance 2 and maxVoltage 2 × 4095 = 8190. Both results
		/// are stored as absolute values, so the sign of the differences does not matter.
		/// </summary>
		private void calculateAndSetSide(bool bSide, double i0, double u0, double i1, double u1) {
			try {
				double uDiff = (u1 - u0) / outputScale; // voltage diff, uV/uA
				double iDiff = (i1 - i0) / outputScale; // current diff, uA/uA
				double resistance = uDiff / iDiff;
				double maxVoltage = uDiff * 4095.0;
				maxVoltage = Math.Abs(maxVoltage);
				resistance = Math.Abs(resistance);
				device.SetDAData(indexCalorimeter, bSide, resistance, maxVoltage, absTimeStarted);
			}
			catch (Exception e) {
				DeviceExceptionManager.ActionFailed(e);
			}
		}

		/// <summary>
		/// Side A uses the A edits from pages 0, 2, 4 and 6, and side B the B edits from pages 1,
		/// 3, 5 and 7.
		/// </summary>
		private void calculateAndSet() {
			double i0a = calibrationForms.editIA0.Value;
			double u0a = calibrationForms.editUA0.Value;
			double i1a = calibrationForms.editIA1.Value;
			double u1a = calibrationForms.editUA1.Value;
			calculateAndSetSide(false, i0a, u0a, i1a, u1a);

			double i0b = calibrationForms.editIB0.Value;
			double u0b = calibrationForms.editUB0.Value;
			double i1b = calibrationForms.editIB1.Value;
			double u1b = calibrationForms.editUB1.Value;
			calculateAndSetSide(true, i0b, u0b, i1b, u1b);
		}

		// ////////////////////////////////////////////////////////////////////
		// Event handlers

		private void goNext() {
			// This check also gates Enter presses from onEditKeyPress, so an empty page cannot be
			// skipped by keyboard.
			if (!buttonNext.Enabled)
				return;

			if (indexCurrentPage == wizardPages.Length - 1) {
				// Results are stored before Close because closing triggers reset.
				calculateAndSet();
				Close();
			}
			else if (indexCurrentPage < wizardPages.Length - 1) {
				indexCurrentPage++;
				executeCurrentPage();
				showCurrentPage();
			}
		}

		private void buttonNext_click(object source, EventArgs e) {
			goNext();
		}

		private void buttonPrevious_click(object source, EventArgs e) {
			if (indexCurrentPage > 0) {
				// Going back re-applies the earlier page's heater setup; its typed value is kept.
				indexCurrentPage--;
				executeCurrentPage();
				showCurrentPage();
			}
		}

		private void onEditKeyPress(object sender, KeyPressEventArgs keyPressEvent) {
			Console.WriteLine("Press: " + (int)keyPressEvent.KeyChar);
			// Enter in any page's edit box acts like Next.
			if (keyPressEvent.KeyChar == '\r') {
				goNext();
			}
		}

		private void editTextChanged(object source, EventArgs e) {
			updateButtons();
		}

		#region Windows Form Designer generated code
		/// <summary> 
		/// Required method for Designer support - do not modify 
		/// the contents of this method with the code editor.
		/// </summary>
		private void InitializeComponent() {
			this.buttonNext = new System.Windows.Forms.Button();
			this.panelActivePage = new System.Windows.Forms.Panel();
			this.groupBox1 = new System.Windows.Forms.GroupBox();
			this.buttonPrevious = new System.Windows.Forms.Button();
			this.SuspendLayout();
			// 
			// buttonNext
			// 
			this.buttonNext.Anchor = System.Windows.Forms.AnchorStyles.Bottom | System.Windows.Forms.AnchorStyles.Right;
			this.buttonNext.Location = new System.Drawing.Point(450, 308);
			this.buttonNext.Name = "buttonNext";
			this.buttonNext.Size = new System.Drawing.Size(80, 23);
			this.buttonNext.TabIndex = 1;
			this.buttonNext.Text = "Next >>";
			this.buttonNext.Click += new System.EventHandler(this.buttonNext_click);
			// 
			// panelActivePage
			// 
			this.panelActivePage.Anchor = System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Bottom
				| System.Windows.Forms.AnchorStyles.Left | System.Windows.Forms.AnchorStyles.Right;
			this.panelActivePage.Name = "panelActivePage";
			this.panelActivePage.Size = new System.Drawing.Size(538, 294);
			this.panelActivePage.TabIndex = 0;
			this.panelActivePage.Text = "panel1";
			// 
			// groupBox1
			// 
			this.groupBox1.Anchor = System.Windows.Forms.AnchorStyles.Bottom | System.Windows.Forms.AnchorStyles.Left
				| System.Windows.Forms.AnchorStyles.Right;
			this.groupBox1.Location = new System.Drawing.Point(0, 299);
			this.groupBox1.Name = "groupBox1";
			this.groupBox1.Size = new System.Drawing.Size(538, 2);
			this.groupBox1.TabIndex = 3;
			this.groupBox1.TabStop = false;
			// 
			// buttonPrevious
			// 
			this.buttonPrevious.Anchor = System.Windows.Forms.AnchorStyles.Bottom | System.Windows.Forms.AnchorStyles.Right;
			this.buttonPrevious.Location = new System.Drawing.Point(366, 308);
			this.buttonPrevious.Name = "buttonPrevious";
			this.buttonPrevious.Size = new System.Drawing.Size(80, 23);
			this.buttonPrevious.TabIndex = 2;
			this.buttonPrevious.Text = "<< Previous";
			this.buttonPrevious.Click += new System.EventHandler(this.buttonPrevious_click);
			// 
			// HeaterCalibrationForm
			// 
			this.AutoScaleBaseSize = new System.Drawing.Size(5, 13);
			this.ClientSize = new System.Drawing.Size(538, 336);
			this.Controls.AddRange(new System.Windows.Forms.Control[] {
				this.groupBox1,
				this.buttonPrevious,
				this.buttonNext,
				this.panelActivePage});
			this.MaximizeBox = false;
			this.MinimizeBox = false;
			this.Name = "HeaterCalibrationForm";
			this.ShowInTaskbar = false;
			this.StartPosition = System.Windows.Forms.FormStartPosition.CenterScreen;
			this.Text = "HeaterCalibrationForm";
			this.ResumeLayout(false);

		}
		#endregion
	}
}
