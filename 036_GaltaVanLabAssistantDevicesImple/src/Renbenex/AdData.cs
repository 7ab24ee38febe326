using GaltaVan.DataSets;

namespace GaltaVan.LabAssistant.Devices.Implementations.Renbenex
{
	/// <summary>
	/// The calibration of an A/D converter input: its offset (in converter units, 0.5 being the
	/// middle), its span in volts and the gain in front of it, so that a reading ad gives the
	/// voltage (ad - 0.5) * adSpan / gain. Kept in a data set under "offset", "gain" and "adSpan".
	/// </summary>
	public class AdData
	{
		public double offset;
		public double gain = 1.0;
		public double adSpan = 5.0;

		public AdData()
		{
		}

		public AdData(DataSet adDataData)
		{
			offset = adDataData.getRawFloat("offset");
			if (adDataData.exists("gain"))
				gain = adDataData.getRawFloat("gain");
			if (adDataData.exists("adSpan"))
				adSpan = adDataData.getRawFloat("adSpan");
		}

		public virtual void writeDataSet(DataSet datasetOut)
		{
			datasetOut.setFloat("offset", offset);
			datasetOut.setFloat("gain", gain);
			datasetOut.setFloat("adSpan", adSpan);
		}

		public virtual DataSet toDataSet()
		{
			return toDataSet("AdData");
		}

		protected DataSet toDataSet(string heritage)
		{
			DataSet dataSet = new DataSet(heritage);
			writeDataSet(dataSet);
			return dataSet;
		}
	}
}
