/*
 * Presents one read-only audit trail that combines two global streams held by the owning audit
 * manager: a standard stream and a low-level stream. Entry queries take the owner's entries lock,
 * pull up to count entries from each stream and merge them by entry number into one page. The
 * owner's last entry number is reported from the same locked snapshot. Names for ids are resolved
 * through the owner's user manager, either via its rights manager or via a results database
 * connection opened per call. The owner raises added-entry and category-change notifications
 * through the two internal Notify methods.
 */
using System;

using GaltaVan.Diagnostics;
using GaltaVan.LabAssistant.ResultsDb;
using GaltaVan.LabAssistant.Core;
using GaltaVan.Util;


namespace GaltaVan.LabAssistant.Security
{
    public class GlobalAuditTrail : AuditTrail
    {
        private static IDetailedLogger dbgLogger = LoggerManager.GetLogger(typeof(GlobalAuditTrail));

        private AuditManagerImpl owner;
        
        public override EventHandlerCollection AuditCategoriesChanged
        {
            get
            {
                return auditCategoriesChanged.Collection;
            }
        }        
        private EventDispatcher auditCategoriesChanged = new EventDispatcher();

        internal GlobalAuditTrail(AuditManagerImpl owner)
        {
            this.owner = owner;
        }

        /// <summary>
        /// Returning null gives the remoting object no lease, so it is not collected while clients
        /// still hold references to it.
        /// </summary>
        public override object InitializeLifetimeService()
        {
            return null;
        }

        /// <summary>
        /// Returns null when the owner has no user manager, so callers must handle a missing
        /// result.
        /// </summary>
        public override DomainEntityInfo GetBaseUserInfo(UserId userId)
        {
            IUserManager userManager = owner.UserManager;
            
            if ( userManager != null )
            {
                return userManager.GetDomainEntityInfo(userId);
            }

            return null;
        }

        public override string GetObjectName(Guid objectId, ObjectIdType idType)
        {
            IUserManager userManager = owner.UserManager;
            
            if ( userManager != null )
            {
                // Each id kind is resolved by a different source. Any kind not listed here, and
                // any lookup that finds nothing, falls through to "(unknown)".
                switch ( idType )
                {
                    case ObjectIdType.AclId:
                    case ObjectIdType.AcoId:
                    case ObjectIdType.UserId:
                    {
                        // Access-control, access-object and user ids are all looked up as
                        // access-object ids in the rights manager.
                        IRightsManager rightsManager = userManager.RightsManager;
                        AcoInfo ao = rightsManager.GetObjectInfo(new AcoId(objectId));
                        if ( ao != null )
                        {
                            return(ao.Name);
                        }
                        break;
                    }
                    case ObjectIdType.ProjectId:
                    case ObjectIdType.EntryId:
                    case ObjectIdType.FileId:
                    {
                        ServerConnectionInfo serverConnection = userManager.ResultsDbConnectionInfo;
                        if ( serverConnection != null )
                        {
                            // The connector is disposed on leaving the block, so the results
                            // database connection lasts only for this one lookup.
                            using ( ResultsDbConnector connector = new ResultsDbConnector(
                                        SessionTracker.CurrentSessionAndContext, serverConnection) )
                            {
                                if ( connector.HasResultsDb )
                                {
                                    if ( idType == ObjectIdType.ProjectId )
                                    {
                                        string name = connector.ResultsDb.GetProjectPath(
                                            new DbProjectId(objectId));
                                        if ( name != null )
                                        {
                                            // The stored path is shown under the root project
                                            // name. A path "a/b" becomes the root name, a slash,
                                            // then "a/b".
                                            return DbProject.RootName + '/' + name;
                                        }
                                    }
                                    else
                                    {
                                        // Entry ids and file ids are both read as file ids.
                                        DbEntryData data = connector.ResultsDb.GetEntryData(new DbFileId(objectId));
                                        if ( data != null )
                                        {
                                            return data.Name;
                                        }
                                    }
                                }
                            }
                        }
                        break;
                    }
                }
            }
            return "(unknown)";
        }

        public override AuditCategory[] GetAuditCategories()
        {
            return owner.GetAuditCategories();
        }

        public override AuditCategory GetAuditCategory(Guid categoryId)
        {
            return owner.GetAuditCategory(categoryId);
        }

        // GetEntries method is now thread-safe.
        public override FullAuditEntry[] GetEntries(AuditEntryFilter filter, long startEntryNo, int count,
                                                    AuditSearchOrigin searchStart, out long lastEntryNo, out bool hasMoreEntries)
        {
            dbgLogger.Info("GlobalAuditTrail.GetEntries begin");
            
            // Holding the entries lock across both stream reads and the LastEntryNo read keeps the
            // page and the reported number from the same state.
            lock (owner.EntriesLock)
            {
                if ( filter == null ) 
                {
                    // A null filter is replaced with a default one, so both streams always receive
                    // a filter.
                    filter = new AuditEntryFilter();
                }
                
                dbgLogger.Info("Getting standardEntries");
                // Each stream is asked for up to count entries, so together they may return up to
                // twice count. The merge below keeps only the first count.
                FullAuditEntry[]  standardEntries = owner.StandardGlobalAuditStream.GetEntries(filter, startEntryNo, count, searchStart);

                dbgLogger.Info("Getting lowLevelEntries");
                FullAuditEntry[] lowLevelEntries = owner.LowLevelGlobalAuditStream.GetEntries(filter, startEntryNo, count, searchStart);
            
                dbgLogger.Info("All entries retrieved");
                // Sizing by the smaller of count and the number fetched means the loop fills every
                // slot, since it stops when either limit is reached.
                FullAuditEntry[] entries = new FullAuditEntry[Math.Min(count, standardEntries.Length+lowLevelEntries.Length)];

                dbgLogger.Info("Merging entries");
                int n = 0;
                int i = 0;
                int j = 0;


                // The merge relies on each stream's array being ordered in the search direction
                // and compares the two heads at each step. Once one array is used up, the rest
                // comes from the other. On equal entry numbers the low-level entry is taken first.
                while ( (i < standardEntries.Length || j < lowLevelEntries.Length) && n < count )
                {
                    if (i < standardEntries.Length)
                    {
                        if (j < lowLevelEntries.Length)
                        {
                            // From the oldest end the smaller number goes first; from the latest
                            // end the larger one does. For example, standard 9,5 and low-level 8,3
                            // with count 3 give 9,8,5.
                            if ( searchStart == AuditSearchOrigin.Oldest )
                            {
                                if (standardEntries[i].EntryNo < lowLevelEntries[j].EntryNo)
                                {
                                    entries[n++] = standardEntries[i++];
                                }
                                else
                                {
                                    entries[n++] = lowLevelEntries[j++];
                                }
                            }
                            else 
                            {
                                if (standardEntries[i].EntryNo > lowLevelEntries[j].EntryNo)
                                {
                                    entries[n++] = standardEntries[i++];
                                }
                                else
                                {
                                    entries[n++] = lowLevelEntries[j++];
                                }
                            }
                        }
                        else
                        {
                            entries[n++] = standardEntries[i++];
                        }
                    }
                    else
                    {
                        entries[n++] = lowLevelEntries[j++];
                    } 
                }

                dbgLogger.Info("Entries merged");
                // This adds the standard entries to the low-level entries.
                // For example, count 10 with 6 standard and 4 low-level entries gives 6 + 4 >=
                // 10, which is true.
                hasMoreEntries = ( standardEntries.Length + lowLevelEntries.Length ) >= count;
                lastEntryNo = owner.LastEntryNo;

                // For a latest-first search the merged page is reversed, so the example 9,8,5 is
                // returned as 5,8,9.
                if ( searchStart == AuditSearchOrigin.Latest )
                {
                    Array.Reverse(entries);
                }
                
                dbgLogger.Info("GlobalAuditTrail.GetEntries end");
                return entries;
            }
        }

        /// <summary>
        /// Read under the same lock as GetEntries, so the number matches what a query would report.
        /// </summary>
        public override long GetCurrentEntryNo()
        {
            lock (owner.EntriesLock)
            {
                return owner.LastEntryNo;
            }
        }

        /// <summary>
        /// Raises the base class's entry-added event for subscribers of this trail.
        /// </summary>
        internal void NotifyAuditEntryAdded(AuditEntryEventArgs e)
        {
            this.OnAuditEntryAdded(e);
        }

        /// <summary>
        /// Fires the categories-changed handlers with this trail as sender and empty event
        /// arguments.
        /// </summary>
        internal void NotifyAuditCategoryAdded()
        {
            auditCategoriesChanged.Invoke(this, EventArgs.Empty);
        }      
    }
}
