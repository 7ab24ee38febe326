/*
 * Shows a fixed-size Yes/No dialog that asks whether to end the experiment, with a check box to
 * discard it instead. The caller reads the dialog result together with discardCheckBox.Checked,
 * which is internal so code in the same assembly can read it.
 */
using System;
using System.Drawing;
using System.Windows.Forms;

using GaltaVan.LabAssistant.Core;

namespace GaltaVan.LabAssistant.Experiments.Controllers
{
	/// <summary>
	/// Asks whether to end the experiment: Yes ends it, or discards it when
	/// <see cref="discardCheckBox"/> is checked; No keeps it running.
	/// </summary>
	internal class EndExperimentForm : GaltaVan.UI.DialogForm
	{
		/// <summary>
		/// Read by the caller after the dialog closes with Yes, to tell ending apart from
		/// discarding.
		/// </summary>
		internal CheckBox discardCheckBox;
		private Label questionLabel;

		public EndExperimentForm()
		{
			questionLabel = new Label();
			questionLabel.Text = LabAssistantResources.GetDefaultString("exp_endQuery");
			questionLabel.Location = new Point(10, 10);
			questionLabel.Size = new Size(300, 40);

			discardCheckBox = new CheckBox();
			discardCheckBox.Name = "discardCheckBox";
			discardCheckBox.Text = LabAssistantResources.GetDefaultString("exp_discard");
			discardCheckBox.Location = new Point(10, 56);
			discardCheckBox.Size = new Size(300, 20);

			okButton.Text = LabAssistantResources.GetDefaultString("yes");
			// Yes and No replace the inherited buttons' usual results, so the caller must test for
			// DialogResult.Yes, not OK.
			okButton.DialogResult = DialogResult.Yes;
			okButton.Location = new Point(154, 86);
			cancelButton.Text = LabAssistantResources.GetDefaultString("no");
			cancelButton.DialogResult = DialogResult.No;
			cancelButton.Location = new Point(234, 86);

			ClientSize = new Size(320, 118);
			Controls.Add(questionLabel);
			Controls.Add(discardCheckBox);
			Text = LabAssistantCore.ApplicationName;
		}
	}
}
