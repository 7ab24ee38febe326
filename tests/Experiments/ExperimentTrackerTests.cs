using System;
using System.Collections;
using System.Reflection;
using System.Runtime.Serialization;
using System.Threading;
using NUnit.Framework;
using GaltaVan.LabAssistant.Experiments;
using GaltaVan.LabAssistant.Experiments.Controllers;
using GaltaVan.LabAssistant.Security;

namespace GaltaVan.Tests.Experiments
{
	/// <summary>
	/// The client's list of the experiments and pending resumes that its servers' experiment
	/// managers report, as the server set changes (a server connects or disconnects).
	/// </summary>
	public class ExperimentTrackerTests
	{
		private const BindingFlags Private = BindingFlags.NonPublic | BindingFlags.Instance;

		// The tracker is the client's one; it stays in a domain of its own.
		private static void InClient(CrossAppDomainDelegate job)
		{
			AppDomain.CreateDomain("TrackerClient", null, AppDomain.CurrentDomain.SetupInformation).DoCallBack(job);
		}

		private static void SetManagers(params ExperimentManager[] managers)
		{
			typeof(ExperimentTracker).GetMethod("SetExpManagers", Private).Invoke(ExperimentTracker.Current, new object[] { managers });
		}

		[Test]
		public void TheResumesOfAServerThatDisconnectsAreNoLongerPending()
		{
			InClient(ResumesOfADisconnectedServer);
		}

		private static void ResumesOfADisconnectedServer()
		{
			ExperimentManager server = (ExperimentManager)Activator.CreateInstance(typeof(ExperimentManager), true);
			PendingResumeExperiment resume = (PendingResumeExperiment)FormatterServices.GetUninitializedObject(typeof(PendingResumeExperiment));
			typeof(ExperimentManager).GetField("pendingResumeExperiments", Private).SetValue(server, new[] { resume });
			SetManagers(server, ExperimentManager.Local);
			Assert.AreEqual(new[] { resume }, ExperimentTracker.Current.GetPendingResumeExperiments());

			SetManagers(ExperimentManager.Local);
			Assert.IsEmpty(ExperimentTracker.Current.GetPendingResumeExperiments());
		}

		[Test]
		public void AListedExperimentReportedAgainIsNotLeftInFlight()
		{
			InClient(ListedExperimentReportedAgain);
		}

		/// <summary>A server set change reports the listed experiments again; left in flight, one
		/// that its server reports after a reconnection would be dropped.</summary>
		private static void ListedExperimentReportedAgain()
		{
			UserManagerProxy.InitCurrent(null);
			LabAssistantCommonAddOn.Initialize();
			Experiment experiment = ExperimentControllerFactory.CreateController(typeof(GenericExperimentController), null, null, false, false).Experiment;
			Type entryType = typeof(ExperimentTracker).GetNestedType("ExperimentEntry", BindingFlags.NonPublic);
			object entry = Activator.CreateInstance(entryType, Private, null, new object[] { ExperimentManager.Local, experiment, experiment.ExperimentId }, null);
			((IList)typeof(ExperimentTracker).GetField("expEntries", Private).GetValue(ExperimentTracker.Current)).Add(entry);

			typeof(ExperimentTracker).GetMethod("AddExperiment", Private).Invoke(ExperimentTracker.Current, new object[] { ExperimentManager.Local, experiment });
			IList inFlight = (IList)typeof(ExperimentTracker).GetField("pendingAddEntries", Private).GetValue(ExperimentTracker.Current);
			for (int i = 0; i < 100 && inFlight.Count > 0; i++)
				Thread.Sleep(100);
			Assert.AreEqual(0, inFlight.Count);
		}
	}
}
