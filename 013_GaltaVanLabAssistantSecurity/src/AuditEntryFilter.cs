/*
 * A serializable predicate that decides whether one FullAuditEntry passes a query. Each criterion
 * is skipped when its field is null or its time is not Valid, and every remaining criterion must
 * hold. The exception is that object ids, object id types and related object ids are alternatives
 * to one another. The constructor and Clone copy the arrays, but the fields are public, so arrays
 * assigned to them directly stay shared with the caller.
 */
using System;
using GaltaVan.Util;

namespace GaltaVan.LabAssistant.Security
{
	[Serializable()]
	public class AuditEntryFilter : ICloneable
	{
		public AbsTime StartTime;
		public AbsTime EndTime;
		public UserId[] UserIds;
		public Guid[] ObjectIds;
		public Guid[] CategoryIds;
		public ObjectIdType[] ObjectIdTypes;
		public Guid[] RelatedObjectIds;
		public Int64 RelatedObjectsStartEntryNo;
		public Int64 RelatedObjectsEndEntryNo;
		public AuditLevel MinimumLevel;
		public bool OnlyNormalContext;

		public AuditEntryFilter()
		{
		}

		public AuditEntryFilter(AbsTime startTime, AbsTime endTime, UserId[] userIds, Guid[] objectIds, Guid[] categoryIds,
			ObjectIdType[] objectIdTypes, Guid[] relatedObjectIds, Int64 relatedObjectsStartEntryNo, Int64 relatedObjectsEndEntryNo,
			AuditLevel minimumLevel, bool onlyNormalContext)
		{
			this.StartTime = startTime;
			this.EndTime = endTime;
			this.UserIds = userIds != null ? (UserId[])userIds.Clone() : null;
			this.ObjectIds = objectIds != null ? (Guid[])objectIds.Clone() : null;
			this.CategoryIds = categoryIds != null ? (Guid[])categoryIds.Clone() : null;
			this.ObjectIdTypes = objectIdTypes != null ? (ObjectIdType[])objectIdTypes.Clone() : null;
			this.RelatedObjectIds = relatedObjectIds != null ? (Guid[])relatedObjectIds.Clone() : null;
			this.RelatedObjectsStartEntryNo = relatedObjectsStartEntryNo;
			this.RelatedObjectsEndEntryNo = relatedObjectsEndEntryNo;
			this.MinimumLevel = minimumLevel;
			this.OnlyNormalContext = onlyNormalContext;
		}

		public bool Filter(FullAuditEntry entry)
		{
			// Both bounds are exclusive: an entry stamped exactly at StartTime or exactly at
			// EndTime is rejected.
			if(StartTime.Valid)
				if(StartTime >= entry.TimeStamp)
					return false;

			if(EndTime.Valid)
				if(EndTime <= entry.TimeStamp)
					return false;

			if(entry.Level < MinimumLevel)
				return false;

			// A null list skips this test, but an empty list rejects every entry, because the loop
			// ends with i equal to Length, which is 0.
			if(UserIds != null)
			{
				int i;
				for(i = 0; i < UserIds.Length; i++)
					if(entry.UserId == UserIds[i])
						break;
				if(i >= UserIds.Length)
					return false;
			}

			if(CategoryIds != null)
			{
				int i;
				for(i = 0; i < CategoryIds.Length; i++)
					if(entry.CategoryId == CategoryIds[i])
						break;
				if(i >= CategoryIds.Length)
					return false;
			}

			// With ObjectIds null this is already true, so ObjectIdTypes and RelatedObjectIds only
			// widen the match when ObjectIds is set. For example, ObjectIds {A} with ObjectIdTypes
			// {T} lets through an entry for object B of type T.
			bool objectIdOk = false;
			if(ObjectIds != null)
			{
				for(int i = 0; i < ObjectIds.Length; i++)
				{
					if(entry.ObjectId == ObjectIds[i])
					{
						objectIdOk = true;
						break;
					}
				}
			}
			else
				objectIdOk = true;

			if(!objectIdOk && ObjectIdTypes != null)
			{
				for(int i = 0; i < ObjectIdTypes.Length; i++)
				{
					if(entry.ObjectIdType == ObjectIdTypes[i])
					{
						objectIdOk = true;
						break;
					}
				}
			}

			// Related ids only count inside the entry-number window. With start 100 and end 200,
			// entry 199 is checked and entry 200 is not.
			if(!objectIdOk && RelatedObjectIds != null &&
				entry.EntryNo >= RelatedObjectsStartEntryNo && entry.EntryNo < RelatedObjectsEndEntryNo)
			{
				for(int i = 0; i < RelatedObjectIds.Length; i++)
				{
					if(entry.ObjectId == RelatedObjectIds[i])
					{
						objectIdOk = true;
						break;
					}
				}
			}

			if(!objectIdOk)
				return false;

			// Besides Normal entries, Experiment-context entries pass, but only if their category
			// is the standard Experiment category.
			if(OnlyNormalContext && entry.EntryContext != AuditEntryContext.Normal)
			{
				if(!(entry.EntryContext == AuditEntryContext.Experiment &&
					entry.CategoryId == StandardAuditCategoryIds.Experiment))
				{
					return false;
				}
			}
			return true;
		}

		#region ICloneable Members

		object ICloneable.Clone()
		{
			return new AuditEntryFilter(StartTime, EndTime, UserIds, ObjectIds, CategoryIds,
				ObjectIdTypes, RelatedObjectIds, RelatedObjectsStartEntryNo, RelatedObjectsEndEntryNo,
				MinimumLevel, OnlyNormalContext);
		}

		public AuditEntryFilter Clone()
		{
			return new AuditEntryFilter(StartTime, EndTime, UserIds, ObjectIds, CategoryIds,
				ObjectIdTypes, RelatedObjectIds, RelatedObjectsStartEntryNo, RelatedObjectsEndEntryNo,
				MinimumLevel, OnlyNormalContext);
		}
		#endregion
	}
}
