using System;
using System.Drawing;
using System.Windows.Forms;

using GaltaVan.UI;
using GaltaVan.Util;

namespace GaltaVan.LabAssistant.Devices.Implementations.Renbenex.TAMAir
{
	/// <summary>
	/// Asks for the heat flow gain and offset to set on the selected channels of a TAM Air
	/// instrument, starting from the values shown; a field left without a number keeps each
	/// channel's own value.
	/// </summary>
	internal class GainAndOffsetDialog : Form
	{
		internal FormattedEdit editGain;
		internal FormattedEdit editOffset;

		internal GainAndOffsetDialog(TAMAirDevice device, DoubleEx gain, DoubleEx offset)
		{
			Text = "Gain and offset - " + device.Name;
			FormBorderStyle = FormBorderStyle.FixedDialog;
			MaximizeBox = false;
			MinimizeBox = false;
			ShowInTaskbar = false;
			StartPosition = FormStartPosition.CenterParent;
			ClientSize = new Size(240, 110);

			editGain = AddField("Gain:", 12, "0.000#");
			editGain.ValueEx = gain;
			editOffset = AddField("Offset:", 42, "0.000#");
			editOffset.ValueEx = offset;

			Button ok = new Button();
			ok.Text = "OK";
			ok.DialogResult = DialogResult.OK;
			ok.SetBounds(72, 76, 75, 23);
			Button cancel = new Button();
			cancel.Text = "Cancel";
			cancel.DialogResult = DialogResult.Cancel;
			cancel.SetBounds(153, 76, 75, 23);
			Controls.Add(ok);
			Controls.Add(cancel);
			AcceptButton = ok;
			CancelButton = cancel;
		}

		private FormattedEdit AddField(string text, int y, string format)
		{
			Label label = new Label();
			label.Text = text;
			label.SetBounds(12, y + 3, 80, 20);
			FormattedEdit edit = new FormattedEdit();
			edit.Format = format;
			edit.SetBounds(100, y, 128, 20);
			Controls.Add(label);
			Controls.Add(edit);
			return edit;
		}
	}
}
