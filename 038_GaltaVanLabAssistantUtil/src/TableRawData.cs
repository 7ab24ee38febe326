/*
 * Holds a shared time axis with one or more y series of equal length and per-sample connect flags,
 * tagged with a SampleStyle. SubChunk copies a range. ConvertSampleStyle returns an instance whose
 * times are moved to where the new style places each sample, reusing the y and connect arrays.
 */
namespace GaltaVan.LabAssistant.Util
{
    /// <summary>
    /// Summary description for TableRawData.
    /// </summary>
    public class TableRawData
	{
		private SampleStyle sampleStyle;
		private double[] timeData;
		private double[][] yDatas;
		private bool[] connectData;

		public TableRawData(double[] timeData, double[][] yDatas, bool[] connectData, SampleStyle sampleStyle)
		{
			// Validate data
			for (int i = 0; i < yDatas.GetLength(0); i++)
			{
				// Each y series must match the time array length, or ArgumentException is thrown.
				if (timeData.Length != yDatas[i].Length)
				{
					throw new System.ArgumentException("Length mismatch");
				}
			}
			this.sampleStyle = sampleStyle;
			this.timeData = timeData;
			this.yDatas = yDatas;
			this.connectData = connectData;
		}

		public TableRawData(double[] timeData, double[][] yDatas, bool[] connectData):this(timeData, yDatas, connectData, SampleStyle.AverageSinceLast)
		{
		}

        public int Count
        {
            get
            {
                return this.timeData.Length;
            }
        }

        public SampleStyle SampleStyle
		{
			get
			{
				return this.sampleStyle;
			}
		}

		public double[] TimeData
		{
			get
			{
				return this.timeData;
			}
		}

		public double[][] YDatas
		{
			get
			{
				return this.yDatas;
			}
		}

		public bool[] ConnectData
		{
			get
			{
				return this.connectData;
			}
		}

		/// <summary>
		/// Copies samples start through start + length - 1 into new arrays; the range must lie
		/// inside the data.
		/// </summary>
		public TableRawData SubChunk(int start, int length)
		{
			double[] newTimeData = new double[length];
			double[][] newYDatas = new double[yDatas.Length][];
			int i;
			for (i = 0; i < newYDatas.Length; i++)
			{
				newYDatas[i] = new double[length];
			}
			bool[] newConnectData = new bool[length];
			for (i = 0; i < length; i++)
			{
				newTimeData[i] = timeData[start + i];
				for (int j = 0; j < newYDatas.Length; j++)
				{
					newYDatas[j][i] = yDatas[j][start + i];
				}
				newConnectData[i] = connectData[start + i];
			}
			return new TableRawData(newTimeData, newYDatas, newConnectData, sampleStyle);
		}

		/// <summary>
		/// Offset of a sample's time within its interval, in sample spacings, for each style.
		/// </summary>
		private static double GetSampleStyleTimeShift(SampleStyle sampleStyle)
		{
			switch (sampleStyle)
			{
				case SampleStyle.AverageSinceLast:
					return -0.5;
				case SampleStyle.Step:
					return 0.5;
				default:
					return 0;
			}
		}

		private TableRawData ShiftSampleStyle(SampleStyle newSampleStyle)
		{
			double sourceTimeShift = GetSampleStyleTimeShift(sampleStyle);
			double targetTimeShift = GetSampleStyleTimeShift(newSampleStyle);
			if (sourceTimeShift == targetTimeShift)
			{
				return this;
			}
			if (timeData.Length <= 1)
			{
				return this;
			}
			// Example: AverageSinceLast to a zero-offset style gives deltaShift 0.5, so each time
			// becomes the midpoint of itself and the next. Step to AverageSinceLast gives -1,
			// which moves each time onto the previous one.
			double deltaShift = (targetTimeShift - sourceTimeShift);
			double subWeight = deltaShift < 0?-deltaShift:0;
			double addWeight = deltaShift > 0?deltaShift:0;
			double scaleWeight = 1 - System.Math.Abs(deltaShift);

			// Now, simply shift the time-axis
			double[] newTimeData = new double[timeData.Length];
			for (int i = 0; i < newTimeData.Length; i++)
			{
				double curTime = timeData[i];
				// End samples use a neighbour mirrored at the adjacent spacing, which needs at
				// least two samples.
				double prevTime = i > 0?timeData[i-1]:timeData[i] - (timeData[i+1] - timeData[i]);
				double nextTime = i + 1 < timeData.Length?timeData[i + 1]:timeData[i] + (timeData[i] - timeData[i - 1]);
				double timeShiftedValue = prevTime * subWeight + curTime * scaleWeight + nextTime * addWeight;
				newTimeData[i] = timeShiftedValue;
			}
			// And create the new instance.
			TableRawData result = new TableRawData(newTimeData, yDatas, connectData, newSampleStyle);
			return result;
		}

		public TableRawData ConvertSampleStyle(SampleStyle newSampleStyle)
		{
			if (newSampleStyle == sampleStyle)
				return this;

			TableRawData result = ShiftSampleStyle(newSampleStyle);

			return result;
		}
	}
}
