/*
 * Archives the router's active configuration folder as a factory copy and later restores it, under
 * one static lock so that a set and a reset never overlap. PerformFactorySet forces a fresh save
 * through the router's Saver, then copies the active folder onto the factory folder.
 * PerformFactoryReset requires that archive to exist. It stops and inhibits every saver, copies
 * the factory folder back over the active one, empties the two running-experiment folders and
 * requests a delayed power-down. All four folders sit under the common application data folder
 * reported by RouterSettings.
 */
namespace GaltaVan.LabAssistant.Server
{
    using System;
    using System.IO;

    using GaltaVan.Diagnostics;
    using GaltaVan.LabAssistant.Server;
    using GaltaVan.LabAssistant.WatchDog;

    /// <summary>
    /// The factory resetter.
    /// </summary>
    internal class FactoryResetter
    {
        #region Static Fields

        /// <summary>
        /// The s_sync root.
        /// </summary>
        private static readonly object s_syncRoot = new object();

        #endregion

        #region Fields

        /// <summary>
        /// The m_router.
        /// </summary>
        [NotNull]
        private readonly Router m_router;

        #endregion

        #region Constructors and Destructors

        /// <summary>
        /// Initializes a new instance of the <see cref="FactoryResetter"/> class.
        /// </summary>
        /// <param name="router">
        /// The router.
        /// </param>
        internal FactoryResetter([NotNull] Router router)
        {
            this.m_router = router;
        }

        #endregion

        #region Properties

        /// <summary>
        /// Gets the path factory settings.
        /// </summary>
        private static string PathFactorySettings
        {
            get
            {
                // Each read rebuilds the path by joining the common folder and a name with a
                // backslash, so these paths take the Windows form.
                return RouterSettings.getCommonApplicationDataFolder() + @"\Router factory configuration";
            }
        }

        /// <summary>
        /// Gets the path active settings.
        /// </summary>
        private static string PathActiveSettings
        {
            get
            {
                return RouterSettings.getCommonApplicationDataFolder() + @"\Router";
            }
        }

        /// <summary>
        /// Gets the path running experiments.
        /// </summary>
        private static string PathRunningExperiments
        {
            get
            {
                return RouterSettings.getCommonApplicationDataFolder() + @"\RunningExperiments";
            }
        }

        /// <summary>
        /// Gets the path running client experiments.
        /// </summary>
        private static string PathRunningClientExperiments
        {
            get
            {
                return RouterSettings.getCommonApplicationDataFolder() + @"\RunningClientExperiments";
            }
        }

        #endregion

        #region Methods

        /// <summary>
        /// The copy folder contents recursively.
        /// </summary>
        /// <param name="sourcePath">
        /// The source path.
        /// </param>
        /// <param name="destinationPath">
        /// The destination path.
        /// </param>
        private static void CopyFolderContentsRecursively(string sourcePath, string destinationPath)
        {
            // Creating the destination first lets the recursion go down into subfolders that exist
            // only in the source.
            if (!Directory.Exists(destinationPath))
            {
                Directory.CreateDirectory(destinationPath);
            }

            var sourceDirectory = new DirectoryInfo(sourcePath);

            // Subfolders are copied before this folder's own files. Files that exist only in the
            // destination are left in place, so the copy merges into it rather than mirroring the
            // source.
            foreach (DirectoryInfo subDirectory in sourceDirectory.GetDirectories())
            {
                string directoryName = subDirectory.Name;
                string subSourcePath = sourcePath + @"\" + directoryName;
                string subDestinationPath = destinationPath + @"\" + directoryName;
                CopyFolderContentsRecursively(subSourcePath, subDestinationPath);
            }

            foreach (FileInfo sourceFile in sourceDirectory.GetFiles())
            {
                string fileName = sourceFile.Name;
                string sourceFilePath = sourcePath + @"\" + fileName;
                string destinationFilePath = destinationPath + @"\" + fileName;
                // File.Copy in this two-argument form throws if the target exists, so an existing
                // file is deleted first. A source file therefore always replaces its counterpart.
                if (File.Exists(destinationFilePath))
                {
                    File.Delete(destinationFilePath);
                }

                File.Copy(sourceFilePath, destinationFilePath);
            }
        }

        /// <summary>
        /// The clear folder contents.
        /// </summary>
        /// <param name="pathFolder">
        /// The path folder.
        /// </param>
        private static void ClearFolderContents(string pathFolder)
        {
            // A missing folder is treated as already empty rather than as an error.
            if (!Directory.Exists(pathFolder))
            {
                return;
            }

            var sourceDirectory = new DirectoryInfo(pathFolder);

            // Only the top-level files are deleted; subfolders and everything in them stay.
            foreach (FileInfo sourceFile in sourceDirectory.GetFiles())
            {
                string filePath = sourceFile.FullName;
                File.Delete(filePath);
            }
        }

        /// <summary>
        /// The perform factory set.
        /// </summary>
        internal void PerformFactorySet()
        {
            lock (s_syncRoot)
            {
                // SaveSynced returns only once a save that began after this call has finished, and
                // its loop keeps waiting while the Saver is not running. This means the active
                // folder holds current data before it is archived.
                this.m_router.Saver.SaveSynced();
                CopyFolderContentsRecursively(PathActiveSettings, PathFactorySettings);
            }
        }

        /// <summary>
        /// The kill all savers.
        /// </summary>
        private void KillAllSavers()
        {
            this.m_router.Saver.stop();
            GaltaVan.LabAssistant.Server.Device.ServerDevice.InhibitSave = true;
            GaltaVan.LabAssistant.Server.Device.ServerDevice.WaitTillNoActiveSaves();
            GaltaVan.LabAssistant.Devices.Implementations.Renbenex.Tam4.MultiCal.Configurator.MultiCalConfiguratorImpl.Instance.InhibitSave();
        }

        /// <summary>
        /// The perform factory reset.
        /// </summary>
        /// <exception cref="InvalidOperationException">.
        /// </exception>
        internal void PerformFactoryReset()
        {
            lock (s_syncRoot)
            {
                // Without an archived factory folder there is nothing to restore, so the call
                // fails before any saver is touched.
                if (!Directory.Exists(PathFactorySettings))
                {
                    throw new InvalidOperationException("Factory configuration has not been archived");
                }

                // Savers are stopped before the copy so that no later periodic save writes over
                // the restored files. Saver.stop itself runs one final save of the current state
                // before that copy lands.
                this.KillAllSavers();

                CopyFolderContentsRecursively(PathFactorySettings, PathActiveSettings);

                // Records of running experiments are emptied, so after the restart none are
                // carried over alongside the restored configuration.
                ClearFolderContents(PathRunningExperiments);
                ClearFolderContents(PathRunningClientExperiments);

                // Power-down is requested while the lock is still held, so no factory set can slip
                // in between the restore and the shutdown.
                SystemControl.Current.powerDownWithDelay();
            }
        }

        #endregion
    }
}
