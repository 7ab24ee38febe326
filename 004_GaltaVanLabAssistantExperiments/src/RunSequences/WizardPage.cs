/*
 * Enums naming wizard page selection modes and page condition kinds.
 */
using GaltaVan.LabAssistant.DataSets;

namespace GaltaVan.LabAssistant.Experiments.RunSequences
{
    public enum WizardPageSelection { Next, First, HitCount, Last }

    public enum PageConditionKind { Enter, Reached, Leave }
}
