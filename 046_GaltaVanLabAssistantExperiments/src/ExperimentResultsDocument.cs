using System.IO;

using GaltaVan;
using GaltaVan.Util;
using GaltaVan.Documents;
using GaltaVan.DataSets;

using GaltaVan.LabAssistant.Core;
using GaltaVan.LabAssistant.DataSets;
using GaltaVan.LabAssistant.ResultsDb;
using GaltaVan.LabAssistant.Results;
using GaltaVan.LabAssistant.Users;
using GaltaVan.LabAssistant.Devices;

namespace GaltaVan.LabAssistant.Experiments
{
	/// <summary>
	/// Results document of one experiment, built from the owner's experiment file and headed
	/// results.
	/// </summary>
	public class ExperimentResultsDocument:DataSetDocument
	{
		private Controllers.ExperimentControllerClientCache owner;

		internal ExperimentResultsDocument(Controllers.ExperimentControllerClientCache owner):
			base(owner.ExperimentFile, owner.HeadedResults, null)
		{
			this.owner=owner;
		}

		internal void ExperimentMoved()
		{
			// Change to the new file name without marking the experiment as changed.
			SetHeadedRoot(owner.HeadedResults);
		}
		
		public override void Commit()
		{
		}

		protected override void OnFileChanged(DocumentFileEventArgs e) 
		{
			base.OnFileChanged (e);

			// This must occur after the file changed has been signaled to the 
			// components associated with the file.
			UpdateProject();
		}

		private void UpdateProject()
		{
			// One modification bracket for the project update; the finally keeps Begin and End
			// paired even if setString throws.
			this.BeginModify();
			try
			{
				// Only database files carry a project; other files, or a root without
				// "experimentInfo", are left unchanged.
				DbFile dbFile=File as DbFile;
				if (dbFile != null)
				{
					DataSet expInfo=RootData.getValueWeak("experimentInfo") as DataSet;

					if (expInfo != null)
					{
						expInfo.setString("administrative.project", dbFile.Project);
					}
				}
			}
			finally
			{
				this.EndModify();
			}

		}
	}
}
