/*
 * Keeps an audit trail in which entries from any thread get a number and are queued, and a
 * thread-pool worker then hands them one at a time to a standard or a low-level stream and raises
 * notifications. The constructor registers the built-in categories and creates both streams. It
 * then reloads saved categories from AuditData.lads and the existing .laud files, and numbering
 * resumes after the highest entry number found. Category changes are written back to
 * AuditData.lads after a delay. Dispose stops new entries, waits up to about five seconds for the
 * worker to finish, then disposes both streams.
 */
using System;
using System.Collections;
using System.IO;
using System.Collections.Generic;
using System.Security.Cryptography;
using System.Runtime.Remoting.Lifetime;
using System.Threading;

using GaltaVan;
using GaltaVan.Diagnostics;
using GaltaVan.DataSets;
using GaltaVan.LabAssistant.Core;
using GaltaVan.Util;

namespace GaltaVan.LabAssistant.Security
{
	/// <summary>
	/// Parameterless callback, used to hand SaveAuditData to the DelayCaller.
	/// </summary>
	internal delegate void MethodInvoker();

	#region AuditManagerImpl

	public class AuditManagerImpl : AuditManager
	{
		
		#region Static members

		private	static IDetailedLogger dbgLogger =	LoggerManager.GetLogger( typeof( AuditManagerImpl ) );
		
		#endregion
		
		#region Private fields

		/// <summary>
		/// Built with a 10 second delay; Trig is called on each category registration once the
		/// manager is running.
		/// </summary>
		private	DelayCaller							saveAuditDataCaller;

		/// <summary>
		/// Maps category Guid to AuditCategory; a category registered again with the same Id
		/// replaces the stored one.
		/// </summary>
		Hashtable									auditCategories = new Hashtable();

		GlobalAuditStream							standardGlobalAuditStream;
		GlobalAuditStream							lowLevelGlobalAuditStream;
		GlobalAuditTrail							globalAuditTrail;

		string										auditFilesFolder;

		/// <summary>
		/// Number of the newest entry handed to a stream; set from the counter after loading, then
		/// by AddFullEntry on the worker thread.
		/// </summary>
		long										lastEntryNo;

		/// <summary>
		/// Volatile because AddEntry reads it on callers' threads while Dispose clears it.
		/// </summary>
		volatile bool								running;

		/// <summary>
		/// One counter serves both streams, so entry numbers are unique across standard and
		/// low-level entries.
		/// </summary>
		EntryCounter								entryCounter = new EntryCounter();
		
		
		/// <summary>
		/// Guards the category table and the writing of AuditData.lads.
		/// </summary>
		object										syncRoot = new object();								

		/// <summary>
		/// Passed to both streams and held by the worker for the whole time it drains the queue.
		/// </summary>
		object										entriesLock = new object();								
		
		Queue										entriesToAdd = new Queue();
		/// <summary>
		/// True from the moment a worker is queued until it finds the queue empty; read and changed
		/// under entriesToAdd.SyncRoot in AddEntry and the worker.
		/// </summary>
		bool										addingEntries;
		
		#endregion

		#region Internal constructors

		internal	AuditManagerImpl( IUserManager userManager, string auditFilesFolder )
			: base ( userManager )
		{
			
			// A null folder falls back to the configured default; an invalid path makes
			// ValidateFolderPath return null and the constructor throws.
			if ( auditFilesFolder == null )
				auditFilesFolder = SecurityServerSettings.AuditFilesFolder;
			
			auditFilesFolder = FileUtilities.ValidateFolderPath( auditFilesFolder, true );
			if ( auditFilesFolder == null ) throw new ArgumentException( "The supplied auditFilesFolder is not valid.", "auditFilesFolder" );
			this.auditFilesFolder = auditFilesFolder;

			saveAuditDataCaller = new GaltaVan.Util.DelayCaller( TimeSpan.FromSeconds(10), new	MethodInvoker( this.SaveAuditData ) );
            
			// During construction running is still false, so these registrations schedule no save,
			// and globalAuditTrail is still null, so no notification is sent.
			RegisterStandardAuditCategories();
			
			standardGlobalAuditStream = new GlobalAuditStream( "Standard", AuditEntryType.Standard, entriesLock, auditFilesFolder );
			lowLevelGlobalAuditStream = new GlobalAuditStream( "LowLevel", AuditEntryType.LowLevel, entriesLock, auditFilesFolder );
			
   			// Both streams must exist before ReadAuditFiles, which compares each file's AuditName
   			// with theirs and calls their EndInit.
   			ReadAuditData( auditFilesFolder ); 
			ReadAuditFiles( auditFilesFolder ); 
			
			globalAuditTrail = new GlobalAuditTrail( this );
			
			// Set last, so AddEntry and delayed saves only take effect once loading is complete.
			running = true;
		}
		
		public override object InitializeLifetimeService()
		{
			// Make sure we have an infinite lifetime
			// The default lifetime is 5 minutes, which isn't good for a long running
			// service such as the audit manager
			return null;
		}
		
		#endregion
		
		#region Internal methods and properties

		internal	static void Init( IUserManager userManager, string auditFilesFolder )
		{
			// Only one local instance may exist; call ShutDown first to replace it.
			if ( Local != null ) throw new InvalidOperationException( "Cannot reinitialize local AuditManager." );
			
			AuditManager.SetLocal( new AuditManagerImpl( userManager, auditFilesFolder ) );			
		}

		internal		object			EntriesLock	{	get { return entriesLock; }	}
		internal		GlobalAuditStream	StandardGlobalAuditStream { get { return standardGlobalAuditStream; } }
		internal		GlobalAuditStream	LowLevelGlobalAuditStream { get { return lowLevelGlobalAuditStream; } }
		

		///<summary>The no of the last entry added to the audit trail.</summary>
		internal	long LastEntryNo { get { return lastEntryNo; } }
		
		/// <summary>
		/// Null when there is no local manager or when it is not an AuditManagerImpl.
		/// </summary>
		public static new AuditManagerImpl Local { get { return AuditManager.Local as AuditManagerImpl; }	}
		
		#endregion
		
		#region Public methods and properties
		
		void RegisterStandardAuditCategories()
		{
			RegisterAuditCategory( new AuditCategory( "Program", StandardAuditCategoryIds.Program ) );
			RegisterAuditCategory( new AuditCategory( "Security", StandardAuditCategoryIds.Security ) );
			RegisterAuditCategory( new AuditCategory( "Other", StandardAuditCategoryIds.Other ) );
		}
		
		///<summary>Read audit data, such as the defined audit categories.</summary>
		///<remarks>Audit files are not included. They are read separately.</remarks>
		void ReadAuditData( string folderPath )
		{
			string auditDataFilePath = Path.Combine( folderPath, "AuditData.lads" );
			
			try
			{
				HeadedValue	headedValue;
				DataSetBase	dataSet;
				DataSet		categoriesDataSet;
				string[]		ids;

				// Expects a headed value with header "AuditData" holding an "auditCategories" set
				// whose keys are Guid strings, each entry with a "name" string.
				headedValue = GaltaVan.DataSets.HeadedValue.readHeadedValue( auditDataFilePath, "AuditData" ).HeadedValue;
				dataSet = headedValue.Value;
				
				categoriesDataSet = dataSet.getDataSet( "auditCategories" );
				ids = categoriesDataSet.getKeys();
				
				for ( int i = 0; i < ids.Length; i++ )
				{
					DataSet	acDataSet = categoriesDataSet.getDataSet( ids[i] );
					
					RegisterAuditCategory( new AuditCategory( acDataSet.getString( "name" ), new Guid( ids[i] ) ) );
				}
			}
			catch ( DataSetException e )
			{
				// A malformed file is reported through ExceptionManager; an IOException, such as a
				// missing file on first start, leaves only the built-in categories.
				GaltaVan.Util.ExceptionManager.UnexpectedException( e, true );
			}
			catch ( IOException )
			{
				// Do nothing for now.
			}
		}
		
		void SaveAuditData()
		{
			lock( syncRoot )
			{
				// A delayed save that fires after Dispose writes nothing.
				if( !running )
					return;
				
				DataSet	dataSet = new DataSet();
				DataSet	categoriesDataSet;

				// Writes the same layout ReadAuditData parses, with keys produced by
				// Guid.ToString.
				categoriesDataSet = dataSet.addDataSet( null, "auditCategories" );
				foreach( AuditCategory	ac in auditCategories.Values )
				{
					DataSet	acDataSet = categoriesDataSet.addDataSet( null, ac.Id.ToString() );
					
					acDataSet.setString( "name", ac.Name );
				}

				
				// Saved to the audit files folder, where ReadAuditData reads from.
				string auditDataFilePath = Path.Combine( auditFilesFolder, "AuditData.lads" );
				
				try
				{
					GaltaVan.DataSets.HeadedValue.writeHeadedValue( auditDataFilePath, new HeadedValue( dataSet ), "AuditData", false );
				}
				catch( IOException )
				{
					// Do nothing for now.
				}
			}
		}
		
		void DelaySaveAuditData()
		{
			lock( syncRoot )
			{
				if ( running )
					saveAuditDataCaller.Trig();
			}
		}
		
		void ReadAuditFiles( string folderPath )
		{
			DirectoryInfo	folderInfo = new DirectoryInfo( folderPath );
			// Only the top level of the folder is searched; each .laud file goes to the stream
			// whose AuditName matches its header, and any other name is skipped.
			FileInfo[]		fileInfos = folderInfo.GetFiles( "*.laud" );
			
			for ( int i = 0; i < fileInfos.Length; i++ )
			{
				try
				{
					AuditFileHeader	auditFileHeader = new AuditFileHeader( fileInfos[i].FullName );
					
					if( auditFileHeader.AuditName == standardGlobalAuditStream.AuditName )
						standardGlobalAuditStream.AddAuditFile( auditFileHeader );
					else if( auditFileHeader.AuditName == lowLevelGlobalAuditStream.AuditName )
						lowLevelGlobalAuditStream.AddAuditFile( auditFileHeader );
				}
				catch ( IOException e )
				{
					// An unreadable file is logged and skipped so the remaining files still load.
					LabAssistantCore.StandardLogger.Warn( string.Format("Failed to read audit file '{0}", fileInfos[i] ), e );
				}
			}
			
			// Both streams draw numbers from the same counter; the counter ends with the higher of
			// the two streams' last numbers.
			entryCounter.LastEntryNo = Math.Max( standardGlobalAuditStream.EndInit(),
			lowLevelGlobalAuditStream.EndInit() );
			
			lastEntryNo = entryCounter.LastEntryNo;
		}
		
		///<summary>Registers an AuditCategory.</summary>
		public override void RegisterAuditCategory( AuditCategory auditCategory )
		{
			lock( syncRoot )
			{
				AuditCategory existingAc = (AuditCategory)auditCategories[ auditCategory.Id ];

				// The stored category is replaced only when the new one does not Equals it; a save
				// is scheduled either way.
				if ( !auditCategory.Equals( existingAc ) )
				{
					auditCategories[ auditCategory.Id ] = auditCategory;
					
					if(globalAuditTrail != null)
						globalAuditTrail.NotifyAuditCategoryAdded();
				}
				
				DelaySaveAuditData();
			}
		}

		///<summary>Returns an array of audit categories.</summary>
		public override	AuditCategory[] GetAuditCategories()
		{
			lock ( syncRoot )
			{
				// Returns a snapshot copy taken under the lock, in Hashtable order, which is not
				// defined.
				AuditCategory[] categories = new AuditCategory[auditCategories.Count];
				
				auditCategories.Values.CopyTo( categories, 0 );
				
				return categories;
			}
		}
		
		public override	AuditCategory GetAuditCategory( Guid categoryId )
		{
			return ( AuditCategory )auditCategories[ categoryId ];
		}
		
		
		public override long GetCurrentEntryNo()
		{
			// Resolves to the instance property, so the number comes from the trail held in
			// globalAuditTrail.
			return GlobalAuditTrail.GetCurrentEntryNo();
		}
		
		#region Adding entries

		/// <summary>
		/// Runs on the worker thread under entriesLock, so entries reach the streams one at a time
		/// in queue order.
		/// </summary>
		void AddFullEntry( FullAuditEntry fullEntry )
		{
			switch ( fullEntry.EntryType )
			{
				case AuditEntryType.Standard:
					standardGlobalAuditStream.AddEntry( fullEntry );
					break;
				case AuditEntryType.LowLevel:
					lowLevelGlobalAuditStream.AddEntry( fullEntry );
					break;
				default:
					// An entry of another type throws here on the worker thread; the worker logs
					// it and goes on with the queue.
					throw new ArgumentException( "Unknown AuditEntryType." );
			}
			// Updated only after the stream accepted the entry, before listeners and the trail are
			// notified.
			lastEntryNo = fullEntry.EntryNo;
			
			AuditEntryEventArgs entryArgs = new AuditEntryEventArgs( fullEntry );
			
			OnAuditEntryAdded( entryArgs );
			
			globalAuditTrail.NotifyAuditEntryAdded( entryArgs );
		}
		
		///<summary>Called by various threads to add entries.</summary>
		void AddPendingEntries( object state )
		{
			// Entries are dequeued one at a time, and the queue lock is released while each is
			// added so AddEntry callers are not blocked. The flag is cleared only when the queue
			// is seen empty under the same lock. For example, if B is queued while A is being
			// added, no second worker starts, and this loop sees a count of 1 and takes B.
			dbgLogger.Info( "AddPendingEntries begin" );

			lock( entriesLock )
			{
				dbgLogger.Info( "entriesLock entered" );
				while ( true )
				{
					FullAuditEntry	fEntry;
					
					lock ( entriesToAdd.SyncRoot )
					{
						// The queue is not empty here: a worker is queued only after an enqueue,
						// and the loop leaves as soon as it sees a count of zero.
						fEntry = (FullAuditEntry)entriesToAdd.Dequeue();
						dbgLogger.Info( "FullAuditEntry retrieved in AddPendingEntries" );
					}
					
					try
					{
						AddFullEntry( fEntry );
					}
					catch ( Exception e )
					{
						// A failing entry is logged and dropped, and the loop goes on with the
						// next one.
						LabAssistantCore.StandardLogger.Warn( "Failed to add audit entry", e );
					}
					
					lock ( entriesToAdd.SyncRoot )
					{
						if ( entriesToAdd.Count == 0 )
						{
							addingEntries = false;
							break;
						}
					}
				}
			}
			
			dbgLogger.Info( "AddPendingEntries end" );
		}
		
		///<summary>Adds an entry to the audit trail.</summary>
		///<remarks>The entry is queued and added asynchronously. The method returns immediately.</remarks>
		public override	void			AddEntry( AuditEntry entry )
		{
			// After Dispose, entries are dropped without error.
			if ( !running )
				return;
			
			if ( entry == null )
				throw new ArgumentNullException( "entry" );

			dbgLogger.Info( "AddEntry: " + entry.Text );
			
			FullAuditEntry fEntry;
			lock ( entriesToAdd.SyncRoot )
			{
				// The number is drawn and the entry enqueued under the same lock, so queue order
				// matches entry-number order, e.g. 41 always precedes 42.
				fEntry	= new FullAuditEntry(	GaltaVan.Util.AbsTime.SystemNow, entry.SourceTimeStamp, entryCounter.NextEntryNo(), entry.CategoryId, entry.EntryType, entry.UserId, entry.ObjectId, 
				entry.ObjectIdType, entry.Text, entry.DetailsText, entry.Level, entry.EntryContext );
				
				entriesToAdd.Enqueue( fEntry );
				// Only the first enqueue into an idle queue starts a worker; later ones are picked
				// up by the running loop.
				if ( !addingEntries )
				{
					dbgLogger.Info( "Queuing call to AppPendingEntries" );
					addingEntries = true;
					GaltaVan.Util.ThreadPoolEx.QueueUserWorkItem( new WaitCallback( this.AddPendingEntries ) );
				}
				else
					dbgLogger.Info( "Already adding pending entries." );
			}
		}
		
		#endregion Adding entries		
		
		public override AuditTrail GlobalAuditTrail { get { return this.globalAuditTrail; } }

		#region IDisposable Members
		
		public	void	Dispose()
		{
			if ( running )
			{
				// Later AddEntry calls return without queuing; entries already queued are handed to
				// the streams before these close.
				running	= false;
				// Waits at most 500 × 10 ms = 5 s for the worker to clear addingEntries.
				for ( int i = 0; i < 500 && addingEntries; i++ )
					Thread.Sleep( 10 );
				
				standardGlobalAuditStream.Dispose();
				lowLevelGlobalAuditStream.Dispose();
			}
		}

		#endregion IDisposable Members
		
		#region Static methods

		/// <summary>
		/// Disposes the local instance and clears it, so Init can be called again.
		/// </summary>
		public static void ShutDown()
		{
			if ( Local != null )
			{
				Local.Dispose();
				SetLocal( null );
			}
		}
		
		#endregion

		#endregion
	}
	
	#endregion

	/// <summary>
	/// Why a session ended: the user logged out, or the client timed out.
	/// </summary>
	public enum SessionEndReason
	{
		///<summary>The user logging out.</summary>
		Logout,
		ClientTimout		
	}
}
