/*
 * Holds one fixed audit category GUID; the private constructor blocks instantiation.
 */
using System;

namespace GaltaVan.LabAssistant.ResultsDb {
	public sealed class ResultsDbAuditCategoryIds {
		private ResultsDbAuditCategoryIds() {
		}

		public static readonly Guid Standard = new Guid("{E0E31EFE-D6AA-403E-8FF0-5D752E73BFEE}");
	}
}
