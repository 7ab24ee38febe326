/*
 * Writes calibration log lines to a text file and reopens it in append mode for every line, under
 * a lock on the instance. Write failures go to Unexpected.exception instead of propagating.
 */
using System;

using System.IO;

using GaltaVan.Util;

namespace GaltaVan.LabAssistant.Devices.Implementations
{
    public class TextFileCalibrationLog : TextCalibrationLog
    {
        private string filename;

        public TextFileCalibrationLog(string filename, bool append)
        {
            this.filename = filename;
            // With append false this empties any existing file when the log is constructed.
            using (StreamWriter sw = new StreamWriter(filename, append)) {
                sw.Write("");
            }
        }

        protected override void writeLine(String str)
        {
            lock (this) {
                try {
                    using (StreamWriter sw = new StreamWriter(filename, true)) {
                        sw.WriteLine(str);
                    }
                }
                catch (Exception e) {
                    Unexpected.exception(e);
                }
            }
        }

    }
}
