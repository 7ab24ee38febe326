using System;

namespace GaltaVan.LabAssistant.Devices.Com.Rpc{

	//  ---------------------TimeMatcher-----------------------------
	/// <summary>
	/// A data structure used by RPCController to match repeated
	/// queries for time on different remote clocks.
	/// 
	/// Performs badly for cases of many different remote clocks.
	/// </summary>
	//------------------------------------------------------------
	public class TimeMatcher
	{
		private struct MemorizedTime
		{
			internal double remoteTime;
			internal double localTime;
		}
		
		/// <summary>
		/// Fixed-size ring buffer of remote to local pairs, with a hash table pointing to the
		/// latest slot per bucket.
		/// </summary>
		int nStoredTimes;
		MemorizedTime[] memorizedTimes;
		double mostRecentTime;
		int[] hashIndices;
		int indexLastMatchCheck;
		int head;
		
		/// <summary>
		/// Creates a TimeMatcher that can handle all times that are saved,
		/// provided they are all distinct.
		/// </summary>
		public TimeMatcher(int nStoredTimes)
		{
			this.nStoredTimes = nStoredTimes;
			memorizedTimes = new MemorizedTime[nStoredTimes];
			hashIndices = new int[nStoredTimes];
			for (int k=0; k<nStoredTimes; k++)
				memorizedTimes[k].remoteTime = Double.NaN;
		}
		private int getHashIndex(double val)
		{
			// Clears the high bits so the index is non-negative before the modulo, e.g. a hash of
			// -1 becomes 0x07FFFFFF.
			return ( val.GetHashCode() & 0x07FFFFFF ) % nStoredTimes;
		}
		/// <summary>
		/// Returns true if match(remoteTime) can return a number
		/// </summary>
		public bool hasMatch(double remoteTime)
		{
			// No stored time lies after mostRecentTime, so later times skip the search.
			if (remoteTime > mostRecentTime)
				return false; // optimization

			// check hash position first
			int i = hashIndices[getHashIndex(remoteTime)];
			if (memorizedTimes[i].remoteTime == remoteTime)
			{
				// Remembered so a following match call can answer without searching again.
				this.indexLastMatchCheck = i;
				return true;
			}
			// check all positions
			int p = this.head;
			// Falls back to a linear scan from newest to oldest, because a hash slot may have been
			// overwritten by a colliding time.
			for (int n=0; n<nStoredTimes; n++)
				{
				if (--p < 0)
					p += nStoredTimes;
				if (memorizedTimes[p].remoteTime == remoteTime)
				{
					this.indexLastMatchCheck = p;
					return true;
				}
			}
			// no match
			return false;
		}
		/// <summary>
		/// Returns the local time matching s. Use hasMatch(s) first.
		/// </summary>
		public double match(double remoteTime)
		{
			if (memorizedTimes[this.indexLastMatchCheck].remoteTime == remoteTime)
				return memorizedTimes[this.indexLastMatchCheck].localTime;
				
			if (remoteTime > mostRecentTime)
				return Double.NaN; // no possible match

			// check hash position first
			int i = hashIndices[getHashIndex(remoteTime)];
			if (memorizedTimes[i].remoteTime == remoteTime)
				{
				return memorizedTimes[i].localTime;
			}
			
			// check all positions for a match
			int p = this.head;
			for (int n=0; n<nStoredTimes; n++)
				{
				if (--p < 0)
					p += nStoredTimes;
				if (memorizedTimes[p].remoteTime == remoteTime)
				{
					return memorizedTimes[p].localTime;
				}
			}
			// no match
			return Double.NaN;
		}
		/// <summary>
		/// Saves the mapping remote to local. remote times must be distinct.
		/// </summary>
		public void store(double remoteTime, double localTime)
		{
			// insert
			memorizedTimes[head].remoteTime = remoteTime;
			memorizedTimes[head].localTime = localTime;

			// Overwrites the bucket even on collision; the older entry stays findable by the
			// linear scan until its slot is reused.
			hashIndices[getHashIndex(remoteTime)] = head; 
			
			head++;
			if (head >= nStoredTimes)
				head -= nStoredTimes;

			if (remoteTime >= mostRecentTime)
				mostRecentTime = remoteTime;
		}
	}
}
