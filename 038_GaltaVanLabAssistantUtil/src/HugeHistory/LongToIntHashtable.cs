namespace GaltaVan.LabAssistant.Util.HugeHistory
{
	/// <summary>
	/// The long-to-int table that LongToIntHashtable3 checks against LongToIntHashtable2: the same
	/// table, under the name that LongToIntHashtable3 uses.
	/// </summary>
	public class LongToIntHashtable : LongToIntHashtable2
	{
	}
}
