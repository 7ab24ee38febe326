/*
 * Dialog that browses folders on a remote machine through a SystemUpdater bound to the given IP
 * address and returns the chosen file path. SetFolder downloads subfolder and file names, builds
 * DirectoryEntry rows with folders first, and binds them to the grid. Double-clicking a folder
 * descends into it, double-clicking a file selects it and closes with OK, and Up climbs one level.
 * A single connection is created lazily and shared. GetSystemUpdater and ReturnSystemUpdater
 * bracket each use, and the timer disconnects the connection after ten idle seconds.
 */
using System;
using System.Windows.Forms;
using System.Collections.Generic;
using DevExpress.XtraGrid.Views.Grid.ViewInfo;
using DevExpress.XtraGrid.Views.Base;

using GaltaVan.Util;

namespace GaltaVan.LabAssistant.WatchDog.Updater {
    public partial class RemoteBrowserForm : DevExpress.XtraEditors.XtraForm {
        private readonly string m_ipAddress;

        /// <summary>
        /// InitializeComponent must run before SetFolder, which writes to the grid, label and Up
        /// button. Example: C:\Data\run.log lists C:\Data\ and then selects the full path. C:\Data\
        /// lists that folder. A string without a backslash is listed as a folder after a backslash
        /// is appended.
        /// </summary>
        public RemoteBrowserForm(string ipAddress, string startPath) {
            m_ipAddress = ipAddress;
            InitializeComponent();

            if (startPath.EndsWith("\\")) {
                // We have a folder name, not a file name.
                SetFolder(startPath);
            } else {
                // We have a full filename, but the last segment
                // might not be a folder.
                int pos = startPath.LastIndexOf('\\');
                if (pos < 0) {
                    SetFolder(startPath);
                } else {
                    string folder = startPath.Substring(0,pos);
                    SetFolder(folder);
                    // Runs after SetFolder because SetFolder resets the selection from the grid's
                    // focused row.
                    SetSelectedFile(startPath);
                }
            }

            // The idle check starts only after the first listing, so it can later drop the
            // connection that listing opened.
            timer.Enabled = true;
        }

        public string PathSelectedFile {
            get { return m_pathSelectedFile; }
        }

        #region Helper methods

        /// <summary>
        /// Creates and connects the shared updater on first use, or after the timer has dropped it.
        /// It then stamps the use time and sets the in-use flag so timer_Tick cannot disconnect
        /// mid-call. Every caller must pair it with ReturnSystemUpdater.
        /// </summary>
        private SystemUpdater GetSystemUpdater() {
            if (m_activeSystemUpdater == null) {
                m_activeSystemUpdater = new SystemUpdater(m_ipAddress);
                m_activeSystemUpdater.Connect();
            }

            m_timeLastUpdaterUse = DateTime.Now;

            m_isUpdaterBeingUsed = true;

            return m_activeSystemUpdater;
        }

        /// <summary>
        /// Clears the in-use flag and restarts the ten-second idle window from now.
        /// </summary>
        private void ReturnSystemUpdater() {
            m_isUpdaterBeingUsed = false;
            m_timeLastUpdaterUse = DateTime.Now;
        }

        private void UpdateUpButton() {
            string pathUp = GetPathUp(m_currentFolderPath);
            // Up is disabled at a root, for example C:\, which has no parent.
            buttonUp.Enabled = (pathUp != null);
        }

        private void SetFolder(string folder) {
            // Normalizing to a trailing backslash keeps m_currentFolderPath and the path label in
            // one form.
            if (!folder.EndsWith("\\")) {
                folder = folder + @"\";
            }

            try {
                SystemUpdater systemUpdater = GetSystemUpdater();

                try {
                    string[] directories = systemUpdater.DownloadDirectorySubfoldernames(folder);
                    string[] files = systemUpdater.DownloadDirectoryFilenames(folder);

                    List<DirectoryEntry> entriesList = new List<DirectoryEntry>();
                    for (int i = 0; i < directories.Length; i++) {
                        string filename = directories[i];
                        entriesList.Add(new DirectoryEntry(
                            filename, null, true, null ));
                    }

                    for (int i = 0; i < files.Length; i++) {
                        string filename = files[i];
                        entriesList.Add(new DirectoryEntry(
                            filename, null, false, null));
                    }

                    // State is replaced only after both downloads succeed, so a failed listing
                    // leaves the previous folder shown.
                    m_currentFolderPath = folder;
                    m_currentDirectoryEntries = entriesList.ToArray();

                    gridBrowser.DataSource = m_currentDirectoryEntries;

                    labelCurrentPath.Text = folder;

                    UpdateUpButton();

                    // Re-reads the focused row so the selection matches the new listing.
                    UpdateSelectedFile();
                } finally {
                    // Runs even when a download throws, so the timer can later drop the idle
                    // connection.
                    ReturnSystemUpdater();
                }
            } catch (Exception) {
                // During construction the form has no handle yet, so the error is rethrown to the
                // code creating the dialog. Once the form is shown, a failure closes it instead.
                if (!IsHandleCreated) {
                    throw;
                }
                Close();
            }
        }

        /// <summary>
        /// Keeps the field and the text box in step; null shows as empty text.
        /// </summary>
        private void SetSelectedFile(string pathSelectedFile) {
            m_pathSelectedFile = pathSelectedFile;

            if (pathSelectedFile != null) {
                editPath.Text = pathSelectedFile;
            } else {
                editPath.Text = "";
            }
        }

        private void OpenRow(int rowHandle) {
            // Row handles follow the grid's display order, so they are mapped back to an array
            // index before lookup.
            int dataRow = gridViewBrowser.GetDataSourceRowIndex(rowHandle);
            DirectoryEntry entry = m_currentDirectoryEntries[dataRow];

            if (entry.IsFolder) {
                string folder = FileUtilities.appendToPath(m_currentFolderPath,entry.Name);
                SetFolder(folder);
            } else {
                string filename = FileUtilities.appendToPath(m_currentFolderPath, entry.Name);
                SetSelectedFile(filename);
                // Setting OK before closing lets the code that showed the dialog read
                // PathSelectedFile as the result.
                DialogResult = DialogResult.OK;
                Close();
            }
        }

        #endregion

        #region Control event handlers

        /// <summary>
        /// Opens the row under the mouse. If the click fell outside any row it falls back to the
        /// focused row, and it does nothing when both handles are negative.
        /// </summary>
        private void gridBrowser_DoubleClick(object sender, EventArgs e) {
            GridHitInfo hitInfo =
                gridViewBrowser.CalcHitInfo((sender as Control).PointToClient(
                                                Control.MousePosition));
            if (hitInfo.RowHandle >= 0) {
                OpenRow(hitInfo.RowHandle);
            } else if (gridViewBrowser.FocusedRowHandle >= 0) {
                OpenRow(gridViewBrowser.FocusedRowHandle);
            }
        }

        #endregion

        /// <summary>
        /// Example: C:\Data\Logs\ is trimmed to C:\Data\Logs and returns C:\Data. C:\Data\ gives
        /// C:, returned as C:\ so the drive root stays a folder. C:\ gives null.
        /// </summary>
        private string GetPathUp(string path) {
            if (path.EndsWith("\\")) {
                path = path.Substring(0, path.Length - 1);
            }

            int pos = path.LastIndexOf('\\');
            if (pos < 0)
                return null;

            string pathUp = path.Substring(0, pos);

            if (pathUp.EndsWith(":")) {
                pathUp = pathUp + "\\";
            }

            return pathUp;
        }

        private void gridView1_DoubleClick(object sender, EventArgs e) {

        }

        private void buttonUp_Click(object sender, EventArgs e) {
            string pathUp = GetPathUp(m_currentFolderPath);
            if (pathUp == null)
                return;

            // Clears the selection first; otherwise a file from the old folder would survive if
            // the new folder's focused row is a folder.
            SetSelectedFile(null);
            SetFolder(pathUp);
        }

        /// <summary>
        /// A focused folder leaves the selection unchanged, no focused row (an empty listing)
        /// clears it, and a focused file selects its full path.
        /// </summary>
        private void UpdateSelectedFile() {
            int rowHandle = gridViewBrowser.FocusedRowHandle;

            string filename = null;

            if (rowHandle >= 0) {
                int rowDataIndex = gridViewBrowser.GetDataSourceRowIndex(rowHandle);

                DirectoryEntry entry = m_currentDirectoryEntries[rowDataIndex];

                if (entry.IsFolder)
                    return;

                filename = FileUtilities.appendToPath(m_currentFolderPath, entry.Name);
            }

            SetSelectedFile(filename);
        }

        /// <summary>
        /// Applies the same rule as UpdateSelectedFile, but uses the row handle reported by the
        /// event.
        /// </summary>
        private void gridViewBrowser_FocusedRowChanged(object sender, FocusedRowChangedEventArgs e) {
            int rowHandle = e.FocusedRowHandle;

            string filename = null;

            if (rowHandle >= 0) {
                int rowDataIndex = gridViewBrowser.GetDataSourceRowIndex(rowHandle);

                DirectoryEntry entry = m_currentDirectoryEntries[rowDataIndex];

                if (entry.IsFolder)
                    return;

                filename = FileUtilities.appendToPath(m_currentFolderPath, entry.Name);
            }

            SetSelectedFile(filename);
        }

        private void timer_Tick(object sender, EventArgs e) {
            // Disconnects only when the updater is not in use and more than ten seconds have
            // passed since the last use; GetSystemUpdater reconnects on the next demand.
            if (m_activeSystemUpdater != null && !m_isUpdaterBeingUsed) {
                if (DateTime.Now - m_timeLastUpdaterUse > TimeSpan.FromSeconds(10)) {
                    m_activeSystemUpdater.Disconnect();
                    m_activeSystemUpdater = null;
                }
            }
        }

        #region Fields

        private string m_currentFolderPath;
        private string m_pathSelectedFile;
        private DirectoryEntry[] m_currentDirectoryEntries;

        /// <summary>
        /// Shared connection, null while disconnected; the timer and Dispose both disconnect and
        /// clear it.
        /// </summary>
        private SystemUpdater m_activeSystemUpdater;
        /// <summary>
        /// True between GetSystemUpdater and ReturnSystemUpdater; it blocks idle disconnection.
        /// </summary>
        private bool m_isUpdaterBeingUsed;
        private DateTime m_timeLastUpdaterUse;

        #endregion
    }
}
