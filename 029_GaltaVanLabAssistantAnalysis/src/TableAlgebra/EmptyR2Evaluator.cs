/*
 * Two-dimensional counterpart of the empty evaluator: Count is 0 and any indexing throws. Any
 * source modification requests recreation, and a single shared instance is exposed.
 */
using System;

namespace GaltaVan.LabAssistant.Analysis.TableAlgebra
{
	internal class EmptyR2Evaluator : IManufacturedR2Evaluator
	{
		internal static readonly EmptyR2Evaluator Instance = new EmptyR2Evaluator();
		#region IManufacturedR2Evaluator Members

		public R2Eval this[int index]
		{
			get { throw new Exception("Shouldn't get here"); }
		}

		public int Count
		{
			get { return 0; }
		}

		public EvaluatorModificationConsequence HandleSourceModified(SourceModificationType sourceModType)
		{
			return EvaluatorModificationConsequence.Recreate;
		}

		#endregion
	}
}
