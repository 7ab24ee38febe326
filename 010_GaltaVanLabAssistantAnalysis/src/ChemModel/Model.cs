/*
 * Holds a chemical model as a public, replaceable array of reactions and reports their count.
 */
namespace GaltaVan.LabAssistant.Analysis.ChemModel
	{
	public class Model
		{
		public Reaction[] reactions;

		public Model(Reaction[] reactions)
			{
			this.reactions = reactions;
			}

		public Model()
			{
			// An empty array rather than null lets NumReactions return 0 before any reaction is
			// added.
			this.reactions = new Reaction[0];
			}

		public int NumReactions
			{
			get { return reactions.Length; }
			}
		}
	}
