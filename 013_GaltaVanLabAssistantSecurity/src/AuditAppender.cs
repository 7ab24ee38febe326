/*
 * A log4net appender that turns logging events into audit entries through AuditManager.Current.
 * Events whose message object is an AuditLogger.AuditMessage keep their own category, object and
 * text, and use this appender's entry type. Other events become low-level entries built from the
 * static defaults, unless OnlyAuditLogger is set, in which case they are dropped. The three
 * defaults are static, so setting one changes every instance at once.
 */
using System;
using log4net.Core;
using log4net.Appender;
using GaltaVan.Util;

namespace GaltaVan.LabAssistant.Security
{
	public class AuditAppender : AppenderSkeleton
	{
		private static Guid defaultAuditCategory = StandardAuditCategoryIds.Other;
		private static Guid defaultObjectId = Guid.Empty;
		private static ObjectIdType defaultObjectIdType;

		private bool onlyAuditLogger = false;
		private AuditEntryType entryType;

		public AuditAppender()
		{
		}

		public bool OnlyAuditLogger
		{
			get
			{
				return onlyAuditLogger;
			}
			set
			{
				onlyAuditLogger = value;
			}
		}

		public bool LowLevel
		{
			get
			{
				return entryType == AuditEntryType.LowLevel;
			}
			set
			{
				if(value)
					entryType = AuditEntryType.LowLevel;
				else
					entryType = AuditEntryType.Standard;
			}
		}

		/// <summary>
		/// Maps by threshold to the highest level the event reaches. A level between Info and Warn,
		/// such as log4net's Notice, becomes Info, and anything below Info becomes Debug.
		/// </summary>
		private static AuditLevel GetAuditLevel(Level level)
		{
			if(level.Value >= Level.Fatal.Value)
				return AuditLevel.Fatal;

			if(level.Value >= Level.Error.Value)
				return AuditLevel.Error;

			if(level.Value >= Level.Warn.Value)
				return AuditLevel.Warn;

			if(level.Value >= Level.Info.Value)
				return AuditLevel.Info;

			return AuditLevel.Debug;
		}

		protected override void Append(LoggingEvent loggingEvent)
		{
			AuditLogger.AuditMessage auditMessage = loggingEvent.MessageObject as AuditLogger.AuditMessage;
			if(auditMessage != null)
			{
				string detailsText = auditMessage.DetailsText;
				// A null or empty details text is replaced by the event's exception text.
				if(detailsText == null || detailsText.Length == 0)
					detailsText = loggingEvent.GetExceptionString();

				AuditManager.Current.AddEntry(AbsTime.Now, auditMessage.CategoryId, entryType,
					auditMessage.ObjectId, auditMessage.ObjectIdType, auditMessage.Message,
					detailsText, GetAuditLevel(loggingEvent.Level));
			}
			else if(!onlyAuditLogger)
			{
				AuditManager.Current.AddEntry(AbsTime.Now, defaultAuditCategory, AuditEntryType.LowLevel,
					defaultObjectId, defaultObjectIdType, loggingEvent.RenderedMessage,
					loggingEvent.GetExceptionString(), GetAuditLevel(loggingEvent.Level));
			}
		}

		public static Guid DefaultAuditCategory
		{
			get
			{
				return defaultAuditCategory;
			}
			set
			{
				defaultAuditCategory = value;
			}
		}

		public static Guid DefaultObjectId
		{
			get
			{
				return defaultObjectId;
			}
			set
			{
				defaultObjectId = value;
			}
		}

		public static ObjectIdType DefaultObjectIdType
		{
			get
			{
				return defaultObjectIdType;
			}
			set
			{
				defaultObjectIdType = value;
			}
		}
	}
}
