using System;
using System.Drawing;
using System.Windows.Forms;

using GaltaVan.LabAssistant.Core;

namespace GaltaVan.LabAssistant.Experiments.Controllers
{
	/// <summary>
	/// Asks for a comment to add to a running experiment; OK answers with the text in
	/// <see cref="commentEdit"/>.
	/// </summary>
	internal class AddCommentForm : GaltaVan.UI.DialogForm
	{
		internal TextBox commentEdit;
		private Label commentLabel;

		public AddCommentForm()
		{
			commentLabel = new Label();
			commentLabel.Text = LabAssistantResources.GetDefaultString("comment");
			commentLabel.Location = new Point(10, 10);
			commentLabel.Size = new Size(300, 16);

			commentEdit = new TextBox();
			commentEdit.Name = "commentEdit";
			commentEdit.Multiline = true;
			commentEdit.ScrollBars = ScrollBars.Vertical;
			commentEdit.Location = new Point(10, 30);
			commentEdit.Size = new Size(300, 100);

			okButton.Location = new Point(154, 140);
			cancelButton.Location = new Point(234, 140);
			// Enter starts a new line in the comment, so OK is not the accept button.
			AcceptButton = null;

			ClientSize = new Size(320, 172);
			Controls.Add(commentLabel);
			Controls.Add(commentEdit);
			Text = LabAssistantResources.GetDefaultString("addComment");
		}
	}
}
