/*
 * Wraps a log4net logger so that each entry carries an object id, an object id type and a category
 * id, all fixed when the wrapper is built. Each Info, Debug, Warn, Error and Fatal overload packs
 * the caller's text, any details text and those three ids into an AuditMessage. It passes that
 * object to log4net as the message, along with the exception when one is given. GetAuditLogger
 * finds an AuditLogger among the leaf loggers of a composite IDetailedLogger, and the Is*Enabled
 * properties report log4net's level settings.
 */
using System;
using System.Collections;
using Com = GaltaVan.Diagnostics;
using log4net;

namespace GaltaVan.LabAssistant.Security
{
	public class AuditLogger : GaltaVan.Diagnostics.IDetailedLogger
	{
		/// <summary>
		/// Holds one entry's data. Every field is set only by the constructor and is read through
		/// internal getters, so an entry does not change after it is created.
		/// </summary>
		internal class AuditMessage
		{
			string message;
			string detailsText;
			private Guid objectId;
			private ObjectIdType objectIdType;
			private Guid categoryId;

			internal AuditMessage( string message, string detailsText, Guid objectId, ObjectIdType objectIdType, Guid categoryId )
			{
				this.message = message;
				this.detailsText = detailsText;
				this.objectId = objectId;
				this.objectIdType = objectIdType;
				this.categoryId = categoryId;
			}

			internal string Message
			{
				get{ return message; }
			}
			
			internal string DetailsText
			{
				get{ return( detailsText ); }
			}

			internal Guid ObjectId
			{
			    get{ return( objectId ); }
			}

			internal ObjectIdType ObjectIdType
			{
				get
				{
				    return( objectIdType );
				}
			}

			internal Guid CategoryId
			{
			    get{ return( categoryId ); }
			}
            /// <summary>
            /// Returns only the message text. A log4net layout that renders the message object as a
            /// string shows just this text, not the details or the ids; only code that reads the
            /// AuditMessage itself sees those.
            /// </summary>
            public override string ToString()
            {
                return this.message;
            }
		}

		/// <summary>
		/// Set once by a constructor, from log4net by name or by type. Every logging call and every
		/// Is*Enabled check goes through this logger.
		/// </summary>
		private log4net.ILog baseLogger;

		private Guid objectId;
		private ObjectIdType objectIdType;
		private Guid categoryId;

		private static readonly Com::IDetailedLogger dbgLogger = Com::LoggerManager.GetLogger(typeof(AuditLogger));

		/// <summary>
		/// The two constructors differ only in how the log4net logger is looked up. Both store the
		/// three ids, which stay the same for the life of the instance and go into every message it
		/// writes.
		/// </summary>
		public AuditLogger(string loggerName, Guid objectId, ObjectIdType objectIdType, Guid categoryId)
		{
			baseLogger = log4net.LogManager.GetLogger(loggerName);
			this.objectId = objectId;			
			this.objectIdType = objectIdType;
			this.categoryId = categoryId;
		}

		public AuditLogger(System.Type loggerType, Guid objectId, ObjectIdType objectIdType, Guid categoryId)
		{
			baseLogger = log4net.LogManager.GetLogger(loggerType);
			this.objectId = objectId;
			this.objectIdType = objectIdType;
			this.categoryId = categoryId;
		}

		public Guid ObjectId
		{
		    get{ return( objectId ); }
		}

		public ObjectIdType ObjectIdType
		{
		    get{ return( objectIdType ); }
		}

		public Guid CategoryId
		{
		    get{ return( categoryId ); }
		}
		
		#region ILogger Members

		public virtual void Info(string message, System.Exception t)
		{
			// The overloads that take an exception store null as details and give the exception to
			// log4net separately. In every overload, calling message.ToString() on a null message
			// throws NullReferenceException before anything is logged.
			AuditMessage msg = new AuditMessage(message.ToString(), null, objectId, objectIdType, categoryId );
			baseLogger.Info(msg, t);
		}

		public virtual void Info(string message, string detailsText)
		{
			// The overloads that take details pass no exception. The details text reaches log4net
			// only inside the AuditMessage object.
			AuditMessage msg = new AuditMessage(message.ToString(), detailsText, objectId, objectIdType, categoryId );
			baseLogger.Info(msg);
		}

		public virtual void Info(string message)
		{
			AuditMessage msg = new AuditMessage(message.ToString(), null, objectId, objectIdType, categoryId );
			baseLogger.Info(msg);
		}

		public virtual void Debug(string message, System.Exception t)
		{
			AuditMessage msg = new AuditMessage(message.ToString(), null, objectId, objectIdType, categoryId );
			baseLogger.Debug(msg, t);
		}

		public virtual void Debug(string message, string detailsText)
		{
			AuditMessage msg = new AuditMessage(message.ToString(), detailsText, objectId, objectIdType, categoryId );
			baseLogger.Debug(msg);
		}

		public virtual void Debug(string message)
		{
			AuditMessage msg = new AuditMessage(message.ToString(), null, objectId, objectIdType, categoryId );
			baseLogger.Debug(msg);
		}

		public virtual void Warn(string message, System.Exception t)
		{
			AuditMessage msg = new AuditMessage(message.ToString(), null, objectId, objectIdType, categoryId );
			baseLogger.Warn(msg, t);
		}

		public virtual void Warn(string message, string detailsText)
		{
			AuditMessage msg = new AuditMessage(message.ToString(), detailsText, objectId, objectIdType, categoryId );
			baseLogger.Warn(msg);
		}

		public virtual void Warn(string message)
		{
			AuditMessage msg = new AuditMessage(message.ToString(), null, objectId, objectIdType, categoryId );
			baseLogger.Warn(msg);
		}

		public virtual void Error(string message, System.Exception t)
		{
			AuditLogger.AuditMessage msg = new AuditLogger.AuditMessage(message.ToString(), null, objectId, objectIdType, categoryId );
			baseLogger.Error(msg, t);
		}

		public virtual void Error(string message, string detailsText)
		{
			AuditMessage msg = new AuditMessage(message.ToString(), detailsText, objectId, objectIdType, categoryId );
			baseLogger.Error(msg);
		}

		public virtual void Error(string message)
		{
			AuditMessage msg = new AuditMessage(message.ToString(), null, objectId, objectIdType, categoryId );
			baseLogger.Error(msg);
		}

		public virtual void Fatal(string message, System.Exception t)
		{
			AuditMessage msg = new AuditMessage(message.ToString(), null, objectId, objectIdType, categoryId );
			baseLogger.Fatal(msg, t);
		}

		public virtual void Fatal(string message, string detailsText)
		{
			AuditMessage msg = new AuditMessage(message.ToString(), detailsText, objectId, objectIdType, categoryId );
			baseLogger.Fatal(msg);
		}

		public virtual void Fatal(string message)
		{
			AuditMessage msg = new AuditMessage(message.ToString(), null, objectId, objectIdType, categoryId );
			baseLogger.Fatal(msg);
		}

		/// <summary>
		/// Walks the leaf loggers that MultiLogger reports for the given logger and returns the
		/// first one that is an AuditLogger. If there is none, it returns null, so callers must
		/// check the result before they log audit entries through it.
		/// </summary>
		public static AuditLogger GetAuditLogger(Com::IDetailedLogger logger)
		{
			IEnumerator enumer = Com::MultiLogger.GetLeafLoggers(logger).GetEnumerator();
			while( enumer.MoveNext() )
			{
				if( enumer.Current is AuditLogger )
					return (AuditLogger)enumer.Current;
			}

			return null;
		}

		/// <summary>
		/// Each property is false when baseLogger is null. Otherwise it follows the level setting
		/// of the underlying log4net logger.
		/// </summary>
		public bool IsErrorEnabled { get { return baseLogger != null && baseLogger.IsErrorEnabled; } }
		public bool IsFatalEnabled { get { return baseLogger != null && baseLogger.IsFatalEnabled; } }
		public bool IsWarnEnabled { get { return baseLogger != null && baseLogger.IsWarnEnabled; } }
		public bool IsInfoEnabled { get { return baseLogger != null && baseLogger.IsInfoEnabled; } }
		public bool IsDebugEnabled { get { return baseLogger != null && baseLogger.IsDebugEnabled; } }

		#endregion
	}
}
