using GaltaVan.LabAssistant.Devices.RunSequences;
namespace GaltaVan.LabAssistant.Experiments.RunSequences
{
/// <summary>
/// Experiment run sequence executor factory.
/// </summary>
public class ExperimentSequenceExecutorFactory : ISequenceExecutorFactory
{
    /// <summary>
    /// Creates a sequence executor.
    /// </summary>
    /// <param name="operandsProvider">The operands provider.</param>
    /// <param name="sequence">The sequence.</param>
    /// <returns>A sequence executor.</returns>
    public SequenceExecutor CreateExecutor(ISequenceOperandsProvider operandsProvider, RunSequence sequence)
    {
        // Only experiment run sequences get an executor; any other type returns null, which
        // callers must handle.
        if (sequence is ExperimentRunSequence)
        {
            return new StandardSequenceExecutor(operandsProvider, sequence);
        }
        return null;
    }
}
}
