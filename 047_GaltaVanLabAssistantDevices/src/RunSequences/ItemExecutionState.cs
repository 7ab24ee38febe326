/*
 * Serializable snapshot of one sequence item's progress: its description, an optional estimate of
 * the time left and a status text.
 */
using System;

namespace GaltaVan.LabAssistant.Devices.RunSequences
{
	[Serializable]
	public class ItemExecutionState
	{
		private string m_description;
		private TimeSpan? m_estimatedTimeLeft;
		private string m_status;

		public ItemExecutionState(string description, TimeSpan? estimatedTimeLeft, string status)
		{
			// A null description or status is stored as an empty string, so those getters never
			// return null; a null estimate stays null.
			m_description = description ?? String.Empty;
			m_estimatedTimeLeft = estimatedTimeLeft;
			m_status = status ?? String.Empty;
		}

		public string Description
		{
			get { return m_description; }
		}

		public TimeSpan? EstimatedTimeLeft
		{
			get { return m_estimatedTimeLeft; }
		}

		public string Status
		{
			get { return m_status; }
		}
	}
}
