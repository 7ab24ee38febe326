using System.Windows.Forms;
using GaltaVan.UI;
using NUnit.Framework;

namespace GaltaVan.Tests.Results
{
	/// <summary>
	/// A command of a context menu shown in a modal dialog (the results database dialog's project
	/// menu: "Create New Project") runs in that dialog's listener (run under Xvfb).
	/// </summary>
	public class DbDialogCommandTests
	{
		class Listener : IUICommandListener
		{
			readonly UICommand command;
			public int Runs;
			public Listener(UICommand command) { this.command = command; }
			public bool updateCommand(UICommand cmd, CommandUpdater cu) { cu.Enabled = true; return cmd == command; }
			public bool processCommand(UICommand cmd, CommandState cmdState) { if (cmd == command) Runs++; return cmd == command; }
		}

		[Test]
		public void ContextMenuCommandRunsInTheModalDialogShown()
		{
			UICommand command = new UICommand("testDialogNewProject");
			using (Form dialog = new Form())
			{
				Listener listener = new Listener(command);
				UICommandManager.AddDocCommandListener(dialog, listener);
				bool invoked = false;
				dialog.Shown += delegate
				{
					invoked = UICommandManager.InvokeCommand(command, null);
					dialog.Close();
				};
				dialog.ShowDialog();
				Assert.IsTrue(invoked);
				Assert.AreEqual(1, listener.Runs);
			}
		}
	}
}
