/*
 * Displays a fixed dialog explaining the cause of the last system shutdown, as reported by
 * SystemControl.Current.GetLastShutDownType(). In warning mode it reads ShutDownTexts; in
 * information mode it changes the heading to INFO and reads ShutDownInfoTexts. The designer timer
 * ticks every 1000 ms and re-reads the cause, so a cause reported after the form opens still
 * appears. The OK button closes the form.
 */
using System ;
using System.Windows.Forms ;
using System.ComponentModel ;

using GaltaVan.LabAssistant.Security;
using GaltaVan.LabAssistant.WatchDog;

namespace GaltaVan.LabAssistant.Embedded {

	/// <summary>
	/// Summary description for WarningForm.
	/// </summary>
	public class WarningForm : GaltaVan.UI.TopLevelForm {
		private System.Windows.Forms.Button button1;
		private GaltaVan.UI.RichTextLabel infoLabel;
		private System.ComponentModel.IContainer components;
		private System.Windows.Forms.Timer timer;
		private System.Windows.Forms.Label warningLabel;

		/// <summary>
		/// Chooses both the heading and which text table is read; set once in the constructor.
		/// </summary>
		private bool onlyInform ;
		/// <summary>
		/// Last cause written to the label; starting at NotDefined means the first defined cause is
		/// always written.
		/// </summary>
		private ShutDownType lastSdt = ShutDownType.NotDefined ;

		public WarningForm(bool onlyInform) {

			//
			// Required for Windows Form Designer support
			//
			InitializeComponent();
			// Clears the designer's placeholder text so nothing shows until a defined cause
			// arrives.
			infoLabel.RTF = "";
			this.onlyInform = onlyInform ;
			if (onlyInform) {
				warningLabel.Text = "INFO";
			}
			// Reads the cause at once instead of waiting up to a second for the first tick.
			UpdateShutDownText();
		}

		/// <summary>
		/// Called from the constructor and on every timer tick; it asks SystemControl for the cause
		/// afresh each time.
		/// </summary>
		private void UpdateShutDownText() {
			ShutDownType sdt = SystemControl.Current.GetLastShutDownType();
			// The text is rewritten only when the cause changes, which avoids resetting the label
			// on every tick. NotDefined leaves the label empty.
			if (sdt!=ShutDownType.NotDefined && this.lastSdt!=sdt) {
				// Both tables are indexed by the enum's integer value, so each slot's position
				// must equal the numeric value of the ShutDownType named in its comment; each
				// table has 27 slots, giving the range 0 to 26.
				string[] texts = onlyInform ? ShutDownInfoTexts : ShutDownTexts;
				// For example a cause with value 4 shows slot 4, the too-high temperature text in
				// either table, while a value of 27 or below 0 shows the fallback message; slots
				// holding empty strings blank the label.
				if ((int)sdt>=0 && ((int)sdt)<texts.Length) {
					infoLabel.RTF = texts[(int)sdt];
				} else {
					infoLabel.RTF = "(Failed to retrieve cause of shutdown)";
				}
				// Recorded even when the fallback was shown, so an out-of-range cause is not
				// rewritten each tick; a later NotDefined leaves the previous text in place.
				this.lastSdt = sdt;
			}
		}

		/// <summary>
		/// The timer was created inside components, so disposing components also disposes the timer
		/// and ends the ticks.
		/// </summary>
		protected override void Dispose( bool disposing ) {
			if( disposing ) {
				if(components != null) {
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
		private void InitializeComponent() {
			this.components = new System.ComponentModel.Container();
			this.button1 = new System.Windows.Forms.Button();
			this.infoLabel = new GaltaVan.UI.RichTextLabel();
			this.timer = new System.Windows.Forms.Timer(this.components);
			this.warningLabel = new System.Windows.Forms.Label();
			this.SuspendLayout();
			// 
			// button1
			// 
			this.button1.BackColor = System.Drawing.SystemColors.Control;
			this.button1.DialogResult = System.Windows.Forms.DialogResult.OK;
			this.button1.Location = new System.Drawing.Point(204, 236);
			this.button1.Name = "button1";
			this.button1.Size = new System.Drawing.Size(80, 23);
			this.button1.TabIndex = 1;
			this.button1.Text = "OK";
			this.button1.Click += new System.EventHandler(this.button1_Click);
			// 
			// infoLabel
			// 
			this.infoLabel.Font = new System.Drawing.Font("Times New Roman", 12F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((System.Byte)(0)));
			this.infoLabel.Location = new System.Drawing.Point(16, 96);
			this.infoLabel.Name = "infoLabel";
			this.infoLabel.RTF = @"Last shutdown of TAM III system was initiated by the thermostat module.  The system was shutdown beacuse the thermostat module detected a temperature that was too high.";
			this.infoLabel.Size = new System.Drawing.Size(456, 116);
			this.infoLabel.TabIndex = 3;
			this.infoLabel.WordWrap = true;
			// 
			// timer
			// 
			this.timer.Enabled = true;
			this.timer.Interval = 1000;
			this.timer.Tick += new System.EventHandler(this.timer_Tick);
			// 
			// warningLabel
			// 
			this.warningLabel.Font = new System.Drawing.Font("Arial Black", 24F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((System.Byte)(0)));
			this.warningLabel.Location = new System.Drawing.Point(134, 34);
			this.warningLabel.Name = "warningLabel";
			this.warningLabel.Size = new System.Drawing.Size(220, 56);
			this.warningLabel.TabIndex = 0;
			this.warningLabel.Text = "WARNING!";
			// 
			// WarningForm
			// 
			this.AutoScaleBaseSize = new System.Drawing.Size(5, 13);
			this.ClientSize = new System.Drawing.Size(488, 276);
			this.ControlBox = false;
			this.Controls.Add(this.infoLabel);
			this.Controls.Add(this.button1);
			this.Controls.Add(this.warningLabel);
			this.FormBorderStyle = System.Windows.Forms.FormBorderStyle.FixedDialog;
			this.MaximizeBox = false;
			this.MinimizeBox = false;
			this.Name = "WarningForm";
			this.ShowInTaskbar = false;
			this.StartPosition = System.Windows.Forms.FormStartPosition.CenterScreen;
			this.Text = "TAM Assistant";
			this.ResumeLayout(false);

		}
		#endregion

        /// <summary>
        /// The button's DialogResult is OK too, so a modal caller sees OK; Close also ends a
        /// modeless form.
        /// </summary>
        private void button1_Click(object sender, EventArgs e) {
            Close();
        }

        /// <summary>
        /// Fires once per second at the designer-set interval; UpdateShutDownText ignores ticks
        /// where the cause is unchanged.
        /// </summary>
        private void timer_Tick(object sender, EventArgs e) {
            UpdateShutDownText();
        }

        /// <summary>
        /// Warning-mode texts, one per shutdown cause in enum order; causes with empty entries,
        /// such as NotDefined and UserIntervention, leave the label empty.
        /// </summary>
        static readonly string[] ShutDownTexts = new String[] {
            "", /* NotDefined */
            "The TAM III system was unexpectedly shut down. The shutdown may have been caused \r\nby a power failure, or by the safety mechanism in the thermostat module.", /* SystemShutDown */
            "", /* UserIntervention */
            "The TAM III system was unexpectedly shut down. It was shut down because the thermostat \r\nmodule has detected that the temperature of the thermostat was too low.", /* SeverelyLowTemperature */
            "The TAM III system was unexpectedly shut down. It was shut down because the thermostat \r\nmodule +has detected that the temperature of the thermostat was too high.", /* SeverelyHighTemperature */
            "The TAM III system was unexpectedly shut down. It was shut down because the thermostat \r\nmodule was no longer able to communicate with the embedded computer. Typical causes can be\r\nan actual communication problem or a module power failure.", /* ConnectionLost */
            "TAM Assistant Embedded and TAM Assistant Server have been restarted. They were restarted \r\nbecause TAM Assistant Server failed to start.", /* ServerFailedToStart */
            "TAM Assistant Embedded and TAM Assistant Server have been restarted. They were restarted \r\nbecause TAM Assistant Server failed to connect to the thermostat module.", /* ServerFailedToConnect */
            "TAM Assistant Embedded and TAM Assistant Server have been restarted. They were restarted \r\nbecause TAM Assistant Server lost connection to the thermostat module.", /* ServerConnectionLost */
            "TAM Assistant Embedded and TAM Assistant Server have been restarted. They were restarted \r\nbecause TAM Assistant Server has detected problems with the regulation of the thermostat temperature.", /* ServerTemperatureRegulationProblem */
            "TAM Assistant Embedded and TAM Assistant Server have been restarted. They were restarted \r\nbecause TAM Assistant Server has detected that the temperature of the thermostat was too low.\r\n More specifically, the main pt reported a temperature that was below the allowed range.", /* ServerTemperatureTooLowMainPt */
            "TAM Assistant Embedded and TAM Assistant Server have been restarted. They were restarted \r\nbecause TAM Assistant Server has detected that the temperature of the thermostat was too high.\r\n More specifically, the main pt reported a temperature that was above the allowed range.", /* ServerTemperatureTooHighMainPt */
            "TAM Assistant Embedded and TAM Assistant Server have been restarted. They were restarted \r\nbecause TAM Assistant Server has detected that the temperature of the thermostat was too low.\r\n More specifically, the secondary pt reported a temperature that was below the allowed range.", /* ServerTemperatureTooLowSecondaryPt */
            "TAM Assistant Embedded and TAM Assistant Server have been restarted. They were restarted \r\nbecause TAM Assistant Server has detected that the temperature of the thermostat was too high.\r\n More specifically, the secondary pt reported a temperature that was above the allowed range.", /* ServerTemperatureTooHighSecondaryPt */
            "TAM Assistant Embedded and TAM Assistant Server have been restarted. They were restarted \r\nbecause TAM Assistant Server has detected a greater than allowed discrepancy between the main\r\n pt and the secondary pt.", /* ServerTemperatureDiscrepancy */
            "TAM Assistant Embedded and TAM Assistant Server have been restarted. They were restarted \r\nbecause TAM Assistant Server has detected an illegal reference voltage.", /* ServerIllegalReferenceVoltage */
            "TAM Assistant Embedded and TAM Assistant Server have been restarted. They were restarted \r\nbecause TAM Assistant Server has detected an illegal fuse voltage.", /* ServerIllegalFuseVoltage */
            "TAM Assistant Embedded and TAM Assistant Server have been restarted. They were restarted \r\nbecause TAM Assistant Server terminated unexpectedly.", /* ServerCrashed */
            "TAM Assistant Embedded has been restarted. It was restarted \r\nbecause TAM Assistant Embedded failed to start.", /* EmbeddedFailedToStart */
            "TAM Assistant Embedded has been restarted. It was restarted \r\nbecause TAM Assistant Embedded seems to have stopped.", /* EmbeddedNotRunning */
            "TAM Assistant Embedded has been restarted. It was restarted \r\nbecause TAM Assistant Embedded terminated unexpectedly.", /* EmbeddedCrashed */
            "TAM Assistant Embedded and TAM Assistant Server have been restarted. They were restarted \r\nbecause TAM Assistant Server did not respond correctly.", /* ssWatchDogCommunicationProblem */
            "TAM Assistant Embedded and TAM Assistant Server have been restarted. They were restarted \r\nbecause the hardware temperature monitor detected a temperature that exceeded the set maximum.", /* HardwareTemperatureMonitorAlert */
            "TAM Assistant Embedded and TAM Assistant Server have been restarted. They were restarted \r\nbecause the liquid level detector did not measure a sufficient amount of fluid or flow.", /* LiquidLevelAlert */
            "TAM Assistant Embedded and TAM Assistant Server have been restarted. They were restarted \r\nbecause TAM Assistant Server has detected a fan rate outside the valid range.", /* ServerFanRateProblem */
            "TAM Assistant Embedded and TAM Assistant Server have been restarted. They were restarted \r\nbecause TAM Assistant Server has detected electronics temperature outside the valid range.", /* ServerElectronicsTemperatureRange */
            "TAM Assistant Embedded and TAM Assistant Server have been restarted. They were restarted \r\nbecause TAM Assistant Server has detected that the correction term of the platinum temperature had a greater than allowed magnitude. \r\nThe most likely cause is an incorrect platinum calibration point." /* ServerPlatinumTemperatureCorrectionTerm */
        };

        /// <summary>
        /// Information-mode texts: only the three thermostat-module causes in slots 3 to 5 have
        /// text, so every other cause leaves the label empty. The table must keep the same length
        /// and order as ShutDownTexts, because both are indexed by the same value.
        /// </summary>
        static readonly string[] ShutDownInfoTexts = new String[] {
            "", /* NotDefined */
            "", /* SystemShutDown */
            "", /* UserIntervention */
            "Last shutdown of TAM III system was initiated by the thermostat module. \r\nThe system was shutdown beacuse the thermostat module detected a temperature that \r\nwas too low.", /* SeverelyLowTemperature */
            "Last shutdown of TAM III system was initiated by the thermostat module. \r\nThe system was shutdown beacuse the thermostat module detected a temperature that \r\nwas too high.", /* SeverelyHighTemperature */
            "Last shutdown of TAM III system was initiated by the thermostat module. \r\nThe system was shutdown beacuse the thermostat module could no longer communicate with \r\ncomputer.", /* ConnectionLost */
            "", /* ServerFailedToStart */
            "", /* ServerFailedToConnect */
            "", /* ServerConnectionLost */
            "", /* ServerTemperatureRegulationProblem */
            "", /* ServerTemperatureTooLowMainPt */
            "", /* ServerTemperatureTooHighMainPt */
            "", /* ServerTemperatureTooLowSecondaryPt */
            "", /* ServerTemperatureTooHighSecondaryPt */
            "", /* ServerTemperatureDiscrepancy */
            "", /* ServerIllegalReferenceVoltage */
            "", /* ServerIllegalFuseVoltage */
            "", /* ServerCrashed */
            "", /* EmbeddedFailedToStart */
            "", /* EmbeddedNotRunning */
            "", /* EmbeddedCrashed */
            "", /* ssWatchDogCommunicationProblem */
            "", /* HardwareTemperatureMonitorAlert */
            "", /* LiquidLevelAlert */
            "", /* ServerFanRateProblem */
            "", /* ServerElectronicsTemperatureRange */
            "" /* ServerPlatinumTemperatureCorrectionTerm */
        };

	}
}
