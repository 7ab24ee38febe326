/*
 * Names the four kinetics model kinds: ABC, AC, Autocatalytic and Ng.
 */
using GaltaVan;
using GaltaVan.Statistics;
using GaltaVan.LabAssistant.Analysis.ChemModel;

namespace GaltaVan.LabAssistant.Analysis.Kinetics
{
   internal enum KineticsModelType
   {
      ABC,
      AC,
      Autocatalytic,
      Ng
   };
}
