/*
 * Carries the options of one audit trail print or export as a read-only bundle: the constructor
 * stores each argument as given, and each property returns one of them unchanged, with no setters,
 * so no value can be replaced after construction.
 */
using System;
using System.Collections.Generic;

namespace GaltaVan.LabAssistant.Security
{
	/// <summary>
	/// What an audit trail print or export shows: the trail, the filter of its entries, the time
	/// span chosen, the objects selected and the options of the audit trail view.
	/// </summary>
	public class AuditTrailSettings
	{
		private AuditTrail auditTrail;
		private AuditEntryFilter entryFilter;
		private TimeFilter timeFilter;
		/// <summary>
		/// The caller's list itself is kept, not a copy, so changes the caller later makes to that
		/// list show through SelectedObjects.
		/// </summary>
		private IList<SpecifiedObject> selectedObjects;
		private bool includeChildren;
		private bool isRoot;
		private bool allowRelatedEntries;
		private bool showRelatedEntries;

		/// <summary>
		/// No argument is checked, so a null trail, filter or list is stored and later returned as
		/// null.
		/// </summary>
		public AuditTrailSettings(AuditTrail auditTrail, AuditEntryFilter entryFilter, TimeFilter timeFilter,
			IList<SpecifiedObject> selectedObjects, bool includeChildren, bool isRoot,
			bool allowRelatedEntries, bool showRelatedEntries)
		{
			this.auditTrail = auditTrail;
			this.entryFilter = entryFilter;
			this.timeFilter = timeFilter;
			this.selectedObjects = selectedObjects;
			this.includeChildren = includeChildren;
			this.isRoot = isRoot;
			this.allowRelatedEntries = allowRelatedEntries;
			this.showRelatedEntries = showRelatedEntries;
		}

		public AuditTrail AuditTrail
		{
			get { return auditTrail; }
		}

		public AuditEntryFilter EntryFilter
		{
			get { return entryFilter; }
		}

		public TimeFilter TimeFilter
		{
			get { return timeFilter; }
		}

		public IList<SpecifiedObject> SelectedObjects
		{
			get { return selectedObjects; }
		}

		public bool IncludeChildren
		{
			get { return includeChildren; }
		}

		public bool IsRoot
		{
			get { return isRoot; }
		}

		public bool AllowRelatedEntries
		{
			get { return allowRelatedEntries; }
		}

		public bool ShowRelatedEntries
		{
			get { return showRelatedEntries; }
		}
	}
}
