/*
 * Watches a TAM3 thermostat's pre-thermostat alarm flags and lists any that are set in a small
 * modeless window. A Checker reads each flag from the device, joins the set ones into one string
 * and compares it with the last string it acted on. Only a change opens, refreshes or closes the
 * window, while the window itself just shows texts and closes on its button.
 */
using System;
using System.Collections.Generic;
using System.Windows.Forms;
using GaltaVan.DataSets;
using GaltaVan.Util;

namespace GaltaVan.LabAssistant.Devices.Implementations.Renbenex.Tam3.Thermostat
{
	/// <summary>
	/// Lists the alarms that the thermostat's pre-thermostat raises (volatile prethermostatState).
	/// A Checker, which the thermostat views check on a timer, opens the window when an alarm
	/// comes up, updates it when the alarms change and closes it when they are gone.
	/// </summary>
	public class PreThermostatAlarmForm : System.Windows.Forms.Form
	{
		private const string StateKey = "volatileData.publicData.prethermostatState.";
		/// <summary>
		/// AlarmKeys and AlarmTexts pair by index, so both must keep the same length and order,
		/// because Check adds AlarmTexts[i] for a set AlarmKeys[i].
		/// </summary>
		private static readonly string[] AlarmKeys = {
			"alarmMissing", "alarmCooling", "alarmLiquidLevel", "alarmMotorOverload", "alarmOverTemperature", "alarmOther" };
		private static readonly string[] AlarmTexts = {
			"The pre-thermostat does not answer", "Cooling failure", "Liquid level too low", "Motor overload",
			"Overtemperature", "Other alarm" };

		private System.Windows.Forms.Label labelAlarms;
		private System.Windows.Forms.ListBox alarmList;
		private System.Windows.Forms.Button closeButton;

		public PreThermostatAlarmForm()
		{
			InitializeComponent();
		}

		private void ShowAlarms(string[] alarms)
		{
			alarmList.Items.Clear();
			alarmList.Items.AddRange(alarms);
		}

		public static Checker CreateChecker(TAM3ThermostatDevice device, Control owner)
		{
			return new Checker(device, owner);
		}

		#region Windows Form Designer generated code
		private void InitializeComponent()
		{
			this.labelAlarms = new System.Windows.Forms.Label();
			this.alarmList = new System.Windows.Forms.ListBox();
			this.closeButton = new System.Windows.Forms.Button();
			this.SuspendLayout();
			// 
			// labelAlarms
			// 
			this.labelAlarms.Location = new System.Drawing.Point(12, 10);
			this.labelAlarms.Size = new System.Drawing.Size(300, 16);
			this.labelAlarms.Text = "The pre-thermostat reports:";
			// 
			// alarmList
			// 
			this.alarmList.Location = new System.Drawing.Point(12, 30);
			this.alarmList.Name = "alarmList";
			this.alarmList.Size = new System.Drawing.Size(300, 95);
			this.alarmList.TabIndex = 0;
			// 
			// closeButton
			// 
			this.closeButton.DialogResult = System.Windows.Forms.DialogResult.Cancel;
			this.closeButton.Location = new System.Drawing.Point(237, 134);
			this.closeButton.Name = "closeButton";
			this.closeButton.Size = new System.Drawing.Size(75, 23);
			this.closeButton.TabIndex = 1;
			this.closeButton.Text = "Close";
			this.closeButton.Click += new System.EventHandler(this.closeButton_Click);
			// 
			// PreThermostatAlarmForm
			// 
			this.CancelButton = this.closeButton;
			this.ClientSize = new System.Drawing.Size(324, 168);
			this.Controls.Add(this.labelAlarms);
			this.Controls.Add(this.alarmList);
			this.Controls.Add(this.closeButton);
			this.FormBorderStyle = System.Windows.Forms.FormBorderStyle.FixedDialog;
			this.MaximizeBox = false;
			this.MinimizeBox = false;
			this.Name = "PreThermostatAlarmForm";
			this.Text = "Pre-thermostat alarm";
			this.ResumeLayout(false);
		}
		#endregion

		private void closeButton_Click(object sender, EventArgs e)
		{
			Close();
		}

		/// <summary>
		/// Checks the pre-thermostat's alarms of one thermostat for one view. A window the user
		/// closed comes back only when the alarms change.
		/// </summary>
		public class Checker : IDisposable
		{
			private readonly TAM3ThermostatDevice device;
			private readonly Control owner;
			private PreThermostatAlarmForm form;
			/// <summary>
			/// Starts empty, so a first check with no alarms joins to "" and returns without
			/// creating a window.
			/// </summary>
			private string shownAlarms = "";

			internal Checker(TAM3ThermostatDevice device, Control owner)
			{
				this.device = device;
				this.owner = owner;
			}

			public void Check()
			{
				List<string> alarms = new List<string>();
				try
				{
					for (int i = 0; i < AlarmKeys.Length; i++)
					{
						// A missing value, or one of another type, gives null from the cast and
						// counts as no alarm.
						BooleanValue alarm = device.GetValue(StateKey + AlarmKeys[i]) as BooleanValue;
						if (alarm != null && alarm.Get() != null && alarm.GetRaw())
							alarms.Add(AlarmTexts[i]);
					}
				}
				catch (Exception e)
				{
					// A lost server leaves the window as it is; the next check reads again.
					if (!ExceptionManager.IsCommunicationException(e))
						throw;
					return;
				}
				// For example, cooling and motor set give "Cooling failure, Motor overload", and
				// the same pair on the next check returns early.
				string current = string.Join(", ", alarms.ToArray());
				if (current == shownAlarms)
					return;
				shownAlarms = current;
				if (alarms.Count == 0)
				{
					CloseForm();
					return;
				}
				// Closing by the user disposes the form, so a new one is made, owned by the form
				// holding the owner control.
				if (form == null || form.IsDisposed)
				{
					form = new PreThermostatAlarmForm();
					form.Show(owner.FindForm());
				}
				form.ShowAlarms(alarms.ToArray());
			}

			private void CloseForm()
			{
				if (form != null && !form.IsDisposed)
					form.Close();
				// Cleared so the next alarm creates a fresh window.
				form = null;
			}

			public void Dispose()
			{
				CloseForm();
			}
		}
	}
}
