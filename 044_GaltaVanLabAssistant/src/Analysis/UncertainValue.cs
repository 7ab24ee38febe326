/*
 * Pairs a DoubleEx value with an optional DoubleEx error. Both are set only by the constructors
 * and exposed read-only, so an instance never changes after it is built.
 */
using GaltaVan;
using GaltaVan.Util;

namespace GaltaVan.LabAssistant.Analysis
{
	public class UncertainValue
	{
		private DoubleEx val;
		private DoubleEx error;

		public UncertainValue(DoubleEx val, DoubleEx error)
		{
			this.val = val;
			this.error = error;
		}

		public UncertainValue(DoubleEx val)
		{
			this.val = val;
		}

		public DoubleEx Value
		{
			get { return val; }
		}

		public DoubleEx Error
		{
			get { return error; }
		}
	}
}
