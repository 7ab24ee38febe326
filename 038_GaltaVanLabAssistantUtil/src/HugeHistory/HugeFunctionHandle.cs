namespace GaltaVan.LabAssistant.Util.HugeHistory
{
	/// <summary>
	/// A history function's place in the HugeFunctionCache: its reader and the values read so far.
	/// </summary>
	public class HugeFunctionHandle
	{
		internal readonly HugeHistoryFunction function;
		internal readonly HugeFunctionCache cache;

		internal HugeFunctionHandle(HugeHistoryFunction function, HugeHistoryReader reader)
		{
			this.function = function;
			cache = new HugeFunctionCache(reader);
		}
	}
}
