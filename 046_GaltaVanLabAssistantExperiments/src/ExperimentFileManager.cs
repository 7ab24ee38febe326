/*
 * Keeps a result-file reservation for each tracked experiment whose save client is this
 * installation, and drops reservations for experiments that leave the tracker or switch to another
 * file. Startup loads existing reservations, subscribes to the tracker's set-changed and moved
 * events, and runs a first full pass; each of those events reruns the pass. The pass rebuilds both
 * static collections from scratch and subscribes to name changes on newly seen client caches. A
 * name change rechecks only that cache's file.
 */
using System;
using System.Collections.Specialized;
using System.Windows.Forms;

using GaltaVan.Util;
using GaltaVan.Documents;
using GaltaVan.DataSets;

using GaltaVan.LabAssistant.Core;
using GaltaVan.LabAssistant.Writers;
using GaltaVan.LabAssistant.Installation;
using GaltaVan.LabAssistant.Sessions;
using GaltaVan.LabAssistant.Results;
using GaltaVan.LabAssistant.Users;
using GaltaVan.LabAssistant.DataSets;
using GaltaVan.LabAssistant.Devices;

using GaltaVan.LabAssistant.Experiments.Actions;
using GaltaVan.LabAssistant.Experiments.Expressions;
using GaltaVan.LabAssistant.Experiments.Controllers;

namespace GaltaVan.LabAssistant.Experiments
{
	public sealed class ExperimentFileManager
	{
		private ExperimentFileManager()
		{
			// Hide the default constructor
		}

		/// <summary>
		/// Maps an experiment id to the AbstractFile currently reserved for it.
		/// </summary>
		private static ListDictionary reservedExperimentFiles=new ListDictionary();
		private static Controllers.ExperimentControllerClientCache[] trackedClientCaches=new Controllers.ExperimentControllerClientCache[0];

		/// <summary>
		/// Returns true when the cache's current file ends up reserved. A stale entry for a
		/// different file is removed and released before the current file is reserved. A failed
		/// ReserveFile returns false and leaves no entry. Caches saved by another client return
		/// false and change nothing.
		/// </summary>
		private static bool UpdateReservedExperimentFile(Controllers.ExperimentControllerClientCache clientCache)
		{
			bool reserveFile=false;

			if (clientCache.SaveClientGuid == LabAssistantSettings.ClientGuid)
			{
				// First try to release the existing file reservation
				AbstractFile reservedFile=(AbstractFile)reservedExperimentFiles[clientCache.ExperimentId];
				if (reservedFile != null)
				{
					if (!reservedFile.Equals(clientCache.ExperimentFile))
					{
						reservedExperimentFiles.Remove(clientCache.ExperimentId);
						ResultsFileReserver.ReleaseReservedFile(reservedFile);
						reserveFile=false;
					}
					else
					{
						reserveFile=true;
					}
				}
				if (!reserveFile)
				{
					// Then try to reserve the file
					if (ResultsFileReserver.ReserveFile(clientCache.ExperimentFile))
					{
						reservedExperimentFiles.Add(clientCache.ExperimentId, clientCache.ExperimentFile);
						reserveFile=true;
					}
				}
			}
			return reserveFile;
		}

		private static void UpdateExperimentSet()
		{
			ListDictionary newReservedExperimentFiles=new ListDictionary();
			Experiment[] experiments=ExperimentTracker.Current.GetExperiments();
			Controllers.ExperimentControllerClientCache[] newTrackedClientCaches=new Controllers.ExperimentControllerClientCache[experiments.Length];


			for (int i=0; i < experiments.Length; i++)
			{
				Experiment exp=experiments[i];

				Controllers.ExperimentControllerClientCache clientCache=Controllers.ExperimentControllerClientManager.GetClientCache(exp);

				if (clientCache != null)
				{
					if (UpdateReservedExperimentFile(clientCache))
					{
						// Moving the entry out of the old map keeps the release loop below from
						// freeing a reservation that is still wanted.
						newReservedExperimentFiles[clientCache.ExperimentId]=reservedExperimentFiles[clientCache.ExperimentId];
						reservedExperimentFiles.Remove(clientCache.ExperimentId);
					}

					// Register for change notifications
					int oldPos=ArrayUtilities.IndexOf(trackedClientCaches, clientCache, true);
					// A cache missing from the previous array is new and gets the handler. A cache
					// that is found has its old slot nulled, so the unsubscribe loop below skips
					// it.
					if (oldPos < 0)
					{
						clientCache.ExperimentNameChanged+=new EventHandler(clientCache_ExperimentNameChanged);
					}
					else
					{
						trackedClientCaches[oldPos]=null;
					}

					// Slots for experiments without a client cache stay null.
					newTrackedClientCaches[i]=clientCache;
				}
			}

			// Release notifications for untracked experiments
			for (int i=0; i < trackedClientCaches.Length; i++)
			{
				Controllers.ExperimentControllerClientCache oldClientCache=trackedClientCaches[i];
				if (oldClientCache != null)
				{
					oldClientCache.ExperimentNameChanged-=new EventHandler(clientCache_ExperimentNameChanged);
				}
			}

			// Release old file reservations
			foreach (AbstractFile oldReservedFile in reservedExperimentFiles.Values)
			{
				// Whatever is left in the old map belongs to experiments that kept no reservation
				// in this pass.
				ResultsFileReserver.ReleaseReservedFile(oldReservedFile);
			}

			// Swapped in only after both cleanup loops have read the old collections.
			trackedClientCaches=newTrackedClientCaches;
			reservedExperimentFiles=newReservedExperimentFiles;
		}

		public static void Startup()
		{
			ResultsFileReserver.LoadAllReservedFiles();

			ExperimentTracker.Current.ExperimentSetChanged+=new EventHandler(Global_ExperimentSetChanged);
			ExperimentTracker.Current.ExperimentMoved+=new ExperimentMovedEventHandler(Global_ExperimentMoved);

			UpdateExperimentSet();
	
		}

		public static void Cleanup()
		{
			ExperimentTracker.Current.ExperimentSetChanged-=new EventHandler(Global_ExperimentSetChanged);
			ExperimentTracker.Current.ExperimentMoved-=new ExperimentMovedEventHandler(Global_ExperimentMoved);
		}

		private static void Global_ExperimentSetChanged(object sender, EventArgs e)
		{
			UpdateExperimentSet();
		}

		private static void Global_ExperimentMoved(object sender, ExperimentMovedEventArgs e)
		{
			UpdateExperimentSet();
		}

		private static void clientCache_ExperimentNameChanged(object sender, EventArgs e)
		{
			UpdateReservedExperimentFile((Controllers.ExperimentControllerClientCache)sender);
		}
	}
}
