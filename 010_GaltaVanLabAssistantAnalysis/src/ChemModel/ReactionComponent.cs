/*
 * Pairs a Substance with a count stored as a Parameter; the double constructor wraps a plain
 * number in a NumericConstant, so both public constructors store the count in one form.
 */
using GaltaVan.Util.StdMath;

namespace GaltaVan.LabAssistant.Analysis.ChemModel
{
	public class ReactionComponent
	{
		private ReactionComponent()
		{
		}
		
		private Parameter count;
		private Substance substance;
		
		public ReactionComponent(
			Parameter count,
			Substance substance
			)
		{
			this.count = count;
			this.substance = substance;
		}
		
		public ReactionComponent(
			double count,
			Substance substance
			)
			: this(new NumericConstant(count), substance)
		{
		}
		
		public Parameter getCount()
		{
			return count;
		}
		
		public Substance getSubstance()
		{
			return substance;
		}
	}
}
