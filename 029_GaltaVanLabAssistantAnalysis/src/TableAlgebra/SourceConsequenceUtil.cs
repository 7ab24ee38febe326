/*
 * Maps how a source table changed to what a dependent evaluator must discard. An append keeps
 * local and iterative results and only flushes the last value for merged local ones. Thorough or
 * unknown changes flush everything.
 */
namespace GaltaVan.LabAssistant.Analysis.TableAlgebra
{
	class SourceConsequenceUtil
	{
		internal static EvaluatorModificationConsequence GetLocalFnConseqeuence(SourceModificationType sourceModType)
		{
			switch (sourceModType)
			{
				case SourceModificationType.Append:
					return EvaluatorModificationConsequence.Append;
				case SourceModificationType.Thorough:
				default:
					return EvaluatorModificationConsequence.FlushAll;
			}
		}

		internal static EvaluatorModificationConsequence GetIterativeFnConseqeuence(SourceModificationType sourceModType)
		{
			switch (sourceModType)
			{
				case SourceModificationType.Append:
					return EvaluatorModificationConsequence.Append;
				case SourceModificationType.Thorough:
				default:
					return EvaluatorModificationConsequence.FlushAll;
			}
		}

		internal static EvaluatorModificationConsequence GetMergedLocalFnConseqeuence(SourceModificationType sourceModType)
		{
			switch (sourceModType)
			{
				case SourceModificationType.Append:
					// A merged result near the end may change when rows are appended, so only the
					// last value is flushed.
					return EvaluatorModificationConsequence.FlushLast;
				case SourceModificationType.Thorough:
				default:
					return EvaluatorModificationConsequence.FlushAll;
			}
		}
	}

	/// <summary>
	/// Signature for handlers of a column source change, such as ICurrentColumn.SourceChanged.
	/// </summary>
	public delegate void ColumnSourceChangedHandler(object sender, ColumnSourceChangeEventArgs e);
}
