/*
 * Read-only bundle that holds the operand provider and the start time of the condition being
 * evaluated.
 */
using GaltaVan.Util;

namespace GaltaVan.LabAssistant.Devices.RunSequences
{
  public class ConditionEvaluatorContext
  {
    private ISequenceOperandsProvider m_resolverProvider;
    private AbsTime m_conditionStartTime;
    
    /// <summary>
    /// Only code in this assembly can create one, so evaluators receive contexts and do not build
    /// them.
    /// </summary>
    internal ConditionEvaluatorContext(ISequenceOperandsProvider resolverProvider, AbsTime conditionStartTime)
    {
      m_resolverProvider = resolverProvider;
      m_conditionStartTime = conditionStartTime;
    }

    public ISequenceOperandsProvider ResolverProvider
    {
      get
      {
			  return m_resolverProvider;
      }
    }

    public AbsTime ConditionStartTime 
    { 
      get 
      {
			  return m_conditionStartTime;
      }
    }
  }
}
