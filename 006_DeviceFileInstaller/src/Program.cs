/*
 * Copies every file from a source DeviceFiles folder into a Router\Devices folder under the
 * machine-wide application data folder. The source folder is chosen in order: the first argument
 * joined with DeviceFiles, then DeviceFiles under the current directory, then \DeviceFiles at the
 * drive root. If none of these exists, it exits silently. Any exception is shown in a message box.
 */
#region Using directives
using System;
using System.IO;
using System.Windows.Forms;
using Microsoft.Win32;
#endregion

namespace DeviceFileInstaller
{
    internal static class Program
    {
        #region Instance members

        private const string BaseNameLabAssistant = @"GaltaVan\LabAssistant";

        private static string CommonApplicationDataFolder
        {
            get
            {
                var commonAppData = Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData);
                var labAssistantPath = Path.Combine(commonAppData, BaseNameLabAssistant);
                return labAssistantPath;
            }
        }

        private static string DestinationFolder
        {
            get
            {
                return Path.Combine(CommonApplicationDataFolder, @"Router\Devices");
            }
        }

        /// <summary>
        /// Removes every double-quote character and keeps the other characters in order. For
        /// example, "C:\Out" with quotes gives C:\Out: the first quote is found at 0, so nothing is
        /// appended and n becomes 1; the next quote is at 7, so C:\Out is appended and n becomes 8,
        /// the length, which ends the loop.
        /// </summary>
        private static string StripQuotes(string str)
        {
            if (!str.Contains("\""))
                return str;

            var sb = new System.Text.StringBuilder();
            for (var n = 0; n < str.Length; )
            {
                var idx = str.IndexOf('"', n);
                // With no quotes left, the rest of the string is appended and n passes the length,
                // so the loop ends.
                if (idx < 0)
                    idx = str.Length;
                sb.Append(str.Substring(n, idx - n));

                n = idx + 1;
            }

            return sb.ToString();
        }

        #endregion // Instance members

        #region Startup code

        [STAThread]
        private static void Main(string[] args)
        {
            try
            {
                var classicDevicesFolder = (string)null;
                if (args.Length > 0)
                {
                    // For some reason, under WOW64 the command line argument occasionally included quotes, so strip them out
                    // before we treat the output folder as a file path.
                    var outputFolder = StripQuotes(args[0]);
                    classicDevicesFolder = Path.Combine(outputFolder, "DeviceFiles");
                }
                // Used when there is no argument, or when the argument's DeviceFiles folder does
                // not exist.
                if (classicDevicesFolder == null || !Directory.Exists(classicDevicesFolder))
                {
                    var curDir = Directory.GetCurrentDirectory();
                    classicDevicesFolder = Path.Combine(curDir, "DeviceFiles");
                }
                if (!Directory.Exists(classicDevicesFolder))
                {
                    // Rooted path, so it resolves against the root of the current drive.
                    classicDevicesFolder = @"\DeviceFiles";
                }
                if (!Directory.Exists(classicDevicesFolder))
                    return;

                var configFolder = DestinationFolder;
                if (!Directory.Exists(configFolder))
                    Directory.CreateDirectory(configFolder);

                var fileNames = Directory.GetFiles(classicDevicesFolder);
                foreach (var srcPath in fileNames)
                {
                    var fileName = Path.GetFileName(srcPath);
                    var sourceFile = Path.Combine(classicDevicesFolder, fileName);
                    var destFile = Path.Combine(configFolder, fileName);
                    // Files already at the destination are left untouched, so a rerun only adds
                    // files that are missing.
                    if (!File.Exists(destFile))
                    {
                        File.Copy(sourceFile, destFile);
                        
                        // Ensure the file is writeable
                        File.SetAttributes(destFile, File.GetAttributes(destFile) & ~FileAttributes.ReadOnly);
                    }
                }
            }
            catch (Exception ex)
            {
                // Files copied before the failure stay in place.
                MessageBox.Show(ex.ToString());
            }
        }

        #endregion // Startup code
    }
}
