using GaltaVan.DataSets;
using GaltaVan.LabAssistant.DataSets;
using NUnit.Framework;

namespace GaltaVan.Tests.DataSets
{
	public class DataSetMergerTests
	{
		/// <summary>One set alone, holding a time beside a number: the number comes through.</summary>
		[Test]
		public void SingleSetWithATimeIsMerged()
		{
			PrimitiveTypes.registerTypes();
			DataSet data = new DataSet();
			data.setTime("start", 5.0);
			data.setFloat("volume", 2.0);

			DataSet combined = new DataSetMerger(new DataSet[] { data }).getCombinedDataSet();

			Assert.AreEqual(2.0, combined.getRawFloat("volume"));
		}
	}
}
