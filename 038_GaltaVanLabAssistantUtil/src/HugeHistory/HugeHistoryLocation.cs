/*
 * Holds a sectored filename and an internal filename and converts the pair to and from one string
 * joined by '|'. A pair survives a round trip through that string only when the sectored name has
 * no '|', because parsing splits at the first one.
 */
using System;

namespace GaltaVan.LabAssistant.Util.HugeHistory
{
	public class HugeHistoryLocation
	{
		private string sectoredFilename;
		private string internalFilename;

		public HugeHistoryLocation(string sectoredFilename,string internalFilename)
		{
			this.sectoredFilename = sectoredFilename;
			this.internalFilename = internalFilename;
		}

		public static HugeHistoryLocation FromConjoinedPath(string conjoinedPath)
		{
			// Splits at the first '|': "a|b|c" gives sectored "a" and internal "b|c". A string
			// with no '|' throws ArgumentException.
			int cix = conjoinedPath.IndexOf("|");
			if (cix < 0)
			{
				throw new ArgumentException("Not a conjoined path");
			}
			string sectoredFilename = conjoinedPath.Substring(0,cix);
			int curix = cix + 1;
			string internalFilename = conjoinedPath.Substring(curix);

			return new HugeHistoryLocation(sectoredFilename,internalFilename);
		}

		public string ToConjoinedPath()
		{
			return sectoredFilename + "|" + internalFilename;
		}

		public string SectoredFilename
		{
			get
			{
				return sectoredFilename;
			}
		}

		public string InternalFilename
		{
			get
			{
				return internalFilename;
			}
		}
	}
}
