/*
 * Progress dialog that mirrors a SystemUpdater's events. Status changes rewrite the text box,
 * completion sets OK and reports success, and errors set Cancel and show the failed action. The
 * updater may raise events from another thread, so each handler re-posts itself to the UI thread
 * with BeginInvoke. The SystemUpdater property must be set exactly once to subscribe, and Dispose
 * unsubscribes.
 */
using System;
using System.Windows.Forms;
using System.Text;
using GaltaVan.UI;


namespace GaltaVan.LabAssistant.WatchDog.Updater {
	public partial class SystemUpdaterStatusForm : TopLevelForm {
		
		public SystemUpdaterStatusForm()
		{
			InitializeComponent();
		}

		/// <summary>
		/// Builds an indented outline: each non-empty string gets two more leading spaces than the
		/// previous one kept. Empty strings are skipped without raising the level, so {"Update",
		/// "", "Copy"} gives Update, then Copy indented by two spaces.
		/// </summary>
		public void SetStatusStrings(string[] statusStrings) {
			int level = 0;
			StringBuilder sb = new StringBuilder();

			for (int i = 0; i < statusStrings.Length; i++ ) {
				if (statusStrings[i].Length > 0) {
					sb.Append(' ', level*2);
					sb.Append(statusStrings[i]);
					sb.Append(Environment.NewLine);

					level ++;
				}
			}

			statusTextBox.Text = sb.ToString();
		}
            

		protected override void OnHandleCreated(EventArgs e)
		{
			// Focus needs a window handle, so it is requested only after the base has created one.
			base.OnHandleCreated(e);

			Focus();
		}

        public SystemUpdater SystemUpdater {
            get { return systemUpdater; }
            set {
                // Rejects null and a second assignment, because each assignment subscribes
                // handlers and Dispose unsubscribes only from the stored updater.
                if (value == null)
                    throw new ArgumentNullException();

                if (systemUpdater != null)
                    throw new InvalidOperationException("Cannot set SystemUpdater twice in SystemUpdaterStatusForm");

                systemUpdater = value;

                systemUpdater.UpdateCompleted += new EventHandler(systemUpdater_UpdateCompleted);
                systemUpdater.ErrorOccured += new SystemUpdaterErrorEventHandler(systemUpdater_ErrorOccured);
                systemUpdater.StatusChanged += new SystemUpdaterStatusEventHandler(systemUpdater_StatusChanged);
            }
        }

        private void systemUpdater_UpdateCompleted(object source, EventArgs e) {
            // BeginInvoke queues the same handler on the UI thread without blocking the updater's
            // thread, and the return keeps the body from running off the UI thread.
            if (InvokeRequired) {
                BeginInvoke(new EventHandler(systemUpdater_UpdateCompleted),
                    new object[] { source, e });
                return;
            }

            // OK tells the code that showed this dialog that the update succeeded; the message box
            // is owned by this form.
            DialogResult = DialogResult.OK;

            MessageBox.Show(
                this,
                string.Format("Update was performed successfully."),
                "TAM III System Updater",
                MessageBoxButtons.OK,
                MessageBoxIcon.Exclamation);
        }

        private void systemUpdater_ErrorOccured(object source, SystemUpdaterErrorEventArgs e) {
            if (InvokeRequired) {
                BeginInvoke(new SystemUpdaterErrorEventHandler(systemUpdater_ErrorOccured),
                    new object[] { source, e });
                return;
            }

            // Cancel marks failure for the caller, and the message shows the action and then the
            // exception text on a new line.
            DialogResult = DialogResult.Cancel;

            MessageBox.Show(
                this,
                string.Format("Failed to perform action: {0}\nError: {1}", e.Action, e.Exception.Message),
                "TAM III System Updater",
                MessageBoxButtons.OK,
                MessageBoxIcon.Exclamation );
        }

        private void systemUpdater_StatusChanged(object source, SystemUpdaterStatusEventArgs e) {
            if (InvokeRequired) {
                BeginInvoke(new SystemUpdaterStatusEventHandler(systemUpdater_StatusChanged),
                    new object[] { source, e });
                return;
            }

            SetStatusStrings(e.GetStatusStrings());
        }
	}
}
