/*
 * Offers, creates and evaluates the two delay conditions, which take no operands.
 * CreateConditionEvaluator pairs a DelaySequenceCondition with the condition start time taken from
 * the context.
 */
namespace GaltaVan.LabAssistant.Devices.RunSequences
{
	internal class DelayConditionFactory : ISequenceConditionFactory, IConditionEvaluatorFactory
	{
		public SequenceItemDescription[] GetAvailableConditions(IRunSequenceOperand[] sequenceOperands)
		{
			// A null operand array counts as empty here, so both conditions are offered; any
			// operand at all hides them.
			if (sequenceOperands == null || sequenceOperands.Length == 0)
			{
				return new SequenceItemDescription[] { 
					new SequenceItemDescription("Elapsed time over", "Wait for the specified duration.", SequenceConditionUsage.Wait, DelayConditionIds.ElapsedOver), 
					new SequenceItemDescription("Elapsed time less", "Repeat until specified duration has elapsed.", SequenceConditionUsage.Repeat, DelayConditionIds.ElapsedLess) 
				};
			}
			else
			{
				return new SequenceItemDescription[0];
			}
		}

		public ISequenceCondition CreateCondition(SequenceItemId idCondition, IRunSequenceOperand[] sequenceOperands, SequenceItemSettings defaultSettings)
		{
			// Unlike GetAvailableConditions, a null operand array yields null here, as does any id
			// other than the two delay ids.
			if (sequenceOperands != null && sequenceOperands.Length == 0)
			{
				if (idCondition == DelayConditionIds.ElapsedLess || idCondition == DelayConditionIds.ElapsedOver)
				{
					return new DelaySequenceCondition(idCondition);
				}
			}

			return null;
		}

		public bool CanCreateCondition(SequenceItemId idCondition, IRunSequenceOperand[] sequenceOperands)
		{
			// Applies the same checks as CreateCondition, so it returns true exactly when
			// CreateCondition would return a condition.
			if (sequenceOperands != null && sequenceOperands.Length == 0)
			{
				if (idCondition == DelayConditionIds.ElapsedLess || idCondition == DelayConditionIds.ElapsedOver)
				{
					return true;
				}
			}

			return false;
		}

		public ISequenceConditionEvaluator CreateConditionEvaluator(ISequenceCondition conditon, ConditionEvaluatorContext context)
		{
			// Any other condition type, or null, yields null.
			if (conditon is DelaySequenceCondition)
			{
				return new DelayConditionEvaluator((DelaySequenceCondition)conditon, context.ConditionStartTime);
			}
			else
			{
				return null;
			}
		}
	}
}
