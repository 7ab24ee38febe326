using System;
using GaltaVan.Util;
using GaltaVan.DataSets;



namespace GaltaVan.LabAssistant.DataSets.Logger {
	/// <summary>
	/// Filter values on if they are contained below the "changeHistory" key.
	/// </summary>
	public class ChangeHistoryRejectFilter : KeyFilter {
		/// <summary>
		/// Only the exact top-level keys are rejected, so the logger's own bookkeeping is kept out
		/// of filtered data.
		/// </summary>
		public bool accept(string path) {
			if(string.Equals(path, "changeHistory")) {
				return false;
			}
			if(string.Equals(path, "removedValues")) {
				return false;
			}
			return true;
		}
	}
}
