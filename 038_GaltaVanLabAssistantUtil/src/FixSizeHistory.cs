namespace GaltaVan.LabAssistant.Util
{
	/// <summary>
	/// Class for a fixed size history rotor buffer.
	/// </summary>
	public class FixSizeHistory : IHistory
	{
		private DataPoint[] dataArray;
		private int historyLength;
		private int head=0;
		private int nData=0;

		/// <summary>
		/// Constructor with size of history as parameter.
		/// </summary>
		/// <param name="size"></param>
		public FixSizeHistory(int size)
		{
			dataArray=new DataPoint[size];
			this.historyLength=size;
		}

		/// <summary>
		/// Clears all existing data in the history.
		/// </summary>
		public void Clear()
		{
			head=nData=0;
		}

		/// <summary>
		/// Adds a DataPoint to history
		/// </summary>
		public void AddPoint(double time,double y)
		{
			// head points to the slot for the next write; once full, the oldest point is
			// overwritten.
			dataArray[head++]=new DataPoint(time, y);

			if(head>=historyLength)
				head-=historyLength;
			if(nData<historyLength)
				nData++;
		}

		/// <summary>
		/// Returns the amount of points.
		/// </summary>
		public int Count
		{
			get { return nData; }
		}

		/// <summary>
		/// Returns a point.
		/// </summary>
		/// <returns></returns>
		public DataPoint GetPoint(int age)
		{
			if(age<0 || age>=nData)
				throw new System.ArgumentException("age must be between 0 and (Count-1)");
			// Age 0 is the newest point, just behind head.
			int i=head-age-1;
			if(i<0)
				i+=historyLength;
			return dataArray[i];
		}

		/// <summary>
		/// Returns the time of a point.
		/// </summary>
		/// <returns></returns>
		public double GetTime(int age)
		{
			if(age<0 || age>=nData)
				throw new System.ArgumentException("age must be between 0 and (Count-1)");
			int i=head-age-1;
			if(i<0)
				i+=historyLength;
			return dataArray[i].Time;
		}

		/// <summary>
		/// Copies history data from one fixSizeHistory to another.
		/// </summary>
		/// <param name="src"></param>
		/// <param name="dst"></param>
		public static void CopyState(FixSizeHistory src,FixSizeHistory dst)
		{
			// Assumes dst's array is at least as long as src's; the length is copied as well so
			// that indexing matches.
			System.Array.Copy(src.dataArray,dst.dataArray,src.dataArray.Length);
			dst.historyLength=src.historyLength;
			dst.head=src.head;
			dst.nData=src.nData;
		}
	}
}
