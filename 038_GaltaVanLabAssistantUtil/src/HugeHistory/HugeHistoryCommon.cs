/*
 * Shared constants for the huge-history storage: bit flags that can be combined with OR, a
 * reduction factor, chunk sizes in bytes and names of virtual files.
 */
using System.Runtime.Remoting;


using GaltaVan.Util.Checksums;

namespace GaltaVan.LabAssistant.Util.HugeHistory
{
	internal class HugeHistoryCommon
	{
		internal const int BitCodeExists               = 0x0001;
		internal const int BitCodeConnectWithPrevious  = 0x0002;
		internal const int BitCodeMultiRange           = 0x0004;

		internal const int Reduction = 4;

		/// <summary>
		/// Sizes are written as sums: the raw chunk is 8 + 1 = 9 bytes, and the min/max chunk is 8
		/// * 2 + 1 = 17 bytes.
		/// </summary>
		internal const int RawDataChunkSize = 8 + 1;

		internal const int MinMaxChunkSize = 8 * 2 + 1;
		
		internal const string infoVirtualFileName = "info";
		internal const string rawVirtualFileName = "raw";
		internal const string disconnectVirtualFileName = "disconnect";
		internal const string reducedMinMaxVirtualFileName = "reducedMinMax";
		internal const string reducedMultiMinMaxVirtualFileName = "reducedMultiMinMax";
		internal const string appenderInfoVirtualFileName = "appender.info";
	}

	
	
}
