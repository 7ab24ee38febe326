/*
 * Client-side cache for the calorimeter validation wizard. It adds the wizard's time markers to
 * what the calorimetric base cache already holds. The constructor passes the wizard to the base
 * and reads the markers once. TimeMarkers then returns that stored value without asking the wizard
 * again.
 */
using System.Windows.Forms;
using DevExpress.XtraGrid.Columns;
using GaltaVan.DataSets;
using GaltaVan.UI.Plots;
using GaltaVan.Util.DataSets;
using GaltaVan.LabAssistant.Analysis;
using GaltaVan.LabAssistant.Analysis.Thermo;
using GaltaVan.LabAssistant.Experiments.Controllers;
using GaltaVan.LabAssistant.Results;
using GaltaVan.LabAssistant.Experiments.Controllers.Calorimetry;
using GaltaVan;
using GaltaVan.LabAssistant.Core;
using GaltaVan.Util.StdMath;
using GaltaVan.UI;
using GaltaVan.LabAssistant.DataSets;
using GaltaVan.UI.Plots.Axes;
using GaltaVan.UI.Plots.Drawables;
using GaltaVan.Util;
using GaltaVan.LabAssistant.Results.PlottingUI;
using GaltaVan.LabAssistant.Experiments.Controllers.Common.Verification;
using GaltaVan.LabAssistant.Experiments.Controllers.Calorimetry.Validation.Stages;
using GaltaVan.LabAssistant.Experiments.Controllers.Calorimetry.Validation;
using GaltaVan.LabAssistant.Experiments.Controllers.Common;

namespace GaltaVan.LabAssistant.Experiments.Controllers.Calorimetry.Validation
{
   ///<summary>
   /// Client side vaildation wizard cache.
   /// Has access to all structures from validation wizard
   ///</summary>
   public class CalorimeterValidationWizardClientCache:CalorimetricExperimentWizardClientCache
   {
      /// <summary>
      /// Set only in the constructor and never reassigned afterwards.
      /// </summary>
      private VectorValue timeMarkers;

      public CalorimeterValidationWizardClientCache(CalorimeterValidationWizard wizard):base(wizard)
      {
         // Reads the markers once at construction. Any later marker change reaches this cache only
         // if it alters the same VectorValue object the wizard returned.
         timeMarkers = wizard.getTimeMarkers();
      }

      public VectorValue TimeMarkers
      {
         get
         {
            return timeMarkers;
         }
      }
   }
}
