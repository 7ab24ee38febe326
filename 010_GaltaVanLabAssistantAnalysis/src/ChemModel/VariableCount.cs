/*
 * Empty subclass of Count; it adds no members of its own.
 */
namespace GaltaVan.LabAssistant.Analysis.ChemModel
{
    public class VariableCount : Count
    {
    }
}
