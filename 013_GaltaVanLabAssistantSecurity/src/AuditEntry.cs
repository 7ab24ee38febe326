/*
 * A read-only audit record: every value is set once by a constructor and is only exposed through
 * getters. AuditEntry carries the source's data, and FullAuditEntry adds a TimeStamp and an
 * EntryNo, which are the values AuditEntryFilter tests for the time range and the related-object
 * window. Both types are serializable, so their private fields make up the serialized form, and
 * renaming a field changes that form.
 */
using System;
using GaltaVan.Util;

namespace GaltaVan.LabAssistant.Security
{
	[Serializable()]
	public class AuditEntry
	{
		/// <summary>
		/// Kept apart from FullAuditEntry.TimeStamp; time filtering in AuditEntryFilter uses
		/// TimeStamp, never this value.
		/// </summary>
		private AbsTime sourceTimeStamp;
		private Guid categoryId;
		private AuditEntryType entryType;
		private UserId userId;
		private Guid objectId;
		private ObjectIdType objectIdType;
		private string text;
		private string detailsText;
		private AuditLevel level;
		/// <summary>
		/// When OnlyNormalContext is set, AuditEntryFilter keeps an entry only if this is Normal,
		/// or Experiment with the standard Experiment category.
		/// </summary>
		private AuditEntryContext entryContext;

		internal AuditEntry(AbsTime sourceTimeStamp, Guid categoryId, AuditEntryType entryType, UserId userId,
			Guid objectId, ObjectIdType objectIdType, string text, string detailsText,
			AuditLevel level, AuditEntryContext entryContext)
		{
			this.sourceTimeStamp = sourceTimeStamp;
			this.categoryId = categoryId;
			this.entryType = entryType;
			this.userId = userId;
			this.objectId = objectId;
			this.objectIdType = objectIdType;
			this.text = text;
			this.detailsText = detailsText;
			this.level = level;
			this.entryContext = entryContext;
		}

		public AbsTime SourceTimeStamp
		{
			get
			{
				return sourceTimeStamp;
			}
		}

		public Guid CategoryId
		{
			get
			{
				return categoryId;
			}
		}

		public AuditEntryType EntryType
		{
			get
			{
				return entryType;
			}
		}

		public UserId UserId
		{
			get
			{
				return userId;
			}
		}

		public Guid ObjectId
		{
			get
			{
				return objectId;
			}
		}

		public ObjectIdType ObjectIdType
		{
			get
			{
				return objectIdType;
			}
		}

		public string Text
		{
			get
			{
				return text;
			}
		}

		public string DetailsText
		{
			get
			{
				return detailsText;
			}
		}

		public AuditLevel Level
		{
			get
			{
				return level;
			}
		}

		public AuditEntryContext EntryContext
		{
			get
			{
				return entryContext;
			}
		}
	}

	[Serializable()]
	public class FullAuditEntry : AuditEntry
	{
		private AbsTime timeStamp;
		/// <summary>
		/// AuditEntryFilter uses this as a position in a half-open window: it must be at least
		/// RelatedObjectsStartEntryNo and below RelatedObjectsEndEntryNo for related object ids to
		/// count.
		/// </summary>
		private long entryNo;

		public FullAuditEntry(AbsTime timeStamp, AbsTime sourceTimeStamp, long entryNo, Guid categoryId,
			AuditEntryType entryType, UserId userId, Guid objectId, ObjectIdType objectIdType,
			string text, string detailsText, AuditLevel level, AuditEntryContext entryContext)
			: base(sourceTimeStamp, categoryId, entryType, userId, objectId, objectIdType, text, detailsText,
				level, entryContext)
		{
			this.timeStamp = timeStamp;
			this.entryNo = entryNo;
		}

		public AbsTime TimeStamp
		{
			get
			{
				return timeStamp;
			}
		}

		public long EntryNo
		{
			get
			{
				return entryNo;
			}
		}
	}
}
