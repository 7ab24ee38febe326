using System;
using System.Windows.Forms;
using GaltaVan.DataSets;
using GaltaVan.UI;
using GaltaVan.LabAssistant.Report;

namespace GaltaVan.LabAssistant.UI.Preview
{
	/// <summary>
	/// The properties of a text box of a report: its text on one page, its box (frame, fill,
	/// margins) on the other. The box data set is edited in place; the text is read from RtfString
	/// after OK. The box is trimmed to its text by its view element after OK, so the trim flags
	/// change nothing here.
	/// </summary>
	public class RTFPropertiesForm : Form
	{
		internal enum SubProperty
		{
			Text,
			Background
		}

		private readonly TabControl tabControl = new TabControl();
		private readonly TabPage textPage = new TabPage("Text");
		private readonly TabPage backgroundPage = new TabPage("Background");
		private readonly RichTextEdit richTextEdit = new RichTextEdit();
		private readonly BoxPropertiesControl boxPropertiesControl = new BoxPropertiesControl();
		private readonly ContainerControl oldActiveForm;

		public RTFPropertiesForm(DataSet boxData, string rtfString, bool xTrim, bool yTrim, FontDescr defaultFont)
		{
			Text = "Text Properties";
			ClientSize = new System.Drawing.Size(660, 400);
			StartPosition = FormStartPosition.CenterParent;
			ShowInTaskbar = false;

			Button okButton = new Button();
			okButton.Text = "OK";
			okButton.DialogResult = DialogResult.OK;
			Button cancelButton = new Button();
			cancelButton.Text = "Cancel";
			cancelButton.DialogResult = DialogResult.Cancel;
			FlowLayoutPanel buttons = new FlowLayoutPanel();
			buttons.Dock = DockStyle.Bottom;
			buttons.FlowDirection = System.Windows.Forms.FlowDirection.RightToLeft;
			buttons.Height = 34;
			buttons.Controls.Add(cancelButton);
			buttons.Controls.Add(okButton);
			AcceptButton = okButton;
			CancelButton = cancelButton;

			richTextEdit.Dock = DockStyle.Fill;
			boxPropertiesControl.Dock = DockStyle.Fill;
			textPage.Controls.Add(richTextEdit);
			backgroundPage.Controls.Add(boxPropertiesControl);
			tabControl.Dock = DockStyle.Fill;
			tabControl.TabPages.Add(textPage);
			tabControl.TabPages.Add(backgroundPage);
			Controls.Add(tabControl);
			Controls.Add(buttons);

			DisplayStateTracker.TrackForm(this);
			oldActiveForm = UICommandManager.ActiveForm;
			UICommandManager.ActiveForm = this;

			richTextEdit.DefaultFontDescr = defaultFont;
			richTextEdit.Rtf = rtfString;
			boxPropertiesControl.SetDataSets(new DataSet[] { boxData });
		}

		public string RtfString
		{
			get { return richTextEdit.Rtf; }
		}

		internal void SetSelectedPage(SubProperty subProperty)
		{
			tabControl.SelectedTab = subProperty == SubProperty.Background ? backgroundPage : textPage;
			if (subProperty == SubProperty.Text)
				richTextEdit.FocusEdit();
		}

		protected override void Dispose(bool disposing)
		{
			if (disposing)
				UICommandManager.ActiveForm = oldActiveForm;
			base.Dispose(disposing);
		}
	}
}
