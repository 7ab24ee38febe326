/*
 * Exports an audit trail search to an indented UTF-8 XML file. Write opens an XmlTextWriter on the
 * destination file and stores it in a shared field. It then runs the base class's OutputAll and
 * closes and clears the writer afterwards, even on failure. The overridden hooks, invoked through
 * the base class, write elements directly to that shared writer. Begin and End wrap the output in
 * Root, OutputFilter wraps the filter description in Filter, and OutputSearchResults wraps the
 * results in Entries. Each BeginEntry/EndEntry pair brackets one Entry element holding one child
 * element per column.
 */
namespace GaltaVan.LabAssistant.Security 
{
	using System;
	using System.Xml;

	using GaltaVan.Util;

	public class AuditTrailXMLExporter : AuditTrailExporter
	{
		public AuditTrailXMLExporter( AuditTrailSettings settings, ISecurityDataProvider securityDataProvider )
			:
			base( settings, securityDataProvider )
		{
		}

		protected override string AbsTimeToString( AbsTime time )
		{
			// Returns null for an invalid time. OutputTimeSpan checks Valid first, so it writes no
			// StartTime or EndTime element in that case.
			if ( !time.Valid )
				return null;

			// Converts through the double form to a local DateTime. XmlConvert then writes it as
			// an xs:dateTime string carrying the local UTC offset.
			DateTime d = TimeConvert.DoubleToLocalDateTime(time.ToDouble());
			string s = XmlConvert.ToString(d, XmlDateTimeSerializationMode.Local);
			return s;
		}

		protected override void OutputObjects( AuditTrailExposer.ObjectInfo[] selectedObjectInfos, bool andChildren, bool andRelatedEntries )
		{
			if ( selectedObjectInfos == null )
				return;

			// Produces SelectedObjects containing IncludeChildren, IncludeRelatedEntries and an
			// Objects list. Each Object element in that list holds an ObjectType child and a
			// nested Object child with the name.
			xmlWriter.WriteStartElement( "SelectedObjects" );
			
			// Booleans are written with bool.ToString, giving "True" or "False".
			xmlWriter.WriteElementString( "IncludeChildren", andChildren.ToString() );
			xmlWriter.WriteElementString( "IncludeRelatedEntries", andRelatedEntries.ToString() );
			
			xmlWriter.WriteStartElement( "Objects" );

			for (int i=0; i<selectedObjectInfos.Length; i++)
			{
				AuditTrailExposer.ObjectInfo oi = selectedObjectInfos[i];
				
				ObjectIdType type = oi.IdType;

				string typeDesc = GetObjectTypeInfo( type ).Name;

				xmlWriter.WriteStartElement( "Object" );
				xmlWriter.WriteElementString( "ObjectType", typeDesc );
				xmlWriter.WriteElementString( "Object", oi.Name );
				xmlWriter.WriteEndElement(); // object
			}
			xmlWriter.WriteEndElement(); // objects
			xmlWriter.WriteEndElement(); // selectedobjects

		}

		protected override void OutputObjectIdTypes(AuditTrailExposer.ObjectTypeInfo[] objectTypeInfos)
		{
			if (objectTypeInfos == null)
				return;

			xmlWriter.WriteStartElement( "ObjectTypes" );

			for (int i = 0; i < objectTypeInfos.Length; ++i)
			{
				AuditTrailExposer.ObjectTypeInfo objectTypeInfo = objectTypeInfos[i];

				xmlWriter.WriteElementString( "ObjectType", objectTypeInfo.Name );
			}

			xmlWriter.WriteEndElement(); // object types

		}

		protected override void OutputCategories(AuditCategory[] categories)
		{
			if (categories == null)
				return;

			xmlWriter.WriteStartElement( "Categories" );

			for (int i=0; i<categories.Length; i++)
			{
				AuditCategory cat = categories[i];

				// A null array item becomes "Unknown" rather than being skipped, so the number of
				// Category elements matches the array length.
				string name = cat == null ? "Unknown" : cat.Name;
				xmlWriter.WriteElementString( "Category", name );
			}

			xmlWriter.WriteEndElement(); // categories
		}

		protected override void OutputUsers(DomainEntityInfo[] userInfos)
		{
			if (userInfos == null)
				return;

			xmlWriter.WriteStartElement( "Users" );

			for (int i=0; i<userInfos.Length; ++i)
			{
				DomainEntityInfo userInfo = userInfos[i];
				xmlWriter.WriteElementString( "User", userInfo.Name );
			}

			xmlWriter.WriteEndElement(); // users
		}

		protected override void OutputTimeSpan(TimeFilter timeFilter, AbsTime startTime, AbsTime endTime)
		{
			string timeSpanStr;

			// The time filter phrase is written every time, while the start and end times are
			// written only when they are valid.
			timeSpanStr = GetLocalizedPhrase_TimeFilter(timeFilter);

			xmlWriter.WriteElementString( "TimeSpan", timeSpanStr );

			if (startTime.Valid)
				xmlWriter.WriteElementString( "StartTime", AbsTimeToString(startTime) );

			if (endTime.Valid)
				xmlWriter.WriteElementString( "EndTime", AbsTimeToString(endTime) );
		}

		protected override void OutputAuditLevel(AuditLevel minimumLevel)
		{
			string minLvl = GetAuditLevelName( minimumLevel );
			// Readers of the file must match this element name exactly. Changing it changes the
			// file format.
			xmlWriter.WriteElementString( "MinumumLevel", minLvl );
		}

		protected override void OutputFilter()
		{
			xmlWriter.WriteStartElement( "Filter" );
			// Whatever base.OutputFilter writes through xmlWriter ends up inside the Filter
			// element.
			base.OutputFilter();
			xmlWriter.WriteEndElement();
		}

		protected override void OutputEntryCategory(FullAuditEntry entry, AuditTrailExposer.IEntryOutputDestination dest)
		{
			AuditCategory category = AuditTrail.GetAuditCategory(entry.CategoryId);
			string catName = category == null ? null : category.Name;

			// If the category is unknown, catName is null and WriteElementString writes an empty
			// Category element.
			xmlWriter.WriteElementString( "Category" , catName );
		}

		protected override void OutputEntryContext(FullAuditEntry entry, AuditTrailExposer.IEntryOutputDestination dest)
		{
			AuditEntryContext context = entry.EntryContext;

			// Any context other than ExperimentContext is labelled Normal.
			string output = context == AuditEntryContext.ExperimentContext ? "Experiment" : "Normal";
			
			xmlWriter.WriteElementString( "Context", output );
		}

		protected override void OutputEntryDetails(FullAuditEntry entry, AuditTrailExposer.IEntryOutputDestination dest)
		{
			xmlWriter.WriteElementString( "Details", entry.DetailsText );
		}

		protected override void OutputEntryNo(FullAuditEntry entry, AuditTrailExposer.IEntryOutputDestination dest)
		{
			xmlWriter.WriteElementString( "EntryNo", entry.EntryNo.ToString() );
		}

		protected override void OutputEntryType(FullAuditEntry entry, AuditTrailExposer.IEntryOutputDestination dest)
		{
			AuditEntryType et = entry.EntryType;

			// Only LowLevel maps to "Low level". Every other entry type is written as "Standard".
			string output = et == AuditEntryType.LowLevel ? "Low level" : "Standard";

			xmlWriter.WriteElementString( "EntryType", output );
		}

		protected override void OutputEntryLevel(FullAuditEntry entry, AuditTrailExposer.IEntryOutputDestination dest)
		{
			AuditLevel level = entry.Level;

			string levelValue = GetAuditLevelName(level);

			xmlWriter.WriteElementString( "EntryLevel", levelValue );
		}

		protected override void OutputEntryObject(FullAuditEntry entry, AuditTrailExposer.IEntryOutputDestination dest)
		{
			Guid objid = entry.ObjectId;
			ObjectIdType objType = entry.ObjectIdType;
			// The object's name is resolved through the security data provider at export time, not
			// taken from the entry.
			string name = SecurityDataProvider.GetObjectName( objid, objType );

			xmlWriter.WriteElementString( "Object", name );
		}

		protected override void OutputEntryObjectIdType(FullAuditEntry entry, AuditTrailExposer.IEntryOutputDestination dest)
		{
			ObjectIdType type = entry.ObjectIdType;
			AuditTrailExposer.ObjectTypeInfo oti = GetObjectTypeInfo(type);

			// Writes an empty ObjectType element when the type has no info.
			string objType = oti != null ? oti.Name : null;

			xmlWriter.WriteElementString( "ObjectType", objType );
		}

		protected override void OutputEntrySourceTimeStamp(FullAuditEntry entry, AuditTrailExposer.IEntryOutputDestination dest)
		{
			AbsTime time = entry.SourceTimeStamp;
			string timeVal = TimestampToString( time );

			xmlWriter.WriteElementString( "SourceTimeStamp", timeVal );
		}

		protected override void OutputEntryText(FullAuditEntry entry, AuditTrailExposer.IEntryOutputDestination dest)
		{
			xmlWriter.WriteElementString( "Text", entry.Text );
		}

		protected override void OutputEntryTimeStamp(FullAuditEntry entry, AuditTrailExposer.IEntryOutputDestination dest)
		{
			AbsTime time = entry.TimeStamp;
			string timeVal = TimestampToString( time );

			xmlWriter.WriteElementString( "TimeStamp", timeVal );
		}

		protected override void OutputEntryUser(FullAuditEntry entry, AuditTrailExposer.IEntryOutputDestination dest)
		{
			UserId uid = entry.UserId;

			// A user with no info yields null, which produces an empty User element.
			DomainEntityInfo dei = AuditTrail.GetBaseUserInfo( uid );

			string val = dei != null ? dei.Name : null;

			xmlWriter.WriteElementString( "User", val );
		}

		protected override AuditTrailExposer.IEntryOutputDestination BeginEntry()
		{
			xmlWriter.WriteStartElement( "Entry" );

			// The same shared DevNullDest is returned for every entry. The per-column methods here
			// write to xmlWriter and never use dest.
			return nullDest;
		}

		/// <summary>
		/// Holds no state. It exists only to satisfy the IEntryOutputDestination return type of
		/// BeginEntry.
		/// </summary>
		private class DevNullDest : AuditTrailExposer.IEntryOutputDestination
		{
			public DevNullDest()
			{
			}
		}

		protected override void EndEntry(AuditTrailExposer.IEntryOutputDestination dest)
		{
			xmlWriter.WriteEndElement(); // entry
		}

		/// <summary>
		/// XML needs no header row, because every value is written as a named element.
		/// </summary>
		protected override void OutputColumnsHeader()
		{
			// not used for xml
		}

		protected override void PrepareColumns()
		{
			// Whatever columns the base class prepares are cleared and replaced by this fixed list
			// of twelve columns.
			base.PrepareColumns();

			ClearColumns();

			AddColumn( AuditTrailExposer.ColumnType.EntryNo );
			AddColumn( AuditTrailExposer.ColumnType.Category );
			AddColumn( AuditTrailExposer.ColumnType.User );
			AddColumn( AuditTrailExposer.ColumnType.Context );
			AddColumn( AuditTrailExposer.ColumnType.EntryType );
			AddColumn( AuditTrailExposer.ColumnType.Level );
			AddColumn( AuditTrailExposer.ColumnType.ObjectIdType );
			AddColumn( AuditTrailExposer.ColumnType.Object );
			AddColumn( AuditTrailExposer.ColumnType.SourceTimeStamp );
			AddColumn( AuditTrailExposer.ColumnType.TimeStamp );
			AddColumn( AuditTrailExposer.ColumnType.Text );
			AddColumn( AuditTrailExposer.ColumnType.Details );
		}

		protected override bool OutputSearchResults()
		{
			xmlWriter.WriteStartElement( "Entries" );
			// The closing Entries tag is written whatever the base returns, and that result is
			// passed on unchanged.
			bool b = base.OutputSearchResults ();
			xmlWriter.WriteEndElement();
			return b;
		}

		protected override void OutputWasAborted()
		{
			// Marks an aborted export with a Cancelled element whose value is "true".
			xmlWriter.WriteElementString( "Cancelled", "true" );
		}

		protected override void Begin()
		{
			base.Begin ();
			// Writes the XML declaration with standalone="yes".
			xmlWriter.WriteStartDocument(true);
			// All output sits under Root in this namespace. End closes the element before ending
			// the document.
			xmlWriter.WriteStartElement( "Root", "www.vendor.example" );
		}

		protected override void End()
		{
			// Root must be closed before WriteEndDocument and before the base class's End runs.
			xmlWriter.WriteEndElement();
			xmlWriter.WriteEndDocument();
			base.End ();
		}

		protected override LongEx NumBytesWritten
		{
			get
			{
				XmlTextWriter xmlw = xmlWriter;
				// Reports Undefined when no writer is open. Otherwise it reports the current
				// length of the file stream underneath the writer.
				return xmlw == null ? LongEx.Undefined : (LongEx)xmlw.BaseStream.Length;
			}
		}

		public override void Write( string destinationFilename )
		{
			// Creates or truncates the destination file.
			xmlWriter = new XmlTextWriter( destinationFilename, System.Text.Encoding.UTF8 );
			xmlWriter.Formatting = Formatting.Indented;
			try
			{
				OutputAll();
			}
			finally
			{
				// Closes the file even if OutputAll throws. Clearing the field makes
				// NumBytesWritten report Undefined again.
				xmlWriter.Close();
				xmlWriter = null;
			}
		}

		/// <summary>
		/// Non-null only while Write is running. Every output hook depends on it.
		/// </summary>
		private XmlTextWriter xmlWriter;
		private DevNullDest nullDest = new DevNullDest();
	}
}
