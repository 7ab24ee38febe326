/*
 * Offers and builds the signal-stability run-sequence condition and its evaluator. The condition
 * is listed and creatable only when the operands include the calorimeter signal capability.
 * CreateCondition rechecks this through CanCreateCondition and throws if the check fails.
 * CreateConditionEvaluator pairs a SignalStabilityCondition with an evaluator bound to the
 * context's resolver provider and condition start time.
 */
namespace GaltaVan.LabAssistant.Devices.RunSequence
{
  using System.Collections.Generic;

  using GaltaVan.LabAssistant.Devices.DeviceTypes.Calorimeters;
  using GaltaVan.LabAssistant.Devices.RunSequences;

  internal class SignalStabilityConditionFactory : DeviceSequenceItemFactory, ISequenceConditionFactory, IConditionEvaluatorFactory
  {
    /// <summary>
    /// One static description is reused for every listing; its id is the same one
    /// CanCreateCondition and CreateCondition test.
    /// </summary>
    private static readonly SequenceItemDescription SignalStabilityConditionDescription =
      new SequenceItemDescription("Signal stability", "Waits for signal stability of the selected calorimeters.", SignalStabilityConditionIds.Stable);

    public bool CanCreateCondition(SequenceItemId idCondition, IRunSequenceOperand[] sequenceOperands)
    {
      return (idCondition == SignalStabilityConditionIds.Stable)
             && HasCapability(sequenceOperands, CalorimeterCapabilityIds.CalorimeterSignal);
    }

    public SequenceItemDescription[] GetAvailableConditions(IRunSequenceOperand[] sequenceOperands)
    {
      var descriptions = new List<SequenceItemDescription>();

      if (HasCapability(sequenceOperands, CalorimeterCapabilityIds.CalorimeterSignal))
      {
        descriptions.Add(SignalStabilityConditionDescription);
      }

      return descriptions.ToArray();
    }

    public ISequenceCondition CreateCondition(SequenceItemId idCondition, IRunSequenceOperand[] sequenceOperands, SequenceItemSettings defaultSettings)
    {
      if (!CanCreateCondition(idCondition, sequenceOperands))
      {
        throw new System.InvalidOperationException("Cannot create the requested condution using the supplied operands.");
      }

      if (idCondition == SignalStabilityConditionIds.Stable)
      {
        // Hands the operands returned by GetDeviceOperands, plus the default settings, to the new
        // condition.
        return new SignalStabilityCondition(idCondition, GetDeviceOperands(sequenceOperands), defaultSettings);
      }
      return null;
    }

    public ISequenceConditionEvaluator CreateConditionEvaluator(ISequenceCondition conditon, ConditionEvaluatorContext context)
    {
      var provider = context.ResolverProvider;

      // Type pattern match: any other condition type returns null, so callers must cope with a
      // missing evaluator.
      switch (conditon)
      {
        case SignalStabilityCondition stabilityCondition:
          return new SignalStabilityConditionEvaluator(stabilityCondition, provider, context.ConditionStartTime);
      }

      return null;
    }
  }

}
