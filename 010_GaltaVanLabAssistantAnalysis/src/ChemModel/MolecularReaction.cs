/*
 * Plain data holder for a reaction: counted molecules on each side, plus a direction flag that
 * defaults to both directions.
 */
namespace GaltaVan.LabAssistant.Analysis.ChemModel {
    public class MolecularReaction {
        public CountedMolecule[] left;
        public CountedMolecule[] right;

        public const int REACTIONDIRECTION_LEFT = 1;
        public const int REACTIONDIRECTION_RIGHT = 2;
        public const int REACTIONDIRECTION_BOTH = 3;

        public int reactionDirection = REACTIONDIRECTION_BOTH;
    }
}
