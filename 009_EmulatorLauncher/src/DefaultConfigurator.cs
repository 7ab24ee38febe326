/*
 * Installs the default emulation configuration from the application's internal data folder into a
 * shared Router folder under the common application data folder. InstallDefaultConfiguration
 * copies MiniCalConfig.dat from the Emulation folder, then each file in Emulation\Devices into
 * Router\Devices. Every file goes through the three-argument CopyFile, which builds the source and
 * target paths, and then the two-argument CopyFile, which replaces the target and clears its
 * read-only flag. A failure is logged and rethrown, so installation stops at the first file that
 * fails and leaves earlier copies in place.
 */
using System;
using System.IO;

using GaltaVan.Diagnostics;
using GaltaVan.Util;

using GaltaVan.LabAssistant.Core;

namespace EmulatorLauncher
{
    internal class DefaultConfigurator
    {
        private static readonly IDetailedLogger dbgLogger = LoggerManager.GetLogger(typeof(DefaultConfigurator));

        /// <summary>
        /// Replaces dstPath with a fresh copy of srcPath. Deleting first is needed because
        /// File.Copy without an overwrite flag throws when the target exists, and File.Delete does
        /// not throw when the file is missing.
        /// </summary>
        private static void CopyFile(string srcPath, string dstPath)
        {
            try
            {
                // Delete the target if it exists
                File.Delete(dstPath);

                // Copy the file
                File.Copy(srcPath, dstPath);

                // Remove any read-only attribute
                FileAttributes attr = File.GetAttributes(dstPath);
                // Only ReadOnly is cleared and other attributes are kept. A read-only copy would
                // make File.Delete fail on the next install.
                attr &= ~FileAttributes.ReadOnly;
                File.SetAttributes(dstPath, attr);
            }
            catch (Exception ex)
            {
                dbgLogger.Error(string.Format("Failed to copy file \"{0}\" to \"{1}\"", srcPath, dstPath), ex);
                // A bare throw keeps the original stack trace for the caller after the failure has
                // been logged.
                throw;
            }
        }

        private static void CopyFile(string srcFolder, string dstFolder, string filename)
        {
            // The destination folder goes through ValidateFolderPath on each call, so
            // Router\Devices is handled the same way InstallDefaultConfiguration handles Router.
            dstFolder = FileUtilities.ValidateFolderPath(dstFolder, true, true);

            string srcPath = FileUtilities.appendToPath(srcFolder, filename);
            string dstPath = FileUtilities.appendToPath(dstFolder, filename);

            CopyFile(srcPath, dstPath);
        }

        internal static void InstallDefaultConfiguration()
        {
            string srcFolderPath = LabAssistantSettings.InternalApplicationDataFolder;
            
            // Target for installation
            string dstFolder = FileUtilities.appendToPath(LabAssistantSettings.CommonApplicationDataFolder, "Router");
            dstFolder = FileUtilities.ValidateFolderPath(dstFolder, true, true);

            // Copy configuration file
            string simSrcFolder = FileUtilities.appendToPath(srcFolderPath, "Emulation");

            CopyFile(simSrcFolder, dstFolder, "MiniCalConfig.dat");

            // Copy device definitions
            string devSrcFolder = FileUtilities.appendToPath(simSrcFolder, "Devices");
            // GetFiles lists only files directly inside Devices, not subfolders. A missing folder
            // throws here, after MiniCalConfig.dat has already been copied.
            string[] devSrcFiles = Directory.GetFiles(devSrcFolder);

            string devDstFolder = FileUtilities.appendToPath(dstFolder, "Devices");

            foreach (string src in devSrcFiles)
            {
                // Only the name is kept because the three-argument CopyFile rebuilds both full
                // paths from the folders.
                string filename = FileUtilities.getFileNameFromFilePath(src, false);

                CopyFile(devSrcFolder, devDstFolder, filename);
            }
        }
    }
}
