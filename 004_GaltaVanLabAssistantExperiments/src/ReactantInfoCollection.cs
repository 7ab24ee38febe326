/*
 * Defines the entries of a reactant description. These are three alternative concentration
 * measures sharing one localized label, plus a dialysis flag, name, id, purity, preparation, type,
 * molecular data and free text. The three concentrations are registered as mutually exclusive.
 * setStandardValues and setMoreValues pick the entries for two lists, with "name" in both.
 */
using System;
using System.Runtime.Serialization;

using GaltaVan.Util;
using GaltaVan.DataSets;
using GaltaVan.LabAssistant.Core;

namespace GaltaVan.LabAssistant.Experiments
{
    /// <summary>
    /// Summary description for ReactantInfoCollection.
    /// </summary>
    [Serializable]
    public class ReactantInfoCollection : InfoCollection
    {
        /// <summary>
        /// This constructor constructs an empty collection.
        /// </summary>
        public ReactantInfoCollection()
            : base("reactant")
        {
            // One label serves all three concentration forms; they differ by unit and prefix:
            // mol/dm^3 and mol/g with micro, mol/mol with milli.
            string concentration = LabAssistantResources.GetDefaultString("concentrationInSolution");
            addLocalFloat("concMolarity", concentration, "mol/dm^3", Prefix.MICRO);
            addLocalFloat("concMolality", concentration, "mol/g", Prefix.MICRO);
            addLocalFloat("concMoleFraction", concentration, "mol/mol", Prefix.MILLI);
            addMutuallyExclusiveValues(new String[] { "concMolarity", "concMolality", "concMoleFraction" }, 0);
            addBoolean("dialysedAgainstBuffer");
            addString("name");
            addString("id");
            addFloat("purity", "%");
            addString("preparation");
            // type starts with "carboHydrate" as its only history entry.
            addHistoryString("type", new String[] { "carboHydrate" });
            addFloat("molecularMass", "g/mol");
            addString("empiricalFormula");
            addString("additionalInfo", -1 , 3);
            setStandardValues(new String[] { "concMolarity", "concMolality", "concMoleFraction", "dialysedAgainstBuffer", "name", "id", "purity", "preparation" });
            setMoreValues(new String[] { "name", "type", "molecularMass", "empiricalFormula"});
        }

        protected ReactantInfoCollection(SerializationInfo info, StreamingContext context) : base(info, context)
        {
        }
    }
}
