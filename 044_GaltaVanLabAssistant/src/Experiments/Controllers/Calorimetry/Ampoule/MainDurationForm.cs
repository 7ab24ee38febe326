using System;
using System.Drawing;
using System.Windows.Forms;

using GaltaVan.DataSets;
using GaltaVan.UI;
using GaltaVan.Util;

namespace GaltaVan.LabAssistant.Experiments.Controllers.Calorimetry.Ampoule
{
	/// <summary>
	/// Asks for the duration of the main section of a running ampoule experiment; an empty field
	/// leaves the main section to be ended by hand. <see cref="CommitValue"/> writes it to the
	/// wizard's "durationMain" setting.
	/// </summary>
	public class MainDurationForm : DialogForm
	{
		private readonly AmpouleWizardClientCache clientCache;
		private Label durationLabel;
		private FormattedEdit durationEdit;

		public MainDurationForm(AmpouleWizardClientCache clientCache)
		{
			this.clientCache = clientCache;

			durationLabel = new Label();
			durationLabel.Text = "Duration of main section:";
			durationLabel.Location = new Point(10, 14);
			durationLabel.Size = new Size(140, 16);

			durationEdit = new FormattedEdit();
			durationEdit.Name = "durationEdit";
			durationEdit.Format = "#h #m #s";
			durationEdit.Location = new Point(150, 10);
			durationEdit.Size = new Size(100, 20);
			DoubleEx duration = clientCache.ControllerData.GetFloat("settings.durationMain");
			if (duration.Valid)
				durationEdit.Value = duration.Value;
			else
				durationEdit.Undefined = true;

			okButton.Location = new Point(94, 44);
			cancelButton.Location = new Point(174, 44);
			ClientSize = new Size(260, 76);
			Controls.Add(durationLabel);
			Controls.Add(durationEdit);
			Text = "Main duration";
		}

		/// <summary>Writes the entered duration, or none when the field is empty.</summary>
		public void CommitValue()
		{
			FloatValue value = (FloatValue)clientCache.ControllerData.getValue("settings.durationMain");
			value.Set(durationEdit.Undefined ? DoubleEx.Undefined : new DoubleEx(durationEdit.Value));
		}
	}
}
