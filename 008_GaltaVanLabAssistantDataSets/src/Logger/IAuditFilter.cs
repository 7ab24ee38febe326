/*
 * Declares a filter deciding acceptance by revision Guid or by path.
 */
using System;

namespace GaltaVan.LabAssistant.DataSets.Logger
{
	public interface IAuditFilter {
        bool Accept(System.Guid revisionId);
		bool Accept(string path);
	}
}
