/*
 * Carries an array of ExtractedHistory items as event data. GetExtractedHistories returns the same
 * array reference that was given to the constructor, not a copy.
 */
using System;
using System.Runtime.Remoting;

using GaltaVan.Util;
using GaltaVan.LabAssistant.Util;


namespace GaltaVan.LabAssistant.Devices
{
	[Serializable]
	public class ExtractedHistoriesEventArgs : System.EventArgs
	{
        private ExtractedHistory[] extractedHistories;

        public ExtractedHistoriesEventArgs(ExtractedHistory[] extractedHistories)
        {
            this.extractedHistories = extractedHistories;
        }

        public ExtractedHistory[] GetExtractedHistories()
        {
            return this.extractedHistories;
        }
    }
}
