/*
 * Describes experiment types to the application: an abstract descriptor exposes the name,
 * description, category, images, an initializer delegate, and the types for the controller, its
 * form, its mini viewer and its client cache. The base class backs every property with a protected
 * field, so a concrete descriptor only has to assign fields in its constructor. The generic
 * descriptor fills those fields and supplies an initializer that runs the add-device wizard. Its
 * two subclasses run after its constructor and overwrite a few fields.
 */
using System;
using System.Drawing;
using System.Windows.Forms;
using GaltaVan;
using GaltaVan.UI;
using GaltaVan.LabAssistant.Core;
using GaltaVan.LabAssistant.Devices;
using GaltaVan.LabAssistant.UI;

namespace GaltaVan.LabAssistant.Experiments.Controllers
{
	public abstract class ExperimentControllerInfo
	{
		public abstract string Name { get; }
		public abstract string Description { get; }
		public abstract string Category { get; }
		public abstract bool GeneratesMultipleResults { get; }
		public abstract Image LargeImage { get; }
		public abstract Image SmallImage { get; }
		public abstract ClientSideInitializer Initializer { get; }
		public abstract Type ControllerClass { get; }
		public abstract Type ControllerFormClass { get; }
		public abstract Type MiniViewerClass { get; }
		public abstract Type ClientCacheClass { get; }
	}

	public abstract class BaseExperimentControllerInfo : ExperimentControllerInfo
	{
		protected string name, description, category;
		protected Image largeImage, smallImage;
		/// <summary>
		/// Defaults to false, so a descriptor reports single results unless some constructor in its
		/// chain sets it.
		/// </summary>
		protected bool generatesMultipleResults = false;
		protected ClientSideInitializer initializer;
		/// <summary>
		/// These stay null unless a derived constructor assigns them. The generic descriptors below
		/// never assign controllerFormClass or miniViewerClass, so those properties return null for
		/// them.
		/// </summary>
		protected Type controllerFormClass, controllerClass, miniViewerClass, clientCacheClass;

		public override string Name
		{
			get { return name; }
		}

		public override string Description
		{
			get { return description; }
		}

		public override string Category
		{
			get { return category; }
		}

		public override bool GeneratesMultipleResults
		{
			get { return generatesMultipleResults; }
		}

		public override Image LargeImage
		{
			get { return largeImage; }
		}

		public override Image SmallImage
		{
			get { return smallImage; }
		}

		public override ClientSideInitializer Initializer
		{
			get { return initializer; }
		}

		public override Type ControllerFormClass
		{
			get { return controllerFormClass; }
		}

		public override Type ControllerClass
		{
			get { return controllerClass; }
		}

		public override Type MiniViewerClass
		{
			get { return miniViewerClass; }
		}

		public override Type ClientCacheClass
		{
			get { return clientCacheClass; }
		}
	}

	public class GenericExperimentControllerInfo : BaseExperimentControllerInfo
	{
		public GenericExperimentControllerInfo()
		{
			name = LabAssistantResources.GetDefaultString("ew_GenericMulti");
			description = LabAssistantResources.GetDefaultString("ew_GenericMultiDescr");
			category = LabAssistantResources.GetDefaultString("ewc_Generic");
			generatesMultipleResults = true;
			controllerClass = typeof(GenericExperimentController);
			clientCacheClass = typeof(GenericExperimentControllerClientCache);
			smallImage = ImageLoader.loadBitmapFromResource(typeof(ExperimentForm), "experiment_sm.bmp", true);
			largeImage = ImageLoader.loadBitmapFromResource(typeof(ExperimentForm), "experiment_lg.bmp", true);
			// The delegate is bound to this instance's private method, so both subclasses inherit
			// the same wizard flow.
			initializer = new ClientSideInitializer(ExperimentControllerInitializer);
		}

		/// <summary>
		/// Runs when a new generic experiment is created and shows the add-device wizard modally
		/// over the main form. On OK it merges the wizard's experiment info, adds the chosen
		/// devices, and starts the controller. It then returns the controller's remote controller,
		/// or the controller itself when there is none. On Cancel it discards the experiment and
		/// returns null.
		/// </summary>
		private ExperimentController ExperimentControllerInitializer(ExperimentController expController)
		{
			ExperimentControllerClientCache clientCache =
				ExperimentControllerClientManager.GetClientCache(expController);

			using (AddDeviceWizard wizard =
					   new AddDeviceWizard(clientCache))
			{
				wizard.SelectedExperimentInfo =
					InfoCollectionManager.GetInfoCollection("simpleGeneral");
				// Started once loaded: Mono's ShowDialog disables each form already shown, the form pages in the wizard too.
				wizard.Load += delegate { wizard.Start(); };

				if (wizard.ShowDialog(BaseUIProvider.MainForm) == DialogResult.OK)
				{

					DeviceInterface[] devIfs = wizard.GetSelectedInterfaces();
					// Devices are added only when the wizard returned at least one interface. With
					// none, the controller still starts below.
					if (devIfs != null && devIfs.Length > 0)
					{
						bool fSucceeded;
						// The general info is merged before the devices are added. Both steps run
						// under a wait indicator, which ends when the using block disposes it.
						using (LengthyOperation op = LengthyOperation.Begin(
								   BaseUIProvider.MainForm, "Please wait while adding devices..."))
						{
							AdditionalDevicesData data = wizard.GetWizardResults();

							clientCache.ExperimentInfo.AddGeneralInfo(
								data.ExperimentInfoCollection);

							fSucceeded = clientCache.AddAdditionalDevices(data);
						}

						// A failed add only shows a message; the experiment is still started
						// afterwards.
						if (!fSucceeded)
						{
							MessageBox.Show("Failed to add devices, maybe it is in use by another experiment",
								LabAssistantCore.ApplicationName, MessageBoxButtons.OK, MessageBoxIcon.Hand);
						}
					}

					((GenericExperimentController) expController).StartAsTransferred();
					return expController.RemoteController ?? expController;
				}
				else
				{
					clientCache.Experiment.DiscardExperiment();
					return null;
				}
			}
		}
	}

	/// <summary>
	/// Reuses the generic wizard initializer and category, and changes only the name, description,
	/// controller class and multiple-results flag.
	/// </summary>
	public class SingleResultsGenericExperimentControllerInfo : GenericExperimentControllerInfo
	{
		public SingleResultsGenericExperimentControllerInfo()
		{
			name = LabAssistantResources.GetDefaultString("ew_GenericSingle");
			description = LabAssistantResources.GetDefaultString("ew_GenericSingleDescr");
			generatesMultipleResults = false;
			controllerClass = typeof(SingleResultsGenericExperimentController);
		}
	}

	/// <summary>
	/// Its base constructor runs first, so it keeps the generic category, initializer and images,
	/// and generatesMultipleResults stays true. Only the name, description and controller class
	/// change.
	/// </summary>
	public class NoExperimentInfoGenericExperimentControllerInfo : GenericExperimentControllerInfo
	{
		public NoExperimentInfoGenericExperimentControllerInfo()
		{
			name = LabAssistantResources.GetDefaultString("ew_GenericNoInfo");
			description = LabAssistantResources.GetDefaultString("ew_GenericNoInfoDescr");
			controllerClass = typeof(NoExperimentInfoGenericExperimentController);
		}
	}
}
