extern alias calorimetryclient;
using System;
using System.Windows.Forms;
using NUnit.Framework;
using GaltaVan.Util;
using GaltaVan.LabAssistant.Experiments;
using GaltaVan.LabAssistant.Experiments.Controllers;
using GaltaVan.LabAssistant.Experiments.Controllers.Calorimetry.Ampoule;
using GaltaVan.LabAssistant.Experiments.Controllers.Calorimetry.FlowControl.Ampoule;
using GaltaVan.LabAssistant.Experiments.Controllers.Calorimetry.NonIsothermal.Ampoule;
using GaltaVan.LabAssistant.Experiments.Controllers.Calorimetry.Performance;
using GaltaVan.LabAssistant.Experiments.Controllers.Calorimetry.Stanag;
using GaltaVan.LabAssistant.Experiments.Controllers.Calorimetry.Titration;
using GaltaVan.LabAssistant.Experiments.Controllers.Calorimetry.Validation;
using GaltaVan.LabAssistant.Security;
using GaltaVan.LabAssistant.UI;
using GaltaVan.LabAssistant.UI.Plots;

namespace GaltaVan.Tests.Experiments
{
	/// <summary>
	/// The experiments that the client offers through its calorimetry add-on, made as its
	/// new-experiment dialog makes them: the controller from the kind's info, then its wizard's window.
	/// </summary>
	public class ClientExperimentTests
	{
		[Test]
		public void EachExperimentKindOfTheAddOnIsCreatedWithItsWizardWindow()
		{
			// The client's own process: its main thread's invoker and the add-on's registrations
			// stay in a domain of their own.
			AppDomain client = AppDomain.CreateDomain("Client", null, AppDomain.CurrentDomain.SetupInformation);
			try
			{
				client.DoCallBack(CreateEachKind);
				Assert.AreEqual("", client.GetData("failures"));
				StringAssert.Contains("StanagWizard", (string)client.GetData("created"));
			}
			finally
			{
				AppDomain.Unload(client);
			}
		}

		[Test]
		public void AWizardPageFormShownAgainStaysVisible()
		{
			// The device selector of the calorimetric wizards is a form page that the wizard shows
			// each time the selector rebuilds its list.
			using (WizardForm wizard = new WizardForm())
			using (Form page = new Form())
			{
				wizard.Show();
				wizard.ShowPage(page, false);
				wizard.ShowPage(page, false);
				Assert.IsTrue(page.Visible);
			}
		}

		[Test]
		public void TheSingleResultsGenericExperimentIsNotOfferedAsMakingSeveralResults()
		{
			Assert.IsFalse(new SingleResultsGenericExperimentControllerInfo().GeneratesMultipleResults);
		}

		/// <summary>As the client does after login, then its new-experiment dialog for each kind.</summary>
		private static void CreateEachKind()
		{
			string failures = "", created = "";
			UserManagerProxy.InitCurrent(null);
			using (Form mainThread = new Form())
			{
				IntPtr handle = mainThread.Handle;
				DelegateDispatcher.MainThreadInvoker = mainThread;
				calorimetryclient::LabAssistantClientAddOn.Initialize();
				PlotCalculationsManager.InitCommands();
				// The add-on offers the kinds beyond ampoule and performance with the full menus.
				Type[] kinds = { typeof(AmpouleWizardInfo), typeof(TitrationWizardInfo), typeof(FlowAmpouleWizardInfo),
					typeof(NonIsothermalAmpouleWizardInfo), typeof(PerformanceWizardInfo),
					typeof(CalorimeterValidationWizardInfo), typeof(StanagWizardInfo) };
				foreach (Type kind in kinds)
					ExperimentControllerClientManager.RegisterController(kind);

				foreach (ExperimentControllerInfo info in ExperimentControllerClientManager.GetBaseControllerInfos())
				{
					if (Array.IndexOf(kinds, info.GetType()) < 0)
						continue;
					try
					{
						ExperimentController controller = ExperimentControllerClientManager.CreateController(info, null, false, false);
						using (Control window = ExperimentControllerClientManager.CreateControllerForm(controller))
						{
							if (controller == null || controller.GetType() != info.ControllerClass || window == null || window.GetType() != info.ControllerFormClass)
								failures += info.GetType().Name + " made " + controller + " in " + window + "; ";
							else
								created += controller.GetType().Name + " ";
						}
					}
					catch (Exception e)
					{
						failures += info.GetType().Name + ": " + e + "; ";
					}
				}
			}
			AppDomain.CurrentDomain.SetData("failures", failures);
			AppDomain.CurrentDomain.SetData("created", created);
		}
	}
}
