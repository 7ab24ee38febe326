/*
 * Writes an audit trail report in a fixed sequence. OutputAll marks the run as active, picks the
 * columns, writes a header and a description of the search filter, then pages through the matching
 * audit entries and writes one row per entry. The constructor's settings supply the trail, the
 * filter and the object selection. The filter also decides which columns are obvious and so left
 * out, such as the category when exactly one category is filtered. Most output steps are virtual
 * hooks that do nothing, or write only when BeginEntry returns a plain-string destination, so a
 * subclass supplies the real format.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.Diagnostics;
using GaltaVan;
using GaltaVan.Util;
using GaltaVan.Collections;
using GaltaVan.UI;

namespace GaltaVan.LabAssistant.Security
{
	public partial class AuditTrailExposer
	{
		/// <summary>
		/// A destination that receives each column of a row as a separate string; the entry output
		/// methods here write only to destinations of this kind.
		/// </summary>
		protected interface IPlainStringEntryOutputDestination : IEntryOutputDestination
		{
			/// <summary>
			/// Called once per column, in the order of the prepared column list, between BeginEntry
			/// and EndEntry.
			/// </summary>
			void Append(string str);
		}

		/// <summary>
		/// Identifies a report column; the constructor registers a ColumnInfo for each of these
		/// twelve values.
		/// </summary>
		protected enum ColumnType
		{
			Category,
			User,
			Details,
			Context,
			EntryNo,
			EntryType,
			Level,
			Object,
			ObjectIdType,
			SourceTimeStamp,
			Text,
			TimeStamp
		}

		//Definitely non-standard, only used for this class.
		protected class ObjectInfo
		{
			/// <summary>
			/// Id of the object as given by the selection, kept even when no name could be resolved
			/// for it.
			/// </summary>
			private Guid id;
			/// <summary>
			/// Either the type the selection gave or GroupObjPlaceholder when the name had to be
			/// searched for under other types.
			/// </summary>
			private ObjectIdType type;
			private string name;
			internal  ObjectInfo( Guid id, ObjectIdType type, string name )
			{
				this.id = id;
				this.type = type;
				this.name = name;
			}
			public Guid Id
			{
				get { return id; }
			}
			public ObjectIdType IdType
			{
				get { return type; }
			}
			public string Name
			{
				get { return name; }
			}
		}


		//Definitely non-standard, only used for this class.
		protected class ObjectTypeInfo
		{
			private ObjectIdType idType;
			private string name;
			internal ObjectTypeInfo( ObjectIdType idType, string name )
			{
				this.idType = idType;
				this.name = name;
			}
			public ObjectIdType IdType
			{ get { return idType; } }
			public string Name
			{ get { return name; } }
		}

		//Definitely non-standard, only used for this class.
		protected class ColumnInfo
		{
			/// <summary>
			/// True when the filter already pins this column to one value, so repeating it on every
			/// row adds nothing.
			/// </summary>
			private bool isObvious;
			/// <summary>
			/// Every ColumnInfo built in the constructor passes true here, so only IsObvious can
			/// suppress a column by default.
			/// </summary>
			private bool wasShown;
			internal ColumnInfo( bool isObvious, bool wasShown )
			{
				this.isObvious = isObvious;
				this.wasShown = wasShown;
			}
			public bool IsObvious
			{ get { return isObvious; } }
			public bool WasShown
			{ get { return wasShown; } }
		}

		/// <summary>
		/// Types tried, in this order, when an object's name cannot be found under its own declared
		/// type.
		/// </summary>
		private static readonly ObjectIdType[] AllObjectIdTypes = new ObjectIdType[]
		{
			ObjectIdType.DatabaseProject,
			ObjectIdType.Device,
			ObjectIdType.Experiment,
			ObjectIdType.ResultsFile,
			ObjectIdType.Server, 
			ObjectIdType.AccessControlObject,
			ObjectIdType.GroupObjPlaceholder
		};

		/// <summary>
		/// Display names keyed by boxed ObjectIdType; a lookup for a type not added here yields
		/// null.
		/// </summary>
		private static Hashtable objectIdTypeNames = null;

		static AuditTrailExposer()
		{
			objectIdTypeNames = new Hashtable();
			objectIdTypeNames.Add( ObjectIdType.DatabaseProject, "Database project" );
			objectIdTypeNames.Add( ObjectIdType.Device, "Device" );
			objectIdTypeNames.Add( ObjectIdType.Experiment, "Experiment" );
			objectIdTypeNames.Add( ObjectIdType.GroupObjPlaceholder, "Object" );
			objectIdTypeNames.Add( ObjectIdType.ResultsFile, "Results file" );
			objectIdTypeNames.Add( ObjectIdType.Server, "Server" );
			objectIdTypeNames.Add( ObjectIdType.AccessControlObject, "Access Control Object" );
		}

		/// <summary>
		/// Source of the selection flags (IncludeChildren, IsRoot, related entries, time filter)
		/// read by OutputObjects and OutputFilter.
		/// </summary>
		private AuditTrailSettings m_settings;
		private ISecurityDataProvider m_securityDataProvider;

		private AuditTrail auditTrail;
		private AuditEntryFilter filter;
		private Hashtable columnInfos = new Hashtable();
		/// <summary>
		/// Ordered list of columns for the current run; empty until PrepareColumns fills it, and
		/// read by both the header row and every entry row.
		/// </summary>
		private ColumnType[] columns = new ColumnType[0];

		/// <summary>
		/// Format applied by AbsTimeToString; starts as day-month-year with 100 µs resolution and
		/// can be replaced through SetTimeFormat.
		/// </summary>
		private string timeFormatStr;

		private bool isOutputting = false;
		private int nEntriesWritten = 0;
		/// <summary>
		/// Set by Abort and checked after each entry in OutputSearchResults; nothing in this class
		/// clears it.
		/// </summary>
		private bool shouldAbort = false;

		protected AuditTrailExposer( AuditTrailSettings settings, 
			ISecurityDataProvider securityDataProvider )
		{
			m_settings = settings;
			m_securityDataProvider = securityDataProvider;

			auditTrail = settings.AuditTrail;
			filter = settings.EntryFilter;

			// A category column is redundant only when the filter names exactly one category; a
			// null list or a list of two or more keeps it.
			bool isCategoryObvious;
			isCategoryObvious = (filter.CategoryIds != null && 
				filter.CategoryIds.Length == 1 );
			columnInfos.Add( ColumnType.Category, 
				new ColumnInfo( isCategoryObvious, true ) );

			columnInfos.Add( ColumnType.Details, new ColumnInfo( false, true ) );
			columnInfos.Add( ColumnType.Context, new ColumnInfo( false, true ) );

			columnInfos.Add( ColumnType.EntryNo, new ColumnInfo( false, true ) );
			columnInfos.Add( ColumnType.EntryType, new ColumnInfo( false, true ) );

			bool isLevelObvious;
			// With a minimum of Fatal, every matching entry is Fatal, so the level column would
			// repeat one value.
			isLevelObvious = ( filter.MinimumLevel == AuditLevel.Fatal );
			columnInfos.Add( ColumnType.Level, 
				new ColumnInfo( isLevelObvious, true ) );

			bool isObjectObvious;
			// The object is obvious only for exactly one object id with no type filter and no
			// related-object filter, since either of those can bring in entries for other objects.
			isObjectObvious = (filter.ObjectIds != null && 
				filter.ObjectIds.Length == 1 &&
				filter.ObjectIdTypes == null &&
				filter.RelatedObjectIds == null );
			columnInfos.Add( ColumnType.Object, new ColumnInfo( isObjectObvious, true ) );
			columnInfos.Add( ColumnType.ObjectIdType, new ColumnInfo( false, true ) );

			columnInfos.Add( ColumnType.SourceTimeStamp, new ColumnInfo( false, true ) );

			columnInfos.Add( ColumnType.Text, new ColumnInfo( false, true ) );
			columnInfos.Add( ColumnType.TimeStamp, new ColumnInfo( false, true ) );

			bool isUserObvious;
			isUserObvious = (filter.UserIds != null && 
				filter.UserIds.Length == 1 );
			columnInfos.Add( ColumnType.User, new ColumnInfo( isUserObvious, true ) );

			// The format string is built with CurrentCulture here, while AbsTimeToString formats
			// with CurrentUICulture.
			TimeFormat defTimeFormat = new TimeFormat( DateTimeFormat.DayMonthYear, 
				TimeBase.Micro100, TimeBase.None );
			timeFormatStr = TimeConvert.GetTimeFormatString( defTimeFormat, 
				CultureInfo.CurrentCulture );
		}

		protected ISecurityDataProvider SecurityDataProvider
		{
			get { return m_securityDataProvider; }
		}

		protected AuditTrail AuditTrail
		{
			get { return auditTrail; }
		}

		protected bool ShouldAbort
		{
			get { return shouldAbort; }
		}

		protected bool IsOutputting
		{
			get { return isOutputting; }
		}


		public int NumEntriesWritten
		{
			get { return nEntriesWritten; }
		}

		/// <summary>
		/// Only requests a stop; the running search notices it after the entry it is writing and
		/// then returns false.
		/// </summary>
		protected void Abort()
		{
			shouldAbort = true;
		}

		#region Columns

		/// <summary>
		/// Returns null for a column type with no registered ColumnInfo; the callers below treat
		/// that case separately.
		/// </summary>
		protected ColumnInfo GetColumnInfo( ColumnType columnType )
		{
			return (ColumnInfo)columnInfos[columnType];
		}

		protected bool IsColumnObvious( ColumnType columnType )
		{
			ColumnInfo colInfo = GetColumnInfo( columnType );
			// An unregistered column counts as not obvious.
			return ( colInfo != null ) ? colInfo.IsObvious : false;
		}

		protected bool WasColumnShown( ColumnType columnType )
		{
			ColumnInfo colInfo = GetColumnInfo( columnType );
			return ( colInfo != null ) ? colInfo.WasShown : false;
		}

		/// <summary>
		/// A registered column is written only when it is not obvious and was shown. An
		/// unregistered one is always written. With the constructor's defaults this reduces to "not
		/// obvious", e.g. one filtered user hides the User column.
		/// </summary>
		protected  virtual bool ShouldOutputColumn( ColumnType columnType )
		{
			ColumnInfo colInfo = GetColumnInfo( columnType );
			return ( colInfo != null ) 
				? ( !colInfo.IsObvious && colInfo.WasShown ) 
				: true;
		}

		/// <summary>
		/// Each column has the same trio below (obvious, shown, should output), each delegating to
		/// the generic lookups above with its ColumnType; only the ShouldOutput members are
		/// virtual.
		/// </summary>
		protected bool IsEntryCategoryObvious
		{
			get { return IsColumnObvious( ColumnType.Category ); }
		}

		protected bool WasEntryCategoryShown
		{
			get { return WasColumnShown( ColumnType.Category ); }
		}

		protected virtual bool ShouldOutputEntryCategory
		{
			get { return ShouldOutputColumn( ColumnType.Category ); }
		}


		protected bool IsEntryUserObvious
		{
			get { return IsColumnObvious( ColumnType.User ); }
		}

		protected bool WasEntryUserShown
		{
			get { return WasColumnShown( ColumnType.User ); }
		}

		protected virtual bool ShouldOutputEntryUser
		{
			get { return ShouldOutputColumn( ColumnType.User ); }
		}


		protected bool AreEntryDetailsObvious
		{
			get { return IsColumnObvious( ColumnType.Details ); }
		}

		protected bool WereEntryDetailsShown
		{
			get { return WasColumnShown( ColumnType.Details ); }
		}

		protected virtual bool ShouldOutputEntryDetails
		{
			get { return ShouldOutputColumn( ColumnType.Details ); }
		}



		protected bool IsEntryContextObvious
		{
			get { return IsColumnObvious( ColumnType.Context ); }
		}

		protected bool WasEntryContextShown
		{
			get { return WasColumnShown( ColumnType.Context ); }
		}

		protected virtual bool ShouldOutputEntryContext
		{
			get { return ShouldOutputColumn( ColumnType.Context ); }
		}


		protected bool IsEntryNoObvious
		{
			get { return IsColumnObvious( ColumnType.EntryNo ); }
		}

		protected bool WasEntryNoShown
		{
			get { return WasColumnShown( ColumnType.EntryNo ); }
		}

		protected virtual bool ShouldOutputEntryNo
		{
			get { return ShouldOutputColumn( ColumnType.EntryNo ); }
		}


		protected bool IsEntryTypeObvious
		{
			get { return IsColumnObvious( ColumnType.EntryType ); }
		}

		protected bool WasEntryTypeShown
		{
			get { return WasColumnShown( ColumnType.EntryType ); }
		}

		protected virtual bool ShouldOutputEntryType
		{
			get { return ShouldOutputColumn( ColumnType.EntryType ); }
		}


		protected bool IsEntryLevelObvious
		{
			get { return IsColumnObvious( ColumnType.Level ); }
		}

		protected bool WasEntryLevelShown
		{
			get { return WasColumnShown( ColumnType.Level ); }
		}

		protected virtual bool ShouldOutputEntryLevel
		{
			get { return ShouldOutputColumn( ColumnType.Level ); }
		}


		protected bool IsEntryObjectObvious
		{
			get { return IsColumnObvious( ColumnType.Object ); }
		}

		protected bool WasEntryObjectShown
		{
			get { return WasColumnShown( ColumnType.Object ); }
		}


		protected virtual bool ShouldOutputEntryObject
		{
			get { return ShouldOutputColumn( ColumnType.Object ); }
		}


		protected bool IsEntryObjectIdTypeObvious
		{
			get { return IsColumnObvious( ColumnType.ObjectIdType ); }
		}

		protected bool WasEntryObjectIdTypeShown
		{
			get { return WasColumnShown( ColumnType.ObjectIdType ); }
		}

		protected virtual bool ShouldOutputEntryObjectIdType
		{
			get { return ShouldOutputColumn( ColumnType.ObjectIdType ); }
		}


		protected bool IsEntrySourceTimeStampObvious
		{
			get { return IsColumnObvious( ColumnType.SourceTimeStamp ); }
		}

		protected bool WasEntrySourceTimeStampShown
		{
			get { return WasColumnShown( ColumnType.SourceTimeStamp ); }
		}

		protected virtual bool ShouldOutputEntrySourceTimeStamp
		{
			get { return ShouldOutputColumn( ColumnType.SourceTimeStamp ); }
		}


		protected bool IsEntryTextObvious
		{
			get { return IsColumnObvious( ColumnType.Text ); }
		}

		protected bool WasEntryCategoryText
		{
			get { return WasColumnShown( ColumnType.Text ); }
		}

		protected virtual bool ShouldOutputEntryText
		{
			get { return ShouldOutputColumn( ColumnType.Text ); }
		}


		protected bool IsEntryTimeStampObvious
		{
			get { return IsColumnObvious( ColumnType.TimeStamp ); }
		}

		protected bool WasEntryTimeStampShown
		{
			get { return WasColumnShown( ColumnType.TimeStamp ); }
		}

		protected virtual bool ShouldOutputEntryTimeStamp
		{
			get { return ShouldOutputColumn( ColumnType.TimeStamp ); }
		}


		#endregion Columns

		#region Conversions

		protected void SetTimeFormat( string timeFormatStr )
		{
			this.timeFormatStr = timeFormatStr;
		}

		/// <summary>
		/// Objects of other types fall back to the generic word.
		/// </summary>
		protected string GetLocalizedWord_children( ObjectIdType objIdType )
		{
			switch( objIdType )
			{
				case ObjectIdType.DatabaseProject:
					return "sub-projects";
				case ObjectIdType.Device:
					return "contained devices";
				default:
					return "children";
			}
		}

		/// <summary>
		/// Places the text between double quotes as it stands, so abc becomes "abc"; subclasses may
		/// override for their own format.
		/// </summary>
		protected virtual string EncodeQuote( string str )
		{
			return String.Format( @"""{0}""", str );
		}

		/// <summary>
		/// A null value gives an empty string rather than a pair of quotes, so missing details or
		/// an unnamed object leave the cell blank.
		/// </summary>
		protected virtual string EncodeEntryQuote( string str )
		{
			if ( str == null )
				return "";
			else
				return EncodeQuote( str );
		}


		#endregion Conversions

		#region Begin

		protected virtual void OutputHeader() 
		{}

		#endregion Begin

		#region General Filter

		protected virtual void OutputObjects(
			ObjectInfo[] selectedObjectInfos, 
			bool andChildren, 
			bool andRelatedEntries )
		{ }

		/// <summary>
		/// A null name and the literal "(unknown)" both count as not found, which triggers the
		/// search over other types in GetObjectInfo.
		/// </summary>
		private bool IsValidObjectName( string objName )
		{
			if ( objName == null )
				return false;
			if ( objName.Equals( "(unknown)" ) )
				return false;
			return true;
		}

		/// <summary>
		/// Resolves a display name for a selected object. The first lookup uses the declared type
		/// and is not guarded, so its exceptions propagate. On failure each type in
		/// AllObjectIdTypes is tried with exceptions ignored, stopping at the first valid name. The
		/// returned type stays GroupObjPlaceholder even if one of those types produced the name,
		/// and "Unknown" is used when none did.
		/// </summary>
		protected ObjectInfo GetObjectInfo( SpecifiedObject specdObject )
		{
			ObjectIdType objIdType = specdObject.IdType;
			string objName = m_securityDataProvider.GetObjectName( specdObject.IdObject,
				objIdType );
			if ( !IsValidObjectName( objName ) )
			{
				objIdType = ObjectIdType.GroupObjPlaceholder;
				for ( int i=0; i<AllObjectIdTypes.Length; i++ )
				{
					ObjectIdType testIdType = AllObjectIdTypes[i];
					try
					{
						objName = m_securityDataProvider.GetObjectName( 
							specdObject.IdObject, testIdType );
					}
					catch ( Exception )
					{ }
					if ( IsValidObjectName( objName ) )
						break;
				}
			}
			if ( !IsValidObjectName( objName ) )
				objName = "Unknown";
			return new ObjectInfo( specdObject.IdObject, objIdType, objName );
		}

		/// <summary>
		/// A root selection that includes children stands for the whole tree, so no object list is
		/// built and null is passed with andChildren true. Otherwise each selected object is
		/// resolved, and related entries are reported only when they are both allowed and shown.
		/// </summary>
		protected virtual void OutputObjects()
		{
			bool andChildren = m_settings.IncludeChildren;
			if ( m_settings.IncludeChildren && m_settings.IsRoot )
			{
				OutputObjects( null, true, false );
			}
			else
			{
				IList<SpecifiedObject> objs = m_settings.SelectedObjects;
				ObjectInfo[] objectInfos = new ObjectInfo[objs.Count];
				for ( int i=0; i<objectInfos.Length; i++ )
				{
					SpecifiedObject specdObject = objs[i];
					objectInfos[i] = GetObjectInfo( specdObject );
				}
				bool andRelatedEntries = false;
				if ( m_settings.AllowRelatedEntries && m_settings.ShowRelatedEntries )
					andRelatedEntries = true;
				OutputObjects( objectInfos, andChildren, andRelatedEntries );
			}
		}

		/// <summary>
		/// The info object is always created; for a type missing from the name table its Name is
		/// null.
		/// </summary>
		protected ObjectTypeInfo GetObjectTypeInfo( ObjectInfo objectInfo )
		{
			string objTypeName = (string)objectIdTypeNames[objectInfo.IdType];
			return new ObjectTypeInfo( objectInfo.IdType, objTypeName );
		}

		protected ObjectTypeInfo GetObjectTypeInfo( ObjectIdType objectIdType )
		{
			string objTypeName = (string)objectIdTypeNames[objectIdType];
			return new ObjectTypeInfo( objectIdType, objTypeName );
		}

		protected virtual void OutputObjectIdTypes( ObjectTypeInfo[] objectTypeInfos )
		{ }

		protected virtual void OutputCategories( AuditCategory[] categories ) {}

		protected virtual void OutputUsers( DomainEntityInfo[] userInfos ) {}

		/// <summary>
		/// Returns null for a value not listed, so callers must handle a missing phrase.
		/// </summary>
		protected string GetLocalizedPhrase_TimeFilter( TimeFilter timeFilter )
		{
			switch ( timeFilter )
			{
				case TimeFilter.AnyTime:
					return "Any time";
				case TimeFilter.Custom:
					return "Custom";
				case TimeFilter.LastDay:
					return "Last day";
				case TimeFilter.LastWeek:
					return "Last week";
				case TimeFilter.LastMonth:
					return "Last month";
				default:
					return null;
			}
		}
		
		protected virtual void OutputTimeSpan( TimeFilter timeFilter,
			AbsTime startTime, AbsTime endTime )
		{ }

		/// <summary>
		/// Returns null for an undefined level, which OutputEntryLevel then appends as is.
		/// </summary>
		protected string GetAuditLevelName( AuditLevel level )
		{
			switch ( level )
			{
				case AuditLevel.Debug:
					return "Debug";
				case AuditLevel.Error:
					return "Error";
				case AuditLevel.Fatal:
					return "Fatal";
				case AuditLevel.Info:
					return "Info";
				case AuditLevel.Warning:
					return "Warning";
				default:
					return null;
			}
		}

		protected virtual void OutputAuditLevel( AuditLevel minimumLevel )
		{ }

		/// <summary>
		/// Writes the filter parts in this order: objects, object types, categories, users, time
		/// span, minimum level. Object types are skipped entirely when the filter has none, while
		/// categories and users are passed as null in that case, so overrides can tell "no filter"
		/// from an empty one.
		/// </summary>
		protected virtual void OutputFilter()
		{
			OutputObjects();

			ObjectIdType[] objectIdTypes = filter.ObjectIdTypes;
			if ( objectIdTypes != null )
			{
				ObjectTypeInfo[] objectTypeInfos = 
					new ObjectTypeInfo[objectIdTypes.Length];
				for ( int i=0; i<objectIdTypes.Length; i++ )
				{
					objectTypeInfos[i] = GetObjectTypeInfo( objectIdTypes[i] );
				}
				OutputObjectIdTypes( objectTypeInfos );
			}

			Guid[] categoryIds = filter.CategoryIds;
			if ( categoryIds != null )
			{
				AuditCategory[] categories = new AuditCategory[categoryIds.Length];
				for ( int i=0; i<categories.Length; i++ )
				{
					// Lookup results are stored as returned, so an unknown id can leave a null
					// element in the array.
					categories[i] = auditTrail.GetAuditCategory( categoryIds[i] );
				}
				OutputCategories( categories );
			}
			else
				OutputCategories( null );

			UserId[] userIds = filter.UserIds;
			if ( userIds == null )
				OutputUsers( null );
			else
			{
				DomainEntityInfo[] userInfos = new DomainEntityInfo[userIds.Length];
				for ( int i=0; i<userInfos.Length; i++ )
				{
					UserId userId = userIds[i];
					userInfos[i] = auditTrail.GetBaseUserInfo( userId );
				}
				OutputUsers( userInfos );
			}

			TimeFilter timeFilter = m_settings.TimeFilter;
			AbsTime startTime = filter.StartTime;
			AbsTime endTime = filter.EndTime;
			OutputTimeSpan( timeFilter, startTime, endTime );

			AuditLevel minimumLevel = filter.MinimumLevel;
			OutputAuditLevel( minimumLevel );
		}	
	
		#endregion General Filter

		#region Entries

		/// <summary>
		/// The base version returns null, which makes OutputFoundEntry fail and ends the search at
		/// the first entry unless a subclass overrides this.
		/// </summary>
		protected virtual IEntryOutputDestination BeginEntry()
		{ return null; }

		protected virtual void EndEntry( IEntryOutputDestination dest )
		{ }

		protected virtual void OutputEntryCategory( FullAuditEntry entry,
			IEntryOutputDestination dest )
		{
			// Other destination kinds are left to overrides; a category that cannot be found is
			// written as "Unknown".
			if ( dest is IPlainStringEntryOutputDestination )
			{
				AuditCategory category = auditTrail.GetAuditCategory( 
					entry.CategoryId );
				string catName = ( category != null )
					? category.Name
					: "Unknown"; 
				((IPlainStringEntryOutputDestination)dest).Append( catName );
			}
		}

		protected virtual void OutputEntryContext( FullAuditEntry entry,
			IEntryOutputDestination dest )
		{
			if ( dest is IPlainStringEntryOutputDestination )
			{
				AuditEntryContext entryContext = entry.EntryContext;
				// Every context other than Experimental is written as "Normal".
				string entryContextStr = ( entryContext == AuditEntryContext.Experimental )
					? "Experiment"
					: "Normal";

				((IPlainStringEntryOutputDestination)dest).Append( entryContextStr );
			}
		}

		protected virtual void OutputEntryDetails( FullAuditEntry entry,
			IEntryOutputDestination dest )
		{
			if ( dest is IPlainStringEntryOutputDestination )
			{
				string detailsStr = EncodeEntryQuote( entry.DetailsText );
				((IPlainStringEntryOutputDestination)dest).Append( detailsStr );
			}	
		}

		protected virtual void OutputEntryNo( FullAuditEntry entry,
			IEntryOutputDestination dest )
		{
			if ( dest is IPlainStringEntryOutputDestination )
			{
				((IPlainStringEntryOutputDestination)dest).Append( 
					entry.EntryNo.ToString() );
			}	
		}

		protected virtual void OutputEntryType( FullAuditEntry entry,
			IEntryOutputDestination dest )
		{
			if ( dest is IPlainStringEntryOutputDestination )
			{
				AuditEntryType entryType = entry.EntryType;
				// Every entry type other than LowLevel is written as "Standard".
				string entryTypeStr = ( entryType == AuditEntryType.LowLevel )
					? "Low level"
					: "Standard";

				((IPlainStringEntryOutputDestination)dest).Append( entryTypeStr );
			}
		}

		protected virtual void OutputEntryLevel( FullAuditEntry entry,
			IEntryOutputDestination dest )
		{
			if ( dest is IPlainStringEntryOutputDestination )
			{
				AuditLevel level = entry.Level;
				string levelName = GetAuditLevelName( level );
				((IPlainStringEntryOutputDestination)dest).Append( levelName );
			}
		}
		
		protected virtual void OutputEntryObject( FullAuditEntry entry,
			IEntryOutputDestination dest )
		{
			if ( dest is IPlainStringEntryOutputDestination )
			{
				Guid objId = entry.ObjectId;
				ObjectIdType objIdType = entry.ObjectIdType;
				// The name is looked up with the entry's own type, without the fallback search in
				// GetObjectInfo, and a null name becomes an empty cell.
				string objName = m_securityDataProvider.GetObjectName( objId, objIdType );

				string objNameStr = EncodeEntryQuote( objName );
				((IPlainStringEntryOutputDestination)dest).Append( objNameStr );
			}
		}

		protected virtual void OutputEntryObjectIdType( FullAuditEntry entry,
			IEntryOutputDestination dest )
		{
			if ( dest is IPlainStringEntryOutputDestination )
			{
				ObjectIdType objectIdType = entry.ObjectIdType;
				ObjectTypeInfo objectTypeInfo = GetObjectTypeInfo( objectIdType );
				
				string objTypeName = ( objectTypeInfo != null )
					? objectTypeInfo.Name
					: "Unknown";
				((IPlainStringEntryOutputDestination)dest).Append( objTypeName );
			}
		}

		/// <summary>
		/// An invalid time gives "Undefined". Otherwise the time is converted through its double
		/// value to local time and formatted with the current format string.
		/// </summary>
		protected virtual string AbsTimeToString( AbsTime time )
		{
			if ( !time.Valid )
				return "Undefined";
			double timeStamp = time.ToDouble();
			DateTime timeStampDT = TimeConvert.DoubleToLocalDateTime( timeStamp );
			string timeStampStr = timeStampDT.ToString( timeFormatStr, CultureInfo.CurrentUICulture );
			return timeStampStr;
		}

		/// <summary>
		/// Single hook for both timestamp columns and for WideTimeStamp, so an override changes all
		/// three together.
		/// </summary>
		protected virtual string TimestampToString( AbsTime time )
		{
			return AbsTimeToString( time );
		}

		protected virtual void OutputEntrySourceTimeStamp( FullAuditEntry entry,
			IEntryOutputDestination dest )
		{
			if ( dest is IPlainStringEntryOutputDestination )
			{
				AbsTime sourceTimeStamp = entry.SourceTimeStamp;
				string sourceTimeStampStr = TimestampToString( sourceTimeStamp );
				((IPlainStringEntryOutputDestination)dest).Append( sourceTimeStampStr );
			}
		}

		protected virtual void OutputEntryText( FullAuditEntry entry,
			IEntryOutputDestination dest )
		{
			if ( dest is IPlainStringEntryOutputDestination )
			{
				string text = EncodeEntryQuote( entry.Text );
				((IPlainStringEntryOutputDestination)dest).Append( text );
			}
		}

		protected virtual void OutputEntryTimeStamp( FullAuditEntry entry,
			IEntryOutputDestination dest )
		{
			if ( dest is IPlainStringEntryOutputDestination )
			{
				AbsTime timeStamp = entry.TimeStamp;
				string timeStampStr = TimestampToString( timeStamp );
				((IPlainStringEntryOutputDestination)dest).Append( timeStampStr );
			}
		}

		protected virtual void OutputEntryUser( FullAuditEntry entry,
			IEntryOutputDestination dest )
		{
			if ( dest is IPlainStringEntryOutputDestination )
			{
				UserId userId = entry.UserId;
				DomainEntityInfo userInfo = auditTrail.GetBaseUserInfo( userId );
				// A user with no info gets an empty cell rather than a placeholder.
				string userName = ( userInfo != null )
					? userInfo.Name
					: "";
				((IPlainStringEntryOutputDestination)dest).Append( userName );
			}
		}


		/// <summary>
		/// Writes one row by dispatching each prepared column, in list order, to its output method.
		/// It returns false only when BeginEntry gives no destination, which the search treats as a
		/// reason to stop.
		/// </summary>
		protected virtual bool OutputFoundEntry( FullAuditEntry entry )
		{
			IEntryOutputDestination dest = BeginEntry();
			if ( dest == null )
				return false;
			
			for ( int i=0; i<columns.Length; i++ )
			{
				ColumnType columnType = columns[i];
				switch ( columnType )
				{
					case ColumnType.Category:
						OutputEntryCategory( entry, dest );
						break;
					case ColumnType.Context:
						OutputEntryContext( entry, dest );
						break;
					case ColumnType.Details:
						OutputEntryDetails( entry, dest );
						break;
					case ColumnType.EntryNo:
						OutputEntryNo( entry, dest );
						break;
					case ColumnType.EntryType:
						OutputEntryType( entry, dest );
						break;
					case ColumnType.Level:
						OutputEntryLevel( entry, dest );
						break;
					case ColumnType.Object:
						OutputEntryObject( entry, dest );
						break;
					case ColumnType.ObjectIdType:
						OutputEntryObjectIdType( entry, dest );
						break;
					case ColumnType.SourceTimeStamp:
						OutputEntrySourceTimeStamp( entry, dest );
						break;
					case ColumnType.Text:
						OutputEntryText( entry, dest );
						break;
					case ColumnType.TimeStamp:
						OutputEntryTimeStamp( entry, dest );
						break;
					case ColumnType.User:
						OutputEntryUser( entry, dest );
						break;
				}
			}

			EndEntry( dest );
			return true;
		}

		#endregion Entries



		#region Columns

		/// <summary>
		/// Finds the longest timestamp text by formatting now plus every subset of the seven
		/// offsets: 1 &lt;&lt; 7 gives 128 tries. For example i = 5 sets bits 0 and 2, adding 30 +
		/// 7200 = 7230 seconds. The varied offsets change hours, days and months, whose text
		/// lengths can differ. The result is cached on first access, so a later SetTimeFormat does
		/// not refresh it.
		/// </summary>
		protected virtual string WideTimeStamp
		{
			get
			{
				if ( wideTimeStamp == null )
				{
					string wideStr = "";
					DateTime baseTime = DateTime.Now;
					int[] secondsToAdd = new int[] 
					{
						30, //30 s
						30 * 60, //30 m
						2 * 60 * 60, //2 h
						4 * 60 * 60, //4 h
						8 * 60 * 60, //8 h
						15 * 24 * 60 * 60, //15 days
						180 * 24 * 60 * 60 //180 days
					};
					int numTries = 1 << secondsToAdd.Length;
					for ( int i=0; i<numTries; i++ )
					{
						double seconds = 0;
						for ( int j=0; j<secondsToAdd.Length; j++ )
						{
							if ( (i & (1 << j)) != 0 )
								seconds += secondsToAdd[j];
						}
						DateTime date = baseTime + TimeSpan.FromSeconds( seconds );
						string str = TimestampToString( AbsTime.FromDateTime( date ) );
						if ( str.Length > wideStr.Length )
							wideStr = str;
					}

					wideTimeStamp = wideStr;
				}
				return wideTimeStamp;
			}
		}
		private string wideTimeStamp = null;

		/// <summary>
		/// Returns a sample long value for columns whose text has a known range; Details, Object,
		/// Text and User have no such sample and return null.
		/// </summary>
		protected virtual string GetWideEntryColumnString( ColumnType columnType )
		{
			switch ( columnType )
			{
				case ColumnType.Category:
					return "Hardware communication";
				case ColumnType.Context:
					return "Experiment";
				case ColumnType.EntryNo:
					return "12345689";
				case ColumnType.EntryType:
					return "Low level";
				case ColumnType.Level:
					return "Warning";
				case ColumnType.ObjectIdType:
					return "Access Control Object";
				case ColumnType.SourceTimeStamp:
					return WideTimeStamp;
				case ColumnType.TimeStamp:
					return WideTimeStamp;
				default:
					return null;
			}
		}

		protected virtual void ClearColumns()
		{
			columns = new ColumnType[0];
		}
		/// <summary>
		/// Grows the array by one copy per call; duplicates are not rejected, and a duplicated
		/// column is written twice on every row.
		/// </summary>
		protected virtual void AddColumn( ColumnType columnType )
		{
			ColumnType[] newCols = new ColumnType[ columns.Length + 1];
			Array.Copy( columns, 0, newCols, 0, columns.Length );
			newCols[columns.Length] = columnType;
			columns = newCols;
		}

		protected int NumColumns
		{
			get
			{
				return columns.Length;
			}
		}

		/// <summary>
		/// Throws for an index outside 0 to NumColumns - 1.
		/// </summary>
		protected ColumnType GetColumnType( int indexColumn )
		{
			return columns[indexColumn];
		}


		protected string GetColumnTypeName( ColumnType columnType )
		{
			switch ( columnType )
			{
				case ColumnType.Category:
					return "Category";
				case ColumnType.Context:
					return "Context";
				case ColumnType.Details:
					return "Details";
				case ColumnType.EntryNo:
					return "Entry no.";
				case ColumnType.EntryType:
					return "Entry type";
				case ColumnType.Level:
					return "Level";
				case ColumnType.Object:
					return "Object";
				case ColumnType.ObjectIdType:
					return "Object type";
				case ColumnType.SourceTimeStamp:
					return "Source time";
				case ColumnType.Text:
					return "Text";
				case ColumnType.TimeStamp:
					return "Time";
				case ColumnType.User:
					return "User";
				default:
					return "<Unknown>";
			}
		}

		/// <summary>
		/// Default column order is Level, TimeStamp, Text, User, Object, Category, Details, each
		/// kept only if not obvious. Context, EntryNo, EntryType, ObjectIdType and SourceTimeStamp
		/// are never added here.
		/// </summary>
		protected virtual void PrepareColumns()
		{
			ClearColumns(); 

			if ( ShouldOutputEntryLevel )
				AddColumn( ColumnType.Level );
			if ( ShouldOutputEntryTimeStamp )
				AddColumn( ColumnType.TimeStamp );
			if ( ShouldOutputEntryText )
				AddColumn( ColumnType.Text );
			if ( ShouldOutputEntryUser )
				AddColumn( ColumnType.User );
			if ( ShouldOutputEntryObject )
				AddColumn( ColumnType.Object );
			if ( ShouldOutputEntryCategory )
				AddColumn( ColumnType.Category );
			if ( ShouldOutputEntryDetails )
				AddColumn( ColumnType.Details );
		}

		/// <summary>
		/// Writes the column names as a row. EndEntry is called even when the destination is null
		/// or not plain-string, so overrides of EndEntry must accept those.
		/// </summary>
		protected virtual void OutputColumnsHeader()
		{
			IEntryOutputDestination dest = BeginEntry();
			if ( dest is IPlainStringEntryOutputDestination )
			{
				IPlainStringEntryOutputDestination strDest = 
					(IPlainStringEntryOutputDestination)dest;
				for ( int i=0; i<NumColumns; i++ )
				{
					ColumnType columnType = GetColumnType( i );
					string colName = GetColumnTypeName( columnType );
					strDest.Append( colName );
				}
			}

			EndEntry( dest );
		}

		/// <summary>
		/// Pages backwards from the newest entry in batches of 100, starting at long.MaxValue. It
		/// returns false as soon as a row cannot be written or an abort is seen. In that case the
		/// entry just written is not counted in NumEntriesWritten.
		/// </summary>
		protected virtual bool OutputSearchResults()
		{
			OutputColumnsHeader();
			int batchSize = 100;
			AuditSearchOrigin searchOrigin =  AuditSearchOrigin.End;
			long search_start_entryNo = 
				( searchOrigin == AuditSearchOrigin.End ) ? long.MaxValue : 0;
			bool hasMoreEntries;
			long unknownTotal;
			while ( true )
			{
				FullAuditEntry[] foundEntries = auditTrail.GetEntries( filter,
					search_start_entryNo, batchSize,
					searchOrigin, out unknownTotal, out hasMoreEntries );
				int count = foundEntries.Length;
				while ( --count >= 0 )
				{
					//Output in chronological order
					FullAuditEntry entry = foundEntries[count];
					bool success = OutputFoundEntry( entry );
					if ( !success || shouldAbort )
						return false;
					nEntriesWritten++;
				}

				// An empty batch also ends the loop, so the paging cannot repeat forever even if
				// hasMoreEntries stays true.
				if ( !hasMoreEntries || foundEntries.Length == 0 )
					break;

				//Update the next starting position
				if ( searchOrigin == AuditSearchOrigin.End )
				{ //desc order
					// Min and max are both taken because the batch order is not assumed. For a
					// batch holding entries 900 down to 801, the next search starts at 800.
					search_start_entryNo = Math.Min( foundEntries[0].EntryNo, 
						foundEntries[foundEntries.Length-1].EntryNo )-1;
				}
				else
				{ //asc order
					search_start_entryNo = Math.Max( foundEntries[0].EntryNo,
						foundEntries[foundEntries.Length-1].EntryNo )+1;
				}
			}

			return true;
		}

		#endregion Columns

		#region Output

		protected virtual void OutputWasAborted()
		{ }

		protected virtual void Begin()
		{
			isOutputting = true;
		}

		protected virtual void End()
		{
			isOutputting = false;
		}

		/// <summary>
		/// Columns are prepared before any header is written, since both the column header row and
		/// every entry row read that list. End runs in finally, so IsOutputting is cleared even if
		/// a step throws.
		/// </summary>
		protected virtual void OutputAll()
		{
			Begin();
			try
			{
				PrepareColumns();
				OutputHeader();
				OutputFilter();
				bool success = OutputSearchResults();
				if ( !success )
					OutputWasAborted();
			}
			finally
			{
				End();
			}
		}
		#endregion Output
	}
}
