/*
 * Defines the info collections describing a solution without its reactants. The solvent, solute
 * and pH buffer collections each hold a name and an id plus their own quantities. These are mole
 * fraction and purity, molar concentration and purity, or molar concentration and a deltaIonH in
 * J/mol. The solution collection nests one vector of each, adds type, pH, ionic strength and free
 * text, and chooses which entries appear in its standard and more lists.
 */
using System;
using System.Runtime.Serialization;

using GaltaVan.Util;
using GaltaVan.DataSets;
using GaltaVan.LabAssistant.Core;

namespace GaltaVan.LabAssistant.Experiments
{
    /// <summary>
    /// Summary description for SolventInfoCollection.
    /// </summary>
    [Serializable]
    internal class SolventInfoCollection : InfoCollection
    {
        /// <summary>
        /// This constructor constructs an empty collection.
        /// </summary>
        public SolventInfoCollection()
            : base("solvent")
        {
            addString("name");
            addString("id");
            addFloat("moleFraction");
            addFloat("purity", "%");
        }

        protected SolventInfoCollection(SerializationInfo info, StreamingContext context) : base(info, context)
        {
        }
    }

    /// <summary>
    /// Summary description for SoluteInfoCollection.
    /// </summary>
    [Serializable]
    internal class SoluteInfoCollection : InfoCollection
    {
        /// <summary>
        /// This constructor constructs an empty collection.
        /// </summary>
        public SoluteInfoCollection()
            : base("solute")
        {
            addString("name");
            addString("id");
            // Labelled with the localized "concentration" string, where the reactant collection
            // uses "concentrationInSolution", and entered in mol/dm^3 with Prefix.MICRO.
            addLocalFloat("concMolarity",LabAssistantResources.GetDefaultString("concentration")
                , "mol/dm^3", Prefix.MICRO);
            addFloat("purity", "%");
        }

        protected SoluteInfoCollection(SerializationInfo info, StreamingContext context) : base(info, context)
        {
        }
    }

    /// <summary>
    /// Summary description for PhBufferInfoCollection.
    /// </summary>
    [Serializable]
    internal class PhBufferInfoCollection : InfoCollection
    {
        /// <summary>
        /// This constructor constructs an empty collection.
        /// </summary>
        public PhBufferInfoCollection()
            : base("phBuffer")
        {
            addString("name");
            addString("id");
            addLocalFloat("concMolarity", LabAssistantResources.GetDefaultString("concentration")
                , "mol/dm^3", Prefix.MICRO);
            addFloat("deltaIonH", "J/mol");
        }

        protected PhBufferInfoCollection(SerializationInfo info, StreamingContext context) : base(info, context)
        {
        }
    }

    /// <summary>
    /// Summary description for SolutionWithoutReactantsInfoCollection.
    /// </summary>
    [Serializable]
    internal class SolutionWithoutReactantsInfoCollection : InfoCollection
    {
        /// <summary>
        /// This constructor constructs an empty collection.
        /// </summary>
        public SolutionWithoutReactantsInfoCollection()
            : base("solutionWithoutReactants")
        {
            addString("name");
            addString("id");
            // History suggestions for type start as aqueous, organic and mixed.
            addHistoryString("type", new String[] { "aqueous", "organic", "mixed"});
            addFloat("pH");
            addFloat("ionicStrength", "mol/dm^3");
            // Each vector takes its entry layout from the given collection type, so solvents,
            // solutes and buffers are described by the three collections above.
            addInfoCollectionVector("solvents", typeof( SolventInfoCollection));
            addInfoCollectionVector("solutes", typeof( SoluteInfoCollection));
            addInfoCollectionVector("phBuffers", typeof( PhBufferInfoCollection));
            addString("additionalInfo", -1, 3);
            // Only name, id and pH are standard, while the more list covers all nine entries
            // registered above.
            setStandardValues(new String[] { "name", "id", "pH"});
            setMoreValues(new String[] { "name", "id", "type", "pH", "ionicStrength", "solvents", "solutes", "phBuffers", "additionalInfo"});
        }

        protected SolutionWithoutReactantsInfoCollection(SerializationInfo info, StreamingContext context) : base(info, context)
        {
        }
    }
}
