/*
 * Registers the flow-control ampoule experiment through the same base-class descriptor fields as
 * the standard ampoule wizard. The name, description and category are fixed English strings rather
 * than resource lookups. It sets the controller, form and client cache types but not a mini viewer
 * class, so that field keeps whatever the base class gives it.
 */
using GaltaVan.IO;
using GaltaVan.LabAssistant.Core;
using GaltaVan.LabAssistant.DataSets;
using GaltaVan.LabAssistant.Devices;
using GaltaVan.LabAssistant.Experiments;
using GaltaVan.LabAssistant.Experiments.Controllers;
using GaltaVan.LabAssistant.Experiments.Controllers.Calorimetry.Ampoule;
using GaltaVan.UI;
using GaltaVan.LabAssistant.Analysis;
using GaltaVan;
using System.Windows.Forms;
using GaltaVan.DataSets;
using GaltaVan.Util;
using GaltaVan.Documents;
using GaltaVan.LabAssistant.Experiments.Controllers.Common;

namespace GaltaVan.LabAssistant.Experiments.Controllers.Calorimetry.FlowControl.Ampoule
{
   public class FlowAmpouleWizardInfo:BaseExperimentControllerInfo
   {
      public FlowAmpouleWizardInfo()
      {
         name = "Flow control calorimeter experiment";
         description = "Performs an ampoule experiment in which a flow mixture profile can be defined";
         category = "Flow Control";

         generatesMultipleResults = false;
         controllerClass = typeof(FlowAmpouleWizard);
         controllerFormClass = typeof(FlowAmpouleWizardForm);
         clientCacheClass = typeof(FlowAmpouleWizardClientCache);
         // Images are looked up against AmpouleWizardForm with the same file names the standard
         // ampoule wizard uses, so both experiments show identical images.
         largeImage = ImageLoader.loadBitmapFromResource(typeof(AmpouleWizardForm), "ampoule.bmp", false);
         smallImage = ImageLoader.loadBitmapFromResource(typeof(AmpouleWizardForm), "ampoule_sm.bmp", false);
      }
   }
}
