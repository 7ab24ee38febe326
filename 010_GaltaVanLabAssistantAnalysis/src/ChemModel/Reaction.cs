using GaltaVan.Util.StdMath;

namespace GaltaVan.LabAssistant.Analysis.ChemModel
{
	/// <summary>
	/// An equilibrium of a model: the components on either side and its binding constant, K =
	/// product of right-side concentrations / product of left-side ones.
	/// </summary>
	public class Reaction
	{
		public ReactionComponent[] left;
		public ReactionComponent[] right;
		public Parameter bindingConstant;

		public Reaction(ReactionComponent[] left, ReactionComponent[] right, Parameter bindingConstant)
		{
			this.left = left;
			this.right = right;
			this.bindingConstant = bindingConstant;
		}
	}
}
