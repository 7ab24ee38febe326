/*
 * Immutable description of a sequence item: its name, text, condition usage and id.
 */
namespace GaltaVan.LabAssistant.Devices.RunSequences
{
  public class SequenceItemDescription
  {
	  private string m_name;
	  private string m_description;
	  private SequenceConditionUsage m_usage;
	  private SequenceItemId m_id;

	  public SequenceItemDescription(string name, string description, SequenceConditionUsage usage, SequenceItemId id)
	  {
		  m_name = name;
		  m_description = description;
		  m_usage = usage;
		  m_id = id;
	  }

	  /// <summary>
	  /// Without an explicit usage, the item counts as usable everywhere, with
	  /// `SequenceConditionUsage.All`.
	  /// </summary>
	  public SequenceItemDescription(string name, string description, SequenceItemId id)
	  {
			m_name = name;
			m_description = description;
			m_usage = SequenceConditionUsage.All;
			m_id = id;
	  }

    public string Name { get { return m_name; } }
    public string Description { get { return m_description; } }
    public SequenceConditionUsage Usage {get {return m_usage; }}
    public SequenceItemId Id { get { return m_id; } }

    /// <summary>
    /// Returns only the name, so lists and debug views show the item's name.
    /// </summary>
    public override string ToString()
    {
      return m_name;
    }
  }
}
