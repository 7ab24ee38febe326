namespace GaltaVan.LabAssistant.Analysis.ChemModel
{
    /// <summary>
    /// An amount of atoms or molecules in a formula: an IntegerCount, or a VariableCount that
    /// stands for an unknown number n.
    /// </summary>
    public abstract class Count
    {
    }
}
