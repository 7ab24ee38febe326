/*
 * Holds a Value that is either given at once or fetched from an IValueRetriever on first access
 * and then cached. Because this is a struct, the cached value lands only in the copy whose Value
 * was read; an earlier copy fetches again.
 */
using GaltaVan;
using GaltaVan.Util;
using GaltaVan.Com;

namespace GaltaVan.DataSets
{
	public struct DelayedValue
	{
		private Value actualValue;
		private IValueRetriever retriever;

		public DelayedValue(Value actualValue)
		{
			this.actualValue = actualValue;
			this.retriever = null;
		}

		public DelayedValue(IValueRetriever retriever)
		{
			actualValue = null;
			this.retriever = retriever;
		}

        public Value Value
        {
            get
            {
                if (actualValue != null)
                {
                    return actualValue;
                }
                else
                {
                    actualValue = retriever.Value;
                    return actualValue;
                }
            }
        }
	}
}
