/*
 * Describes one revision by its Guid, its time and the names of its streams. StreamNames throws if
 * the object was built with null names, and otherwise returns a copy of the array so that callers
 * cannot change the stored one.
 */
using GaltaVan.Util;

namespace GaltaVan.LabAssistant.ResultsDb
{
	[System.Serializable()]
	public class RevisionInfo
	{
		private System.Guid revisionId;
		private AbsTime time;
		private string[] streamNames;

		public RevisionInfo(System.Guid revisionId, AbsTime time, string[] streamNames)
		{
			this.revisionId = revisionId;
			this.time = time;
			this.streamNames = streamNames;
		}

		public System.Guid RevisionId
		{
			get{ return this.revisionId;}
		}

		public AbsTime Time
		{
			get{ return this.time;}
		}

		public string[] StreamNames
		{
			get{
				if(streamNames == null){
					throw new System.InvalidOperationException("StreamNames have not been assigned");
				}
				return (string[])streamNames.Clone();
			}
		}
	}
}
