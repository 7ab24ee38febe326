/*
 * Builds an AddComment step and puts the settings editor that the editor manager makes for it on a
 * shown form. It types into the editor's first text box, moves focus to another box, and checks
 * that the text reached the step's settings. Each focus change is followed by Application.DoEvents
 * so the form handles the focus messages. The test relies on the typed text reaching the settings
 * once its box loses focus.
 */
using System.Windows.Forms;
using NUnit.Framework;
using GaltaVan.LabAssistant.Devices.RunSequences;
using GaltaVan.LabAssistant.Experiments;
using GaltaVan.LabAssistant.Experiments.Controllers;
using GaltaVan.LabAssistant.Experiments.RunSequences;
using GaltaVan.LabAssistant.Security;

namespace GaltaVan.Tests.Experiments
{
	/// <summary>
	/// A step of an experiment's run sequence edited as its window's run sequence page does: the
	/// step's settings editor that the editor manager makes for it.
	/// </summary>
	public class RunSequenceStepEditorTests
	{
		[Test]
		public void ACommentTypedIntoAStepsSettingsIsTheStepsComment()
		{
			UserManagerProxy.InitCurrent(null);
			LabAssistantCommonAddOn.Initialize();
			ExperimentController controller = ExperimentControllerFactory.CreateController(typeof(GenericExperimentController), null, null, false, false);
			IAction step = RunSequenceManager.CreateAction(ExperimentActionIds.AddComment,
				new IRunSequenceOperand[] { new ExperimentSequenceOperand(controller.Experiment) }, new AddCommentActionSettings());
			using (Form form = new Form())
			{
				Control editor = SequenceItemEditorManager.CreateItemSettingsEditor(new IRunSequenceItem[] { step }, null, null, false);
				// A second control to move focus to, so the comment box loses it.
				TextBox next = new TextBox { Dock = DockStyle.Bottom };
				form.Controls.Add(editor);
				form.Controls.Add(next);
				// The form must be shown for the Focus calls to take effect.
				form.Show();
				TextBox comment = FirstTextBox(editor);
				comment.Focus();
				Application.DoEvents();
				comment.Text = "sample added";
				next.Focus();
				Application.DoEvents();
				Assert.AreEqual("sample added", ((AddCommentActionSettings)step.Settings).Text);
			}
		}

		private static TextBox FirstTextBox(Control parent)
		{
			foreach (Control c in parent.Controls)
			{
				// Depth first: a direct TextBox child is returned, otherwise that child's own
				// controls are searched; null comes back when no box exists anywhere below.
				TextBox box = c as TextBox ?? FirstTextBox(c);
				if (box != null)
					return box;
			}
			return null;
		}
	}
}
