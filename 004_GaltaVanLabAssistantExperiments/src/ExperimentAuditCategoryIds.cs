/*
 * Exposes the experiment audit category id, taken from the standard security categories; the class
 * cannot be instantiated.
 */
using System;
using GaltaVan.LabAssistant.Security;

namespace GaltaVan.LabAssistant.Experiments
{
	public sealed class ExperimentAuditCategoryIds
	{
		private ExperimentAuditCategoryIds()
		{
		}

    public static readonly Guid Standard = StandardAuditCategoryIds.Experiment;
	}
}
