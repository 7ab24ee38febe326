/*
 * Lists the results files held by each connected server and by this computer, and saves a chosen
 * one to disk. OnLoad gets a ResultsManager for every connected server, skipping servers that fail
 * with a communication or access error, and adds the local manager last. It then lists each
 * manager's files as entries. Choosing an entry enables Save as, which asks for a target path and
 * copies the file's stream from the manager that listed it.
 */
using System;
using System.Collections;
using System.Drawing;
using System.IO;
using System.Windows.Forms;

using GaltaVan.LabAssistant.Core;
using GaltaVan.LabAssistant.Devices;
using GaltaVan.LabAssistant.Results;
using GaltaVan.LabAssistant.Security;

namespace GaltaVan.LabAssistant.AppBase
{
    /// <summary>
    /// Lists the experiment results files that the connected servers (and this computer) hold and
    /// saves a chosen one to a file.
    /// </summary>
    public class DownloadExperimentForm : Form
    {
        /// <summary>
        /// Pairs a file's info with the manager that holds it, because the file's stream must be
        /// read from that same manager; ToString gives the list its display text.
        /// </summary>
        private sealed class Entry
        {
            internal ResultsManager manager;
            internal ResultsInfo info;

            public override string ToString()
            {
                return info.Name;
            }
        }

        private readonly ListBox resultsList = new ListBox();
        private readonly Button saveButton = new Button();
        private readonly Button closeButton = new Button();

        public DownloadExperimentForm()
        {
            Text = LabAssistantResources.GetDefaultString("downloadResults");
            FormBorderStyle = FormBorderStyle.FixedDialog;
            MaximizeBox = false;
            MinimizeBox = false;
            ShowInTaskbar = false;
            StartPosition = FormStartPosition.CenterParent;
            ClientSize = new Size(420, 240);

            resultsList.SetBounds(8, 8, 300, 224);
            // Save is enabled only while an entry is selected, so the cast in saveButton_Click
            // gets a non-null entry.
            resultsList.SelectedIndexChanged += delegate { saveButton.Enabled = resultsList.SelectedItem != null; };
            saveButton.Text = "Save as...";
            saveButton.SetBounds(316, 8, 96, 24);
            saveButton.Enabled = false;
            saveButton.Click += saveButton_Click;
            closeButton.Text = "Close";
            closeButton.SetBounds(316, 208, 96, 24);
            closeButton.DialogResult = DialogResult.Cancel;
            CancelButton = closeButton;
            Controls.Add(resultsList);
            Controls.Add(saveButton);
            Controls.Add(closeButton);
        }

        protected override void OnLoad(EventArgs e)
        {
            base.OnLoad(e);
            ArrayList managers = new ArrayList();
            foreach (ServerConnection connection in ServerConnectionTracker.Current.GetConnectedServers())
            {
                try
                {
                    managers.Add(ResultsManager.GetResultsManager(connection.ConnectionInfo));
                }
                catch (Exception ex)
                {
                    // Servers that cannot be reached or that refuse access are left out; any other
                    // exception propagates out of OnLoad.
                    if (!ExceptionManagerIsCommunication(ex))
                        throw;
                }
            }
            // The local manager is added last, so its files are listed after every server's.
            managers.Add(ResultsManager.Local);
            foreach (ResultsManager manager in managers)
            {
                // A failure here is not caught, so the load stops with the entries listed so far.
                foreach (ResultsInfo info in manager.GetResultsFiles())
                {
                    Entry entry = new Entry();
                    entry.manager = manager;
                    entry.info = info;
                    resultsList.Items.Add(entry);
                }
            }
        }

        private static bool ExceptionManagerIsCommunication(Exception ex)
        {
            return ex is UnauthorizedAccessException || GaltaVan.Util.ExceptionManager.IsCommunicationException(ex);
        }

        private void saveButton_Click(object sender, EventArgs e)
        {
            Entry entry = (Entry)resultsList.SelectedItem;
            using (SaveFileDialog dialog = new SaveFileDialog())
            {
                dialog.FileName = entry.info.Name;
                if (dialog.ShowDialog(this) != DialogResult.OK)
                    return;
                using (Stream input = entry.manager.GetInputStream(entry.info.FileId))
                using (Stream output = new FileStream(dialog.FileName, FileMode.Create, FileAccess.Write))
                {
                    // Copies from the input's current position to its end.
                    input.CopyTo(output);
                }
            }
        }
    }
}
